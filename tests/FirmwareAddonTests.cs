/*
 * Drives the firmware add-on through its stages with a fake device reader: the triggering check
 * over hand-built device trees, running the updater, handling the updater's exit, and verifying
 * after a restart, plus the device-tree helpers of UtilitiesV2. Every test gets a fresh TreeReaver
 * and a Host built on it, whose constructor loads its adapters into the shared parameter mailbox.
 * The add-on keeps its progress in app-state entries under one key prefix, which the tests set and
 * read directly. Files go to a destination folder derived from the reader, and Dispose removes
 * that folder's parent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Addon.Common;
using IReaverAdapter.V1;
using IReaverAdapter.V2;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Reader whose tree and version the tests swap between calls; a null Tree is reported as None
    /// with the reason "no tree".
    /// </summary>
    public sealed class TreeReaver : IReaverAdapterV2
    {
        public FSharpOption<DeviceV1> Tree;
        /// <summary>
        /// Some by default; set to null, GetVersion gives None, which the triggering check reports
        /// as "reaver_version_missing".
        /// </summary>
        public FSharpOption<Version> Version = FSharpOption<Version>.Some(new Version(97, Environment.ProcessId));

        public Tuple<FSharpOption<DeviceV1>, string> GetDeviceTree() => Tuple.Create(Tree, Tree == null ? "no tree" : "");

        public FSharpOption<Version> GetVersion() => Version;
    }

    public class FirmwareAddonTests : IDisposable
    {
        /// <summary>
        /// Prefix of the add-on's app-state keys, such as reason, complete, max, install.date,
        /// qa.exit.code and qa.restart.
        /// </summary>
        private const string Key = "addon.GALDAVIK.PerKey.KB.FW.V20.";
        private readonly TreeReaver reaver = new TreeReaver();
        private readonly Host host;
        private readonly AddonLogFormatters.FirmwareAddon addon = new AddonLogFormatters.FirmwareAddon();

        public FirmwareAddonTests()
        {
            host = new Host(reaver);
        }

        /// <summary>
        /// Recomputed on each use from the reader, asserting that the path could be built.
        /// </summary>
        private string Destination => Choices.Ok(UtilitiesV2.BuildLocalDestinationPathV2(reaver, "Drivers\\GALDAVIK.PerKey.KB.FW.V20"));

        public void Dispose()
        {
            // Removes the folder holding the destination, so files one test delivers do not reach
            // the next.
            TestInterface.cleanUpHelper(Path.GetDirectoryName(Destination));
        }

        internal static DevicePropertyV1 Prop(string key, params string[] values) => new DevicePropertyV1(key, ListModule.OfArray(values), FSharpList<DevicePropertyV1>.Empty);

        /// <summary>
        /// A null class becomes None, giving a device with no class.
        /// </summary>
        internal static DeviceV1 Device(string deviceClass, DevicePropertyV1[] properties, params DeviceV1[] children) =>
            new DeviceV1(deviceClass == null ? null : FSharpOption<string>.Some(deviceClass), ListModule.OfArray(properties), ListModule.OfArray(children));

        /// <summary>
        /// A classless-free root device with a System child carrying the product value and a
        /// Keyboard child carrying the primary hardware id; with the default id the second product
        /// value fails with "prop_missing" while the first passes.
        /// </summary>
        private static FSharpOption<DeviceV1> Tree(string product, string hardwareId = "hid\\vid_1111&pid_1111") =>
            FSharpOption<DeviceV1>.Some(Device("Computer", new DevicePropertyV1[0],
                Device("System", new[] { Prop("T1_Product", product) }),
                Device("Keyboard", new[] { Prop("WinPrimaryHardwareId", hardwareId) })));

        private FSharpChoice<string, Utilities.ChoiceMessage> Check() => addon.checkTriggering(host.Parameters, host.AppState, Host.Addon);

        /// <summary>
        /// The product value is matched regardless of case and given back lower-cased, and the
        /// reason "install" is recorded in the app state.
        /// </summary>
        [Fact]
        public void CheckTriggeringOffersHorizon15()
        {
            reaver.Tree = Tree("HORIZON_15");
            Assert.Equal("horizon_15", Choices.Ok(Check()));
            Assert.Equal("install", host.AppState.Entries[Key + "reason"]);
        }

        [Fact]
        public void CheckTriggeringGivesTheReasonOfTheFirstGateThatFails()
        {
            // For this product value the hardware id decides: the id with VID_0000&PID_0000
            // passes, the default id fails with "prop_missing".
            reaver.Tree = Tree("horizon_17", "HID\\VID_0000&PID_0000&REV_02");
            Assert.Equal("horizon_17", Choices.Ok(Check()));
            reaver.Tree = Tree("horizon_17");
            Assert.Equal("prop_missing", Choices.Reason(Check()));
            reaver.Tree = Tree("other");
            Assert.Equal("not_applicable", Choices.Reason(Check()));
            // A System device without a T1_Product property, then a root with the product property
            // but no class: each step removes one thing the check needs.
            reaver.Tree = FSharpOption<DeviceV1>.Some(Device("System", new[] { Prop("servicetag", "ABC") }));
            Assert.Equal("t1_property_missing", Choices.Reason(Check()));
            reaver.Tree = FSharpOption<DeviceV1>.Some(Device(null, new[] { Prop("t1_product", "horizon_15") }));
            Assert.Equal("system_device_missing", Choices.Reason(Check()));
            // The tree stays None from here on, yet the checks below give other reasons, so the
            // max, complete and version gates come before any look at the tree.
            reaver.Tree = null;
            Assert.Equal("device_tree_missing", Choices.Reason(Check()));

            Directory.CreateDirectory(Destination);
            // With max set to 1 the check stops with "max" and deletes the destination folder
            // created just before.
            host.AppState.AddEntry(Key + "max", "1");
            Assert.Equal("max", Choices.Reason(Check()));
            Assert.False(Directory.Exists(Destination));
            // complete wins over max, which is still set.
            host.AppState.AddEntry(Key + "complete", "true");
            Assert.Equal("complete", Choices.Reason(Check()));

            FSharpOption<Version> version = reaver.Version;
            // A missing reader version wins over both complete and max.
            reaver.Version = null;
            Assert.Equal("reaver_version_missing", Choices.Reason(Check()));
            // Restored because Dispose builds the destination path from the same reader.
            reaver.Version = version;
        }

        /// <summary>
        /// Places the updater built next to the tests in the destination, overwriting a copy left
        /// by an earlier run.
        /// </summary>
        private void DeliverUpdater()
        {
            Directory.CreateDirectory(Destination);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "fwupdate", "FWUpdate.exe"), Path.Combine(Destination, "FWUpdate.exe"), true);
        }

        /// <summary>
        /// The updater finishing with code 0 marks the update complete, stores an install date that
        /// parses as ISO 8601, and sends three telemetry actions in order; TaskComplete carries the
        /// exit message in its output_log metadata.
        /// </summary>
        [Fact]
        public void HandleActionRunsTheUpdaterAndMarksTheUpdateComplete()
        {
            DeliverUpdater();
            Choices.Ok(addon.handleAction(host.Parameters, Host.Addon));

            Assert.Equal("true", host.AppState.Entries[Key + "complete"]);
            Assert.True(Utilities.ParseISO8601(host.AppState.Entries[Key + "install.date"]).Item1);
            Assert.Equal(new[] { "ProcessComplete", "TaskComplete", "SetAppstateValue" }, host.Telemetry.Names);
            Assert.Equal("firmware update finished with code 0", host.Telemetry.Actions[1].Item3.Value["output_log"]);
        }

        [Fact]
        public void HandleActionWithoutTheUpdaterFailsToStartTheProcess()
        {
            // The folder exists but holds no updater, so starting the process fails with
            // "failure_process_start".
            Directory.CreateDirectory(Destination);
            Utilities.ChoiceMessage.Except failure = Assert.IsType<Utilities.ChoiceMessage.Except>(Choices.Failure(addon.handleAction(host.Parameters, Host.Addon)));
            Assert.Equal("failure_process_start", failure.Item.Item2);
        }

        /// <summary>
        /// Writes return_code.log unless given null, writes output.log, runs the "true" command so
        /// a finished Process exists, and passes both paths and the process to HandleProcessExit.
        /// </summary>
        private void ExitWith(string returnCodeLog)
        {
            Directory.CreateDirectory(Destination);
            string returnCodePath = Path.Combine(Destination, "return_code.log");
            if (returnCodeLog != null)
            {
                File.WriteAllText(returnCodePath, returnCodeLog);
            }
            File.WriteAllText(Path.Combine(Destination, "output.log"), "out");
            using Process process = Process.Start("true");
            process.WaitForExit();
            AddonLogFormatters.HandleProcessExit(host.Parameters, Host.Addon, host.AppState, returnCodePath, Path.Combine(Destination, "output.log"), process, null);
        }

        /// <summary>
        /// Codes 2 and 3 complete the update, a trailing newline included; code 1 or a missing file
        /// gives ProcessComplete then Parsing and no complete entry.
        /// </summary>
        [Theory]
        [InlineData("2\n", true)]
        [InlineData("3", true)]
        [InlineData("1", false)]
        [InlineData(null, false)]
        public void HandleProcessExitCompletesOnlyOnTheSuccessCodes(string returnCodeLog, bool complete)
        {
            ExitWith(returnCodeLog);
            Assert.Equal(complete, host.AppState.Entries.ContainsKey(Key + "complete"));
            Assert.Equal(complete ? new[] { "ProcessComplete", "TaskComplete", "SetAppstateValue" } : new[] { "ProcessComplete", "Parsing" }, host.Telemetry.Names);
        }

        [Fact]
        public void HandleProcessExitPrefersTheStoredExitCodeOverTheFile()
        {
            // A stored exit code of 0 is used in place of the file's 1: the TaskComplete action
            // reports 0 and the update completes.
            host.AppState.AddEntry(Key + "qa.exit.code", "0");
            ExitWith("1");
            Assert.Equal("0", host.Telemetry.Actions[1].Item2.Value);
            Assert.True(host.AppState.Entries.ContainsKey(Key + "complete"));
        }

        [Fact]
        public void VerificationReportsARestartAwaitedUntilTheMachineRestartsAfterTheInstall()
        {
            // A logger that discards every message.
            FSharpFunc<string, Unit> log = FSharpFunc<string, Unit>.FromConverter(_ => null);
            // Installed at 08:00 but last restarted at 07:00, before the install, so a restart is
            // still awaited and the reason is stored.
            host.AppState.AddEntry(Key + "complete", "true");
            host.AppState.AddEntry(Key + "install.date", "2026-12-14T08:00:00Z");
            host.AppState.AddEntry(Key + "qa.restart", "2026-12-14T07:00:00Z");
            Assert.Equal("reboot_required", Choices.Ok(addon.verification(host.AppState, log)).Value);
            Assert.Equal("reboot_required", host.AppState.Entries[Key + "reason"]);

            // A restart at 09:00, after the install, ends the wait and verification gives Ok None.
            host.AppState.AddEntry(Key + "qa.restart", "2026-12-14T09:00:00Z");
            Assert.Null(Choices.Ok(addon.verification(host.AppState, log)));
        }

        [Fact]
        public void DeviceTreeHelpersWalkTheWholeTree()
        {
            // The service tag sits in a property nested under Location, below the Keyboard
            // device's own properties.
            DeviceV1 keyboard = Device("Keyboard", new[] { new DevicePropertyV1("Location", ListModule.OfArray(new[] { "usb" }), ListModule.OfArray(new[] { Prop("ServiceTag", "KB42") })) });
            DeviceV1 system = Device("System", new DevicePropertyV1[0], keyboard);
            DeviceV1 root = Device("Computer", new DevicePropertyV1[0], system, Device("Mouse", new DevicePropertyV1[0]));

            // Flattening is depth-first, parent before children, in list order: System's child
            // Keyboard comes before Mouse.
            Assert.Equal(new[] { "Computer", "System", "Keyboard", "Mouse" }, UtilitiesV2.FlattenDeviceTreeV2.Invoke(root).Select(d => d.deviceClass.Value));
            // The key is matched regardless of case, and nested properties are searched too.
            Assert.Equal("KB42", UtilitiesV2.FindDeviceTreePropV2.Invoke("servicetag").Invoke(root).Value);
            Assert.Null(UtilitiesV2.FindDeviceTreePropV2.Invoke("t1_product").Invoke(root));
            Assert.Equal("KB42", UtilitiesV2.GetServiceTagV2.Invoke(FSharpOption<DeviceV1>.Some(root)).Value);
            // No tree at all gives None.
            Assert.Null(UtilitiesV2.GetServiceTagV2.Invoke(null));
        }
    }
}
