using Hi;
using Hi.Common;
using Hi.Geom;
using Hi.MachiningProcs;
using Hi.MachiningSteps;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.NcWriteback;
using Hi.NcParsers.Syntaxs;
using Hi.Parallels;
using Hi.SqliteUtils;
using SyleMex_webservice.Common;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
namespace SyleMex_webservice.Execution;

[ApiController]
[Route("api/[controller]")]
public class NcProgramController : ControllerBase
{
	private ILogger<NcProgramController> Logger { get; }
	private LocalProjectService ProjectService { get; }
	private NcProgramRegistryService Registry { get; }
	private NamedRootResolver Roots { get; }

	public NcProgramController
	(
		ILogger<NcProgramController> logger,
		LocalProjectService projectService,
		NcProgramRegistryService registry,
		NamedRootResolver roots
	)
	{
		Logger = logger;
		ProjectService = projectService;
		Registry = registry;
		Roots = roots;
	}

	/// <summary>Project NC file tree. Uses the recorded result under review when there is one, otherwise the registry.</summary>
	[HttpGet("files")]
	public IActionResult GetFiles()
	{
		var review = ProjectService.NcResultReview;
		// A result under review takes precedence over the registry here and in the other lookups.
		if (review != null)
			return Ok(new
			{
				success = true,
				HasProject = ProjectService.MachiningProject != null,
				HasData = review.NcFiles.Count > 0,
				Files = ReviewedFileTreeDto(review)
			});
		return Ok(new
		{
			success = true,
			HasProject = ProjectService.MachiningProject != null,
			HasData = Registry.HasData,
			Files = Registry.GetFileTree()
		});
	}

	/// <summary>File lines for editor. Line-by-line, offset + count (zero-based)</summary>
	[HttpPost("file-lines")]
	public IActionResult GetFileLines([FromQuery] string path, [FromQuery] int offset = 0, [FromQuery] int count = 400, [FromQuery] string? ifProjectDirectory = null)
	{
		if (string.IsNullOrEmpty(path)) return Ok(new { success = false, message = "path is required" });
		if (!Roots.TryResolveProjectRelative(path, ifProjectDirectory, out var fullPath, out var moved, out var error))
		{
			// A moved result is returned before the inline NC fallback is tried.
			if (moved != null)
				return moved.ToResult();
			var inlineText = Registry.GetInlineNcText(path);
			if (inlineText != null) return InlineLines(inlineText, offset, count);
			return BadRequest(error);
		}

		// If the file is not on disk, inline NC text for the path is used. Otherwise the answer is
		// success with no data, not an error.
		if (!System.IO.File.Exists(fullPath))
		{
			// By content for inline NC
			var inlineText = Registry.GetInlineNcText(path);
			if (inlineText != null) return InlineLines(inlineText, offset, count);
			return Ok(new { success = true, HasData = false, totalLines = 0, offset, lines = Array.Empty<string>() });
		}
		// A negative offset becomes 0, and count is held to 0..2000. For example, count 5000
		// returns at most 2000 lines.
		offset = Math.Max(0, offset);
		count = Math.Clamp(count, 0, 2000);
		string[] allLines;
		try
		{
			// Cached by path + mtime. Reading and splitting the entire file (easily 10K+ lines for large NC) on every page
			// is a big cost. Cache a few recently opened files, keeping them valid with the file mtime.
			allLines = GetCachedLines(fullPath);
		}
		catch (Exception ex)
		{
			Logger.LogError(ex, "Reading NC file lines failed: {Path}", fullPath);
			return Ok(new { success = false, message = "Error reading file: " + ex.Message });
		}
		// An offset past the end gives an empty window, while totalLines still reports the full
		// length.
		var window = allLines.Skip(offset).Take(count);
		return Ok(new { success = true, HasData = true, totalLines = allLines.Length, offset, lines = window });
	}

	/// <summary>Same as GetFileLines for inline NC</summary>
	private IActionResult InlineLines(string ncText, int offset, int count)
	{
		// "\r\n" comes first so it splits as one break, not two. With StringSplitOptions.None,
		// text ending in a newline gives a last empty line, which counts in totalLines.
		var lines = ncText.Split(["\r\n", "\r", "\n"], StringSplitOptions.None);
		offset = Math.Max(0, offset);
		count = Math.Clamp(count, 0, 2000);
		return Ok(new { success = true, inline = true, HasData = true, totalLines = lines.Length, offset, lines = lines.Skip(offset).Take(count) });
	}

