// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Globalization;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Geom;
using Hi.Machining;
using Hi.Mech.Topo;
using Hi.Milling.Apts;
using Hi.Milling.FluteContours;
using Hi.NcOpt;
using Hi.Physics;

namespace Hi.Milling.Cutters;

public partial class MillingCutter : ICutter, IGetZrList, IDuplicate, IClearCache, IMakeXmlSource
{
    /// <summary>How the shank mass is obtained.</summary>
    public enum MassAssignmentMode
    {
        /// <summary>The mass given by the user.</summary>
        Custom,
        /// <summary>The mass estimated from the shank's volume and material.</summary>
        EvaluateByVolume,
    }

    /// <summary>Whether the cutter is one solid piece or carries inserts.</summary>
    public enum IntegralModeEnum
    {
        /// <summary>One solid piece: the shank is of the flute material.</summary>
        SolidEnd,
        /// <summary>A body carrying cutting inserts.</summary>
        InsertEnd,
    }

    private IInnerBeamProfile? _innerBeamProfile = new FluteDependentRatioProfile();
    private IInnerBeamProfile? _innerBeamAreaProfile;
    private double _shankMass_g = double.NaN;
    private IReadOnlyList<PairZr>? _zrCache;
    private IGetStl? _upperBeamGeom;

    /// <summary>A 10 mm column (flat) end mill of 30 mm flute height with two constant-helix flutes.</summary>
    public MillingCutter()
    {
        ShaperProfile = new AptProfile { Apt = new ColumnApt { Diameter_mm = 10, FluteHeight_mm = 30 } };
        Fluting = new UniformFluting { TrackNum = 2, BaselineOneContour = new FluteContour { BaseSideContour = new ConstHelixSideContour(this), BaseBottomContour = new SlideBottomContour() } };
        WireFluteNum(_innerBeamProfile);
    }

    /// <summary>The cutter's own assembly; it holds the cutter's anchor.</summary>
    public Asmb Asmb => _asmb ??= new Asmb("MillingCutter") { Anchors = { Anchor! } };
    private Asmb? _asmb;

    /// <inheritdoc/>
    public Asmb GetAsmb() => Asmb;

    /// <summary>The outline the flutes sweep.</summary>
    public IShaperProfile? ShaperProfile { get; set; }

    /// <summary>The flute layout.</summary>
    public IFluting? Fluting { get; set; }

    /// <summary>The height of the cutter out of the holder, in millimetres.</summary>
    public double ExposedHeight_mm { get; set; } = 50;

    /// <summary>The flute height: the APT's, or the top of the profile.</summary>
    public double FluteHeight_mm => (ShaperProfile as AptProfile)?.Apt?.FluteHeight_mm ?? (GetZrList() is { Count: > 0 } zrs ? zrs.Max(p => p.Z) : 0);

    /// <summary>The cutting diameter: twice the greatest radius of the profile.</summary>
    public double EffectiveCuttingDiameter_mm => GetZrList() is { Count: > 0 } zrs ? 2 * zrs.Max(p => p.R) : 0;

    /// <inheritdoc/>
    public IReadOnlyList<PairZr> GetZrList() => _zrCache ??= ShaperProfile?.GetZrList() ?? [];

    /// <summary>The cutting-edge hone radius in micrometres.</summary>
    public double HoneRadius_um { get; set; } = 10;

    /// <summary>The relief angle in radians.</summary>
    public double ReliefAngle_rad { get; set; } = 8 * Math.PI / 180;

    /// <summary>The relief angle in degrees (the same storage as <see cref="ReliefAngle_rad"/>).</summary>
    public double ReliefAngle_deg { get => ReliefAngle_rad * 180 / Math.PI; set => ReliefAngle_rad = value * Math.PI / 180; }

    /// <summary>How the shank mass is obtained.</summary>
    public MassAssignmentMode ShankMassAssignmentMode { get; set; } = MassAssignmentMode.EvaluateByVolume;

    /// <summary>
    /// The shank mass in grams: the held value in <see cref="MassAssignmentMode.Custom"/> mode, else the volume of the
    /// shank (a cylinder of the cutting diameter from the flute height to the exposed height) times the shank
    /// material's density; the estimate throws when there is no material density to take.
    /// </summary>
    public double ShankMass_g
    {
        get
        {
            if (ShankMassAssignmentMode == MassAssignmentMode.Custom)
                return _shankMass_g;
            var material = ShankMaterial ?? FluteMaterial;
            if (material == null || !double.IsFinite(material.Density_kg_m3))
                throw new InvalidOperationException("The cutter's shank has no material density to estimate its mass from.");
            double r = EffectiveCuttingDiameter_mm / 2, length = Math.Max(0, ExposedHeight_mm - FluteHeight_mm);
            return Math.PI * r * r * length * material.Density_kg_m3 * 1e-6;
        }
        set => _shankMass_g = value;
    }

