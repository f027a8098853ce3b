// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.MachiningProcs;

namespace Hi.HiNcKits.Cloud;

/// <summary>The APT cutter shapes a project's tool house uses, whose data the cloud client fetches ahead of use.</summary>
public static class AptCutterShapes
{
    /// <summary>The shapes of <paramref name="project"/>'s tools. The stand-in's cloud leases are always refused and
    /// it serves no shape data to fetch, so it names none.</summary>
    public static IReadOnlyList<string> Of(MachiningProject? project) => [];
}
