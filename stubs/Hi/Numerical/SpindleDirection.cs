// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Numerical;

/// <summary>The turning direction of the spindle.</summary>
public enum SpindleDirection
{
    /// <summary>Clockwise (M03).</summary>
    CW,
    /// <summary>Counter-clockwise (M04).</summary>
    CCW,
    /// <summary>Stopped (M05).</summary>
    STOP,
}
