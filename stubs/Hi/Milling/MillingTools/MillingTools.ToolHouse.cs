// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Globalization;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Geom;
using Hi.Geom.Resolution;
using Hi.Mech.Topo;
using Hi.Milling.Cutters;
using Hi.MillingForces.Fittings;
using Hi.NcMech.Holders;

namespace Hi.Milling.MillingTools;

public partial class MillingHolder : IAbstractNote, IClearCache
{
    /// <summary>The holder's name.</summary>
    public string? Name { get; set; }

    /// <summary>A note on the holder.</summary>
    public string? Note { get; set; }

    /// <summary>The tessellation resolution of the holder's body.</summary>
    public PolarResolution2d? PolarResolution2d { get; set; } = new();

    /// <summary>A summing-up note of the holder.</summary>
    public virtual string AbstractNote => Name ?? "Holder";

    /// <inheritdoc/>
    public virtual void ClearCache() { }

    /// <summary>The holder's outline of revolution, Z from its cutter side; whether it is an envelope rather than the true body.</summary>
    internal virtual IReadOnlyList<PairZr> GetOutline(out bool isEnvelope)
    {
        isEnvelope = false;
        return [];
    }

    /// <summary>The holder's height, or 0 where its geometry cannot be read.</summary>
    internal double HeightOrZero_mm()
    {
        try
        {
            var outline = GetOutline(out _);
            return outline.Count == 0 ? 0 : outline.Max(p => p.Z) - outline.Min(p => p.Z);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            return 0;
        }
    }

    /// <summary>Writes what a kind of holder adds.</summary>
    protected virtual void WriteMore(XElement x, string baseDirectory, string relFile, bool exhibitionOnly) { }

    /// <summary>Reads what a kind of holder adds.</summary>
    protected virtual void ReadMore(XElement x, string baseDirectory, IProgress<object>? progress) { }

    internal XElement ToXml(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        var res = PolarResolution2d;
        var x = new XElement(GetType().Name, new XElement(nameof(Name), Name), new XElement(nameof(Note), Note),
            res == null ? null : new XElement(nameof(PolarResolution2d), new XAttribute("Linear_mm", res.LinearResolution_mm), new XAttribute("Angle_deg", res.AngleResolution_deg)));
        WriteMore(x, baseDirectory, relFile, exhibitionOnly);
        return x;
    }

    internal static MillingHolder? FromXml(XElement? x, string baseDirectory, IProgress<object>? progress)
    {
        MillingHolder? holder = x?.Name.LocalName switch
        {
            nameof(CylindroidHolder) => new CylindroidHolder(),
            nameof(FreeformHolder) => new FreeformHolder(),
            _ => null,
        };
        if (holder == null)
            return null;
        holder.Name = (string?)x!.Element(nameof(Name));
        holder.Note = (string?)x.Element(nameof(Note));
        if (x.Element(nameof(PolarResolution2d)) is { } res)
            holder.PolarResolution2d = new PolarResolution2d { LinearResolution_mm = (double?)res.Attribute("Linear_mm") ?? 0.1, AngleResolution_deg = (double?)res.Attribute("Angle_deg") ?? 5 };
        holder.ReadMore(x, baseDirectory, progress);
        return holder;
    }
}

/// <summary>The anchor a tool's observation (its sensor readings) is referred to.</summary>
public enum MillingToolAnchorReference
{
    /// <summary>The cutter's tip.</summary>
    CutterTip,
    /// <summary>The top of the flutes.</summary>
    FluteTop,
    /// <summary>The holder's cutter side.</summary>
    HolderCutterMount,
    /// <summary>The spindle nose (gauge line).</summary>
    SpindleNose,
}

/// <summary>One panel of a tool's silhouette: an outline of (Z, R) points.</summary>
public class MillingToolSilhouettePart
{
    /// <summary>The outline, Z from the cutter tip.</summary>
    public IReadOnlyList<PairZr> Outline { get; init; } = [];

    /// <summary>Whether the outline envelops the body rather than tracing it.</summary>
    public bool IsEnvelope { get; init; }
}