	/// <summary>Cache of the last 4 read files: (path, mtime (UTC), lines), most recently used first. Locked since requests run on several threads.</summary>
	private static readonly object LineCacheGate = new();
	private static readonly List<(string Path, DateTime MTime, string[] Lines)> LineCache = [];

	private static string[] GetCachedLines(string fullPath)
	{
		// The stamp is read before the file is read. If the file changes during the read, the
		// entry keeps the older stamp, so the next request misses and reads it again instead of
		// serving the changed file's lines under the new stamp.
		var stamp = System.IO.File.GetLastWriteTimeUtc(fullPath);
		lock (LineCacheGate)
		{
			// A hit needs the same path, compared case-insensitively, and the same stamp. An entry
			// with an older stamp for the same path is never matched again and only leaves the
			// cache by aging out of the last four places.
			var index = LineCache.FindIndex(e => string.Equals(e.Path, fullPath, StringComparison.OrdinalIgnoreCase) && e.MTime == stamp);
			if (index >= 0)
			{
				var hit = LineCache[index];
				LineCache.RemoveAt(index);
				LineCache.Insert(0, hit);
				return hit.Lines;
			}
		}
		// The file is read outside the lock so slow IO does not block other requests. Two requests
		// that miss together may both insert the same file, and the lookup then uses the first
		// entry it finds.
		var lines = System.IO.File.ReadAllLines(fullPath); 
		lock (LineCacheGate)
		{
			LineCache.Insert(0, (fullPath, stamp, lines));
			// The last entry is the least recently used, since hits are moved to the front.
			if (LineCache.Count > 4) LineCache.RemoveAt(LineCache.Count - 1);
		}
		return lines;
	}

	/// <summary>Line marks (sentence and step range per line) of a file within a line range.</summary>
	[HttpGet("line-marks")]
	public IActionResult GetLineMarks([FromQuery] int fileIndex, [FromQuery] int lineBegin = 0, [FromQuery] int lineEnd = int.MaxValue)
	{
		var review = ProjectService.NcResultReview;
		if (review != null)
			return Ok(new
			{
				success = true,
				Marks = ReviewedLineMarks(review, fileIndex, lineBegin, lineEnd)
			});
		return Ok(new { success = true, Marks = Registry.GetLineMarks(fileIndex, lineBegin, lineEnd) });
	}

	/// <summary>SyntaxPiece found by sentence index or by file line, with its JSON, the previous piece, its source line and its step range.</summary>
	[HttpGet("syntax-piece")]
	public IActionResult GetSyntaxPiece([FromQuery] int? sentenceIndex = null, [FromQuery] int? fileIndex = null, [FromQuery] int? lineIndex = null)
	{
		var review = ProjectService.NcResultReview;
		if (review != null)
			return GetReviewedSyntaxPiece(review, fileIndex, lineIndex);
		SyntaxPiece? piece = null;
		if (sentenceIndex.HasValue)
			piece = Registry.GetPieceBySentence(sentenceIndex.Value);
		else if (fileIndex.HasValue && lineIndex.HasValue)
			piece = Registry.GetPieceByLine(fileIndex.Value, lineIndex.Value);
		if (piece == null)
			return Ok(new { success = true, HasData = false });

		var (pieceJson, pieceParseError) = SerializePiece(piece);
		var sentence = piece.Sentence;
		var fileLine = sentence?.FirstIndexedFileLine;
		var prev = Registry.GetPreviousPiece(piece);
		string? prevJson = prev != null ? SerializePiece(prev).Json : null;
		// The piece's own step range is preferred, then the whole sentence's range. endStep below
		// is Last + 1 (exclusive): steps 10..12 give startStep 10 and endStep 13. Without a range,
		// both are -1.
		var stepRange = Registry.GetStepsOfPiece(piece) ?? Registry.GetStepsOfSentence(piece.SentenceIndex);
		// Without a source line, the pass is (-1, 0).
		var pass = fileLine != null ? Registry.GetPass(fileLine.FileIndex) : (Index: -1, Count: 0);
		var call = Registry.GetCallSections(piece);
		// Runner and controller brand of the play
		var (playRunner, playBrand) = GetPlaySource();
		var modulo = RotaryReadout.ModuloAxes(ProjectService);
		return Ok(new
		{
			success = true,
			HasData = true,
			Sn = piece.SentenceIndex,
			blockText = sentence?.BlockText,
			filePath = fileLine?.FilePath,
			fileIndex = fileLine?.FileIndex ?? -1,
			lineIndex = fileLine?.LineIndex ?? -1,
			fileLine = fileLine != null ? fileLine.LineIndex + 1 : 0,
			passIndex = pass.Index,
			totalPasses = pass.Count,
			startStep = stepRange?.First ?? -1,
			endStep = stepRange?.Last + 1 ?? -1,
			pieceJson,
			parseError = pieceParseError,
			prevSn = prev?.SentenceIndex ?? -1,
			prevPieceJson = prevJson,
			programXyz =  GetEffectiveProgramXyz(piece),
			prevProgramXyz = prev is not null ? GetEffectiveProgramXyz(prev) : null,
			hasCall = call != null,
			callSources = call ?? [],
			playRunner,
			playBrand,
			// Rotary axis readouts of the piece and the previous piece
			readout			= RotaryReadout.ReadoutOfPiece(piece.JsonObject, modulo),
			prevReadout		= prev is not null ? RotaryReadout.ReadoutOfPiece(prev.JsonObject, modulo) : null
		});
	}


