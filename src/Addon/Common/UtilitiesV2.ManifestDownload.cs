/*
 * Downloads an addon manifest through a chain of F#-style closures joined by the either builder.
 * DownloadManifestFlow hands CheckDownloadAllowed to RunWorkflow, and the chain then goes through
 * ParseManifestUrl, DownloadByUri and finally DownloadCompleteReporter, which returns the bytes.
 * Each step passes the same addon, URL, trackAction flag and telemetry and log functions to the
 * next through its constructor, and a Choice2Of2 ChoiceMessage from any step ends the chain with
 * that message. trackAction decides whether start and completion are sent as telemetry events or
 * written as Info log lines. The last classes route log calls: CsvLogWriter asks ParameterStateV2
 * for the logger adapter, and LogToLoggerAdapter picks the writer that matches the level.
 */
namespace Addon.Common
{
    using System;
    using Microsoft.FSharp.Core;
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Control;
    using static FSharpx.Choice;
    using AddOn.Interfaces.V1;
    using Addon.Interfaces.V2;

    public static partial class UtilitiesV2
    {
        internal sealed partial class DownloadCompleteReporter<T> : FSharpFunc<byte[], FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// Stores the shared context for the completion report exactly as given, with no null
            /// checks, so the report uses the same addon and URL as the start report.
            /// </summary>
            internal DownloadCompleteReporter(
                bool trackAction,
                T addon,
                string manifestUrl,
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction,
                FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            /// <summary>
            /// Bind calls this only with a success value, so it runs only after the downloader
            /// produced bytes. It reports DownloadComplete and then hands the same array back as
            /// success.
            /// </summary>
            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(byte[] data)
            {
                if (trackAction)
                {
                    // InvokeFast applies the curried telemetry function to all four arguments in
                    // one call. The null passed for the properties map is how F# represents None.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(
                        telemetryFunction,
                        Utilities.AddonActionStrings.DownloadComplete,
                        FSharpOption<string>.Some(manifestUrl),
                        null,
                        addon);
                }
                else
                {
                    // When tracking is off, the "%s: %s" format builds the log line from the
                    // action name and the manifest URL, and the line is written at Info level.
                    FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString(
                        new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    string message = FSharpFunc<string, string>.InvokeFast<string>(
                        new ComposedStringFuncFour(format),
                        Utilities.AddonActionStrings.DownloadComplete.ToString(),
                        manifestUrl);
                    FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(logFunction, addon, Utilities.LogLevel.Info, message);
                }

                // Return wraps the unchanged array as Choice1Of2, so the reporting step never
                // turns a successful download into a failure.
                return Utilities.either.Return<byte[], Utilities.ChoiceMessage>(data);
            }
        }

        /// <summary>
        /// Middle step of the chain: it takes the parsed Uri, reports the start, downloads the
        /// bytes and hands success on to the completion reporter.
        /// </summary>
        internal sealed class DownloadByUri<T> : FSharpFunc<Uri, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// Public fields hold the same context the constructor receives and are passed
            /// unchanged into the next closure.
            /// </summary>
            public bool trackAction;
            public T addon;
            public IDownloaderV1 downloader;
            public string manifestUrl;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            internal DownloadByUri(
                bool trackAction,
                T addon,
                IDownloaderV1 downloader,
                string manifestUrl,
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction,
                FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            /// <summary>
            /// DownloadStart is reported before the download is attempted, so a start event or log
            /// line appears even when the download then fails.
            /// </summary>
            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Uri uri)
            {
                EitherBuilder builder = Utilities.either;

                if (trackAction)
                {
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(
                        telemetryFunction,
                        Utilities.AddonActionStrings.DownloadStart,
                        FSharpOption<string>.Some(manifestUrl),
                        null,
                        addon);
                }
                else
                {
                    FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString(
                        new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    string message = FSharpFunc<string, string>.InvokeFast<string>(
                        new ComposedStringFuncThree(format),
                        Utilities.AddonActionStrings.DownloadStart.ToString(),
                        manifestUrl);
                    FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(logFunction, addon, Utilities.LogLevel.Info, message);
                }

                // The failure message is built before the download runs: it is a
                // FailureServiceTagCsv action with the detail "downloading" and no properties map
                // (null is None).
                Utilities.ChoiceMessage failure = Utilities.ChoiceMessage.NewAction(
                    new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(
                        Utilities.AddonActionStrings.FailureServiceTagCsv,
                        FSharpOption<string>.Some("downloading"),
                        null));
                // OptionToChoice receives failure as the error value to use when the downloader's
                // result holds no bytes.
                FSharpChoice<byte[], Utilities.ChoiceMessage> downloaded =
                    Utilities.OptionToChoice<Utilities.ChoiceMessage, byte[]>(failure, downloader.DownloadByteArray(uri));

                // On a failed download Bind skips DownloadCompleteReporter and returns the failure
                // unchanged, so no completion is reported.
                return builder.Bind<byte[], Utilities.ChoiceMessage, byte[]>(
                    downloaded,
                    new DownloadCompleteReporter<T>(trackAction, addon, manifestUrl, telemetryFunction, logFunction));
            }
        }

