/*
 * Keeps the most recent LoadParametersV2 inside an F# mailbox loop. A Load message replaces the
 * held parameters, and a GetAdapters message replies with them, giving None before any Load.
 * MailboxLoop.Invoke waits for the next message and binds it to MessageStep. MessageStep handles
 * that message and then starts a fresh MailboxLoop with the resulting parameters. The state
 * therefore passes from one step to the next through constructor arguments, not through one shared
 * field.
 */
using System;
using Addon.Interfaces.V2;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class UtilitiesV5
    {
        /// <summary>Load keeps the parameters; GetAdapters is answered with the parameters kept so far.</summary>
        [Serializable]
        public abstract class LoadParameterMsgsV5
        {
            /// <summary>
            /// Because the constructor is internal, no subclass can be made outside this assembly.
            /// MessageStep treats every message that is not Load as GetAdapters, so any added case
            /// would fail its cast with InvalidCastException.
            /// </summary>
            internal LoadParameterMsgsV5()
            {
            }

            public static LoadParameterMsgsV5 NewLoad(LoadParametersV2 item)
            {
                return new Load(item);
            }

            /// <summary>
            /// The reply channel belongs to the caller that posted the request; that caller stays
            /// blocked until MessageStep calls Reply on it.
            /// </summary>
            public static LoadParameterMsgsV5 NewGetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> item)
            {
                return new GetAdapters(item);
            }

            [Serializable]
            public sealed class Load : LoadParameterMsgsV5
            {
                internal readonly LoadParametersV2 item;

                internal Load(LoadParametersV2 item)
                {
                    this.item = item;
                }
            }

            [Serializable]
            public sealed class GetAdapters : LoadParameterMsgsV5
            {
                internal readonly FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> item;

                internal GetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> item)
                {
                    this.item = item;
                }
            }
        }

        /// <summary>The mailbox body: receives one message at a time, carrying the parameters (None before the first Load).</summary>
        [Serializable]
        internal sealed class MailboxLoop : FSharpFunc<FSharpMailboxProcessor<LoadParameterMsgsV5>, FSharpAsync<Unit>>
        {
            public FSharpOption<LoadParametersV2> parameters;

            /// <summary>
            /// This constructor leaves parameters null, which F# treats as None, so a loop started
            /// this way answers GetAdapters with None until a Load arrives.
            /// </summary>
            internal MailboxLoop()
            {
            }

            internal MailboxLoop(FSharpOption<LoadParametersV2> parameters)
            {
                this.parameters = parameters;
            }

            public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<LoadParameterMsgsV5> inbox)
            {
                // Passing a null timeout (None) makes Receive wait indefinitely. The parameters
                // read here are fixed into the MessageStep that will handle the next message.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(inbox.Receive(null), new MessageStep(inbox, parameters));
            }
        }

        [Serializable]
        internal sealed class MessageStep : FSharpFunc<LoadParameterMsgsV5, FSharpAsync<Unit>>
        {
            public FSharpMailboxProcessor<LoadParameterMsgsV5> inbox;
            public FSharpOption<LoadParametersV2> parameters;

            internal MessageStep(FSharpMailboxProcessor<LoadParameterMsgsV5> inbox, FSharpOption<LoadParametersV2> parameters)
            {
                this.inbox = inbox;
                this.parameters = parameters;
            }

            public override FSharpAsync<Unit> Invoke(LoadParameterMsgsV5 message)
            {
                if (message is LoadParameterMsgsV5.Load load)
                {
                    // Load always replaces the held value, even if the same value is loaded again,
                    // and it sends no reply.
                    return new MailboxLoop(FSharpOption<LoadParametersV2>.Some(load.item)).Invoke(inbox);
                }
                ((LoadParameterMsgsV5.GetAdapters)message).item.Reply(parameters);
                // The loop continues with the parameters unchanged. For example, Load A,
                // GetAdapters, Load B, GetAdapters produces the replies Some A and then Some B.
                return new MailboxLoop(parameters).Invoke(inbox);
            }
        }
    }
}
