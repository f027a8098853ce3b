// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.MachiningSteps;
using Microsoft.AspNetCore.Mvc;

namespace Hi.MachiningProcs;

/// <summary>Shared answers of the engine's controllers.</summary>
public abstract class EngineControllerBase : ControllerBase
{
    /// <summary>Creates the controller over the host's local project service.</summary>
    protected EngineControllerBase(LocalProjectService service) => Service = service;

    /// <summary>The local project service.</summary>
    protected LocalProjectService Service { get; }

    /// <summary>The messages as plain rows.</summary>
    protected static object[] Rows(MessageCollector collector)
        => collector.Messages.Select(m => (object)new { severity = m.GetSeverity().ToString(), id = m.GetId(), message = m.GetNotification() }).ToArray();

    /// <summary>A 200 answer when <paramref name="done"/>, else 409 with the messages.</summary>
    protected IActionResult Outcome(bool done, MessageCollector collector)
        => done
            ? Ok(new { success = true, messages = Rows(collector) })
            : Conflict(new { success = false, messages = Rows(collector) });

    /// <summary>The open session, or a 409 answer saying none is open.</summary>
    protected bool TryGetSession(out MachiningSession session, out IActionResult refusal)
    {
        session = Service.MachiningSession!;
        refusal = session == null
            ? Conflict(new { success = false, message = "No machining session is open: begin a session or start the player first." })
            : null!;
        return session != null;
    }

    /// <summary>A 400 answer when <paramref name="value"/> is not a finite number above zero, else null.</summary>
    protected IActionResult? NotPositive(double value, string name)
        => double.IsFinite(value) && value > 0 ? null : BadRequest(new { success = false, message = $"{name} must be a finite number above zero." });
}

/// <summary>The session shell's routes: the session's life and its settings.</summary>
[ApiController]
[Route("api/engine/session-shell")]
public class SessionShellController : EngineControllerBase
{
    /// <summary>Creates the controller.</summary>
    public SessionShellController(LocalProjectService service) : base(service)
    {
    }

    /// <summary>Opens a machining session without playing.</summary>
    [HttpPost("begin-session")]
    public IActionResult BeginSession()
    {
        var collector = new MessageCollector();
        return Outcome(Service.BeginSession(new ActionProgress<IMessage>(collector.Report)), collector);
    }

    /// <summary>Ends the open session: the play is terminated and what it built is cleared.</summary>
    [HttpPost("end-session")]
    public IActionResult EndSession()
    {
        var collector = new MessageCollector();
        return Outcome(Service.EndSession(new ActionProgress<IMessage>(collector.Report)), collector);
    }

    /// <summary>Resets the runtime: the player is reset and what the play built is cleared.</summary>
    [HttpPost("reset-runtime")]
    public IActionResult ResetRuntime()
    {
        var collector = new MessageCollector();
        return Outcome(Service.ResetPlayer(new ActionProgress<IMessage>(collector.Report)), collector);
    }

    /// <summary>Asks the playing run to pause at its next pace.</summary>
    [HttpPost("pause")]
    public IActionResult Pause()
    {
        Service.PacePlayer.Pause();
        return Ok(new { success = true, isLocked = Service.PacePlayer.IsLocked });
    }

    /// <summary>The open session's settings.</summary>
    [HttpGet("settings")]
    public IActionResult GetSettings()
    {
        if (!TryGetSession(out var session, out var refusal))
            return refusal;
        return Ok(new
        {
            success = true,
            toolSetupAngle_deg = session.ToolSetupAngle_deg,
            uniformFlutingOffsetAngle_deg = session.UniformFlutingOffsetAngle_deg,
            stickMachiningToolObservationHeight_mm = double.IsNaN(session.StickMachiningToolObservationHeight_mm) ? (double?)null : session.StickMachiningToolObservationHeight_mm,
            ncResolutionMode = session.ResolutionMode.ToString(),
            ncResolutionValue = session.ResolutionValue,
            timeMappingFiles = session.TimeMappingFiles.ToArray(),
        });
    }

    /// <summary>Sets the tool's setup angle of the open session.</summary>
    [HttpPost("tool-setup-angle")]
    public IActionResult SetToolSetupAngle_deg([FromBody] double angle_deg)
    {
        if (!TryGetSession(out var session, out var refusal))
            return refusal;
        if (!double.IsFinite(angle_deg))
            return BadRequest(new { success = false, message = "The angle must be a finite number." });
        session.ToolSetupAngle_deg = angle_deg;
        return Ok(new { success = true, toolSetupAngle_deg = angle_deg });
    }

