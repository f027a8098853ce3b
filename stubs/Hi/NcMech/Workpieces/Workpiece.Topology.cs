// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Mech;
using Hi.Mech.Topo;
using Hi.NcMech.Solids;

namespace Hi.NcMech.Workpieces;

public partial class Workpiece : IMechanism
{
    private readonly Dictionary<Anchor, Solid> _anchorToSolid = new(ReferenceEqualityComparer.Instance);

    /// <summary>A workpiece hangs no solids on its anchors: the table stays empty.</summary>
    public Dictionary<Anchor, Solid> GetAnchorToSolidDictionary() => _anchorToSolid;

    /// <summary>The raw (initial) geometry, or null.</summary>
    public Hi.Common.XmlUtils.IMakeXmlSource? InitGeom { get; set; }

    /// <summary>The ideal (finished) geometry, or null.</summary>
    public Hi.Geom.IGetStl? IdealGeom { get; set; }
}
