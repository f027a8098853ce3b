using System.Collections.Concurrent;

using Hi.Common.PathUtils;
using Hi.Geom;

using SyleMex_webservice.Common;
using SyleMex_webservice.Execution;

using Microsoft.AspNetCore.Mvc;

namespace SyleMex_webservice.Geom;

[ApiController]
[Route("api/[Controller]")]
[HeldToProjectGeneration]
[RefuseSolidEditWhilePlayerLocked("stlFileKey")]
public class StlFileController : ControllerBase
{
    private const string NoTrianglesId = "StlFile-Load--NoTriangles";

    private const string NoTrianglesText =
        "The STL file has no triangles, so it loads with no geometry.";

    private IndexService IndexService { get; }

    private Hi.MachiningProcs.IProjectService ProjectService { get; }

    private NamedRootResolver Roots { get; }

    private Hi.MachiningProcs.LocalProjectService LocalProjectService =>
        ProjectService?.GetLocalProjectService();

    private ILogger<StlFileController> Logger { get; }

    public StlFileController(
        IndexService indexService,
        Hi.MachiningProcs.IProjectService projectService,
        NamedRootResolver roots,
        ILogger<StlFileController> logger)
    {
        IndexService = indexService;
        ProjectService = projectService;
        Roots = roots;
        Logger = logger;
    }

    [HttpPost("[action]")]
    public async Task<ActionResult<string>> New(string? key = null)
    {
        key ??= Guid.NewGuid().ToString();
        IndexService[key] = new StlFile();
        return Ok(key);
    }

    /// <summary>The body answering a refused path, with the refusal logged.</summary>
    private object? RefusedBody(PathRefusedException refused)
    {
        Logger.LogInformation(
            "An STL file's path is refused: {Message}", refused.Message);
        return FileRefusals.PathRefused(Roots, refused.Refusal, refused.RefusedPath);
    }

    [HttpPost("[action]")]
    [ProjectGenerationComparedOnArrival]
    public async Task<ActionResult<string>> NewWithPath(
        string? key = null, string? sourceFile = null, string? baseDirectory = null,
        [FromQuery] string? ifProjectDirectory = null)
    {
        // Held to the stated project folder: before anything is built here, and
        // again before the one assignment that installs the result.
        if (Roots.MovedFromStatedFolder(ifProjectDirectory) is { } staleBefore)
            return staleBefore.ToResult();

        // A blank path is no path: it loads nothing, and needs no access.
        if (!string.IsNullOrEmpty(sourceFile)
            && !Roots.TryHoldRawPath(
                baseDirectory,
                sourceFile,
                PathAccess.Read,
                out _,
                out var sourceRefusal))
        {
            return BadRequest(sourceRefusal);
        }

        key ??= Guid.NewGuid().ToString();
        var stlFile = new StlFile { SourceFile = sourceFile ?? string.Empty };

        if (!string.IsNullOrEmpty(sourceFile))
        {
            try
            {
                stlFile.LoadStlByFile(baseDirectory, HttpContext.RequestAborted);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the catch-all below cannot swallow a cancelled request. This clause
                // must stay ahead of it.
                throw;
            }
            catch (PathRefusedException refused) when (refused.Refusal != PathRefusal.None)
            {
                // A reason the caller can correct. Any other failure falls to
                // the general handler below and leaves the StlFile as it is.
                return BadRequest(RefusedBody(refused));
            }
            catch (Exception ex)
            {
                // The failure is only logged. The StlFile is still installed below, with its
                // source path set and no mesh.
                Logger.LogWarning(ex, "Failed to load STL file");
            }
        }

        // Re-held after the load: nothing is assigned unless the stated
        // folder still holds.
        if (Roots.MovedFromStatedFolder(ifProjectDirectory) is { } staleAfter)
            return staleAfter.ToResult();

        // The assignment runs only inside the install at the stated generation. A refusal there
        // returns before the key is handed back.
        if (await HeldToProjectGenerationAttribute
                .InstallAtStatedGenerationAsync(
                    HttpContext, () => IndexService[key] = stlFile)
            is { } installRefusal)
        {
            return installRefusal;
        }

        return Ok(key);
    }