	/// <summary>Runner ("csv", "clsf", "nc" or null) and controller brand of the play. Without a play, the brand configured on the soft NC runner; both null on failure.</summary>
	private (string? Runner, string? Brand) GetPlaySource()
	{
		try
		{
			var state = ProjectService.MachiningSession?.NcRunnerSessionState;
			var runner = state?.InitializedByNcRunner;
			var dependencyList = state?.EffectiveNcDependencyList;
			if (runner != null && dependencyList != null)
			{
				// The runner is identified by reference against the project's runners. Any other
				// runner gives a null name.
				var runnerName = runner == ProjectService.CsvRunner ? "csv"
						: runner == ProjectService.ClRunner ? "clsf"
						: runner == ProjectService.SoftNcRunner ? "nc" : null;
				// csv and clsf plays report no brand. Otherwise the brand is the first
				// CncBrandDependency.
				var brand = runnerName is "csv" or "clsf" ? null : dependencyList.OfType<CncBrandDependency>().FirstOrDefault()?.Brand;
				return (runnerName, brand);
			}
			// Without an initialized play, the runner is null and the brand is read from the soft
			// NC runner's effective dependencies.
			return (null, ProjectService.SoftNcRunner?.GetEffectiveNcDependencyList()?.OfType<CncBrandDependency>().FirstOrDefault()?.Brand);
		}
		catch (Exception ex)
		{
			// Debug level, since a failure only leaves both fields null.
			Logger.LogDebug(ex, "Reading the play's runner failed");
			return (null, null);
		}
	}


	/// <summary>SyntaxPiece JSON in leaf-compact form ("{}" when it has none). Returns the error message on failure.</summary>
	private (string? Json, string? Error) SerializePiece(SyntaxPiece piece)
	{
		try
		{
			var json = piece.JsonObject?.ToLeafCompactJsonString();
			// A piece without a JsonObject serializes as "{}", and the error is null.
			return (json ?? "{}", null);
		}
		catch (Exception ex)
		{
			Logger.LogWarning(ex, "SyntaxPiece serialization failed (Sn {Sn})", piece.SentenceIndex);
			return (null, ex.Message);
		}
	}

	/// <summary>Effective program position of a SyntaxPiece.</summary>
	private object? GetEffectiveProgramXyz(SyntaxPiece piece)
		=> ProgramXyzAnswer(() => ResolveEffectiveProgramXyz(piece));

	/// <summary>Same for a recorded piece of the result under review</summary>
	private static object? GetReviewedProgramXyz(ReviewedPiece piece)
		=> ProgramXyzAnswer(() => ResolveEffectiveProgramXyzOf(piece, p => p.Json, p => p.Previous()));

	/// <summary>Effective position as response object. Null when there is none, it is not finite, or resolving it fails.</summary>
	private static object? ProgramXyzAnswer(Func<vec3d_t?> resolve)
	{
		try
		{
			var resolved = resolve();
			// All three coordinates must be finite. Any NaN or infinity answers null.
			return resolved is { } xyz && double.IsFinite(xyz.X) && double.IsFinite(xyz.Y) && double.IsFinite(xyz.Z)
					? (object)new { X = xyz.X, Y = xyz.Y, Z = xyz.Z }
					: null;
		}
		catch (Exception) { return null; }
	}