/// <summary>A tool's silhouette: its flute, shank and holder outlines, Z from the cutter tip.</summary>
public class MillingToolSilhouette
{
    /// <summary>The cutter tip's Z.</summary>
    public double NoseZ_mm { get; init; }

    /// <summary>The spindle nose's (gauge line's) Z.</summary>
    public double GaugeZ_mm { get; init; }

    /// <summary>The fluted part, or null.</summary>
    public MillingToolSilhouettePart? Flute { get; init; }

    /// <summary>The shank out of the holder, or null.</summary>
    public MillingToolSilhouettePart? Shank { get; init; }

    /// <summary>The holder, or null.</summary>
    public MillingToolSilhouettePart? Holder { get; init; }
}

public partial class MillingTool : IDuplicate, IClearCache, IAbstractNote, IMakeXmlSource
{
    private double _exposedCutterHeight_mm = 50;

    /// <summary>A note on the tool.</summary>
    public string? Note { get; set; }

    /// <summary>A summing-up note: the cutter's diameter and flute height, and the holder's note.</summary>
    public string AbstractNote => string.Join(", ", new[]
    {
        Cutter is MillingCutter mc ? FormattableString.Invariant($"D{mc.EffectiveCuttingDiameter_mm:0.###} H{mc.FluteHeight_mm:0.###}") : null,
        Holder?.AbstractNote,
    }.Where(s => s != null));

    /// <summary>The file the cutter came from, or null.</summary>
    public string? CutterFile { get; set; }

    /// <summary>The file the holder came from, or null.</summary>
    public string? HolderFile { get; set; }

    /// <summary>How far the cutter stands out of the holder, in millimetres; setting it realigns the anchors.</summary>
    public double ExposedCutterHeight_mm
    {
        get => _exposedCutterHeight_mm;
        set
        {
            _exposedCutterHeight_mm = value;
            AlignAnchorByExposedCutterHeight();
        }
    }

    /// <summary>The distance kept between the flutes' top and the spindle nose, in millimetres.</summary>
    public double PreservedDistanceBetweenFluteAndSpindleNose_mm { get; set; }

    /// <summary>The angle the tool is set up at in the spindle, in degrees.</summary>
    public double SetupAngle_deg { get; set; }

    /// <summary>The anchor observations are referred to.</summary>
    public MillingToolAnchorReference ObservationAnchorReference { get; set; }

    /// <summary>The observation point's height above its anchor, in millimetres.</summary>
    public double RelativeHeightFromObservationAnchor_mm { get; set; }

    /// <summary>The holder channels observed.</summary>
    public SampleFlag ObservationChannels { get; set; }

    /// <summary>How far the Mz channel leads the others, in milliseconds.</summary>
    public double MzChannelLead_ms { get; set; }

    /// <summary>The id of the smart holder that observes, or null.</summary>
    public string? SmartHolderId { get; set; }

    /// <summary>The holder's zero azimuth in degrees, NaN when not set.</summary>
    public double HolderZeroAzimuth_deg { get; set; } = double.NaN;

    /// <summary>When the zero azimuth was found, or null.</summary>
    public DateTime? HolderZeroAzimuthDate { get; set; }

    /// <summary>The stand the zero azimuth was found on.</summary>
    public string? HolderZeroAzimuthStand { get; set; } = "";

    /// <summary>
    /// Places the parts by the exposed cutter height: the root is the spindle nose, the holder hangs below it by its
    /// height and the cutter's tip below the holder by the exposed height.
    /// </summary>
    public void AlignAnchorByExposedCutterHeight()
    {
        double holderHeight = Holder?.HeightOrZero_mm() ?? 0;
        if (Cutter is MillingCutter mc)
            mc.ExposedHeight_mm = ExposedCutterHeight_mm;
        Place(Holder?.GetAnchor(), -holderHeight);
        Place(Cutter?.GetAnchor(), -holderHeight - ExposedCutterHeight_mm);
    }

