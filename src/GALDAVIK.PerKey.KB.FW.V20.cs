/*
 * Writes one Info log line and one telemetry event for an add-on action. Each logger is an F#
 * closure class that takes a telemetry and logger adapter pair. Its Invoke reads the add-on's Id
 * and Version and may reduce the optional metadata map to a single string. It then builds the
 * message with printf-style formats through curried binder wrappers, logs it, and calls
 * TrackAddonAction with the raw action, details and metadata. The AdapterPairFromParams classes
 * turn LoadParametersV2 into that adapter pair, and the GetAdaptersMsgFactory classes wrap a reply
 * channel in a GetAdapters message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using AddOn.Interfaces.V1;
using Addon.Interfaces.V2;
using static Addon.Common.Utilities;
using static Addon.Common.UtilitiesV2;

public static partial class AddonLogFormatters
{
    internal sealed partial class ActionTelemetryLogger : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
    {
        /// <summary>
        /// Logs the action name followed by the fixed text "system_idle", with the formatted
        /// metadata appended when there is any, and then reports the action to telemetry.
        /// </summary>
        public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> adapters)
        {
            ITelemetryAdapterV1 telemetryAdapter = adapters.Item1;
            ILoggerAdapterV1 loggerAdapter = adapters.Item2;
            string id = this.hiddenAddon.Id;
            int version = this.hiddenAddon.Version;
            // OptionModule.Map returns None when metaData is None, and otherwise Some of whatever
            // MetaFormatter returns for the map.
            FSharpOption<string> meta = OptionModule.Map<FSharpMap<string, string>, string>(new MetaFormatter(), this.metaData);
            // F# compiles None as null, so this branch runs only when metadata is present.
            if (meta != null)
            {
                // This is a three-argument curried format. For example, action "Load" and meta "m"
                // give "Load: system_idle - m".
                FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> format = PrintfModule.PrintFormatToStringThen<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>, Unit, string, string, Tuple<string, string, string>>("%s: %s - %s"));
                // InvokeFast applies all three curried arguments in one call instead of unwrapping
                // one closure per argument.
                loggerAdapter.Info(id, version, FSharpFunc<string, string>.InvokeFast<string, string>(new CurriedStringFunction(format), this.action.ToString(), "system_idle", meta.Value));
            }
            else
            {
                // This two-argument format produces, for example, "Load: system_idle" when there
                // is no metadata.
                FSharpFunc<string, FSharpFunc<string, string>> format = PrintfModule.PrintFormatToStringThen<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                loggerAdapter.Info(id, version, FSharpFunc<string, string>.InvokeFast<string>(new NestedPartialFunction(format), this.action.ToString(), "system_idle"));
            }

            // Telemetry gets the unformatted options rather than the log line. It runs after
            // logging on both branches, so an exception from Info means it is never reached.
            telemetryAdapter.TrackAddonAction(id, version, this.action.ToString(), this.details, this.metaData);
            // Compiled F# code represents the Unit value as null.
            return null;
        }
    }

    [Serializable]
    internal sealed class AdapterPairFromParams : FSharpFunc<LoadParametersV2, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
    {
        /// <summary>
        /// Selects the two adapters from the load parameters and returns them in the tuple shape
        /// that the loggers' Invoke methods take.
        /// </summary>
        public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV2 loadParameters)
        {
            return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(loadParameters.telemetryAdapter, loadParameters.loggerAdapter);
        }
    }

    [Serializable]
    internal sealed class GetAdaptersMsgFactory : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>>, LoadParameterMsgsV2>
    {
        /// <summary>
        /// Wraps the reply channel in the GetAdapters case. Because the reply type is an option,
        /// whoever answers may send None instead of parameters.
        /// </summary>
        public override LoadParameterMsgsV2 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> replyChannel)
        {
            return LoadParameterMsgsV2.NewGetAdapters(replyChannel);
        }
    }

    /// <summary>
    /// This is the last stage of a two-argument curried format: it passes the second string to the
    /// function produced by applying the first.
    /// </summary>
    [Serializable]
    internal sealed class BoundStringFunc : FSharpFunc<string, string>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, string> innerFunc;

        [DebuggerNonUserCodeAttribute]
        internal BoundStringFunc(FSharpFunc<string, string> innerFunc)
        {
            this.innerFunc = innerFunc;
        }

        public override string Invoke(string value)
        {
            return this.innerFunc.Invoke(value);
        }
    }

    /// <summary>
    /// Applies the printf function to the first string and wraps the one-argument function that
    /// comes back. This lets InvokeFast supply both strings to FormatKeyValuePair's format.
    /// </summary>
    [Serializable]
    internal sealed class StringFuncBinder : FSharpFunc<string, FSharpFunc<string, string>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, FSharpFunc<string, string>> outerFunc;

        [DebuggerNonUserCodeAttribute]
        internal StringFuncBinder(FSharpFunc<string, FSharpFunc<string, string>> outerFunc)
        {
            this.outerFunc = outerFunc;
        }

        public override FSharpFunc<string, string> Invoke(string value)
        {
            FSharpFunc<string, string> next = this.outerFunc.Invoke(value);
            return new BoundStringFunc(next);
        }
    }

    /// <summary>
    /// Formats a single map entry as "key: value", so ("env", "prod") becomes "env: prod". A new
    /// format object is built on every call.
    /// </summary>
    [Serializable]
    internal sealed class FormatKeyValuePair : FSharpFunc<KeyValuePair<string, string>, string>
    {
        public override string Invoke(KeyValuePair<string, string> kvp)
        {
            FSharpFunc<string, FSharpFunc<string, string>> format = PrintfModule.PrintFormatToStringThen<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
            return FSharpFunc<string, string>.InvokeFast<string>(new StringFuncBinder(format), kvp.Key, kvp.Value);
        }
    }

    /// <summary>
    /// Joins every formatted entry with ";". An F# map enumerates in ascending key order, so {b=2,
    /// a=1} gives "a: 1;b: 2". An empty map gives "", which still counts as present metadata.
    /// </summary>
    [Serializable]
    internal sealed class JoinMetaPairs : FSharpFunc<FSharpMap<string, string>, string>
    {
        public override string Invoke(FSharpMap<string, string> meta)
        {
            return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new FormatKeyValuePair(), meta));
        }
    }

    /// <summary>
    /// Behaves exactly like BoundStringFunc. It is the final stage for the "%s - %s" format in
    /// AddonActionDetailLogger.
    /// </summary>
    [Serializable]
    internal sealed class BoundStringFuncAlt : FSharpFunc<string, string>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, string> innerFunc;

        [DebuggerNonUserCodeAttribute]
        internal BoundStringFuncAlt(FSharpFunc<string, string> innerFunc)
        {
            this.innerFunc = innerFunc;
        }

        public override string Invoke(string value)
        {
            return this.innerFunc.Invoke(value);
        }
    }

    /// <summary>
    /// Behaves exactly like StringFuncBinder. It applies the first string and wraps the result in
    /// BoundStringFuncAlt.
    /// </summary>
    [Serializable]
    internal sealed class StringFuncBinderAlt : FSharpFunc<string, FSharpFunc<string, string>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, FSharpFunc<string, string>> outerFunc;

        [DebuggerNonUserCodeAttribute]
        internal StringFuncBinderAlt(FSharpFunc<string, FSharpFunc<string, string>> outerFunc)
        {
            this.outerFunc = outerFunc;
        }

        public override FSharpFunc<string, string> Invoke(string value)
        {
            FSharpFunc<string, string> next = this.outerFunc.Invoke(value);
            return new BoundStringFuncAlt(next);
        }
    }

    /// <summary>
    /// This closure captures an add-on action and writes it to the log and to telemetry. Details
    /// are forwarded only to telemetry and never appear in its log line.
    /// </summary>
    [Serializable]
    internal sealed class AddonActionDetailLogger : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
    {
        /// <summary>
        /// Provides the Id and Version passed to both the logger and telemetry calls.
        /// </summary>
        public IAddonV2 hiddenAddon;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AddonActionStrings action;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpOption<string> details;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpOption<FSharpMap<string, string>> metaData;

        [DebuggerNonUserCodeAttribute]
        internal AddonActionDetailLogger(IAddonV2 hiddenAddon, AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData)
        {
            this.hiddenAddon = hiddenAddon;
            this.action = action;
            this.details = details;
            this.metaData = metaData;
        }

        public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> adapters)
        {
            ITelemetryAdapterV1 telemetryAdapter = adapters.Item1;
            ILoggerAdapterV1 loggerAdapter = adapters.Item2;
            string id = this.hiddenAddon.Id;
            int version = this.hiddenAddon.Version;
            // Gives None when metaData is None, and otherwise the ";"-joined "key: value" string.
            FSharpOption<string> meta = OptionModule.Map<FSharpMap<string, string>, string>(new JoinMetaPairs(), this.metaData);
            // With no metadata, the log line is just the action name, such as "Load".
            if (meta == null)
            {
                loggerAdapter.Info(id, version, this.action.ToString());
            }
            else
            {
                // With metadata, the line becomes, for example, "Load - a: 1;b: 2". An empty map
                // gives "Load - ".
                FSharpFunc<string, FSharpFunc<string, string>> format = PrintfModule.PrintFormatToStringThen<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s - %s"));
                loggerAdapter.Info(id, version, FSharpFunc<string, string>.InvokeFast<string>(new StringFuncBinderAlt(format), this.action.ToString(), meta.Value));
            }
            // Runs after logging on both branches, using the raw options rather than the joined
            // string.
            telemetryAdapter.TrackAddonAction(id, version, this.action.ToString(), this.details, this.metaData);
            return null;
        }
    }

    /// <summary>
    /// Identical to AdapterPairFromParams: it returns the telemetry and logger adapters from the
    /// load parameters as a tuple.
    /// </summary>
    [Serializable]
    internal sealed class AdapterPairFromParamsAlt : FSharpFunc<LoadParametersV2, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
    {
        public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV2 loadParameters)
        {
            return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(loadParameters.telemetryAdapter, loadParameters.loggerAdapter);
        }
    }

    /// <summary>
    /// Identical to GetAdaptersMsgFactory: it wraps the reply channel in a GetAdapters message.
    /// </summary>
    [Serializable]
    internal sealed class GetAdaptersMsgFactoryAlt : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>>, LoadParameterMsgsV2>
    {
        public override LoadParameterMsgsV2 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> replyChannel)
        {
            return LoadParameterMsgsV2.NewGetAdapters(replyChannel);
        }
    }

    /// <summary>
    /// Final stage of the "%s: %s" key-value format: it forwards the entry's value to the function
    /// bound to its key.
    /// </summary>
    [Serializable]
    internal sealed class BoundStringFuncSecond : FSharpFunc<string, string>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, string> innerFunc;

        [DebuggerNonUserCodeAttribute]
        internal BoundStringFuncSecond(FSharpFunc<string, string> innerFunc)
        {
            this.innerFunc = innerFunc;
        }

        public override string Invoke(string value)
        {
            return this.innerFunc.Invoke(value);
        }
    }

    /// <summary>
    /// Applies the key to the printf function and wraps the result in BoundStringFuncSecond, so the
    /// entry can be formatted in a single InvokeFast call.
    /// </summary>
    [Serializable]
    internal sealed class StringFuncBinderSecond : FSharpFunc<string, FSharpFunc<string, string>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, FSharpFunc<string, string>> outerFunc;

        [DebuggerNonUserCodeAttribute]
        internal StringFuncBinderSecond(FSharpFunc<string, FSharpFunc<string, string>> outerFunc)
        {
            this.outerFunc = outerFunc;
        }

        public override FSharpFunc<string, string> Invoke(string value)
        {
            FSharpFunc<string, string> next = this.outerFunc.Invoke(value);
            return new BoundStringFuncSecond(next);
        }
    }

    /// <summary>
    /// Formats a map entry as "key: value" for JoinMetaPairsAlt, in the same way FormatKeyValuePair
    /// does.
    /// </summary>
    [Serializable]
    internal sealed class FormatKeyValuePairAlt : FSharpFunc<KeyValuePair<string, string>, string>
    {
        public override string Invoke(KeyValuePair<string, string> kvp)
        {
            FSharpFunc<string, FSharpFunc<string, string>> format = PrintfModule.PrintFormatToStringThen<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
            return FSharpFunc<string, string>.InvokeFast<string>(new StringFuncBinderSecond(format), kvp.Key, kvp.Value);
        }
    }

    /// <summary>
    /// Uses the same key-ordered ";" join as JoinMetaPairs and is the one AddonActionClosureState
    /// uses. An empty map again gives "".
    /// </summary>
    [Serializable]
    internal sealed class JoinMetaPairsAlt : FSharpFunc<FSharpMap<string, string>, string>
    {
        public override string Invoke(FSharpMap<string, string> meta)
        {
            return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new FormatKeyValuePairAlt(), meta));
        }
    }

    /// <summary>
    /// Innermost stage of the three-argument chain: it passes the third string, the joined
    /// metadata, to the function left after the first two arguments.
    /// </summary>
    [Serializable]
    internal sealed class TailBoundStringFunc : FSharpFunc<string, string>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, string> tailFunc;

        [DebuggerNonUserCodeAttribute]
        internal TailBoundStringFunc(FSharpFunc<string, string> tailFunc)
        {
            this.tailFunc = tailFunc;
        }

        public override string Invoke(string value)
        {
            return this.tailFunc.Invoke(value);
        }
    }

    /// <summary>
    /// Middle stage of the three-argument chain: it applies the second string, the details, and
    /// wraps what remains in TailBoundStringFunc.
    /// </summary>
    [Serializable]
    internal sealed class StringFuncBinderThird : FSharpFunc<string, FSharpFunc<string, string>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, FSharpFunc<string, string>> innerFunc;

        [DebuggerNonUserCodeAttribute]
        internal StringFuncBinderThird(FSharpFunc<string, FSharpFunc<string, string>> innerFunc)
        {
            this.innerFunc = innerFunc;
        }

        public override FSharpFunc<string, string> Invoke(string value)
        {
            FSharpFunc<string, string> next = this.innerFunc.Invoke(value);
            return new TailBoundStringFunc(next);
        }
    }

    /// <summary>
    /// Outer stage of the "%s: %s - %s" chain: it applies the action name and hands the rest to
    /// StringFuncBinderThird. The three stages together let InvokeFast pass all three strings at
    /// once.
    /// </summary>
    [Serializable]
    internal sealed class CurriedStringFuncBinder : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> outerFunc;

        [DebuggerNonUserCodeAttribute]
        internal CurriedStringFuncBinder(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> outerFunc)
        {
            this.outerFunc = outerFunc;
        }

        public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string value)
        {
            FSharpFunc<string, FSharpFunc<string, string>> next = this.outerFunc.Invoke(value);
            return new StringFuncBinderThird(next);
        }
    }

    /// <summary>
    /// Final stage for AddonActionClosureState's two-argument formats: it forwards either the
    /// details or the metadata string.
    /// </summary>
    [Serializable]
    internal sealed class BoundStringFuncThird : FSharpFunc<string, string>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, string> innerFunc;

        [DebuggerNonUserCodeAttribute]
        internal BoundStringFuncThird(FSharpFunc<string, string> innerFunc)
        {
            this.innerFunc = innerFunc;
        }

        public override string Invoke(string value)
        {
            return this.innerFunc.Invoke(value);
        }
    }

    /// <summary>
    /// Applies the action name to whichever two-argument format AddonActionClosureState chose and
    /// wraps the result in BoundStringFuncThird.
    /// </summary>
    [Serializable]
    internal sealed class StringFuncBinderFourth : FSharpFunc<string, FSharpFunc<string, string>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, FSharpFunc<string, string>> outerFunc;

        [DebuggerNonUserCodeAttribute]
        internal StringFuncBinderFourth(FSharpFunc<string, FSharpFunc<string, string>> outerFunc)
        {
            this.outerFunc = outerFunc;
        }

        public override FSharpFunc<string, string> Invoke(string value)
        {
            FSharpFunc<string, string> next = this.outerFunc.Invoke(value);
            return new BoundStringFuncThird(next);
        }
    }

    [Serializable]
    internal sealed partial class AddonActionClosureState : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
    {
        /// <summary>
        /// Supplies the Id and Version that both the log call and the telemetry call receive.
        /// </summary>
        public IAddonV2 hiddenAddon;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AddonActionStrings action;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpOption<string> details;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpOption<FSharpMap<string, string>> metaData;

        /// <summary>
        /// Holds the same captured state as AddonActionDetailLogger.
        /// </summary>
        [DebuggerNonUserCodeAttribute]
        internal AddonActionClosureState(IAddonV2 hiddenAddon, AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData)
        {
            this.hiddenAddon = hiddenAddon;
            this.action = action;
            this.details = details;
            this.metaData = metaData;
        }

        /// <summary>
        /// Logs "action: details - meta" (each part only when present) at Info, then tracks the
        /// action with the raw options.
        /// </summary>
        public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> adapters)
        {
            ITelemetryAdapterV1 telemetryAdapter = adapters.Item1;
            ILoggerAdapterV1 loggerAdapter = adapters.Item2;
            string id = this.hiddenAddon.Id;
            int version = this.hiddenAddon.Version;
            // This is None exactly when metaData is None. An empty map still gives Some "".
            FSharpOption<string> meta = OptionModule.Map<FSharpMap<string, string>, string>(new JoinMetaPairsAlt(), this.metaData);
            // The line starts as the bare action name and stays that way when both details and
            // metadata are None.
            string line = this.action.ToString();
            // With both present, action "Load", details "ok" and meta "a: 1" give "Load: ok - a:
            // 1".
            if (this.details != null && meta != null)
            {
                line = FSharpFunc<string, string>.InvokeFast<string, string>(new CurriedStringFuncBinder(PrintfModule.PrintFormatToStringThen<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>, Unit, string, string, Tuple<string, string, string>>("%s: %s - %s"))), line, this.details.Value, meta.Value);
            }
            else if (this.details != null || meta != null)
            {
                FSharpFunc<string, FSharpFunc<string, string>> format = PrintfModule.PrintFormatToStringThen<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>(this.details != null ? "%s: %s" : "%s - %s"));
                // This test matches the one that chose the format, so meta.Value is read only when
                // details is None, and on this branch meta must then be Some.
                line = FSharpFunc<string, string>.InvokeFast<string>(new StringFuncBinderFourth(format), line, this.details != null ? this.details.Value : meta.Value);
            }
            loggerAdapter.Info(id, version, line);
            // Telemetry gets the plain action name and the raw options, not the composed line, and
            // runs only after Info returns.
            telemetryAdapter.TrackAddonAction(id, version, this.action.ToString(), this.details, this.metaData);
            return null;
        }
    }
}