    /// <summary>The limits of a feed optimisation.</summary>
    public MillingCutterOptOption MillingCutterOptLimit { get; set; } = new();

    /// <summary>Whether the cutter is one solid piece or carries inserts.</summary>
    public IntegralModeEnum IntegralMode { get; set; } = IntegralModeEnum.SolidEnd;

    /// <summary>The number of inserts.</summary>
    public int InsertNum { get; set; } = 1;

    /// <summary>The mass of one insert in grams.</summary>
    public double SingleInsertMass_g { get; set; } = 5;

    /// <summary>The insert thickness in millimetres.</summary>
    public double InsertThickness_mm { get; set; } = 4;

    /// <summary>The flute material, or null.</summary>
    public CutterMaterial? FluteMaterial { get; set; }

    /// <summary>The file the flute material came from, relative to the project, or null.</summary>
    public string? FluteMaterialFile { get; set; }

    /// <summary>The shank material, or null.</summary>
    public IStructureMaterial? ShankMaterial { get; set; }

    /// <summary>The file the shank material came from, relative to the project, or null.</summary>
    public string? ShankMaterialFile { get; set; }

    /// <summary>The coating layers, outermost first.</summary>
    public List<ThermalLayer1D>? CoatingLayerList { get; set; } = [];

    /// <summary>The inner beam (the core the flutes leave), or null for none; a flute-dependent one reads this cutter's flute count.</summary>
    public IInnerBeamProfile? InnerBeamProfile { get => _innerBeamProfile; set => _innerBeamProfile = WireFluteNum(value); }

    /// <summary>The area-equivalent core, or null where it follows the inner beam.</summary>
    public IInnerBeamProfile? InnerBeamAreaProfile { get => _innerBeamAreaProfile; set => _innerBeamAreaProfile = WireFluteNum(value); }

    private IInnerBeamProfile? WireFluteNum(IInnerBeamProfile? profile)
    {
        if (profile is FluteDependentRatioProfile { FluteNumSource: null } fd) fd.FluteNumSource = () => Fluting?.GetFluteNum() ?? 0;
        if (profile is FluteDependentAreaEquivalentRatioProfile { FluteNumSource: null } ad) ad.FluteNumSource = () => Fluting?.GetFluteNum() ?? 0;
        return profile;
    }

    /// <summary>The body above the flutes (the upper beam), or null; the cutter, as its host, starts an extended cylinder at its flute top.</summary>
    public IGetStl? UpperBeamGeom { get => _upperBeamGeom; set => _upperBeamGeom = WireFluteTop(value); }

    private IGetStl? WireFluteTop(IGetStl? geom)
    {
        if (geom is ExtendedCylinder cylinder)
            cylinder.BeginPairZrSource = () => GetZrList() is { Count: > 0 } zrs ? new PairZr(FluteHeight_mm, zrs[^1].R) : null;
        return geom;
    }

    /// <summary>Reports what is wrong with the upper-beam body: a body with no mesh, or an extended cylinder that ends below the flutes.</summary>
    public void ReportUpperBeamGeometryIssues(IProgress<object> progress)
    {
        if (UpperBeamGeom == null)
            return;
        if (UpperBeamGeom is ExtendedCylinder ec && ec.FullLength <= FluteHeight_mm)
            progress.Report(new Common.Messages.Message(Common.Messages.Severity.WARNING, Common.Messages.Category.Configuration, "UpperBeam--BelowFlutes",
                "The upper beam's full length {0} mm does not reach above the flute height {1} mm.", ec.FullLength, FluteHeight_mm));
        else if (UpperBeamGeom.GetStl().Tris.Count == 0)
            progress.Report(new Common.Messages.Message(Common.Messages.Severity.WARNING, Common.Messages.Category.Configuration, "UpperBeam--Empty",
                "The upper beam ({0}) has no mesh.", KindNameUtil.KindName(UpperBeamGeom)));
    }

    /// <inheritdoc/>
    public void ClearCache() => _zrCache = null;

    /// <inheritdoc/>
    public object Duplicate() => new MillingCutter(MakeXmlSource("", "", false), "", null);

