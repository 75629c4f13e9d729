/*
 * Decides whether a resumable download can be skipped, refused or carried on, and routes add-on
 * action logging to the logger and telemetry adapters. ResumeDownloadCheck logs the URL, reads the
 * cached content length from app state and the size of the local file, and short-circuits with an
 * early success when the two agree. Otherwise it binds into ResumeDownloadGate, which asks
 * DownloadAllowedV1 and either fails early with the denial message or binds into
 * ResumeDownloadStep with the same captured values. ParameterStateLogger asks ParameterStateV2 for
 * the adapters and, if it gets them, TelemetryLogAction writes a formatted line and tracks the
 * action. The small curried wrappers only carry printf-style formatters through F# closure
 * application.
 */
using FSharpx;
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using AddOn.Interfaces.V1;
using Addon.Interfaces.V2;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;

namespace Addon.Common
{
    public static partial class UtilitiesV2
    {
        internal sealed partial class ResumeDownloadGate : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Runs only when the on-disk check did not already succeed, so a file that is complete
            /// on disk is accepted even if downloading is now disallowed.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                Choice.EitherBuilder either = Utilities.either;
                // The permission check is made here, after the size comparison, and its result
                // decides whether ResumeDownloadStep runs at all.
                FSharpChoice<Unit, Utilities.ChoiceMessage> allowed = UtilitiesV1.DownloadAllowedV1(appstate);
                FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> input;
                // A Choice2Of2 from the permission check is the denial; its message is carried
                // forward instead of being thrown.
                if (allowed is FSharpChoice<Unit, Utilities.ChoiceMessage>.Choice2Of2)
                {
                    FSharpChoice<Unit, Utilities.ChoiceMessage>.Choice2Of2 denied = (FSharpChoice<Unit, Utilities.ChoiceMessage>.Choice2Of2)allowed;
                    Utilities.ChoiceMessage message = denied.Item;
                    // Wrapping the message as EarlyFailure keeps a refusal apart from the
                    // EarlySuccess used for an already complete file, while both take the
                    // Choice2Of2 side that Bind does not continue past.
                    input = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(message));
                }
                else
                {
                    // null is how F# Unit is represented, so this is the plain "continue" value.
                    input = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(null);
                }
                // The FSharpx either builder runs the continuation only for Choice1Of2; a
                // Choice2Of2 input is returned unchanged and ResumeDownloadStep is never created
                // or invoked.
                return either.Bind(input, new ResumeDownloadStep(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestHeader, cachedContentLength, fileSizeOption));
            }
        }

        /// <summary>
        /// Entry closure of the resumable download: it takes Unit and yields either Unit (carry on)
        /// or a ChoiceOverload that ends the chain early with success or failure.
        /// </summary>
        [Serializable]
        internal sealed class ResumeDownloadCheck<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Passed as the first argument of logFunction; its type is left generic.
            /// </summary>
            public T addon;

            /// <summary>
            /// App-state store used here to read the cached content length under
            /// downloaderResources.contentLengthKey, and passed on to the permission check.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;

            /// <summary>
            /// Supplies url, localFile and contentLengthKey read in Invoke, and is handed unchanged
            /// to the later steps.
            /// </summary>
            public Utilities.ResumeDownloaderResources downloaderResources;

            /// <summary>
            /// Curried logger taking the add-on, a level and a message; used here only for the
            /// opening Info line.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            /// <summary>
            /// Curried log-and-track function taking action, optional details, optional metadata
            /// and a level; called here when the file on disk already matches.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            /// <summary>
            /// These type functions are not used in this class; they are only forwarded to
            /// ResumeDownloadGate and from there to ResumeDownloadStep.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc requestHeader;

            [DebuggerNonUserCode]
            internal ResumeDownloadCheck(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader)
            {
                this.addon = addon;
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logFunction = logFunction;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.verifyFile = verifyFile;
                this.requestHeader = requestHeader;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                // InvokeFast applies all three curried arguments in one call; the URL is turned
                // into text with ToString before being put into the format.
                FSharpFunc<T, Utilities.LogLevel>.InvokeFast(logFunction, addon, Utilities.LogLevel.Info, ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("DownloadWithResumed called with url: %s")).Invoke(downloaderResources.url.ToString()));
                // None when app state holds no content length for this download.
                FSharpOption<string> cachedLength = appstate.RequestEntry(downloaderResources.contentLengthKey);
                FSharpOption<long> fileSizeOption;
                // A missing file and an empty file both end up as None, so neither can ever match
                // a cached length.
                if (File.Exists(downloaderResources.localFile))
                {
                    long length = new FileInfo(downloaderResources.localFile).Length;
                    // For example, a 0-byte file gives None even if the cached length is "0", so
                    // the download is not skipped.
                    fileSizeOption = (length == 0) ? null : FSharpOption<long>.Some(length);
                }
                else
                {
                    fileSizeOption = null;
                }
                Choice.EitherBuilder either = Utilities.either;
                FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> input;
                // && evaluates left to right, so the cached string is parsed only when both values
                // are present; a cached value that is not a valid integer makes ParseInt64 throw.
                // Example: cached "1048576" and a 1048576-byte file match; a 524288-byte file does
                // not.
                if (cachedLength != null && fileSizeOption != null && LanguagePrimitives.ParseInt64(cachedLength.Value) == fileSizeOption.Value)
                {
                    // Records the Verification action with detail "file_on_disk", no metadata, at
                    // Info level.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(logAndTrack, Utilities.AddonActionStrings.Verification, FSharpOption<string>.Some("file_on_disk"), null, Utilities.LogLevel.Info);
                    // Early success travels on the Choice2Of2 side, so Bind skips the gate and the
                    // download entirely.
                    input = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlySuccess(null));
                }
                else
                {
                    input = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(null);
                }
                // The cached length and file size read above are passed on, so the later steps
                // reuse them without reading app state or the disk again.
                return either.Bind(input, new ResumeDownloadGate(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestHeader, cachedLength, fileSizeOption));
            }
        }

        /// <summary>
        /// Holds a one-argument string function and forwards calls to it unchanged.
        /// </summary>
        [Serializable]
        internal sealed class StringFuncForwarder : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> innerFunc;

            [DebuggerNonUserCode]
            internal StringFuncForwarder(FSharpFunc<string, string> innerFunc)
            {
                this.innerFunc = innerFunc;
            }

            public override string Invoke(string value)
            {
                return innerFunc.Invoke(value);
            }
        }

        /// <summary>
        /// Applies the first string argument of a two-argument curried formatter and wraps the
        /// resulting one-argument function in StringFuncForwarder.
        /// </summary>
        [Serializable]
        internal sealed class CurriedStringPartial : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> curriedFunc;

            [DebuggerNonUserCode]
            internal CurriedStringPartial(FSharpFunc<string, FSharpFunc<string, string>> curriedFunc)
            {
                this.curriedFunc = curriedFunc;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                FSharpFunc<string, string> applied = curriedFunc.Invoke(value);
                return new StringFuncForwarder(applied);
            }
        }

        [Serializable]
        internal sealed class KeyValueFormatter4 : FSharpFunc<KeyValuePair<string, string>, string>
        {
            [DebuggerNonUserCode]
            internal KeyValueFormatter4()
            {
            }

            /// <summary>
            /// Example: the pair ("size", "10") becomes "size: 10".
            /// </summary>
            public override string Invoke(KeyValuePair<string, string> kvp)
            {
                FSharpFunc<string, FSharpFunc<string, string>> formatter = ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                // InvokeFast feeds key then value through the curried wrapper, so the key fills
                // the first %s.
                return FSharpFunc<string, string>.InvokeFast(new CurriedStringPartial(formatter), kvp.Key, kvp.Value);
            }
        }

        [Serializable]
        internal sealed class MetaDataJoiner4 : FSharpFunc<FSharpMap<string, string>, string>
        {
            [DebuggerNonUserCode]
            internal MetaDataJoiner4()
            {
            }

            /// <summary>
            /// Each entry becomes "key: value" and the entries are joined by ";" with no trailing
            /// separator; for example {a=1; b=2} gives "a: 1;b: 2". An empty map gives an empty
            /// string, and FSharpMap enumerates entries in key order.
            /// </summary>
            public override string Invoke(FSharpMap<string, string> meta)
            {
                return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new KeyValueFormatter4(), meta));
            }
        }

        /// <summary>
        /// Same forwarding wrapper as StringFuncForwarder, used for the "%s: %s" line.
        /// </summary>
        [Serializable]
        internal sealed class StringFuncForwarderTwo : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> innerFunc;

            [DebuggerNonUserCode]
            internal StringFuncForwarderTwo(FSharpFunc<string, string> innerFunc)
            {
                this.innerFunc = innerFunc;
            }

            public override string Invoke(string value)
            {
                return innerFunc.Invoke(value);
            }
        }

        [Serializable]
        internal sealed class CurriedStringPartialTwo : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> curriedFunc;

            [DebuggerNonUserCode]
            internal CurriedStringPartialTwo(FSharpFunc<string, FSharpFunc<string, string>> curriedFunc)
            {
                this.curriedFunc = curriedFunc;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                FSharpFunc<string, string> applied = curriedFunc.Invoke(value);
                return new StringFuncForwarderTwo(applied);
            }
        }

        [Serializable]
        internal sealed class StringFuncForwarderThree : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> innerFunc;

            [DebuggerNonUserCode]
            internal StringFuncForwarderThree(FSharpFunc<string, string> innerFunc)
            {
                this.innerFunc = innerFunc;
            }

            public override string Invoke(string value)
            {
                return innerFunc.Invoke(value);
            }
        }

        [Serializable]
        internal sealed class CurriedStringPartialThree : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> curriedFunc;

            [DebuggerNonUserCode]
            internal CurriedStringPartialThree(FSharpFunc<string, FSharpFunc<string, string>> curriedFunc)
            {
                this.curriedFunc = curriedFunc;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                FSharpFunc<string, string> applied = curriedFunc.Invoke(value);
                return new StringFuncForwarderThree(applied);
            }
        }

        /// <summary>
        /// First stage of the three-argument "%s: %s - %s" formatter; it returns a
        /// CurriedStringPartialThree, so the three strings are applied one after another.
        /// </summary>
        [Serializable]
        internal sealed class CurriedStringPartialFour : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> curriedFunc;

            [DebuggerNonUserCode]
            internal CurriedStringPartialFour(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> curriedFunc)
            {
                this.curriedFunc = curriedFunc;
            }

            public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string value)
            {
                FSharpFunc<string, FSharpFunc<string, string>> applied = curriedFunc.Invoke(value);
                return new CurriedStringPartialThree(applied);
            }
        }

        [Serializable]
        internal sealed class StringFuncForwarderFour : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> innerFunc;

            [DebuggerNonUserCode]
            internal StringFuncForwarderFour(FSharpFunc<string, string> innerFunc)
            {
                this.innerFunc = innerFunc;
            }

            public override string Invoke(string value)
            {
                return innerFunc.Invoke(value);
            }
        }

        /// <summary>
        /// Applies the first argument of the "%s - %s" formatter used when only metadata is
        /// present.
        /// </summary>
        [Serializable]
        internal sealed class CurriedStringPartialFive : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> curriedFunc;

            [DebuggerNonUserCode]
            internal CurriedStringPartialFive(FSharpFunc<string, FSharpFunc<string, string>> curriedFunc)
            {
                this.curriedFunc = curriedFunc;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                FSharpFunc<string, string> applied = curriedFunc.Invoke(value);
                return new StringFuncForwarderFour(applied);
            }
        }

        /// <summary>
        /// Writes one logger line for an add-on action and records the same action in telemetry; it
        /// is invoked with the telemetry and logger adapters as a pair.
        /// </summary>
        [Serializable]
        internal sealed class TelemetryLogAction<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Utilities.AddonActionStrings action;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> details;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> metaData;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public T addon;

            [DebuggerNonUserCode]
            internal TelemetryLogAction(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                this.action = action;
                this.details = details;
                this.metaData = metaData;
                this.addon = addon;
            }

            public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> tuple)
            {
                ITelemetryAdapterV1 telemetry = tuple.Item1;
                ILoggerAdapterV1 logger = tuple.Item2;
                // Id and Version are read by name, as the generic F# original did.
                string id = ((dynamic)addon).Id;
                // The dynamic read is bound at run time, so the value found must convert to int or
                // the call throws.
                int version = ((dynamic)addon).Version;
                // Stays None when no metadata was given; otherwise it is the ";"-joined "key:
                // value" text.
                FSharpOption<string> meta = OptionModule.Map<FSharpMap<string, string>, string>(new MetaDataJoiner4(), metaData);
                // The line starts as the action text alone and is kept as is when there are
                // neither details nor metadata.
                string line = action.ToString();
                if (details != null && meta != null)
                {
                    // Example: details "file_on_disk" with metadata {k=v} gives "<action>:
                    // file_on_disk - k: v".
                    line = FSharpFunc<string, string>.InvokeFast<string, string>(new CurriedStringPartialFour(ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>, Unit, string, string, Tuple<string, string, string>>("%s: %s - %s"))), line, details.Value, meta.Value);
                }
                else if (details != null)
                {
                    // Details only: "<action>: file_on_disk".
                    line = FSharpFunc<string, string>.InvokeFast<string>(new CurriedStringPartialTwo(ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"))), line, details.Value);
                }
                else if (meta != null)
                {
                    // Metadata only: the action is followed by " - " and then the joined metadata.
                    line = FSharpFunc<string, string>.InvokeFast<string>(new CurriedStringPartialFive(ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s - %s"))), line, meta.Value);
                }
                // Every action is logged at Info level, whichever branch built the line.
                logger.Info(id, version, line);
                // Telemetry receives the raw details and metadata options, not the formatted line.
                telemetry.TrackAddonAction(id, version, action.ToString(), details, metaData);
                return null;
            }
        }

        /// <summary>
        /// Takes only the telemetry and logger adapters from the load parameters, in the pair order
        /// TelemetryLogAction expects.
        /// </summary>
        [Serializable]
        internal sealed class LoadParametersToAdapters3 : FSharpFunc<LoadParametersV2, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
        {
            [DebuggerNonUserCode]
            internal LoadParametersToAdapters3()
            {
            }

            public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV2 p)
            {
                return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
            }
        }

        /// <summary>
        /// Builds the GetAdapters message around the reply channel that PostAndReply supplies, so
        /// the answer comes back on that channel.
        /// </summary>
        [Serializable]
        internal sealed class GetAdaptersMessageFactory4 : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>>, LoadParameterMsgsV2>
        {
            [DebuggerNonUserCode]
            internal GetAdaptersMessageFactory4()
            {
            }

            public override LoadParameterMsgsV2 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> rc)
            {
                return LoadParameterMsgsV2.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Log-and-track function with four arguments; OptimizedClosures lets callers pass them all
        /// in a single call.
        /// </summary>
        [Serializable]
        internal sealed class ParameterStateLogger<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, T, Unit>
        {
            [DebuggerNonUserCode]
            internal ParameterStateLogger()
            {
            }

            public override Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                // Asks ParameterStateV2 for the load parameters and waits for the reply; if it is
                // None, OptionModule.Iterate does nothing, so the action is neither logged nor
                // tracked.
                OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new TelemetryLogAction<T>(action, details, metaData, addon), OptionModule.Map<LoadParametersV2, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new LoadParametersToAdapters3(), ParameterStateV2.PostAndReply<FSharpOption<LoadParametersV2>>(new GetAdaptersMessageFactory4(), null)));
                return null;
            }
        }

        /// <summary>
        /// Wraps the logger's Error method as a three-argument F# function.
        /// </summary>
        [Serializable]
        internal sealed class LoggerErrorAdapter : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            [DebuggerNonUserCode]
            internal LoggerErrorAdapter(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            /// <summary>
            /// Forwards add-on id, version and message to the logger's Error in the same order. Unit
            /// is represented by null.
            /// </summary>
            public override Unit Invoke(string addonId, int addonVersion, string message)
            {
                logger.Error(addonId, addonVersion, message);
                return null;
            }
        }

        /// <summary>
        /// Like LoggerErrorAdapter, but forwards add-on id, version and message to the logger's
        /// Warn method.
        /// </summary>
        [Serializable]
        internal sealed class LoggerWarnAdapter : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            [DebuggerNonUserCode]
            internal LoggerWarnAdapter(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string addonId, int addonVersion, string message)
            {
                logger.Warn(addonId, addonVersion, message);
                // Unit is returned as null, the same as in the other adapters.
                return null;
            }
        }
    }
}
