// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.MillingForces.Fittings;
using Hi.Physics;

namespace Hi.NcMech.Workpieces;

public partial class Workpiece
{
    /// <summary>The resolution (grid width) in mm the raw geometry is meshed at.</summary>
    public double InitResolution { get; set; } = 0.1;

    /// <summary>The workpiece's material, or null.</summary>
    public WorkpieceMaterial? WorkpieceMaterial { get; set; }

    /// <summary>The file <see cref="WorkpieceMaterial"/> was loaded from (project-relative), or null when untracked.</summary>
    public string? WorkpieceMaterialFile { get; set; }

    /// <summary>The cutting parameters of the workpiece's material, or null.</summary>
    public ICuttingPara? CuttingPara { get; set; }

    /// <summary>The file <see cref="CuttingPara"/> was loaded from (project-relative), or null when untracked.</summary>
    public string? CuttingParaFile { get; set; }
}
