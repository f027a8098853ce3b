using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.MachiningProcs;
using Hi.MillingForces.Fittings;
using Hi.MillingForces.Training;
using Microsoft.AspNetCore.Mvc;

namespace SyleMex_webservice.Execution;

[ApiController]
[Route("api/Execution")]
public class RunOutputController : ControllerBase
{
private LocalProjectService LocalProjectService { get; }
private ExecutionStatusService ExecutionStatusService { get; }
private ILogger<RunOutputController> Logger { get;}

public RunOutputController(LocalProjectService localProjectService, ExecutionStatusService executionStatusService, ILogger<RunOutputController> logger)
	{
		LocalProjectService = localProjectService;
		ExecutionStatusService = executionStatusService;
		Logger = logger;
	}

	[HttpGet("messages")]
	public IActionResult GetMessages(
		[FromQuery] string? kinds = null,
		[FromQuery] string? severities = null,
		[FromQuery] string? minSeverity = null,
		[FromQuery] string? categories = null,
		[FromQuery] string? contains = null,
		[FromQuery] string? idPrefix = null,
		[FromQuery] int? sinceIndex = null,
		[FromQuery] int tail = 100,
		[FromQuery] int head = 0,
		// Step and sentence range filters.
		[FromQuery] int? stepMin = null, [FromQuery] int? stepMax = null,
		[FromQuery] int? sentenceMin = null, [FromQuery] int? sentenceMax = null)
	{
		try
		{
			// Which subsystem's output to query. Default = every kind.
			// Validated against the wire list (AllKinds).
			var kindList = string.IsNullOrWhiteSpace(kinds)
				? AllKinds
				: kinds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
					.Select(k => k.ToLowerInvariant()).Distinct().ToArray();
			// kinds are lowercased before this check, so "ncManip" from a client matches
			// "ncmanip". A list of only commas leaves kindList empty and returns every section as
			// null.
			var unknown = kindList.Except(AllKinds).ToList();
			if (unknown.Count > 0)
				return Ok(new { success = false, message = $"Unknown kinds: {string.Join(",", unknown)}. Valid: shell, nc, step, ncManip." });
			if (sinceIndex != null && kindList.Length != 1)
				return Ok(new { success = false, message = "sinceIndex requires exactly one kind (append indices are per-sink)." });

			// Enum filters: CSV names, OR within a set; a bad name → success:false.
			if (!TryParseEnumSet<Severity>(severities, out var severitySet, out var sevErr))
				return Ok(new { success = false, message = sevErr });
			if (!TryParseEnumSet<Category>(categories, out var categorySet, out var catErr))
				return Ok(new { success = false, message = catErr });

			Severity? severityFloor = null;
			if (!string.IsNullOrWhiteSpace(minSeverity))
			{
				if (!Enum.TryParse<Severity>(minSeverity, ignoreCase: true, out var floor))
					return Ok(new { success = false, message = $"Unknown minSeverity '{minSeverity}'. Valid: {string.Join(", ", Enum.GetNames<Severity>())}." });
				severityFloor = floor;
			}

			// Clamp the response window so the payload stays bounded.
			tail = Math.Clamp(tail, 0, 1000);
			head = Math.Clamp(head, 0, 1000);
			// A step range excludes the shell, nc and ncManip sections, and a sentence range
			// excludes only shell.
			bool anchorsRestrictToStep = stepMin != null || stepMax != null;
			bool anchorsRestrictToNcOrStep = sentenceMin != null || sentenceMax != null;

			object? shellSection = null, ncSection = null, stepSection = null, ncManipSection = null;
			if (kindList.Contains("shell"))
			{
				var shellProgress = LocalProjectService.ShellProgress;
				// With no shell session the section is empty and sessionActive is false.
				var shell = shellProgress == null ? new List<IMessage>() : new SynList<IMessage>(shellProgress.Messages).Data;
				// Shell messages carry no step or sentence; any range filter excludes them.
				shellSection = BuildSection(shell, sinceIndex, tail, head,
					(_, m) => !anchorsRestrictToStep && !anchorsRestrictToNcOrStep && MessageMatches(m, idPrefix: idPrefix, contains: contains, severityFloor: severityFloor, severitySet: severitySet, categorySet: categorySet),
					SessionSinkDtoMapper.ToShellDto,
					sessionActive: shellProgress != null);
			}
			if (kindList.Contains("nc"))
			{
				// NC diagnostics are filtered by sentence range only; a step range excludes them.
				var (_, ncFiltered) = SessionSinkDtoMapper.SnapshotTail(
					LocalProjectService.NcDiagnosticProgress.Diagnostics, int.MaxValue);
				// Only the messages are kept, and BuildSection numbers them by their position in
				// this list.
				var ncSnapshot = ncFiltered.Select(t => t.Item2).ToList();
				ncSection = BuildSection(ncSnapshot, sinceIndex, tail, head,
					(_, d) => !anchorsRestrictToStep && MessageMatches(d, idPrefix: idPrefix, contains: contains, severityFloor: severityFloor, severitySet: severitySet, categorySet: categorySet) && InRange(d.SentenceIndex, sentenceMin, sentenceMax),
					SessionSinkDtoMapper.ToNcDto);
			}
			if (kindList.Contains("step"))
			{
				var stepSnapshot = new SynList<StepDiagnostic>(LocalProjectService.StepDiagnosticProgress.Messages).Data;
				stepSection = BuildSection(stepSnapshot, sinceIndex, tail, head,
					(_, d) => MessageMatches((IMessage)d, idPrefix: idPrefix, contains: contains, severityFloor: severityFloor, severitySet: severitySet, categorySet: categorySet) && InRange(d.StepIndex, stepMin, stepMax) && InRange(d.SentenceCarrier?.SentenceIndex ?? -1, sentenceMin, sentenceMax),
					SessionSinkDtoMapper.ToStepDto);
			}
			if (kindList.Contains("ncmanip"))
			{
				// Same filtering and mapping as the NC case, over the NC-manipulation sink.
				var (_, ncManipFiltered) = SessionSinkDtoMapper.SnapshotTail(
					LocalProjectService.NcManipulationDiagnosticProgress.Diagnostics, int.MaxValue);
				var ncManipSnapshot = ncManipFiltered.Select(t => t.Item2).ToList();
				ncManipSection = BuildSection(ncManipSnapshot, sinceIndex, tail, head,
					(_, d) => !anchorsRestrictToStep && MessageMatches(d, idPrefix: idPrefix, contains: contains, severityFloor: severityFloor, severitySet: severitySet, categorySet: categorySet) && InRange(d.SentenceIndex, sentenceMin, sentenceMax),
					SessionSinkDtoMapper.ToNcDto);
			}

			// Status is read after the sections are built, so it can be newer than the messages.
			var status = ExecutionStatusService.GetCurrentStatus();
			return Ok(new
			{
				success = true,
				runId = status.RunId,
				instanceId = status.InstanceId,
				executionStatus = status.ExecutionStatus,
				shell = shellSection,
				nc = ncSection,
				step = stepSection,
				ncManip = ncManipSection,
			});
		}
		catch (Exception ex)
		{
			Logger.LogError(ex, "Error querying run messages");
			// Unexpected errors return 400, while bad input above returns 200 with success false.
			return BadRequest(new { success = false, message = ex.Message });
		}
	}

