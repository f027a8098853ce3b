// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Milling;
using Hi.Physics;

namespace Hi.Machining.MachiningEquipmentUtils;

public partial class SetupEquipment
{
    /// <summary>The background (ambient) temperature, in °C.</summary>
    public double AmbientTemperature_C { get; set; } = 20;

    /// <summary>The coolant's heat condition, or null when none is attached.</summary>
    public CoolantHeatCondition? CoolantHeatCondition { get; set; }

    /// <summary>The file the coolant condition is tracked by (project-relative), or null.</summary>
    public string? CoolantHeatConditionFile { get; set; }


    /// <summary>The file the spindle capability is tracked by (project-relative), or null.</summary>
    public string? SpindleCapabilityFile { get; set; }
}
