// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Disp;
using Hi.Geom;
using Hi.Mech.Topo;

namespace Hi.NcMech.Fixtures;

/// <summary>A fixture: its assembly and its role anchors.</summary>
public partial class Fixture : IDisplayee, IGetAnchor, IGetAsmb
{
    /// <summary>Creates a fixture whose assembly holds its root anchor.</summary>
    public Fixture()
    {
        Root = new Anchor("FixtureRoot");
        Asmb.Anchors.Add(Root);
    }

    /// <summary>The fixture's assembly.</summary>
    public Asmb Asmb { get; set; } = new("Fixture");

    /// <summary>The root anchor.</summary>
    public Anchor Root { get; set; }

    /// <summary>The anchor the fixture's geometry is placed at, or null.</summary>
    public Anchor? GeomAnchor { get; set; }

    /// <summary>The anchor the fixture sits on the table by, or null.</summary>
    public Anchor? TableMount { get; set; }

    /// <summary>The anchor the fixture holds the workpiece by, or null.</summary>
    public Anchor? WorkpieceMount { get; set; }

    /// <summary>The root anchor.</summary>
    public Anchor? GetAnchor() => Root;

    /// <inheritdoc/>
    public Asmb GetAsmb() => Asmb;

    /// <summary>Draws the fixture (the stand-in renderer draws nothing).</summary>
    public void Display(Bind bind)
    {
        ArgumentNullException.ThrowIfNull(bind);
    }

    /// <summary>The fixture holds no geometry of its own in the stand-in: the box is left as it is.</summary>
    public void ExpandToBox3d(ref box3d_t dst) { }
}
