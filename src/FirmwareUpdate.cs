/*
 * Installs a firmware package and checks afterwards whether a restart is still due.
 * FirmwareUpdateAction locates the package folder and records the install time in the app-state
 * store. It then runs FWUpdate.exe from that folder, passing two log paths, waits for it to exit,
 * and hands the outcome to HandleProcessExit. The mutex it receives is released and disposed on
 * every path out, so the caller must own it and must not use it afterwards. RestartVerifier reads
 * back the stored install date to decide whether a restart is still pending.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Addon.Interfaces.V2;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static Addon.Common.Utilities;
using static Addon.Common.UtilitiesV2;

public static partial class AddonLogFormatters
{
    /// <summary>
    /// The update: runs the updater delivered to the destination folder, waits for it, reports its
    /// result through HandleProcessExit and releases the mutex.
    /// </summary>
    [Serializable]
    internal sealed class FirmwareUpdateAction : FSharpFunc<Mutex, FSharpChoice<Unit, ChoiceMessage>>
    {
        public LoadParametersV2 loadParameters;
        public IAddonV2 hiddenAddon;

        internal FirmwareUpdateAction(LoadParametersV2 loadParameters, IAddonV2 hiddenAddon)
        {
            this.loadParameters = loadParameters;
            this.hiddenAddon = hiddenAddon;
        }

        public override FSharpChoice<Unit, ChoiceMessage> Invoke(Mutex mutex)
        {
            try
            {
                // If the folder cannot be resolved, its ChoiceMessage is returned as is, before
                // anything is written or started.
                FSharpChoice<string, ChoiceMessage> destination = BuildLocalDestinationPathV2(loadParameters.reaverAdapter, "Drivers\\GALDAVIK.PerKey.KB.FW.V20");
                if (destination is FSharpChoice<string, ChoiceMessage>.Choice2Of2 missing)
                {
                    return FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(missing.Item);
                }
                string folder = ((FSharpChoice<string, ChoiceMessage>.Choice1Of2)destination).Item;
                IAppStateDataStoreAdapterV1 appstate = loadParameters.appstateAdapter;
                string returnCodeLogPath = Path.Combine(folder, "return_code.log");
                string outputLogPath = Path.Combine(folder, "output.log");
                // verification compares the last restart with this date.
                appstate.AddEntry("addon.GALDAVIK.PerKey.KB.FW.V20.install.date", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                // The install date has already been stored at this point, so it stays recorded
                // even if the process fails to start below.
                ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(folder, "FWUpdate.exe")) { UseShellExecute = false };
                // Each ArgumentList entry is quoted as a single argument, so log paths that
                // contain spaces reach the updater intact.
                startInfo.ArgumentList.Add(returnCodeLogPath);
                startInfo.ArgumentList.Add(outputLogPath);
                Process process;
                try
                {
                    process = Process.Start(startInfo);
                }
                catch (Exception ex)
                {
                    // Any exception from starting the process, such as a missing executable,
                    // becomes an Except message tagged failure_process_start.
                    return FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex, "failure_process_start")));
                }
                using (process)
                {
                    // This waits without a timeout and blocks the thread while the mutex stays
                    // held.
                    process.WaitForExit();
                    // HandleProcessExit runs before the process is disposed, so the exit
                    // information is still readable. Its result is not used, so once the updater
                    // exits the action always reports success.
                    HandleProcessExit(loadParameters, hiddenAddon, appstate, returnCodeLogPath, outputLogPath, process, null);
                }
                return FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
            }
            finally
            {
                // Because this is a finally block it runs on the early returns as well.
                // ReleaseMutex throws ApplicationException unless the current thread owns the
                // mutex, so Invoke must run on the thread that acquired it.
                mutex.ReleaseMutex();
                mutex.Dispose();
            }
        }
    }

    /// <summary>The details of TaskComplete: the updater's output log.</summary>
    [Serializable]
    internal sealed class OutputLogDetails : FSharpFunc<string, FSharpMap<string, string>>
    {
        public override FSharpMap<string, string> Invoke(string outputLog)
        {
            // Builds a map with one entry, output_log, whose value is the log text.
            return new FSharpMap<string, string>(new[] { new Tuple<string, string>("output_log", outputLog) });
        }
    }

    /// <summary>
    /// A restart is awaited while the update is complete and the last restart came before the
    /// install date.
    /// </summary>
    [Serializable]
    internal sealed class RestartVerifier : TestInterface.IHelper
    {
        public FSharpChoice<Unit, ChoiceMessage> VerifyRestart(IAppStateDataStoreAdapterV1 appstate, FSharpFunc<string, Unit> logger, DateTime restartDate)
        {
            FSharpOption<string> complete = appstate.RequestEntry("addon.GALDAVIK.PerKey.KB.FW.V20.complete");
            FSharpOption<string> installDate = appstate.RequestEntry("addon.GALDAVIK.PerKey.KB.FW.V20.install.date");
            // A null option means the entry is absent, and then no restart is reported. DateTime
            // comparison looks only at ticks and ignores Kind, so restartDate must be on the same
            // clock as the parsed install date. For example, with the install at 10:00, a restart
            // at 09:00 is still pending, while one at 11:00 passes.
            if (complete != null && installDate != null && restartDate < ParseISO8601(installDate.Value).Item2)
            {
                logger.Invoke("Restart pending: installed " + installDate.Value);
                // The DoNotTrigger message carries the reason reboot_required and no further
                // value.
                return FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("reboot_required", null)));
            }
            return FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
        }
    }
}