    [HttpGet("[action]")]
    public async Task<ActionResult<object>> Get(string? stlFileKey)
    {
        // A non-null result is the answer for a missing or mismatched key. Past this point stlFile
        // is the stored value.
        if (IndexService.TryGetValue<StlFile>(this, stlFileKey, out var stlFile) is { } result)
            return result;

        return Ok(stlFile?.ToPresentDto());
    }

    /// <summary>
    /// The STL file's geometry, present: whether there is a mesh and how big it
    /// is. The mesh's box is the present "Geometry" of a file that has one.
    /// </summary>
    [HttpGet("[action]")]
    public ActionResult<object> GetInfo(string? stlFileKey)
    {
        if (IndexService.TryGetValue<StlFile>(this, stlFileKey, out var stlFile) is { } result)
            return result;

        Stl? stl;
        try
        {
            stl = stlFile?.GetStl();
        }
        catch (Exception ex)
        {
            // A mesh the file cannot yield is answered with the reason rather
            // than failing the whole read.
            if (ex is IOException)
                Logger.LogWarning(
                    "The STL mesh of an StlFile cannot be read; the reply "
                    + "carries the reason: {Reason}", ex.Message);
            else
                Logger.LogWarning(ex,
                    "The STL mesh of an StlFile cannot be read; the reply "
                    + "carries the reason");
            return Ok(new
            {
                hasMesh = false,
                triangleCount = 0,
                geometry = (object?)null,
                loadFailure = ReadFailure.From(ex, Roots),
            });
        }

        if (stl is null)
            return Ok(new
            {
                hasMesh = false,
                triangleCount = 0,
                geometry = (object?)null,
                loadFailure = (object?)null,
            });

        // A mesh with no triangle list counts as zero triangles.
        var triangleCount = stl.Tris?.Count ?? 0;
        return Ok(new
        {
            hasMesh = true,
            triangleCount,
            // A file of no triangles has no box to report; anything else is
            // the mesh's own box.
            geometry = triangleCount == 0 ? null : (object?)stl.GetBox3d().ToPresentDto(),
            loadFailure = (object?)null,
        });
    }

    /// <summary>
    /// The source-file load failing, answered in the shape the frontend shows
    /// in its load-error area. Absolute paths are scrubbed from the file and
    /// the reason before they leave the process.
    /// </summary>
    private object? LoadFailed(StlFile stlFile, string? file, Exception ex, string? path)
    {
        var reason = StlReadFailure.Reason(ex);

        // A failure the file itself reports is logged without its trace; any
        // other failure carries its trace.
        if (StlReadFailure.IsFileStory(ex))
            Logger.LogWarning(
                "An STL file cannot be loaded; the StlFile is left as it "
                + "was: {Path}: {Reason}", path ?? file, reason);
        else
            Logger.LogWarning(
                ex,
                "An STL file cannot be loaded; the StlFile is left as it "
                + "was: {Path}", path ?? file);

        // Both the displayed file and the reason pass through the scrubber before they go into the
        // message and args.
        var displayFile = Roots.ScrubAbsolutePaths(file ?? string.Empty);
        reason = Roots.ScrubAbsolutePaths(reason);

        return new
        {
            success = false,
            message = $"The STL file {displayFile} cannot be loaded, and "
                + $"the geometry stays as it was. Reason: {reason}",
            messageId = "StlFileLoadFailed",
            // Named keys the frontend fills '{file}' and '{reason}' from.
            args = new { file = displayFile, reason },
            file = stlFile.SourceFile ?? string.Empty,
        };
    }

    /// <summary>
    /// The messages of a successful load: a loaded mesh of no triangles
    /// yields a configuration warning.
    /// </summary>
    private List<ShellMessageDto> LoadMessages(Stl? stl, string path)
    {
        var sink = new Hi.Common.Messages.MessageCollector();

        // This is true for a null triangle list as well as an empty one. A null mesh gives no
        // warning.
        if (stl is not null
            && stl.Tris?.Count is not > 0)
        {
            Hi.Common.Messages.MessageUtil.ConfigurationWarning(
                sink, NoTrianglesId, NoTrianglesText);
            Logger.LogWarning(
                "{Id}: an STL file of no triangles is loaded, and the StlFile "
                + "has no geometry: {Path}",
                NoTrianglesId, path);
        }

        return SessionSinkDtoMapper.ToShellDtos(sink);
    }