	/// <summary>Effective program position of a registry piece.</summary>
	private vec3d_t? ResolveEffectiveProgramXyz(SyntaxPiece piece)
		=> ResolveEffectiveProgramXyzOf(piece, p => p.JsonObject, Registry.GetPreviousPiece);

	/// <summary>Effective program position: the piece's own ProgramXyz unless it is backfilled. A backfilled or missing one walks back
	/// through previous pieces holding the same position, at most HeldPositionLookback pieces. Falls back to the backfilled value,
	/// then to the machine coordinate transformed back by the inverse of the composed transform.</summary>
	private static vec3d_t? ResolveEffectiveProgramXyzOf<TPiece>(TPiece? piece, Func<TPiece, JsonObject?> jsonOf, Func<TPiece, TPiece?> previousOf) where TPiece : class
	{
		var json = (piece is null) ? null : jsonOf(piece);
		for (var depth = 0; json != null; depth++)
		{
			var re = SoftNcUtil.GetMachineStateVec3d(json, "ProgramXyz") is { IsAllNaN: false } programXyz
				? (vec3d_t?)programXyz : null;
			// A ProgramXyz that is all NaN counts as missing. A value that was not backfilled is
			// final.
			if (re is { } own && !IsBackfilled(json)) return own;
			// Walk back only while the previous piece holds the same position, and for at most
			// HeldPositionLookback (64) steps. piece is not null here because json is only set
			// from a non-null piece.
			if (depth < HeldPositionLookback && previousOf(piece!) is { } prev && jsonOf(prev) is { } prevJson && HoldsPosition(json, prevJson))
			{
				piece = prev;
				json = prevJson;
				continue;
			}
			// No earlier piece holds the same position: keep the backfilled value
			if (re is { } kept) return kept;
			// At this point json may belong to an earlier piece reached by the walk. That piece
			// holds the same position, so its machine coordinate maps back through its own inverse
			// composed transform.
			if (SoftNcUtil.GetMachineStateVec3d(json, "MachineCoordinateState") is { IsAllNaN: false } machine)
				return machine * TransformationUtil.GetComposedTransform(json).GetInverse();
			return null;
		}
		// Reached only when there was no JSON to start from.
		return null;
	}

	/// <summary>Whether ProgramXyz was added by backfill</summary>
	private static bool IsBackfilled(JsonObject json)
		=> json["ProgramXyz"] is JsonObject pxDetail
			&& pxDetail["AddedBy"] is JsonValue pxAdded && pxAdded.TryGetValue<string>(out var pxTag)
			&& pxTag == "Backfill";

	/// <summary>Whether the piece holds the previous piece's position: same machine point and normal per axis, and the same composed transform, within HeldPositionTolerance.</summary>
	private static bool HoldsPosition(JsonObject json, JsonObject previousJson)
	{
		try
		{
			var curDeclared = ProgramXyzUtil.ReadMcXyzabc(json);
			var preDeclared = ProgramXyzUtil.ReadMcXyzabc(previousJson);
			// Only the current point must be finite. NaN axes in the previous piece are handled by
			// SameAxis, which treats NaN as equal only to NaN.
			if (curDeclared is not { } cur || preDeclared is not { } pre || !cur.Point.IsAllFinite) return false;
			for (var axis = 0; axis < 3; axis++)
				if (!SameAxis(cur.Point.At(axis), pre.Point.At(axis)) || !SameAxis(cur.Normal.At(axis), pre.Normal.At(axis))) return false;
			var matrixCur = TransformationUtil.GetComposedTransform(json);
			var matrixPre = TransformationUtil.GetComposedTransform(previousJson);
			return matrixCur.EqualsByTolerance(matrixPre, HeldPositionTolerance);
		}
		catch (Exception) { return false; }
	}

	/// <summary>Same axis value within tolerance (NaN only equals NaN)</summary>
	private static bool SameAxis(double value, double previousValue)
		=> double.IsNaN(value) ? double.IsNaN(previousValue) : Math.Abs(value - previousValue) <= HeldPositionTolerance;

	/// <summary>Maximum number of previous pieces walked back when resolving a held position</summary>
	private const int HeldPositionLookback = 64;

