// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Globalization;

namespace Hi.Geom.UnitUtils;

/// <summary>The physical unit a value is presented in.</summary>
public enum PhysicsUnit
{
    /// <summary>No unit.</summary>
    None,
    /// <summary>A count.</summary>
    Quantity,
    /// <summary>A ratio (1 is 100 %).</summary>
    Ratio,
    /// <summary>A chance (1 is 100 %).</summary>
    ChanceRaitio,
    /// <summary>Millimetres.</summary>
    Length_mm,
    /// <summary>Seconds.</summary>
    Time_s,
    /// <summary>Degrees.</summary>
    Angle_deg,
    /// <summary>Millimetres per minute.</summary>
    Feedrate_mmdmin,
    /// <summary>Revolutions per minute.</summary>
    SpindleSpeed_rpm,
    /// <summary>Newtons.</summary>
    Force_N,
    /// <summary>Newton metres.</summary>
    Torque_Nm,
    /// <summary>Watts.</summary>
    Power_W,
    /// <summary>Cubic millimetres per second.</summary>
    VolumeRate_mm3ds,
    /// <summary>Degrees Celsius.</summary>
    Temperature_C,
    /// <summary>Micrometres.</summary>
    Length_um,
    /// <summary>Millimetres per second.</summary>
    Speed_mmds,
}

/// <summary>Unit conversions for presenting values.</summary>
public static class UnitConvertUtil
{
    /// <summary>Whether values of <paramref name="unit"/> are presented as percentages.</summary>
    public static bool IsPercent(PhysicsUnit unit) => unit is PhysicsUnit.Ratio or PhysicsUnit.ChanceRaitio;

    /// <summary>The unit's text, e.g. "mm/min"; "%" for percentages; "" for none.</summary>
    public static string ToUnitString(PhysicsUnit unit) => unit switch
    {
        PhysicsUnit.None => "",
        PhysicsUnit.Quantity => "",
        PhysicsUnit.Ratio or PhysicsUnit.ChanceRaitio => "%",
        PhysicsUnit.Length_mm => "mm",
        PhysicsUnit.Length_um => "µm",
        PhysicsUnit.Time_s => "s",
        PhysicsUnit.Angle_deg => "deg",
        PhysicsUnit.Feedrate_mmdmin => "mm/min",
        PhysicsUnit.Speed_mmds => "mm/s",
        PhysicsUnit.SpindleSpeed_rpm => "rpm",
        PhysicsUnit.Force_N => "N",
        PhysicsUnit.Torque_Nm => "N·m",
        PhysicsUnit.Power_W => "W",
        PhysicsUnit.VolumeRate_mm3ds => "mm³/s",
        PhysicsUnit.Temperature_C => "°C",
        _ => unit.ToString(),
    };

    /// <summary>The factor from a stored value to its presented value: 100 for percentages, else 1.</summary>
    public static double DisplayScale(PhysicsUnit unit) => IsPercent(unit) ? 100 : 1;
}

/// <summary>Percent texts.</summary>
public static class PercentText
{
    /// <summary>A ratio (1 is 100 %) as a percent text, e.g. "12.5%"; "-" when not finite.</summary>
    public static string Of(double ratio)
        => double.IsFinite(ratio)
            ? (ratio * 100).ToString("0.##", CultureInfo.InvariantCulture) + "%"
            : "-";

    /// <summary>A value of <paramref name="unit"/> as a percent text when the unit is a percentage, else as a plain number.</summary>
    public static string Of(double value, PhysicsUnit unit)
        => UnitConvertUtil.IsPercent(unit)
            ? Of(value)
            : double.IsFinite(value) ? value.ToString("0.###", CultureInfo.InvariantCulture) : "-";
}
