// Stand-in for the host's telemetry adapter: writes each tracked action to standard output.
using System;
using System.Linq;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace HostStandIns
{
    public sealed class ConsoleTelemetry : ITelemetryAdapterV1
    {
        public void TrackAddonAction(string addonId, int addonVersion, string action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData)
        {
            string meta = metaData == null ? "none" : string.Join(";", metaData.Value.Select(kv => kv.Key + "=" + kv.Value));
            Console.WriteLine($"[TELEMETRY] {addonId} v{addonVersion}: {action} details={(details == null ? "none" : details.Value)} meta={meta}");
        }
    }
}
