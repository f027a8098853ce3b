// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.MillingForces.Fittings;

namespace Hi.MillingForces.Training;

/// <summary>A set of known milling force parameters, by name.</summary>
/// <param name="Name">The set's name (its file name).</param>
public record KnownMillingPara(string Name);

/// <summary>The result of a milling parameter training (cutting physics, behind the licence).</summary>
public class MillingParaTrainResult
{
}

/// <summary>The estimate of a tool's setup angle from measured forces.</summary>
public class SetupAngleEstimate
{
    /// <summary>The tool's id.</summary>
    public int ToolId { get; set; }

    /// <summary>The estimated setup angle.</summary>
    public double Angle_deg { get; set; } = double.NaN;

    /// <summary>The period the angle repeats by (360° over the flute count).</summary>
    public double Period_deg { get; set; } = double.NaN;

    /// <summary>The scatter of the step estimates about the angle.</summary>
    public double Scatter_deg { get; set; } = double.NaN;

    /// <summary>The estimation reached an angle.</summary>
    public bool Succeeded { get; set; }
}

/// <summary>The estimate of one step.</summary>
/// <param name="StepIndex">The step.</param>
/// <param name="Angle_deg">The step's estimated angle.</param>
public record SetupAngleStepEstimate(int StepIndex, double Angle_deg);

/// <summary>A point of a report's curve: the error of the fit at an angle.</summary>
/// <param name="Angle_deg">The angle.</param>
/// <param name="Value">The error there.</param>
public record SetupAngleReportCurvePoint(double Angle_deg, double Value);

/// <summary>The report of a setup angle estimation of one tool.</summary>
public record SetupAngleReport
{
    /// <summary>The tool's id.</summary>
    public int ToolId { get; init; }

    /// <summary>The estimated angle.</summary>
    public double Angle_deg { get; init; } = double.NaN;

    /// <summary>The period the angle repeats by.</summary>
    public double Period_deg { get; init; } = double.NaN;

    /// <summary>The force scale was held fixed by the known parameters.</summary>
    public bool ScaleFixed { get; init; }

    /// <summary>The next best angle, or NaN.</summary>
    public double AlternativeAngle_deg { get; init; } = double.NaN;

    /// <summary>The estimation reached an angle.</summary>
    public bool Succeeded { get; init; }

    /// <summary>A note on the estimation.</summary>
    public string? Note { get; init; }

    /// <summary>The per-step estimates.</summary>
    public IReadOnlyList<SetupAngleStepEstimate> Steps { get; init; } = [];

    /// <summary>The error curve over the angle.</summary>
    public IReadOnlyList<SetupAngleReportCurvePoint> Curve { get; init; } = [];

    /// <summary>The Fourier fit of the error curve.</summary>
    public IReadOnlyList<SetupAngleReportCurvePoint> FourierFitCurve { get; init; } = [];

    /// <summary>The report of an estimate made with the known parameters <paramref name="knownParaName"/>, the channels <paramref name="sampleFlags"/> and the outlier ratio.</summary>
    public static SetupAngleReport From(SetupAngleEstimate estimate, string? knownParaName, SampleFlag sampleFlags, double outlierRatio) => new()
    {
        ToolId = estimate.ToolId,
        Angle_deg = estimate.Angle_deg,
        Period_deg = estimate.Period_deg,
        ScaleFixed = knownParaName != null,
        Succeeded = estimate.Succeeded,
        Note = $"channels {sampleFlags}, outlier ratio {outlierRatio}" + (knownParaName != null ? $", known parameters {knownParaName}" : ""),
    };
}

/// <summary>The rules of applying a setup angle estimate to its tool.</summary>
public static class SetupAngleEstimation
{
    /// <summary>The largest scatter an estimate may have to be applied.</summary>
    public const double MaxScatterToApply_deg = 10;

    /// <summary>Why <paramref name="estimate"/> is not applied to its tool, or null when it is.</summary>
    public static string? GetApplyRefusal(SetupAngleEstimate estimate, double maxScatter_deg)
    {
        if (!estimate.Succeeded || !double.IsFinite(estimate.Angle_deg))
            return "The estimation reached no angle.";
        if (!(estimate.Scatter_deg <= maxScatter_deg))
            return $"The scatter {estimate.Scatter_deg:G4}° exceeds {maxScatter_deg:G4}°.";
        return null;
    }
}

