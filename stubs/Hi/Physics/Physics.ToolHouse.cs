// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Globalization;
using System.Xml.Linq;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;

namespace Hi.Physics;

/// <summary>A material a structure (a cutter's flute or shank, a coating) is made of.</summary>
public interface IStructureMaterial : IMakeXmlSource
{
    /// <summary>The material's name.</summary>
    string? Name { get; }

    /// <summary>The density in kg/m³.</summary>
    double Density_kg_m3 { get; }

    /// <summary>The thermal conductivity in W/(m·K).</summary>
    double ThermalConductivity_W_mK { get; }

    /// <summary>The specific heat capacity in J/(kg·K).</summary>
    double SpecificHeat_J_kgK { get; }
}

/// <summary>A structure material given by its constants; its XML element is its type's name.</summary>
public class StructureMaterial : IStructureMaterial
{
    /// <summary>The alloy steel 42CrMo (AISI 4140), the usual shank steel.</summary>
    public static StructureMaterial AlloySteel42CrMo => new()
    {
        Name = "42CrMo", Density_kg_m3 = 7850, ThermalConductivity_W_mK = 42.6, SpecificHeat_J_kgK = 473,
    };

    /// <inheritdoc/>
    public string? Name { get; set; }

    /// <summary>A note on the material.</summary>
    public string? Note { get; set; }

    /// <inheritdoc/>
    public double Density_kg_m3 { get; set; } = double.NaN;

    /// <inheritdoc/>
    public double ThermalConductivity_W_mK { get; set; } = double.NaN;

    /// <inheritdoc/>
    public double SpecificHeat_J_kgK { get; set; } = double.NaN;

    /// <summary>Registers the XML generators of the structure materials.</summary>
    public static void Reg()
    {
        XFactory.Default.Generators.TryAdd(nameof(StructureMaterial), (x, b, r, p, res) => Read(new StructureMaterial(), x));
        XFactory.Default.Generators.TryAdd(nameof(CutterMaterial), (x, b, r, p, res) => Read(new CutterMaterial(), x));
        XFactory.Default.Generators.TryAdd(nameof(CoatingMaterial), (x, b, r, p, res) => Read(new CoatingMaterial(), x));
    }

    /// <summary>Fills <paramref name="m"/> from its element.</summary>
    protected static StructureMaterial Read(StructureMaterial m, XElement x)
    {
        double D(string name) => double.TryParse((string?)x.Element(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;
        m.Name = (string?)x.Element(nameof(Name));
        m.Note = (string?)x.Element(nameof(Note));
        m.Density_kg_m3 = D(nameof(Density_kg_m3));
        m.ThermalConductivity_W_mK = D(nameof(ThermalConductivity_W_mK));
        m.SpecificHeat_J_kgK = D(nameof(SpecificHeat_J_kgK));
        m.ReadMore(x);
        return m;
    }

    /// <summary>Reads what a derived material adds.</summary>
    protected virtual void ReadMore(XElement x) { }

    /// <summary>Writes what a derived material adds.</summary>
    protected virtual void WriteMore(XElement x) { }

    /// <inheritdoc/>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        static string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        var x = new XElement(GetType().Name,
            new XElement(nameof(Name), Name ?? ""), new XElement(nameof(Note), Note ?? ""),
            new XElement(nameof(Density_kg_m3), N(Density_kg_m3)),
            new XElement(nameof(ThermalConductivity_W_mK), N(ThermalConductivity_W_mK)),
            new XElement(nameof(SpecificHeat_J_kgK), N(SpecificHeat_J_kgK)));
        WriteMore(x);
        return x;
    }
}

/// <summary>A cutter (flute) material: a structure material with its tool-wear curves.</summary>
public class CutterMaterial : StructureMaterial
{
    /// <summary>The wear curves, each as its CSV text.</summary>
    public List<string> WearCurveCsvList { get; } = [];

    /// <inheritdoc/>
    protected override void ReadMore(XElement x) => WearCurveCsvList.AddRange(x.Elements("WearCurve").Select(e => e.Value));

    /// <inheritdoc/>
    protected override void WriteMore(XElement x) => x.Add(WearCurveCsvList.Select(c => new XElement("WearCurve", c)));
}

/// <summary>A coating material, with the thickness it is usually laid at.</summary>
public class CoatingMaterial : StructureMaterial
{
    /// <summary>The usual coating thickness in micrometres.</summary>
    public double PreferedThickness_um { get; set; }

    /// <inheritdoc/>
    protected override void ReadMore(XElement x) => PreferedThickness_um = (double?)x.Element(nameof(PreferedThickness_um)) ?? 0;

    /// <inheritdoc/>
    protected override void WriteMore(XElement x) => x.Add(new XElement(nameof(PreferedThickness_um), PreferedThickness_um.ToString("R", CultureInfo.InvariantCulture)));
}

/// <summary>One layer of a one-dimensional thermal stack (a coating layer).</summary>
public class ThermalLayer1D
{
    /// <summary>The layer's material, or null.</summary>
    public CoatingMaterial? Material { get; set; }

    /// <summary>The layer's thickness in micrometres.</summary>
    public double Length_um { get; set; }
}

/// <summary>Checks that a material carries the constants the thermal model reads.</summary>
public static class MaterialThermalConstantCheck
{
    /// <summary>The context a check names: the owner and the file the material came from.</summary>
    public static string DescribeContext(string? owner, string? file)
        => string.Join(", ", new[] { owner, string.IsNullOrEmpty(file) ? null : "file " + file }.Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>Reports a warning for each thermal constant of <paramref name="material"/> that is not a positive finite number.</summary>
    public static void ReportThermalConstantIssues(IStructureMaterial? material, string? roles, IProgress<object> progress, string? detail)
    {
        if (material == null)
            return;
        foreach (var (name, value) in new[]
                 {
                     (nameof(IStructureMaterial.Density_kg_m3), material.Density_kg_m3),
                     (nameof(IStructureMaterial.ThermalConductivity_W_mK), material.ThermalConductivity_W_mK),
                     (nameof(IStructureMaterial.SpecificHeat_J_kgK), material.SpecificHeat_J_kgK),
                 })
            if (!double.IsFinite(value) || value <= 0)
                progress.Report(new Message(Severity.WARNING, Category.Configuration, "MaterialThermalConstant--NotGiven",
                    "{0} of material {1} ({2}) is not given; the thermal model cannot use it. {3}", name, material.Name ?? "", roles ?? "", detail ?? "")
                { Detail = detail });
    }

    /// <summary>Reports a warning when <paramref name="material"/> carries no wear curve.</summary>
    public static void ReportWearCurvesNotGiven(CutterMaterial? material, string? roles, IProgress<object> progress, string? detail)
    {
        if (material != null && material.WearCurveCsvList.Count == 0)
            progress.Report(new Message(Severity.WARNING, Category.Configuration, "MaterialWearCurve--NotGiven",
                "Cutter material {0} ({1}) gives no wear curve; tool wear cannot be estimated. {2}", material.Name ?? "", roles ?? "", detail ?? "")
            { Detail = detail });
    }
}
