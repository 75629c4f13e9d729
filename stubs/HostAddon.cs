// Stand-in for the host's record of a loaded add-on: its id and version.
using Addon.Interfaces.V2;

namespace HostStandIns
{
    public sealed record HostAddon(string Id, int Version) : IAddonV2;
}