    // Update the source file path for an existing StlFile
    [HttpPost("[action]")]
    public async Task<ActionResult> UpdateSourceFile(string? stlFileKey, string? sourceFile, string? baseDirectory = null, [FromQuery] string? ifProjectDirectory = null)
    {
        // Held to the stated project folder.
        if (Roots.MovedFromStatedFolder(ifProjectDirectory) is { } staleBefore)
            return staleBefore.ToResult();

        if (IndexService.TryGetValue<StlFile>(this, stlFileKey, out var stlFile) is { } result)
            return result;

        // A supplied source file path is held before anything is loaded;
        // a blank path is not a path, and needs no access.
        string? resolved = null;
        // When sourceFile is blank, resolved stays null. The branch below returns before resolved
        // is used.
        if (!string.IsNullOrEmpty(sourceFile)
            && !Roots.TryHoldRawPath(
                baseDirectory,
                sourceFile,
                PathAccess.Read,
                out resolved,
                out var pathRefusal))
        {
            return BadRequest(pathRefusal);
        }

        if (string.IsNullOrEmpty(sourceFile))
        {
            // Clearing needs no load: only the path is emptied, and no messages are returned.
            stlFile.SourceFile = string.Empty;
            return Ok(new { messages = Array.Empty<ShellMessageDto>() });
        }

        // Track the source file path and load from it
        var oldPath = stlFile.SourceFile;
        // The new path is set before the load. Every failing branch below puts oldPath back, so a
        // failed update leaves the old source in place.
        stlFile.SourceFile = sourceFile;

        Stl? stl;
        try
        {
            stl = stlFile.LoadStlByFile(baseDirectory, HttpContext.RequestAborted);
        }
        catch (OperationCanceledException)
        {
            // The cancel is honored, and the path never loaded is rolled back.
            stlFile.SourceFile = oldPath;
            throw;
        }
        catch (PathRefusedException refused) when (refused.Refusal != PathRefusal.None)
        {
            // A reason, not a bug: the old path is kept, and the caller is
            // answered with the refusal.
            stlFile.SourceFile = oldPath;
            return BadRequest(RefusedBody(refused));
        }
        catch (Exception ex)
        {
            // Restore the old path if loading failed
            stlFile.SourceFile = oldPath;
            return BadRequest(LoadFailed(stlFile, sourceFile, ex, resolved));
        }

        // resolved is set here, because a non-blank path had to be held to get this far.
        return Ok(new { messages = LoadMessages(stl, resolved) });
    }

