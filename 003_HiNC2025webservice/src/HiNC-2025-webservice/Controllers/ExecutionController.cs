using SyleMex_webservice.Common;
using SyleMex_webservice.Disp;
using Hi.Mech.Topo;
using SyleMex_webservice.Missions;
using Hi.Common;
using Hi.Common.Messages;
using Hi.MachiningProcs;
using Hi.MachiningProcs.Pacing;
using Hi.Scripting;
using System.Text;
using Microsoft.AspNetCore.Mvc;

namespace SyleMex_webservice.Execution;

/// <summary>
/// API controller for managing execution display and PacePlayer operations.
/// Communicates with DispEngine and PacePlayer through LocalProjectService.
/// </summary>
[ApiController]
[Route( "api/[controller]" )]
public class ExecutionController : ControllerBase
{
    /// <summary>
    /// Tells the client that a start continues the session already open.
    /// </summary>
    const string ContinuesSessionNote =
        "This start plays the mission again on the session already open (nothing has reset it or loaded a project since it began): "
        + "its steps, its messages and the workpiece as already cut stay, and the run adds to them. "
        + "A run after a Stop starts in HiNC's program-end reset state (as after M02 / M30) at the pose the machine stopped at; "
        + "after a run that went to its end, it goes on from there. "
        + "POST /api/Execution/reset first for a run on a fresh session.";

    /// <summary>
    /// Rendering service for thread-safe display access.
    /// </summary>
    private RenderingService RenderingService { get; }
    
    /// <summary>
    /// Local project service for project access.
    /// </summary>
    private Hi.MachiningProcs.LocalProjectService LocalProjectService { get; }
    
    /// <summary>
    /// The controller's selection of the project the program keeps.
    /// </summary>
    private Hi.MachiningProcs.ProxyProjectService ProxyProjectService { get; }
    
    /// <summary>
    /// This holds the project's shared execution display, which a connection falls back to on
    /// initialize.
    /// </summary>
    private SyleMex_webservice.Common.ProjectDisplayeeService ProjectDisplayeeService { get; }
    
    /// <summary>
    /// Selected step info service for retrieving detailed information about the currently selected step.
    /// </summary>
    private SelectedStepInfoService SelectedStepInfoService { get; }
    
    /// <summary>
    /// Execution status service for reporting execution state.
    /// </summary>
    private ExecutionStatusService ExecutionStatusService { get; }
    
    /// <summary>
    /// User service for accessing user-level switches such as EnablePhysics.
    /// </summary>
    private SyleMex_webservice.Environments.UserService UserService { get; }

    /// <summary>
    /// Mission script compile check, used as a start gate.
    /// </summary>
    private ScriptCompileCheckService ScriptCompileCheck { get; }

    /// <summary>
    /// Logger for execution operations.
    /// </summary>
    public ILogger<ExecutionController> Logger { get; }
    
    /// <summary>
    /// Constructor with logger injection and service dependencies.
    /// </summary>
    /// <param name="renderingService">Service for thread-safe display access</param>
    /// <param name="projectService">Service for project access</param>
    /// <param name="proxyProjectService">The controller's selection of the project the program keeps</param>
    /// <param name="selectedStepInfoService">Service for retrieving selected step information</param>
    /// <param name="executionStatusService">Service for executions status</param>
    /// <param name="userService">Service for accessing user-level switches</param>
    /// <param name="scriptCompileCheck">Mission script compile check</param>
    /// <param name="logger">Logger for execution operations</param>
    public ExecutionController( RenderingService renderingService, Hi.MachiningProcs.LocalProjectService projectService,
        Hi.MachiningProcs.ProxyProjectService proxyProjectService,
        SyleMex_webservice.Common.ProjectDisplayeeService projectDisplayeeService, SelectedStepInfoService selectedStepInfoService,
        ExecutionStatusService executionStatusService,
        SyleMex_webservice.Environments.UserService userService,
        ScriptCompileCheckService scriptCompileCheck,
        ILogger<ExecutionController> logger )
    {
        RenderingService = renderingService;
        LocalProjectService = projectService;
        ProxyProjectService = proxyProjectService;
        ProjectDisplayeeService = projectDisplayeeService;
        SelectedStepInfoService = selectedStepInfoService;
        ExecutionStatusService = executionStatusService;
        UserService = userService;
        ScriptCompileCheck = scriptCompileCheck;
        Logger = logger;
    }
    
