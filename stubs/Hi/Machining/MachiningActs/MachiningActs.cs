// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.NcParsers.Dependencys;

namespace Hi.Machining.MachiningActs;

/// <summary>The settings of the machining acts: tool offsets and the checks and feedbacks a run makes.</summary>
public partial class MachiningActRunnerConfig
{
    /// <summary>Whether the ideal tool offsets follow the tool house.</summary>
    public bool IsIdealOffsetDependentOnToolHouse { get; set; }

    /// <summary>Which radius a tool's radius offset is taken from.</summary>
    public RadiusOffsetBasis RadiusOffsetBasis { get; set; }

    /// <summary>Whether the cutting deflection moves the tool.</summary>
    public bool EnableDeflectionTransformation { get; set; }

    /// <summary>Whether moves are checked against the stroke limits.</summary>
    public bool EnableStrokeLimitCheck { get; set; } = true;

    /// <summary>Whether chips beyond the stock are truncated.</summary>
    public bool EnableChipStockTruncation { get; set; }

    /// <summary>Whether the spindle slows down under load.</summary>
    public bool EnableSpindleSlowdownFeedback { get; set; }

    /// <summary>The volume a rapid move may cut before it is reported, mm³.</summary>
    public double RapidCutVolumeThreshold_mm3 { get; set; }
}