    /// <summary>Reads a cutter from its element.</summary>
    public MillingCutter(XElement x, string baseDirectory, IProgress<object>? progress) : this()
    {
        double D(string name, double fallback) => double.TryParse((string?)x.Element(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
        ShaperProfile = x.Element(nameof(AptProfile)) is { } apt ? AptProfile.FromXml(apt) : null;
        Fluting = FlutingXml.FromXml(x.Element(nameof(Fluting))?.Elements().FirstOrDefault(), this);
        ExposedHeight_mm = D(nameof(ExposedHeight_mm), ExposedHeight_mm);
        HoneRadius_um = D(nameof(HoneRadius_um), HoneRadius_um);
        ReliefAngle_rad = D(nameof(ReliefAngle_rad), ReliefAngle_rad);
        ShankMassAssignmentMode = Enum.TryParse<MassAssignmentMode>((string?)x.Element(nameof(ShankMassAssignmentMode)), out var mode) ? mode : ShankMassAssignmentMode;
        _shankMass_g = D(nameof(ShankMass_g), double.NaN);
        IntegralMode = Enum.TryParse<IntegralModeEnum>((string?)x.Element(nameof(IntegralMode)), out var integral) ? integral : IntegralMode;
        InsertNum = (int)D(nameof(InsertNum), InsertNum);
        SingleInsertMass_g = D(nameof(SingleInsertMass_g), SingleInsertMass_g);
        InsertThickness_mm = D(nameof(InsertThickness_mm), InsertThickness_mm);
        if (x.Element(nameof(MillingCutterOptLimit)) is { } opt)
            MillingCutterOptLimit = new MillingCutterOptOption
            {
                EnableOpt = (bool?)opt.Attribute("EnableOpt") ?? false,
                YieldingSafetyFactor = (double?)opt.Attribute("YieldingSafetyFactor") ?? 3,
                EnableLimitByMinimumUncutChipThickness = (bool?)opt.Attribute("EnableLimitByMinimumUncutChipThickness") ?? true,
                EnableLimitByReliefAngle = (bool?)opt.Attribute("EnableLimitByReliefAngle") ?? true,
                MinFeedPerTooth_mm = (double?)opt.Attribute("MinFeedPerTooth_mm") ?? 0,
                MaxFeedPerTooth_mm = (double?)opt.Attribute("MaxFeedPerTooth_mm") ?? 999,
            };
        InnerBeamProfile = InnerBeamXml.FromXml(x.Element(nameof(InnerBeamProfile)), baseDirectory, progress);
        InnerBeamAreaProfile = InnerBeamXml.FromXml(x.Element(nameof(InnerBeamAreaProfile)), baseDirectory, progress);
        FluteMaterial = Material<CutterMaterial>(x.Element(nameof(FluteMaterial)), baseDirectory, progress);
        FluteMaterialFile = (string?)x.Element(nameof(FluteMaterial))?.Attribute("File");
        ShankMaterial = Material<IStructureMaterial>(x.Element(nameof(ShankMaterial)), baseDirectory, progress);
        ShankMaterialFile = (string?)x.Element(nameof(ShankMaterial))?.Attribute("File");
        CoatingLayerList = x.Element(nameof(CoatingLayerList))?.Elements("Layer").Select(l => new ThermalLayer1D
        {
            Length_um = (double?)l.Attribute("Length_um") ?? 0,
            Material = Material<CoatingMaterial>(l, baseDirectory, progress),
        }).ToList() ?? [];
        UpperBeamGeom = XFactory.Gen<IGetStl>(x.Element(nameof(UpperBeamGeom))?.Elements().FirstOrDefault(), baseDirectory, progress, false);
    }

    private static T? Material<T>(XElement? holder, string baseDirectory, IProgress<object>? progress) where T : class
    {
        StructureMaterial.Reg();
        return XFactory.Gen<T>(holder?.Elements().FirstOrDefault(), baseDirectory, progress, false);
    }

    private static XElement MaterialXml(string name, IStructureMaterial? material, string? file, string baseDirectory, string relFile, bool exhibitionOnly)
        => new(name, file == null ? null : new XAttribute("File", file), material?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly));

    /// <inheritdoc/>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        static string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        var opt = MillingCutterOptLimit;
        return new XElement(nameof(MillingCutter),
            (ShaperProfile as AptProfile)?.MakeXmlSource(),
            new XElement(nameof(Fluting), FlutingXml.ToXml(Fluting)),
            new XElement(nameof(ExposedHeight_mm), N(ExposedHeight_mm)),
            new XElement(nameof(HoneRadius_um), N(HoneRadius_um)),
            new XElement(nameof(ReliefAngle_rad), N(ReliefAngle_rad)),
            new XElement(nameof(ShankMassAssignmentMode), ShankMassAssignmentMode),
            new XElement(nameof(ShankMass_g), N(_shankMass_g)),
            new XElement(nameof(IntegralMode), IntegralMode),
            new XElement(nameof(InsertNum), InsertNum),
            new XElement(nameof(SingleInsertMass_g), N(SingleInsertMass_g)),
            new XElement(nameof(InsertThickness_mm), N(InsertThickness_mm)),
            opt == null ? null : new XElement(nameof(MillingCutterOptLimit),
                new XAttribute("EnableOpt", opt.EnableOpt), new XAttribute("YieldingSafetyFactor", opt.YieldingSafetyFactor),
                new XAttribute("EnableLimitByMinimumUncutChipThickness", opt.EnableLimitByMinimumUncutChipThickness),
                new XAttribute("EnableLimitByReliefAngle", opt.EnableLimitByReliefAngle),
                new XAttribute("MinFeedPerTooth_mm", opt.MinFeedPerTooth_mm), new XAttribute("MaxFeedPerTooth_mm", opt.MaxFeedPerTooth_mm)),
            InnerBeamXml.ToXml(nameof(InnerBeamProfile), InnerBeamProfile, baseDirectory, relFile, exhibitionOnly),
            InnerBeamXml.ToXml(nameof(InnerBeamAreaProfile), InnerBeamAreaProfile, baseDirectory, relFile, exhibitionOnly),
            MaterialXml(nameof(FluteMaterial), FluteMaterial, FluteMaterialFile, baseDirectory, relFile, exhibitionOnly),
            MaterialXml(nameof(ShankMaterial), ShankMaterial, ShankMaterialFile, baseDirectory, relFile, exhibitionOnly),
            new XElement(nameof(CoatingLayerList), CoatingLayerList?.Select(l =>
                new XElement("Layer", new XAttribute("Length_um", l.Length_um), l.Material?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)))),
            new XElement(nameof(UpperBeamGeom), (UpperBeamGeom as IMakeXmlSource)?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)));
    }
}

