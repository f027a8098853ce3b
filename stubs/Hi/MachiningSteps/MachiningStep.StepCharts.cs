// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Machining;
using Hi.MillingForces;

namespace Hi.MachiningSteps;

/// <summary>The machine motion of a step: when it runs and with which tool (a view of its <see cref="MachiningStep"/>).</summary>
public class MachineMotionStep
{
    private readonly MachiningStep _step;

    internal MachineMotionStep(MachiningStep step) => _step = step;

    /// <summary>When the motion begins, from the start of the play.</summary>
    public TimeSpan BeginTimecode => _step.BeginTimecode;

    /// <summary>How long the motion takes.</summary>
    public TimeSpan StepDuration => _step.StepDuration;

    /// <summary>The tool's id.</summary>
    public int ToolId => _step.ToolId;
}

public partial class MachiningStep
{
    private sealed record InspectingSlot(int Generation, double Value);

    private volatile InspectingSlot? _inspectingSlot;
    private MachineMotionStep? _machineMotionStep;

    /// <summary>The step's machine motion.</summary>
    public MachineMotionStep MachineMotionStep => _machineMotionStep ??= new MachineMotionStep(this);

    /// <summary>The tool the step runs with, or null when not known.</summary>
    public IMachiningTool? MachiningTool { get; set; }

    /// <summary>The step's value of the inspecting key, when its slot was filled in <paramref name="generation"/>.</summary>
    public bool TryGetInspectingValue(int generation, out double value)
    {
        var slot = _inspectingSlot;
        value = slot != null && slot.Generation == generation ? slot.Value : double.NaN;
        return slot != null && slot.Generation == generation;
    }

    /// <summary>Fills the inspecting slot under <paramref name="generation"/>.</summary>
    internal void SetInspectingValue(int generation, double value) => _inspectingSlot = new InspectingSlot(generation, value);

    /// <summary>The step's milling force results; false when the step has none (cutting physics is behind the physics licence).</summary>
    public bool TryGetMillingForceLuggage(out MillingForceLuggage? luggage)
    {
        luggage = null;
        return false;
    }
}

public sealed partial class PresentAttribute
{
    /// <summary>The text put before a categorical value's id in labels (for example "T" for tools).</summary>
    public string? CategoryLabelPrefix { get; set; }
}
