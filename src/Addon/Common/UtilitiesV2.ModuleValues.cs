/*
 * Packages the V2 add-on utilities as F# function objects. Most of them pick fields out of
 * LoadParametersV2, pass calls on to UtilitiesV1 helpers, or build the GetAdapters message that
 * ParameterStateV2.PostAndReply needs. The main path starts in AddonActionDispatcher: it asks
 * ParameterStateV2 for the current load parameters, takes the telemetry and logger adapters from
 * them, and hands both to AddonActionNotifier, which builds one log line and then tracks the
 * action. LogMessageRequest picks one of four level-specific logger sinks from a LogLevel tag. The
 * many small string-function wrappers let curried printf formatters be applied to all their
 * arguments through InvokeFast.
 */
using System;
using System.Collections.Generic;
using AddOn.Interfaces.V1;
using Addon.Interfaces.V2;
using IReaverAdapter.V1;
using IReaverAdapter.V2;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    public static partial class UtilitiesV2
    {
        /// <summary>
        /// Takes the logger adapter out of a set of load parameters. It has no fields, so one
        /// instance can serve every call.
        /// </summary>
        [Serializable]
        internal sealed class LoggerAdapterSelector2 : FSharpFunc<LoadParametersV2, ILoggerAdapterV1>
        {
            internal LoggerAdapterSelector2()
            {
            }

            public override ILoggerAdapterV1 Invoke(LoadParametersV2 p)
            {
                return p.loggerAdapter;
            }
        }

        /// <summary>
        /// Wraps a reply channel in a GetAdapters message, the shape PostAndReply needs to ask for
        /// the current LoadParametersV2. The reply is an option, so callers must handle getting
        /// nothing back.
        /// </summary>
        [Serializable]
        internal sealed class GetAdaptersMessageFactory3 : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>>, LoadParameterMsgsV2>
        {
            internal GetAdaptersMessageFactory3()
            {
            }

            public override LoadParameterMsgsV2 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> rc)
            {
                return LoadParameterMsgsV2.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Turns UtilitiesV1.FlattenDeviceTreeV1 into an FSharpFunc value so it can be passed to F#
        /// collection functions such as map or collect.
        /// </summary>
        [Serializable]
        internal sealed class DeviceTreeFlattener : FSharpFunc<DeviceV1, FSharpList<DeviceV1>>
        {
            internal DeviceTreeFlattener()
            {
            }

            public override FSharpList<DeviceV1> Invoke(DeviceV1 device)
            {
                return UtilitiesV1.FlattenDeviceTreeV1(device);
            }
        }

        /// <summary>
        /// Turns UtilitiesV1.FlattenPropertyTreeV1 into an FSharpFunc value; each property becomes
        /// the list that the V1 helper returns for it.
        /// </summary>
        [Serializable]
        internal sealed class PropertyTreeFlattener : FSharpFunc<DevicePropertyV1, FSharpList<DevicePropertyV1>>
        {
            internal PropertyTreeFlattener()
            {
            }

            public override FSharpList<DevicePropertyV1> Invoke(DevicePropertyV1 property)
            {
                return UtilitiesV1.FlattenPropertyTreeV1(property);
            }
        }

        /// <summary>
        /// Derives from the two-argument OptimizedClosures base, so callers that supply the key and
        /// the device together through InvokeFast skip the intermediate one-argument closure.
        /// </summary>
        [Serializable]
        internal sealed class DeviceTreePropertyFinder : OptimizedClosures.FSharpFunc<string, DeviceV1, FSharpOption<string>>
        {
            internal DeviceTreePropertyFinder()
            {
            }

            public override FSharpOption<string> Invoke(string key, DeviceV1 device)
            {
                return UtilitiesV1.FindDeviceTreePropV1(key, device);
            }
        }

        /// <summary>
        /// Passes the optional root device straight to UtilitiesV1.GetServiceTagV1; handling a
        /// missing device is left to that helper.
        /// </summary>
        [Serializable]
        internal sealed class ServiceTagGetter : FSharpFunc<FSharpOption<DeviceV1>, FSharpOption<string>>
        {
            internal ServiceTagGetter()
            {
            }

            public override FSharpOption<string> Invoke(FSharpOption<DeviceV1> root)
            {
                return UtilitiesV1.GetServiceTagV1(root);
            }
        }

        [Serializable]
        internal sealed partial class ReaverVersionProvider : FSharpFunc<Unit, FSharpOption<Version>>
        {
            /// <summary>
            /// The adapter is captured once, but it is queried on every Invoke, so each call
            /// reports the version the adapter gives at that moment.
            /// </summary>
            public IReaverAdapterV2 reaver;

            internal ReaverVersionProvider(IReaverAdapterV2 reaver)
            {
                this.reaver = reaver;
            }

            /// <summary>
            /// The Unit parameter delays the version lookup until the function is applied, and
            /// every application asks the adapter again.
            /// </summary>
            public override FSharpOption<Version> Invoke(Unit unitVar)
            {
                return reaver.GetVersion();
            }
        }

        /// <summary>
        /// Passes the app-state store to UtilitiesV1.DownloadAllowedV1. In the Choice result, the
        /// first case carries no data and the second carries a ChoiceMessage.
        /// </summary>
        [Serializable]
        internal sealed class DownloadAllowedCheck : FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            internal DownloadAllowedCheck()
            {
            }

            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(IAppStateDataStoreAdapterV1 appstate)
            {
                return UtilitiesV1.DownloadAllowedV1(appstate);
            }
        }

        /// <summary>
        /// Reads proxy settings through UtilitiesV1.GetProxySettingsV1 and returns them as an
        /// option, so an absent setting comes back as None.
        /// </summary>
        [Serializable]
        internal sealed class ProxySettingsGetter : FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<Utilities.ProxySettings>>
        {
            internal ProxySettingsGetter()
            {
            }

            public override FSharpOption<Utilities.ProxySettings> Invoke(IAppStateDataStoreAdapterV1 appstate)
            {
                return UtilitiesV1.GetProxySettingsV1(appstate);
            }
        }

        /// <summary>
        /// Builds an optional System.Net.WebProxy from app state by way of
        /// UtilitiesV1.CreateWebProxyV1.
        /// </summary>
        [Serializable]
        internal sealed class WebProxyFactory : FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<System.Net.WebProxy>>
        {
            internal WebProxyFactory()
            {
            }

            public override FSharpOption<System.Net.WebProxy> Invoke(IAppStateDataStoreAdapterV1 appstate)
            {
                return UtilitiesV1.CreateWebProxyV1(appstate);
            }
        }

        /// <summary>
        /// Two-argument closure for an ETag request: the URL comes first and the app-state store
        /// second, matching the order UtilitiesV1.ETagRequestV1 expects.
        /// </summary>
        [Serializable]
        internal sealed class ETagRequester : OptimizedClosures.FSharpFunc<string, IAppStateDataStoreAdapterV1, FSharpChoice<string, Utilities.ChoiceMessage>>
        {
            internal ETagRequester()
            {
            }

            public override FSharpChoice<string, Utilities.ChoiceMessage> Invoke(string url, IAppStateDataStoreAdapterV1 appstate)
            {
                return UtilitiesV1.ETagRequestV1(url, appstate);
            }
        }

        /// <summary>
        /// Holds the formatter after it has received its first argument, and passes the second
        /// argument straight through to it.
        /// </summary>
        [Serializable]
        internal sealed class ChainedStringFunc : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> InnerFunction;

            internal ChainedStringFunc(FSharpFunc<string, string> innerFunction)
            {
                this.InnerFunction = innerFunction;
            }

            public override string Invoke(string value)
            {
                return InnerFunction.Invoke(value);
            }
        }

        /// <summary>
        /// This class is not an OptimizedClosures subtype, so InvokeFast on it falls back to
        /// calling Invoke with the first argument and then Invoke on the result with the second.
        /// The output is the same as applying the formatter directly.
        /// </summary>
        [Serializable]
        internal sealed class CurriedStringFunc : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> OuterFunction;

            internal CurriedStringFunc(FSharpFunc<string, FSharpFunc<string, string>> outerFunction)
            {
                this.OuterFunction = outerFunction;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                FSharpFunc<string, string> next = OuterFunction.Invoke(value);
                return new ChainedStringFunc(next);
            }
        }

        [Serializable]
        internal sealed class KeyValueFormatter3 : FSharpFunc<KeyValuePair<string, string>, string>
        {
            internal KeyValueFormatter3()
            {
            }

            public override string Invoke(KeyValuePair<string, string> kvp)
            {
                // For a pair with key "a" and value "1", the formatter's result is "a: 1".
                FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString(
                    new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                return FSharpFunc<string, string>.InvokeFast<string>(new CurriedStringFunc(format), kvp.Key, kvp.Value);
            }
        }

        [Serializable]
        internal sealed class MetaDataSerializer : FSharpFunc<FSharpMap<string, string>, string>
        {
            internal MetaDataSerializer()
            {
            }

            public override string Invoke(FSharpMap<string, string> meta)
            {
                // FSharpMap enumerates in ascending key order, so a map holding b→"2" and a→"1"
                // serializes as "a: 1;b: 2". An empty map gives the empty string.
                return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new KeyValueFormatter3(), meta));
            }
        }

        /// <summary>
        /// Second stage of the "%s: %s" formatter that AddonActionNotifier uses when only details
        /// are present; it passes the remaining argument through.
        /// </summary>
        [Serializable]
        internal sealed class ComposedStringFunc : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> InnerStringFunction;

            internal ComposedStringFunc(FSharpFunc<string, string> innerStringFunction)
            {
                this.InnerStringFunction = innerStringFunction;
            }

            public override string Invoke(string value)
            {
                return InnerStringFunction.Invoke(value);
            }
        }

        /// <summary>
        /// Applies the outer formatter to the action text, then wraps the result so that InvokeFast
        /// can supply the details text next.
        /// </summary>
        [Serializable]
        internal sealed class ComposedStringFuncFactory : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> OuterFunction;

            internal ComposedStringFuncFactory(FSharpFunc<string, FSharpFunc<string, string>> outerFunction)
            {
                this.OuterFunction = outerFunction;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                FSharpFunc<string, string> next = OuterFunction.Invoke(value);
                return new ComposedStringFunc(next);
            }
        }

        /// <summary>
        /// Last stage of the three-argument chain; it receives the metadata text and returns the
        /// finished line.
        /// </summary>
        [Serializable]
        internal sealed class StringFuncTail : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> InnerMostFunction;

            internal StringFuncTail(FSharpFunc<string, string> innerMostFunction)
            {
                this.InnerMostFunction = innerMostFunction;
            }

            public override string Invoke(string value)
            {
                return InnerMostFunction.Invoke(value);
            }
        }

        /// <summary>
        /// Middle stage of the three-argument chain: it applies the details text and hands back the
        /// stage that waits for the metadata text.
        /// </summary>
        [Serializable]
        internal sealed class StringFuncFactory : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> MiddleFunction;

            internal StringFuncFactory(FSharpFunc<string, FSharpFunc<string, string>> middleFunction)
            {
                this.MiddleFunction = middleFunction;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                FSharpFunc<string, string> next = MiddleFunction.Invoke(value);
                return new StringFuncTail(next);
            }
        }

        /// <summary>
        /// First stage for "%s: %s - %s". Applying the action text, then the details, then the
        /// metadata passes through this class, StringFuncFactory and StringFuncTail in turn.
        /// </summary>
        [Serializable]
        internal sealed class StringFuncFactoryCurried : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
        {
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> OuterCurriedFunction;

            internal StringFuncFactoryCurried(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> outerCurriedFunction)
            {
                this.OuterCurriedFunction = outerCurriedFunction;
            }

            public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string value)
            {
                FSharpFunc<string, FSharpFunc<string, string>> next = OuterCurriedFunction.Invoke(value);
                return new StringFuncFactory(next);
            }
        }

        /// <summary>
        /// Final stage of the "%s - %s" formatter used when only metadata is present.
        /// </summary>
        [Serializable]
        internal sealed class StringFuncTail2 : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> InnerStringFunction;

            internal StringFuncTail2(FSharpFunc<string, string> innerStringFunction)
            {
                this.InnerStringFunction = innerStringFunction;
            }

            public override string Invoke(string value)
            {
                return InnerStringFunction.Invoke(value);
            }
        }

        /// <summary>
        /// Applies the action text to the "%s - %s" formatter and wraps the result so the metadata
        /// text can be applied second.
        /// </summary>
        [Serializable]
        internal sealed class StringFuncFactory2 : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> OuterFunction;

            internal StringFuncFactory2(FSharpFunc<string, FSharpFunc<string, string>> outerFunction)
            {
                this.OuterFunction = outerFunction;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                FSharpFunc<string, string> next = OuterFunction.Invoke(value);
                return new StringFuncTail2(next);
            }
        }

        [Serializable]
        internal sealed partial class AddonActionNotifier<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
        {
            public Utilities.AddonActionStrings action;
            public FSharpOption<string> details;
            /// <summary>
            /// Kept as the raw map option so telemetry receives the map itself, while the log line
            /// receives its serialized text.
            /// </summary>
            public FSharpOption<FSharpMap<string, string>> metaData;
            /// <summary>
            /// The add-on object is typed generically, and its Id and Version are read at run time
            /// when Invoke is called.
            /// </summary>
            public T addon;

            internal AddonActionNotifier(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                this.action = action;
                this.details = details;
                this.metaData = metaData;
                this.addon = addon;
            }

            /// <summary>
            /// Logs "action: details - meta" (each part only when present) at Info, then tracks the
            /// action with the raw options.
            /// </summary>
            public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> adapters)
            {
                // The tuple order, telemetry first and logger second, is the order
                // TelemetryLoggerTupleSelector builds it in.
                ITelemetryAdapterV1 telemetry = adapters.Item1;
                ILoggerAdapterV1 logger = adapters.Item2;
                // Id and Version are read by name, as the generic F# original did.
                string id = ((dynamic)addon).Id;
                int version = ((dynamic)addon).Version;
                // The result is None when metaData is None and Some "" when the map is empty, so
                // an empty map still adds a " - " suffix.
                FSharpOption<string> meta = OptionModule.Map<FSharpMap<string, string>, string>(new MetaDataSerializer(), metaData);
                string line = action.ToString();
                // F# represents None as null, so these checks test for presence. If the action
                // prints as A, with details "d" and metadata holding k→"v", the line is "A: d - k:
                // v".
                if (details != null && meta != null)
                {
                    line = FSharpFunc<string, string>.InvokeFast<string, string>(new StringFuncFactoryCurried(ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>, Unit, string, string, Tuple<string, string, string>>("%s: %s - %s"))), line, details.Value, meta.Value);
                }
                else if (details != null)
                {
                    line = FSharpFunc<string, string>.InvokeFast<string>(new ComposedStringFuncFactory(ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"))), line, details.Value);
                }
                else if (meta != null)
                {
                    line = FSharpFunc<string, string>.InvokeFast<string>(new StringFuncFactory2(ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s - %s"))), line, meta.Value);
                }
                // The log line is written before tracking and there is no try/catch, so an
                // exception from the logger stops the telemetry call.
                logger.Info(id, version, line);
                telemetry.TrackAddonAction(id, version, action.ToString(), details, metaData);
                // Null is the F# representation of the Unit value.
                return null;
            }
        }

        /// <summary>
        /// Pairs the telemetry and logger adapters from one set of load parameters, so both calls
        /// in AddonActionNotifier come from the same snapshot.
        /// </summary>
        [Serializable]
        internal sealed class TelemetryLoggerTupleSelector : FSharpFunc<LoadParametersV2, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
        {
            internal TelemetryLoggerTupleSelector()
            {
            }

            public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV2 p)
            {
                return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
            }
        }

        /// <summary>
        /// Builds the same GetAdapters message as GetAdaptersMessageFactory3; AddonActionDispatcher
        /// uses it to fetch the adapters before notifying.
        /// </summary>
        [Serializable]
        internal sealed class AdapterRequestMessageFactory : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>>, LoadParameterMsgsV2>
        {
            internal AdapterRequestMessageFactory()
            {
            }

            public override LoadParameterMsgsV2 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> rc)
            {
                return LoadParameterMsgsV2.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Four-argument closure that ties the steps together: fetch the parameters, select the
        /// adapters, then log and track. Callers supplying all four arguments through InvokeFast
        /// skip any partial application.
        /// </summary>
        [Serializable]
        internal sealed class AddonActionDispatcher<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, T, Unit>
        {
            internal AddonActionDispatcher()
            {
            }

            public override Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                // The reply arrives through the channel placed in the GetAdapters message, and the
                // result is the parameter option that comes back on it.
                FSharpOption<LoadParametersV2> parameters = ParameterStateV2.PostAndReply<FSharpOption<LoadParametersV2>>(new AdapterRequestMessageFactory(), null);
                FSharpOption<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>> adapters =
                    OptionModule.Map<LoadParametersV2, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new TelemetryLoggerTupleSelector(), parameters);
                // Iterate runs the notifier only when adapters is Some. If no parameters come
                // back, nothing is logged or tracked and no error is raised.
                OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new AddonActionNotifier<T>(action, details, metaData, addon), adapters);
                return null;
            }
        }

        /// <summary>
        /// Error-level sink whose arguments are passed straight to the logger as add-on id,
        /// version and message.
        /// </summary>
        [Serializable]
        internal sealed class ErrorLogInvoker2 : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal ErrorLogInvoker2(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string addonId, int addonVersion, string message)
            {
                logger.Error(addonId, addonVersion, message);
                return null;
            }
        }

        /// <summary>
        /// Warn-level sink whose arguments are passed straight to the logger as add-on id,
        /// version and message.
        /// </summary>
        [Serializable]
        internal sealed class WarnLogInvoker2 : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal WarnLogInvoker2(ILoggerAdapterV1 logger)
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
        /// Info-level sink whose arguments are passed straight to the logger as add-on id,
        /// version and message.
        /// </summary>
        [Serializable]
        internal sealed class InfoLogInvoker2 : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal InfoLogInvoker2(ILoggerAdapterV1 logger)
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
        /// Debug-level sink whose arguments are passed straight to the logger as add-on id,
        /// version and message.
        /// </summary>
        [Serializable]
        internal sealed class DebugLogInvoker2 : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal DebugLogInvoker2(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string addonId, int addonVersion, string message)
            {
                logger.Debug(addonId, addonVersion, message);
                return null;
            }
        }

        [Serializable]
        internal sealed partial class LogMessageRequest<T> : FSharpFunc<ILoggerAdapterV1, Unit>
        {
            /// <summary>
            /// Generic add-on whose Id and Version are bound at run time, so any type used here
            /// must expose both members.
            /// </summary>
            public T addon;
            public Utilities.LogLevel level;
            public string msg;

            internal LogMessageRequest(T addon, Utilities.LogLevel level, string msg)
            {
                this.addon = addon;
                this.level = level;
                this.msg = msg;
            }

            /// <summary>
            /// Writes msg through the logger method of the level; an unknown level is written as an
            /// error.
            /// </summary>
            public override Unit Invoke(ILoggerAdapterV1 logger)
            {
                OptimizedClosures.FSharpFunc<string, int, string, Unit> writer;
                // Dispatches on the union tag rather than the value, so each case of LogLevel
                // selects a sink regardless of any data it carries.
                switch (level.Tag)
                {
                    case Utilities.LogLevel.Tags.Warn:
                        writer = new WarnLogInvoker2(logger);
                        break;
                    case Utilities.LogLevel.Tags.Info:
                        writer = new InfoLogInvoker2(logger);
                        break;
                    case Utilities.LogLevel.Tags.Debug:
                        writer = new DebugLogInvoker2(logger);
                        break;
                    // Error and any tag not listed above both go to the error sink.
                    default:
                        writer = new ErrorLogInvoker2(logger);
                        break;
                }
                // The dynamic casts need Id to convert to string and Version to int. Otherwise the
                // runtime binder throws, and the message is not logged.
                return writer.Invoke((string)((dynamic)addon).Id, (int)((dynamic)addon).Version, msg);
            }
        }
    }
}