	/// <summary>Tolerance for held position comparisons</summary>
	private const double HeldPositionTolerance = 1e-9;

	/// <summary>Step index → source sentence and line. HasData=false when the step is out of range, not built yet, or has no source line.</summary>
	[HttpGet("sentence-of-step")]
	public IActionResult GetSentenceOfStep([FromQuery] int stepIndex)
	{
		var clStrip = ProjectService.ClStrip;
		if (clStrip == null) return Ok(new { success = true, HasData = false });
		MachiningStep? step;
		int count;
		// Count and element are read under one read lock, so the list cannot be cleared between
		// the bounds check and the access.
		using (clStrip.StripPosesClearLock.ReadLock())
		{
			count = clStrip.StripPoses.Count;
			step = stepIndex >= 0 && stepIndex < count ? clStrip.StripPoses[stepIndex]?.MachiningStep : null;
		}
		var sentence = step?.SourceCommand?.GetSentence();
		var fileLine = sentence?.FirstIndexedFileLine;
		if (step == null || fileLine == null)
		{
			// Report whether the play is still running or locked, so the caller can retry
			var isRunning = StepNotBuiltYet.IsRunning(ProjectService);
			var isLocked = StepNotBuiltYet.IsLocked(ProjectService);
			// Step exists but has no source line. The sentence index is still reported.
			if (step != null) // Step exists but has no source line
				return Ok(new { success = true, HasData = false, stepIndex, sentenceIndex = step.SentenceIndex, strips = count, running = isRunning, locked = isLocked });
			// The index is the next step that is not built yet, so the caller may retry.
			if (StepNotBuiltYet.IsNextIndex(ProjectService, stepIndex, count))
				return Ok(new { success = true, HasData = false, notBuiltYet = true, stepIndex, strips = count, running = isRunning, locked = isLocked });
			return Ok(new { success = true, HasData = false, stepIndex, strips = count, running = isRunning, locked = isLocked });
		}
		return Ok(new
		{
			success = true,
			HasData = true,
			stepIndex = step.StepIndex,
			sentenceIndex = step.SentenceIndex,
			fileIndex = fileLine.FileIndex,
			lineIndex = fileLine.LineIndex,
			fileLine = fileLine.LineIndex + 1,
			filePath = fileLine.FilePath,
			blockText = sentence!.BlockText
		});
	}
	/// <summary>SentenceIndex → step range (Begin, End exclusive) of that sentence. HasData=false when there is none or a result is under review.</summary>
	[HttpGet("steps-of-sentence")]
	public IActionResult GetStepsOfSentence([FromQuery] int sentenceIndex)
	{
		// The registry's step ranges are not used while a result is under review.
		if (ProjectService.NcResultReview != null)
			return Ok(new { success = true, HasData = false });
		var steps = Registry.GetStepsOfSentence(sentenceIndex);
		if (steps is { } range)
			return Ok(new { success = true, HasData = true, beginStep = range.First, endStep = range.Last + 1 });
		return Ok(new { success = true, HasData = false });
	}

	/// <summary>NC conversions of the current session: source file, result file, result piece count and result line count.</summary>
	[HttpGet("conversions")]
	public IActionResult GetConversions()
	{
		var session = ProjectService.MachiningSession;
		var snapshot = SnapshotConversions(session);
		return Ok(new
		{
			success = true,
			hasProject = session != null,
			conversions = snapshot.Select((conversion, index) =>
			{
				// The line count comes from the end line of the last result piece. If that ends at
				// LineIndex 41, there are 42 lines; without a segment, the piece count is used.
				var lastEnd = conversion.DstPieces.Count > 0
						? conversion.DstPieces[^1].Sentence?.CharIndexSegment?.End : null;
				return new
				{
					index,
					srcFile = conversion.SrcFilePath,
					dstFile = conversion.DstFilePath,
					resultPieces = conversion.DstPieces.Count,
					resultLines = lastEnd != null ? lastEnd.LineIndex + 1 : conversion.DstPieces.Count
				};
			}).ToList()
		});
	}