    /// <summary>Sets the uniform fluting offset angle of the open session.</summary>
    [HttpPost("uniform-fluting-offset-angle")]
    public IActionResult SetUniformFlutingOffsetAngle_deg([FromBody] double angle_deg)
    {
        if (!TryGetSession(out var session, out var refusal))
            return refusal;
        if (!double.IsFinite(angle_deg))
            return BadRequest(new { success = false, message = "The angle must be a finite number." });
        session.UniformFlutingOffsetAngle_deg = angle_deg;
        return Ok(new { success = true, uniformFlutingOffsetAngle_deg = angle_deg });
    }

    /// <summary>Sets the height a stick machining tool is observed at in the open session.</summary>
    [HttpPost("stick-machining-tool-observation-height")]
    public IActionResult SetStickMachiningToolObservationHeight_mm([FromBody] double height_mm)
    {
        if (!TryGetSession(out var session, out var refusal))
            return refusal;
        if (!double.IsFinite(height_mm))
            return BadRequest(new { success = false, message = "The height must be a finite number." });
        session.StickMachiningToolObservationHeight_mm = height_mm;
        return Ok(new { success = true, stickMachiningToolObservationHeight_mm = height_mm });
    }

    /// <summary>Cuts the session's motions into steps of the feed of <paramref name="cycles"/> spindle revolutions.</summary>
    [HttpPost("nc-resolution/feed-per-cycle")]
    public IActionResult SetNcResolutionFeedPerCycle([FromBody] double cycles)
        => SetResolution(NcResolutionMode.FeedPerCycle, cycles, "The revolutions per step");

    /// <summary>Cuts the session's motions into steps of the feed of <paramref name="toothPasses"/> tooth passes.</summary>
    [HttpPost("nc-resolution/feed-per-tooth")]
    public IActionResult SetNcResolutionFeedPerTooth([FromBody] double toothPasses)
        => SetResolution(NcResolutionMode.FeedPerTooth, toothPasses, "The tooth passes per step");

    /// <summary>Cuts the session's motions into steps of at most <paramref name="length_mm"/>.</summary>
    [HttpPost("nc-resolution/fixed")]
    public IActionResult SetNcResolutionFixed([FromBody] double length_mm)
        => SetResolution(NcResolutionMode.Fixed, length_mm, "The step length");

    private IActionResult SetResolution(NcResolutionMode mode, double value, string name)
    {
        if (!TryGetSession(out var session, out var refusal))
            return refusal;
        if (NotPositive(value, name) is { } bad)
            return bad;
        session.ResolutionMode = mode;
        session.ResolutionValue = value;
        return Ok(new { success = true, ncResolutionMode = mode.ToString(), ncResolutionValue = value });
    }

    /// <summary>Forgets the session's measured time data files and the shots they mapped onto the steps.</summary>
    [HttpPost("time-mapping/clear")]
    public IActionResult ClearTimeMappingData()
    {
        if (!TryGetSession(out var session, out var refusal))
            return refusal;
        lock (session.TimeMappingFiles)
            session.TimeMappingFiles.Clear();
        Service.MachiningProject?.TimeMapping.Clear();
        return Ok(new { success = true });
    }

    /// <summary>
    /// Adds a file of measured time data (relative to the project's folder, or absolute; held to the path roots) to the
    /// session: its rows become shots on the steps played so far whose time spans hold them (<see cref="Mapping.TimeMapping.AddCsv"/>).
    /// </summary>
    [HttpPost("time-mapping/add-file")]
    public IActionResult AddTimeDataByFile([FromBody] string file)
    {
        if (!TryGetSession(out var session, out var refusal))
            return refusal;
        if (string.IsNullOrWhiteSpace(file))
            return BadRequest(new { success = false, message = "The file is required." });
        var path = PathPolicy.Current.Resolve(Service.MachiningProject?.BaseDirectory, file, PathAccess.Read);
        if (!System.IO.File.Exists(path))
            return NotFound(new { success = false, message = $"The file [{file}] does not exist." });
        var steps = Enumerable.Range(0, Service.ClStrip.StripPosesCount).Select(i => Service.ClStrip.GetStripPos(i, false)?.MachiningStep).OfType<MachiningStep>().ToList();
        using var reader = System.IO.File.OpenText(path);
        var shots = Service.MachiningProject?.TimeMapping.AddCsv(reader, steps) ?? 0;
        lock (session.TimeMappingFiles)
            session.TimeMappingFiles.Add(path);
        return Ok(new { success = true, count = session.TimeMappingFiles.Count, shots });
    }
}

