// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Xml.Linq;
using Hi.Geom;

namespace Hi.Milling.FluteContours;

/// <summary>A cutting-edge contour of a flute: its side or its bottom part.</summary>
public interface IWorkingContour
{
}

/// <summary>A fluting that knows how many flutes it has.</summary>
public interface IGetFluteNum
{
    /// <summary>The number of flutes.</summary>
    int GetFluteNum();
}

/// <summary>How a cutter's flutes are laid out.</summary>
public interface IFluting : IGetFluteNum
{
}

/// <summary>A point of a free-form contour span, written as CSV text.</summary>
public class SpanContourPos4d
{
    /// <summary>The point as comma-separated numbers.</summary>
    public string? CsvText { get; set; }
}

/// <summary>A side contour of constant helix.</summary>
public class ConstHelixSideContour : IWorkingContour
{
    /// <summary>A side contour along the profile of <paramref name="zrListHost"/>.</summary>
    public ConstHelixSideContour(IGetZrList? zrListHost) => ZrListHost = zrListHost;

    /// <summary>The profile the contour runs along (the cutter's).</summary>
    public IGetZrList? ZrListHost { get; set; }

    /// <summary>The helix angle in degrees.</summary>
    public double Helix_deg { get; set; } = 30;

    /// <summary>The radial rake angle in degrees.</summary>
    public double RadialRakeAngle_deg { get; set; }

    /// <summary>The radial relief angle in degrees.</summary>
    public double RadialReliefAngle_deg { get; set; } = 5;
}

/// <summary>A free-form side contour given by its span points.</summary>
public class FreeformSideContour : IWorkingContour
{
    /// <summary>The span points.</summary>
    public List<SpanContourPos4d> SpanContourPosList { get; set; } = [];
}

/// <summary>A bottom contour of a sliding edge.</summary>
public class SlideBottomContour : IWorkingContour
{
    /// <summary>The axial rake angle in degrees.</summary>
    public double AxialRakeAngle_deg { get; set; }

    /// <summary>The disk (dish) angle in degrees.</summary>
    public double DiskAngle_deg { get; set; } = 1.5;

    /// <summary>The eccentric angle in degrees.</summary>
    public double EccentricAngle_deg { get; set; } = 15;

    /// <summary>The cutter length on the bottom projection in millimetres.</summary>
    public double CutterLengthOnBottomProjection_mm { get; set; }

    /// <summary>The outer radius in millimetres.</summary>
    public double OuterRadius_mm { get; set; }
}

/// <summary>A free-form bottom contour given by its span points.</summary>
public class FreeformBottomContour : IWorkingContour
{
    /// <summary>The span points.</summary>
    public List<SpanContourPos4d> SpanContourPosList { get; set; } = [];
}

/// <summary>One flute's contour: its side and bottom parts at an offset angle.</summary>
public class FluteContour
{
    /// <summary>The flute's angular offset in degrees.</summary>
    public double FluteOffsetAngle_deg { get; set; }

    /// <summary>The side contour, or null.</summary>
    public IWorkingContour? BaseSideContour { get; set; }

    /// <summary>The bottom contour, or null.</summary>
    public IWorkingContour? BaseBottomContour { get; set; }
}

/// <summary>Flutes evenly spread: one baseline contour repeated on each track.</summary>
public class UniformFluting : IFluting
{
    /// <summary>The number of flutes (tracks).</summary>
    public int TrackNum { get; set; } = 2;

    /// <summary>The contour of the first flute.</summary>
    public FluteContour? BaselineOneContour { get; set; }

    /// <inheritdoc/>
    public int GetFluteNum() => TrackNum;
}

/// <summary>Flutes each given by its own contour.</summary>
public class FreeFluting : IFluting
{
    /// <summary>The flutes' contours.</summary>
    public List<FluteContour>? ContourList { get; set; } = [];

    /// <inheritdoc/>
    public int GetFluteNum() => ContourList?.Count ?? 0;
}

/// <summary>The XML form of flutings and contours.</summary>
internal static class FlutingXml
{
    static XAttribute A(string name, double value) => new(name, value);
    static double D(XElement x, string name, double fallback = 0) => (double?)x.Attribute(name) ?? fallback;