    /// <summary>
    /// Initialize execution display for a specific connection.
    /// </summary>
    /// <param name="connectionId">SignalR connection ID</param>
    /// <returns>Initialization result</returns>
    [HttpPost( "initialize/{connectionId}" )]
    public IActionResult InitializeExecution( string connectionId )
    {
        try
        {
            Logger.LogDebug( "Initializing execution for connection: {ConnectionId}", connectionId );
            
            var engine = RenderingService.GetEngine( connectionId );
            if ( engine == null )
            {
                return BadRequest( new { Success = false, Message = "Engine not found" } );
            }

            // The engine's own execution display, or the project's when the engine holds none;
            // on the latter the displayees the connection adopted are released.
            var executionDisplayee = engine.Displayee as SyleMex_webservice.Disp.ExecutionDisplayee;
            // When the engine shows something else, such as a step volume display, it is switched
            // to the project's shared execution display. The displayees the connection adopted are
            // then released. When the engine already shows an execution display, nothing is
            // released.
            if ( executionDisplayee == null )
            {
                executionDisplayee = ProjectDisplayeeService.ExecutionDisplayee;
                engine.Displayee = executionDisplayee;
                RenderingService.ReleaseAdoptedDisplayees( connectionId );
            }
            // The view is reset to home on every initialize, even when the displayee was kept.
            engine.SetViewToHomeView();
            
            Logger.LogInformation( "Execution initialized successfully for connection: {ConnectionId}", connectionId );
            // The path is the relative one from the proxy's selection, not an absolute one.
            return Ok( new { Success = true, Message = "Execution initialized successfully", ProxyProjectPath = ProxyProjectService.RelativeProjectPath } );
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Error initializing execution for connection: {ConnectionId}", connectionId );
            // Here as in every action, an exception answers 400 with its message and Success
            // false.
            return BadRequest( new { Success = false, Message = ex.Message } );
        }
    }

    /// <summary>
    /// The messages a control produces, the last of them the refusal: collected, and added to the application's
    /// messages, so a refusal leaves its reason in both places.
    /// </summary>
    private ActionProgress<IMessage> RefusalTee( out MessageCollector collector )
    {
        // Every message goes both to the collector, which the refusal answer reads, and to the
        // shell progress when there is one. A null shell drops only that second copy.
        var sink = new MessageCollector();
        collector = sink;
        var shell = LocalProjectService.ShellProgress;
        return new ActionProgress<IMessage>( message =>
        {
            sink.Report( message );
            shell?.Report( message );
        } );
    }

    /// <summary>
    /// Refuses an accepted command: 409 with the last of the refusal's own messages.
    /// </summary>
    private IActionResult Refused( MessageCollector collector, string action,
        string fallbackCode, string fallbackMessage )
    {
        // When the refusal posted no message, the caller's fallback code and text are used
        // instead.
        var last = collector.Messages.LastOrDefault();
        // The message's id becomes the answer's Code, so clients can branch on it.
        var code = last?.GetId() ?? fallbackCode;
        var message = last?.GetNotification() ?? fallbackMessage;
        Logger.LogInformation( "{Action} refused: {Code} {Message}", action, code, message );
        return Conflict( new { Success = false, Code = code, Message = message } );
    }

    /// <summary>
    /// The caller must pass at least one row, because the Off text indexes row 0. Under Off only
    /// the first row is named. Otherwise up to 5 rows are named with up to 10 policy diagnostics
    /// each. For example, 7 rows with 13 diagnostics in the first lists 5 rows, adds ", and 3 more"
    /// after the first row, and ends with "And 2 more row(s)".
    /// </summary>
    private static string ScriptsNotAllowedMessage( List<ScriptCompileResultDto> notAllowed, ScriptAccess access )
    {
        if ( access == ScriptAccess.Off )
        {
            return $"The mission holds {notAllowed.Count} enabled Script row(s), first [{notAllowed[ 0 ].Title}] "
                + $"(path {notAllowed[ 0 ].Path}), and script rows are not run while Scripting:MissionScript is Off in HiNC's settings. "
                + "Disable the rows to start the mission without them; ignoreScriptErrors does not start the mission.";
        }

        var message = new StringBuilder(
            $"{notAllowed.Count} Script row(s) are not run while Scripting:MissionScript is Normal in HiNC's settings: " );
        foreach ( var row in notAllowed.Take( 5 ) )
        {
            var policyDiagnostics = row.Diagnostics.Where( ScriptCompileCheckService.IsPolicyDiagnostic ).ToList();
            message.Append( $"[{row.Title}] (path {row.Path}) -- " );
            message.AppendJoin( ", ", policyDiagnostics.Take( 10 ).Select( d => $"line {d.Line}: [{d.Subject}]" ) );
            if ( policyDiagnostics.Count > 10 )
            {
                message.Append( $", and {policyDiagnostics.Count - 10} more" );
            }
            message.Append( ". " );
        }
        if ( notAllowed.Count > 5 )
        {
            message.Append( $"And {notAllowed.Count - 5} more row(s). " );
        }
        message.Append(
            "A script reads and writes files through HiNC's own members only, and uses no program, network connection, reflection, "
            + "native code, assembly or process environment of its own. "
            + "Disable the rows or change the scripts -- such work is for a program that drives HiNC through its web API; "
            + "ignoreScriptErrors does not start the mission." );
        return message.ToString();
    }

