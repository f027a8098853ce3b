/*
 * The controller exposes HTTP endpoints that create, load, save, reload, save-as and close a
 * machining project through ProxyProjectService, report project status, and return today's server
 * log. The project endpoints share one shape: validate the request, time the service call with a
 * stopwatch, log it through LogProjectOp, and report the resulting relative path and project
 * generation. Busy project files map to 409. Path-policy refusals map to 400 with the named
 * reason, and any other exception maps to 400 with absolute paths scrubbed from its message. Load
 * and reload gather the service's messages in a MessageCollector and return them to the client,
 * while new and save-as seed a .gitignore in the requested folder once the service call has
 * returned.
 */
using Hi.MachiningProcs;
using SyleMex_webservice.Common;
using SyleMex_webservice.Execution;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

#nullable enable

namespace SyleMex_webservice.Environments;

/// <summary>
/// API controller for project file management (new, load, save, reload, save-as, close) and the server log.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class ProjectController : ControllerBase
{
    /// <summary>
    /// The project service is both the target of every project operation and the source of the
    /// relative path and generation that responses report.
    /// </summary>
    private readonly ProxyProjectService _projectService;
    /// <summary>
    /// Supplies the admin root, the loaded project's absolute path and the scrubbing of absolute
    /// paths out of error text.
    /// </summary>
    private readonly NamedRootResolver _roots;
    private readonly ILogger<ProjectController> _logger;
    /// <summary>
    /// The daily log file provider that the two log endpoints read from.
    /// </summary>
    private readonly DailyFileLoggerProvider _fileLogger;

    public ProjectController(
        ProxyProjectService projectService,
        NamedRootResolver roots,
        ILogger<ProjectController> logger,
        DailyFileLoggerProvider fileLogger)
    {
        _projectService = projectService;
        _roots = roots;
        _logger = logger;
        _fileLogger = fileLogger;
    }

    /// <summary>
    /// Per-operation timing line: the operation, the relative path and the elapsed time, followed by the error and
    /// warning counts when diagnostics are given. Errors raise the line to a warning.
    /// </summary>
    private void LogProjectOp(string op, string path, System.Diagnostics.Stopwatch elapsed,
        Hi.Common.Messages.MessageCollector? diagnostics = null)
    {
        // Without diagnostics the line is always logged at Information and carries no error or
        // warning counts.
        if (diagnostics == null)
        {
            _logger.LogInformation("Project {Op}: {Path} in {ElapsedMs} ms",
                op, path, elapsed.ElapsedMilliseconds);
            return;
        }
        // Severities are counted over every collected message, so two errors and one warning give
        // a Warning-level line reading "2 load error(s), 1 warning(s)".
        var errors = diagnostics.Messages.Count(m => m.GetSeverity() == Hi.Common.Messages.Severity.ERROR);
        var warnings = diagnostics.Messages.Count(m => m.GetSeverity() == Hi.Common.Messages.Severity.WARNING);
        _logger.Log(errors > 0 ? LogLevel.Warning : LogLevel.Information,
            "Project {Op}: {Path} in {ElapsedMs} ms, {Errors} load error(s), {Warnings} warning(s)",
            op, path, elapsed.ElapsedMilliseconds, errors, warnings);
    }

    /// <summary>
    /// Scrubs absolute paths out of exception text before it reaches a client.
    /// </summary>
    private BadRequestObjectResult BadRequestScrub(string message)
    {
        // The message is passed through the root resolver first, so a client sees only paths it
        // could have sent itself.
        return BadRequest(new { success = false, error = _roots.ScrubAbsolutePaths(message) });
    }

    /// <summary>
    /// 400 for a path refused by policy, with the named reason, logged at Information as an expected refusal rather
    /// than a server error.
    /// </summary>
    private BadRequestObjectResult BadRequestPathRefused(string op, Hi.Common.PathUtils.PathRefusedException ex)
    {
        _logger.LogInformation("{Controller} {Op} project refused: {Message}",
            nameof(ProjectController), op, ex.Message);
        // The response body is built from the refusal kind and the refused path, using the same
        // resolver, so its wording follows the shared refusal format.
        return BadRequest(SyleMex_webservice.Common.FileRefusals.PathRefused(_roots, ex.Refusal, ex.RefusedPath));
    }

    /// <summary>
    /// The folder the request's relative path names under AdminDirectory. An absolute path or a `..` reference
    /// can land outside AdminDirectory, which ProjectFolderGitIgnore refuses through the path policy.
    /// </summary>
    private string RequestedProjectFolder(string relativePath)
    {
        // With AdminDirectory /srv/admin and relativePath p/a.proj this gives /srv/admin/p.
        // Path.Combine returns an absolute relativePath unchanged, and GetFullPath collapses any
        // `..` steps before the directory is taken.
        return Path.GetDirectoryName(Path.GetFullPath(Path.Combine(_projectService.AdminDirectory, relativePath)))!;
    }

    /// <summary>
    /// Get current project status. Takes the project-edit guard on the local service (briefly; a project change
    /// in progress makes it wait up to the change wait), so the reported generation matches the reported project.
    /// </summary>
    [HttpGet("status")]
    public async Task<IActionResult> GetProjectStatus()
    {
        // When the local service does not exist yet, the guard is skipped entirely and the status
        // is read without an admission.
        var lps = _projectService?.GetLocalProjectService();
        ProjectEditAdmission? admission = null;
        var changeInFlight = false;
        if (lps != null)
        {
            // One stopwatch spans every retry, so the total wait across attempts stays bounded by
            // ChangeWait.
            var waited = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                // The remaining time is recomputed on each pass and floored at zero; with a
                // ChangeWait of 5 s and 3.2 s already spent, the next attempt waits at most 1.8 s.
                var remaining = HeldToProjectGenerationAttribute.ChangeWait - waited.Elapsed;
                ProjectEditAdmission result;
                try
                {
                    // The generation is read afresh on each attempt, so a project change that
                    // finished between attempts is requested at its new generation.
                    result = await lps.BeginProjectEditAsync(
                        lps.ProjectGeneration,
                        remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero,
                        HttpContext.RequestAborted);
                }
                catch (OperationCanceledException) when (HttpContext.RequestAborted.IsCancellationRequested)
                {
                    // Only a cancellation caused by the client dropping the request becomes 499;
                    // any other OperationCanceledException propagates out of the action.
                    return new StatusCodeResult(499);
                }
                // An admitted result is kept so that it is released only after the response has
                // been built.
                if (result.IsAdmitted)
                {
                    admission = result;
                    break;
                }
                // A change in progress ends the wait without an admission, and the response flags
                // that the status was read without the guard.
                if (result.ProjectChangeInFlight)
                {
                    changeInFlight = true;
                    break;
                }
            }
        }
        // Disposing a null admission is a no-op, so the same statement covers the admitted,
        // in-flight and no-service cases.
        using var _ = admission;
        var adminDir = _roots.AdminDirectory;
        var projectPath = _roots.ReadProjectPath();  // the loaded project file path, or null
        var projectsHome = _projectService.ProxyConfig.ProjectsHome;
        // relativeProjectPath keeps platform separators: /srv/admin/p/x.proj under /srv/admin
        // gives p/x.proj. Without an admin root the absolute path is returned, while projectsHome
        // is forced to forward slashes.
        return Ok(new
        {
            hasProject = projectPath != null,
            relativeProjectPath = projectPath == null ? null
                : string.IsNullOrEmpty(adminDir) ? projectPath
                    : Path.GetRelativePath(adminDir, projectPath),
            // the admin root; null when no admin directory is configured
            adminDir = adminDir,
            // the ProjectsHome folder relative to AdminDirectory, with forward slashes
            projectsHome = (string.IsNullOrEmpty(adminDir) || string.IsNullOrEmpty(projectsHome))
                ? null
                : Path.GetRelativePath(adminDir, projectsHome).Replace(Path.DirectorySeparatorChar, '/'),
            // absolute folder of the loaded project
            projectFolder = projectPath == null ? null : Path.GetDirectoryName(projectPath),
            // the current generation; null before the local service exists
            projectGeneration = lps?.ProjectGeneration,
            // a project change was in progress and the status was read without waiting for it
            projectChangeInFlight = changeInFlight
        });
    }

    /// <summary>
    /// Create a new project
    /// </summary>
    [HttpPost("new")]
    public IActionResult NewProject([FromBody] ProjectPathRequest request)
    {
        try
        {
            // A missing, empty or whitespace-only path is rejected before the service is called.
            if (string.IsNullOrWhiteSpace(request.RelativePath))
            {
                return BadRequest(new { success = false, error = "Project path cannot be empty" });
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Completes synchronously on the request thread, unlike the other project operations,
            // which are pushed onto the thread pool.
            _projectService.NewProject(request.RelativePath);
            // The logged path is the service's own relative path after creation, not the raw
            // request text.
            LogProjectOp("new", _projectService.RelativeProjectPath, sw);
            // Runs only after the project was created, and targets the folder the request named,
            // which may differ from the folder the service reports.
            ProjectFolderGitIgnore.WriteIfMissing(RequestedProjectFolder(request.RelativePath), _logger);

            return Ok(new
            {
                success = true,
                message = "Project created successfully",
                relativePath = _projectService.RelativeProjectPath,
                // the new project's fresh generation
                projectGeneration = _projectService.LocalProjectService.ProjectGeneration
            });
        }
        catch (ProjectFileBusyException ex)
        {
            _logger.LogInformation("{Controller} new project rejected: {Message}", nameof(ProjectController), ex.Message);
            return Conflict(new { success = false, error = ex.Message });
        }
        catch (Hi.Common.PathUtils.PathRefusedException ex) when (ex.Refusal != Hi.Common.PathUtils.PathRefusal.None)
        {
            return BadRequestPathRefused("new", ex);
        }
        catch (Exception ex)
        {
            // The full exception goes to the server log, while the client receives only the
            // scrubbed message.
            _logger.LogError(ex, "{Message}", ex.Message);
            return BadRequestScrub(ex.Message);
        }
    }

    /// <summary>
    /// Load a project from file
    /// </summary>
    [HttpPost("load")]
    public async Task<IActionResult> LoadProject([FromBody] LoadProjectRequest request)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(request.RelativePath))
            {
                return BadRequest(new { success = false, error = "Project path cannot be empty" });
            }

            // The collector is passed as the load's progress sink, so load errors and warnings
            // arrive here instead of failing the request.
            var diagnostics = new Hi.Common.Messages.MessageCollector();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The synchronous load runs on the thread pool so the request thread is not blocked
            // during file reading.
            await Task.Run(() => _projectService.LoadProject(request.RelativePath, progress: diagnostics));
            // Passing the collector makes the timing line carry the load's error and warning
            // counts.
            LogProjectOp("load", _projectService.RelativeProjectPath, sw, diagnostics);

            // Report the new generation back to the client.
            return Ok(new
            {
                success = true,
                message = "Project loaded successfully",
                relativePath = _projectService.RelativeProjectPath,
                projectGeneration = _projectService.LocalProjectService.ProjectGeneration,
                // project-load messages, for the shell message viewer
                messages = SessionSinkDtoMapper.ToShellDtos(diagnostics)
            });
        }
        catch (ProjectFileBusyException ex)
        {
            _logger.LogInformation("{Controller} load project rejected: {Message}", nameof(ProjectController), ex.Message);
            return Conflict(new { success = false, error = ex.Message });
        }
        catch (Hi.Common.PathUtils.PathRefusedException ex) when (ex.Refusal != Hi.Common.PathUtils.PathRefusal.None)
        {
            return BadRequestPathRefused("load", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Controller} load project failed.", nameof(ProjectController));
            return BadRequestScrub(ex.Message);
        }
    }

    /// <summary>
    /// Save the current project
    /// </summary>
    [HttpPost("save")]
    [HeldToProjectGeneration]
    [ProjectChangeNotWaitedFor]
    public async Task<IActionResult> SaveProject()
    {
        try
        {
            // With no local service or no loaded project the request is refused before anything is
            // saved.
            if (_projectService?.GetLocalProjectService()?.MachiningProject == null)
            {
                return BadRequest(new { success = false, error = "No project is currently loaded" });
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Save returns no new generation, so the response carries only the success flag and
            // message.
            await Task.Run(() => _projectService.SaveProject());
            LogProjectOp("save", _projectService.RelativeProjectPath, sw);

            return Ok(new { success = true, message = "Project saved successfully" });
        }
        catch (ProjectFileBusyException ex)
        {
            _logger.LogInformation("{Controller} save project rejected: {Message}", nameof(ProjectController), ex.Message);
            return Conflict(new { success = false, error = ex.Message });
        }
        // the destination is refused by the path policy
        catch (Hi.Common.PathUtils.PathRefusedException ex) when (ex.Refusal != Hi.Common.PathUtils.PathRefusal.None)
        {
            return BadRequestPathRefused("save", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Controller} save project failed.", nameof(ProjectController));
            return BadRequestScrub(ex.Message);
        }
    }

    /// <summary>
    /// Reload the current project from file
    /// </summary>
    [HttpPost("reload")]
    [HeldToProjectGeneration]
    [ProjectGenerationComparedOnArrival]
    [ProjectChangeNotWaitedFor]
    public async Task<IActionResult> ReloadProject()
    {
        try
        {
            if (_projectService?.GetLocalProjectService()?.MachiningProject == null)
            {
                return BadRequest(new { success = false, error = "No project is currently loaded" });
            }

            // As with load, reload messages are collected rather than thrown and are returned to
            // the client.
            var diagnostics = new Hi.Common.Messages.MessageCollector();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The reload reads the current project's file again, so no path is taken from the
            // request.
            await Task.Run(() => _projectService.ReloadProject(progress: diagnostics));
            LogProjectOp("reload", _projectService.RelativeProjectPath, sw, diagnostics);

            // Report the new generation back to the client.
            return Ok(new
            {
                success = true,
                message = "Project reloaded successfully",
                relativePath = _projectService.RelativeProjectPath,
                projectGeneration = _projectService.LocalProjectService.ProjectGeneration,
                messages = SessionSinkDtoMapper.ToShellDtos(diagnostics)
            });
        }
        catch (ProjectFileBusyException ex)
        {
            _logger.LogInformation("{Controller} reload project rejected: {Message}", nameof(ProjectController), ex.Message);
            return Conflict(new { success = false, error = ex.Message });
        }
        catch (Hi.Common.PathUtils.PathRefusedException ex) when (ex.Refusal != Hi.Common.PathUtils.PathRefusal.None)
        {
            return BadRequestPathRefused("reload", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Controller} reload project failed.", nameof(ProjectController));
            return BadRequestScrub(ex.Message);
        }
    }

    /// <summary>
    /// Save the current project to a new location
    /// </summary>
    [HttpPost("saveas")]
    [HeldToProjectGeneration]
    [ProjectChangeNotWaitedFor]
    public async Task<IActionResult> SaveProjectAs([FromBody] ProjectPathRequest request)
    {
        try
        {
            if (_projectService?.GetLocalProjectService()?.MachiningProject == null)
            {
                return BadRequest(new { success = false, error = "No project is currently loaded" });
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The service validates the destination, and a refused path arrives here as a
            // PathRefusedException.
            await Task.Run(() => _projectService.SaveAsProject(request.RelativePath));
            LogProjectOp("save-as", _projectService.RelativeProjectPath, sw);
            // Seeding follows the save, so a failed save-as never creates a .gitignore.
            ProjectFolderGitIgnore.WriteIfMissing(RequestedProjectFolder(request.RelativePath), _logger);

            return Ok(new
            {
                success = true,
                message = "Project saved successfully",
                relativePath = _projectService.RelativeProjectPath,
                projectGeneration = _projectService.LocalProjectService.ProjectGeneration
            });
        }
        catch (ProjectFileBusyException ex)
        {
            _logger.LogInformation("{Controller} save-as project rejected: {Message}", nameof(ProjectController), ex.Message);
            return Conflict(new { success = false, error = ex.Message });
        }
        // the destination is refused by the path policy
        catch (Hi.Common.PathUtils.PathRefusedException ex) when (ex.Refusal != Hi.Common.PathUtils.PathRefusal.None)
        {
            return BadRequestPathRefused("save-as", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Controller} save-as project failed.", nameof(ProjectController));
            return BadRequestScrub(ex.Message);
        }
    }

    /// <summary>
    /// Close the current project
    /// </summary>
    [HttpPost("close")]
    [HeldToProjectGeneration]
    [ProjectGenerationComparedOnArrival]
    [ProjectChangeNotWaitedFor]
    public async Task<IActionResult> CloseProject()
    {
        try
        {
            if (_projectService?.GetLocalProjectService()?.MachiningProject == null)
            {
                return BadRequest(new { success = false, error = "No project is currently loaded" });
            }

            // Captured before closing so the log line names the project that was closed.
            var path = _projectService.RelativeProjectPath;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            await Task.Run(() => _projectService.CloseProject());
            LogProjectOp("close", path, sw);

            // The generation after closing is returned, letting the client tell the closed state
            // from the project it held.
            return Ok(new {
                success = true,
                message = "Project closed successfully",
                projectGeneration = _projectService.LocalProjectService.ProjectGeneration
            });
        }
        catch (ProjectFileBusyException ex)
        {
            _logger.LogInformation("{Controller} close project rejected: {Message}", nameof(ProjectController), ex.Message);
            return Conflict(new { success = false, error = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Controller} close project failed.", nameof(ProjectController));
            return BadRequestScrub(ex.Message);
        }
    }

    /// <summary>
    /// Get today's server log file text.
    /// </summary>
    [HttpGet("logs")]
    public IActionResult GetLogs()
    {
        try
        {
            // One timestamp serves both the file lookup and the reported name, so a request
            // crossing midnight cannot mix two days.
            var day = DateTime.Now;
            // A null stream means no file exists for that day, which is answered with 404 rather
            // than an error.
            using var stream = _fileLogger.OpenRead(day);
            if (stream == null)
            {
                return NotFound(new { error = "No log file exists for today" });
            }
            // Disposing the reader also disposes the stream; the stream's own using then has
            // nothing left to release.
            using var reader = new StreamReader(stream);
            return Ok(new
            {
                fileName = day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                content = reader.ReadToEnd()
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get logs");
            return BadRequest(new { error = _roots.ScrubAbsolutePaths(ex.Message) });
        }
    }

    /// <summary>
    /// Download today's log file.
    /// </summary>
    [HttpGet("download-log")]
    public IActionResult DownloadLog()
    {
        try
        {
            var day = DateTime.Now;
            using var stream = _fileLogger.OpenRead(day);
            if (stream == null)
            {
                return NotFound(new { error = "No log file exists for today" });
            }
            // The bytes are copied out before the method returns, because the using disposes the
            // file stream before the result is written to the response.
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            // The download name comes from the provider, so it matches the file the provider
            // opened for that day.
            return File(buffer.ToArray(), "text/plain", _fileLogger.FileNameFor(day));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download log");
            // The error text is scrubbed the same way as in the project endpoints.
            return BadRequest(new { error = _roots.ScrubAbsolutePaths(ex.Message) });
        }
    }
}

/// <summary>
/// Request body for new and save-as; the path is relative to AdminDirectory.
/// </summary>
public class ProjectPathRequest
{
    public string? RelativePath { get; set; }
}

/// <summary>
/// Request body for load, naming the project file relative to AdminDirectory.
/// </summary>
public class LoadProjectRequest
{
    public string? RelativePath { get; set; }
    public string? SessionId { get; set; }
}
