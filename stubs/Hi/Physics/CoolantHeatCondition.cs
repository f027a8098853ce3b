// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Globalization;
using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.Physics;

/// <summary>
/// The heat condition of the coolant: its temperature and the convection it gives, flooded, misted or off.
/// The thermal model that reads it is behind the licence.
/// </summary>
public class CoolantHeatCondition : IMakeXmlSource
{
    /// <summary>The condition's name.</summary>
    public string? Name { get; set; }

    /// <summary>A note on the condition.</summary>
    public string? Note { get; set; }

    /// <summary>The file name (without extension) the condition prefers to be saved under, or null.</summary>
    public string? PreferredFileName { get; set; }

    /// <summary>The coolant's temperature, in °C.</summary>
    public double CoolantTemperature_C { get; set; } = 20;

    /// <summary>The convection coefficient of flood coolant, in W/(dm²·K).</summary>
    public double CoolantConvectionCoefficient_Wdm2K { get; set; } = 50;

    /// <summary>The multiplier of the convection coefficient when the coolant is misted.</summary>
    public double MistFloodConvectionRatio { get; set; } = 0.3;

    /// <summary>The convection coefficient with the coolant off (still air), in W/(dm²·K).</summary>
    public double OffConvectionCoefficient_Wdm2K { get; set; } = 0.1;

    /// <summary>Registers the XML generator of the condition.</summary>
    public static void Reg() => XFactory.Default.Generators.TryAdd(nameof(CoolantHeatCondition), (x, b, r, p, res) =>
    {
        var c = new CoolantHeatCondition
        {
            Name = (string?)x.Element(nameof(Name)),
            Note = (string?)x.Element(nameof(Note)),
            PreferredFileName = (string?)x.Element(nameof(PreferredFileName)),
        };
        c.CoolantTemperature_C = Num(x, nameof(CoolantTemperature_C)) ?? c.CoolantTemperature_C;
        c.CoolantConvectionCoefficient_Wdm2K = Num(x, nameof(CoolantConvectionCoefficient_Wdm2K)) ?? c.CoolantConvectionCoefficient_Wdm2K;
        c.MistFloodConvectionRatio = Num(x, nameof(MistFloodConvectionRatio)) ?? c.MistFloodConvectionRatio;
        c.OffConvectionCoefficient_Wdm2K = Num(x, nameof(OffConvectionCoefficient_Wdm2K)) ?? c.OffConvectionCoefficient_Wdm2K;
        return c;
    });

    /// <inheritdoc/>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(nameof(CoolantHeatCondition),
            new XElement(nameof(Name), Name ?? ""),
            new XElement(nameof(Note), Note ?? ""),
            PreferredFileName == null ? null : new XElement(nameof(PreferredFileName), PreferredFileName),
            new XElement(nameof(CoolantTemperature_C), Text(CoolantTemperature_C)),
            new XElement(nameof(CoolantConvectionCoefficient_Wdm2K), Text(CoolantConvectionCoefficient_Wdm2K)),
            new XElement(nameof(MistFloodConvectionRatio), Text(MistFloodConvectionRatio)),
            new XElement(nameof(OffConvectionCoefficient_Wdm2K), Text(OffConvectionCoefficient_Wdm2K)));

    private static string Text(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    private static double? Num(XElement x, string name)
        => x.Element(name) is { } e ? double.Parse(e.Value, NumberStyles.Float, CultureInfo.InvariantCulture) : null;
}
