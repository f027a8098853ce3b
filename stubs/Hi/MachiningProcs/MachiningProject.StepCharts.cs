// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Mapping;

namespace Hi.MachiningProcs;

public partial class MachiningProject
{
    /// <summary>The project's step colour trees, in their order.</summary>
    public List<StepColorTree>? StepColorTreeList { get; set; } = [];

    /// <summary>The step property the per-step column, the charts and the 3D view show, or null.</summary>
    public string? InspectingKey { get; set; }

    /// <summary>The sensor shots mapped onto the steps; exists from construction.</summary>
    public TimeMapping TimeMapping { get; } = new();
}