	/// <summary>Links from result NC lines of a conversion to their source pieces, within a result line range.</summary>
	[HttpGet("conversion-dst-links")]
	public IActionResult GetConversionDstLinks([FromQuery] int conversion, [FromQuery] int lineBegin = 0, [FromQuery] int lineEnd = int.MaxValue)
	{
		var ncConversion = SnapshotConversions(ProjectService.MachiningSession).ElementAtOrDefault(conversion);
		if (ncConversion == null)
			return Ok(new { success = true, HasData = false });
		var marks = new List<object>();
		foreach (var dst in ncConversion.DstPieces)
		{
			var segment = dst.Sentence?.CharIndexSegment;
			if (segment?.Begin == null) continue;
			var lineFrom = segment.Begin.LineIndex;
			var lineLen = Math.Max(1, (segment.End?.LineIndex ?? lineFrom) - lineFrom + 1);
			if (lineFrom + lineLen <= lineBegin || lineFrom >= lineEnd) continue;
			var srcPiece = ncConversion.Map.GetSrcPiece(dst.SentenceIndex);
			var srcBegin = srcPiece?.Sentence?.CharIndexSegment?.Begin;
			marks.Add(new
			{
				dstLineFrom = lineFrom,
				dstLineLen = lineLen,
				dstSn = dst.SentenceIndex,
				srcSn = srcPiece?.SentenceIndex ?? -1,
				srcFileIndex = srcBegin?.FileIndex ?? -1,
				srcLineIndex = srcBegin?.LineIndex ?? -1
			});
		}
		return Ok(new { success = true, HasData = true, marks });
	}

	/// <summary>Links from source lines of a file to the result NC lines of a conversion, within a source line range.</summary>
	[HttpGet("conversion-src-links")]
	public IActionResult GetConversionSrcLinks([FromQuery] int conversion, [FromQuery] int fileIndex, [FromQuery] int lineBegin = 0, [FromQuery] int lineEnd = int.MaxValue)
	{
		var ncConversion = SnapshotConversions(ProjectService.MachiningSession).ElementAtOrDefault(conversion);
		if (ncConversion == null)
			return Ok(new { success = true, HasData = false });
		// Result lines of all pieces with the same source line are gathered under that line
		var byLine = new SortedDictionary<int, List<int>>();
		foreach (var dst in ncConversion.DstPieces)
		{
			var src = ncConversion.Map.GetSrcPiece(dst.SentenceIndex);
			var srcBegin = src?.Sentence?.CharIndexSegment?.Begin;
			// The source line must fall in [lineBegin, lineEnd) of the requested file index.
			if (srcBegin == null || srcBegin.FileIndex != fileIndex || srcBegin.LineIndex < lineBegin || srcBegin.LineIndex >= lineEnd) continue;
			var dstLine = dst.Sentence?.CharIndexSegment?.Begin;
			if (dstLine == null) continue;
			if (!byLine.TryGetValue(srcBegin.LineIndex, out var dstLines)) byLine[srcBegin.LineIndex] = dstLines = [];
			dstLines.Add(dstLine.LineIndex);
		}
		var marks = byLine.Select(p => new { srcLineIndex = p.Key, dstLines = p.Value }).ToList();
		return Ok(new { success = true, HasData = true, marks });
	}

	/// <summary>Non-null conversions of the session as a copied list. Empty list when there are none or reading fails.</summary>
	private static List<NcConversion> SnapshotConversions(MachiningSession? session)
	{
		// The copy keeps later enumeration independent of the session's list. Null entries are
		// dropped.
		try { return session?.NcConversions?.Where(c => c != null).ToList() ?? []; } catch { return []; }
	}

