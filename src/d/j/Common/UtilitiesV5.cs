/*
 * Holds shared load state: a mailbox processor, started when the class is first initialized, that
 * queues load parameter messages, plus an integer counter starting at zero.
 */
using System.Diagnostics;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using FSharp.Data;

namespace d.j.Common
{
    static class UtilitiesV5
    {
        /// <summary>
        /// Passing null for the optional token starts the agent with no cancellation token.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
         internal static readonly FSharpMailboxProcessor<Addon.Common.UtilitiesV5.LoadParameterMsgsV5> LoadMailbox = 
             FSharpMailboxProcessor<Addon.Common.UtilitiesV5.LoadParameterMsgsV5>.Start(new Addon.Common.UtilitiesV5.MailboxLoop(), null);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static int LoadCount = 0;

    }
}
