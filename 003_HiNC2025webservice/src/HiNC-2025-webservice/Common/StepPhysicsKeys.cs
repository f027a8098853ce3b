namespace SyleMex_webservice.Common;

/// <summary>
/// The step present keys whose values come from the cutting physics, by category. Physics keys are shown only
/// while physics are enabled (<c>UserService.EnablePhysics</c>: the physics options are shown and the physics
/// licence is logged in); while they are not, the pages neither offer nor answer them, but the saved choices
/// keep them.
/// </summary>
public static class StepPhysicsKeys
{
    /// <summary>The geometry of the cut: the cutting state, the removal rate, cusps and re-cut depth.</summary>
    public static readonly IReadOnlySet<string> CuttingGeometry = new HashSet<string>(StringComparer.Ordinal)
    {
        "MachiningState",
        "Mrr_mm3ds",
        "ProgramSideCusp_um",
        "ReCutDepth_um",
    };

    /// <summary>The forces of the cut and what they cause: forces, torque, tool deflection, stress.</summary>
    public static readonly IReadOnlySet<string> CuttingPhysics = new HashSet<string>(StringComparer.Ordinal)
    {
        "AvgAbsTorque_Nm",
        "MaxForceX_N",
        "MaxForceY_N",
        "MaxForceZ_N",
        "MaxForceOnToolRunningCoordinate_N.X",
        "MaxForceOnToolRunningCoordinate_N.Y",
        "MaxForceOnToolRunningCoordinate_N.Z",
        "DeltaTipDeflectionX_um",
        "DeltaTipDeflectionY_um",
        "DeltaTipDeflectionZ_um",
        "DeltaTipDeflectionOnToolRunningCoordinate_um.X",
        "DeltaTipDeflectionOnToolRunningCoordinate_um.Y",
        "DeltaTipDeflectionOnToolRunningCoordinate_um.Z",
        "StressRatio",
        "StressCriticalHeight_mm",
        "StressOnsetHeight_mm",
    };

    /// <summary>The spindle's mechanics and power: its torque and power against their limits.</summary>
    public static readonly IReadOnlySet<string> MechanicsPowerEnergy = new HashSet<string>(StringComparer.Ordinal)
    {
        "MaxSpindleTorqueRatio",
        "MaxSpindlePowerRatio",
    };

    /// <summary>Temperatures and thermal stress.</summary>
    public static readonly IReadOnlySet<string> TemperatureWear = new HashSet<string>(StringComparer.Ordinal)
    {
        "SpindleWorkingTemperatureRatio",
        "ThermalStressRatio",
    };

    /// <summary>True for a key of any physics category; false for null.</summary>
    public static bool IsPhysics(string key)
        => key != null
           && (CuttingGeometry.Contains(key) || CuttingPhysics.Contains(key)
               || MechanicsPowerEnergy.Contains(key) || TemperatureWear.Contains(key));

    /// <summary>
    /// True for a key whose values are mapped from measured time data onto the steps (its name begins with
    /// "Mapped" or "Mapping") rather than computed by the play.
    /// </summary>
    public static bool IsMappingDerived(string key)
        => key != null
           && (key.StartsWith("Mapped", StringComparison.Ordinal) || key.StartsWith("Mapping", StringComparison.Ordinal));
}
