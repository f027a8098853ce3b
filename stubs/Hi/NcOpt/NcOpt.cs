// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.NcOpt;

/// <summary>The limits a feed optimisation keeps to for a milling cutter.</summary>
public class MillingCutterOptOption
{
    /// <summary>Whether the cutter takes part in the optimisation.</summary>
    public bool EnableOpt { get; set; }

    /// <summary>The safety factor against yielding.</summary>
    public double YieldingSafetyFactor { get; set; } = 3.0;

    /// <summary>Whether the feed is kept above the minimum uncut chip thickness.</summary>
    public bool EnableLimitByMinimumUncutChipThickness { get; set; } = true;

    /// <summary>Whether the feed is limited by the relief angle.</summary>
    public bool EnableLimitByReliefAngle { get; set; } = true;

    /// <summary>The least feed per tooth in millimetres.</summary>
    public double MinFeedPerTooth_mm { get; set; }

    /// <summary>The greatest feed per tooth in millimetres.</summary>
    public double MaxFeedPerTooth_mm { get; set; } = 999;
}
