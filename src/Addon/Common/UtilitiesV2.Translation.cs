/*
 * Resolves translated strings with a fallback to a default language, sends an addon's log messages
 * to the current logger adapter by level, and records addon actions in both the log and telemetry.
 * Both translation resolvers do a lookup. When the failure is DoNotTrigger, they log through
 * logFunction and retry with defaultLanguage. LogMessageHandler has the shape logFunction takes.
 * It asks ParameterStateV2 for load parameters, picks the loggerAdapter from them, and hands the
 * message to LogDispatcher, which chooses a level-specific invoker. TelemetryActionClosure builds
 * one line from the action, optional details and joined metadata. The StringPipeline classes let
 * curried printf formatters take their arguments one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;
using AddOn.Interfaces.V1;
using FSharp.Data.Runtime.BaseTypes;
using Addon.Interfaces.V2;
using static FSharpx.Choice;

namespace Addon.Common
{
    public static partial class UtilitiesV2
    {
        internal sealed partial class TranslationResolver<T> : FSharpFunc<Unit, FSharpChoice<string, Utilities.ChoiceMessage>> {
            /// <summary>
            /// Passed as the first argument to logFunction, so every warning and info line from a
            /// failed lookup is attributed to this addon.
            /// </summary>
            public T addon;
            public string name;
            public string language;
            /// <summary>
            /// Used only by the second lookup, which runs only when the first lookup fails with
            /// DoNotTrigger.
            /// </summary>
            public string defaultLanguage;
            public System.Reflection.Assembly notificationAssembly;
            /// <summary>
            /// Curried as addon, then level, then message; InvokeFast below applies all three in
            /// one call.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
            [DebuggerNonUserCodeAttribute]
            internal TranslationResolver(T addon, string name, string language, string defaultLanguage, System.Reflection.Assembly notificationAssembly, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction) {
                this.addon = addon;
                this.name = name;
                this.language = language;
                this.defaultLanguage = defaultLanguage;
                this.notificationAssembly = notificationAssembly;
                this.logFunction = logFunction;
            }

            /// <summary>
            /// The lookup runs each time the closure is invoked, not at construction, so a repeated
            /// invoke repeats both lookups and the log lines.
            /// </summary>
            public override FSharpChoice<string, Utilities.ChoiceMessage> Invoke(Unit unitVar) {
                var response = Utilities.GetTranslation(this.name, this.language, this.notificationAssembly);
                FSharpChoice<string, Utilities.ChoiceMessage> result = null;
                // Only a failure whose message IsDoNotTrigger leads to the fallback; any other
                // failure, and every success, is returned as the first lookup gave it.
                if (response.IsChoice2Of2) {
                    var failure = (FSharpChoice<string, Utilities.ChoiceMessage>.Choice2Of2)response;
                    if (failure.Item.IsDoNotTrigger) {
                        // The format takes language first and name second, so language "de" and
                        // name "title" give "warning: de_title_missing".
                        var format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("warning: %s_%s_missing"));
                        // StringPipelineHead wraps the two-argument formatter so that InvokeFast
                        // can feed it language and then name before the text goes to the Warn log.
                        FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(this.logFunction, this.addon, Utilities.LogLevel.Warn, FSharpFunc<string, string>.InvokeFast<string>(new StringPipelineHead(format), this.language, this.name));
                        FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(this.logFunction, this.addon, Utilities.LogLevel.Info, ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Attempting to retrieve default language: %s")).Invoke(this.defaultLanguage));
                        // Whatever the default-language lookup returns is final. No third attempt
                        // is made, and no further log line is written if this lookup also fails.
                        result = Utilities.GetTranslation(this.name, this.defaultLanguage, this.notificationAssembly);
                    } else {
                        result = response;
                    }
                } else {
                    result = response;
                }
                // All three branches set result, so the caller gets the choice from whichever
                // lookup ran last.
                return Utilities.either.ReturnFrom(result);
            }
        }

        /// <summary>
        /// The four log invokers differ only in which ILoggerAdapterV1 method they call; each
        /// returns null, which is how F# unit is represented.
        /// </summary>
        [Serializable]
        internal sealed class ErrorLogInvoker : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;
            [DebuggerNonUserCode]
            internal ErrorLogInvoker(ILoggerAdapterV1 logger) {
                this.logger = logger;
            }
            public override Unit Invoke(string addonId, int addonVersion, string message) {
                this.logger.Error(addonId, addonVersion, message);
                return null;
            }
        }

        /// <summary>
        /// Sends the message to the adapter's Warn method.
        /// </summary>
        [Serializable]
        internal sealed class WarnLogInvoker : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;
            [DebuggerNonUserCode]
            internal WarnLogInvoker(ILoggerAdapterV1 logger) {
                this.logger = logger;
            }
            public override Unit Invoke(string addonId, int addonVersion, string message) {
                this.logger.Warn(addonId, addonVersion, message);
                return null;
            }
        }

        /// <summary>
        /// Sends the message to the adapter's Info method.
        /// </summary>
        [Serializable]
        internal sealed class InfoLogInvoker : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;
            [DebuggerNonUserCode]
            internal InfoLogInvoker(ILoggerAdapterV1 logger) {
                this.logger = logger;
            }
            public override Unit Invoke(string addonId, int addonVersion, string message) {
                this.logger.Info(addonId, addonVersion, message);
                return null;
            }
        }

        /// <summary>
        /// Sends the message to the adapter's Debug method.
        /// </summary>
        [Serializable]
        internal sealed class DebugLogInvoker : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;
            [DebuggerNonUserCode]
            internal DebugLogInvoker(ILoggerAdapterV1 logger) {
                this.logger = logger;
            }
            public override Unit Invoke(string addonId, int addonVersion, string message) {
                this.logger.Debug(addonId, addonVersion, message);
                return null;
            }
        }

        /// <summary>
        /// Holds one log call's addon, level and message until a logger adapter is available, then
        /// writes it through the invoker for that level.
        /// </summary>
        [Serializable]
        internal sealed class LogDispatcher<T> : FSharpFunc<ILoggerAdapterV1, Unit> {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public T addon;
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public Utilities.LogLevel level;
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public string msg;
            [DebuggerNonUserCode]
            internal LogDispatcher(T addon, Utilities.LogLevel level, string msg) {
                this.addon = addon;
                this.level = level;
                this.msg = msg;
            }
            public override Unit Invoke(ILoggerAdapterV1 logger) {
                OptimizedClosures.FSharpFunc<string, int, string, Unit> logInvoker;
                // Warn, Info and Debug map to their own invokers; any other tag falls through to
                // the Error invoker.
                switch (this.level.Tag) {
                    case Utilities.LogLevel.Tags.Warn:
                        logInvoker = new WarnLogInvoker(logger);
                        break;
                    case Utilities.LogLevel.Tags.Info:
                        logInvoker = new InfoLogInvoker(logger);
                        break;
                    case Utilities.LogLevel.Tags.Debug:
                        logInvoker = new DebugLogInvoker(logger);
                        break;
                    default:
                        logInvoker = new ErrorLogInvoker(logger);
                        break;
                }
                // Id and Version are read by name, as the generic F# original did.
                return logInvoker.Invoke((string)((dynamic)this.addon).Id, (int)((dynamic)this.addon).Version, this.msg);
            }
        }

        /// <summary>
        /// Used with OptionModule.Map, so when no load parameters exist the result stays None
        /// instead of failing on a missing adapter.
        /// </summary>
        [Serializable]
        internal sealed class LoggerAdapterSelector : FSharpFunc<LoadParametersV2, ILoggerAdapterV1> {
            [DebuggerNonUserCode]
            internal LoggerAdapterSelector() {
            }
            public override ILoggerAdapterV1 Invoke(LoadParametersV2 p) {
                return p.loggerAdapter;
            }
        }

        /// <summary>
        /// Builds a GetAdapters message around the reply channel that PostAndReply supplies, so the
        /// parameter state can answer with its current LoadParametersV2 option.
        /// </summary>
        [Serializable]
        internal sealed class GetAdaptersMessageFactory2 : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>>, LoadParameterMsgsV2> {
            [DebuggerNonUserCode]
            internal GetAdaptersMessageFactory2() {
            }
            public override LoadParameterMsgsV2 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> rc) {
                return LoadParameterMsgsV2.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Matches the addon, level, message shape of logFunction. Every call asks the parameter
        /// state afresh, so a logger adapter loaded later is picked up without rebuilding anything.
        /// </summary>
        [Serializable]
        internal sealed class LogMessageHandler<T> : OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit> {
            [DebuggerNonUserCode]
            internal LogMessageHandler() {
            }
            public override Unit Invoke(T addon, Utilities.LogLevel level, string msg) {
                // If the parameter state replies None, Map keeps None and Iterate does nothing, so
                // the message is dropped without error.
                OptionModule.Iterate<ILoggerAdapterV1>(
                        new LogDispatcher<T>(addon, level, msg),
            OptionModule.Map<LoadParametersV2, ILoggerAdapterV1>(
                                new LoggerAdapterSelector(),
                                ParameterStateV2.PostAndReply<FSharpOption<LoadParametersV2>>(new GetAdaptersMessageFactory2(), null)));
                // F# unit is represented as null, so null is the expected return here.
                return null;
            }
        }

        /// <summary>
        /// Forwards the last string argument to the already partly applied formatter.
        /// </summary>
        [Serializable]
        internal sealed class StringPipelineTail : FSharpFunc<string, string> {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> Next;
            [DebuggerNonUserCode]
            internal StringPipelineTail(FSharpFunc<string, string> next) {
                this.Next = next;
            }
            public override string Invoke(string value) {
                return this.Next.Invoke(value);
            }
        }

        /// <summary>
        /// Applies the first argument, then wraps the one-argument function that remains in a
        /// StringPipelineTail. A two-argument format can therefore be applied through InvokeFast.
        /// </summary>
        [Serializable]
        internal sealed class StringPipelineHead : FSharpFunc<string, FSharpFunc<string, string>> {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> Next;
            [DebuggerNonUserCode]
            internal StringPipelineHead(FSharpFunc<string, FSharpFunc<string, string>> next) {
                this.Next = next;
            }
            public override FSharpFunc<string, string> Invoke(string value) {
                var next = this.Next.Invoke(value);
                return new StringPipelineTail(next);
            }
        }

        /// <summary>
        /// Has the same fallback rules as TranslationResolver, but searches the loaded JSON
        /// documents instead of the notification assembly.
        /// </summary>
        [Serializable]
        internal sealed class JsonTranslationResolver<T> : FSharpFunc<Unit, FSharpChoice<string, Utilities.ChoiceMessage>> {
            public T addon;
            public string name;
            public string language;
            public string defaultLanguage;
            /// <summary>
            /// The same array is searched for both language and defaultLanguage.
            /// </summary>
            public IJsonDocument[] jsonTranslations;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
            [DebuggerNonUserCodeAttribute]
            internal JsonTranslationResolver(T addon, string name, string language, string defaultLanguage, IJsonDocument[] jsonTranslations, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction) {
                this.addon = addon;
                this.name = name;
                this.language = language;
                this.defaultLanguage = defaultLanguage;
                this.jsonTranslations = jsonTranslations;
                this.logFunction = logFunction;
            }

            public override FSharpChoice<string, Utilities.ChoiceMessage> Invoke(Unit unitVar) {
                // The first attempt uses the requested language.
                var response = Utilities.GetTranslationFromJson(this.name, this.language, this.jsonTranslations);
                FSharpChoice<string, Utilities.ChoiceMessage> result = null;
                if (response.IsChoice2Of2) {
                    var failure = (FSharpChoice<string, Utilities.ChoiceMessage>.Choice2Of2)response;
                    // As above, only DoNotTrigger leads to the default-language retry; other
                    // failures pass through unchanged.
                    if (failure.Item.IsDoNotTrigger) {
                        var format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("warning: %s_%s_missing"));
                        FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(this.logFunction, this.addon, Utilities.LogLevel.Warn, FSharpFunc<string, string>.InvokeFast<string>(new StringPipelineHead(format), this.language, this.name));
                        FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(this.logFunction, this.addon, Utilities.LogLevel.Info, ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Attempting to retrieve default language: %s")).Invoke(this.defaultLanguage));
                        // This second result is returned as is, even if it is also a failure.
                        result = Utilities.GetTranslationFromJson(this.name, this.defaultLanguage, this.jsonTranslations);
                    } else {
                        result = response;
                    }
                } else {
                    result = response;
                }
                return Utilities.either.ReturnFrom(result);
            }
        }

        /// <summary>
        /// Behaves the same as StringPipelineTail; it is used only through StringPipelineHeadAlt
        /// for the key-value format.
        /// </summary>
        [Serializable]
        internal sealed class StringPipelineTailAlt : FSharpFunc<string, string> {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> Next;
            [DebuggerNonUserCode]
            internal StringPipelineTailAlt(FSharpFunc<string, string> next) {
                this.Next = next;
            }
            public override string Invoke(string value) {
                return this.Next.Invoke(value);
            }
        }

        /// <summary>
        /// Applies the key, then returns a StringPipelineTailAlt that applies the value.
        /// </summary>
        [Serializable]
        internal sealed class StringPipelineHeadAlt : FSharpFunc<string, FSharpFunc<string, string>> {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> Next;
            [DebuggerNonUserCode]
            internal StringPipelineHeadAlt(FSharpFunc<string, FSharpFunc<string, string>> next) {
                this.Next = next;
            }
            public override FSharpFunc<string, string> Invoke(string value) {
                var next = this.Next.Invoke(value);
                return new StringPipelineTailAlt(next);
            }
        }

        /// <summary>
        /// Formats one metadata entry as key, colon, space, value, so the pair ("env", "prod")
        /// becomes "env: prod".
        /// </summary>
        [Serializable]
        internal sealed class KeyValueFormatter : FSharpFunc<KeyValuePair<string, string>, string> {
            [DebuggerNonUserCode]
            internal KeyValueFormatter() {
            }
            public override string Invoke(KeyValuePair<string, string> kvp) {
                var a = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                return FSharpFunc<string, string>.InvokeFast<string>(new StringPipelineHeadAlt(a), kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Joins the formatted entries with ";" and no trailing separator. FSharpMap enumerates in
        /// key order, so {b=2, a=1} becomes "a: 1;b: 2", and an empty map gives an empty string.
        /// </summary>
        [Serializable]
        internal sealed class MetaDataJoiner : FSharpFunc<FSharpMap<string, string>, string> {
            [DebuggerNonUserCode]
            internal MetaDataJoiner() {
            }
            public override string Invoke(FSharpMap<string, string> meta) {
                return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(
                            new KeyValueFormatter(),
                            meta));
            }
        }

        /// <summary>
        /// Applies the third and last argument of the three-argument format.
        /// </summary>
        [Serializable]
        internal sealed class StringPipelineTailC : FSharpFunc<string, string> {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> Next;
            [DebuggerNonUserCode]
            internal StringPipelineTailC(FSharpFunc<string, string> next) {
                this.Next = next;
            }
            public override string Invoke(string value) {
                return this.Next.Invoke(value);
            }
        }

        /// <summary>
        /// Applies the second argument, then returns a StringPipelineTailC for the third.
        /// </summary>
        [Serializable]
        internal sealed class StringPipelineHeadB : FSharpFunc<string, FSharpFunc<string, string>> {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> Next;
            [DebuggerNonUserCode]
            internal StringPipelineHeadB(FSharpFunc<string, FSharpFunc<string, string>> next) {
                this.Next = next;
            }
            public override FSharpFunc<string, string> Invoke(string value) {
                var next = this.Next.Invoke(value);
                return new StringPipelineTailC(next);
            }
        }

        /// <summary>
        /// Starts a three-argument chain. This class applies the first argument,
        /// StringPipelineHeadB the second and StringPipelineTailC the third, which is how
        /// InvokeFast feeds "%s: %s - %s" its three strings.
        /// </summary>
        [Serializable]
        internal sealed class CurriedStringPipeline : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> Next;
            [DebuggerNonUserCode]
            internal CurriedStringPipeline(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> next) {
                this.Next = next;
            }
            public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string value) {
                var next = this.Next.Invoke(value);
                return new StringPipelineHeadB(next);
            }
        }

        /// <summary>
        /// Applies the second argument of the two-argument formats used for telemetry lines.
        /// </summary>
        [Serializable]
        internal sealed class StringPipelineTailD : FSharpFunc<string, string> {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> Next;
            [DebuggerNonUserCode]
            internal StringPipelineTailD(FSharpFunc<string, string> next) {
                this.Next = next;
            }
            public override string Invoke(string value) {
                return this.Next.Invoke(value);
            }
        }

        /// <summary>
        /// Applies the first argument, then returns a StringPipelineTailD. Both two-argument
        /// telemetry formats go through this pair.
        /// </summary>
        [Serializable]
        internal sealed class StringPipelineHeadD : FSharpFunc<string, FSharpFunc<string, string>> {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> Next;
            [DebuggerNonUserCode]
            internal StringPipelineHeadD(FSharpFunc<string, FSharpFunc<string, string>> next) {
                this.Next = next;
            }
            public override FSharpFunc<string, string> Invoke(string value) {
                var next = this.Next.Invoke(value);
                return new StringPipelineTailD(next);
            }
        }

        [Serializable]
        internal sealed partial class TelemetryActionClosure<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit> {
            /// <summary>
            /// Its Id and Version identify the action in both the log line and the telemetry call.
            /// The adapters arrive only at invoke time, as a tuple.
            /// </summary>
            public T addon;
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public Utilities.AddonActionStrings action;
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpOption<string> details;
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> metaData;
            [DebuggerNonUserCodeAttribute]
            internal TelemetryActionClosure(T addon, Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData) {
                this.addon = addon;
                this.action = action;
                this.details = details;
                this.metaData = metaData;
            }

            /// <summary>
            /// Builds a single text line from the action, details and metadata, writes it to the
            /// logger at Info, then reports the same action to telemetry.
            /// </summary>
            public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> tuple) {
                ITelemetryAdapterV1 telemetry = tuple.Item1;
                ILoggerAdapterV1 logger = tuple.Item2;
                // Id and Version are read by name, as the generic F# original did.
                string id = ((dynamic)addon).Id;
                int version = ((dynamic)addon).Version;
                // Metadata is joined only when present; None stays None, so absent metadata adds
                // nothing to the line.
                FSharpOption<string> meta = OptionModule.Map<FSharpMap<string, string>, string>(new MetaDataJoiner(), metaData);
                // With neither details nor metadata, the line is just the action text.
                string line = action.ToString();
                // Traced for action text "Run", details "ok" and meta "a: 1": both present gives
                // "Run: ok - a: 1", details only gives "Run: ok", and meta only gives "Run - a:
                // 1".
                if (details != null && meta != null) {
                    line = FSharpFunc<string, string>.InvokeFast<string, string>(new CurriedStringPipeline(ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>, Unit, string, string, Tuple<string, string, string>>("%s: %s - %s"))), line, details.Value, meta.Value);
                } else if (details != null) {
                    line = FSharpFunc<string, string>.InvokeFast<string>(new StringPipelineHeadD(ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"))), line, details.Value);
                } else if (meta != null) {
                    line = FSharpFunc<string, string>.InvokeFast<string>(new StringPipelineHeadD(ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s - %s"))), line, meta.Value);
                }
                // The log line is written before telemetry is called, so if the logger throws, no
                // telemetry is sent for this action.
                logger.Info(id, version, line);
                // Telemetry gets the raw details option and the unjoined metadata map, not the
                // formatted log line.
                telemetry.TrackAddonAction(id, version, action.ToString(), details, metaData);
                return null;
            }
        }
    }
}