	/// <summary>
	/// The wire kinds the response sections are derived from.
	/// </summary>
	private static readonly string[] AllKinds = ["shell", "nc", "step", "ncmanip"];

	// Tail-window + sinceIndex-refresh projection shared by every section.
	//   head>0: stream from the stable index-0 anchor, first `head` matches, no tail (expand-upward).
	//   sinceIndex: matched with original index > sinceIndex, oldest-first; tail caps the chunk.
	//   else: last `tail` matches, bottom-anchored.
	// Each entry carries its stable ordinal index for client-side dedup.
	private static object BuildSection<T>(IReadOnlyList<T> snapshot, int? sinceIndex, int tail, int head, Func<int, T, bool> match, Func<int, T, object> toDto, bool? sessionActive = null)
	{
		// Indices are positions in this snapshot, so they stay stable only while the sink is
		// append-only. With sinceIndex, matched counts only entries after that index.
		var matched = new List<(int index, T msg)>();
		for (int i = 0; i < snapshot.Count; i++)
			if ((sinceIndex == null || i > sinceIndex.Value) && match(i, snapshot[i]))
				matched.Add((i, snapshot[i]));

		// head takes priority over sinceIndex, and neither applies tail. For example, with 10
		// matches, tail 3 and no head or sinceIndex, 7 are skipped and the last three are
		// returned. tail 0 returns none, though matched still reports 10.
		IEnumerable<(int index, T msg)> window = head > 0
			? matched.Take(head)
			: sinceIndex != null
				? matched.Take(tail)
				: matched.Skip(Math.Max(0, matched.Count - tail));

		var dtos = window.Select(t => toDto(t.index, t.msg)).ToList<object>();
		// total counts the whole snapshot before filtering. matched is taken after the sinceIndex
		// cut and the filter, and returned is taken after windowing.
		return new { total = snapshot.Count, matched = matched.Count, returned = dtos.Count, messages = dtos, sessionActive };
	}

