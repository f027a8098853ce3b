// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.MachiningProcs;

namespace Hi.HiNcKits.Cloud;

/// <summary>The APT cutter shapes a project's tool house uses, whose data the cloud client fetches ahead of use.</summary>
public static class AptCutterShapes
{
    /// <summary>The shapes of <paramref name="project"/>'s tools; none without a project. The stand-in's project
    /// carries no tool house yet, so it names none.</summary>
    public static IReadOnlyList<string> Of(MachiningProject? project) => [];
}