/// <summary>The families of flute sections, which set the core ratio a flute count leaves.</summary>
public enum FluteSectionFamily
{
    /// <summary>Usual end-mill flutes.</summary>
    Standard,
    /// <summary>Shallow flutes that leave a thicker core, for heavy cuts.</summary>
    Heavy,
}

/// <summary>The profile of a cutter's inner beam or area-equivalent core.</summary>
public interface IInnerBeamProfile
{
}

/// <summary>A core radius ratio read from the family's table by the cutter's flute count.</summary>
public class FluteDependentRatioProfile : IInnerBeamProfile
{
    /// <summary>The flute family.</summary>
    public FluteSectionFamily Family { get; set; }

    /// <summary>Where the flute count comes from (the cutter wires it).</summary>
    public Func<int>? FluteNumSource { get; set; }

    /// <summary>The core radius over the cutting radius: the family's table at the flute count.</summary>
    public double RadiusRatio => InnerBeamTable.CoreRatio(Family, FluteNumSource?.Invoke() ?? 0);
}

/// <summary>The radius ratio of a round core with the area of the fluted section, read from the family's table.</summary>
public class FluteDependentAreaEquivalentRatioProfile : IInnerBeamProfile
{
    /// <summary>The flute family.</summary>
    public FluteSectionFamily Family { get; set; }

    /// <summary>Where the flute count comes from.</summary>
    public Func<int>? FluteNumSource { get; set; }

    /// <summary>The area-equivalent radius over the cutting radius at the flute count.</summary>
    public double RadiusRatio => InnerBeamTable.AreaEquivalentRatio(Family, FluteNumSource?.Invoke() ?? 0);
}

/// <summary>A constant core radius ratio.</summary>
public class ConstRatioProfile : IInnerBeamProfile
{
    /// <summary>A profile of the given ratio.</summary>
    public ConstRatioProfile(double radiusRatio) => RadiusRatio = radiusRatio;

    /// <summary>The core radius over the cutting radius.</summary>
    public double RadiusRatio { get; set; }
}

/// <summary>An inner beam given by its own geometry, spun about the cutter's axis.</summary>
public class CustomSpinningProfile : IInnerBeamProfile
{
    /// <summary>A profile of the given geometry.</summary>
    public CustomSpinningProfile(IGetStl? geom) => Geom = geom;

