/*
 * Decides whether an add-on triggers through a chain of closures joined by FSharpx Choice.bind.
 * CompleteEntryCheck takes a destination path, and each stage either stops with a DoNotTrigger
 * reason or builds and hands control to the next stage. In order, the stages check the complete
 * and max app-state entries, the device tree from the adapter, its system devices, their T1
 * product property values, and finally the product and hardware id match. appstate is passed to
 * each stage, and the last stage writes an install reason before returning a product name as
 * Choice1Of2. The remaining classes format metadata maps and wrap curried F# string functions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using static Addon.Common.Utilities;
using static Addon.Common.UtilitiesV2;
using Addon.Interfaces.V2;
using AddOn.Interfaces.V1;
using IReaverAdapter.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

public static partial class AddonLogFormatters
{
    internal sealed partial class ProductCheckClosure : FSharpFunc<Unit, FSharpChoice<string, ChoiceMessage>>
    {
        /// <summary>
        /// Horizon 15 wins outright, while Horizon 17 also needs a keyboard hardware id. Only these
        /// two outcomes store install as the reason entry and return Choice1Of2; every other path
        /// returns a DoNotTrigger and leaves the reason entry untouched.
        /// </summary>
        public override FSharpChoice<string, ChoiceMessage> Invoke(Unit unit)
        {
            // Hardware id values come from every device in the flattened tree, not only from the
            // system devices that supplied t1ProductValues. Each device's properties are
            // flattened, kept by the IsWinPrimaryHardwareIdProperty filter, lowercased and
            // concatenated. The pipeline is lazy, so it runs only when tryFindKeyboardHardwareId
            // enumerates it.
            IEnumerable<string> hardwareIdValues = SeqModule.Concat<IEnumerable<string>, string>(SeqModule.Map(new LowercasedPropertyValues(), SeqModule.Filter(new IsWinPrimaryHardwareIdProperty(), SeqModule.Concat<IEnumerable<DevicePropertyV1>, DevicePropertyV1>(SeqModule.Map(new FlattenDeviceTreeProperties(), flatDeviceTree)))));

            // Checked first, so a Horizon 15 match returns before any hardware id is examined.
            var productMatch = TestInterface.tryFindHorizon15(t1ProductValues);

            if (productMatch != null)
            {
                appstate.AddEntry("addon.GALDAVIK.PerKey.KB.FW.V20.reason", "install");
                return FSharpChoice<string, ChoiceMessage>.NewChoice1Of2("horizon_15");
            }

            var t1Match = TestInterface.tryFindHorizon17(t1ProductValues);

            if (t1Match != null)
            {
                // Only reached with a Horizon 17 match; without a matching keyboard hardware id,
                // control falls through to the lookup below.
                var hardwareIdMatch = TestInterface.tryFindKeyboardHardwareId(hardwareIdValues);

                if (hardwareIdMatch != null)
                {
                    appstate.AddEntry("addon.GALDAVIK.PerKey.KB.FW.V20.reason", "install");
                    return FSharpChoice<string, ChoiceMessage>.NewChoice1Of2("horizon_17");
                }
            }

            // Reaching here means either no Horizon 17 match above or a match without a keyboard
            // hardware id. A match here therefore yields prop_missing: the product is recognised
            // but the hardware id is absent.
            var t1MatchAgain = TestInterface.tryFindHorizon17(t1ProductValues);

            if (t1MatchAgain != null)
            {
                return FSharpChoice<string, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("prop_missing", null)));
            }

            // Neither product was found among the T1 values.
            return FSharpChoice<string, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("not_applicable", null)));
        }
    }

    /// <summary>
    /// Fifth stage: runs only when system devices exist, and stops with t1_property_missing when
    /// none of them carries a T1 product property value.
    /// </summary>
    [Serializable]
    internal sealed class PropertyPresenceCheck : FSharpFunc<Unit, FSharpChoice<string, ChoiceMessage>>
    {
        public IAppStateDataStoreAdapterV1 appstate;

        /// <summary>
        /// The whole flattened tree, passed on so the last stage can search hardware ids across all
        /// devices.
        /// </summary>
        public FSharpList<DeviceV1> flatDeviceTree;

        /// <summary>
        /// Only the devices kept by DeviceFilter; T1 product values are read from these.
        /// </summary>
        public IEnumerable<DeviceV1> systemDevices;

        [DebuggerNonUserCode]
        internal PropertyPresenceCheck(IAppStateDataStoreAdapterV1 appstate, FSharpList<DeviceV1> flatDeviceTree, IEnumerable<DeviceV1> systemDevices)
        {
            this.appstate = appstate;
            this.flatDeviceTree = flatDeviceTree;
            this.systemDevices = systemDevices;
        }

        public override FSharpChoice<string, ChoiceMessage> Invoke(Unit unit)
        {
            // Lazy pipeline that flattens each system device's properties, keeps T1 product
            // properties, lowercases their values and concatenates them. Because it is lazy,
            // IsEmpty below and each later product lookup re-run it over systemDevices.
            IEnumerable<string> t1ProductValues = SeqModule.Concat<IEnumerable<string>, string>(SeqModule.Map(new PropertyValuesLowercased(), SeqModule.Filter(new IsT1ProductProperty(), (SeqModule.Concat<IEnumerable<DevicePropertyV1>, DevicePropertyV1>(SeqModule.Map(new FlattenDeviceProperties(), systemDevices))))));

            // Built eagerly, but Choice.bind invokes it only when the guard below yields
            // Choice1Of2.
            ProductCheckClosure continuation = new ProductCheckClosure(appstate, flatDeviceTree, t1ProductValues);

            FSharpChoice<Unit, ChoiceMessage> elseChoice;

            if (SeqModule.IsEmpty(t1ProductValues))
            {
                elseChoice = FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("t1_property_missing", null)));

            }
            else
            {
                // Choice1Of2 carrying null is the runtime form of F# unit, which lets bind pass
                // control on.
                elseChoice = FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
            }

            // Choice.bind returns the continuation's result for Choice1Of2 and passes a Choice2Of2
            // through unchanged, so the first failing stage's DoNotTrigger reason becomes the
            // final result.
            return FSharpx.Choice.bind(continuation, elseChoice);
        }
    }

    /// <summary>
    /// Fourth stage: receives the unwrapped device tree, flattens it, and stops with
    /// system_device_missing when DeviceFilter keeps no device.
    /// </summary>
    [Serializable]
    internal sealed class SystemDeviceCheck : FSharpFunc<DeviceV1, FSharpChoice<string, ChoiceMessage>>
    {
        public IAppStateDataStoreAdapterV1 appstate;

        [DebuggerNonUserCode]
        internal SystemDeviceCheck(IAppStateDataStoreAdapterV1 appstate)
        {
            this.appstate = appstate;
        }

        public override FSharpChoice<string, ChoiceMessage> Invoke(DeviceV1 deviceTree)
        {

            // The flattened list is built once here and is reused by the later stages.
            FSharpList<DeviceV1> flatDeviceTree = FlattenDeviceTreeV2.Invoke(deviceTree);

            // Lazy filter; IsEmpty below enumerates only until the first kept device.
            IEnumerable<DeviceV1> systemDevices = SeqModule.Filter(new DeviceFilter(), flatDeviceTree);

            PropertyPresenceCheck continuation = new PropertyPresenceCheck(appstate, flatDeviceTree, systemDevices);

            FSharpChoice<Unit, ChoiceMessage> elseChoice;

            if (SeqModule.IsEmpty(systemDevices))
            {
                elseChoice = FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("system_device_missing", null)));

            }
            else
            {
                elseChoice = FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
            }

            return FSharpx.Choice.bind(continuation, elseChoice);
        }
    }

    /// <summary>
    /// Third stage: asks the adapter for the device tree and stops with device_tree_missing when
    /// none comes back.
    /// </summary>
    [Serializable]
    internal sealed class DeviceTreeLoader : FSharpFunc<Unit, FSharpChoice<string, ChoiceMessage>>
    {
        public LoadParametersV2 loadParameters;

        public IAppStateDataStoreAdapterV1 appstate;

        [DebuggerNonUserCode]
        internal DeviceTreeLoader(LoadParametersV2 loadParameters, IAppStateDataStoreAdapterV1 appstate)
        {
            this.loadParameters = loadParameters;
            this.appstate = appstate;
        }

        public override FSharpChoice<string, ChoiceMessage> Invoke(Unit unit)
        {
            SystemDeviceCheck continuation = new SystemDeviceCheck(appstate);

            // The first tuple item is an F# option, and a null reference is the runtime form of
            // None.
            var tuple = loadParameters.reaverAdapter.GetDeviceTree();

            FSharpChoice<DeviceV1, ChoiceMessage> elseChoice;

            if (tuple.Item1 != null)
            {
                var deviceTree = tuple.Item1;
                // Value unwraps the Some case, so SystemDeviceCheck receives the DeviceV1 itself.
                elseChoice = FSharpChoice<DeviceV1, ChoiceMessage>.NewChoice1Of2(deviceTree.Value);
            }
            else
            {
                elseChoice = FSharpChoice<DeviceV1, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("device_tree_missing", null)));
            }

            return FSharpx.Choice.bind(continuation, elseChoice);
        }
    }

    /// <summary>
    /// Second stage: stops with max when the max entry exists in app state, and otherwise moves on
    /// to loading the device tree.
    /// </summary>
    [Serializable]
    internal sealed class MaxEntryCheck : FSharpFunc<Unit, FSharpChoice<string, ChoiceMessage>>
    {
        public LoadParametersV2 loadParameters;

        public IAppStateDataStoreAdapterV1 appstate;

        /// <summary>
        /// Held only for the cleanup call on the max branch.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string destinationPath;

        [DebuggerNonUserCode]
        internal MaxEntryCheck(LoadParametersV2 loadParameters, IAppStateDataStoreAdapterV1 appstate, string destinationPath)
        {
            this.loadParameters = loadParameters;
            this.appstate = appstate;
            this.destinationPath = destinationPath;
        }

        public override FSharpChoice<string, ChoiceMessage> Invoke(Unit unit)
        {
            DeviceTreeLoader continuation = new DeviceTreeLoader(loadParameters, appstate);

            // Only presence matters: any non-null result for the max key counts, whatever its
            // content.
            bool isMax = appstate.RequestEntry("addon.GALDAVIK.PerKey.KB.FW.V20.max") != null;

            FSharpChoice<Unit, ChoiceMessage> elseChoice;

            if (isMax)
            {
                // Cleanup runs on the path handed down from CompleteEntryCheck, and it runs
                // before the DoNotTrigger is returned, so it happens even though nothing is
                // offered.
                TestInterface.cleanUpHelper(destinationPath);

                elseChoice = FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("max", null)));
            }
            else
            {
                elseChoice = FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
            }

            return FSharpx.Choice.bind(continuation, elseChoice);
        }
    }

    /// <summary>
    /// Entry point of the chain, as a function of the destination path that is threaded to
    /// MaxEntryCheck for cleanup. Complete is checked before max, so a device holding both entries
    /// reports complete.
    /// </summary>
    [Serializable]
    internal sealed class CompleteEntryCheck : FSharpFunc<string, FSharpChoice<string, ChoiceMessage>>
    {
        public LoadParametersV2 loadParameters;

        public IAppStateDataStoreAdapterV1 appstate;

        [DebuggerNonUserCode]
        internal CompleteEntryCheck(LoadParametersV2 loadParameters, IAppStateDataStoreAdapterV1 appstate)
        {
            this.loadParameters = loadParameters;
            this.appstate = appstate;
        }

        public override FSharpChoice<string, ChoiceMessage> Invoke(string destinationPath)
        {
            MaxEntryCheck continuation = new MaxEntryCheck(loadParameters, appstate, destinationPath);

            // Presence check like the max one: any non-null entry counts as complete.
            bool isComplete = appstate.RequestEntry("addon.GALDAVIK.PerKey.KB.FW.V20.complete") != null;

            FSharpChoice<Unit, ChoiceMessage> elseChoice;

            if (isComplete)
            {
                // This cleanup runs on the same path as the one in MaxEntryCheck. Only one of the
                // two runs per call, because a complete device never reaches the max check.
                TestInterface.cleanUpHelper(destinationPath);

                elseChoice = FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("complete", null)));
            }
            else
            {
                elseChoice = FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
            }

            return FSharpx.Choice.bind(continuation, elseChoice);
        }
    }

    /// <summary>
    /// Forwards the final string argument to the wrapped one-argument function; it is the inner
    /// half of the two-argument wrapper used by MetaEntryFormatter.
    /// </summary>
    [Serializable]
    internal sealed class BoundStringFunction : FSharpFunc<string, string>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, string> Inner;

        [DebuggerNonUserCode]
        internal BoundStringFunction(FSharpFunc<string, string> inner)
        {
            Inner = inner;
        }

        public override string Invoke(string arg)
        {
            return Inner.Invoke(arg);
        }
    }

    /// <summary>
    /// Applies the first argument to the curried function and wraps the resulting one-argument
    /// function in BoundStringFunction.
    /// </summary>
    [Serializable]
    internal sealed class PartialStringFunction : FSharpFunc<string, FSharpFunc<string, string>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, FSharpFunc<string, string>> Inner;

        [DebuggerNonUserCode]
        internal PartialStringFunction(FSharpFunc<string, FSharpFunc<string, string>> inner)
        {
            Inner = inner;
        }

        public override FSharpFunc<string, string> Invoke(string arg)
        {
            FSharpFunc<string, string> next = Inner.Invoke(arg);

            return new BoundStringFunction(next);
        }
    }

    /// <summary>
    /// Formats one metadata pair as the key, a colon, a space and the value.
    /// </summary>
    [Serializable]
    internal sealed class MetaEntryFormatter : FSharpFunc<KeyValuePair<string, string>, string>
    {
        [DebuggerNonUserCode]
        internal MetaEntryFormatter()
        {
        }

        public override string Invoke(KeyValuePair<string, string> kvp)
        {
            // The format takes two %s arguments and yields a curried function; for example, key
            // color and value red become "color: red".
            FSharpFunc<string, FSharpFunc<string, string>> format = PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));

            // InvokeFast supplies both key and value to the two-level curried function in one
            // call.
            return FSharpFunc<string, string>.InvokeFast(new PartialStringFunction(format), kvp.Key, kvp.Value);
        }
    }

    /// <summary>
    /// Joins the formatted pairs with ";" and no trailing separator, so an empty map gives an empty
    /// string. FSharpMap enumerates in key order, so a map of b to 2 and a to 1 becomes "a: 1;b:
    /// 2".
    /// </summary>
    [Serializable]
    internal sealed class MetaFormatter : FSharpFunc<FSharpMap<string, string>, string>
    {
        [DebuggerNonUserCode]
        internal MetaFormatter()
        {
        }

        public override string Invoke(FSharpMap<string, string> meta)
        {
            return String.Join(";", SeqModule.Map(new MetaEntryFormatter(), meta));
        }
    }

    /// <summary>
    /// Last link of a three-argument curried string function: forwards the final argument and
    /// returns the string.
    /// </summary>
    [Serializable]
    internal sealed class ChainedStringFunction : FSharpFunc<string, string>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, string> Inner;

        [DebuggerNonUserCode]
        internal ChainedStringFunction(FSharpFunc<string, string> inner)
        {
            Inner = inner;
        }

        public override string Invoke(string arg)
        {
            return Inner.Invoke(arg);
        }
    }

    /// <summary>
    /// Middle link: applies the second argument and wraps the result in ChainedStringFunction.
    /// </summary>
    [Serializable]
    internal sealed class ChainedPartialFunction : FSharpFunc<string, FSharpFunc<string, string>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, FSharpFunc<string, string>> Inner;

        [DebuggerNonUserCode]
        internal ChainedPartialFunction(FSharpFunc<string, FSharpFunc<string, string>> inner)
        {
            Inner = inner;
        }

        public override FSharpFunc<string, string> Invoke(string arg)
        {
            FSharpFunc<string, string> next = Inner.Invoke(arg);

            return new ChainedStringFunction(next);
        }
    }

    /// <summary>
    /// Outer wrapper for a three-argument curried string function; each Invoke applies one argument
    /// and returns the next wrapper, and the third call produces the string.
    /// </summary>
    [Serializable]
    internal sealed class CurriedStringFunction : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> Inner;

        [DebuggerNonUserCode]
        internal CurriedStringFunction(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> inner)
        {
            Inner = inner;
        }

        public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string arg)
        {
            FSharpFunc<string, FSharpFunc<string, string>> next = Inner.Invoke(arg);

            return new ChainedPartialFunction(next);
        }
    }

    /// <summary>
    /// Same forwarding shape as BoundStringFunction: passes the last argument straight through.
    /// </summary>
    [Serializable]
    internal sealed class NestedStringFunction : FSharpFunc<string, string>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, string> Inner;

        [DebuggerNonUserCode]
        internal NestedStringFunction(FSharpFunc<string, string> inner)
        {
            Inner = inner;
        }

        public override string Invoke(string arg)
        {
            return Inner.Invoke(arg);
        }
    }

    /// <summary>
    /// Same shape as PartialStringFunction, wrapping the partially applied result in
    /// NestedStringFunction.
    /// </summary>
    [Serializable]
    internal sealed class NestedPartialFunction : FSharpFunc<string, FSharpFunc<string, string>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, FSharpFunc<string, string>> Inner;

        [DebuggerNonUserCode]
        internal NestedPartialFunction(FSharpFunc<string, FSharpFunc<string, string>> inner)
        {
            Inner = inner;
        }

        public override FSharpFunc<string, string> Invoke(string arg)
        {
            FSharpFunc<string, string> next = Inner.Invoke(arg);

            return new NestedStringFunction(next);
        }
    }

    [Serializable]
    internal sealed partial class ActionTelemetryLogger : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
    {
        /// <summary>
        /// Addon instance captured together with the action it reports.
        /// </summary>
        public IAddonV2 hiddenAddon;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AddonActionStrings action;

        /// <summary>
        /// F# option, so it may be None, which is null at runtime.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpOption<string> details;

        /// <summary>
        /// Optional metadata map, also None when absent.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpOption<FSharpMap<string, string>> metaData;

        /// <summary>
        /// Captures the values up front; Invoke later receives the telemetry and logger adapters as
        /// a single tuple.
        /// </summary>
        [DebuggerNonUserCode]
        internal ActionTelemetryLogger(IAddonV2 hiddenAddon, AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData)
        {
            this.hiddenAddon = hiddenAddon;
            this.action = action;
            this.details = details;
            this.metaData = metaData;
        }
    }
}