	/// <summary>
	/// Parses a comma-separated enum filter (blank → null = ALL = unfiltered). A bad token → error
	/// message string (the endpoint echoes it as success:false, the wire's usual bad-input shape).
	/// </summary>
	private static bool TryParseEnumSet<TEnum>(string? csv, out HashSet<TEnum>? set, out string? error) where TEnum : struct, Enum
	{
		// Both outs are set before the blank-input return, which gives a null set meaning no
		// filter.
		set = null; error = null;
		if (string.IsNullOrWhiteSpace(csv)) return true;
		// The set is created for any non-blank input, so a value of only commas such as ",,"
		// leaves it empty, and an empty set then rejects every message instead of passing all.
		set = new HashSet<TEnum>();
		foreach (var token in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			if (!Enum.TryParse<TEnum>(token, ignoreCase: true, out var value))
			{ error = $"Unknown {typeof(TEnum).Name} '{token}'. Valid: {string.Join(", ", Enum.GetNames<TEnum>())}."; return false; }
			set.Add(value);
		}
		return true;
	}

	/// <summary>
	/// Applies the severity, category, id-prefix and text filters to one message; a null filter passes all.
	/// </summary>
	private static bool MessageMatches(IMessage m, string? idPrefix, string? contains, Severity? severityFloor, HashSet<Severity>? severitySet, HashSet<Category>? categorySet)
	{
		var severity = m.GetSeverity();
		if (severitySet != null && !severitySet.Contains(severity))
			return false;
		// This compares enum values, so the floor depends on Severity's declaration order. When
		// severities is also given, a message must pass both.
		if (severityFloor != null && severity < severityFloor.Value)
			return false;
		if (categorySet != null && !categorySet.Contains(m.GetCategory()))
			return false;
		// An empty idPrefix still drops messages whose id is null.
		if (idPrefix != null && (m.GetId() == null || !m.GetId().StartsWith(idPrefix, StringComparison.OrdinalIgnoreCase)))
			return false;
		// An empty contains string matches any message that has a non-null id, notification or
		// detail text.
		if (contains != null
			&& !(m.GetId()?.Contains(contains, StringComparison.OrdinalIgnoreCase) ?? false)
			&& !(m.GetNotification()?.Contains(contains, StringComparison.OrdinalIgnoreCase) ?? false)
			&& !(m.GetDetail()?.ToString()?.Contains(contains, StringComparison.OrdinalIgnoreCase) ?? false))
			return false;
		return true;
	}

	[HttpGet("last-train-result")]
	public IActionResult GetLastTrainResult()
	{
		try
		{
			var result = LocalProjectService.LastMillingParaTrainResult;
			if (result == null)
				return Ok(new { success = false, message = "No milling-para training has completed in this service lifetime." });
			return Ok(new { success = true, fittingReport = result });
		}
		catch (Exception ex)
		{
			Logger.LogError(ex, "Error getting last train result");
			return BadRequest(new { success = false, message = ex.Message });
		}
	}

	// Setup-angle estimation results of the last run in this service lifetime.
	[HttpGet("last-setup-angle-estimate")]
	public IActionResult GetLastSetupAngleEstimate([FromQuery] bool full = false)
	{
		try
		{
			var online = LocalProjectService.LastSetupAngleOnlineResult;
			var reports = LocalProjectService.LastSetupAngleReports;
			if (online == null && reports == null)
				return Ok(new { success = false, message = "No setup-angle estimation has run in this service lifetime." });
			// An empty list keeps reports without estimates in the output, each projected with a
			// null estimate.
			var estimates = LocalProjectService.LastSetupAngleEstimates ?? new List<SetupAngleEstimate>();
			// full=false (the default) drops each report's Steps/Curve/FourierFitCurve lists; full=true keeps them.
			// online is null when no online run has completed.
			return Ok(new
			{
				success = true,
				online = online == null ? null : ProjectOnline(online, full),
				reports = (reports ?? new List<SetupAngleReport>()).Select(report =>
				{
					// Only the first estimate with the report's ToolId is used, so duplicate tool
					// ids share it.
					var estimate = estimates.FirstOrDefault(e => e.ToolId == report.ToolId);
					// A report counts as from the online run only if its estimate is the same
					// object as the online estimate.
					return ProjectReport(report, estimate, SetupAngleEstimation.MaxScatterToApply_deg, full, fromOnlineRun: estimate != null && ReferenceEquals(estimate, online?.Estimate));
				}).ToList(),
			});
		}
		catch (Exception ex)
		{
			Logger.LogError(ex, "Error getting last setup-angle estimate");
			return BadRequest(new { success = false, message = ex.Message });
		}
	}