    /// <summary>
    /// The STL panel's source path, given relative to a named root's folder.
    /// A blank path clears the source; a given path is read as STL and then
    /// installed at the stated project generation.
    /// </summary>
    [HttpPost("[action]")]
    [ProjectGenerationComparedOnArrival]
    public async Task<ActionResult> UpdateSource(
        [FromBody] StlSourceRequest request,
        [FromQuery] string? ifProjectDirectory = null)
    {
        // A blank path is the clearing gesture, which is always answered.
        if (!string.IsNullOrWhiteSpace(request?.RelFile)
            && Roots.MovedFrom(request.RootName, ifProjectDirectory) is { } stale)
        {
            return stale.ToResult();
        }

        if (IndexService.TryGetValue<StlFile>(this, request?.StlFileKey, out var stlFile) is { } result)
            return result;

        // Clearing also drops the cached mesh, so no stale geometry is left behind the empty path.
        if (string.IsNullOrWhiteSpace(request?.RelFile))
        {
            // Held before the clearing assignment.
            if (await HeldToProjectGenerationAttribute
                    .InstallAtStatedGenerationAsync(
                        HttpContext,
                        () =>
                        {
                            stlFile.SourceFile = string.Empty;
                            stlFile.CacheStl = null;
                        })
                is { } clearRefusal)
            {
                return clearRefusal;
            }

            return Ok(new { success = true, file = string.Empty, messages = Array.Empty<ShellMessageDto>() });
        }

        // A stale folder takes precedence over a root refusal. The root refusal is returned only
        // when nothing is stale.
        if (!Roots.TryResolveRoot(request.RootName, ifProjectDirectory, out var folder, out var label, out var stale2))
            return stale2?.ToResult() ?? BadRequest(FileRefusals.ForRoot(Roots, request.RootName, label));

        // Backslashes become forward slashes, so a Windows-style relative path combines the same
        // way on any OS.
        var rel = request.RelFile.Replace('\\', '/');
        string absolute;
        try
        {
            // GetFullPath collapses ".." segments, so the hold check below sees the real target. A
            // malformed path throws, and that becomes a plain refusal.
            absolute = Path.GetFullPath(Path.Combine(folder, rel));
        }
        catch (Exception ex)
        {
            return BadRequest(FileRefusals.Plain(Roots, "Invalid path: " + ex.Message));
        }

        if (!Roots.TryHoldUnderRoot(
                folder, absolute, PathAccess.Read, out var holdRefusal))
        {
            return BadRequest(Roots.PathRefusalBody(holdRefusal, rel, new
            {
                success = false,
                message = "Path escapes the chosen root",
            }));
        }

        var projectDir = Roots.ProjectDirectoryFor(request.RootName, folder);
        // For example, project "/p" and file "/p/Geom/a.stl" give "Geom/a.stl". A file outside the
        // project, such as "/x/b.stl", is spelled "Geom/b.stl".
        var sourceFile = !string.IsNullOrEmpty(projectDir) && IsDescendant(projectDir, absolute)
            ? Path.GetRelativePath(projectDir, absolute).Replace('\\', '/')
            : "Geom/" + Path.GetFileName(absolute);

        Stl? stl;
        try
        {
            // Read from the absolute path with the request's cancellation.
            stl = new Stl(absolute, Stl.StlType.Product, HttpContext.RequestAborted);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return BadRequest(LoadFailed(stlFile, rel, ex, absolute));
        }

        if (await HeldToProjectGenerationAttribute
                .InstallAtStatedGenerationAsync(
                    HttpContext,
                    () =>
                    {
                        // The mesh already read is the one installed, and the
                        // source path is its project-relative spelling.
                        stlFile.CacheStl = stl;
                        stlFile.SourceFile = sourceFile;
                    })
            is { } installRefusal)
        {
            return installRefusal;
        }

        return Ok(new { success = true, file = sourceFile, messages = LoadMessages(stl, absolute) });
    }

    // Clear the StlFile
    [HttpPost("[action]")]
    public async Task<ActionResult> Clear(string? stlFileKey)
    {
        if (IndexService.TryGetValue<StlFile>(this, stlFileKey, out var stlFile) is { } result)
            return result;

        stlFile.SourceFile = string.Empty;
        return Ok();
    }

