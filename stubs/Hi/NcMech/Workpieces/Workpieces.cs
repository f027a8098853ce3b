// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Mech.Topo;

namespace Hi.NcMech.Workpieces;

/// <summary>A workpiece: its assembly and its role anchors.</summary>
public partial class Workpiece : IGetAnchor, IGetAsmb
{
    /// <summary>Creates a workpiece whose assembly holds its root anchor.</summary>
    public Workpiece()
    {
        Root = new Anchor("WorkpieceRoot");
        Asmb.Anchors.Add(Root);
    }

    /// <summary>The workpiece's assembly.</summary>
    public Asmb Asmb { get; set; } = new("Workpiece");

    /// <summary>The root anchor.</summary>
    public Anchor Root { get; set; }

    /// <summary>The anchor the workpiece's geometry is placed at, or null.</summary>
    public Anchor? GeomAnchor { get; set; }

    /// <summary>The anchor the fixture holds the workpiece by, or null.</summary>
    public Anchor? FixtureMount { get; set; }

    /// <summary>The anchor of the NC program's zero, or null.</summary>
    public Anchor? ProgramZeroAnchor { get; set; }

    /// <summary>The root anchor.</summary>
    public Anchor? GetAnchor() => Root;

    /// <inheritdoc/>
    public Asmb GetAsmb() => Asmb;
}