    /// <summary>The geometry, or null.</summary>
    public IGetStl? Geom { get; set; }
}

/// <summary>The flute families' core tables: the core ratio grows with the flute count.</summary>
internal static class InnerBeamTable
{
    public static double CoreRatio(FluteSectionFamily family, int fluteNum)
        => Math.Min(0.85, (family == FluteSectionFamily.Heavy ? 0.55 : 0.45) + 0.05 * Math.Max(0, fluteNum - 1));

    // A section of n flutes keeps the core plus the lands between the flutes: about n/(n+4) of the ring outside the core.
    public static double AreaEquivalentRatio(FluteSectionFamily family, int fluteNum)
    {
        double core = CoreRatio(family, fluteNum);
        double landShare = fluteNum <= 0 ? 0 : (double)fluteNum / (fluteNum + 4);
        return Math.Sqrt(core * core + (1 - core * core) * landShare);
    }
}

/// <summary>The XML form of the inner-beam profiles.</summary>
internal static class InnerBeamXml
{
    public static XElement ToXml(string name, IInnerBeamProfile? p, string baseDirectory, string relFile, bool exhibitionOnly) => new(name, p switch
    {
        FluteDependentRatioProfile fd => new XElement(nameof(FluteDependentRatioProfile), new XAttribute("Family", fd.Family)),
        FluteDependentAreaEquivalentRatioProfile ad => new XElement(nameof(FluteDependentAreaEquivalentRatioProfile), new XAttribute("Family", ad.Family)),
        ConstRatioProfile c => new XElement(nameof(ConstRatioProfile), new XAttribute("RadiusRatio", c.RadiusRatio)),
        CustomSpinningProfile s => new XElement(nameof(CustomSpinningProfile), (s.Geom as IMakeXmlSource)?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)),
        _ => null,
    });

    public static IInnerBeamProfile? FromXml(XElement? holder, string baseDirectory, IProgress<object>? progress)
    {
        var x = holder?.Elements().FirstOrDefault();
        FluteSectionFamily Family() => Enum.TryParse<FluteSectionFamily>((string?)x!.Attribute("Family"), out var f) ? f : default;
        return x?.Name.LocalName switch
        {
            nameof(FluteDependentRatioProfile) => new FluteDependentRatioProfile { Family = Family() },
            nameof(FluteDependentAreaEquivalentRatioProfile) => new FluteDependentAreaEquivalentRatioProfile { Family = Family() },
            nameof(ConstRatioProfile) => new ConstRatioProfile((double?)x.Attribute("RadiusRatio") ?? 0.5),
            nameof(CustomSpinningProfile) => new CustomSpinningProfile(XFactory.Gen<IGetStl>(x.Elements().FirstOrDefault(), baseDirectory, progress, false)),
            _ => null,
        };
    }
}

/// <summary>Draws a milling cutter for its editor (the stand-in renderer draws nothing).</summary>
public class MillingCutterEditorDisplayee : IDisplayee, IDisposable
{
    /// <summary>How the cutter is shaped on screen.</summary>
    public enum ShapeModeEnum
    {
        /// <summary>As its tools (flutes) cut.</summary>
        FromTools,
        /// <summary>A rough body of revolution.</summary>
        Rough,
        /// <summary>Plain cylinders.</summary>
        CYLINDERS,
    }

    /// <summary>How the cutter is shaped.</summary>
    public ShapeModeEnum ShapeMode { get; set; } = ShapeModeEnum.FromTools;

    /// <summary>Whether the portion clamped in the holder is drawn.</summary>
    public bool ShowClampedPortion { get; set; }

    /// <summary>Where the cutter to draw comes from.</summary>
    public Func<MillingCutter?>? MillingCutterSourceFunc { get; set; }

    /// <summary>Draws the cutter (the stand-in renderer draws nothing).</summary>
    public void Display(Bind bind) => ArgumentNullException.ThrowIfNull(bind);

    /// <summary>Grows the box to the cutter's body of revolution.</summary>
    public void ExpandToBox3d(ref box3d_t dst)
    {
        foreach (var p in MillingCutterSourceFunc?.Invoke()?.GetZrList() ?? [])
        {
            dst.Expand(new vec3d_t(-p.R, -p.R, p.Z));
            dst.Expand(new vec3d_t(p.R, p.R, p.Z));
        }
    }

    /// <summary>Releases nothing: the stand-in holds no GPU resource.</summary>
    public void Dispose() { }
}
