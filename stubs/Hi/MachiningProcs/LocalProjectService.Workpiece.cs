// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Common.Messages;
using Hi.Geom;

namespace Hi.MachiningProcs;

public partial class LocalProjectService
{
    /// <summary>
    /// The radius (mm) the workpiece's difference overlay is drawn at: the open project's (one storage with
    /// <see cref="WorkpieceService.DiffVisualRadius_mm"/>); the default with no project.
    /// </summary>
    public double DiffVisualRadius_mm
    {
        get => MachiningProject?.DiffVisualRadius_mm ?? MachiningProject.DefaultDiffVisualRadius_mm;
        set => (MachiningProject ?? throw new InvalidOperationException("No project is open.")).DiffVisualRadius_mm = value;
    }

    /// <summary>Whether the setup follows an edit now: no session is alive or beginning and the player is not locked.</summary>
    private bool SetupFollowsEdits => _session == null && !_sessionBeginning && !PacePlayer.IsLocked;

    /// <summary>
    /// Follows an edit of the workpiece's raw geometry: drops the stock built from the old one and notifies the
    /// setup's edit. False, with the reason reported, while a session lives or the player is locked.
    /// </summary>
    public bool NotifySetupRawGeomEdited(IProgress<IMessage>? progress)
    {
        if (!SetupFollowsEdits)
        {
            progress?.Report(new Message(Severity.WARNING, Category.Configuration, "Setup--SessionAlive",
                "A session is alive or the player is locked: the stock follows the raw geometry after a reset."));
            return false;
        }
        WorkpieceService.ClearRawGeomCache();
        NotifySetupEquipmentEdited(progress);
        return true;
    }

    /// <summary>Follows an edit of the workpiece's resolution: the stock is built anew at it.</summary>
    public void NotifySetupInitResolutionEdited(IProgress<IMessage>? progress) => NotifySetupRawGeomEdited(progress);

    /// <summary>Notes that the user chose the workpiece's resolution (kept in the project).</summary>
    public void MarkInitResolutionChosen()
    {
        if (MachiningProject is { } project)
            project.IsInitResolutionChosen = true;
    }

    /// <summary>Drops the stock (the meshed geometry) when no session holds it; false when one does.</summary>
    public bool TryRetireStock()
    {
        if (!SetupFollowsEdits)
            return false;
        WorkpieceService.ClearRawGeomCache();
        return true;
    }

    /// <summary>
    /// The workpiece width (mm) the licence's resolution cap is measured against: the largest extent of the built
    /// meshed geometry (<paramref name="meshedSource"/> true, <paramref name="gridMinor"/> the resolution it was
    /// built at), else of the raw geometry's mesh (<paramref name="gridMinor"/> 0); 0 when neither gives one.
    /// </summary>
    public double ReferenceSizeForCap_mm(out bool meshedSource, out double gridMinor)
    {
        meshedSource = false;
        gridMinor = 0;
        if (WorkpieceService.BuiltMeshedGeomReport is { } report)
        {
            meshedSource = true;
            gridMinor = report.Resolution_mm;
            return Math.Max(report.SizeX_mm, Math.Max(report.SizeY_mm, report.SizeZ_mm));
        }
        if ((Workpiece?.InitGeom as IGetStl)?.GetStl() is { Tris.Count: > 0 } stl)
        {
            var size = stl.GetBox3d().Size;
            return Math.Max(size.x, Math.Max(size.y, size.z));
        }
        return 0;
    }

    /// <summary>
    /// Hands the setup's environment (background temperature, coolant, spindle) on to execution: marks the setup
    /// edited. The stand-in's session reads no environment (the thermal model is behind the licence).
    /// </summary>
    public void ForwardSetupEnvironmentToExecution() => MarkSetupEquipmentDirty(true);
}