/// <summary>The local project service's routes: its engine settings.</summary>
[ApiController]
[Route("api/engine/local-project-service")]
public class LocalProjectServiceController : EngineControllerBase
{
    /// <summary>Creates the controller.</summary>
    public LocalProjectServiceController(LocalProjectService service) : base(service)
    {
    }

    /// <summary>The engine settings.</summary>
    [HttpGet("settings")]
    public IActionResult GetSettings()
        => Ok(new { success = true, enableCollisionDetection = Service.EnableCollisionDetection, machiningResolution_mm = Service.MachiningResolution_mm });

    /// <summary>Switches collision detection on or off.</summary>
    [HttpPost("collision-detection")]
    public IActionResult EnableCollisionDetection([FromBody] bool enable)
    {
        Service.EnableCollisionDetection = enable;
        return Ok(new { success = true, enableCollisionDetection = enable });
    }

    /// <summary>Sets the machining resolution.</summary>
    [HttpPost("machining-resolution")]
    public IActionResult SetMachiningResolution_mm([FromBody] double resolution_mm)
    {
        if (NotPositive(resolution_mm, "The machining resolution") is { } bad)
            return bad;
        Service.MachiningResolution_mm = resolution_mm;
        return Ok(new { success = true, machiningResolution_mm = resolution_mm });
    }
}

/// <summary>The setup's routes: saving the project and loading setup parts.</summary>
[ApiController]
[Route("api/engine/setup")]
public class SetupController : EngineControllerBase
{
    /// <summary>Creates the controller.</summary>
    public SetupController(LocalProjectService service) : base(service)
    {
    }

    /// <summary>Writes the open project to its file and marks the setup equipment saved.</summary>
    [HttpPost("save-project")]
    public IActionResult SaveProject()
    {
        var project = Service.MachiningProject;
        var path = Service.MachiningProjectPath;
        if (project == null || string.IsNullOrEmpty(path))
            return Conflict(new { success = false, message = "No project is open." });
        if (project is not IMakeXmlSource source)
            return StatusCode(501, new { success = false, message = "The project cannot be written as XML by this engine." });
        XmlUtil.MakeXmlSourceToFile(source, path);
        Service.MarkSetupEquipmentDirty(false);
        return Ok(new { success = true, path });
    }

    /// <summary>Reads a fixture file (relative to the project's folder, or absolute; held to the path roots) through the registered XML generators.</summary>
    [HttpPost("load-fixture")]
    public IActionResult LoadFixture([FromBody] string relFile)
    {
        if (Service.MachiningProject is not { } project)
            return Conflict(new { success = false, message = "No project is open." });
        if (string.IsNullOrWhiteSpace(relFile))
            return BadRequest(new { success = false, message = "The file is required." });
        var baseDirectory = project.BaseDirectory ?? Path.GetDirectoryName(Service.MachiningProjectPath) ?? "";
        var path = PathPolicy.Current.Resolve(baseDirectory, relFile, PathAccess.Read);
        if (!System.IO.File.Exists(path))
            return NotFound(new { success = false, message = $"The file [{relFile}] does not exist." });
        var collector = new MessageCollector();
        var fixture = XFactory.GenByFile<object>(Path.GetDirectoryName(Path.GetFullPath(path))!, Path.GetFileName(path), collector, false);
        if (fixture == null)
            return UnprocessableEntity(new { success = false, message = $"[{relFile}] holds no fixture this engine can read.", messages = Rows(collector) });
        Service.MarkSetupEquipmentDirty(true);
        return Ok(new { success = true, type = fixture.GetType().Name, messages = Rows(collector) });
    }

    /// <summary>
    /// Switches the machine to a CL milling device (CL files played on the tool tip) or back. The machining chain
    /// belongs to the machining equipment, which this engine's setup routes do not hold: the answer is 501 once
    /// the request is valid, naming the equipment routes that install the chain.
    /// </summary>
    [HttpPost("cl-milling-device")]
    public IActionResult ApplyClMillingDevice([FromBody] bool apply)
    {
        if (Service.MachiningProject == null)
            return Conflict(new { success = false, message = "No project is open." });
        if (Service.PacePlayer.IsLocked)
            return Conflict(new { success = false, message = "The player is locked: stop or reset it first." });
        return StatusCode(501, new { success = false, clMillingDevice = apply,
            message = "The machining chain is installed through the machine tool routes of the web service; this engine does not hold the equipment." });
    }
}
