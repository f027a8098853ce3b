// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.MillingForces.Fittings;

/// <summary>The channels a sampled force signal carries.</summary>
[Flags]
public enum SampleFlag
{
    /// <summary>No channel.</summary>
    None = 0,
    /// <summary>The holder's bending moment about X.</summary>
    HolderMx = 1,
    /// <summary>The holder's bending moment about Y.</summary>
    HolderMy = 2,
    /// <summary>The holder's torque about Z.</summary>
    HolderMz = 4,
}