	/// <summary>Projects one report (with its estimate, if any) into its wire/UI shape.</summary>
	private object ProjectReport(SetupAngleReport report, SetupAngleEstimate estimate, double maxScatter_deg, bool full, bool fromOnlineRun)
	{
		// The live tool's current setup angle, when the tool house holds a milling tool for this id.
		double? liveSetupAngle_deg = LocalProjectService.MachiningToolHouse is { } toolHouse
			&& toolHouse.TryGetValue(report.ToolId, out var liveMachiningTool)
			&& liveMachiningTool is Hi.Milling.MillingTools.MillingTool liveMillingTool
				? liveMillingTool.SetupAngle_deg : null;
		return new
		{
			toolId = report.ToolId,
			stepCurrentBinary = liveSetupAngle_deg,
			angle_deg = report.Angle_deg,
			period_deg = report.Period_deg,
			scaleFixed = report.ScaleFixed,
			alternativeAngle_deg = report.AlternativeAngle_deg,
			succeeded = report.Succeeded,
			// Accepted when the report succeeded and the estimate has no apply refusal.
			accepted = report.Succeeded && estimate != null && SetupAngleEstimation.GetApplyRefusal(estimate, maxScatter_deg) == null,
			// Null = row applies.
			refusalReason = estimate == null ? null : SetupAngleEstimation.GetApplyRefusal(estimate, maxScatter_deg),
			fromOnlineRun,
			note = report.Note,
			report = full ? report : report with { Steps = Array.Empty<SetupAngleStepEstimate>(), Curve = Array.Empty<SetupAngleReportCurvePoint>(), FourierFitCurve = Array.Empty<SetupAngleReportCurvePoint>() },
		};
	}

	/// <summary>The stored report at this estimate's position in the last run's lists, or null when
	/// the lists are missing, differ in length, or do not hold the estimate.</summary>
	private SetupAngleReport StoredReportOf(SetupAngleEstimate estimate)
	{
		var estimates = LocalProjectService.LastSetupAngleEstimates;
		var reports = LocalProjectService.LastSetupAngleReports;
		// Reports and estimates are paired by position, so unequal lengths mean no pairing can be
		// trusted.
		if (estimates == null || reports == null || reports.Count != estimates.Count) return null;
		// The lookup uses reference identity, so an equal but separate estimate object is not
		// found.
		var index = estimates.FindIndex(e => ReferenceEquals(e, estimate));
		return index >= 0 ? reports[index] : null;
	}

	/// <summary>
	/// Projects the last online run into its wire shape: request, contact window, mapped step count,
	/// the estimate's report, the apply outcome and the recompute outcome.
	/// </summary>
	private object ProjectOnline(SetupAngleOnlineResult result, bool full)
	{
		var request = result.Request;
		var window = result.Window;
		var recompute = result.Recompute;
		// When no stored report pairs with the estimate, one is built from the estimate and
		// request. The scatter limit falls back to the default when there is no request.
		return new
		{
			request = request == null ? null : new { request.ToolId, request.ContactSeconds, request.ShotRelFile, sampleFlags = request.SampleFlags.ToString(), request.ApplyToTool, request.OutlierRatio, knownPara = request.KnownPara?.Name, request.DstRelFile, maxScatterToApply_deg = request.MaxScatterToApply_deg },
			window = window == null ? null : new { resolvedToolId = window.ResolvedToolId, firstStepIndex = window.FirstStepIndex, lastStepIndex = window.LastStepIndex, touchedStepNum = window.TouchedStepNum, accumulatedSeconds = window.Accumulated.TotalSeconds, reached = window.Reached },
			mappedStepNum = result.MappedStepNum,
			report = result.Estimate == null ? null : ProjectReport(StoredReportOf(result.Estimate) ?? SetupAngleReport.From(result.Estimate, request?.KnownPara?.Name, request?.SampleFlags ?? default(SampleFlag), request?.OutlierRatio ?? 0d), result.Estimate, request?.MaxScatterToApply_deg ?? SetupAngleEstimation.MaxScatterToApply_deg, full, fromOnlineRun: true),
			applied = result.Applied,
			appliedDelta_deg = result.AppliedDelta_deg,
			refusalReason = result.RefusalReason,
			recompute = recompute == null ? null : new { outcome = recompute.Outcome.ToString(), beginStepIndex = recompute.BeginStepIndex, endStepIndex = recompute.EndStepIndex, forceStepCount = recompute.ForceStepCount, briefRebuiltStepCount = recompute.BriefRebuiltStepCount, seqStepCount = recompute.SeqStepCount, thermalSkippedForSomeTool = recompute.ThermalSkippedForSomeTool },
			note = result.Note,
		};
	}

	/// <summary>
	/// Both bounds are inclusive, and min greater than max matches nothing.
	/// </summary>
	private static bool InRange(int value, int? min, int? max) =>
		(min == null || value >= min.Value) && (max == null || value <= max.Value);
}