    private void Place(Anchor? anchor, double z)
    {
        if (anchor == null)
            return;
        var branch = Branch.Get(Root, anchor) ?? new Branch(Root, anchor);
        branch.Transformer = new Mech.Topo.StaticTranslation(0, 0, z);
    }

    /// <summary>The silhouette, from the cutter's profile, the exposed height and the holder's outline.</summary>
    public MillingToolSilhouette GetSilhouette()
    {
        var mc = Cutter as MillingCutter;
        var flute = mc?.GetZrList() ?? [];
        double fluteTop = flute.Count == 0 ? 0 : flute.Max(p => p.Z);
        double shankR = flute.Count == 0 ? 0 : flute[^1].R;
        bool envelope = false;
        var holderOutline = Holder == null ? [] : Holder.GetOutline(out envelope);
        double holderBase = holderOutline.Count == 0 ? 0 : holderOutline.Min(p => p.Z);
        double holderHeight = holderOutline.Count == 0 ? 0 : holderOutline.Max(p => p.Z) - holderBase;
        return new MillingToolSilhouette
        {
            NoseZ_mm = 0,
            GaugeZ_mm = ExposedCutterHeight_mm + holderHeight,
            Flute = mc == null ? null : new MillingToolSilhouettePart { Outline = flute },
            Shank = mc == null || ExposedCutterHeight_mm <= fluteTop ? null
                : new MillingToolSilhouettePart { Outline = [new PairZr(fluteTop, shankR), new PairZr(ExposedCutterHeight_mm, shankR)] },
            Holder = Holder == null ? null : new MillingToolSilhouettePart
            {
                Outline = holderOutline.Select(p => new PairZr(p.Z - holderBase + ExposedCutterHeight_mm, p.R)).ToList(),
                IsEnvelope = envelope,
            },
        };
    }

    /// <inheritdoc/>
    public void ClearCache()
    {
        (Cutter as MillingCutter)?.ClearCache();
        Holder?.ClearCache();
    }

    /// <inheritdoc/>
    public object Duplicate() => new MillingTool(MakeXmlSource("", "", false), "", null);

    /// <summary>Reads a tool from its element.</summary>
    public MillingTool(XElement x, string baseDirectory, IProgress<object>? progress) : this()
    {
        double D(string name, double fallback) => double.TryParse((string?)x.Element(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
        Note = (string?)x.Element(nameof(Note));
        CutterFile = (string?)x.Element(nameof(CutterFile));
        HolderFile = (string?)x.Element(nameof(HolderFile));
        PreservedDistanceBetweenFluteAndSpindleNose_mm = D(nameof(PreservedDistanceBetweenFluteAndSpindleNose_mm), 0);
        SetupAngle_deg = D(nameof(SetupAngle_deg), 0);
        ObservationAnchorReference = Enum.TryParse<MillingToolAnchorReference>((string?)x.Element(nameof(ObservationAnchorReference)), out var r) ? r : default;
        RelativeHeightFromObservationAnchor_mm = D(nameof(RelativeHeightFromObservationAnchor_mm), 0);
        ObservationChannels = Enum.TryParse<SampleFlag>((string?)x.Element(nameof(ObservationChannels)), out var c) ? c : default;
        MzChannelLead_ms = D(nameof(MzChannelLead_ms), 0);
        SmartHolderId = (string?)x.Element(nameof(SmartHolderId));
        HolderZeroAzimuth_deg = D(nameof(HolderZeroAzimuth_deg), double.NaN);
        HolderZeroAzimuthDate = (DateTime?)x.Element(nameof(HolderZeroAzimuthDate));
        HolderZeroAzimuthStand = (string?)x.Element(nameof(HolderZeroAzimuthStand)) ?? "";
        Cutter = x.Element(nameof(Cutter))?.Element(nameof(MillingCutter)) is { } cutter ? new MillingCutter(cutter, baseDirectory, progress) : null;
        Holder = MillingHolder.FromXml(x.Element(nameof(Holder))?.Elements().FirstOrDefault(), baseDirectory, progress);
        ExposedCutterHeight_mm = D(nameof(ExposedCutterHeight_mm), _exposedCutterHeight_mm);
    }

    /// <inheritdoc/>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        static string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        return new XElement(nameof(MillingTool),
            new XElement(nameof(Note), Note), new XElement(nameof(CutterFile), CutterFile), new XElement(nameof(HolderFile), HolderFile),
            new XElement(nameof(ExposedCutterHeight_mm), N(ExposedCutterHeight_mm)),
            new XElement(nameof(PreservedDistanceBetweenFluteAndSpindleNose_mm), N(PreservedDistanceBetweenFluteAndSpindleNose_mm)),
            new XElement(nameof(SetupAngle_deg), N(SetupAngle_deg)),
            new XElement(nameof(ObservationAnchorReference), ObservationAnchorReference),
            new XElement(nameof(RelativeHeightFromObservationAnchor_mm), N(RelativeHeightFromObservationAnchor_mm)),
            new XElement(nameof(ObservationChannels), ObservationChannels),
            new XElement(nameof(MzChannelLead_ms), N(MzChannelLead_ms)),
            new XElement(nameof(SmartHolderId), SmartHolderId),
            new XElement(nameof(HolderZeroAzimuth_deg), N(HolderZeroAzimuth_deg)),
            HolderZeroAzimuthDate is { } date ? new XElement(nameof(HolderZeroAzimuthDate), date) : null,
            new XElement(nameof(HolderZeroAzimuthStand), HolderZeroAzimuthStand),
            new XElement(nameof(Cutter), (Cutter as IMakeXmlSource)?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)),
            new XElement(nameof(Holder), Holder?.ToXml(baseDirectory, relFile, exhibitionOnly)));
    }
}

