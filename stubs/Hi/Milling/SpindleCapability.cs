// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Globalization;
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Geom;

namespace Hi.Milling;

/// <summary>
/// What a spindle can do: its power and torque contours over spindle speed, each under the duration it can be
/// worked at, and the constants of its heat model. The thermal model that reads them is behind the licence.
/// </summary>
public class SpindleCapability : IMakeXmlSource
{
    /// <summary>A blank capability: no contours.</summary>
    public SpindleCapability() { }

    /// <summary>Reads a capability from its element; <paramref name="baseDirectory"/> places side files (none are named).</summary>
    public SpindleCapability(XElement src, string baseDirectory)
    {
        if (src.Name.LocalName != nameof(SpindleCapability))
            throw new InvalidDataException($"<{src.Name.LocalName}> is not a <{nameof(SpindleCapability)}>.");
        Name = (string?)src.Element(nameof(Name));
        Note = (string?)src.Element(nameof(Note));
        EnergyEfficiency = Num(src, nameof(EnergyEfficiency)) ?? EnergyEfficiency;
        HeatModelReadsContoursAsShaftOutput = (bool?)src.Element(nameof(HeatModelReadsContoursAsShaftOutput)) ?? true;
        WorkingTemperatureUpperBoundary_C = Num(src, nameof(WorkingTemperatureUpperBoundary_C)) ?? WorkingTemperatureUpperBoundary_C;
        SpindleRunUpDuration_s = Num(src, nameof(SpindleRunUpDuration_s));
        GearShiftSpindleSpeed_rpm = Num(src, nameof(GearShiftSpindleSpeed_rpm));
        DryRunFrictionPowerCoefficient_mWdrpm = Num(src, nameof(DryRunFrictionPowerCoefficient_mWdrpm)) ?? 0;
        DryRunWindagePowerCoefficient_pWdrpm3 = Num(src, nameof(DryRunWindagePowerCoefficient_pWdrpm3)) ?? 0;
        ReadContours(src.Element(nameof(WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW)), WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW);
        ReadContours(src.Element(nameof(WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm)), WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm);
    }

    /// <summary>Registers the XML generator in <paramref name="factory"/>, or in <see cref="XFactory.Default"/> when null.</summary>
    public static void Reg(XFactory? factory)
        => (factory ?? XFactory.Default).Generators.TryAdd(nameof(SpindleCapability), (x, b, r, p, res) => new SpindleCapability(x, b));

    /// <summary>The capability's name.</summary>
    public string? Name { get; set; }

    /// <summary>A note on the capability.</summary>
    public string? Note { get; set; }

    /// <summary>The share of the electric power that reaches the shaft.</summary>
    public double EnergyEfficiency { get; set; } = 0.85;

    /// <summary>Whether the heat model reads the contours' values as shaft output (else as electric input).</summary>
    public bool HeatModelReadsContoursAsShaftOutput { get; set; } = true;

    /// <summary>The highest working temperature of the spindle, in °C.</summary>
    public double WorkingTemperatureUpperBoundary_C { get; set; } = 70;

    /// <summary>The time the spindle takes to run up to speed, in s, or null when not given.</summary>
    public double? SpindleRunUpDuration_s { get; set; }

    /// <summary>The spindle speed the gear shifts at, in rpm, or null for a spindle without gears.</summary>
    public double? GearShiftSpindleSpeed_rpm { get; set; }

    /// <summary>The friction power coefficient of a dry run, in mW per rpm.</summary>
    public double DryRunFrictionPowerCoefficient_mWdrpm { get; set; }

    /// <summary>The windage power coefficient of a dry run, in pW per rpm³.</summary>
    public double DryRunWindagePowerCoefficient_pWdrpm3 { get; set; }

    /// <summary>
    /// The power contours (kW over spindle speed in rev/s) by the duration (min) they can be worked at
    /// (+∞ for continuous work); the table exists from construction.
    /// </summary>
    public Dictionary<double, List<vec2d_t>> WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW { get; } = [];

    /// <summary>
    /// The torque contours (N·m over spindle speed in rev/s) by the duration (min) they can be worked at
    /// (+∞ for continuous work); the table exists from construction.
    /// </summary>
    public Dictionary<double, List<vec2d_t>> WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm { get; } = [];

    /// <inheritdoc/>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(nameof(SpindleCapability),
            new XElement(nameof(Name), Name ?? ""),
            new XElement(nameof(Note), Note ?? ""),
            new XElement(nameof(EnergyEfficiency), Text(EnergyEfficiency)),
            new XElement(nameof(HeatModelReadsContoursAsShaftOutput), HeatModelReadsContoursAsShaftOutput),
            new XElement(nameof(WorkingTemperatureUpperBoundary_C), Text(WorkingTemperatureUpperBoundary_C)),
            SpindleRunUpDuration_s is { } runUp ? new XElement(nameof(SpindleRunUpDuration_s), Text(runUp)) : null,
            GearShiftSpindleSpeed_rpm is { } gear ? new XElement(nameof(GearShiftSpindleSpeed_rpm), Text(gear)) : null,
            new XElement(nameof(DryRunFrictionPowerCoefficient_mWdrpm), Text(DryRunFrictionPowerCoefficient_mWdrpm)),
            new XElement(nameof(DryRunWindagePowerCoefficient_pWdrpm3), Text(DryRunWindagePowerCoefficient_pWdrpm3)),
            WriteContours(nameof(WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW), WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW),
            WriteContours(nameof(WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm), WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm));

    private static string Text(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    private static double Parse(string? text) => double.Parse(text ?? "", NumberStyles.Float, CultureInfo.InvariantCulture);

    private static double? Num(XElement src, string name) => src.Element(name) is { } e ? Parse(e.Value) : null;

    private static XElement WriteContours(string name, Dictionary<double, List<vec2d_t>> contours)
        => new(name, contours.OrderBy(c => c.Key).Select(c => new XElement("Contour", new XAttribute("Key", Text(c.Key)),
            c.Value.Select(v => new XElement("Point", new XAttribute("X", Text(v.x)), new XAttribute("Y", Text(v.y)))))));

    private static void ReadContours(XElement? src, Dictionary<double, List<vec2d_t>> contours)
    {
        foreach (var contour in src?.Elements("Contour") ?? [])
            contours[Parse((string?)contour.Attribute("Key"))] = contour.Elements("Point")
                .Select(p => new vec2d_t(Parse((string?)p.Attribute("X")), Parse((string?)p.Attribute("Y")))).ToList();
    }
}