        /// <summary>
        /// Turns the stored manifest URL into a Uri and passes it to DownloadByUri; the Unit
        /// argument only triggers the step.
        /// </summary>
        internal sealed class ParseManifestUrl<T> : FSharpFunc<Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            public bool trackAction;
            public T addon;
            public IDownloaderV1 downloader;
            public string manifestUrl;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            internal ParseManifestUrl(
                bool trackAction,
                T addon,
                IDownloaderV1 downloader,
                string manifestUrl,
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction,
                FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            /// <summary>
            /// Runs only after the download-allowed check has succeeded, so a URL is never parsed
            /// when downloads are blocked.
            /// </summary>
            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Unit unit)
            {
                EitherBuilder builder = Utilities.either;
                Uri uri;
                FSharpChoice<Uri, Utilities.ChoiceMessage> parsed;

                if (Uri.TryCreate(manifestUrl, UriKind.Absolute, out uri))
                {
                    parsed = FSharpChoice<Uri, Utilities.ChoiceMessage>.NewChoice1Of2(uri);
                }
                else
                {
                    // A bad URL gives a Parsing action with the detail "Failed to parse url".
                    // Nothing is downloaded and no start event is reported.
                    parsed = FSharpChoice<Uri, Utilities.ChoiceMessage>.NewChoice2Of2(
                        Utilities.ChoiceMessage.NewAction(
                            new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(
                                Utilities.AddonActionStrings.Parsing,
                                FSharpOption<string>.Some("Failed to parse url"),
                                null)));
                }

                // Bind calls DownloadByUri only when parsing succeeded; otherwise the parsing
                // failure becomes the result of the workflow.
                return builder.Bind<Uri, Utilities.ChoiceMessage, byte[]>(
                    parsed,
                    new DownloadByUri<T>(trackAction, addon, downloader, manifestUrl, telemetryFunction, logFunction));
            }
        }

