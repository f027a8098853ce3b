// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Geom;
using Hi.Machining;
using Hi.MachiningSteps;

namespace Hi.MillingForces;

/// <summary>The cycle-line force charts a step can show.</summary>
public enum ForceCycleFlag
{
    /// <summary>The cutting forces on the workpiece, on the program coordinate.</summary>
    FateForceOnWorkpieceProgramCoordinate_N,
    /// <summary>The cutting forces on the tool, on the tool running coordinate.</summary>
    CuttingForcesToToolOnToolRunningCoordinate_N,
}

/// <summary>The milling force results of one step over a spindle turn (cutting physics: behind the physics licence).</summary>
public class MillingForceLuggage
{
    /// <summary>The cutting forces on the tool over the turn, on the tool running coordinate.</summary>
    public List<vec3d_t> CuttingForcesToToolOnToolRunningCoordinate_N { get; } = [];

    /// <summary>The cutting forces on the workpiece over the turn, on the program coordinate of <paramref name="step"/>.</summary>
    public List<vec3d_t> GetCuttingForcesToWorkpieceOnProgramCoordinate_N(MachineMotionStep? step)
        => CuttingForcesToToolOnToolRunningCoordinate_N.Select(f => -f).ToList();

    /// <summary>The moments on the tool about its observation point over the turn, on the spindle rotation coordinate.</summary>
    public List<vec3d_t> GetMomentsToToolAboutObservationPointOnSpindleRotationCoordinate_Nm(IMachiningTool? tool) => [];
}