/// <summary>Draws a milling tool for its editor: its cutter and holder (the stand-in renderer draws nothing).</summary>
public class MillingToolEditorDisplayee : IDisplayee, IDisposable
{
    /// <summary>Where the tool to draw comes from.</summary>
    public Func<MillingTool?>? MillingToolGetter { get; set; }

    /// <summary>The tool drawn, or null.</summary>
    public MillingTool? MillingTool => MillingToolGetter?.Invoke();

    /// <summary>Whether the cutter is drawn.</summary>
    public bool ShowCutter { get; set; } = true;

    /// <summary>Whether the holder is drawn.</summary>
    public bool ShowHolder { get; set; } = true;

    /// <summary>How the cutter is drawn; it draws the tool's cutter.</summary>
    public MillingCutterEditorDisplayee MillingCutterEditorDisplayee { get; }

    /// <summary>How the holder is drawn.</summary>
    public HolderEditorDisplayee HolderEditorDisplayee { get; } = new();

    /// <summary>Creates the displayee; its cutter part draws the tool's cutter.</summary>
    public MillingToolEditorDisplayee()
        => MillingCutterEditorDisplayee = new MillingCutterEditorDisplayee { MillingCutterSourceFunc = () => MillingTool?.Cutter as MillingCutter };

    /// <summary>Drops cached drawing data: the tool's.</summary>
    public void ClearCache() => MillingTool?.ClearCache();

    /// <summary>Draws the tool (the stand-in renderer draws nothing).</summary>
    public void Display(Bind bind) => ArgumentNullException.ThrowIfNull(bind);

    /// <summary>Grows the box to the tool's silhouette of revolution.</summary>
    public void ExpandToBox3d(ref box3d_t dst)
    {
        var tool = MillingTool;
        if (tool == null)
            return;
        var sil = tool.GetSilhouette();
        foreach (var part in new[] { ShowCutter ? sil.Flute : null, ShowCutter ? sil.Shank : null, ShowHolder ? sil.Holder : null })
            foreach (var p in part?.Outline ?? [])
            {
                dst.Expand(new vec3d_t(-p.R, -p.R, p.Z));
                dst.Expand(new vec3d_t(p.R, p.R, p.Z));
            }
    }

    /// <summary>Releases the cutter part.</summary>
    public void Dispose() => MillingCutterEditorDisplayee.Dispose();
}