	/// <summary>syntax-piece for the recorded result under review, found by file line.</summary>
	private IActionResult GetReviewedSyntaxPiece(NcResultReview review, int? fileIndex, int? lineIndex)
	{
		var pieceId = -1;
		try
		{
			if (fileIndex is not { } file || lineIndex is not { } line) return Ok(new { success = true, HasData = false });
			var ids = review.FindPieceIds(file, line);
			if (ids.Count == 0) return Ok(new { success = true, HasData = false });
			// Only the first piece found at the line is shown.
			pieceId = ids[0];
			if (!review.TryGetSyntaxPiece(ids[0], out var record)) return Ok(new { success = true, HasData = false });
			var piece = new ReviewedPiece(review, ids[0], record);
			var (pieceJson, pieceParseError) = SerializeReviewedPiece(piece);
			// pieceId names the record being read for the log message. It moves to the previous id
			// before that record is read, so a failure there logs the right id.
			pieceId = ids[0] - 1;
			var previous = piece.Previous();
			string? prevJson = previous != null ? SerializeReviewedPiece(previous).Json : null;
			var fileLine = record.Sentence.GetSentence()?.FirstIndexedFileLine;
			var hasStepRange = review.TryGetStepRangeOfPiece(piece.PieceId, out var beginStep, out var endStep);
			// Pass = position of the file index among the entries of the same source file
			var pass = fileLine != null ? ReviewedFileTree.Of(review).PassOf(fileLine.FileIndex) : (passIndex: -1, totalPasses: 0);
			var (playRunner, playBrand) = GetPlaySource();
			var modulo = RotaryReadout.ModuloAxes(ProjectService);
			return Ok(new
			{
				success = true,
				HasData = true,
				Sn = record.SentenceIndex,
				blockText = record.Sentence.BlockText,
				filePath = fileLine?.FilePath,
				fileIndex = fileLine?.FileIndex ?? -1,
				lineIndex = fileLine?.LineIndex ?? -1,
				fileLine = fileLine != null ? fileLine.LineIndex + 1 : 0,
				passIndex = pass.passIndex,
				totalPasses = pass.totalPasses,
				startStep = hasStepRange ? beginStep : -1,
				endStep = hasStepRange ? endStep : -1,
				pieceJson,
				parseError = pieceParseError,
				prevSn = previous?.Record.SentenceIndex ?? -1,
				prevPieceJson = prevJson,
				programXyz = GetReviewedProgramXyz(piece),
				prevProgramXyz = previous is not null ? GetReviewedProgramXyz(previous) : null,
				hasCall = false,
				callSources = Array.Empty<string>(),
				playRunner,
				playBrand,
				readout			= RotaryReadout.ReadoutOfPiece(piece.Json, modulo),
				prevReadout		= previous is not null ? RotaryReadout.ReadoutOfPiece(previous.Json, modulo) : null
			});
		}
		catch (ObjectDisposedException)
		{
			return Ok(new { success = true, HasData = false });
		}
		// Corrupted record data
		catch (InvalidDataException ex)
		{
			Logger.LogWarning(ex, "The recorded SyntaxPiece {PieceId} of the play result under review cannot be read", pieceId);
			return Ok(new { success = true, HasData = false });
		}
	}

	/// <summary>Recorded SyntaxPiece JSON in leaf-compact form. Returns the parse or serialization error on failure.</summary>
	private (string? Json, string? Error) SerializeReviewedPiece(ReviewedPiece piece)
	{
		// Reading Json runs the parse, so it must come before the ParseError check.
		var json = piece.Json; // Parses on first access; a parse failure is kept in ParseError
		if (piece.ParseError != null)
		{
			Logger.LogWarning("The recorded SyntaxPiece {PieceId} (Sn {Sn}) does not parse: {Error}", piece.PieceId, piece.Record.SentenceIndex, piece.ParseError);
			return (null, piece.ParseError);
		}
		try
		{
			var elementJson = json?.ToLeafCompactJsonString();
			return (elementJson ?? "{}", null);
		}
		catch (Exception ex)
		{
			Logger.LogWarning(ex, "Recorded SyntaxPiece serialization failed (piece {PieceId})", piece.PieceId);
			return (null, ex.Message);
		}
	}

	/// <summary>Line marks of the recorded result under review: one mark per line with sentence index and step range.</summary>
	private List<ProgramLineMarkDto> ReviewedLineMarks(NcResultReview review, int fileIndex, int lineBegin, int lineEnd)
	{
		var marks = new List<ProgramLineMarkDto>();
		try
		{
			var lastLine = -1;
			foreach (var address in review.FindPieceAddresses(fileIndex, lineBegin, lineEnd))
			{
				// Only consecutive addresses on the same line collapse, and the first of them
				// gives the line's mark.
				if (address.LineIndex == lastLine) continue; // One mark per line
				lastLine = address.LineIndex;
				var hasStepRange = review.TryGetStepRangeOfPiece(address.PieceId, out var beginStep, out var endStep);
				marks.Add(new ProgramLineMarkDto(address.LineIndex, address.SentenceIndex, hasStepRange ? beginStep : -1, hasStepRange ? endStep : -1));
			}
		}
		catch (ObjectDisposedException) { }
		catch (InvalidDataException ex)
		{
			Logger.LogWarning(ex, "The address index of the play result under review cannot be read (file index {FileIndex}, lines from {LineBegin})", fileIndex, lineBegin);
		}
		return marks;
	}

