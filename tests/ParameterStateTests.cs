/*
 * Tests the parameter mailbox that holds the host's adapters, and the logging and telemetry
 * helpers that reach those adapters through the shared mailbox. Each Host constructed posts its
 * parameters to the shared mailbox, so the helpers write to the recorders of the Host built last.
 */
using System;
using System.Linq;
using Addon.Common;
using Addon.Interfaces.V2;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Xunit;

namespace Tests
{
    public class ParameterStateTests
    {
        /// <summary>
        /// Posts GetAdapters with a reply channel and blocks for the reply; a null timeout, an F#
        /// None, waits without a time limit.
        /// </summary>
        private static FSharpOption<LoadParametersV2> AskAdapters(FSharpMailboxProcessor<UtilitiesV2.LoadParameterMsgsV2> mailbox)
        {
            return mailbox.PostAndReply(FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>>, UtilitiesV2.LoadParameterMsgsV2>.FromConverter(UtilitiesV2.LoadParameterMsgsV2.NewGetAdapters), null);
        }

        [Fact]
        public void GetAdaptersRepliesNoneBeforeLoadAndTheLoadedParametersAfter()
        {
            // A private mailbox running the same loop, so the first question comes before anything
            // is loaded and the reply is None.
            FSharpMailboxProcessor<UtilitiesV2.LoadParameterMsgsV2> mailbox = FSharpMailboxProcessor<UtilitiesV2.LoadParameterMsgsV2>.Start(new UtilitiesV2.ParameterMailboxLoop(), null);
            Assert.Null(AskAdapters(mailbox));

            LoadParametersV2 parameters = new Host().Parameters;
            mailbox.Post(UtilitiesV2.LoadParameterMsgsV2.NewLoad(parameters));
            Assert.Same(parameters, AskAdapters(mailbox).Value);
            // The Host constructor posted the same parameters to the shared mailbox, which hands
            // back that same object.
            Assert.Same(parameters, AskAdapters(UtilitiesV2.ParameterStateV2).Value);
        }

        [Fact]
        public void LogAddonV2ReachesTheLoggerMethodOfEachLevel()
        {
            // Constructing the Host routes the helper's messages to its logger.
            Host host = new Host();
            UtilitiesV2.LogAddonV2(Host.Addon, Utilities.LogLevel.Error, "e");
            UtilitiesV2.LogAddonV2(Host.Addon, Utilities.LogLevel.Warn, "w");
            UtilitiesV2.LogAddonV2(Host.Addon, Utilities.LogLevel.Info, "i");
            UtilitiesV2.LogAddonV2(Host.Addon, Utilities.LogLevel.Debug, "d");

            // Each level calls the logger method of that name, with the add-on id and version
            // before the message.
            Assert.Equal(new[] { "Error GALDAVIK.PerKey.KB.FW.V20 20 e", "Warn GALDAVIK.PerKey.KB.FW.V20 20 w", "Info GALDAVIK.PerKey.KB.FW.V20 20 i", "Debug GALDAVIK.PerKey.KB.FW.V20 20 d" }, host.Logger.Lines);
        }

        [Fact]
        public void TelemetryAddonActionV2LogsEachFormAndTracksTheRawOptions()
        {
            Host host = new Host();
            // The map is built b before a; F# maps keep keys sorted, so the logged metadata reads
            // "a: 1;b: 2".
            FSharpOption<FSharpMap<string, string>> meta = FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(new[] { Tuple.Create("b", "2"), Tuple.Create("a", "1") }));
            FSharpOption<string> details = FSharpOption<string>.Some("get_full");

            UtilitiesV2.TelemetryAddonActionV2(Utilities.AddonActionStrings.DownloadStart, details, meta, Host.Addon);
            UtilitiesV2.TelemetryAddonActionV2(Utilities.AddonActionStrings.DownloadStart, details, null, Host.Addon);
            UtilitiesV2.TelemetryAddonActionV2(Utilities.AddonActionStrings.DownloadStart, null, meta, Host.Addon);
            UtilitiesV2.TelemetryAddonActionV2(Utilities.AddonActionStrings.DownloadStart, null, null, Host.Addon);

            // A line gains ": details" when details are given and " - key: value" pairs joined by
            // ";" when metadata is given.
            Assert.Equal(new[] { "DownloadStart: get_full - a: 1;b: 2", "DownloadStart: get_full", "DownloadStart - a: 1;b: 2", "DownloadStart" }.Select(line => "Info GALDAVIK.PerKey.KB.FW.V20 20 " + line), host.Logger.Lines);
            // Telemetry receives the action name and the options as passed, not the formatted
            // line; absent details arrive as None.
            Assert.Equal(Tuple.Create("DownloadStart", details, meta), host.Telemetry.Actions[0]);
            Assert.Null(host.Telemetry.Actions[3].Item2);
        }
    }
}