    [HttpPost("[action]")]
    public async Task<ActionResult> Reload(
        string? stlFileKey, string? baseDirectory = null,
        [FromQuery] string? ifProjectDirectory = null)
    {
        if (Roots.MovedFromStatedFolder(ifProjectDirectory) is { } stale)
            return stale.ToResult();

        if (IndexService.TryGetValue<StlFile>(this, stlFileKey, out var stlFile) is { } result)
            return result;

        // Reload needs a stored path. A blank one is refused instead of loading nothing.
        if (string.IsNullOrEmpty(stlFile.SourceFile))
            return BadRequest("No source file path set");

        // Hold the source path again before it is re-read.
        if (!Roots.TryHoldRawPath(
                baseDirectory,
                stlFile.SourceFile,
                PathAccess.Read,
                out var resolved,
                out var pathRefusal))
        {
            return BadRequest(pathRefusal);
        }

        Stl? stl;
        try
        {
            stl = stlFile.LoadStlByFile(baseDirectory, HttpContext.RequestAborted);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (PathRefusedException refused) when (refused.Refusal != PathRefusal.None)
        {
            return BadRequest(RefusedBody(refused));
        }
        catch (Exception ex)
        {
            return BadRequest(LoadFailed(stlFile, stlFile.SourceFile, ex, resolved));
        }

        return Ok(new { messages = LoadMessages(stl, resolved) });
    }

    [HttpPost("[action]")]
    [ProjectGenerationComparedOnArrival]
    public async Task<ActionResult<object>> GetFileInfo(
        [FromQuery] string? path, [FromQuery] string? baseDirectory = null,
        [FromQuery] string? ifProjectDirectory = null)
    {
        if (Roots.MovedFromStatedFolder(ifProjectDirectory) is { } stale)
            return stale.ToResult();

        // The raw path is held before the file is looked at.
        if (!Roots.TryHoldRawPath(
                baseDirectory,
                path,
                PathAccess.Read,
                out var resolved,
                out var pathRefusal))
        {
            return BadRequest(pathRefusal);
        }

        // A missing file is answered with zeros, not an error. The frontend can show that it does
        // not exist.
        if (!System.IO.File.Exists(resolved))
            return Ok(new
            {
                exists = false,
                fileSize = 0L,
                lastModified = (DateTime?)null,
                estimatedTriangles = 0
            });

        var info = new FileInfo(resolved);
        return Ok(new
        {
            exists = true,
            fileSize = info.Length,
            lastModified = info.LastWriteTime,
            // A structural estimate, not a read of the file's triangles: binary
            // STL is 80 bytes of header plus 50 per triangle.
            estimatedTriangles = EstimateStlTriangleCount(info.Length)
        });
    }

    /// <summary>
    /// The triangle count of an STL file estimated from its size alone: a
    /// binary file is 80 bytes of header plus 50 per triangle, so for any
    /// other file this is only an estimate.
    /// </summary>
    private int EstimateStlTriangleCount(long fileSize)
        => fileSize > 80 ? (int)((fileSize - 80) / 50) : 0;

    /// <summary>
    /// True when candidate is root itself or strictly beneath it. A segment
    /// boundary check, never a string prefix: a sibling such as /usr/localbin
    /// starts with the text /usr/local yet is no descendant of it.
    /// </summary>
    private static bool IsDescendant(string root, string candidate)
    {
        // Trailing separators are trimmed, so "/p" and "/p/" build the same prefix "/p/".
        var rootFolder = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var rootPrefix = rootFolder + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(candidate);
        // The equality branch covers the candidate being the root itself. Comparison ignores case
        // on every platform.
        return full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)
            || string.Equals(full + Path.DirectorySeparatorChar, rootPrefix,
                StringComparison.OrdinalIgnoreCase);
    }

    public sealed class StlSourceRequest
    {
        public string? StlFileKey { get; set; }
        public string? RootName { get; set; }
        public string? RelFile { get; set; }
    }
}

/// <summary>
/// A load failure's reasons, with a file's own failure distinguished from
/// one deeper down.
/// </summary>
internal static class StlReadFailure
{
    /// <summary>
    /// The reasons of a failed load, outermost first: the exception's own
    /// message, then the message of each inner exception whose words it does
    /// not already carry.
    /// </summary>
    public static string Reason(Exception ex)
    {
        var reason = ex.Message;
        // Walks the whole inner chain. For example, an outer "Cannot read a.stl" with an inner
        // "Unexpected end" gives "Cannot read a.stl Unexpected end". An inner message already
        // contained in the reason, or an empty one, is skipped.
        for (var inner = ex.InnerException; inner is not null; inner = inner.InnerException)
        {
            if (!string.IsNullOrEmpty(inner.Message)
                && !reason.Contains(inner.Message, StringComparison.Ordinal))
            {
                reason += " " + inner.Message;
            }
        }

        return reason;
    }

    /// <summary>
    /// True when the failure is the file's own: an unauthorized access, or an
    /// IOException with no inner exception or with an inner IOException or
    /// FormatException.
    /// </summary>
    public static bool IsFileStory(Exception ex)
    {
        if (ex is UnauthorizedAccessException)
        {
            return true;
        }

        // Anything but an IOException, such as a bug deeper in the reader, is not the file's own
        // failure. It is logged with its trace.
        if (ex is not IOException)
        {
            return false;
        }

        var innerException = ex.InnerException;
        // An IOException wrapping some other exception type is also not the file's own failure.
        return innerException is null
            || innerException is IOException
            || innerException is FormatException;
    }
}
