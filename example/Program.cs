// The host's part: loads the add-on with the stand-in adapters, asks whether to offer the update,
// delivers the updater and runs it when offered, then asks whether a restart is awaited.
// dotnet run --project example -- <device-tree.json> <appstate.json> [reaver-version]
using System;
using System.IO;
using Addon.Common;
using Addon.Interfaces.V2;
using HostStandIns;
using Microsoft.FSharp.Core;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: Example <device-tree.json> <appstate.json> [reaver-version]");
    return 2;
}

JsonAppState appstate = new JsonAppState(args[1]);
JsonReaverAdapter reaver = new JsonReaverAdapter(args[0], FSharpOption<Version>.Some(Version.Parse(args.Length > 2 ? args[2] : "1.0")));
LoadParametersV2 parameters = new LoadParametersV2(new ConsoleTelemetry(), new ConsoleLogger(), reaver, appstate);
HostAddon hiddenAddon = new HostAddon("GALDAVIK.PerKey.KB.FW.V20", 20);
UtilitiesV2.ParameterStateV2.Post(UtilitiesV2.LoadParameterMsgsV2.NewLoad(parameters));

AddonLogFormatters.FirmwareAddon addon = new AddonLogFormatters.FirmwareAddon();
FSharpChoice<string, Utilities.ChoiceMessage> offer = addon.checkTriggering(parameters, appstate, hiddenAddon);
Console.WriteLine("checkTriggering: " + Show(offer));
if (offer.IsChoice1Of2)
{
    // The reaver delivers the updater to the add-on's destination folder.
    string folder = ((FSharpChoice<string, Utilities.ChoiceMessage>.Choice1Of2)UtilitiesV2.BuildLocalDestinationPathV2(reaver, "Drivers\\GALDAVIK.PerKey.KB.FW.V20")).Item;
    Directory.CreateDirectory(folder);
    File.Copy(Path.Combine(AppContext.BaseDirectory, "fwupdate", "FWUpdate.exe"), Path.Combine(folder, "FWUpdate.exe"), true);
    Console.WriteLine("handleAction: " + Show(addon.handleAction(parameters, hiddenAddon)));
}
FSharpFunc<string, Unit> logger = FSharpFunc<string, Unit>.FromConverter(line =>
{
    Console.WriteLine("verification log: " + line);
    return null;
});
Console.WriteLine("verification: " + Show(addon.verification(appstate, logger)));
return 0;

static string Show<T>(FSharpChoice<T, Utilities.ChoiceMessage> result)
{
    if (result is FSharpChoice<T, Utilities.ChoiceMessage>.Choice1Of2 success)
    {
        object value = success.Item is FSharpOption<string> option ? option.Value : success.Item;
        return "Choice1Of2 " + (value ?? "()");
    }
    return "Choice2Of2 " + ((FSharpChoice<T, Utilities.ChoiceMessage>.Choice2Of2)result).Item;
}
