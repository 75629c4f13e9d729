// Host contracts (version 1) that the program loading add-ons hands in. The host itself cannot be
// had; these declare only the members the add-on calls.
using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace AddOn.Interfaces.V1
{
    /// <summary>The host's persistent key/value store; RequestEntry gives None for an absent key.</summary>
    public interface IAppStateDataStoreAdapterV1
    {
        FSharpOption<string> RequestEntry(string key);
        void AddEntry(string key, string value);
    }

    /// <summary>The host's logger; every method takes (addon id, addon version, message).</summary>
    public interface ILoggerAdapterV1
    {
        void Error(string addonId, int addonVersion, string message);
        void Warn(string addonId, int addonVersion, string message);
        void Info(string addonId, int addonVersion, string message);
        void Debug(string addonId, int addonVersion, string message);
    }

    public interface ITelemetryAdapterV1
    {
        void TrackAddonAction(string addonId, int addonVersion, string action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData);
    }

    /// <summary>Downloads a whole resource; None means the download failed.</summary>
    public interface IDownloaderV1
    {
        FSharpOption<byte[]> DownloadByteArray(Uri uri);
    }
}
