// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Physics;

/// <summary>
/// The sequential physics state of a step (spindle and tool temperatures and the like). Physics are behind
/// the licence: without it every quantity is NaN.
/// </summary>
public class SeqPhysicsState
{
    /// <summary>The spindle's working temperature at the step's end.</summary>
    public double SpindleTemperature_C { get; set; } = double.NaN;

    /// <summary>The tool's temperature at the step's end.</summary>
    public double ToolTemperature_C { get; set; } = double.NaN;
}
