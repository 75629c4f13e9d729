// Host contracts (version 2) that the program loading add-ons hands in: the add-on's identity and
// the load parameters with the host's adapters. Only what the add-on calls is declared.
using System.Collections;
using AddOn.Interfaces.V1;

namespace Addon.Interfaces.V2
{
    public interface IAddonV2
    {
        string Id { get; }
        int Version { get; }
    }

    /// <summary>
    /// The adapters the host hands to an add-on when it loads it. Equality compares the adapters by
    /// reference, as the structural equality of the messages that carry it needs.
    /// </summary>
    public sealed class LoadParametersV2 : IStructuralEquatable
    {
        public LoadParametersV2(ITelemetryAdapterV1 telemetryAdapter, ILoggerAdapterV1 loggerAdapter, IReaverAdapter.V2.IReaverAdapterV2 reaverAdapter, IAppStateDataStoreAdapterV1 appstateAdapter)
        {
            this.telemetryAdapter = telemetryAdapter;
            this.loggerAdapter = loggerAdapter;
            this.reaverAdapter = reaverAdapter;
            this.appstateAdapter = appstateAdapter;
        }

        public ITelemetryAdapterV1 telemetryAdapter { get; }
        public ILoggerAdapterV1 loggerAdapter { get; }
        public IReaverAdapter.V2.IReaverAdapterV2 reaverAdapter { get; }
        public IAppStateDataStoreAdapterV1 appstateAdapter { get; }

        public bool Equals(object other, IEqualityComparer comparer)
        {
            return other is LoadParametersV2 p && p.telemetryAdapter == telemetryAdapter && p.loggerAdapter == loggerAdapter && p.reaverAdapter == reaverAdapter && p.appstateAdapter == appstateAdapter;
        }

        public int GetHashCode(IEqualityComparer comparer)
        {
            return System.HashCode.Combine(telemetryAdapter, loggerAdapter, reaverAdapter, appstateAdapter);
        }
    }
}