/// <summary>The request of an online setup angle estimation.</summary>
public class SetupAngleOnlineRequest
{
    /// <summary>The tool's id.</summary>
    public int ToolId { get; set; }
    /// <summary>The seconds of contact to accumulate.</summary>
    public double ContactSeconds { get; set; }
    /// <summary>The measured shot file.</summary>
    public string? ShotRelFile { get; set; }
    /// <summary>The channels taken from the shots.</summary>
    public SampleFlag SampleFlags { get; set; }
    /// <summary>Apply the estimate to the tool.</summary>
    public bool ApplyToTool { get; set; }
    /// <summary>The ratio of samples dropped as outliers.</summary>
    public double OutlierRatio { get; set; }
    /// <summary>The known parameters, or null.</summary>
    public KnownMillingPara? KnownPara { get; set; }
    /// <summary>The file the estimate is written to.</summary>
    public string? DstRelFile { get; set; }
    /// <summary>The largest scatter an estimate may have to be applied.</summary>
    public double MaxScatterToApply_deg { get; set; } = SetupAngleEstimation.MaxScatterToApply_deg;
}

/// <summary>The window of steps an online estimation took.</summary>
public class SetupAngleContactWindow
{
    /// <summary>The tool found for the request.</summary>
    public int ResolvedToolId { get; set; }
    /// <summary>The first step of the window.</summary>
    public int FirstStepIndex { get; set; }
    /// <summary>The last step of the window.</summary>
    public int LastStepIndex { get; set; }
    /// <summary>How many steps in the window touched the workpiece.</summary>
    public int TouchedStepNum { get; set; }
    /// <summary>The contact time accumulated.</summary>
    public TimeSpan Accumulated { get; set; }
    /// <summary>The requested contact time was reached.</summary>
    public bool Reached { get; set; }
}

/// <summary>How the recompute after an applied estimate went.</summary>
public enum SetupAngleRecomputeOutcome
{
    /// <summary>Nothing was recomputed.</summary>
    None,
    /// <summary>The steps were recomputed.</summary>
    Recomputed,
    /// <summary>The recompute failed.</summary>
    Failed,
}

/// <summary>The recompute of the steps after an applied estimate.</summary>
public class SetupAngleRecompute
{
    /// <summary>How it went.</summary>
    public SetupAngleRecomputeOutcome Outcome { get; set; }
    /// <summary>The first recomputed step.</summary>
    public int BeginStepIndex { get; set; }
    /// <summary>The step after the last recomputed one.</summary>
    public int EndStepIndex { get; set; }
    /// <summary>How many steps had their forces recomputed.</summary>
    public int ForceStepCount { get; set; }
    /// <summary>How many step briefs were rebuilt.</summary>
    public int BriefRebuiltStepCount { get; set; }
    /// <summary>How many steps the sequential pass took.</summary>
    public int SeqStepCount { get; set; }
    /// <summary>The thermal recompute was skipped for some tool.</summary>
    public bool ThermalSkippedForSomeTool { get; set; }
}

/// <summary>The result of an online setup angle estimation.</summary>
public class SetupAngleOnlineResult
{
    /// <summary>The request.</summary>
    public SetupAngleOnlineRequest? Request { get; set; }
    /// <summary>The window of steps taken.</summary>
    public SetupAngleContactWindow? Window { get; set; }
    /// <summary>How many steps the shots were mapped onto.</summary>
    public int MappedStepNum { get; set; }
    /// <summary>The estimate, or null.</summary>
    public SetupAngleEstimate? Estimate { get; set; }
    /// <summary>The estimate was applied to the tool.</summary>
    public bool Applied { get; set; }
    /// <summary>The change applied to the tool's setup angle.</summary>
    public double AppliedDelta_deg { get; set; }
    /// <summary>Why the estimate was not applied, or null.</summary>
    public string? RefusalReason { get; set; }
    /// <summary>The recompute after the apply, or null.</summary>
    public SetupAngleRecompute? Recompute { get; set; }
    /// <summary>A note on the run.</summary>
    public string? Note { get; set; }
}
