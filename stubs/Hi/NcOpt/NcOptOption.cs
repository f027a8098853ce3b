// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.NcOpt;

/// <summary>The options of NC optimisation: which parts run and the limits the optimised feed keeps to.
/// (The optimisation computes from the cutting physics, which are behind the licence.)</summary>
public class NcOptOption
{
    /// <summary>The optimisation runs.</summary>
    public bool EnableOpt { get; set; } = true;

    /// <summary>The feed rates are optimised.</summary>
    public bool EnableOptFeedrate { get; set; } = true;

    /// <summary>The optimised feed rate keeps above a share of the source feed rate.</summary>
    public bool EnableSourceFeedrateFloor { get; set; }

    /// <summary>The share of the source feed rate the optimised one keeps above.</summary>
    public double SourceFeedrateFloorRatio { get; set; } = 0.5;

    /// <summary>Deep cuts are split into passes.</summary>
    public bool EnableDepthSplition { get; set; }

    /// <summary>Long moves are split so their feed can change along them.</summary>
    public bool EnableInterpolation { get; set; } = true;

    /// <summary>Numbers are written without a leading zero (".5").</summary>
    public bool OmitLeadingZero { get; set; }

    /// <summary>How much of the feed change is taken (1 is all).</summary>
    public double FeedrateAssignmentRatio { get; set; } = 1;

    /// <summary>The least feed per tooth.</summary>
    public double MinFeedPerTooth_mm { get; set; }

    /// <summary>The largest feed per tooth; infinity for no limit.</summary>
    public double MaxFeedPerTooth_mm { get; set; } = double.PositiveInfinity;

    /// <summary>How far ahead of a cut the feed change begins.</summary>
    public double ExtendedPreDistance_mm { get; set; }

    /// <summary>How far after a cut the feed change lasts.</summary>
    public double ExtendedPostDistance_mm { get; set; }

    /// <summary>The least feed rate.</summary>
    public double MinFeedrate_mmdmin { get; set; } = 1;

    /// <summary>The largest feed rate.</summary>
    public double MaxFeedrate_mmdmin { get; set; } = 20000;

    /// <summary>The rapid feed rate.</summary>
    public double RapidFeed_mmdmin { get; set; } = 10000;

    /// <summary>The largest acceleration.</summary>
    public double MaxAcceleration_mmds2 { get; set; } = 5000;

    /// <summary>The largest jerk.</summary>
    public double MaxJerk_mmds3 { get; set; } = 50000;

    /// <summary>The cutting force the feed aims at; infinity for none.</summary>
    public double PreferedForce_N { get; set; } = double.PositiveInfinity;

    /// <summary>The safety factor on the tool's yielding.</summary>
    public double YieldingSafetyFactor { get; set; } = 2;

    /// <summary>The safety factor on the tool's thermal yielding.</summary>
    public double ThermalYieldSafetyFactor { get; set; } = 2;

    /// <summary>The safety factor on the spindle's torque.</summary>
    public double MaxSpindleTorqueSafetyFactor { get; set; } = 1.2;

    /// <summary>The safety factor on the spindle's power.</summary>
    public double MaxSpindlePowerSafetyFactor { get; set; } = 1.2;

    /// <summary>The tool's bending along the feed is compensated.</summary>
    public bool EnableForwardCompensation { get; set; }

    /// <summary>The tool's bending across the feed is compensated.</summary>
    public bool EnableSideCompensation { get; set; }

    /// <summary>The tool's bending along its axis is compensated.</summary>
    public bool EnableDepthCompensation { get; set; }
}
