/*
 * Runs one resumable HTTP download attempt as a chain of F# function objects, each run inside the
 * either workflow. ResumeDownloadStep reads the cached ETag from app state and uses it, with the
 * local file size, to choose a partial or a full request. DownloadClientFactory builds an
 * HttpClient, through a proxy when one is configured. DownloadRequestSender then sets headers,
 * logs the start and sends the GET. ResponseStatusHandler routes the response by status code to a
 * full, partial or range-not-satisfiable handler, or ends with an early failure. Each stage copies
 * the shared captured values into the next: app state, resources, logger, file helpers, cached
 * length and ETag.
 */
using AddOn.Interfaces;
using FSharp.Data;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using static Addon.Common.Utilities;
using static Addon.Common.UtilitiesV1;
namespace Addon.Common
{
    public static partial class UtilitiesV2
    {
    [Serializable]
    internal sealed partial class ResponseStatusHandler : FSharpFunc<HttpResponseMessage, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
        /// <summary>
        /// App state store; this class does not read it and only hands it to whichever handler the
        /// status code selects.
        /// </summary>
        public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
        /// <summary>
        /// Download resources, forwarded unchanged to the chosen handler.
        /// </summary>
        public Utilities.ResumeDownloaderResources downloaderResources;
        /// <summary>
        /// Curried logger applied to an action, an optional detail string, an optional metadata map
        /// and a log level; callers use InvokeFast to pass all four at once.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
        /// <summary>
        /// Generic F# helpers that this class never calls. Write and verify go only to the 200 and
        /// 206 handlers, while the base-directory delete goes to all three handlers.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpTypeFunc writeHelper;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpTypeFunc tryDeleteBaseDir;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpTypeFunc verifyFile;
        /// <summary>
        /// Content length and ETag cached from an earlier attempt; only the 206 (PartialContent)
        /// branch forwards them.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpOption<string> cachedContentLength;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpOption<string> cachedEtag;
        /// <summary>
        /// Identifies this single request; DownloadClientFactory creates it fresh for each call.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public Guid requestGuid;
        /// <summary>
        /// Metadata map holding only the request GUID; it becomes the detail map of the
        /// early-failure result for unexpected status codes.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpOption<FSharpMap<string, string>> defaultMetaData;
        /// <summary>
        /// Only captures values; no request work happens until Invoke.
        /// </summary>
        internal ResponseStatusHandler(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData)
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
        }
        /// <summary>
        /// Status 200 runs the full-download handler, and 206 runs the partial handler with the
        /// cached length and ETag. Status 416 runs the range handler, which gets only app state,
        /// resources, the delete helper, the GUID and metadata. Any other code ends as an
        /// EarlyFailure carrying DownloadComplete and the status name in lower case, so a 404
        /// becomes "notfound". Each handler runs through RunWorkflow, and its result is passed back
        /// through ReturnFrom.
        /// </summary>
        public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(HttpResponseMessage response)
        {
            return Utilities.either.ReturnFrom(((response.StatusCode) == (HttpStatusCode.OK)) ? (Utilities.RunWorkflow(Utilities.either, new FullResponseHandler(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestGuid, defaultMetaData, response))) : (((response.StatusCode) == (HttpStatusCode.PartialContent)) ? (Utilities.RunWorkflow(Utilities.either, new PartialResponseHandler(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag, requestGuid, defaultMetaData, response))) : (((response.StatusCode) == (HttpStatusCode.RequestedRangeNotSatisfiable)) ? (Utilities.RunWorkflow(Utilities.either, new RangeNotSatisfiableHandler(appstate, downloaderResources, tryDeleteBaseDir, requestGuid, defaultMetaData, response))) : (FSharpChoice<Unit, ChoiceOverload<Unit>>.NewChoice2Of2(ChoiceOverload<Unit>.NewEarlyFailure(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some((response.StatusCode).ToString().ToLowerInvariant()), defaultMetaData))))))));
        }
    }
    /// <summary>
    /// Sends the GET for one attempt on a client it is given; disposing that client is left to the
    /// UsingResource call in DownloadClientFactory.
    /// </summary>
    [Serializable]
    internal sealed class DownloadRequestSender : FSharpFunc<HttpClient, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
        public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
        public Utilities.ResumeDownloaderResources downloaderResources;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpTypeFunc writeHelper;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpTypeFunc tryDeleteBaseDir;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpTypeFunc verifyFile;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpOption<string> cachedContentLength;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpOption<string> cachedEtag;
        /// <summary>
        /// FULL or PARTIAL; a PARTIAL value carries the byte offset to resume from.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public UtilitiesV1.REQUEST_TYPE requestType;
        /// <summary>
        /// GUID created by DownloadClientFactory for this attempt and placed in every metadata map
        /// built here.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public Guid requestGuid;
        internal DownloadRequestSender(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag, UtilitiesV1.REQUEST_TYPE requestType, Guid requestGuid)
        {
            this.appstate = appstate;
            this.downloaderResources = downloaderResources;
            this.logAndTrack = logAndTrack;
            this.writeHelper = writeHelper;
            this.tryDeleteBaseDir = tryDeleteBaseDir;
            this.verifyFile = verifyFile;
            this.cachedContentLength = cachedContentLength;
            this.cachedEtag = cachedEtag;
            this.requestType = requestType;
            this.requestGuid = requestGuid;
        }
        public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(HttpClient client)
        {
            // These settings go on DefaultRequestHeaders, so they apply to every request this
            // client sends. ConnectionClose asks for the connection to be closed after the
            // response.
            client.DefaultRequestHeaders.ConnectionClose = true;
            client.DefaultRequestHeaders.Add("User-Agent", "MelvaTo Addon");
            // Base metadata holding only the request GUID. It is used for the full-download start
            // log and handed to ResponseStatusHandler in both branches.
            FSharpMap<string, string> defaultMeta = new FSharpMap<string, string>(new RequestGuidMetaData(requestGuid, 0, null));
            FSharpOption<FSharpMap<string, string>> defaultMetaData = FSharpOption<FSharpMap<string, string>>.Some(defaultMeta);
            if (requestType is UtilitiesV1.REQUEST_TYPE.PARTIAL)
            {
                // The type test above guarantees this cast succeeds.
                UtilitiesV1.REQUEST_TYPE.PARTIAL partial = (UtilitiesV1.REQUEST_TYPE.PARTIAL) requestType;
                long rangeStart = partial.offset;
                // Builds an open-ended range from the offset to the end of the resource; an offset
                // of 1048576 gives "bytes=1048576-".
                string range = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<long, string>>(new PrintfFormat<FSharpFunc<long, string>, Unit, string, string, long>(("bytes=%i-"))).Invoke(rangeStart);
                client.DefaultRequestHeaders.Add("Range", range);
                // The start log for a partial request carries the range start beside the GUID,
                // while the status handler still gets the GUID-only map.
                FSharpMap<string, string> rangeMetaData = new FSharpMap<string, string>(new RangeMetaData(requestGuid, rangeStart, 0, null));
                FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(logAndTrack, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some("get_partial"), FSharpOption<FSharpMap<string, string>>.Some(rangeMetaData), Utilities.LogLevel.Info);
            }
            else
            {
                // A full download logs "get_full" with the GUID-only metadata.
                FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(logAndTrack, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some("get_full"), defaultMetaData, Utilities.LogLevel.Info);
            }
            // With ResponseHeadersRead, the call returns once headers arrive and leaves the body
            // for the handler to read; RunSynchronously blocks the thread until then.
            // UsingResource disposes the response after ResponseStatusHandler finishes, so
            // handlers must consume the body within their own workflow.
            return Utilities.UsingResource(Utilities.either, FSharpAsync.RunSynchronously<HttpResponseMessage>(FSharpAsync.AwaitTask<HttpResponseMessage>(client.GetAsync(downloaderResources.url, HttpCompletionOption.ResponseHeadersRead)), null, null), new ResponseStatusHandler(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag, requestGuid, defaultMetaData));
        }
    }
    /// <summary>
    /// Builds the HTTP client for one request and runs DownloadRequestSender on it, passing the
    /// request type through.
    /// </summary>
    [Serializable]
    internal sealed class DownloadClientFactory : FSharpFunc<UtilitiesV1.REQUEST_TYPE, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
        /// <summary>
        /// Used both to look up the proxy settings and by the later stages.
        /// </summary>
        public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
        public Utilities.ResumeDownloaderResources downloaderResources;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpTypeFunc writeHelper;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpTypeFunc tryDeleteBaseDir;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpTypeFunc verifyFile;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpOption<string> cachedContentLength;
        /// <summary>
        /// ETag read by ResumeDownloadStep just before this factory was created.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpOption<string> cachedEtag;
        internal DownloadClientFactory(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag)
        {
            this.appstate = appstate;
            this.downloaderResources = downloaderResources;
            this.logAndTrack = logAndTrack;
            this.writeHelper = writeHelper;
            this.tryDeleteBaseDir = tryDeleteBaseDir;
            this.verifyFile = verifyFile;
            this.cachedContentLength = cachedContentLength;
            this.cachedEtag = cachedEtag;
        }
        public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(UtilitiesV1.REQUEST_TYPE requestType)
        {
            // A new GUID on each call, so every attempt, including a retry, is logged under its
            // own ID.
            Guid requestGuid = Guid.NewGuid();
            // When CreateWebProxyV1 returns a proxy, it is wrapped in a handler and then in a
            // client. When it returns none, a plain HttpClient with default settings is used. The
            // chosen client, with its handler, is disposed once the request is done.
            return Utilities.UsingResource(Utilities.either, OptionModule.DefaultWith<HttpClient>((new DefaultClientFactory()), OptionModule.Map<HttpClientHandler, HttpClient>((new ClientHandlerFactory()), OptionModule.Map<WebProxy, HttpClientHandler>((new ProxyHandlerFactory()), UtilitiesV1.CreateWebProxyV1(appstate)))), new DownloadRequestSender(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag, requestType, requestGuid));
        }
    }
    /// <summary>
    /// Decides between resuming and restarting the download, then hands the decision to
    /// DownloadClientFactory.
    /// </summary>
    [Serializable]
    internal sealed class ResumeDownloadStep : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
        public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
        public Utilities.ResumeDownloaderResources downloaderResources;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpTypeFunc writeHelper;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpTypeFunc tryDeleteBaseDir;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpTypeFunc verifyFile;
        /// <summary>
        /// Forwarded only to PartialRequestResolver when a resume is possible.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpTypeFunc requestHeader;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpOption<string> cachedContentLength;
        /// <summary>
        /// Size of the local file; together with a cached ETag it allows a resume attempt.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpOption<long> fileSizeOption;
        internal ResumeDownloadStep(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader, FSharpOption<string> cachedContentLength, FSharpOption<long> fileSizeOption)
        {
            this.appstate = appstate;
            this.downloaderResources = downloaderResources;
            this.logAndTrack = logAndTrack;
            this.writeHelper = writeHelper;
            this.tryDeleteBaseDir = tryDeleteBaseDir;
            this.verifyFile = verifyFile;
            this.requestHeader = requestHeader;
            this.cachedContentLength = cachedContentLength;
            this.fileSizeOption = fileSizeOption;
        }
        public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(Unit unitValue)
        {
            // ETag stored under the key from the resources; it is None when nothing was saved.
            FSharpOption<string> cachedEtag = appstate.RequestEntry(downloaderResources.etagKey);
            // A partial request is tried only when both the ETag and the file size are Some (an F#
            // None is null here). In that case the resolver decides the request type and may
            // return a failure instead. Otherwise the request is FULL. Bind hands the chosen type
            // to DownloadClientFactory, which also receives the ETag read above.
            return Utilities.either.Bind<UtilitiesV1.REQUEST_TYPE, ChoiceOverload<Unit>, Unit>((((cachedEtag != null) && (fileSizeOption != null)) ? (Utilities.RunWorkflow(Utilities.either, new PartialRequestResolver(appstate, downloaderResources, logAndTrack, requestHeader, fileSizeOption.Value, cachedEtag.Value))) : (FSharpChoice<UtilitiesV1.REQUEST_TYPE, ChoiceOverload<Unit>>.NewChoice1Of2(UtilitiesV1.REQUEST_TYPE.FULL))), new DownloadClientFactory(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag));
        }
    }
    [Serializable]
    internal sealed partial class ResumeDownloadGate : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
        /// <summary>
        /// Holds the same captured values as ResumeDownloadStep, field for field, and its
        /// constructor takes the same parameters in the same order.
        /// </summary>
        public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
        public Utilities.ResumeDownloaderResources downloaderResources;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpTypeFunc writeHelper;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpTypeFunc tryDeleteBaseDir;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpTypeFunc verifyFile;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpTypeFunc requestHeader;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpOption<string> cachedContentLength;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpOption<long> fileSizeOption;
        /// <summary>
        /// Only stores its arguments; nothing is computed at construction.
        /// </summary>
        internal ResumeDownloadGate(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader, FSharpOption<string> cachedContentLength, FSharpOption<long> fileSizeOption)
        {
            this.appstate = appstate;
            this.downloaderResources = downloaderResources;
            this.logAndTrack = logAndTrack;
            this.writeHelper = writeHelper;
            this.tryDeleteBaseDir = tryDeleteBaseDir;
            this.verifyFile = verifyFile;
            this.requestHeader = requestHeader;
            this.cachedContentLength = cachedContentLength;
            this.fileSizeOption = fileSizeOption;
        }
    }
    }
}
