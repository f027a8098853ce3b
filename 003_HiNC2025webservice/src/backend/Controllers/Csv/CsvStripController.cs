/*
 * Serves HTTP endpoints under api/csv-strip. Each one turns a named root and a relative path into
 * an absolute path inside that root, then either passes the work to CsvStripService (schema, strip
 * and locate) or reads, writes or deletes a JSON sidecar beside the CSV. Path resolution runs in a
 * fixed order: TryResolveRoot, then TryResolveAbsolutePath with its containment check, then an
 * existence check where one is needed. The first refusal is answered through Refused. Failures are
 * logged with the root and relative path only, and returned as 400s whose message goes through
 * path scrubbing; a client abort on strip or locate returns an empty result instead.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;
using Hi.Common.PathUtils;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace SyleMex_webservice.Common;

/// <summary>
/// Reads a strip from a CSV file that is still being written.
///
/// <para>Schema, strip and locate requests are answered by <see cref="CsvStripService"/>. X is
/// shipped as numbers, and each item carries its per-bucket value range as <see cref="StripItemDto.Min"/>
/// and <see cref="StripItemDto.Max"/>. A widget's configuration is kept in a sidecar file next to
/// the CSV.</para>
/// </summary>
[ApiController]
[Route("api/csv-strip")]
public class CsvStripController : ControllerBase
{
    /// <summary>
    /// The sidecar path is the CSV's full path with this suffix appended, so data.csv pairs with
    /// data.csv.strip.json.
    /// </summary>
    public const string ConfigSuffix = ".strip.json";

    /// <summary>
    /// PutConfig writes with this encoding, so the stored sidecar never begins with a byte-order
    /// mark.
    /// </summary>
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
    /// <summary>
    /// PutConfig re-serializes the client's element with these options, so the stored text is
    /// indented however the request body was formatted.
    /// </summary>
    private static readonly JsonSerializerOptions IndentedJson = new() { WriteIndented = true };

    /// <summary>
    /// The sidecar may be edited by hand, and an editor's trailing comma is the usual way a
    /// hand-edit stops it parsing. Reading is lenient so that one stray character cannot disable
    /// a dashboard control; writing stays canonical.
    /// </summary>
    private static readonly JsonDocumentOptions LenientJson = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>
    /// Used as GetStrip's default when the query omits buckets; the value is passed to the service
    /// unchanged.
    /// </summary>
    public const int DefaultBuckets = 800;

    /// <summary>
    /// One trace per item, so a runaway column list is a runaway chart.
    /// </summary>
    public const int MaxColumnsPerRequest = 32;

    /// <summary>
    /// Used for root lookup, containment checks on every path, building refusal bodies and
    /// scrubbing absolute paths from messages.
    /// </summary>
    private readonly NamedRootResolver _roots;
    /// <summary>
    /// Does the file scanning for schema, strip and locate; this controller only validates input
    /// and maps the service's results onto its DTOs.
    /// </summary>
    private readonly CsvStripService   _strips;
    private readonly ILogger<CsvStripController> _logger;

    public CsvStripController(NamedRootResolver roots, CsvStripService strips,
        ILogger<CsvStripController> logger)
    {
        _roots  = roots;
        _strips = strips;
        _logger = logger;
    }

    /// <summary>
    /// NoStore on the response cache keeps clients and proxies from reusing an older answer for a
    /// file that keeps growing.
    /// </summary>
    [HttpGet("schema")]
    [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
    public IActionResult GetSchema(
        [FromQuery] string rootName,
        [FromQuery] string relativePath,
        [FromQuery] int headerLine = 0,
        [FromQuery] int skipLines  = 0,
        [FromQuery] string ifProjectDirectory = null)
    {
        try
        {
            // Resolution comes before any clamping or scanning, and a refusal returns with its own
            // status through Refused.
            if (!TryResolveFile(rootName, relativePath, ifProjectDirectory, out string absPath, out object refusal))
                return Refused(refusal);

            // Negative values become 0, so headerLine=-3 is treated as the first line and
            // skipLines=-1 skips nothing.
            headerLine = Math.Max(0, headerLine);
            skipLines  = Math.Max(0, skipLines);

            CsvSchema schema = _strips.GetSchema(absPath, headerLine, skipLines, out long length);
            // A null schema gets the same not-found body as a file that failed the existence check
            // during resolution.
            if (schema == null)
                return BadRequest(FileRefusals.PathNotFound(_roots, relativePath, "File"));

            // Columns are copied field by field into ColumnDto, and the delimiter is sent as a
            // string made with ToString.
            return Ok(new SchemaDto
            {
                Delimiter        = schema.Delimiter.ToString(),
                HeaderLine       = headerLine,
                SkipLines        = skipLines,
                FileLength       = length,
                Columns          = schema.Columns.ConvertAll(c => new ColumnDto
                {
                    Index = c.Index, Name = c.Name, Kind = c.Kind, TimeFormat = c.TimeFormat, Sample = c.Sample,
                }),
                SuggestedXColumn = schema.SuggestedXColumn,
                SampleLines      = schema.SampleLines,
            });
        }
        catch (Exception ex)
        {
            // Only the root name and relative path are logged, never absPath; the client gets the
            // exception message after scrubbing.
            _logger.LogError(ex, "CsvStrip.GetSchema failed for {Root}/{Path}", rootName, relativePath);
            return BadRequestScrub(ex.Message);
        }
    }

    /// <summary>
    /// begin, end, xColumn, xFormat and buckets are forwarded unchecked, so any range handling,
    /// including the default end of -1, belongs to the service.
    /// </summary>
    [HttpGet("strip")]
    [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
    public async Task<IActionResult> GetStrip(
        [FromQuery] string rootName,
        [FromQuery] string relativePath,
        [FromQuery] int headerLine = 0,
        [FromQuery] int skipLines  = 0,
        [FromQuery] int xColumn    = 0,
        [FromQuery] CsvTimeFormat xFormat = CsvTimeFormat.Auto,
        [FromQuery] string columns = "",
        [FromQuery] long begin = 0,
        [FromQuery] long end   = -1,
        [FromQuery] int buckets = DefaultBuckets,
        [FromQuery] string ifProjectDirectory = null)
    {
        try
        {
            if (!TryResolveFile(rootName, relativePath, ifProjectDirectory, out string absPath, out object refusal))
                return Refused(refusal);

            headerLine = Math.Max(0, headerLine);
            skipLines  = Math.Max(0, skipLines);

            // Invalid entries and duplicates are dropped before the cap is checked, so "1,1,1"
            // counts as one column against MaxColumnsPerRequest.
            List<int> selected = ParseColumns(columns);
            // The count is taken after deduplication: 40 entries with 33 distinct indexes are
            // refused, while 40 entries with 30 distinct indexes pass.
            if (selected.Count > MaxColumnsPerRequest)
                return BadRequestScrub($"At most {MaxColumnsPerRequest} columns per request");

            // RequestAborted is passed in so the service can stop when the client disconnects; the
            // cancellation filter below matches only when that token fired.
            CsvStripResult result = await _strips.GetStripAsync(
                absPath, headerLine, skipLines, xColumn, xFormat, selected, begin, end, buckets,
                HttpContext.RequestAborted);
            if (result == null)
                return BadRequest(FileRefusals.PathNotFound(_roots, relativePath, "File"));

            // IsBucketed is derived here: RowsPerBucket 1 reports false, and any value above 1
            // reports true.
            return Ok(new StripDto
            {
                Generation       = result.Generation,
                RowCount         = result.RowCount,
                Parsing          = result.Parsing,
                Complete         = result.Complete,
                XFormat          = result.XFormat,
                Begin            = result.Begin,
                End              = result.End,
                RowsPerBucket    = result.RowsPerBucket,
                IsBucketed       = result.RowsPerBucket > 1,
                Xs               = result.Xs,
                Rows             = result.Rows,
                Lines            = result.Lines,
                Items            = result.Items.ConvertAll(i => new StripItemDto
                {
                    Column = i.Column, Name = i.Name, ParsedRows = i.ParsedRows, Min = i.Min, Max = i.Max,
                }),
            });
        }
        catch (OperationCanceledException) when (HttpContext.RequestAborted.IsCancellationRequested)
        {
            // The client navigated away. There is no one to answer.
            return new EmptyResult();
        }
        catch (Exception ex)
        {
            // Every other exception ends here, including a cancellation the client's abort did not
            // cause, and becomes a scrubbed 400.
            _logger.LogError(ex, "CsvStrip.GetStrip failed for {Root}/{Path}", rootName, relativePath);
            return BadRequestScrub(ex.Message);
        }
    }

    /// <summary>
    /// A target is named by a line, a row or both; when both are given, both are forwarded and the
    /// service decides between them.
    /// </summary>
    [HttpGet("locate")]
    [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
    public async Task<IActionResult> Locate(
        [FromQuery] string rootName,
        [FromQuery] string relativePath,
        [FromQuery] int headerLine = 0,
        [FromQuery] int skipLines  = 0,
        [FromQuery] long? line     = null,
        [FromQuery] long? row      = null,
        [FromQuery] string ifProjectDirectory = null)
    {
        try
        {
            // Checked before path resolution, so a request with neither parameter is refused
            // without touching the file system.
            if (line == null && row == null)
                return BadRequestScrub("Either line or row is required");
            if (!TryResolveFile(rootName, relativePath, ifProjectDirectory, out string absPath, out object refusal))
                return Refused(refusal);

            headerLine = Math.Max(0, headerLine);
            skipLines  = Math.Max(0, skipLines);
            // Clamped to 0..int.MaxValue before the int cast, so line=-5 becomes 0 and
            // line=5000000000 becomes 2147483647 instead of wrapping to a negative number.
            int? byLine = line == null ? null : (int)Math.Clamp(line.Value, 0L, int.MaxValue);
            int? byRow  = row  == null ? null : (int)Math.Clamp(row.Value,  0L, int.MaxValue);

            CsvLocateResult result = await _strips.LocateAsync(absPath, headerLine, skipLines, byLine, byRow,
                HttpContext.RequestAborted);
            if (result == null)
                return BadRequest(FileRefusals.PathNotFound(_roots, relativePath, "File"));
            // A negative Row from the service means it found no data row, and is answered with 404
            // rather than 400.
            if (result.Row < 0)
                return NotFoundScrub($"No data rows in: {relativePath}");

            return Ok(new LocateDto { Row = result.Row, Line = result.Line, Parsing = result.Parsing });
        }
        catch (OperationCanceledException) when (HttpContext.RequestAborted.IsCancellationRequested)
        {
            // As in GetStrip, an aborted client gets an empty result with no body.
            return new EmptyResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CsvStrip.Locate failed for {Root}/{Path}", rootName, relativePath);
            return BadRequestScrub(ex.Message);
        }
    }

    // ---- Widget configuration (sidecar) ----

    [HttpGet("config")]
    [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
    public IActionResult GetConfig(
        [FromQuery] string rootName,
        [FromQuery] string relativePath,
        [FromQuery] string ifProjectDirectory = null)
    {
        try
        {
            // No scan, so the CSV need not exist yet — a configuration may be read for a file
            // that is about to be written.
            if (!TryResolveSidecar(rootName, relativePath, ifProjectDirectory, requireCsv: false,
                    PathAccess.Read, out _, out string sidecarPath, out object refusal))
                return Refused(refusal);

            // A missing sidecar is not an error: the answer is 200 with Exists false and Config
            // null.
            if (!System.IO.File.Exists(sidecarPath))
                return Ok(new ConfigDto { Exists = false, Config = null });

            string text;
            // Opened with read, write and delete sharing, the same sharing the CSV reader uses, so
            // this read does not ask for exclusive access to the sidecar.
            using (FileStream stream = new FileStream(sidecarPath, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                text = reader.ReadToEnd();

            JsonElement config;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(text, LenientJson);
                // Clone copies the root element out of the document, so it stays usable after the
                // using declaration disposes the JsonDocument and its pooled memory.
                config = doc.RootElement.Clone();
            }
            catch (JsonException ex)
            {
                // Only a parse failure gets this message, which carries the parser's own error
                // text and is still scrubbed.
                return BadRequestScrub($"Sidecar is not valid JSON: {ex.Message}");
            }

            return Ok(new ConfigDto { Exists = true, Config = config });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CsvStrip.GetConfig failed for {Root}/{Path}", rootName, relativePath);
            return BadRequestScrub(ex.Message);
        }
    }

    /// <summary>
    /// requireCsv is true for this endpoint, so a configuration can be stored only beside a CSV
    /// that already exists.
    /// </summary>
    [HttpPut("config")]
    public IActionResult PutConfig(
        [FromBody] ConfigRequest request,
        [FromQuery] string ifProjectDirectory = null)
    {
        // These two checks sit outside the try, so they answer without logging.
        if (request == null)
            return BadRequest(new { success = false, message = "Missing request body" });
        // A body with no config property leaves Config at its default, whose ValueKind is
        // Undefined; an explicit JSON null arrives as ValueKind Null and is stored.
        if (request.Config.ValueKind == JsonValueKind.Undefined)
            return BadRequest(new { success = false, message = "config is required" });

        try
        {
            // With requireCsv true, this write is checked through TryHoldUnderRoot with Write
            // access, not through TryHoldEntryUnderRoot.
            if (!TryResolveSidecar(request.RootName, request.RelativePath, ifProjectDirectory,
                    requireCsv: true, PathAccess.Write, out _, out string sidecarPath, out object refusal))
                return Refused(refusal);

            // A directory sitting at the sidecar path throws here; the catch below answers it with 400.
            System.IO.File.WriteAllText(sidecarPath,
                JsonSerializer.Serialize(request.Config, IndentedJson), Utf8NoBom);
            // WriteAllText has already replaced any earlier sidecar content completely.
            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CsvStrip.PutConfig failed for {Root}/{Path}", request.RootName, request.RelativePath);
            return BadRequestScrub(ex.Message);
        }
    }

    /// <summary>
    /// The CSV is not required here, so a sidecar whose CSV has been removed can still be deleted.
    /// </summary>
    [HttpDelete("config")]
    public IActionResult DeleteConfig(
        [FromQuery] string rootName,
        [FromQuery] string relativePath,
        [FromQuery] string ifProjectDirectory = null)
    {
        try
        {
            if (!TryResolveSidecar(rootName, relativePath, ifProjectDirectory, requireCsv: false,
                    PathAccess.Write, out _, out string sidecarPath, out object refusal))
                return Refused(refusal);

            // Deleting a sidecar that does not exist still reports success, so repeating a delete
            // gives the same answer.
            if (System.IO.File.Exists(sidecarPath))
                System.IO.File.Delete(sidecarPath);
            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CsvStrip.DeleteConfig failed for {Root}/{Path}", rootName, relativePath);
            return BadRequestScrub(ex.Message);
        }
    }

    // ---- Helpers ----

    private static List<int> ParseColumns(string columns)
    {
        // Entries are split on commas and trimmed; only non-negative integers not seen before are
        // kept, in first-seen order, so " 3, x,-1,3,0" yields [3, 0].
        List<int> result = new List<int>();
        // Null, empty or whitespace-only input means no columns are selected.
        if (string.IsNullOrWhiteSpace(columns))
            return result;

        foreach (string part in columns.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (int.TryParse(part, out int index) && index >= 0 && !result.Contains(index))
                result.Add(index);
        return result;
    }

    private bool TryResolveRoot(string rootName, string ifProjectDirectory,
        out string rootDir, out object refusal)
    {
        string message;
        ProjectRootMoved moved;
        if (_roots.TryResolveRoot(rootName, ifProjectDirectory, out rootDir, out message, out moved))
        {
            refusal = null;
            return true;
        }
        // The resolver's moved-project record is preferred when it returns one; otherwise a root
        // refusal is built from the resolver's message.
        refusal = moved != null ? (object)moved : FileRefusals.ForRoot(_roots, rootName, message);
        return false;
    }

    /// <summary>
    /// Answer a refusal with its own status. A moved project root answers through
    /// <see cref="ProjectRootMoved.ToResult"/>; any other refusal is a 400.
    /// </summary>
    private IActionResult Refused(object refusal)
    {
        // Refusals come in two shapes: a ProjectRootMoved answers with a result it builds itself,
        // and any other object is sent as the body of a 400.
        return refusal is ProjectRootMoved moved ? moved.ToResult() : BadRequest(refusal);
    }

    private bool TryResolveAbsolutePath(string rootDir, string relativePath, PathAccess access,
        out string absolutePath, out object refusal)
    {
        absolutePath = null;
        refusal = null;
        try
        {
            // An empty or whitespace path means the root directory itself.
            string rel = string.IsNullOrWhiteSpace(relativePath) ? "." : relativePath;
            // Backslashes become slashes and leading slashes are removed, so "\logs\a.csv" and
            // "/logs/a.csv" both resolve under the root and not as rooted paths that would make
            // Path.Combine ignore rootDir.
            rel = rel.Replace('\\', '/').TrimStart('/');
            // A path made only of slashes, such as "//", trims to empty and becomes the root.
            if (rel.Length == 0)
                rel = ".";

            // GetFullPath collapses ".." segments before the containment check, so the check sees
            // the real target.
            string candidate = Path.GetFullPath(Path.Combine(rootDir, rel));
            // The root is normalized the same way, so both sides of the check are in the same
            // form.
            string rootFull  = Path.GetFullPath(rootDir);

            // A path like ../../../secret must not reach a file outside this project.
            if (!_roots.TryHoldUnderRoot(rootFull, candidate, access, out PathRefusal rejection))
            {
                refusal = _roots.PathRefusalBody(rejection, relativePath,
                    FileRefusals.PathOutsideRoot("Path escapes the root directory"));
                return false;
            }

            absolutePath = candidate;
            return true;
        }
        catch (Exception ex)
        {
            // Any exception thrown here, such as one from GetFullPath, becomes a plain refusal and
            // does not reach the endpoint's catch.
            refusal = FileRefusals.Plain(_roots, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Each step's refusal is returned as soon as that step fails; a directory at the path fails
    /// File.Exists and is reported as not found.
    /// </summary>
    private bool TryResolveFile(string rootName, string relativePath, string ifProjectDirectory,
        out string absolutePath, out object refusal)
    {
        absolutePath = null;
        if (!TryResolveRoot(rootName, ifProjectDirectory, out string rootDir, out refusal))
            return false;
        if (!TryResolveAbsolutePath(rootDir, relativePath, PathAccess.Read, out absolutePath, out refusal))
            return false;
        if (!System.IO.File.Exists(absolutePath))
        {
            refusal = FileRefusals.PathNotFound(_roots, relativePath, "File");
            return false;
        }
        return true;
    }

    // The CSV itself need not exist unless requireCsv is set: a configuration may concern a file
    // that is about to be created.
    private bool TryResolveSidecar(string rootName, string relativePath, string ifProjectDirectory,
        bool requireCsv, PathAccess access, out string csvPath, out string sidecarPath, out object refusal)
    {
        csvPath     = null;
        sidecarPath = null;
        if (!TryResolveRoot(rootName, ifProjectDirectory, out string rootDir, out refusal))
            return false;
        // The CSV path is always checked with Read access; the requested access applies only to
        // the sidecar check below.
        if (!TryResolveAbsolutePath(rootDir, relativePath, PathAccess.Read, out csvPath, out refusal))
            return false;
        if (requireCsv && !System.IO.File.Exists(csvPath))
        {
            refusal = FileRefusals.PathNotFound(_roots, relativePath, "File");
            return false;
        }

        string candidate = csvPath + ConfigSuffix;
        PathRefusal rejection;
        // A write whose CSV need not exist, which here is DeleteConfig, checks the sidecar with
        // TryHoldEntryUnderRoot; every other case uses TryHoldUnderRoot with the requested access.
        bool held = access == PathAccess.Write && !requireCsv
            ? _roots.TryHoldEntryUnderRoot(rootDir, candidate, out rejection)
            : _roots.TryHoldUnderRoot(rootDir, candidate, access, out rejection);

        if (!held)
        {
            // The refusal names the relative sidecar path and never the absolute one.
            refusal = _roots.PathRefusalBody(rejection, relativePath + ConfigSuffix,
                FileRefusals.PathOutsideRoot("Path escapes the root directory"));
            return false;
        }

        sidecarPath = candidate;
        return true;
    }

    /// <summary>
    /// Absolute paths in exception text are rewritten to file-name-only for privacy (per project rule).
    /// Delegates to <see cref="NamedRootResolver.ScrubAbsolutePaths"/>; kept here because the
    /// endpoints call it unqualified.
    /// </summary>
    private string ScrubAbsolutePaths(string message)
    {
        return _roots.ScrubAbsolutePaths(message);
    }

    /// <summary>BadRequest does not scrub the message it is handed; every 400 here goes through
    /// this so an exception carrying a path cannot escape unredacted.</summary>
    private BadRequestObjectResult BadRequestScrub(string message)
    {
        // Every 400 body has the same shape, success false with a scrubbed message, whatever the
        // source of the message.
        return BadRequest(new { success = false, message = ScrubAbsolutePaths(message) });
    }

    /// <summary>NotFound does not scrub either.</summary>
    private NotFoundObjectResult NotFoundScrub(string message)
    {
        return NotFound(new { success = false, message = ScrubAbsolutePaths(message) });
    }

    public class SchemaDto
    {
        /// <summary>
        /// Success defaults to true, so an answer built from this DTO carries success true,
        /// matching the success field that error bodies carry.
        /// </summary>
        public bool Success { get; set; } = true;
        public string Delimiter { get; set; }
        public int HeaderLine { get; set; }
        public int SkipLines { get; set; }
        public long FileLength { get; set; }
        public List<ColumnDto> Columns { get; set; } = new();
        public int SuggestedXColumn { get; set; }
        public List<string> SampleLines { get; set; } = new();
    }

    public class ColumnDto
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        public CsvTimeFormat? TimeFormat { get; set; }
        public string Sample { get; set; }
    }

    public class StripDto
    {
        public bool Success { get; set; } = true;
        public long Generation { get; set; }
        public int RowCount { get; set; }
        public bool Parsing { get; set; }
        public bool Complete { get; set; }
        public CsvTimeFormat XFormat { get; set; }
        public int Begin { get; set; }
        public int End { get; set; }
        public int RowsPerBucket { get; set; }
        public bool IsBucketed { get; set; }
        /// <summary>
        /// Xs, Rows and Lines default to empty arrays, so an unset field is serialized as [] and
        /// not null.
        /// </summary>
        public double[] Xs { get; set; } = Array.Empty<double>();
        public int[] Rows { get; set; } = Array.Empty<int>();
        public int[] Lines { get; set; } = Array.Empty<int>();
        public List<StripItemDto> Items { get; set; } = new();
    }

    public class StripItemDto
    {
        public int Column { get; set; }
        public string Name { get; set; }
        public int ParsedRows { get; set; }
        /// <summary>Per-bucket minimum, aligned with Xs.</summary>
        public double[] Min { get; set; } = Array.Empty<double>();
        /// <summary>Per-bucket maximum, aligned with Xs.</summary>
        public double[] Max { get; set; } = Array.Empty<double>();
    }

    public class LocateDto
    {
        public bool Success { get; set; } = true;
        /// <summary>
        /// Row and Line come from the service's CsvLocateResult; a negative Row is answered with
        /// 404 before this DTO is built.
        /// </summary>
        public int Row { get; set; }
        public int Line { get; set; }
        public bool Parsing { get; set; }
    }

    public class ConfigDto
    {
        public bool Success { get; set; } = true;
        /// <summary>
        /// Exists separates a missing sidecar from one that was found; when it is false, Config is
        /// null.
        /// </summary>
        public bool Exists { get; set; }
        /// <summary>Whatever the client wrote; the server keeps no schema for it.</summary>
        public JsonElement? Config { get; set; }
    }

    public class ConfigRequest
    {
        public string RootName { get; set; }
        public string RelativePath { get; set; }
        /// <summary>Whatever the client wants remembered. The server stores it verbatim.</summary>
        public JsonElement Config { get; set; }
    }
}