    /// <summary>
    /// A refusal with Success false when the scripting policy keeps checked script commands from running;
    /// null when it keeps none.
    /// </summary>
    private IActionResult? ScriptsNotAllowedAnswer( List<ScriptCompileResultDto> checkedScripts, string call )
    {
        var notAllowed = checkedScripts.Where( r => r.NotAllowed ).ToList();
        if ( notAllowed.Count == 0 )
        {
            return null;
        }

        var first = notAllowed[ 0 ];
        // The log names the first offending row and its first policy diagnostic; the full list
        // goes to the client.
        var policyDiagnostic = first.Diagnostics.First( ScriptCompileCheckService.IsPolicyDiagnostic );
        Logger.LogWarning(
            "{Call} blocked: {Count} script command(s) are kept from running by Scripting:MissionScript = {Access} (first: [{Title}] {Message})",
            call, notAllowed.Count, LocalProjectService.ScriptingPolicy.MissionScript, first.Title, policyDiagnostic.Message );
        // Script refusals answer 200 with Success false, not 409 like Refused; clients must read
        // Success and Code.
        return Ok( new
        {
            Success = false,
            Code = "script_not_allowed",
            Message = ScriptsNotAllowedMessage( notAllowed, LocalProjectService.ScriptingPolicy.MissionScript ),
            Scripts = notAllowed,
        } );
    }

    /// <summary>
    /// The same refusal for a control that may launch a run: none while scripts run normally, or while the
    /// player is locked or finished.
    /// </summary>
    private IActionResult? ScriptsKeptFromALaunch( MachiningProject project, string call )
    {
        // Under Normal, run-line and run-step get no check at all, not even for compile errors;
        // only Start checks those. A locked or finished player is also exempt here, whereas Start
        // exempts only a locked one.
        if ( LocalProjectService.ScriptingPolicy.MissionScript == ScriptAccess.Normal )
        {
            return null;
        }
        var pacePlayer = LocalProjectService.PacePlayer;
        if ( pacePlayer.IsLocked || pacePlayer.IsFinished )
        {
            return null;
        }

        return ScriptsNotAllowedAnswer( ScriptCompileCheck.CheckEnabledScripts( project.PlayerCommand ), call );
    }

    /// <summary>
    /// Start PacePlayer execution.
    /// </summary>
    /// <param name="ignoreScriptErrors">Start even though an enabled Script command failed to compile</param>
    /// <returns>Operation result</returns>
    [HttpPost( "start" )]
    [HeldToProjectGeneration]
    [ProjectGenerationComparedOnArrival]
    [ProjectChangeNotWaitedFor]
    public async Task<IActionResult> Start( [FromQuery] bool ignoreScriptErrors = false )
    {
        try
        {
            var project = LocalProjectService.MachiningProject;
            if ( project == null )
            {
                return BadRequest( ApiError.NoProjectLoaded() );
            }
            var pacePlayer = LocalProjectService.PacePlayer;

            // A refused command is answered with its last message.
            var tee = RefusalTee( out var collector );
            // Admission is tested before the script check, so a busy player answers 409 without
            // compiling anything. TryStartPlayer below tests admission again inside the hold.
            if ( !LocalProjectService.IsPlayerStartAdmitted( tee ) )
            {
                // This fallback applies only when the refusal reported no message.
                return Refused( collector, nameof( Start ), "Start--BusyAnotherThread", "The mission cannot start now." );
            }

            // Unless the player is locked, the enabled script commands are checked: one the scripting policy keeps
            // from running refuses the start, and one that fails to compile does too unless ignoreScriptErrors is set.
            var missionScript = LocalProjectService.ScriptingPolicy.MissionScript;
            // With ignoreScriptErrors set and the policy Normal, no check runs at all. Under any
            // other policy the check still runs with ignoreScriptErrors set, so a policy refusal
            // can never be skipped by that flag; only compile errors can. A locked player skips
            // both checks.
            if ( !pacePlayer.IsLocked && ( !ignoreScriptErrors || missionScript != ScriptAccess.Normal ) )
            {
                var checkedScripts = ScriptCompileCheck.CheckEnabledScripts( project.PlayerCommand );
                if ( ScriptsNotAllowedAnswer( checkedScripts, "Start" ) is { } policyStatus )
                {
                    return policyStatus;
                }
                // When ignoreScriptErrors is true this list is always empty, so only the policy
                // refusal above can stop the start.
                var blocked = checkedScripts
                    .Where( r => !ignoreScriptErrors && r.HasErrors )
                    .ToList();
                if ( blocked.Count > 0 )
                {
                    var first = blocked[ 0 ];
                    // The message quotes the first row's first diagnostic of Severity "Error",
                    // with its id and line.
                    var firstError = first.Diagnostics.First( d => d.Severity == "Error" );
                    Logger.LogWarning(
                        "Start blocked: {Count} script command(s) failed to compile (first: [{Title}] {Id} {Message})",
                        blocked.Count, first.Title, firstError.Id, firstError.Message );
                    // This also answers 200 with Success false; Scripts lists only the rows that
                    // failed to compile.
                    return Ok( new
                    {
                        Success = false,
                        Code = "script_compile_error",
                        Message =
                            $"Script [{first.Title}] (path {first.Path}) failed to compile: {firstError.Id} {firstError.Message} (line {firstError.Line}). " +
                            "Fix the script, or POST api/Execution/start?ignoreScriptErrors=true to run anyway.",
                        Scripts = blocked,
                    } );
                }
            }

            // Read before the start, so it tells whether a session was already open before this
            // call. It does not reflect any session the start itself may open. It decides between
            // the Resumed false and Resumed true answers below.
            var continuesSession = LocalProjectService.MachiningSession != null;
            // These are two separate outcomes. When admitted is false the start was refused and
            // answers 409. When admitted is true but launched is false, another run was already
            // live and the answer is 200 with Ignored true.
            bool launched = false, admitted = false;

            // The run is started once every project generation the call states is present.
            var held = await HeldToProjectGenerationAttribute.InstallAtStatedGenerationAsync( HttpContext, () =>
            {
                admitted = LocalProjectService.TryStartPlayer( tee, out launched );
            } );
            // The hold's answer is checked before admitted. When the lambda never ran, admitted is
            // still false, and checking it first would misreport the hold as a refusal.
            if ( held is { } blockedBy )
            {
                return blockedBy;
            }
            if ( !admitted )
            {
                // Admitted false after the hold ran means the start was refused at that point; the
                // collector holds its reason.
                return Refused( collector, nameof( Start ), "Start--BusyReset", "The mission cannot start now." );
            }

            // Read after the start. When launched, it is this call's run. When not launched, it is
            // the run that was already live.
            var runId = pacePlayer.RunCount;
            if ( !launched )
            {
                // Another run is live; this call started nothing.
                Logger.LogInformation( "Start refused: run {RunId} is live", runId );
                return Ok( new
                {
                    Success = true,
                    Message = $"Already running: run {runId} is live and this call started nothing; whether it is yours cannot be told here -- a client whose own start answer was lost may compare its last known runId",
                    RunId = runId,
                    Ignored = true,
                    InstanceId = ExecutionStatusService.InstanceId
                } );
            }
            // A start with no session open before it answers without the ContinuesSession note.
            if ( !continuesSession )
            {
                Logger.LogDebug( "PacePlayer started (run {RunId})", runId );
                return Ok( new
                {
                    Success = true,
                    Message = "Started successfully",
                    RunId = runId,
                    Ignored = false,
                    InstanceId = ExecutionStatusService.InstanceId,
                    Resumed = false
                } );
            }

            // The run continues on the session already open.
            Logger.LogInformation( "PacePlayer started (run {RunId}) on the session already open: no reset since it began", runId );
            // The note tells the client that steps, messages and the cut workpiece carry over from
            // the open session.
            return Ok( new
            {
                Success = true,
                Message = "Started successfully",
                RunId = runId,
                Ignored = false,
                InstanceId = ExecutionStatusService.InstanceId,
                Resumed = true,
                ContinuesSession = ContinuesSessionNote
            } );
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Error starting PacePlayer" );
            return BadRequest( new { Success = false, Message = ex.Message } );
        }
    }

