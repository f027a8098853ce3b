// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.MillingForces.Training;

/// <summary>The milling training: fitting cutting coefficients to measured runs.</summary>
public static class MillingTraining
{
    /// <summary>The keys of the step quantities a training adds to the steps (none without the physics licence).</summary>
    public static string[] StepQuantityNames { get; } = [];
}
