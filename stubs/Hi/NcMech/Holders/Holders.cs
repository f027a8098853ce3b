// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Geom;
using Hi.Mech.Topo;
using Hi.Milling.MillingTools;
using Hi.NcMech.Solids;

namespace Hi.NcMech.Holders;

/// <summary>A holder whose body is a solid of revolution given by a cylindroid (Z from the cutter side up).</summary>
public class CylindroidHolder : MillingHolder
{
    private IReadOnlyList<PairZr>? _outline;

    /// <summary>The holder's profile; it exists from construction.</summary>
    public Cylindroid Cylindroid { get; } = new();

    /// <summary>Takes the holder's outline again from its cylindroid.</summary>
    public void UpdateByCylindroid() => _outline = Cylindroid.GetZrList();

    /// <inheritdoc/>
    public override void ClearCache() => _outline = null;

    /// <inheritdoc/>
    internal override IReadOnlyList<PairZr> GetOutline(out bool isEnvelope)
    {
        isEnvelope = false;
        return _outline ??= Cylindroid.GetZrList();
    }

    /// <inheritdoc/>
    public override string AbstractNote
    {
        get
        {
            var outline = GetOutline(out _);
            return outline.Count == 0 ? "Cylindroid holder (no profile)"
                : FormattableString.Invariant($"Cylindroid holder H{outline.Max(p => p.Z) - outline.Min(p => p.Z):0.###} mm D{2 * outline.Max(p => p.R):0.###} mm");
        }
    }

    /// <inheritdoc/>
    protected override void WriteMore(XElement x, string baseDirectory, string relFile, bool exhibitionOnly)
        => x.Add(new XElement(nameof(Cylindroid), Cylindroid.PairZrs.Select(p => new XElement("Pair", new XAttribute("Z", p.Z), new XAttribute("R", p.R)))));

    /// <inheritdoc/>
    protected override void ReadMore(XElement x, string baseDirectory, IProgress<object>? progress)
    {
        if (x.Element(nameof(Cylindroid)) is not { } c)
            return;
        Cylindroid.PairZrs.Clear();
        Cylindroid.PairZrs.AddRange(c.Elements("Pair").Select(p => new PairZr((double?)p.Attribute("Z") ?? 0, (double?)p.Attribute("R") ?? 0)));
    }
}

/// <summary>A holder whose body is a free geometry, placed by its transformers to the spindle and to the cutter.</summary>
public class FreeformHolder : MillingHolder
{
    private IReadOnlyList<PairZr>? _outline;

    /// <summary>The holder's geometry, or null.</summary>
    public IStlSource? Geom { get; set; }

    /// <summary>Places the geometry on the spindle, or null.</summary>
    public ITransformer? GeomToSpindleTransformer { get; set; }

    /// <summary>Places the geometry on the cutter, or null.</summary>
    public ITransformer? GeomToCutterTransformer { get; set; }

    /// <summary>Takes the holder's envelope again from its geometry.</summary>
    public void UpdateByGeom() => _outline = null;

    /// <inheritdoc/>
    public override void ClearCache() => _outline = null;

    /// <summary>The envelope of revolution of the geometry in the cutter frame: a cylinder over its height holding every vertex.</summary>
    internal override IReadOnlyList<PairZr> GetOutline(out bool isEnvelope)
    {
        isEnvelope = true;
        if (_outline != null || Geom == null)
            return _outline ?? [];
        var stl = Geom.GetStl();
        var mat = GeomToCutterTransformer?.GetMat() ?? mat4d_t.Idt;
        var points = stl.Tris.SelectMany(t => new[] { t.P0, t.P1, t.P2 }).Select(mat.Transform).ToList();
        if (points.Count == 0)
            return _outline = [];
        double r = points.Max(p => Math.Sqrt(p.x * p.x + p.y * p.y));
        return _outline = [new PairZr(points.Min(p => p.z), r), new PairZr(points.Max(p => p.z), r)];
    }

    /// <inheritdoc/>
    public override string AbstractNote => Geom == null ? "Freeform holder (no geometry)" : $"Freeform holder ({KindNameUtil.KindName(Geom)})";

    /// <inheritdoc/>
    protected override void WriteMore(XElement x, string baseDirectory, string relFile, bool exhibitionOnly)
        => x.Add(new XElement(nameof(Geom), (Geom as IMakeXmlSource)?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)),
            new XElement(nameof(GeomToSpindleTransformer), GeomToSpindleTransformer?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)),
            new XElement(nameof(GeomToCutterTransformer), GeomToCutterTransformer?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)));

    /// <inheritdoc/>
    protected override void ReadMore(XElement x, string baseDirectory, IProgress<object>? progress)
    {
        Geom = XFactory.Gen<IStlSource>(x.Element(nameof(Geom))?.Elements().FirstOrDefault(), baseDirectory, progress, false);
        GeomToSpindleTransformer = XFactory.Gen<ITransformer>(x.Element(nameof(GeomToSpindleTransformer))?.Elements().FirstOrDefault(), baseDirectory, progress, false);
        GeomToCutterTransformer = XFactory.Gen<ITransformer>(x.Element(nameof(GeomToCutterTransformer))?.Elements().FirstOrDefault(), baseDirectory, progress, false);
    }
}

/// <summary>How a holder is drawn in the tool editor (the stand-in renderer draws nothing).</summary>
public class HolderEditorDisplayee
{
    /// <summary>How the holder's solid is drawn.</summary>
    public Solid.RenderingModeEnum RenderingMode { get; set; } = Solid.RenderingModeEnum.Face;

    /// <summary>Whether the geometry's anchor is drawn.</summary>
    public bool ShowGeomAnchor { get; set; }

    /// <summary>Whether the spindle mount is drawn.</summary>
    public bool ShowSpindleMount { get; set; } = true;

    /// <summary>Whether the cutter mount is drawn.</summary>
    public bool ShowCutterMount { get; set; } = true;
}