    /// <summary>
    /// Pause PacePlayer execution.
    /// </summary>
    /// <returns>Operation result</returns>
    [HttpPost( "pause" )]
    public async Task<IActionResult> Pause()
    {
        try
        {
            var project = LocalProjectService.MachiningProject;
            if ( project == null )
            {
                return BadRequest( ApiError.NoProjectLoaded() );
            }

            // Off the request thread.
            await Task.Run( LocalProjectService.PacePlayer.Pause );
                
            Logger.LogInformation( "PacePlayer paused" );
            return Ok( new { Success = true, Message = "Paused successfully" } );
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Error pausing PacePlayer" );
            return BadRequest( new { Success = false, Message = ex.Message } );
        }
    }
    
    /// <summary>
    /// Resume PacePlayer execution.
    /// </summary>
    /// <returns>Operation result</returns>
    [HttpPost( "resume" )]
    [HeldToProjectGeneration]
    [ProjectGenerationComparedOnArrival]
    [ProjectChangeNotWaitedFor]
    public async Task<IActionResult> Resume()
    {
        try
        {
            var project = LocalProjectService.MachiningProject;
            if ( project == null )
            {
                return BadRequest( ApiError.NoProjectLoaded() );
            }
            
            // Off the request thread.
            await Task.Run( LocalProjectService.PacePlayer.Resume );
                
            Logger.LogInformation( "PacePlayer resumed" );
            return Ok( new { Success = true, Message = "Resumed successfully" } );
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Error resuming PacePlayer" );
            return BadRequest( new { Success = false, Message = ex.Message } );
        }
    }
    
    /// <summary>
    /// Run PacePlayer until line end.
    /// </summary>
    /// <returns>Operation result</returns>
    [HttpPost( "run-line" )]
    [HeldToProjectGeneration]
    [ProjectGenerationComparedOnArrival]
    [ProjectChangeNotWaitedFor]
    public async Task<IActionResult> RunLine()
    {
        try
        {
            var project = LocalProjectService.MachiningProject;
            if ( project == null )
            {
                return BadRequest( ApiError.NoProjectLoaded() );
            }

            // The policy refusal is answered before the generation hold, so a refused call never
            // waits for generations.
            if ( ScriptsKeptFromALaunch( project, "Run line" ) is { } policyRefusal )
            {
                return policyRefusal;
            }

            // Runs once every project generation the call states is present.
            var tee = RefusalTee( out var collector );
            var reached = false;
            // Reached stays false when the hold answers instead of running the lambda, so the
            // hold's answer is checked first.
            var held = await HeldToProjectGenerationAttribute.InstallAtStatedGenerationAsync( HttpContext, () =>
                reached = LocalProjectService.RunToLineEnd( tee ) );
            if ( held is { } blockedBy )
            {
                return blockedBy;
            }

            if ( !reached )
            {
                return Refused( collector, "Run line", "Start--BusyReset", "The line cannot be run now." );
            }

            Logger.LogInformation( "RunToLineEnd executed" );
            return Ok( new { Success = true, Message = "Run line executed successfully" } );
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Error running line" );
            return BadRequest( new { Success = false, Message = ex.Message } );
        }
    }
    