    static IEnumerable<XElement> Spans(List<SpanContourPos4d> list) => list.Select(p => new XElement("Pos", p.CsvText ?? ""));
    static List<SpanContourPos4d> Spans(XElement x) => x.Elements("Pos").Select(p => new SpanContourPos4d { CsvText = p.Value }).ToList();

    public static XElement? ToXml(IFluting? fluting) => fluting switch
    {
        UniformFluting u => new XElement(nameof(UniformFluting), new XAttribute("TrackNum", u.TrackNum), ToXml(u.BaselineOneContour)),
        FreeFluting f => new XElement(nameof(FreeFluting), f.ContourList?.Select(ToXml)),
        _ => null,
    };

    public static IFluting? FromXml(XElement? x, IGetZrList host) => x?.Name.LocalName switch
    {
        nameof(UniformFluting) => new UniformFluting { TrackNum = (int?)x.Attribute("TrackNum") ?? 2, BaselineOneContour = ContourFromXml(x.Element(nameof(FluteContour)), host) },
        nameof(FreeFluting) => new FreeFluting { ContourList = x.Elements(nameof(FluteContour)).Select(c => ContourFromXml(c, host)!).ToList() },
        _ => null,
    };

    static XElement? ToXml(FluteContour? c) => c == null ? null
        : new XElement(nameof(FluteContour), A("FluteOffsetAngle", c.FluteOffsetAngle_deg), ToXml(c.BaseSideContour), ToXml(c.BaseBottomContour));

    static FluteContour? ContourFromXml(XElement? x, IGetZrList host) => x == null ? null : new FluteContour
    {
        FluteOffsetAngle_deg = D(x, "FluteOffsetAngle"),
        BaseSideContour = x.Elements().Select(e => WorkingFromXml(e, host)).FirstOrDefault(w => w is ConstHelixSideContour or FreeformSideContour),
        BaseBottomContour = x.Elements().Select(e => WorkingFromXml(e, host)).FirstOrDefault(w => w is SlideBottomContour or FreeformBottomContour),
    };

    static XElement? ToXml(IWorkingContour? w) => w switch
    {
        ConstHelixSideContour h => new XElement(nameof(ConstHelixSideContour), A("Helix", h.Helix_deg), A("RadialRake", h.RadialRakeAngle_deg), A("RadialRelief", h.RadialReliefAngle_deg)),
        FreeformSideContour s => new XElement(nameof(FreeformSideContour), Spans(s.SpanContourPosList)),
        SlideBottomContour b => new XElement(nameof(SlideBottomContour), A("AxialRake", b.AxialRakeAngle_deg), A("Disk", b.DiskAngle_deg),
            A("Eccentric", b.EccentricAngle_deg), A("LengthOnBottomProjection", b.CutterLengthOnBottomProjection_mm), A("OuterRadius", b.OuterRadius_mm)),
        FreeformBottomContour fb => new XElement(nameof(FreeformBottomContour), Spans(fb.SpanContourPosList)),
        _ => null,
    };

    static IWorkingContour? WorkingFromXml(XElement x, IGetZrList host) => x.Name.LocalName switch
    {
        nameof(ConstHelixSideContour) => new ConstHelixSideContour(host) { Helix_deg = D(x, "Helix"), RadialRakeAngle_deg = D(x, "RadialRake"), RadialReliefAngle_deg = D(x, "RadialRelief") },
        nameof(FreeformSideContour) => new FreeformSideContour { SpanContourPosList = Spans(x) },
        nameof(SlideBottomContour) => new SlideBottomContour { AxialRakeAngle_deg = D(x, "AxialRake"), DiskAngle_deg = D(x, "Disk"), EccentricAngle_deg = D(x, "Eccentric"),
            CutterLengthOnBottomProjection_mm = D(x, "LengthOnBottomProjection"), OuterRadius_mm = D(x, "OuterRadius") },
        nameof(FreeformBottomContour) => new FreeformBottomContour { SpanContourPosList = Spans(x) },
        _ => null,
    };
}