	/// <summary>File tree of the recorded result under review: one node per source path, one invocation per file index.</summary>
	private List<ProgramFileNodeDto> ReviewedFileTreeDto(NcResultReview review)
	{
		var tree = new List<ProgramFileNodeDto>();
		foreach (var (path, fileIndexes) in ReviewedFileTree.Of(review).Nodes)
		{
			var dto = new ProgramFileNodeDto(path) { Inline = Registry.GetInlineNcText(path) != null };
			for (var p = 0; p < fileIndexes.Count; p++)
				dto.Invocations.Add(new ProgramInvocationDto(fileIndexes[p], p, "", -1, -1, -1));
			tree.Add(dto);
		}
		return tree;
	}

	/// <summary>Source files of a review grouped by path, built once per review.</summary>
	private sealed class ReviewedFileTree
	{
		/// <summary>
		/// Keyed weakly on the review. The tree is built once per review instance, and an entry
		/// does not keep its review alive.
		/// </summary>
		private static readonly ConditionalWeakTable<NcResultReview, ReviewedFileTree> ByReview = new();
		public static ReviewedFileTree Of(NcResultReview review)
			=> ByReview.GetValue(review, static r => new ReviewedFileTree(r.NcFiles));
		/// <summary>Paths in file index order, each with its file indexes (one per pass)</summary>
		public List<(string Path, List<int> FileIndexes)> Nodes { get; } = [];
		private readonly Dictionary<int, (int Node, int Pass)> passOfFileIndex = [];
		private ReviewedFileTree(IReadOnlyList<NcResultSourceFile> files)
		{
			var nodeOfKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			// Ordering by FileIndex makes pass numbers follow file index order.
			foreach (var fl in files.OrderBy(f => f.FileIndex))
			{
				var path = fl.FilePath ?? "";
				// Backslashes are changed to slashes and case is ignored in the key, so "A\b.nc"
				// and "a/B.nc" share one node. The node shows the first path seen.
				var key = path.Replace('\\', '/');
				if (!nodeOfKey.TryGetValue(key, out var node))
				{
					nodeOfKey[key] = node = Nodes.Count;
					Nodes.Add((path, []));
				}
				// The pass is the count before adding. For example, the third file index of a path
				// gets pass 2 and makes totalPasses 3.
				passOfFileIndex[fl.FileIndex] = (node, Nodes[node].FileIndexes.Count);
				Nodes[node].FileIndexes.Add(fl.FileIndex);
			}
		}
		/// <summary>Pass number (0 based) of the file index and the pass count of its path (-1, 0 when unknown)</summary>
		public (int passIndex, int totalPasses) PassOf(int fileIndex)
			=> passOfFileIndex.TryGetValue(fileIndex, out var hit) ? (hit.Pass, Nodes[hit.Node].FileIndexes.Count) : (-1, 0);
	}

	/// <summary>Recorded SyntaxPiece of a review. Its JSON is parsed once on first access.</summary>
	private sealed class ReviewedPiece
	{
		private readonly NcResultReview review;
		private JsonObject? json;
		private bool parsed;
		public ReviewedPiece(NcResultReview review, int pieceId, SyntaxPieceRecord record)
		{
			this.review = review;
			PieceId = pieceId;
			Record = record;
		}
		public int PieceId { get; }
		public SyntaxPieceRecord Record { get; }
		/// <summary>Parse failure reason (null = success / not parsed)</summary>
		public string? ParseError { get; private set; }
		/// <summary>Parsed JSON. Null when not recorded or parsing failed.</summary>
		public JsonObject? Json
		{
			get
			{
				if (parsed) return json;
				// parsed is set first, so a failed parse is not tried again on later reads.
				parsed = true;
				if (!Record.HasJson) return null;
				// A JSON root that is not an object makes AsObject throw, and that message is kept
				// as ParseError.
				try { json = JsonNode.Parse(Record.CompactUtf8Json.Span)?.AsObject(); }
				catch (Exception ex) { ParseError = ex.Message; }
				return json;
			}
		}
		/// <summary>Previous recorded piece; null for the first piece or when it cannot be read</summary>
		public ReviewedPiece? Previous()
			=> PieceId > 0 && review.TryGetSyntaxPiece(PieceId - 1, out var prev)
				? new ReviewedPiece(review, PieceId - 1, prev) : null;
	}
}