    /// <summary>
    /// Run PacePlayer until next pace.
    /// </summary>
    /// <returns>Operation result</returns>
    [HttpPost( "run-step" )]
    [HeldToProjectGeneration]
    [ProjectGenerationComparedOnArrival]
    [ProjectChangeNotWaitedFor]
    public async Task<IActionResult> RunStep()
    {
        try
        {
            var project = LocalProjectService.MachiningProject;
            if ( project == null )
            {
                return BadRequest( ApiError.NoProjectLoaded() );
            }
            if ( ScriptsKeptFromALaunch( project, "Run step" ) is { } policyRefusal )
            {
                return policyRefusal;
            }

            var tee = RefusalTee( out var collector );
            var reached = false;
            var held = await HeldToProjectGenerationAttribute.InstallAtStatedGenerationAsync( HttpContext, () =>
                reached = LocalProjectService.RunToNextPace( tee ) );
            if ( held is { } blockedBy )
            {
                return blockedBy;
            }

            if ( !reached )
            {
                return Refused( collector, "Run step", "Start--BusyReset", "The step cannot be run now." );
            }

            Logger.LogInformation( "RunToNextPace executed" );
            return Ok( new { Success = true, Message = "Run step executed successfully" } );
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Error running step" );
            return BadRequest( new { Success = false, Message = ex.Message } );
        }
    }
    
    /// <summary>
    /// Stop PacePlayer execution.
    /// </summary>
    /// <returns>Operation result</returns>
    [HttpPost( "stop" )]
    public async Task<IActionResult> Stop()
    {
        try
        {
            var project = LocalProjectService.MachiningProject;
            if ( project == null )
            {
                return BadRequest( ApiError.NoProjectLoaded() );
            }

            // Off the request thread.
            await Task.Run( LocalProjectService.PacePlayer.Terminate );

            Logger.LogInformation( "PacePlayer stopped" );
            return Ok( new { Success = true, Message = "Stopped successfully" } );
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Error stopping PacePlayer" );
            return BadRequest( new { Success = false, Message = ex.Message } );
        }
    }
    
    /// <summary>
    /// Reset PacePlayer to beginning.
    /// </summary>
    /// <returns>Operation result</returns>
    [HttpPost( "reset" )]
    [HeldToProjectGeneration]
    [ProjectGenerationComparedOnArrival]
    [ProjectChangeNotWaitedFor]
    public async Task<IActionResult> Reset()
    {
        try
        {
            var project = LocalProjectService.MachiningProject;
            if ( project == null )
            {
                return BadRequest( ApiError.NoProjectLoaded() );
            }
            
            // This is the same two-way tee as RefusalTee, built inline.
            var collector = new MessageCollector();
            var shell = LocalProjectService.ShellProgress;
            var tee = new ActionProgress<IMessage>( message =>
            {
                collector.Report( message );
                shell?.Report( message );
            } );

            // Off the request thread.
            var done = await Task.Run( () => LocalProjectService.ResetPlayer( tee ) );
            // A refused reset answers 409 with the last message it reported, or "Reset--Busy" when
            // it reported none.
            if ( !done )
            {
                var refusal = collector.Messages.LastOrDefault();
                var code = refusal?.GetId() ?? "Reset--Busy";
                var message = refusal?.GetNotification() ?? "The player cannot be reset now.";
                Logger.LogInformation( "Reset refused: {Code} {Message}", code, message );
                return Conflict( new { Success = false, Code = code, Message = message } );
            }

            Logger.LogInformation( "PacePlayer reset" );
            return Ok( new { Success = true, Message = "Reset successfully" } );
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Error resetting PacePlayer" );
            return BadRequest( new { Success = false, Message = ex.Message } );
        }
    }
    
    /// <summary>
    /// Get execution status without an instance, for headless clients that need project status but don't render displays.
    /// </summary>
    /// <returns>Execution status</returns>
    [HttpGet( "status" )]
    public IActionResult GetExecutionStatusHeadless()
    {
        try
        {
            var status = ExecutionStatusService.GetCurrentStatus();
            return Ok( new
            {
                Success = true,
                HasProject = status.HasProject,
                ProjectPath = status.ProjectPath,
                ExecutionStatus = status.ExecutionStatus,
                RunId = status.RunId,
                InstanceId = status.InstanceId,
                InstanceStartedUtc = status.InstanceStartedUtc,
                ResetCount = status.ResetCount,
                HasSession = status.HasSession,
                SetupEquipmentDirty = status.SetupEquipmentDirty,
                StepPropertiesGeneration = status.StepPropertiesGeneration,
                Review = status.Review
            } );
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Error getting execution status" );
            return BadRequest( new { Success = false, Message = ex.Message } );
        }
    }

