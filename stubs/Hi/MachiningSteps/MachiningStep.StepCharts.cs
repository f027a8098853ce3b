// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Machining;
using Hi.MillingForces;

namespace Hi.MachiningSteps;

public partial class MachiningStep
{
    private sealed record InspectingSlot(int Generation, double Value);

    private volatile InspectingSlot? _inspectingSlot;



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
