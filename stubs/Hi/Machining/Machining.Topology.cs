// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Mech;
using Hi.Mech.Topo;

namespace Hi.Mech;

public partial interface IMachiningChain : IMechanism
{
    /// <summary>Where the spindle mounts its tool, or null.</summary>
    IGetAnchor? GetToolMount();
}
