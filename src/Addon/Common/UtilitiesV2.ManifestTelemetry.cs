/*
 * Turns addon actions and log requests into calls on a telemetry adapter and a logger adapter.
 * AddonTelemetryDispatcher and AddonLogDispatcher each post a GetAdapters message to
 * ParameterStateV2, map the LoadParametersV2 reply to the adapters they need, and run a captured
 * closure only when that reply is Some. TelemetryDispatchAction builds a readable line from the
 * action, optional details and optional metadata, logs it at Info level, and then passes the raw
 * values to TrackAddonAction. AddonLogDispatch picks a writer by log level. Most other classes are
 * small curried wrappers that feed printf-style formats one string at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using System.IO.Compression;
using FSharp.Data;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Control;
using Addon.Interfaces.V2;
using Addon.Common;

namespace Addon.Common
{
    public static partial class UtilitiesV2
    {
        internal sealed partial class CurriedStringPair : FSharpFunc<string, FSharpFunc<string, string>>
        {
            /// <summary>
            /// This is the two-argument "%s: %s" printer. Invoke applies only its first argument,
            /// so the second must come later through the returned StringForwarder.
            /// </summary>
            public FSharpFunc<string, FSharpFunc<string, string>> Inner;

            internal CurriedStringPair(FSharpFunc<string, FSharpFunc<string, string>> inner)
            {
                this.Inner = inner;
            }

            /// <summary>
            /// Applies the key and returns a function that still waits for the value. With "%s:
            /// %s", Invoke("k") gives a function that maps "v" to "k: v".
            /// </summary>
            public override FSharpFunc<string, string> Invoke(string first)
            {
                FSharpFunc<string, string> rest = Inner.Invoke(first);
                // Wraps the partially applied printer so the second argument is applied through
                // StringForwarder.
                return new StringForwarder(rest);
            }
        }

        /// <summary>
        /// Formats one metadata entry as "key: value". For example, key "os" and value "win" give
        /// "os: win".
        /// </summary>
        internal sealed class KeyValueFormatter5 : FSharpFunc<KeyValuePair<string, string>, string>
        {
            public override string Invoke(KeyValuePair<string, string> kvp)
            {
                FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(
                    new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                // InvokeFast supplies key and value in one call. CurriedStringPair and
                // StringForwarder then apply them to the printer in that order.
                return FSharpFunc<string, string>.InvokeFast<string>(new CurriedStringPair(format), kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Joins every entry of a metadata map with ";" and no spaces. FSharpMap enumerates in key
        /// order, so {b=2; a=1} gives "a: 1;b: 2". An empty map gives an empty string.
        /// </summary>
        internal sealed class MetaMapJoiner : FSharpFunc<FSharpMap<string, string>, string>
        {
            public override string Invoke(FSharpMap<string, string> meta)
            {
                return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new KeyValueFormatter5(), meta));
            }
        }

        internal sealed class StringForwarder : FSharpFunc<string, string>
        {
            /// <summary>
            /// The printer left after its first argument was applied. Invoke passes the remaining
            /// argument to it unchanged.
            /// </summary>
            public FSharpFunc<string, string> Inner;

            internal StringForwarder(FSharpFunc<string, string> inner)
            {
                this.Inner = inner;
            }

            public override string Invoke(string value)
            {
                return Inner.Invoke(value);
            }
        }

        /// <summary>
        /// Wraps the "%s: %s" printer for the details-only log line. The action text goes in first
        /// and the details second.
        /// </summary>
        internal sealed class ComposedStringFunc2 : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> Inner;

            internal ComposedStringFunc2(FSharpFunc<string, FSharpFunc<string, string>> inner)
            {
                this.Inner = inner;
            }

            public override FSharpFunc<string, string> Invoke(string first)
            {
                FSharpFunc<string, string> rest = Inner.Invoke(first);
                return new StringForwarder(rest);
            }
        }

        internal sealed class StringPassThrough : FSharpFunc<string, string>
        {
            /// <summary>
            /// Receives the function that still needs the metadata text in the three-argument "%s:
            /// %s - %s" chain.
            /// </summary>
            public FSharpFunc<string, string> Inner;

            internal StringPassThrough(FSharpFunc<string, string> inner)
            {
                this.Inner = inner;
            }

            public override string Invoke(string value)
            {
                return Inner.Invoke(value);
            }
        }

        /// <summary>
        /// The middle step of the three-argument chain. CurriedStringFuncChain has already applied
        /// the action text, so this Invoke applies the details and leaves only the metadata text.
        /// </summary>
        internal sealed class ComposedStringPassThrough : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> Inner;

            internal ComposedStringPassThrough(FSharpFunc<string, FSharpFunc<string, string>> inner)
            {
                this.Inner = inner;
            }

            public override FSharpFunc<string, string> Invoke(string second)
            {
                FSharpFunc<string, string> rest = Inner.Invoke(second);
                return new StringPassThrough(rest);
            }
        }

        /// <summary>
        /// Entry point for the "%s: %s - %s" printer. Each layer applies one argument: action text,
        /// then details, then joined metadata.
        /// </summary>
        internal sealed class CurriedStringFuncChain : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
        {
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> Inner;

            internal CurriedStringFuncChain(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> inner)
            {
                this.Inner = inner;
            }

            public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string first)
            {
                FSharpFunc<string, FSharpFunc<string, string>> rest = Inner.Invoke(first);
                return new ComposedStringPassThrough(rest);
            }
        }

        internal sealed class StringForwarderTwo : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> Inner;

            internal StringForwarderTwo(FSharpFunc<string, string> inner)
            {
                this.Inner = inner;
            }

            public override string Invoke(string value)
            {
                return Inner.Invoke(value);
            }
        }

        /// <summary>
        /// Wraps the "%s - %s" printer for the metadata-only line. The action text goes first and
        /// the joined metadata second.
        /// </summary>
        internal sealed class ComposedStringAdapter : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> Inner;

            internal ComposedStringAdapter(FSharpFunc<string, FSharpFunc<string, string>> inner)
            {
                this.Inner = inner;
            }

            public override FSharpFunc<string, string> Invoke(string first)
            {
                FSharpFunc<string, string> rest = Inner.Invoke(first);
                return new StringForwarderTwo(rest);
            }
        }

        internal sealed class TelemetryDispatchAction<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
        {
            /// <summary>
            /// The captured action and its options are held until the adapters are known. They are
            /// used only if ParameterStateV2 replied with parameters.
            /// </summary>
            public Utilities.AddonActionStrings action;
            public FSharpOption<string> details;
            public FSharpOption<FSharpMap<string, string>> metaData;
            public T addon;

            internal TelemetryDispatchAction(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                this.action = action;
                this.details = details;
                this.metaData = metaData;
                this.addon = addon;
            }

            /// <summary>
            /// Item1 of the pair is the telemetry adapter and Item2 is the logger, in the order
            /// LoadParametersToAdapters builds them.
            /// </summary>
            public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> adapters)
            {
                ITelemetryAdapterV1 telemetry = adapters.Item1;
                ILoggerAdapterV1 logger = adapters.Item2;
                // Id and Version are read by name, as the generic F# original did.
                string id = ((dynamic)addon).Id;
                // These dynamic reads need T to have a string Id and an int Version at run time.
                // If either is missing, the runtime binder throws before anything is logged or
                // tracked.
                int version = ((dynamic)addon).Version;
                // Metadata is joined to text only when it is present. A None map stays None, so a
                // null meta means no metadata.
                FSharpOption<string> meta = OptionModule.Map<FSharpMap<string, string>, string>(new MetaMapJoiner(), metaData);
                string line = action.ToString();
                // F# None is null in C#, so these tests check which options are Some. For action
                // text A, details "ok" and metadata {v=2}: both give "A: ok - v: 2", details only
                // gives "A: ok", metadata only gives "A - v: 2", and neither gives "A".
                if (details != null && meta != null)
                {
                    line = FSharpFunc<string, string>.InvokeFast<string, string>(new CurriedStringFuncChain(ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>, Unit, string, string, Tuple<string, string, string>>("%s: %s - %s"))), line, details.Value, meta.Value);
                }
                else if (details != null)
                {
                    line = FSharpFunc<string, string>.InvokeFast<string>(new ComposedStringFunc2(ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"))), line, details.Value);
                }
                else if (meta != null)
                {
                    line = FSharpFunc<string, string>.InvokeFast<string>(new ComposedStringAdapter(ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s - %s"))), line, meta.Value);
                }
                // The logger gets the formatted line.
                logger.Info(id, version, line);
                // Telemetry gets the plain action text and the original options, so metadata
                // reaches it as the map rather than as the joined string.
                telemetry.TrackAddonAction(id, version, action.ToString(), details, metaData);
                // null is the F# unit value returned by the closure.
                return null;
            }
        }

        internal sealed class LoadParametersToAdapters : FSharpFunc<LoadParametersV2, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
        {
            public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV2 p)
            {
                // Pairs the telemetry and logger adapters in the order TelemetryDispatchAction
                // reads them.
                return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
            }
        }

        internal sealed class GetAdaptersMessageFactory : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>>, LoadParameterMsgsV2>
        {
            public override LoadParameterMsgsV2 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> rc)
            {
                // Wraps the reply channel in a GetAdapters message so ParameterStateV2 can answer
                // with its optional LoadParametersV2.
                return LoadParameterMsgsV2.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// The four arguments are the action, optional details, optional metadata and the addon.
        /// The optimized closure lets callers pass all four at once instead of one by one.
        /// </summary>
        internal sealed class AddonTelemetryDispatcher<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, T, Unit>
        {
            public override Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                // The steps run inside out: post GetAdapters and take the reply, map Some
                // parameters to the adapter pair, then iterate. If the reply is None, Map gives
                // None and Iterate skips the action, so nothing is logged or tracked.
                OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(
                    new TelemetryDispatchAction<T>(action, details, metaData, addon),
                    OptionModule.Map<LoadParametersV2, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(
                        new LoadParametersToAdapters(),
                        ParameterStateV2.PostAndReply<FSharpOption<LoadParametersV2>>(new GetAdaptersMessageFactory(), null)));
                return null;
            }
        }

        internal sealed class LoggerErrorWriter : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            /// <summary>
            /// The logger is fixed when the writer is built. Invoke only forwards id, version and
            /// message to its Error method.
            /// </summary>
            public ILoggerAdapterV1 logger;

            internal LoggerErrorWriter(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string addonId, int addonVersion, string message)
            {
                logger.Error(addonId, addonVersion, message);
                return null;
            }
        }

        internal sealed class LoggerWarnWriter : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            /// <summary>
            /// Bound logger whose Warn method receives the forwarded id, version and message.
            /// </summary>
            public ILoggerAdapterV1 logger;

            internal LoggerWarnWriter(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string addonId, int addonVersion, string message)
            {
                logger.Warn(addonId, addonVersion, message);
                return null;
            }
        }

        internal sealed class LoggerInfoWriter : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            /// <summary>
            /// Bound logger whose Info method receives the forwarded id, version and message.
            /// </summary>
            public ILoggerAdapterV1 logger;

            internal LoggerInfoWriter(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string addonId, int addonVersion, string message)
            {
                logger.Info(addonId, addonVersion, message);
                return null;
            }
        }

        internal sealed class LoggerDebugWriter : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            /// <summary>
            /// Bound logger whose Debug method receives the forwarded id, version and message.
            /// </summary>
            public ILoggerAdapterV1 logger;

            internal LoggerDebugWriter(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string addonId, int addonVersion, string message)
            {
                logger.Debug(addonId, addonVersion, message);
                return null;
            }
        }

        internal sealed class AddonLogDispatch<T> : FSharpFunc<ILoggerAdapterV1, Unit>
        {
            /// <summary>
            /// Addon, level and message are captured so they can be used once the logger arrives
            /// from ParameterStateV2.
            /// </summary>
            public T addon;
            public Utilities.LogLevel level;
            public string msg;

            internal AddonLogDispatch(T addon, Utilities.LogLevel level, string msg)
            {
                this.addon = addon;
                this.level = level;
                this.msg = msg;
            }

            public override Unit Invoke(ILoggerAdapterV1 logger)
            {
                FSharpFunc<string, FSharpFunc<int, FSharpFunc<string, Unit>>> writer;
                // Warn, Info and Debug each get their own writer. Every other tag falls to the
                // default branch and is written through the Error writer.
                switch (level.Tag)
                {
                    case Utilities.LogLevel.Tags.Warn:
                        writer = new LoggerWarnWriter(logger);
                        break;
                    case Utilities.LogLevel.Tags.Info:
                        writer = new LoggerInfoWriter(logger);
                        break;
                    case Utilities.LogLevel.Tags.Debug:
                        writer = new LoggerDebugWriter(logger);
                        break;
                    default:
                        writer = new LoggerErrorWriter(logger);
                        break;
                }
                // Id and Version are read by name, as the generic F# original did.
                return FSharpFunc<string, int>.InvokeFast<string, Unit>(writer, (string)((dynamic)addon).Id, (int)((dynamic)addon).Version, msg);
            }
        }

        internal sealed class LoadParametersToLogger : FSharpFunc<LoadParametersV2, ILoggerAdapterV1>
        {
            public override ILoggerAdapterV1 Invoke(LoadParametersV2 p)
            {
                // Only the logger adapter is taken; the log path ignores the telemetry adapter.
                return p.loggerAdapter;
            }
        }

        internal sealed class GetAdaptersMessageFactoryTwo : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>>, LoadParameterMsgsV2>
        {
            /// <summary>
            /// Builds the same GetAdapters request as GetAdaptersMessageFactory, here for the
            /// logging path.
            /// </summary>
            public override LoadParameterMsgsV2 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> rc)
            {
                return LoadParameterMsgsV2.NewGetAdapters(rc);
            }
        }

        internal sealed class AddonLogDispatcher<T> : OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit>
        {
            /// <summary>
            /// Takes the addon, level and message as three arguments in one call.
            /// </summary>
            public override Unit Invoke(T addon, Utilities.LogLevel level, string msg)
            {
                // Inner steps run first: the reply is mapped to its logger, and the log closure
                // runs only for Some. When ParameterStateV2 has no parameters, the message is
                // dropped without error.
                OptionModule.Iterate<ILoggerAdapterV1>(
                    new AddonLogDispatch<T>(addon, level, msg),
                    OptionModule.Map<LoadParametersV2, ILoggerAdapterV1>(
                        new LoadParametersToLogger(),
                        ParameterStateV2.PostAndReply<FSharpOption<LoadParametersV2>>(new GetAdaptersMessageFactoryTwo(), null)));
                return null;
            }
        }

        internal sealed class StringForwarderThree : FSharpFunc<string, string>
        {
            /// <summary>
            /// Holds the printer after its first argument; Invoke forwards the second argument
            /// unchanged.
            /// </summary>
            public FSharpFunc<string, string> Inner;

            internal StringForwarderThree(FSharpFunc<string, string> inner)
            {
                this.Inner = inner;
            }

            public override string Invoke(string value)
            {
                return Inner.Invoke(value);
            }
        }

        internal sealed class ComposedStringFuncThree : FSharpFunc<string, FSharpFunc<string, string>>
        {
            /// <summary>
            /// Holds a two-argument printer, applies the first string and wraps the rest in
            /// StringForwarderThree.
            /// </summary>
            public FSharpFunc<string, FSharpFunc<string, string>> Inner;

            internal ComposedStringFuncThree(FSharpFunc<string, FSharpFunc<string, string>> inner)
            {
                this.Inner = inner;
            }

            public override FSharpFunc<string, string> Invoke(string first)
            {
                FSharpFunc<string, string> rest = Inner.Invoke(first);
                return new StringForwarderThree(rest);
            }
        }

        internal sealed class StringForwarderFour : FSharpFunc<string, string>
        {
            /// <summary>
            /// Holds the printer after its first argument; Invoke forwards the second argument
            /// unchanged.
            /// </summary>
            public FSharpFunc<string, string> Inner;

            internal StringForwarderFour(FSharpFunc<string, string> inner)
            {
                this.Inner = inner;
            }

            public override string Invoke(string value)
            {
                return Inner.Invoke(value);
            }
        }

        internal sealed class ComposedStringFuncFour : FSharpFunc<string, FSharpFunc<string, string>>
        {
            /// <summary>
            /// Holds a two-argument printer, applies the first string and wraps the rest in
            /// StringForwarderFour.
            /// </summary>
            public FSharpFunc<string, FSharpFunc<string, string>> Inner;

            internal ComposedStringFuncFour(FSharpFunc<string, FSharpFunc<string, string>> inner)
            {
                this.Inner = inner;
            }

            public override FSharpFunc<string, string> Invoke(string first)
            {
                FSharpFunc<string, string> rest = Inner.Invoke(first);
                return new StringForwarderFour(rest);
            }
        }

        [Serializable]
        internal sealed partial class DownloadCompleteReporter<T> : FSharpFunc<byte[], FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// Flag kept alongside the addon and manifest address for the download-complete step.
            /// </summary>
            public bool trackAction;
            public T addon;
            public string manifestUrl;
            /// <summary>
            /// Curried with the same argument order as AddonTelemetryDispatcher: action, optional
            /// details, optional metadata, addon.
            /// </summary>
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            /// <summary>
            /// Curried with the same argument order as AddonLogDispatcher: addon, level, message.
            /// </summary>
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
        }
    }
}