        /// <summary>
        /// First step of the chain: it gates everything after it on the app-state check and carries
        /// the download context forward.
        /// </summary>
        internal sealed class CheckDownloadAllowed<T> : FSharpFunc<Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            public bool trackAction;
            public T addon;
            public IDownloaderV1 downloader;
            public IAppStateDataStoreAdapterV1 appstate;
            public string manifestUrl;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            internal CheckDownloadAllowed(
                bool trackAction,
                T addon,
                IDownloaderV1 downloader,
                IAppStateDataStoreAdapterV1 appstate,
                string manifestUrl,
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction,
                FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.appstate = appstate;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            /// <summary>
            /// DownloadAllowedV1's Choice result decides the path. Only its Unit success value lets
            /// Bind go on to ParseManifestUrl; otherwise its message is returned.
            /// </summary>
            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Unit unit)
            {
                return Utilities.either.Bind<Unit, Utilities.ChoiceMessage, byte[]>(
                    UtilitiesV1.DownloadAllowedV1(appstate),
                    new ParseManifestUrl<T>(trackAction, addon, downloader, manifestUrl, telemetryFunction, logFunction));
            }
        }

        /// <summary>
        /// Four-argument closure that starts a manifest download. trackAction is fixed when the
        /// closure is built, while the addon, downloader, app state and URL are given on each call.
        /// </summary>
        internal sealed class DownloadManifestFlow<T> : OptimizedClosures.FSharpFunc<T, IDownloaderV1, IAppStateDataStoreAdapterV1, string, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            public bool trackAction;

            internal DownloadManifestFlow(bool trackAction)
            {
                this.trackAction = trackAction;
            }

            /// <summary>
            /// A new telemetry dispatcher and log dispatcher are created on each call and are
            /// shared by every step of this one download.
            /// </summary>
            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl)
            {
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction =
                    new AddonTelemetryDispatcher<T>();
                FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction =
                    new AddonLogDispatcher<T>();

                // The whole chain is built inside a closure taking Unit and handed to RunWorkflow with the
                // either builder. Nothing, including the download-allowed check, runs until that
                // closure is invoked.
                return Utilities.RunWorkflow<byte[], Utilities.ChoiceMessage>(
                    Utilities.either,
                    new CheckDownloadAllowed<T>(trackAction, addon, downloader, appstate, manifestUrl, telemetryFunction, logFunction));
            }
        }

        /// <summary>
        /// Writes one message at Error level for an addon id and version. LogToLoggerAdapter also
        /// uses it for any level it does not list.
        /// </summary>
        internal sealed class ErrorLogFunction : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal ErrorLogFunction(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string addonId, int addonVersion, string message)
            {
                logger.Error(addonId, addonVersion, message);
                // Returning null is how F# represents unit, the result type of this closure.
                return null;
            }
        }

        /// <summary>
        /// Writes one message at Warn level for an addon id and version through the captured logger
        /// adapter.
        /// </summary>
        internal sealed class WarnLogFunction : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal WarnLogFunction(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string addonId, int addonVersion, string message)
            {
                logger.Warn(addonId, addonVersion, message);
                return null;
            }
        }

        /// <summary>
        /// Writes one message at Info level for an addon id and version through the captured logger
        /// adapter.
        /// </summary>
        internal sealed class InfoLogFunction : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal InfoLogFunction(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string addonId, int addonVersion, string message)
            {
                logger.Info(addonId, addonVersion, message);
                return null;
            }
        }

        /// <summary>
        /// Writes one message at Debug level for an addon id and version through the captured
        /// logger adapter.
        /// </summary>
        internal sealed class DebugLogFunction : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal DebugLogFunction(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string addonId, int addonVersion, string message)
            {
                logger.Debug(addonId, addonVersion, message);
                return null;
            }
        }

        internal sealed partial class LogToLoggerAdapter<T> : FSharpFunc<ILoggerAdapterV1, Unit>
        {
            /// <summary>
            /// These fields hold the message context that CsvLogWriter captures, kept until a
            /// logger adapter becomes available.
            /// </summary>
            public T addon;
            public Utilities.LogLevel level;
            public string msg;

            internal LogToLoggerAdapter(T addon, Utilities.LogLevel level, string msg)
            {
                this.addon = addon;
                this.level = level;
                this.msg = msg;
            }

            /// <summary>
            /// Writes msg through the logger function of the level; an unknown level is written as
            /// an error.
            /// </summary>
            public override Unit Invoke(ILoggerAdapterV1 logger)
            {
                OptimizedClosures.FSharpFunc<string, int, string, Unit> writer;
                // The switch looks at the union tag. Warn, Info and Debug each get their own
                // writer, and every other tag falls through to Error.
                switch (level.Tag)
                {
                    case Utilities.LogLevel.Tags.Warn:
                        writer = new WarnLogFunction(logger);
                        break;
                    case Utilities.LogLevel.Tags.Info:
                        writer = new InfoLogFunction(logger);
                        break;
                    case Utilities.LogLevel.Tags.Debug:
                        writer = new DebugLogFunction(logger);
                        break;
                    default:
                        writer = new ErrorLogFunction(logger);
                        break;
                }
                // Id and Version are read through dynamic, so T needs those members at runtime. If
                // either is missing, a RuntimeBinderException is thrown when the message is
                // written, not when the code is compiled.
                return writer.Invoke((string)((dynamic)addon).Id, (int)((dynamic)addon).Version, msg);
            }
        }

        /// <summary>
        /// Selects the logger adapter from the load parameters; Option.Map uses it to turn optional
        /// parameters into an optional logger.
        /// </summary>
        internal sealed class LoggerAdapterSelector3 : FSharpFunc<LoadParametersV2, ILoggerAdapterV1>
        {
            internal LoggerAdapterSelector3()
            {
            }

            public override ILoggerAdapterV1 Invoke(LoadParametersV2 p)
            {
                return p.loggerAdapter;
            }
        }

        /// <summary>
        /// Wraps the reply channel that PostAndReply supplies in a GetAdapters message, so the
        /// reply carries the current load parameters, if any.
        /// </summary>
        internal sealed class GetAdaptersMessageFactory5 : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>>, LoadParameterMsgsV2>
        {
            internal GetAdaptersMessageFactory5()
            {
            }

            public override LoadParameterMsgsV2 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> rc)
            {
                return LoadParameterMsgsV2.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Log function with the (addon, level, message) shape the download chain expects. It looks
        /// up the logger adapter again on every call instead of storing one.
        /// </summary>
        internal sealed class CsvLogWriter<T> : OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit>
        {
            internal CsvLogWriter()
            {
            }

            public override Unit Invoke(T addon, Utilities.LogLevel level, string msg)
            {
                // PostAndReply sends GetAdapters to ParameterStateV2 and waits for the reply. The
                // reply is None when no load parameters are held.
                FSharpOption<LoadParametersV2> parameters =
                    ParameterStateV2.PostAndReply<FSharpOption<LoadParametersV2>>(new GetAdaptersMessageFactory5(), null);
                // Map keeps None as None, so when parameters are missing there is no logger and no
                // selector call.
                FSharpOption<ILoggerAdapterV1> logger =
                    OptionModule.Map<LoadParametersV2, ILoggerAdapterV1>(new LoggerAdapterSelector3(), parameters);
                // Iterate writes only when a logger is present, so messages logged before
                // parameters are loaded are dropped without an error.
                OptionModule.Iterate<ILoggerAdapterV1>(new LogToLoggerAdapter<T>(addon, level, msg), logger);
                return null;
            }
        }
    }
}
