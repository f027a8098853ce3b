// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Common.Messages;
using Hi.CutterLocations.ClStrips;
using Hi.Geom;
using Hi.MachiningSteps;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.NcWriteback;
using Hi.Numerical;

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
        NcRunnerSessionState = new NcRunnerSessionState(this);
    }

    /// <summary>The session is running NC lines.</summary>
    public bool IsRunningNcLines { get; internal set; }

    /// <summary>The session's NC runner state: the runner that read its NC lines and the modal state the last line left.</summary>
    public NcRunnerSessionState NcRunnerSessionState { get; }

    /// <summary>The NC conversions (write-backs) of the session; this engine writes none back.</summary>
    public List<NcConversion> NcConversions { get; } = [];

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

    /// <summary>The rate of rapid moves (G0): the project's NC environment's, taken as each run starts (a common 10 m/min before).</summary>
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
    internal SpindleDirection SpindleDirection = SpindleDirection.STOP;
    internal int ToolId;
    internal int PendingToolId;
    internal TimeSpan Time;
    internal double SpindleAngle_deg;
    internal int NextSentenceIndex;
    internal int NextFileIndex;
    internal MachiningStep? LastStep;
}

/// <summary>The NC runner state of a session: the runner that read its NC lines, its tables, and the modal state.</summary>
public class NcRunnerSessionState
{
    private readonly MachiningSession _session;

    internal NcRunnerSessionState(MachiningSession session) => _session = session;

    /// <summary>The runner the session's NC lines were read with, or null before any line ran.</summary>
    public SoftNcRunner? InitializedByNcRunner { get; private set; }

    /// <summary>The runner's effective tables when it was taken, or null before any line ran.</summary>
    public List<INcDependency>? EffectiveNcDependencyList { get; private set; }

    /// <summary>Takes <paramref name="runner"/> as the runner of the session's NC lines (the first one stays).</summary>
    internal void Initialize(SoftNcRunner? runner)
    {
        if (InitializedByNcRunner != null || runner == null)
            return;
        InitializedByNcRunner = runner;
        EffectiveNcDependencyList = runner.GetEffectiveNcDependencyList();
    }

    /// <summary>The modal state the last line left, as text.</summary>
    public override string ToString()
    {
        var s = _session;
        return FormattableString.Invariant(
            $"{s.Motion ?? "-"} {(s.Absolute ? "G90" : "G91")} {(s.Inch ? "G20" : "G21")} {s.Plane} X{s.Position.x} Y{s.Position.y} Z{s.Position.z} A{s.Abc_deg.x} B{s.Abc_deg.y} C{s.Abc_deg.z} F{s.Feedrate_mmdmin} S{s.SpindleSpeed_rpm} T{s.ToolId}");
    }
}

/// <summary>The highest stress a tool met so far and the breakage probability it gives.</summary>
public class ToolStressMark
{
    /// <summary>The tool's id.</summary>
    public int ToolId { get; set; }

    /// <summary>The highest ratio of stress to the tool's strength met so far.</summary>
    public double StressRatio { get; set; }

    /// <summary>The breakage probability at that stress, in percent, or NaN when unknown.</summary>
    public double BreakageProbability_percent { get; set; } = double.NaN;
}

/// <summary>The high-water marks of the tools' stress over the run (cutting physics, behind the licence: this engine adds none).</summary>
public class ToolStressHighWater
{
    /// <summary>The marks, one per tool that met stress.</summary>
    public List<ToolStressMark> Marks { get; } = [];
}

/// <summary>Runs after each machining step the play built, for the pages that follow the play.</summary>
public partial class MachiningActRunner
{
    /// <summary>The tools' stress high-water marks of the run; exists from construction.</summary>
    public ToolStressHighWater ToolStressHighWater { get; } = new();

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
