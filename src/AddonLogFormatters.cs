/*
 * Handles the end of an external firmware process and implements the addon's verification,
 * triggering and action steps, passing F# option and choice values between the steps.
 * HandleProcessExit reports the process exit code. It then takes the return code from app state
 * or, failing that, from a return-code log file. Codes 0, 2 or 3 lead to a completion report with
 * output-log details and a stored completion flag, and any other result leads to a parsing report.
 * FirmwareAddon chains its steps with Choice.bind, so a later function object runs only on a
 * Choice1Of2 result. The small sealed FSharpFunc classes lowercase text, flatten device property
 * trees and select properties by key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Addon.Common;
using static Addon.Common.Utilities;
using static Addon.Common.UtilitiesV2;
using Addon.Interfaces.V2;
using AddOn.Interfaces.V1;
using IReaverAdapter.V1;

public static partial class AddonLogFormatters
{
    /// <summary> 
    /// Final parsing of return code etc 
    /// </summary>   
    /// <remarks>
    ///     val HandleProcessExit :
    ///       loadParameters: LoadParametersV2 ->
    ///       hiddenAddon: IAddonV2 ->
    ///       appstate: IAppStateDataStoreAdapterV1 ->
    ///       returnCodeLogPath: string ->
    ///       outputLogPath: string ->
    ///       process: Diagnostics.Process ->
    ///       unitVar: unit
    ///         -> unit
    /// </remarks> 
    internal static void HandleProcessExit(LoadParametersV2 loadParameters, IAddonV2 hiddenAddon, IAppStateDataStoreAdapterV1 appstate, string returnCodeLogPath, string outputLogPath, Process process, Microsoft.FSharp.Core.Unit unitVar)
    {
        // The same action variable is reassigned for each report, so each report's action is set
        // just before its AddonActionClosureState is built.
        AddonActionStrings action = AddonActionStrings.ProcessComplete;
        int exitCode = process.ExitCode;
        string message = exitCode.ToString();
        // The raw exit code becomes the reported value, so an exit code of 3 is reported as Some
        // "3" with no details.
        Microsoft.FSharp.Core.FSharpOption<string> returnCode = Microsoft.FSharp.Core.FSharpOption<string>.Some(message);
        Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>> details = null;
        // The logger and telemetry adapters come from posting a message to ParameterStateV2; if
        // the reply is None, Map yields None and Iterate makes no report at all.
        Microsoft.FSharp.Core.OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new AddonActionClosureState(hiddenAddon, action, returnCode, details), Microsoft.FSharp.Core.OptionModule.Map<LoadParametersV2, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new AdapterPairFromParams(), ParameterStateV2.PostAndReply<Microsoft.FSharp.Core.FSharpOption<LoadParametersV2>>(new GetAdaptersMsgFactory(), null)));

        // A stored exit code in app state takes precedence over the return-code log, and the
        // process's own ExitCode is only reported, never used for the decision below.
        Microsoft.FSharp.Core.FSharpOption<string> storedExitCode = appstate.RequestEntry("addon.GALDAVIK.PerKey.KB.FW.V20.qa.exit.code");
        returnCode = (storedExitCode == null ? TestInterface.readFile(returnCodeLogPath, "return_code_log", loadParameters, hiddenAddon) : storedExitCode);
        // The output log is read whatever the return code, and it feeds either the success details
        // or the failure message.
        Microsoft.FSharp.Core.FSharpOption<string> outputLog = TestInterface.readFile(outputLogPath, "output_log", loadParameters, hiddenAddon);

        // The value is compared exactly and ordinally against "0", "2" and "3", so text such as "0
        // " or "00" falls through to the parsing report.
        if (returnCode != null && (string.Equals(returnCode.Value, "0") || string.Equals(returnCode.Value, "2") || string.Equals(returnCode.Value, "3")))
        {
            // OutputLogDetails turns the output log text into a string map, and details stays None
            // when the output log could not be read.
            details = Microsoft.FSharp.Core.OptionModule.Map<string, Microsoft.FSharp.Collections.FSharpMap<string, string>>(new OutputLogDetails(), outputLog);
            action = AddonActionStrings.TaskComplete;
            Microsoft.FSharp.Core.OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new AddonActionClosureState(hiddenAddon, action, returnCode, details), Microsoft.FSharp.Core.OptionModule.Map<LoadParametersV2, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new AdapterPairFromParams(), ParameterStateV2.PostAndReply<Microsoft.FSharp.Core.FSharpOption<LoadParametersV2>>(new GetAdaptersMsgFactory(), null)));
            // The completion flag is written before the SetAppstateValue report, so the report
            // follows the stored value.
            appstate.AddEntry("addon.GALDAVIK.PerKey.KB.FW.V20.complete", "true");
            action = AddonActionStrings.SetAppstateValue;
            Microsoft.FSharp.Core.FSharpOption<string> completeValue = Microsoft.FSharp.Core.FSharpOption<string>.Some("complete");
            Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>> noDetails = null;
            Microsoft.FSharp.Core.OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new AddonActionClosureState(hiddenAddon, action, completeValue, noDetails), Microsoft.FSharp.Core.OptionModule.Map<LoadParametersV2, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new AdapterPairFromParams(), ParameterStateV2.PostAndReply<Microsoft.FSharp.Core.FSharpOption<LoadParametersV2>>(new GetAdaptersMsgFactory(), null)));
            // Returning here keeps the failure report below from also being sent for a successful
            // code.
            return;
        }

        action = AddonActionStrings.Parsing;
        // The "%A : %A" format prints both options structurally, so the message shows the return
        // code and the output log text, or their absence, side by side.
        Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, string>> formatter = Microsoft.FSharp.Core.PrintfModule.PrintFormatToStringThen<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, string>>>(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, string>>, Microsoft.FSharp.Core.Unit, string, string, Tuple<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpOption<string>>>("%A : %A"));
        message = Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpOption<string>>.InvokeFast<string>(formatter, returnCode, outputLog);
        Microsoft.FSharp.Core.FSharpOption<string> parsedValue = Microsoft.FSharp.Core.FSharpOption<string>.Some(message);
        details = null;
        // The failure case is reported under the Parsing action, with the combined text as its
        // value and no details.
        Microsoft.FSharp.Core.OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new AddonActionClosureState(hiddenAddon, action, parsedValue, details), Microsoft.FSharp.Core.OptionModule.Map<LoadParametersV2, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new AdapterPairFromParams(), ParameterStateV2.PostAndReply<Microsoft.FSharp.Core.FSharpOption<LoadParametersV2>>(new GetAdaptersMsgFactory(), null)));
    }

    /// <summary> 
    /// verification step to detect whether a restart is awaited  
    /// </summary>
    [Serializable]
    public class FirmwareAddon : HiddenAddonBase.V1_2
    {
        /// <summary>
        /// The helper starts as a RestartVerifier, and because the field is internal and
        /// non-readonly, other code in the assembly can replace it before verification runs.
        /// </summary>
        internal TestInterface.IHelper mHelper = new RestartVerifier();

        public override Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.FSharpOption<string>, ChoiceMessage> verification(IAppStateDataStoreAdapterV1 appstate, Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit> logger)
        {
            // When present, the stored restart entry is expected as ISO 8601 text that
            // ParseISO8601 can read.
            Microsoft.FSharp.Core.FSharpOption<string> restartEntry = appstate.RequestEntry("addon.GALDAVIK.PerKey.KB.FW.V20.qa.restart");
            DateTime restartDate;
            if (restartEntry == null)
            {
                // With no stored restart entry, the last boot time is estimated as now minus the
                // milliseconds since start-up.
                restartDate = DateTime.UtcNow.AddMilliseconds(-Environment.TickCount64);
            }
            else
            {
                // ParseISO8601 returns a tuple, and only its second item, the parsed date, is
                // used.
                restartDate = Addon.Common.Utilities.ParseISO8601(restartEntry.Value).Item2;
            }
            // The date is logged as yyyy-MM-ddTHH:mm:ss followed by a literal Z; the value is not
            // converted before formatting.
            logger.Invoke(Microsoft.FSharp.Core.PrintfModule.PrintFormatToStringThen<Microsoft.FSharp.Core.FSharpFunc<string, string>>(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<string, string>, Microsoft.FSharp.Core.Unit, string, string, string>("Restart date retrieved: %s")).Invoke(restartDate.ToString("yyyy-MM-ddTHH:mm:ssZ")));

            // The helper's Choice1Of2 result means verification continues, and a Choice2Of2
            // message is classified below.
            Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, ChoiceMessage> restartCheck = mHelper.VerifyRestart(appstate, logger, restartDate);
            ContinueVerification continueVerification = new ContinueVerification();
            Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, TestInterface.VerificationChoice> restartChoice;
            Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, ChoiceMessage>.Choice2Of2 failure = restartCheck as Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, ChoiceMessage>.Choice2Of2;
            if (failure != null)
            {
                ChoiceMessage.DoNotTrigger doNotTrigger = failure.Item as ChoiceMessage.DoNotTrigger;
                // Only a DoNotTrigger message with reason exactly "reboot_required" and no second
                // item counts as a found verification, and that reason is stored in app state.
                if (doNotTrigger != null && doNotTrigger.Item.Item2 == null && string.Equals(doNotTrigger.Item.Item1, "reboot_required"))
                {
                    appstate.AddEntry("addon.GALDAVIK.PerKey.KB.FW.V20.reason", "reboot_required");
                    restartChoice = Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, TestInterface.VerificationChoice>.NewChoice2Of2(TestInterface.VerificationChoice.NewVerificationFound("reboot_required"));
                }
                else
                {
                    // Any other failure message, including DoNotTrigger with another reason, is
                    // wrapped as UnexpectedError so it is returned as a failure.
                    restartChoice = Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, TestInterface.VerificationChoice>.NewChoice2Of2(TestInterface.VerificationChoice.NewUnexpectedError(failure.Item));
                }
            }
            else
            {
                // Choice1Of2 null is the unit success value, meaning no restart is awaited.
                restartChoice = Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, TestInterface.VerificationChoice>.NewChoice1Of2(null);
            }

            // Bind calls ContinueVerification only on Choice1Of2 and it returns success again,
            // while Choice2Of2 passes through, so result always equals restartChoice.
            Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, TestInterface.VerificationChoice> result = FSharpx.Choice.bind<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit, TestInterface.VerificationChoice>(continueVerification, restartChoice);
            Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, TestInterface.VerificationChoice>.Choice2Of2 found = result as Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, TestInterface.VerificationChoice>.Choice2Of2;
            if (found != null)
            {
                TestInterface.VerificationChoice.VerificationFound verificationFound = found.Item as TestInterface.VerificationChoice.VerificationFound;
                if (verificationFound != null)
                {
                    // A found verification is returned as success carrying its reason, for example
                    // Some "reboot_required".
                    return Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.FSharpOption<string>, ChoiceMessage>.NewChoice1Of2(Microsoft.FSharp.Core.FSharpOption<string>.Some(verificationFound.item));
                }
                // Any case that is not VerificationFound is cast to UnexpectedError, and its
                // ChoiceMessage becomes the failure value.
                ChoiceMessage error = ((TestInterface.VerificationChoice.UnexpectedError) found.Item).item;
                return Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.FSharpOption<string>, ChoiceMessage>.NewChoice2Of2(error);
            }
            // With nothing found, the result is Choice1Of2 None.
            return Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.FSharpOption<string>, ChoiceMessage>.NewChoice1Of2(null);
        }

        /// <summary> 
        /// Triggering method
        /// </summary>    
        /// <remarks>
        ///     val checkTriggering :
        ///       loadParameters: LoadParametersV2 ->
        ///       appstate: IAppStateDataStoreAdapterV1 ->
        ///       hiddenAddon: IAddonV2
        ///         -> FSharp.Core.FSharpChoice`2[string,Addon.Common.Utilities.ChoiceMessage]
        /// </remarks> 
        public override Microsoft.FSharp.Core.FSharpChoice<string, ChoiceMessage> checkTriggering(LoadParametersV2 loadParameters, IAppStateDataStoreAdapterV1 appstate, IAddonV2 hiddenAddon)
        {
            // CompleteEntryCheck receives the built local destination path only when
            // BuildLocalDestinationPathV2 succeeds, and a failure message from path building is
            // returned unchanged without the check.
            return FSharpx.Choice.bind<string, string, ChoiceMessage>(new CompleteEntryCheck(loadParameters, appstate), Addon.Common.UtilitiesV2.BuildLocalDestinationPathV2(loadParameters.reaverAdapter, "Drivers\\GALDAVIK.PerKey.KB.FW.V20"));
        }

        /// <remarks>
        ///     val handleAction :
        ///       loadParameters: LoadParametersV2 ->
        ///       hiddenAddon: IAddonV2
        ///         -> FSharp.Core.FSharpChoice`2[Microsoft.FSharp.Core.Unit,Addon.Common.Utilities.ChoiceMessage]
        /// </remarks> 
        public override Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, ChoiceMessage> handleAction(LoadParametersV2 loadParameters, IAddonV2 hiddenAddon)
        {
            // The update function object is built first, but bind invokes it only after the mutex
            // step below yields Choice1Of2.
            Microsoft.FSharp.Core.FSharpFunc<System.Threading.Mutex, Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, ChoiceMessage>> bindFunc = new FirmwareUpdateAction(loadParameters, hiddenAddon);
            Microsoft.FSharp.Core.FSharpChoice<System.Threading.Mutex, ChoiceMessage> mutexChoice;
            try
            {
                // The Global\\ prefix makes the mutex name visible across sessions, and any
                // exception from the constructor is caught and turned into a failure.
                mutexChoice = Microsoft.FSharp.Core.FSharpChoice<System.Threading.Mutex, ChoiceMessage>.NewChoice1Of2(new System.Threading.Mutex(true, "Global\\GALDAVIK_PerKey_KB_FW"));
            }
            catch (Exception exception)
            {
                // The exception is logged in full with %A under the hidden addon's id and version
                // before it is converted.
                loadParameters.loggerAdapter.Error(hiddenAddon.Id, hiddenAddon.Version, Microsoft.FSharp.Core.PrintfModule.PrintFormatToStringThen<Microsoft.FSharp.Core.FSharpFunc<Exception, string>>(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<Exception, string>, Microsoft.FSharp.Core.Unit, string, string, Exception>("Mutex error: %A")).Invoke(exception));
                // The failure is a Verification action message with value "mutex_error" and no
                // details, and bind returns it without running the update.
                mutexChoice = Microsoft.FSharp.Core.FSharpChoice<System.Threading.Mutex, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewAction(new Tuple<AddonActionStrings, Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>>(AddonActionStrings.Verification, Microsoft.FSharp.Core.FSharpOption<string>.Some("mutex_error"), null)));
            }
            // The update action in FirmwareUpdateAction runs only when a mutex object was obtained.
            return FSharpx.Choice.bind<System.Threading.Mutex, Microsoft.FSharp.Core.Unit, ChoiceMessage>(bindFunc, mutexChoice);
        }
    }

    /// <summary>
    /// The continuation used in verification ignores its unit argument and returns unit success, so
    /// binding it leaves the earlier choice unchanged.
    /// </summary>
    [Serializable]
    internal sealed class ContinueVerification : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, TestInterface.VerificationChoice>>
    {
        internal ContinueVerification()
        {
        }

        public override Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, TestInterface.VerificationChoice> Invoke(Microsoft.FSharp.Core.Unit unitVar)
        {
            return Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, TestInterface.VerificationChoice>.NewChoice1Of2(null);
        }
    }

    /// <summary>
    /// Lowercases text with the invariant culture, so the result does not depend on the machine's
    /// culture; a null string throws.
    /// </summary>
    [Serializable]
    internal sealed class LowercaseText : Microsoft.FSharp.Core.FSharpFunc<string, string>
    {
        internal LowercaseText()
        {
        }

        public override string Invoke(string text)
        {
            return text.ToLowerInvariant();
        }
    }

    [Serializable]
    internal sealed partial class DeviceFilter : Microsoft.FSharp.Core.FSharpFunc<DeviceV1, bool>
    {
        internal DeviceFilter()
        {
        }

        /// <summary>A system device: its device class, lowercased, is "system".</summary>
        public override bool Invoke(DeviceV1 device)
        {
            // A missing device class gives None and so false, while a class of "System" lowercases
            // to "system" and gives true.
            Microsoft.FSharp.Core.FSharpOption<string> deviceClass = Microsoft.FSharp.Core.OptionModule.Map<string, string>(new LowercaseText(), device.deviceClass);
            return deviceClass != null && string.Equals(deviceClass.Value, "system");
        }
    }

    /// <summary>
    /// Lowercases text with the invariant culture, as LowercaseText does, and serves as the mapping
    /// function in PropertyValuesLowercased.
    /// </summary>
    [Serializable]
    internal sealed class LowercasePropertyValue : Microsoft.FSharp.Core.FSharpFunc<string, string>
    {
        internal LowercasePropertyValue()
        {
        }

        public override string Invoke(string text)
        {
            return text.ToLowerInvariant();
        }
    }

    [Serializable]
    internal sealed class PropertyValuesLowercased : Microsoft.FSharp.Core.FSharpFunc<DevicePropertyV1, IEnumerable<string>>
    {
        internal PropertyValuesLowercased()
        {
        }

        public override IEnumerable<string> Invoke(DevicePropertyV1 property)
        {
            // Seq.map is lazy, so the values are lowercased each time the returned sequence is
            // enumerated, not when Invoke returns.
            return Microsoft.FSharp.Collections.SeqModule.Map<string, string>(new LowercasePropertyValue(), property.values);
        }
    }

    [Serializable]
    internal sealed class IsT1ProductProperty : Microsoft.FSharp.Core.FSharpFunc<DevicePropertyV1, bool>
    {
        internal IsT1ProductProperty()
        {
        }

        public override bool Invoke(DevicePropertyV1 property)
        {
            // The key is lowercased before the comparison, so "T1_Product" matches; a null key
            // throws.
            return string.Equals(property.key.ToLowerInvariant(), "t1_product");
        }
    }

    [Serializable]
    internal sealed class FlattenDeviceProperties : Microsoft.FSharp.Core.FSharpFunc<DeviceV1, IEnumerable<DevicePropertyV1>>
    {
        internal FlattenDeviceProperties()
        {
        }

        public override IEnumerable<DevicePropertyV1> Invoke(DeviceV1 device)
        {
            // Each top-level property is expanded by FlattenPropertyTreeV2 into a list, and the
            // lists are concatenated lazily in property order.
            return Microsoft.FSharp.Collections.SeqModule.Concat<Microsoft.FSharp.Collections.FSharpList<DevicePropertyV1>, DevicePropertyV1>(Microsoft.FSharp.Collections.SeqModule.Map<DevicePropertyV1, Microsoft.FSharp.Collections.FSharpList<DevicePropertyV1>>(Addon.Common.UtilitiesV2.FlattenPropertyTreeV2, device.properties));
        }
    }

    /// <summary>
    /// Lowercases text with the invariant culture and serves as the mapping function in
    /// LowercasedPropertyValues.
    /// </summary>
    [Serializable]
    internal sealed class LowercaseValueText : Microsoft.FSharp.Core.FSharpFunc<string, string>
    {
        internal LowercaseValueText()
        {
        }

        public override string Invoke(string text)
        {
            return text.ToLowerInvariant();
        }
    }

    [Serializable]
    internal sealed class LowercasedPropertyValues : Microsoft.FSharp.Core.FSharpFunc<DevicePropertyV1, IEnumerable<string>>
    {
        internal LowercasedPropertyValues()
        {
        }

        /// <summary>
        /// The mapping is lazy, so the lowercasing runs on each enumeration of the returned
        /// sequence.
        /// </summary>
        public override IEnumerable<string> Invoke(DevicePropertyV1 property)
        {
            return Microsoft.FSharp.Collections.SeqModule.Map<string, string>(new LowercaseValueText(), property.values);
        }
    }

    [Serializable]
    internal sealed class IsWinPrimaryHardwareIdProperty : Microsoft.FSharp.Core.FSharpFunc<DevicePropertyV1, bool>
    {
        internal IsWinPrimaryHardwareIdProperty()
        {
        }

        public override bool Invoke(DevicePropertyV1 property)
        {
            // The key is lowercased first, so "WinPrimaryHardwareId" matches; a null key throws.
            return string.Equals(property.key.ToLowerInvariant(), "winprimaryhardwareid");
        }
    }

    [Serializable]
    internal sealed class FlattenDeviceTreeProperties : Microsoft.FSharp.Core.FSharpFunc<DeviceV1, IEnumerable<DevicePropertyV1>>
    {
        internal FlattenDeviceTreeProperties()
        {
        }

        public override IEnumerable<DevicePropertyV1> Invoke(DeviceV1 device)
        {
            // Flattens the device's property trees into one lazy sequence, in the same way as
            // FlattenDeviceProperties.
            return Microsoft.FSharp.Collections.SeqModule.Concat<Microsoft.FSharp.Collections.FSharpList<DevicePropertyV1>, DevicePropertyV1>(Microsoft.FSharp.Collections.SeqModule.Map<DevicePropertyV1, Microsoft.FSharp.Collections.FSharpList<DevicePropertyV1>>(Addon.Common.UtilitiesV2.FlattenPropertyTreeV2, device.properties));
        }
    }

    [Serializable]
    internal sealed partial class ProductCheckClosure : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.FSharpChoice<string, ChoiceMessage>>
    {
        /// <summary>
        /// This app state store is shared with the caller, so entries written through it are seen
        /// by the other addon steps using the same store.
        /// </summary>
        public IAppStateDataStoreAdapterV1 appstate;
        /// <summary>
        /// Holds the device list flattened from the device tree.
        /// </summary>
        public Microsoft.FSharp.Collections.FSharpList<DeviceV1> flatDeviceTree;
        /// <summary>
        /// Holds the product values, which may be a lazy sequence and then are computed again on
        /// each enumeration.
        /// </summary>
        public IEnumerable<string> t1ProductValues;

        /// <summary>
        /// The constructor stores the three references as given, without checks or copies.
        /// </summary>
        internal ProductCheckClosure(IAppStateDataStoreAdapterV1 appstate, Microsoft.FSharp.Collections.FSharpList<DeviceV1> flatDeviceTree, IEnumerable<string> t1ProductValues)
        {
            this.appstate = appstate;
            this.flatDeviceTree = flatDeviceTree;
            this.t1ProductValues = t1ProductValues;
        }
    }
}
