using Hi.Common.PathUtils;
using Hi.HiNcKits;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace SyleMex_webservice.Common;

/// <summary>
/// The file explorer (page at <c>util/file-explorer/…</c>): lists a folder, reads a window of a text file's lines, patches lines, and copies,
/// renames and deletes entries under the named roots (<see cref="NamedRootResolver"/>), every path held by the path policy.
///
/// <para>Paths are relative to the root. Line numbers are 0-based, as <see cref="TextLineIndexService"/> and <see cref="TextLinePatch"/>
/// count them. Each refusal is answered with its <see cref="FileRefusals"/> body.</para>
/// </summary>
[ApiController]
[Route("api/file-explorer")]
public class FileExplorerController : ControllerBase
{
    /// <summary>The most copies of one file: <c>-Copy-00</c> .. <c>-Copy-19</c>.</summary>
    public const int MaxCopies = 20;

    private static readonly StringComparison PathComparison = OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    private readonly NamedRootResolver _roots;
    private readonly TextLineIndexService _lines;
    private readonly ILogger<FileExplorerController> _logger;

    public FileExplorerController(NamedRootResolver roots, TextLineIndexService lines,
        ILogger<FileExplorerController> logger)
    {
        _roots  = roots;
        _lines  = lines;
        _logger = logger;
    }

    /// <summary>The folders and files in a folder under a root (the root itself when no path is given).</summary>
    [HttpGet("list")]
    [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
    public IActionResult List(
        [FromQuery] string rootName,
        [FromQuery] string relativePath = null,
        [FromQuery] string ifProjectDirectory = null)
    {
        try
        {
            if (!TryResolve(rootName, relativePath, ifProjectDirectory, PathAccess.Read, entry: false,
                    out _, out string folder, out object refusal))
                return Refused(refusal);
            if (!Directory.Exists(folder))
                return BadRequest(FileRefusals.PathNotFound(_roots, relativePath, "Folder"));

            var entries = new DirectoryInfo(folder).EnumerateFileSystemInfos()
                .Select(e => new EntryDto
                {
                    Name          = e.Name,
                    IsDirectory   = e is DirectoryInfo,
                    Length        = e is FileInfo file && file.Exists ? file.Length : 0,
                    LastWriteUtc  = e.LastWriteTimeUtc,
                })
                .OrderByDescending(e => e.IsDirectory)
                .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return Ok(new ListDto { RelativePath = ClientPath(relativePath), Entries = entries });
        }
        catch (UnauthorizedAccessException ex)
        {
            return BadRequest(FileRefusals.AccessDenied(_roots, ex.Message));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "FileExplorer.List failed for {Root}/{Path}", rootName, relativePath);
            return BadRequest(FileRefusals.Plain(_roots, ex.Message));
        }
    }

    /// <summary>
    /// Up to <paramref name="count"/> lines of a text file from line <paramref name="firstLine"/> (0-based) on; a negative
    /// <paramref name="firstLine"/> gives the last lines. <c>fileLength</c> is what a patch names as its <c>expectedLength</c>.
    /// </summary>
    [HttpGet("lines")]
    [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
    public async Task<IActionResult> ReadLines(
        [FromQuery] string rootName,
        [FromQuery] string relativePath,
        [FromQuery] long firstLine = 0,
        [FromQuery] int count = 100,
        [FromQuery] string ifProjectDirectory = null)
    {
        try
        {
            if (!TryResolve(rootName, relativePath, ifProjectDirectory, PathAccess.Read, entry: false,
                    out _, out string file, out object refusal))
                return Refused(refusal);

            TextLineWindow window = await _lines.ReadWindowAsync(file, firstLine, count, HttpContext.RequestAborted);
            if (window == null)
                return BadRequest(FileRefusals.PathNotFound(_roots, relativePath, "File"));

            return Ok(new LinesDto
            {
                Generation = window.Snapshot.Generation,
                IsBinary   = window.Snapshot.IsBinary,
                LineCount  = window.Snapshot.LineCount,
                FileLength = window.FileLength,
                Indexing   = window.Indexing,
                FirstLine  = window.Offset,
                Lines      = window.Lines,
                Clipped    = window.Clipped.ConvertAll(c => new ClippedLineDto { Line = c.Index, OmittedBytes = c.OmittedBytes }),
            });
        }
        catch (OperationCanceledException) when (HttpContext.RequestAborted.IsCancellationRequested)
        {
            return new EmptyResult();
        }
        catch (UnauthorizedAccessException ex)
        {
            return BadRequest(FileRefusals.AccessDenied(_roots, ex.Message));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "FileExplorer.ReadLines failed for {Root}/{Path}", rootName, relativePath);
            return BadRequest(FileRefusals.Plain(_roots, ex.Message));
        }
    }