    /// <summary>
    /// Get execution status for a specific connection.
    /// Includes engine and displayee availability so the client can verify initialization.
    /// </summary>
    /// <param name="connectionId">SignalR connection ID</param>
    /// <returns>Execution status</returns>
    [HttpGet( "status/{connectionId}" )]
    public IActionResult GetExecutionStatus( string connectionId )
    {
        try
        {
            var engine = RenderingService.GetEngine( connectionId );
            // A missing engine still answers Success, with EngineAvailable and DisplayeeAvailable
            // both false and the shared status filled in.
            var executionDisplayee = engine?.Displayee as SyleMex_webservice.Disp.ExecutionDisplayee;
            var status = ExecutionStatusService.GetCurrentStatus();

            return Ok( new
            {
                Success = true,
                EngineAvailable = engine != null,
                DisplayeeAvailable = executionDisplayee != null,
                HasProject = status.HasProject,
                ProjectPath = status.ProjectPath,
                ExecutionStatus = status.ExecutionStatus,
                RunId = status.RunId,
                InstanceId = status.InstanceId,
                Review = status.Review
            } );
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Error getting execution status for connection: {ConnectionId}", connectionId );
            return BadRequest( new { Success = false, Message = ex.Message } );
        }
    }
    
    
    /// <summary>
    /// Get CL Strip dots visibility state.
    /// </summary>
    /// <returns>CL Strip dots visibility state</returns>
    [HttpGet( "cl-strip-dots" )]
    public IActionResult GetClStripDots()
    {
        try
        {
            var clStrip = LocalProjectService?.ClStrip;
            // When there is no strip, this reports false rather than failing.
            return Ok( new { Success = true, ShowDots = clStrip?.IsShowDot ?? false } );
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Error getting CL Strip dots" );
            return BadRequest( new { Success = false, Message = ex.Message } );
        }
    }
    
    /// <summary>
    /// Update CL Strip dots visibility.
    /// </summary>
    /// <param name="request">Update request containing show dots flag</param>
    /// <returns>Operation result</returns>
    [HttpPost( "update-cl-strip-dots" )]
    public IActionResult UpdateClStripDots( [FromBody] UpdateClStripDotsRequest request )
    {
        try
        {
            var project = LocalProjectService.MachiningProject;
            if ( project == null )
            {
                return BadRequest( ApiError.NoProjectLoaded() );
            }
            
            // Update CL Strip dots visibility.
            if ( LocalProjectService.ClStrip == null )
            {
                return BadRequest( new { Success = false, Message = "No CL Strip available" } );
            }

            LocalProjectService.ClStrip.IsShowDot = request.ShowDots;

            Logger.LogDebug( "Updated CL Strip dots visibility to {ShowDots}", request.ShowDots );
            return Ok( new { Success = true, Message = "CL Strip dots visibility updated" } );
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Error updating CL Strip dots" );
            return BadRequest( new { Success = false, Message = ex.Message } );
        }
    }
    
    /// <summary>
    /// Fit view to execution display.
    /// </summary>
    /// <param name="connectionId">SignalR connection ID</param>
    /// <returns>Operation result</returns>
    [HttpPost( "fit-view/{connectionId}" )]
    public IActionResult FitView( string connectionId )
    {
        try
        {
            var engine = RenderingService.GetEngine( connectionId );
            if ( engine == null )
            {
                return BadRequest( new { Success = false, Message = "Engine not found" } );
            }
            
            var executionDisplayee = engine.Displayee as SyleMex_webservice.Disp.ExecutionDisplayee;
            var project = LocalProjectService.MachiningProject;

            // Without an execution display or a project, the view just goes home.
            if ( executionDisplayee != null && project != null )
            {
                // Fit view to current CL Strip if available, otherwise reset to home
                var machiningEquipment = LocalProjectService.MachiningEquipment;
                if ( LocalProjectService.ClStrip != null )
                {
                    var asmb = machiningEquipment?.GetAsmb();
                    // This maps the workpiece's program zero anchor to the displayee's anchor. The
                    // identity is used when there is no assembly or no such transform can be
                    // found.
                    var mat = asmb?.TryGetMat4d( machiningEquipment.Workpiece?.ProgramZeroAnchor, executionDisplayee.GetAnchor(), out var m ) == true
                        ? m
                        : Hi.Geom.mat4d_t.Idt;
                    // The fitted view is derived from the current sketch view, under the mapping
                    // above.
                    engine.SketchView = LocalProjectService.ClStrip.GetFittingView( engine.SketchView, mat );
                }
                else
                {
                    engine.SetViewToHomeView();
                }
            }
            else
            {
                engine.SetViewToHomeView();
            }
            
            Logger.LogDebug( "Fit view executed for connection: {ConnectionId}", connectionId );
            return Ok( new { Success = true, Message = "View fitted successfully" } );
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Error fitting view for connection: {ConnectionId}", connectionId );
            return BadRequest( new { Success = false, Message = ex.Message } );
        }
    }
    
