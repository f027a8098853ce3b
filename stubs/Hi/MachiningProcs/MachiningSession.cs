// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Common.Messages;
using Hi.CutterLocations.ClStrips;
using Hi.Geom;
using Hi.MachiningSteps;

namespace Hi.MachiningProcs;

/// <summary>How the play cuts an NC motion into machining steps.</summary>
public enum NcResolutionMode
{
    /// <summary>One step per motion.</summary>
    Whole,
    /// <summary>Steps of at most a fixed length.</summary>
    Fixed,
    /// <summary>Steps of the feed of a number of spindle revolutions.</summary>
    FeedPerCycle,
    /// <summary>Steps of the feed of a number of tooth passes.</summary>
    FeedPerTooth,
}

/// <summary>
/// A machining session: the NC state a play runs in (position, modes, feed, spindle, tool, time) and the
/// session's settings. It begins with the first run and lasts until the session ends or the player is reset;
/// a new run on an open session goes on from its state.
/// </summary>
public class MachiningSession
{
    internal MachiningSession()
    {
    }

    /// <summary>The session is running NC lines.</summary>
    public bool IsRunningNcLines { get; internal set; }

    /// <summary>The session's NC runner state as text (the modal state the last line left).</summary>
    public string NcRunnerSessionState => FormattableString.Invariant(
        $"{Motion ?? "-"} {(Absolute ? "G90" : "G91")} {(Inch ? "G20" : "G21")} {Plane} X{Position.x} Y{Position.y} Z{Position.z} A{Abc_deg.x} B{Abc_deg.y} C{Abc_deg.z} F{Feedrate_mmdmin} S{SpindleSpeed_rpm} T{ToolId}");

    /// <summary>How motions are cut into steps.</summary>
    public NcResolutionMode ResolutionMode { get; internal set; }

    /// <summary>The resolution's value: the fixed length in mm, or the revolutions or tooth passes per step.</summary>
    public double ResolutionValue { get; internal set; }

    /// <summary>The tool's setup angle about the spindle axis.</summary>
    public double ToolSetupAngle_deg { get; internal set; }

    /// <summary>The offset angle of uniform fluting.</summary>
    public double UniformFlutingOffsetAngle_deg { get; internal set; }

    /// <summary>The height at which a stick machining tool is observed.</summary>
    public double StickMachiningToolObservationHeight_mm { get; internal set; } = double.NaN;

    /// <summary>The rate of rapid moves (G0): the machine's rapid rate is not known to this engine, so a common 10 m/min serves.</summary>
    public double RapidFeedrate_mmdmin { get; internal set; } = 10000;

    /// <summary>The files of measured time data mapped onto the steps.</summary>
    public List<string> TimeMappingFiles { get; } = [];

    // The NC state the lines run in; written by the play's thread only.
    internal vec3d_t Position;
    internal vec3d_t Abc_deg;
    internal string? Motion;
    internal bool Absolute = true;
    internal bool Inch;
    internal string Plane = "XY";
    internal double Feedrate_mmdmin;
    internal double SpindleSpeed_rpm;
    internal bool SpindleOn;
    internal int ToolId;
    internal int PendingToolId;
    internal TimeSpan Time;
    internal double SpindleAngle_deg;
    internal int NextSentenceIndex;
    internal int NextFileIndex;
    internal MachiningStep? LastStep;
}

/// <summary>Runs after each machining step the play built, for the pages that follow the play.</summary>
public partial class MachiningActRunner
{
    /// <summary>Raised on the play's thread with each built step.</summary>
    public event Action<MachiningStep>? UiPostStepAction;

    internal void PostStep(MachiningStep step) => UiPostStepAction?.Invoke(step);
}

/// <summary>
/// The shell of the machining session: what a mission script sees as its globals. It reads the steps the
/// play built and writes to the session's shell messages.
/// </summary>
public partial class SessionShell
{
    private readonly LocalProjectService _service;

    internal SessionShell(LocalProjectService service) => _service = service;

    /// <summary>The open project, or null.</summary>
    public MachiningProject? MachiningProject => _service.MachiningProject;

    /// <summary>How many steps the strip holds.</summary>
    public int StepCount => _service.ClStrip.StripPosesCount;

    /// <summary>The machining step at <paramref name="index"/>, or null when the strip has none there or it is not built.</summary>
    public MachiningStep? GetMachiningStep(int index) => _service.ClStrip.GetStripPos(index, false)?.MachiningStep;

    /// <summary>The strip of the play.</summary>
    public ClStrip ClStrip => _service.ClStrip;

    /// <summary>Writes an information message to the session's shell messages.</summary>
    public void Print(object? value)
        => _service.ShellProgress.Report(new Message(Severity.INFO, Category.General, "Script--Print", "{0}", value?.ToString() ?? ""));

    /// <summary>Writes a warning to the session's shell messages.</summary>
    public void Warn(object? value)
        => _service.ShellProgress.Report(new Message(Severity.WARNING, Category.General, "Script--Warning", "{0}", value?.ToString() ?? ""));
}
