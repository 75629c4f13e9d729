// Host contracts of the device reader (the "reaver"): device trees in two versions and the
// adapter that reads the tree and reports its own version. Only what the add-on calls is declared.
using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace IReaverAdapter.V1
{
    public sealed class DevicePropertyV1
    {
        public DevicePropertyV1(string key, FSharpList<string> values, FSharpList<DevicePropertyV1> properties)
        {
            this.key = key;
            this.values = values;
            this.properties = properties;
        }

        public string key { get; }
        public FSharpList<string> values { get; }
        public FSharpList<DevicePropertyV1> properties { get; }
    }

    public sealed class DeviceV1
    {
        public DeviceV1(FSharpOption<string> deviceClass, FSharpList<DevicePropertyV1> properties, FSharpList<DeviceV1> children)
        {
            this.deviceClass = deviceClass;
            this.properties = properties;
            this.children = children;
        }

        /// <summary>The device-manager class, e.g. "System".</summary>
        public FSharpOption<string> deviceClass { get; }
        public FSharpList<DevicePropertyV1> properties { get; }
        public FSharpList<DeviceV1> children { get; }
    }
}

namespace IReaverAdapter.V2
{
    public interface IReaverAdapterV2
    {
        /// <summary>The device tree, and why it could not be read ("" when it was read).</summary>
        Tuple<FSharpOption<IReaverAdapter.V1.DeviceV1>, string> GetDeviceTree();
        FSharpOption<Version> GetVersion();
    }
}

namespace IReaverAdapter.V6
{
    public sealed class DevicePropertyV6
    {
        public DevicePropertyV6(FSharpList<DevicePropertyV6> properties)
        {
            this.properties = properties;
        }

        public FSharpList<DevicePropertyV6> properties { get; }
    }

    public sealed class DeviceV6
    {
        public DeviceV6(FSharpList<DeviceV6> children)
        {
            this.children = children;
        }

        public FSharpList<DeviceV6> children { get; }
    }
}