    /// <summary>
    /// Get project status.
    /// </summary>
    /// <returns>Project status information</returns>
    [HttpGet( "project-status" )]
    public IActionResult GetProjectStatus()
    {
        try
        {
            var hasProject = LocalProjectService.MachiningProject != null;
            
            return Ok( new
            {
                Success = true,
                HasProject = hasProject,
                ProjectPath = ProxyProjectService.RelativeProjectPath
            } );
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Error getting project status" );
            return BadRequest( new { Success = false, Message = ex.Message } );
        }
    }
    
    /// <summary>
    /// Get per-tool breakage probability and stress ratio.
    /// </summary>
    /// <remarks>
    /// Gated on the user's <c>EnablePhysics</c> switch: while it is off, an empty result is returned.
    /// </remarks>
    /// <returns>
    /// The breakage probability (percent) and stress ratio per tool, an empty list when
    /// <c>EnablePhysics</c> is off.
    /// </returns>
    [HttpGet( "tool-breakage-probability" )]
    public IActionResult GetToolBreakageProbability()
    {
        try
        {
            // When physics is off this answers an empty Marks list, not an error, and never reads
            // the runner.
            if ( !UserService.EnablePhysics )
            {
                return Ok( new { Success = true, Marks = Array.Empty<object>() } );
            }

            var runner = LocalProjectService.MachiningActRunner;
            var items = new List<object>();
            foreach ( var mark in runner.ToolStressHighWater.Marks )
            {
                var p = mark.BreakageProbability_percent;
                items.Add( new
                {
                    toolId = mark.ToolId,
                    stressRatio = mark.StressRatio,
                    breakageProbabilityPercent = double.IsNaN( p ) ? (double?)null : p,
                    breakageProbabilityText = double.IsNaN( p ) ? null : Hi.Geom.UnitUtils.PercentText.Of( p ),
                } );
            }

            return Ok( new { Success = true, Marks = items } );
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Error getting the tools' breakage probability" );
            return BadRequest( new { Success = false, Message = ex.Message } );
        }
    }
    
    /// <summary>
    /// Get information about the currently selected step.
    /// </summary>
    /// <returns>Step information</returns>
    [HttpGet( "selected-step-info" )]
    public IActionResult GetSelectedStepInfo()
    {
        try
        {
            // The language is resolved from the request.
            var language = SelectedStepInfoService.PresentCatalog.ResolveLanguage( Request );
            // The step info is built in the language the request asks for.
            var info = SelectedStepInfoService.GetSelectedStepInfo( language );
            return Ok( info );
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Error getting selected step info" );
            return BadRequest( new { Success = false, Message = ex.Message } );
        }
    }

    /// <summary>
    /// Maps a step info key to its category.
    /// </summary>
    /// <param name="key">The step info key</param>
    /// <returns>The category</returns>
    private string GetStepInfoCategory( string key )
    {
        // The first match wins, so the order of these tests matters. For example, "FeedTime" gives
        // "Time", not "Speed". The Contains tests are case-sensitive, so "feedRate" gives "Other".
        if ( key.Contains( "Time" ) || key.Contains( "Duration" ) ) return "Time";
        if ( key.Contains( "Speed" ) || key.Contains( "Feed" ) || key.Contains( "Rpm" ) ) return "Speed";
        if ( key.Contains( "Force" ) || key.Contains( "Torque" ) || key.Contains( "Power" ) ) return "Force";
        if ( key.Contains( "Position" ) || key.Contains( "Coordinate" ) ) return "Position";
        if ( key.Contains( "Temperature" ) ) return "Temperature";
        return "Other";
    }
    
