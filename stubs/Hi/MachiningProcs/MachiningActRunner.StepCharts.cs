// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.MachiningSteps;

namespace Hi.MachiningProcs;

/// <summary>
/// Reads the physics channels of a step (ratios, deflections, forces). The cutting physics is behind the physics
/// licence, which this engine never holds: every channel reads no value (NaN).
/// </summary>
public class StepPhysicsChannelReader
{
    /// <summary>The stress ratio.</summary>
    public double StressRatio(MachiningStep step) => double.NaN;

    /// <summary>The largest spindle torque ratio.</summary>
    public double MaxSpindleTorqueRatio(MachiningStep step) => double.NaN;

    /// <summary>The largest spindle power ratio.</summary>
    public double MaxSpindlePowerRatio(MachiningStep step) => double.NaN;

    /// <summary>The spindle working temperature ratio.</summary>
    public double SpindleWorkingTemperatureRatio(MachiningStep step) => double.NaN;

    /// <summary>The thermal stress ratio.</summary>
    public double ThermalStressRatio(MachiningStep step) => double.NaN;

    /// <summary>The re-cut depth.</summary>
    public double ReCutDepth_um(MachiningStep step) => double.NaN;

    /// <summary>The change of the tip deflection along <paramref name="axis"/> (0 X, 1 Y, 2 Z) of the tool running coordinate.</summary>
    public double DeltaTipDeflection_um(MachiningStep step, int axis) => double.NaN;

    /// <summary>The largest force along <paramref name="axis"/> (0 X, 1 Y, 2 Z) of the tool running coordinate.</summary>
    public double MaxForce_N(MachiningStep step, int axis) => double.NaN;
}

public partial class MachiningActRunner
{
    /// <summary>The reader of the steps' physics channels; exists from construction.</summary>
    public StepPhysicsChannelReader StepPhysicsChannelReader { get; } = new();
}