    /// <summary>
    /// Replaces, deletes and inserts lines of a text file in place (<see cref="TextLinePatch"/>). The file must still be
    /// <c>expectedLength</c> bytes long, and each <c>oldText</c> given must still be the line's text; otherwise 409.
    /// </summary>
    [HttpPost("lines")]
    public async Task<IActionResult> PatchLines(
        [FromBody] LinePatchRequest request,
        [FromQuery] string ifProjectDirectory = null)
    {
        if (request == null)
            return BadRequest(new { success = false, message = "Missing request body" });
        try
        {
            if (!TryResolve(request.RootName, request.RelativePath, ifProjectDirectory, PathAccess.Write, entry: false,
                    out _, out string file, out object refusal))
                return Refused(refusal);
            if (!System.IO.File.Exists(file))
                return BadRequest(FileRefusals.PathNotFound(_roots, request.RelativePath, "File"));

            var patch = new LinePatch(
                request.Edits?.ConvertAll(e => e == null ? null : new LineEdit(e.Line, e.Text, e.OldText)),
                request.Deletes?.ConvertAll(d => d == null ? null : new LineDelete(d.Line, d.OldText)),
                request.Inserts?.ConvertAll(i => i == null ? null : new LineInsert(i.After, i.Texts, i.OldText)));
            var (length, patched) = await TextLinePatch.ApplyAsync(file, patch, request.ExpectedLength ?? -1,
                HttpContext.RequestAborted);
            return Ok(new { success = true, length, inPlace = patched });
        }
        catch (LinePatchRequestException ex)
        {
            return BadRequest(FileRefusals.ForLinePatch(_roots, ex));
        }
        catch (LinePatchConflictException ex)
        {
            return Conflict(FileRefusals.Plain(_roots, ex.Message));
        }
        catch (PathRefusedException ex)
        {
            return BadRequest(FileRefusals.PathRefused(_roots, ex.Refusal, ex.RefusedPath));
        }
        catch (OperationCanceledException) when (HttpContext.RequestAborted.IsCancellationRequested)
        {
            return new EmptyResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "FileExplorer.PatchLines failed for {Root}/{Path}", request.RootName, request.RelativePath);
            return BadRequest(FileRefusals.Plain(_roots, ex.Message));
        }
    }

    /// <summary>
    /// Copies a file beside itself under the first free name of <c>name-Copy-00.ext</c> .. <c>name-Copy-19.ext</c>.
    /// </summary>
    [HttpPost("copy")]
    public IActionResult Copy(
        [FromBody] EntryRequest request,
        [FromQuery] string ifProjectDirectory = null)
    {
        if (request == null)
            return BadRequest(new { success = false, message = "Missing request body" });
        try
        {
            if (!TryResolve(request.RootName, request.RelativePath, ifProjectDirectory, PathAccess.Read, entry: false,
                    out string rootDir, out string file, out object refusal))
                return Refused(refusal);
            if (!System.IO.File.Exists(file))
                return BadRequest(FileRefusals.PathNotFound(_roots, request.RelativePath, "File"));

            void Confirm(Microsoft.Win32.SafeHandles.SafeFileHandle handle, string path, PathAccess access)
            {
                if (!_roots.TryConfirmOpenedUnderRoot(rootDir, handle, path, access, out PathRefusal refused))
                    throw new PathRefusedException(refused, path);
            }

            using FileStream source = ConfirmedFileCopy.OpenSource(file);
            Confirm(source.SafeFileHandle, file, PathAccess.Read);

            string folder = Path.GetDirectoryName(file);
            string stem = Path.GetFileNameWithoutExtension(file);
            string extension = Path.GetExtension(file);
            for (int i = 0; i < MaxCopies; i++)
            {
                string copy = Path.Combine(folder, $"{stem}-Copy-{i:00}{extension}");
                if (System.IO.File.Exists(copy) || Directory.Exists(copy))
                    continue;
                if (!_roots.TryHoldUnderRoot(rootDir, copy, PathAccess.Create, out PathRefusal rejection))
                    return BadRequest(_roots.PathRefusalBody(rejection, RelativeTo(rootDir, copy),
                        FileRefusals.PathOutsideRoot()));

                bool made = false;
                try
                {
                    ConfirmedFileCopy.CopyNew(source, copy, Confirm, () => made = true);
                }
                catch (IOException) when (!made && System.IO.File.Exists(copy))
                {
                    // Taken since it was looked at: the next name.
                    continue;
                }
                catch when (made)
                {
                    // A copy cut short is not left behind under a copy's name.
                    System.IO.File.Delete(copy);
                    throw;
                }
                _logger.LogInformation("FileExplorer copied {Root}/{Path} to {Copy}", request.RootName, request.RelativePath,
                    Path.GetFileName(copy));
                return Ok(new { success = true, relativePath = RelativeTo(rootDir, copy) });
            }
            return Conflict(FileRefusals.CopyNamesTaken());
        }
        catch (PathRefusedException ex)
        {
            return BadRequest(FileRefusals.PathRefused(_roots, ex.Refusal, ex.RefusedPath));
        }
        catch (UnauthorizedAccessException ex)
        {
            return BadRequest(FileRefusals.AccessDenied(_roots, ex.Message));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "FileExplorer.Copy failed for {Root}/{Path}", request.RootName, request.RelativePath);
            return BadRequest(FileRefusals.Plain(_roots, ex.Message));
        }
    }

    /// <summary>Renames a file or folder within its folder; <c>newName</c> is a name, not a path.</summary>
    [HttpPost("rename")]
    public IActionResult Rename(
        [FromBody] RenameRequest request,
        [FromQuery] string ifProjectDirectory = null)
    {
        if (request == null)
            return BadRequest(new { success = false, message = "Missing request body" });
        try
        {
            if (!TryResolve(request.RootName, request.RelativePath, ifProjectDirectory, PathAccess.Write, entry: true,
                    out string rootDir, out string entry, out object refusal))
                return Refused(refusal);
            if (!System.IO.File.Exists(entry) && !Directory.Exists(entry))
                return BadRequest(FileRefusals.PathNotFound(_roots, request.RelativePath, "Entry"));
            if (HoldsStepCache(entry))
                return Conflict(FileRefusals.StepCacheInUse());

            string newName = request.NewName ?? string.Empty;
            string bad = new(newName.Where(c => c is '/' or '\\' || Path.GetInvalidFileNameChars().Contains(c)).Distinct().ToArray());
            if (newName.Trim().Length == 0 || newName is "." or ".." || bad.Length > 0)
                return BadRequest(FileRefusals.InvalidName(_roots, newName, bad));

            string target = Path.Combine(Path.GetDirectoryName(entry), newName);
            if (!_roots.TryHoldEntryUnderRoot(rootDir, target, out PathRefusal rejection))
                return BadRequest(_roots.PathRefusalBody(rejection, RelativeTo(rootDir, target), FileRefusals.PathOutsideRoot()));
            if (System.IO.File.Exists(target) || Directory.Exists(target))
                return Conflict(FileRefusals.PathTaken(_roots, RelativeTo(rootDir, target), "An entry named " + newName + " is already there"));

            if (Directory.Exists(entry) && new DirectoryInfo(entry).LinkTarget == null)
                Directory.Move(entry, target);
            else
                System.IO.File.Move(entry, target);
            _logger.LogInformation("FileExplorer renamed {Root}/{Path} to {NewName}", request.RootName, request.RelativePath, newName);
            return Ok(new { success = true, relativePath = RelativeTo(rootDir, target) });
        }
        catch (UnauthorizedAccessException ex)
        {
            return BadRequest(FileRefusals.AccessDenied(_roots, ex.Message));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "FileExplorer.Rename failed for {Root}/{Path}", request.RootName, request.RelativePath);
            return BadRequest(FileRefusals.Plain(_roots, ex.Message));
        }
    }

    /// <summary>Deletes a file, or a folder with all it holds; a link is removed, not what it leads to.</summary>
    [HttpDelete("entry")]
    public IActionResult Delete(
        [FromQuery] string rootName,
        [FromQuery] string relativePath,
        [FromQuery] string ifProjectDirectory = null)
    {
        try
        {
            if (!TryResolve(rootName, relativePath, ifProjectDirectory, PathAccess.Write, entry: true,
                    out string rootDir, out string entry, out object refusal))
                return Refused(refusal);
            if (!System.IO.File.Exists(entry) && !Directory.Exists(entry))
                return BadRequest(FileRefusals.PathNotFound(_roots, relativePath, "Entry"));
            if (HoldsStepCache(entry))
                return Conflict(FileRefusals.StepCacheInUse());

            if (!_roots.TryRemoveEntryUnderRoot(rootDir, entry, out PathRefusal rejection))
                return BadRequest(_roots.PathRefusalBody(rejection, relativePath, FileRefusals.PathOutsideRoot()));
            _logger.LogInformation("FileExplorer deleted {Root}/{Path}", rootName, relativePath);
            return Ok(new { success = true });
        }
        catch (UnauthorizedAccessException ex)
        {
            return BadRequest(FileRefusals.AccessDenied(_roots, ex.Message));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "FileExplorer.Delete failed for {Root}/{Path}", rootName, relativePath);
            return BadRequest(FileRefusals.Plain(_roots, ex.Message));
        }
    }

    // ---- Helpers ----

    /// <summary>
    /// The root, and the path under it held for <paramref name="access"/>; an <paramref name="entry"/> is held to be renamed or removed: never
    /// the root itself, and a link as the link.
    /// </summary>
    private bool TryResolve(string rootName, string relativePath, string ifProjectDirectory, PathAccess access, bool entry,
        out string rootDir, out string fullPath, out object refusal)
    {
        fullPath = null;
        if (!_roots.TryResolveRoot(rootName, ifProjectDirectory, out rootDir, out string message, out ProjectRootMoved moved))
        {
            refusal = moved != null ? moved : FileRefusals.ForRoot(_roots, rootName, message);
            return false;
        }
        rootDir = Path.GetFullPath(rootDir);
        string candidate = Path.GetFullPath(Path.Combine(rootDir, ClientPath(relativePath)));
        PathRefusal rejection;
        bool held = entry
            ? _roots.TryHoldEntryUnderRoot(rootDir, candidate, out rejection)
            : _roots.TryHoldUnderRoot(rootDir, candidate, access, out rejection);
        if (!held)
        {
            refusal = _roots.PathRefusalBody(rejection, relativePath, FileRefusals.PathOutsideRoot());
            return false;
        }
        fullPath = candidate;
        refusal = null;
        return true;
    }

    /// <summary>A 412 for a moved project root, a 400 for any other refusal.</summary>
    private IActionResult Refused(object refusal)
    {
        return refusal is ProjectRootMoved moved ? moved.ToResult() : BadRequest(refusal);
    }

    /// <summary>The client's relative path with forward slashes, no leading slash, and "." for the root.</summary>
    private static string ClientPath(string relativePath)
    {
        string rel = (relativePath ?? string.Empty).Replace('\\', '/').TrimStart('/');
        return rel.Length == 0 ? "." : rel;
    }

    private static string RelativeTo(string rootDir, string fullPath) =>
        Path.GetRelativePath(rootDir, fullPath).Replace('\\', '/');

    /// <summary>Whether the entry is the running step cache file or a folder that holds it.</summary>
    private static bool HoldsStepCache(string fullPath)
    {
        string cache = LocalApp.LocalAppConfig.CacheDbPath;
        if (!LocalApp.IsRunning || string.IsNullOrEmpty(cache))
            return false;
        cache = Path.GetFullPath(cache);
        string entry = Path.TrimEndingDirectorySeparator(fullPath);
        return string.Equals(cache, entry, PathComparison)
            || cache.StartsWith(entry + Path.DirectorySeparatorChar, PathComparison);
    }

    public class ListDto
    {
        public bool Success { get; set; } = true;
        public string RelativePath { get; set; }
        public List<EntryDto> Entries { get; set; } = new();
    }

    public class EntryDto
    {
        public string Name { get; set; }
        public bool IsDirectory { get; set; }
        /// <summary>Bytes; 0 for a folder.</summary>
        public long Length { get; set; }
        public DateTime LastWriteUtc { get; set; }
    }

    public class LinesDto
    {
        public bool Success { get; set; } = true;
        /// <summary>Changes when the file was changed other than by growing: line numbers of another generation are stale.</summary>
        public long Generation { get; set; }
        public bool IsBinary { get; set; }
        /// <summary>Lines indexed so far; the whole file's once <see cref="Indexing"/> is false.</summary>
        public long LineCount { get; set; }
        public long FileLength { get; set; }
        public bool Indexing { get; set; }
        /// <summary>The index of the first line given.</summary>
        public long FirstLine { get; set; }
        public List<string> Lines { get; set; } = new();
        /// <summary>Lines longer than 16 KiB, given clipped at a character boundary.</summary>
        public List<ClippedLineDto> Clipped { get; set; } = new();
    }

    public class ClippedLineDto
    {
        public long Line { get; set; }
        public long OmittedBytes { get; set; }
    }

    public class EntryRequest
    {
        public string RootName { get; set; }
        public string RelativePath { get; set; }
    }

    public class RenameRequest : EntryRequest
    {
        public string NewName { get; set; }
    }

    public class LinePatchRequest : EntryRequest
    {
        /// <summary>The file's length as last read (<c>fileLength</c> of the window).</summary>
        public long? ExpectedLength { get; set; }
        public List<LineEditDto> Edits { get; set; }
        public List<LineDeleteDto> Deletes { get; set; }
        public List<LineInsertDto> Inserts { get; set; }
    }

    /// <summary>Line <see cref="Line"/> becomes <see cref="Text"/>; <see cref="OldText"/>, when given, must be its text now.</summary>
    public class LineEditDto
    {
        public long Line { get; set; }
        public string Text { get; set; }
        public string OldText { get; set; }
    }

    public class LineDeleteDto
    {
        public long Line { get; set; }
        public string OldText { get; set; }
    }

    /// <summary><see cref="Texts"/> go after line <see cref="After"/>; -1 puts them at the start of the file.</summary>
    public class LineInsertDto
    {
        public long After { get; set; }
        public List<string> Texts { get; set; }
        public string OldText { get; set; }
    }
}
