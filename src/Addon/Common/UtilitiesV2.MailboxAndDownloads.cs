/*
 * Holds the parameter mailbox's messages and receive loop, the HttpClient factories, and the
 * closures that make up a resumable, verified download and a service-tag targeting check. The
 * mailbox loop carries the latest LoadParametersV2 as its only state: Load replaces it and
 * GetAdapters is answered with it, each message leading back into the loop. The download closures
 * share one ResumeDownloaderResources (url, localFile, etagKey, contentLengthKey) and the
 * app-state entries under those keys: a 200 reply stores ETag and length, and later runs read them
 * to keep, resume or restart the file. The checks report failures as ChoiceMessage or
 * ChoiceOverload.EarlyFailure values inside F# Choices.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using AddOn.Interfaces.V1;
using Addon.Interfaces.V2;
using FSharp.Data;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    public static partial class UtilitiesV2
    {
        public abstract partial class LoadParameterMsgsV2
        {
            [Serializable]
            public sealed class Load : LoadParameterMsgsV2
            {
                /// <summary>
                /// The parameters to keep; they replace whatever the loop held before.
                /// </summary>
                internal readonly LoadParametersV2 item;

                internal Load(LoadParametersV2 item)
                {
                    this.item = item;
                }
            }

            [Serializable]
            public sealed class GetAdapters : LoadParameterMsgsV2
            {
                /// <summary>
                /// Channel for the answer: None while no Load has been received, else the latest
                /// parameters.
                /// </summary>
                internal readonly FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> item;

                internal GetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> item)
                {
                    this.item = item;
                }
            }
        }

        /// <summary>The body of the parameter mailbox: the receive loop, with no parameters yet.</summary>
        [Serializable]
        internal sealed class ParameterMailboxLoop : FSharpFunc<FSharpMailboxProcessor<LoadParameterMsgsV2>, FSharpAsync<Unit>>
        {
            public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<LoadParameterMsgsV2> inbox)
            {
                // The loop starts with no parameters (null is None), so a GetAdapters that arrives
                // before any Load is answered with None.
                return CreateParameterLoadAsync<Unit>(inbox, null);
            }
        }

        /// <summary>Receives the next message and hands it on with the parameters seen so far.</summary>
        [Serializable]
        internal sealed class ReceiveStep<TResult> : FSharpFunc<Unit, FSharpAsync<TResult>>
        {
            public FSharpMailboxProcessor<LoadParameterMsgsV2> inbox;
            /// <summary>
            /// The state carried from one message to the next; each step builds a new closure with
            /// its value rather than updating this one.
            /// </summary>
            public FSharpOption<LoadParametersV2> parameters;

            internal ReceiveStep(FSharpMailboxProcessor<LoadParameterMsgsV2> inbox, FSharpOption<LoadParametersV2> parameters)
            {
                this.inbox = inbox;
                this.parameters = parameters;
            }

            public override FSharpAsync<TResult> Invoke(Unit unitVar)
            {
                // Waits for one message with no timeout (null is None for the optional timeout)
                // and passes it to MessageReceived, which decides the next state.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(inbox.Receive(null), new MessageReceived<TResult>(inbox, parameters));
            }
        }

        /// <summary>Load keeps its parameters; GetAdapters is answered with the current ones.</summary>
        [Serializable]
        internal sealed class MessageReceived<TResult> : FSharpFunc<LoadParameterMsgsV2, FSharpAsync<TResult>>
        {
            public FSharpMailboxProcessor<LoadParameterMsgsV2> inbox;
            public FSharpOption<LoadParametersV2> parameters;

            internal MessageReceived(FSharpMailboxProcessor<LoadParameterMsgsV2> inbox, FSharpOption<LoadParametersV2> parameters)
            {
                this.inbox = inbox;
                this.parameters = parameters;
            }

            public override FSharpAsync<TResult> Invoke(LoadParameterMsgsV2 message)
            {
                // A Load is not answered; its parameters become the state of the next loop step,
                // so the latest Load wins.
                if (message is LoadParameterMsgsV2.Load load)
                {
                    return CreateParameterLoadAsync<TResult>(inbox, FSharpOption<LoadParametersV2>.Some(load.item));
                }
                ((LoadParameterMsgsV2.GetAdapters)message).item.Reply(parameters);
                // Any message that is not Load is handled as GetAdapters: it is answered with the
                // current state, which then stays unchanged.
                return CreateParameterLoadAsync<TResult>(inbox, parameters);
            }
        }

        [Serializable]
        internal sealed class ProxyHandlerFactory : FSharpFunc<WebProxy, HttpClientHandler>
        {
            public override HttpClientHandler Invoke(WebProxy proxy)
            {
                // UseProxy is set with the proxy so requests go through the proxy built from app
                // state; ETagRequestV1 reaches this only when such a proxy exists.
                return new HttpClientHandler { Proxy = proxy, UseProxy = true };
            }
        }

        [Serializable]
        internal sealed class ClientHandlerFactory : FSharpFunc<HttpClientHandler, HttpClient>
        {
            public override HttpClient Invoke(HttpClientHandler handler)
            {
                // The client is built over the proxy handler; with this constructor, disposing the
                // client also disposes the handler.
                return new HttpClient(handler);
            }
        }

        /// <summary>The plain client, built only when no proxy is set.</summary>
        [Serializable]
        internal sealed class DefaultClientFactory : FSharpFunc<Unit, HttpClient>
        {
            public override HttpClient Invoke(Unit unitValue)
            {
                // Reached through Option.defaultWith only when CreateWebProxyV1 gives None.
                return new HttpClient();
            }
        }

        /// <summary>
        /// Logs one download action with the url at the given level, then reports it through
        /// trackAction.
        /// </summary>
        [Serializable]
        internal sealed class DownloadActionLogStep<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>
        {
            public T addon;
            public Utilities.ResumeDownloaderResources downloaderResources;
            /// <summary>
            /// Curried tracker taking action, details, metadata and the add-on, in that order.
            /// </summary>
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> trackAction;
            /// <summary>
            /// Curried logger taking the add-on, a level and the message text.
            /// </summary>
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logAgent;

            internal DownloadActionLogStep(T addon, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> trackAction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logAgent)
            {
                this.addon = addon;
                this.downloaderResources = downloaderResources;
                this.trackAction = trackAction;
                this.logAgent = logAgent;
            }

            public override Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, Utilities.LogLevel level)
            {
                // Builds the text "<action>: <url>" from the action's name and the download's url,
                // so every log line names the file being fetched.
                string message = FSharpFunc<string, string>.InvokeFast<string>(ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s")), action.ToString(), downloaderResources.url.ToString());
                FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(logAgent, addon, level, message);
                // Logging comes before tracking; the tracker's unit result is this call's result.
                return FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(trackAction, action, details, metaData, addon);
            }
        }

        /// <summary>The metadata of one request: its guid.</summary>
        [Serializable]
        internal sealed class RequestGuidMetaData : IEnumerable<Tuple<string, string>>
        {
            public Guid requestGuid;
            public int pc;
            public Tuple<string, string> current;

            internal RequestGuidMetaData(Guid requestGuid, int pc, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.pc = pc;
                this.current = current;
            }

            public IEnumerator<Tuple<string, string>> GetEnumerator()
            {
                // One pair only, ("request_guid", "<guid>") with the guid in its default
                // hyphenated form; enumerating again yields it again.
                yield return new Tuple<string, string>("request_guid", requestGuid.ToString());
            }

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        /// <summary>The metadata of a ranged request: its guid and the offset it resumes at.</summary>
        [Serializable]
        internal sealed class RangeMetaData : IEnumerable<Tuple<string, string>>
        {
            public Guid requestGuid;
            public long rangeStart;
            public int pc;
            public Tuple<string, string> current;

            internal RangeMetaData(Guid requestGuid, long rangeStart, int pc, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.rangeStart = rangeStart;
                this.pc = pc;
                this.current = current;
            }

            public IEnumerator<Tuple<string, string>> GetEnumerator()
            {
                yield return new Tuple<string, string>("request_guid", requestGuid.ToString());
                // Adds the resume offset as a decimal string after the guid pair, e.g. an offset
                // of 1048576 bytes gives ("range_start", "1048576").
                yield return new Tuple<string, string>("range_start", rangeStart.ToString());
            }

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        /// <summary>writeHelper: writes the response body to the local file, created or appended.</summary>
        [Serializable]
        internal sealed class WriteHelper : FSharpTypeFunc
        {
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> trackIfSuccess;

            internal WriteHelper(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> trackIfSuccess)
            {
                this.downloaderResources = downloaderResources;
                this.trackIfSuccess = trackIfSuccess;
            }

            public override object Specialize<T>()
            {
                // Each specialization builds a writer over the same resources; T is only the
                // failure type of the result, so one writeHelper serves callers of any result
                // type.
                return new ResponseBodyWriter<T>(downloaderResources);
            }
        }

        [Serializable]
        internal sealed class ResponseBodyWriter<T> : OptimizedClosures.FSharpFunc<HttpResponseMessage, FileMode, FSharpChoice<Unit, Utilities.ChoiceOverload<T>>>
        {
            public Utilities.ResumeDownloaderResources downloaderResources;

            internal ResponseBodyWriter(Utilities.ResumeDownloaderResources downloaderResources)
            {
                this.downloaderResources = downloaderResources;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<T>> Invoke(HttpResponseMessage response, FileMode mode)
            {
                // Creates the file's folder first so the stream can open; it does nothing when the
                // folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(downloaderResources.localFile)));
                // mode decides how existing bytes are treated: Create truncates for a whole
                // download, Append keeps them and writes after them for a ranged one.
                using (FileStream file = new FileStream(downloaderResources.localFile, mode, FileAccess.Write))
                {
                    // Copies the body synchronously; a stream or disk error is not caught here and
                    // leaves the writer as an exception.
                    response.Content.ReadAsStream().CopyTo(file);
                }
                // Reaching this point is success; this writer never returns a failure value.
                return FSharpChoice<Unit, Utilities.ChoiceOverload<T>>.NewChoice1Of2(null);
            }
        }

        /// <summary>
        /// tryDeleteBaseDir: deletes the local file, and its folder when that is then empty, and
        /// fails with the given message.
        /// </summary>
        [Serializable]
        internal sealed class TryDeleteBaseDir : FSharpTypeFunc
        {
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> trackIfSuccess;

            internal TryDeleteBaseDir(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> trackIfSuccess)
            {
                this.downloaderResources = downloaderResources;
                this.trackIfSuccess = trackIfSuccess;
            }

            public override object Specialize<T>()
            {
                // Specialized at the caller's success type T so the removal result fits the
                // caller's Choice.
                return new BaseDirRemover<T>(downloaderResources);
            }
        }

        [Serializable]
        internal sealed class BaseDirRemover<T> : FSharpFunc<Utilities.ChoiceMessage, FSharpChoice<T, Utilities.ChoiceOverload<Unit>>>
        {
            public Utilities.ResumeDownloaderResources downloaderResources;

            internal BaseDirRemover(Utilities.ResumeDownloaderResources downloaderResources)
            {
                this.downloaderResources = downloaderResources;
            }

            public override FSharpChoice<T, Utilities.ChoiceOverload<Unit>> Invoke(Utilities.ChoiceMessage failure)
            {
                // The file goes first so its folder can be empty for the non-recursive delete
                // below.
                File.Delete(downloaderResources.localFile);
                try
                {
                    // Directory.Delete without recursion throws IOException when the folder still
                    // has entries; catching it lets a shared folder survive.
                    Directory.Delete(Path.GetDirectoryName(Path.GetFullPath(downloaderResources.localFile)));
                }
                catch (IOException)
                {
                    // The folder holds other files; it stays.
                }
                // The result is always a failure carrying the given message, so cleanup never
                // turns a failed check into success.
                return FSharpChoice<T, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(failure));
            }
        }

        /// <summary>
        /// verifyFile: the file on disk has the expected length -> DownloadComplete is reported;
        /// else Verification "length_mismatch".
        /// </summary>
        [Serializable]
        internal sealed class VerifyFile : FSharpTypeFunc
        {
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> trackIfSuccess;

            internal VerifyFile(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> trackIfSuccess)
            {
                this.downloaderResources = downloaderResources;
                this.trackIfSuccess = trackIfSuccess;
            }

            public override object Specialize<T>()
            {
                // Unlike the other specializations this one also takes trackIfSuccess, which
                // reports a completed download.
                return new FileLengthCheck<T>(downloaderResources, trackIfSuccess);
            }
        }

        [Serializable]
        internal sealed class FileLengthCheck<T> : OptimizedClosures.FSharpFunc<long, FSharpOption<FSharpMap<string, string>>, FSharpChoice<Unit, Utilities.ChoiceOverload<T>>>
        {
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> trackIfSuccess;

            internal FileLengthCheck(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> trackIfSuccess)
            {
                this.downloaderResources = downloaderResources;
                this.trackIfSuccess = trackIfSuccess;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<T>> Invoke(long expectedLength, FSharpOption<FSharpMap<string, string>> metaData)
            {
                // Compares the size on disk with the expected total, e.g. 998 bytes against 1000
                // gives a Verification failure with detail length_mismatch and the given metadata.
                if (new FileInfo(downloaderResources.localFile).Length != expectedLength)
                {
                    return FSharpChoice<Unit, Utilities.ChoiceOverload<T>>.NewChoice2Of2(Utilities.ChoiceOverload<T>.NewEarlyFailure(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.Verification, FSharpOption<string>.Some("length_mismatch"), metaData))));
                }
                // On a match the completed download is reported with the local path at Info level
                // before success is returned.
                FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(trackIfSuccess, Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(downloaderResources.localFile), metaData, Utilities.LogLevel.Info);
                return FSharpChoice<Unit, Utilities.ChoiceOverload<T>>.NewChoice1Of2(null);
            }
        }

        /// <summary>
        /// requestHeader: the server's ETag of the url (None when it sends none), asked with HEAD.
        /// </summary>
        [Serializable]
        internal sealed class RequestHeader : FSharpTypeFunc
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> trackIfSuccess;

            internal RequestHeader(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> trackIfSuccess)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.trackIfSuccess = trackIfSuccess;
            }

            public override object Specialize<T>()
            {
                return new ServerETagRequest<T>(appstate, downloaderResources);
            }
        }

        [Serializable]
        internal sealed class ServerETagRequest<T> : FSharpFunc<Unit, FSharpChoice<FSharpOption<string>, Utilities.ChoiceOverload<T>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;

            internal ServerETagRequest(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
            }

            public override FSharpChoice<FSharpOption<string>, Utilities.ChoiceOverload<T>> Invoke(Unit unitVar)
            {
                // Goes through ETagRequestV1, so the HEAD request uses the same proxy settings
                // from app state as the download.
                FSharpChoice<string, Utilities.ChoiceMessage> etag = UtilitiesV1.ETagRequestV1(downloaderResources.url.ToString(), appstate);
                if (etag is FSharpChoice<string, Utilities.ChoiceMessage>.Choice1Of2 found)
                {
                    // A found ETag is wrapped as Some; the string is the header's tag with its
                    // quotes, the same form the 200 handler stores.
                    return FSharpChoice<FSharpOption<string>, Utilities.ChoiceOverload<T>>.NewChoice1Of2(FSharpOption<string>.Some(found.Item));
                }
                Utilities.ChoiceMessage failure = ((FSharpChoice<string, Utilities.ChoiceMessage>.Choice2Of2)etag).Item;
                // DoNotTrigger from ETagRequestV1 means the server sent no ETag, which counts as
                // success with None so the caller can still restart the download; an Except from a
                // failed request stops it as EarlyFailure.
                return failure.IsDoNotTrigger
                    ? FSharpChoice<FSharpOption<string>, Utilities.ChoiceOverload<T>>.NewChoice1Of2(null)
                    : FSharpChoice<FSharpOption<string>, Utilities.ChoiceOverload<T>>.NewChoice2Of2(Utilities.ChoiceOverload<T>.NewEarlyFailure(failure));
            }
        }

        /// <summary>
        /// Writes the body with writeHelper and checks the length with verifyFile; a file of the
        /// wrong length is removed with tryDeleteBaseDir.
        /// </summary>
        private static FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> WriteAndVerify(FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, HttpResponseMessage response, FileMode mode, FSharpFunc<Unit, long> expectedLength, FSharpOption<FSharpMap<string, string>> metaData)
        {
            // The writer is specialized at Unit and called with the response and file mode; any
            // failure it returns skips verification.
            FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> written = ((OptimizedClosures.FSharpFunc<HttpResponseMessage, FileMode, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>)writeHelper.Specialize<Unit>()).Invoke(response, mode);
            if (written.IsChoice2Of2)
            {
                return written;
            }
            // expectedLength is evaluated only after the write, so a fallback that reads the file
            // size sees the bytes just written.
            FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> verified = ((OptimizedClosures.FSharpFunc<long, FSharpOption<FSharpMap<string, string>>, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>)verifyFile.Specialize<Unit>()).Invoke(expectedLength.Invoke(null), metaData);
            // Only an EarlyFailure from verification leads to cleanup; its message goes to
            // tryDeleteBaseDir, whose result is again a failure.
            if (verified is FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.Choice2Of2 { Item: Utilities.ChoiceOverload<Unit>.EarlyFailure failure })
            {
                return ((FSharpFunc<Utilities.ChoiceMessage, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>)tryDeleteBaseDir.Specialize<Unit>()).Invoke(failure.item);
            }
            // Success here means the length check passed.
            return verified;
        }

        /// <summary>
        /// 200: keeps the server's ETag and length in app state, writes the whole body and verifies
        /// its length.
        /// </summary>
        [Serializable]
        internal sealed class FullResponseHandler : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            public Guid requestGuid;
            /// <summary>
            /// Metadata attached to the failure and completion reports of this request.
            /// </summary>
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            public HttpResponseMessage response;

            internal FullResponseHandler(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.verifyFile = verifyFile;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                // Content-Length of the body; it may be absent, e.g. for a chunked reply.
                long? contentLength = response.Content.Headers.ContentLength;
                if (response.Headers.ETag != null)
                {
                    // The ETag is stored before writing so a later ranged request can be matched
                    // against it; when the server sends none, any earlier stored ETag is left in
                    // place.
                    appstate.AddEntry(downloaderResources.etagKey, response.Headers.ETag.Tag);
                }
                if (contentLength.HasValue)
                {
                    // Stored as a decimal string, e.g. "1000", which the resume path later parses
                    // as the expected total; like the ETag it is written before the body and stays
                    // even if the write or check fails.
                    appstate.AddEntry(downloaderResources.contentLengthKey, contentLength.Value.ToString());
                }
                // Without a Content-Length the written file is taken as whole.
                return WriteAndVerify(writeHelper, tryDeleteBaseDir, verifyFile, response, FileMode.Create, FSharpFunc<Unit, long>.FromConverter(_ => contentLength ?? new FileInfo(downloaderResources.localFile).Length), defaultMetaData);
            }
        }

        /// <summary>
        /// 206: the reply must carry the cached ETag; the body is appended and the file checked
        /// against the cached total length.
        /// </summary>
        [Serializable]
        internal sealed class PartialResponseHandler : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            /// <summary>
            /// Cached total length as text, read from app state under contentLengthKey.
            /// </summary>
            public FSharpOption<string> cachedContentLength;
            public FSharpOption<string> cachedEtag;
            public Guid requestGuid;
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            public HttpResponseMessage response;

            internal PartialResponseHandler(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.verifyFile = verifyFile;
                this.cachedContentLength = cachedContentLength;
                this.cachedEtag = cachedEtag;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                // Any of three cases rejects the reply before anything is written: no ETag was
                // cached, the reply has none, or the two differ; the file is then removed with
                // detail etag_mismatch.
                if (cachedEtag == null || response.Headers.ETag == null || response.Headers.ETag.Tag != cachedEtag.Value)
                {
                    return ((FSharpFunc<Utilities.ChoiceMessage, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>)tryDeleteBaseDir.Specialize<Unit>()).Invoke(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.Verification, FSharpOption<string>.Some("etag_mismatch"), defaultMetaData)));
                }
                // Appends after the bytes on disk and checks the total, e.g. 500 on disk plus a
                // 500-byte body against a cached 1000. The expected total is the cached length,
                // else the total in Content-Range (bytes 500-999/1000 gives 1000), else the file's
                // own size, which always matches.
                return WriteAndVerify(writeHelper, tryDeleteBaseDir, verifyFile, response, FileMode.Append, FSharpFunc<Unit, long>.FromConverter(_ => cachedContentLength != null ? LanguagePrimitives.ParseInt64(cachedContentLength.Value) : response.Content.Headers.ContentRange?.Length ?? new FileInfo(downloaderResources.localFile).Length), defaultMetaData);
            }
        }

        /// <summary>416: the range does not fit the server's file; the local file is removed.</summary>
        [Serializable]
        internal sealed class RangeNotSatisfiableHandler : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpTypeFunc tryDeleteBaseDir;
            public Guid requestGuid;
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            public HttpResponseMessage response;

            internal RangeNotSatisfiableHandler(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpTypeFunc tryDeleteBaseDir, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                // The reply is reported as a DownloadComplete action whose detail is the
                // lower-cased status name, for 416 requestedrangenotsatisfiable; going through
                // tryDeleteBaseDir removes the file and makes the result a failure.
                return ((FSharpFunc<Utilities.ChoiceMessage, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>)tryDeleteBaseDir.Specialize<Unit>()).Invoke(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(response.StatusCode.ToString().ToLowerInvariant()), defaultMetaData)));
            }
        }

        /// <summary>
        /// The server still has the cached ETag -> resume after the bytes on disk; else the stale
        /// file is deleted and the whole file asked for.
        /// </summary>
        [Serializable]
        internal sealed class PartialRequestResolver : FSharpFunc<Unit, FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            public FSharpTypeFunc requestHeader;
            /// <summary>
            /// Bytes already on disk; the offset a resumed request starts at.
            /// </summary>
            public long fileSize;
            /// <summary>
            /// The ETag stored by the earlier 200 reply.
            /// </summary>
            public string cachedEtag;

            internal PartialRequestResolver(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc requestHeader, long fileSize, string cachedEtag)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.requestHeader = requestHeader;
                this.fileSize = fileSize;
                this.cachedEtag = cachedEtag;
            }

            public override FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                // Asks the server for its current ETag with HEAD.
                FSharpChoice<FSharpOption<string>, Utilities.ChoiceOverload<Unit>> serverEtag = ((FSharpFunc<Unit, FSharpChoice<FSharpOption<string>, Utilities.ChoiceOverload<Unit>>>)requestHeader.Specialize<Unit>()).Invoke(null);
                if (serverEtag is FSharpChoice<FSharpOption<string>, Utilities.ChoiceOverload<Unit>>.Choice2Of2 failed)
                {
                    // A failed HEAD request is passed on unchanged and no file is deleted.
                    return FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(failed.Item);
                }
                FSharpOption<string> etag = ((FSharpChoice<FSharpOption<string>, Utilities.ChoiceOverload<Unit>>.Choice1Of2)serverEtag).Item;
                // Ordinal string equality on the tag as stored; a missing server ETag (None) never
                // matches.
                if (etag != null && etag.Value == cachedEtag)
                {
                    // Resumes right after the bytes on disk, e.g. a 4096-byte file gives a ranged
                    // request from offset 4096 with the cached ETag.
                    return FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(UtilitiesV1.REQUEST_TYPE.NewPARTIAL(cachedEtag, fileSize));
                }
                // Logs and tracks the change at Info with no metadata before the file is deleted.
                FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(logAndTrack, Utilities.AddonActionStrings.Verification, FSharpOption<string>.Some("etag_changed"), null, Utilities.LogLevel.Info);
                // The stale partial file is removed so the whole-file request starts from an empty
                // file.
                File.Delete(downloaderResources.localFile);
                return FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(UtilitiesV1.REQUEST_TYPE.FULL);
            }
        }

        /// <summary>
        /// A file on disk with the server's current ETag and the cached length is kept; otherwise a
        /// stale file is deleted and the resumable download runs.
        /// </summary>
        [Serializable]
        internal sealed class ConditionalDownloadWithResume<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public T addon;
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public UtilitiesV1.IDownloadResumeHelper dlHelper;
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logAgent;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> trackIfSuccess;

            internal ConditionalDownloadWithResume(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, UtilitiesV1.IDownloadResumeHelper dlHelper, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logAgent, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> trackIfSuccess)
            {
                this.addon = addon;
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.dlHelper = dlHelper;
                this.logAgent = logAgent;
                this.trackIfSuccess = trackIfSuccess;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                // A blocked download returns before any HEAD request or file check.
                FSharpChoice<Unit, Utilities.ChoiceMessage> allowed = UtilitiesV1.DownloadAllowedV1(appstate);
                if (allowed.IsChoice2Of2)
                {
                    return allowed;
                }
                FSharpOption<string> cachedEtag = appstate.RequestEntry(downloaderResources.etagKey);
                FSharpOption<string> cachedLength = appstate.RequestEntry(downloaderResources.contentLengthKey);
                // One HEAD request; its failure only makes sameEtag false and does not end this
                // method.
                FSharpChoice<string, Utilities.ChoiceMessage> serverEtag = UtilitiesV1.ETagRequestV1(downloaderResources.url.ToString(), appstate);
                bool sameEtag = serverEtag is FSharpChoice<string, Utilities.ChoiceMessage>.Choice1Of2 etag && cachedEtag != null && etag.Item == cachedEtag.Value;
                bool onDisk = File.Exists(downloaderResources.localFile);
                // The file is kept only when all four hold: same ETag, file present, a cached
                // length, and a file size equal to it, e.g. cached "2048" and 2048 bytes on disk.
                if (sameEtag && onDisk && cachedLength != null && new FileInfo(downloaderResources.localFile).Length == LanguagePrimitives.ParseInt64(cachedLength.Value))
                {
                    // Reports the kept file as Verification with detail file_on_disk and returns
                    // success without downloading.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(trackIfSuccess, Utilities.AddonActionStrings.Verification, FSharpOption<string>.Some("file_on_disk"), null, Utilities.LogLevel.Info);
                    return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
                }
                // The file is deleted only when the server did give an ETag and it differs from
                // the cached one; after a failed HEAD, or with the same ETag but a wrong length,
                // the file stays and the helper decides.
                if (serverEtag.IsChoice1Of2 && !sameEtag && onDisk)
                {
                    FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(logAgent, addon, Utilities.LogLevel.Info, ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("ETag changed, deleting %s")).Invoke(downloaderResources.localFile));
                    File.Delete(downloaderResources.localFile);
                }
                // Everything not kept above goes to the download helper; the default one passes it
                // to DownloadWithResumeV2.
                return dlHelper.Download(addon, appstate, downloaderResources);
            }
        }

        /// <summary>
        /// Is serviceTag listed in the CSV at csvUrl? The verdict is kept under targetedKey and the
        /// CSV's ETag under etagKey, so an unchanged CSV is not fetched again.
        /// </summary>
        [Serializable]
        internal sealed class ServiceTagCsvWorkflow<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public T addon;
            public IDownloaderV1 downloader;
            public IAppStateDataStoreAdapterV1 appstate;
            public string csvUrl;
            public string serviceTag;
            /// <summary>
            /// App-state key of the CSV's last seen ETag.
            /// </summary>
            public string etagKey;
            /// <summary>
            /// App-state key of the stored verdict, "true" or "false".
            /// </summary>
            public string targetedKey;
            public FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> trackManifest;
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logAgent;

            internal ServiceTagCsvWorkflow(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string csvUrl, string serviceTag, string etagKey, string targetedKey, FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> trackManifest, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logAgent)
            {
                this.addon = addon;
                this.downloader = downloader;
                this.appstate = appstate;
                this.csvUrl = csvUrl;
                this.serviceTag = serviceTag;
                this.etagKey = etagKey;
                this.targetedKey = targetedKey;
                this.trackManifest = trackManifest;
                this.logAgent = logAgent;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                // A failed HEAD leaves currentEtag null, which forces a fresh fetch of the CSV
                // below.
                FSharpChoice<string, Utilities.ChoiceMessage> etag = UtilitiesV1.ETagRequestV1(csvUrl, appstate);
                string currentEtag = etag is FSharpChoice<string, Utilities.ChoiceMessage>.Choice1Of2 found ? found.Item : null;
                FSharpOption<string> cachedEtag = appstate.RequestEntry(etagKey);
                FSharpOption<string> verdict = appstate.RequestEntry(targetedKey);
                // The cached verdict is reused only when the server's ETag is known, equals the
                // cached one, and a verdict was stored earlier.
                if (currentEtag != null && cachedEtag != null && currentEtag == cachedEtag.Value && verdict != null)
                {
                    FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(logAgent, addon, Utilities.LogLevel.Info, ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("CSV unchanged, kept verdict: %s")).Invoke(verdict.Value));
                }
                else
                {
                    // Fetches the CSV bytes through trackManifest with the add-on, downloader, app
                    // state and url.
                    FSharpChoice<byte[], Utilities.ChoiceMessage> csv = FSharpFunc<T, IDownloaderV1>.InvokeFast<IAppStateDataStoreAdapterV1, string, FSharpChoice<byte[], Utilities.ChoiceMessage>>(trackManifest, addon, downloader, appstate, csvUrl);
                    if (csv is FSharpChoice<byte[], Utilities.ChoiceMessage>.Choice2Of2 failed)
                    {
                        // A failed fetch is returned as is; the cached verdict and ETag are not
                        // touched.
                        return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(failed.Item);
                    }
                    // Decodes as UTF-8 and parses with hasHeaders set to false, so the first line
                    // is treated as data and can match too.
                    CsvFile rows = CsvFile.Parse(Encoding.UTF8.GetString(((FSharpChoice<byte[], Utilities.ChoiceMessage>.Choice1Of2)csv).Item), null, null, FSharpOption<bool>.Some(false), null, null);
                    // A row matches when any cell equals the tag after trimming both, ignoring
                    // case, e.g. cell " ab12 " matches tag "AB12".
                    bool listed = rows.Rows.Any(row => row.Columns.Any(cell => string.Equals(cell.Trim(), serviceTag.Trim(), StringComparison.OrdinalIgnoreCase)));
                    verdict = FSharpOption<string>.Some(listed ? "true" : "false");
                    // The verdict is stored as "true" or "false" whether or not an ETag is known.
                    appstate.AddEntry(targetedKey, verdict.Value);
                    // The ETag is stored only when HEAD gave one; without it the next call has
                    // nothing to compare and fetches again.
                    if (currentEtag != null)
                    {
                        appstate.AddEntry(etagKey, currentEtag);
                    }
                }
                // Only the value "true" gives success; "false", or any other stored value, gives
                // DoNotTrigger with reason not_targeted.
                return verdict.Value == "true"
                    ? FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null)
                    : FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("not_targeted", null)));
            }
        }
    }
}
