// Stand-in for the host's app-state store: the entries live in a JSON object in a file, so a
// second run sees what the first one wrote.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Core;

namespace HostStandIns
{
    public sealed class JsonAppState : IAppStateDataStoreAdapterV1
    {
        private readonly string path;
        private readonly object gate = new object();

        public JsonAppState(string path)
        {
            this.path = path;
        }

        public FSharpOption<string> RequestEntry(string key)
        {
            lock (gate)
            {
                return Read().TryGetValue(key, out string value) ? FSharpOption<string>.Some(value) : null;
            }
        }

        public void AddEntry(string key, string value)
        {
            lock (gate)
            {
                Dictionary<string, string> entries = Read();
                entries[key] = value;
                File.WriteAllText(path, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
            }
        }

        private Dictionary<string, string> Read()
        {
            return File.Exists(path) && new FileInfo(path).Length > 0
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                : new Dictionary<string, string>();
        }
    }
}