    /// <summary>
    /// Show the current step's removal volume.
    /// </summary>
    /// <param name="connectionId">SignalR connection ID</param>
    /// <returns>Operation result</returns>
    /// <remarks>
    /// On a step that posted no substraction the response reports <c>HasSubstraction: false</c>
    /// and the display shows none.
    /// </remarks>
    [HttpPost( "step-volume/{connectionId}" )]
    public IActionResult ShowStepVolume( string connectionId )
    {
        try
        {
            var engine = RenderingService.GetEngine( connectionId );
            if ( engine == null )
            {
                return BadRequest( new { Success = false, Message = "Engine not found" } );
            }
            // The step the user has selected on the strip.
            var selection = StripSelection.Of( LocalProjectService );
            var step = selection.Step;
            Hi.Cbtr.Substraction? substraction = null;
            // With a selected step, this is true only when the step yields a substraction. Without
            // one, it is true unless the selection is still pending.
            var hasDeterminate = step != null ? step.TryGetSubstraction( out substraction ) : !selection.Pending;
            var hasAnyAccumulation = LocalProjectService.NcResultReview != null;
            // Once any accumulated review exists, the answer counts as determinate whatever the
            // step gives.
            if ( hasAnyAccumulation )
            {
                hasDeterminate = true;
            }
            // A substraction that is untouched or has no contact contours is treated as none, and
            // null is passed to the display.
            var hasSubstraction = substraction != null && substraction.IsTouched && substraction.ContactContours != null;
            var mill = step?.MachineMotionStep;
            var transform = mill?.CdnTransformWorkpieceGeomToToolRunning;
            
            // The connection's step volume display, created and adopted when the engine holds none.
            var stepVolumeDisplayee = engine.Displayee as SyleMex_webservice.Disp.StepSubstractionDisplayee;
            // The displayee is adopted, so a later initialize that swaps it out releases it.
            if ( stepVolumeDisplayee == null )
            {
                stepVolumeDisplayee = new SyleMex_webservice.Disp.StepSubstractionDisplayee( "TR", "mm" );
                engine.Displayee = stepVolumeDisplayee;
                RenderingService.AdoptDisplayee( connectionId, stepVolumeDisplayee );
            }

            // A cutter is taken only from a machine motion step; step is non-null here because
            // mill came from it. A cutter that is not a MillingCutter gives null.
            var cutter = mill == null
                ? null
                : step!.MachiningTool?.Cutter as Hi.Milling.Cutters.MillingCutter;
            stepVolumeDisplayee.CutterShapeMode = UserService.EnablePhysics
                ? Hi.Milling.Cutters.MillingCutterEditorDisplayee.ShapeModeEnum.FromTools
                : Hi.Milling.Cutters.MillingCutterEditorDisplayee.ShapeModeEnum.Rough;
            // Without a machine motion step the spindle direction defaults to CW.
            var spindleDirection = mill?.SpindleDirection ?? Hi.Numerical.SpindleDirection.CW;
            stepVolumeDisplayee.SetStep(
                hasSubstraction ? substraction : null,
                transform,
                cutter,
                spindleDirection );

            // The cache is cleared after the new step is set, so the next render shows it.
            engine.ClearCache();

            // The view is framed once, on the first step that shows a volume.
            if ( hasSubstraction && !stepVolumeDisplayee.HasBeenFramed )
            {
                engine.SetViewToHomeView();
                stepVolumeDisplayee.HasBeenFramed = true;
            }
            
            return Ok( new
            {
                Success = true,
                HasSubstraction = hasSubstraction,
                HasDeterminate = hasDeterminate,
                DisplayedStepIndex = selection.Pos?.Index,
                HasAccumulation = hasAnyAccumulation,
            } );
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Error showing step volume for connection: {ConnectionId}", connectionId );
            return BadRequest( new { Success = false, Message = ex.Message } );
        }
    }
    
    /// <summary>
    /// Toggle the step volume display's contour on or off, and re-render it.
    /// </summary>
    /// <param name="connectionId">SignalR connection ID</param>
    /// <param name="show">True to include the contour, False for the volume alone</param>
    /// <returns>Operation result</returns>
    [HttpPost( "step-volume-contour/{connectionId}" )]
    public IActionResult SetStepVolumeContour( string connectionId, [FromBody] bool show )
    {
        try
        {
            var engine = RenderingService.GetEngine( connectionId );
            if ( engine == null )
            {
                return BadRequest( new { Success = false, Message = "Engine not found" } );
            }

            var stepVolumeDisplayee = engine.Displayee as SyleMex_webservice.Disp.StepSubstractionDisplayee;
            // When the engine shows another displayee this does nothing, yet it still answers
            // Success with the value echoed back.
            if ( stepVolumeDisplayee != null )
            {
                stepVolumeDisplayee.ShowContour = show;
                engine.ClearCache();
            }

            return Ok( new { Success = true, ShowContour = show } );
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Error setting step volume contour for connection: {ConnectionId}", connectionId );
            return BadRequest( new { Success = false, Message = ex.Message } );
        }
    }

    /// <summary>
    /// Set the angle about the spindle axis of the step volume's cutter display.
    /// </summary>
    /// <param name="connectionId">SignalR connection ID</param>
    /// <param name="angleDeg">The cutter's angle about the spindle axis (deg)</param>
    /// <returns>Operation result</returns>
    [HttpPost( "step-volume-cutter-angle/{connectionId}" )]
    public IActionResult SetStepVolumeCutterAngle( string connectionId, [FromBody] double angleDeg )
    {
        try
        {
            var engine = RenderingService.GetEngine( connectionId );
            if ( engine == null )
            {
                return BadRequest( new { Success = false, Message = "Engine not found" } );
            }

            var stepVolumeDisplayee = engine.Displayee as SyleMex_webservice.Disp.StepSubstractionDisplayee;
            // As with the contour, nothing changes unless the engine shows the step volume
            // display, but Success is still returned.
            if ( stepVolumeDisplayee != null )
            {
                stepVolumeDisplayee.SetCutterSpindleAngle_deg( angleDeg );
                engine.ClearCache();
            }

            return Ok( new { Success = true, AngleDeg = angleDeg } );
        }
        catch ( Exception ex )
        {
            Logger.LogError( ex, "Error setting step volume cutter angle for connection: {ConnectionId}", connectionId );
            return BadRequest( new { Success = false, Message = ex.Message } );
        }
    }
}
