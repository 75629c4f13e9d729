// Stand-in for the host's device reader: reads the device tree from a JSON file
// ({"deviceClass", "properties": [{"key", "values", "properties"}], "children"}) and reports the
// version given to its constructor.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using IReaverAdapter.V1;
using IReaverAdapter.V2;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace HostStandIns
{
    public sealed class JsonReaverAdapter : IReaverAdapterV2
    {
        private readonly string treePath;
        private readonly FSharpOption<Version> version;

        public JsonReaverAdapter(string treePath, FSharpOption<Version> version)
        {
            this.treePath = treePath;
            this.version = version;
        }

        public Tuple<FSharpOption<DeviceV1>, string> GetDeviceTree()
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(treePath));
                return Tuple.Create(FSharpOption<DeviceV1>.Some(ReadDevice(document.RootElement)), "");
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is System.Collections.Generic.KeyNotFoundException)
            {
                return Tuple.Create<FSharpOption<DeviceV1>, string>(null, ex.Message);
            }
        }

        public FSharpOption<Version> GetVersion() => version;

        private static DeviceV1 ReadDevice(JsonElement e)
        {
            FSharpOption<string> deviceClass = e.TryGetProperty("deviceClass", out JsonElement c) ? FSharpOption<string>.Some(c.GetString()) : null;
            return new DeviceV1(deviceClass, List(e, "properties", ReadProperty), List(e, "children", ReadDevice));
        }

        private static DevicePropertyV1 ReadProperty(JsonElement e)
        {
            return new DevicePropertyV1(e.GetProperty("key").GetString(), List(e, "values", v => v.GetString()), List(e, "properties", ReadProperty));
        }

        private static FSharpList<T> List<T>(JsonElement e, string name, Func<JsonElement, T> read)
        {
            return e.TryGetProperty(name, out JsonElement items) ? ListModule.OfSeq(items.EnumerateArray().Select(read).ToList()) : FSharpList<T>.Empty;
        }
    }
}
