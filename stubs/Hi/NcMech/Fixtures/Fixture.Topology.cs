// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Geom;
using Hi.Mech;
using Hi.Mech.Topo;
using Hi.NcMech.Solids;

namespace Hi.NcMech.Fixtures;

public partial class Fixture : IMechanism
{
    /// <summary>The colour fixtures are drawn in.</summary>
    public static vec3d_t ThemeColor { get; } = new(0.55, 0.6, 0.7);

    /// <summary>The solid hung on each anchor of the fixture.</summary>
    public Dictionary<Anchor, Solid> AnchorToSolid { get; } = new(ReferenceEqualityComparer.Instance);

    /// <inheritdoc/>
    public Dictionary<Anchor, Solid> GetAnchorToSolidDictionary() => AnchorToSolid;

    /// <summary>Hangs a new solid on <paramref name="anchor"/> (replacing one there) and returns it.</summary>
    public Solid HangSolid(Anchor anchor)
    {
        var solid = new Solid();
        AnchorToSolid[anchor] = solid;
        return solid;
    }
}
