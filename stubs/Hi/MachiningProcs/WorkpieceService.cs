// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Coloring;
using Hi.Mech.Topo;

namespace Hi.MachiningProcs;

/// <summary>The workpiece of the open project as the run sees it: its displayees and the difference overlay.</summary>
public partial class WorkpieceService
{
    private readonly LocalProjectService _owner;

    /// <summary>Creates the service of <paramref name="owner"/>'s workpiece.</summary>
    public WorkpieceService(LocalProjectService owner) => _owner = owner;

    /// <summary>Whether a difference between the cut and the ideal workpiece is drawn; never, without cutting physics.</summary>
    public bool HasDiffOverlay => false;

    /// <summary>The colour rule of the difference overlay.</summary>
    public RangeColorRule DiffRangeColorRule { get; } = new();

    /// <summary>The workpiece's displayees placed at their anchors: the workpiece at its geometry anchor.</summary>
    public List<IAnchoredDisplayee> GetAnchoredDisplayeeList()
    {
        var workpiece = _owner.MachiningEquipment?.Workpiece;
        var list = new List<IAnchoredDisplayee>();
        if (workpiece?.GeomAnchor is { } anchor)
            list.Add(anchor);
        return list;
    }
}

public partial class LocalProjectService
{
    /// <summary>The workpiece service; it exists from construction.</summary>
    public WorkpieceService WorkpieceService => _workpieceService ??= new WorkpieceService(this);
    private WorkpieceService? _workpieceService;
}
