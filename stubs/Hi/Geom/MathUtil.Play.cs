// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Geom;

public static partial class MathUtil
{
    /// <summary>The time at <paramref name="ratio"/> from <paramref name="a"/> (0) to <paramref name="b"/> (1); ratios outside [0, 1] extrapolate.</summary>
    public static TimeSpan Interpolate(TimeSpan a, TimeSpan b, double ratio)
        => a + TimeSpan.FromTicks((long)Math.Round((b - a).Ticks * ratio));
}
