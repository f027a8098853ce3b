/*
 * Exposes HTTP endpoints that read and change the current project's ClStrip display window (begin,
 * end, absolute end) and its selected and entered steps. Each request fetches the strip from
 * LocalProjectService. A missing strip, missing body or thrown exception comes back as a 200
 * response with hasStrip false and an error, never as an HTTP error status. Wheel, pan and
 * zoom-range either work on step indices directly or go through the strip's chart time range. The
 * time path falls back to step mode when the shown time span is empty. Window changes run under
 * one static lock, and each window endpoint returns the resulting window and position count.
 */
using Hi.MachiningProcs;
using Hi.MachiningSteps;
using Hi.NcParsers;
using Hi.Numerical;
using Hi.Numerical.StepSelectionUtils;
using Hi.Parallels;
using Microsoft.AspNetCore.Mvc;

namespace SyleMex_webservice.Execution;

/// <summary>
/// The web interface of the shared <see cref="Hi.CutterLocations.ClStrips.ClStrip"/>
/// selection state: the current project's strip, the displayed segment and the selected
/// or entered step.
/// </summary>
[ApiController]
[Route("api/execution/cl-strip")]
public class ClStripController : ControllerBase
{
  /// <summary>
  /// Chooses how x fractions from the client are read: IndexByStep applies them to step indices,
  /// IndexByTime to the shown time span. The DTOs default to IndexByTime when the field is omitted.
  /// </summary>
  public enum XValueCategory
  {
    IndexByStep,
    IndexByTime
  }

  private readonly LocalProjectService _projectService;
  private readonly ClStripBroadcastService _broadcast;
  private readonly ILogger<ClStripController> _logger;

  /// <summary>
  /// The static helpers have no instance to pass as the change sender, so they pass this type
  /// object. SetDispRange, SelectStep and EnterStep pass the controller instance instead.
  /// </summary>
  private static readonly object Sender = typeof(ClStripController);
  /// <summary>
  /// Static because ASP.NET Core creates a controller per request, so an instance lock would not
  /// serialize concurrent window edits. It guards only the window endpoints; SelectStep and
  /// EnterStep run without it.
  /// </summary>
  private static readonly object WindowLock = new object();

  public ClStripController(
    LocalProjectService projectService, 
    ClStripBroadcastService broadcast,
    ILogger<ClStripController> logger)
  {
    _projectService = projectService;
    _broadcast = broadcast;
    _logger = logger;
  }

  /// <summary>
  /// The current display range and step selection, with the broadcast physics revision.
  /// </summary>
  [HttpGet("range")]
  public IActionResult GetRange()
  {
    try
    {
      // Falls back to 0 when no broadcast service is injected, and is reported even when there is
      // no strip.
      var physicsRevision = _broadcast?.PhysicsRevision ?? 0;
      var clStrip = _projectService?.ClStrip;
      // With no strip, dispEnd -1 and zero counts describe an empty window so the client needs no
      // separate null handling.
      if (clStrip == null)
        return Ok(new {
          hasStrip = false, dispBegin = 0, dispEnd = -1, absDispEnd = 0, stripPosesCount = 0,
          selectedIndex = (int?)null, enteredIndex = (int?)null, physicsRevision });

      var selectedPos = clStrip.GetSelectedPos();
      var enteredPos = clStrip.GetEnteredPos();
      return Ok(new
      {
        hasStrip = true,
        dispBegin = clStrip.GetDispBegin(),
        dispEnd = clStrip.GetDispEnd(),
        absDispEnd = clStrip.AbsDispEnd,
        stripPosesCount = clStrip.StripPosesCount,
        selectedIndex = selectedPos?.Index,
        enteredIndex = enteredPos?.Index,
        physicsRevision
      });
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Error getting ClStrip range");
      return Ok(new { hasStrip = false, error = ex.Message });
    }
  }

  /// <summary>
  /// Sets the displayed segment by its integer indices.
  /// </summary>
  [HttpPost("disp-range")]
  public IActionResult SetDispRange([FromBody] DispRangeDto? dto)
  {
    try
    {
      var clStrip = _projectService?.ClStrip;
      if (clStrip == null || dto == null)
        return Ok(new { hasStrip = false, error = "No strip or empty body" });

      lock (WindowLock)
      {
        // Begin is set before end, and only the end setter receives PinEnd. The values go to the
        // strip unclamped; any range checks are left to the strip's setters.
        clStrip.SetDispBegin(dto.DispBegin, this);
        clStrip.SetDispEnd(dto.DispEnd, this, dto.PinEnd);
        return Ok(new
        {
          hasStrip = true,
          dispBegin = clStrip.GetDispBegin(),
          dispEnd = clStrip.GetDispEnd(),
          absDispEnd = clStrip.AbsDispEnd,
          stripPosesCount = clStrip.StripPosesCount
        });
      }
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Error setting ClStrip disp-range");
      return Ok(new { hasStrip = false, error = ex.Message });
    }
  }

  /// <summary>
  /// Zoom by a wheel detent at the wheel position (0 = range begin ... 1 = range end).
  /// </summary>
  [HttpPost("wheel")]
  public IActionResult Wheel([FromBody] WheelDto? dto)
  {
    try
    {
      var clStrip = _projectService?.ClStrip;
      if (clStrip == null || dto == null)
        return Ok(new { hasStrip = false, error = "No strip or empty body" });

      // Out-of-range input is clamped: the wheel position to [0, 1] and the scale to [0.05, 20].
      // In the formulas below, a scale below 1 narrows the window (zoom in) and above 1 widens it.
      var xPos = Math.Clamp(dto.XPositionPercentage, 0, 1);
      var scale = Math.Max(0.05, Math.Min(20, dto.Scale));
      lock (WindowLock)
      {
        if (dto.XValueCategory == XValueCategory.IndexByTime)
          ApplyWheelByTime(clStrip, scale, xPos);
        else
          ApplyWheelByStep(clStrip, scale, xPos);
        return Ok(new
        {
          hasStrip = true,
          dispBegin = clStrip.GetDispBegin(),
          dispEnd = clStrip.GetDispEnd(),
          absDispEnd = clStrip.AbsDispEnd,
          stripPosesCount = clStrip.StripPosesCount
        });
      }
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Error applying ClStrip wheel");
      return Ok(new { hasStrip = false, error = ex.Message });
    }
  }

  /// <summary>
  /// Pan by a fraction of the shown range.
  /// </summary>
  [HttpPost("pan")]
  public IActionResult Pan([FromBody] PanDto? dto)
  {
    try
    {
      var clStrip = _projectService?.ClStrip;
      if (clStrip == null || dto == null)
        return Ok(new { hasStrip = false, error = "No strip or empty body" });

      lock (WindowLock)
      {
        // Offsets below 1e-6 leave the window unchanged, but the current window is still returned.
        if (Math.Abs(dto.XOffsetPercentage) >= 1e-6)
        {
          if (dto.XValueCategory == XValueCategory.IndexByTime)
            ApplyPanByTime(clStrip, dto.XOffsetPercentage);
          else
            ApplyPanByStep(clStrip, dto.XOffsetPercentage);
        }
        return Ok(new
        {
          hasStrip = true,
          dispBegin = clStrip.GetDispBegin(),
          dispEnd = clStrip.GetDispEnd(),
          absDispEnd = clStrip.AbsDispEnd,
          stripPosesCount = clStrip.StripPosesCount
        });
      }
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Error applying ClStrip pan");
      return Ok(new { hasStrip = false, error = ex.Message });
    }
  }

  /// <summary>
  /// Zoom to the range between the two positions (0 = range begin ... 1 = range
  /// end).
  /// </summary>
  [HttpPost("zoom-range")]
  public IActionResult ZoomRange([FromBody] ZoomRangeDto? dto)
  {
    try
    {
      var clStrip = _projectService?.ClStrip;
      if (clStrip == null || dto == null)
        return Ok(new { hasStrip = false, error = "No strip or empty body" });

      // The two positions may arrive in either order; min and max sort them before clamping to [0,
      // 1].
      var x0 = Math.Clamp(Math.Min(dto.X0Percentage, dto.X1Percentage), 0, 1);
      var x1 = Math.Clamp(Math.Max(dto.X0Percentage, dto.X1Percentage), 0, 1);
      lock (WindowLock)
      {
        // A span under 1e-4, such as a click without a drag, changes nothing.
        if (x1 - x0 >= 1e-4)
        {
          if (dto.XValueCategory == XValueCategory.IndexByTime)
            ApplyZoomRangeByTime(clStrip, x0, x1);
          else
            ApplyZoomRangeByStep(clStrip, x0, x1);
        }
        return Ok(new
        {
          hasStrip = true,
          dispBegin = clStrip.GetDispBegin(),
          dispEnd = clStrip.GetDispEnd(),
          absDispEnd = clStrip.AbsDispEnd,
          stripPosesCount = clStrip.StripPosesCount
        });
      }
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Error applying ClStrip zoom-range");
      return Ok(new { hasStrip = false, error = ex.Message });
    }
  }

  /// <summary>
  /// Displays the touch or feature segment that holds a step: the whole segment becomes
  /// the display range.
  /// </summary>
  [HttpPost("select-feature-segment")]
  public IActionResult SelectFeatureSegment([FromBody] FeatureSegmentDto? dto)
  {
    try
    {
      var clStrip = _projectService?.ClStrip;
      if (clStrip == null || dto == null)
        return Ok(new { hasStrip = false, error = "NoStrip",
          message = "No strip or empty body" });

      var options = FeatureSegmentOptions.Default;
      // Only a finite gap length overrides the default; null, NaN and infinities keep
      // FeatureSegmentOptions.Default.
      if (dto.GapLength_mm is double gapLength && double.IsFinite(gapLength))
        options = options with { GapLength_mm = gapLength };

      // JSON can carry any integer for an enum, so values that are not declared
      // FeatureSegmentBoundary members are rejected with NoBoundary.
      if (!Enum.IsDefined(typeof(FeatureSegmentBoundary), dto.Boundary))
        return Ok(new { hasStrip = false, error = "NoBoundary",
          message = $"{(int)dto.Boundary} is no feature segment boundary (Touch 0, Feature 1)" });

      // The anchor step is validated up front, so that the step error messages do not
      // depend on a feature segment being found.
      var count = clStrip.StripPosesCount;
      if (dto.StepIndex is not int stepIndex || stepIndex < 0 || stepIndex >= count)
        return Ok(new { hasStrip = false, error = "NoStep", stripPosesCount = count,
          message = $"Step {dto.StepIndex?.ToString() ?? "null"} is no position of the strip ({count} positions)" });

      // Filled through ref only when TryGetFeatureSegment succeeds.
      FeatureSegment segment = default;
      if (!FeatureSegmentSelector.TryGetFeatureSegment(clStrip, stepIndex, dto.Boundary,
        options, ref segment))
      {
        // Why no segment: the positions are read under the strip lock of the reader.
        bool stepExists, stepBuilt;
        // After a failed lookup, the step is re-read to tell the client why. NoStep means the
        // position is absent, StepNotBuiltYet means it has no machining step, and NoSegment means
        // neither of those applies.
        using (ReaderWriterLockUtil.ReadLock(clStrip.StripPosesClearLock))
        {
          // Re-read under the lock because the strip may have changed since the count used for the
          // first check.
          count = clStrip.StripPoses.Count;
          var stripPos = clStrip.GetStripPos(stepIndex, true);
          stepExists = stripPos != null;
          stepBuilt = stripPos?.MachiningStep != null;
        }
        if (!stepExists)
          return Ok(new { hasStrip = false, error = "NoStep", stripPosesCount = count,
            message = $"Step {stepIndex} is no position of the strip ({count} positions)" });
        if (!stepBuilt)
          return Ok(new { hasStrip = false, error = "StepNotBuiltYet", stripPosesCount = count,
            message = $"Step {stepIndex} is not built yet" });
        return Ok(new { hasStrip = false, error = "NoSegment", stripPosesCount = count,
          message = $"No {dto.Boundary} segment holds step {stepIndex}" });
      }

      lock (WindowLock)
      {
        // The found segment becomes the window, with the end pinned (true), using the type-level
        // sender.
        clStrip.SetDispBegin(segment.Begin, Sender);
        clStrip.SetDispEnd(segment.End, Sender, true);

        // The lines of the strip positions bounding the segment. The positions are read
        // under the strip lock of the reader.
        object? beginLine, endLine;
        int dispBegin, dispEnd, absDispEnd;
        // Window values and boundary lines are read together under the read lock so the response
        // describes one consistent state.
        using (ReaderWriterLockUtil.ReadLock(clStrip.StripPosesClearLock))
        {
          count = clStrip.StripPoses.Count;
          dispBegin = clStrip.GetDispBegin();
          dispEnd = clStrip.GetDispEnd();
          absDispEnd = clStrip.AbsDispEnd;
          beginLine = LineOf(clStrip.GetStripPos(segment.Begin, true)?.MachiningStep);
          // The code treats segment.End as exclusive: it is the display end, and End - 1 is its
          // last position.
          endLine = LineOf(clStrip.GetStripPos(segment.End - 1, true)?.MachiningStep);
        }

        return Ok(new
        {
          hasStrip = true,
          dispBegin,
          dispEnd,
          absDispEnd,
          stripPosesCount = count,
          segmentBegin = segment.Begin,
          segmentEnd = segment.End,
          anchorStepIndex = segment.AnchorStepIndex,
          boundary = segment.Boundary,
          segmentBeginLine = beginLine,
          segmentEndLine = endLine
        });
      }
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Error selecting a ClStrip feature segment");
      // Unlike the other endpoints, this one returns a fixed message instead of the exception
      // text.
      return Ok(new { hasStrip = false, error = "Error",
        message = "The feature segment could not be selected" });
    }
  }

  /// <summary>
  /// The client-shaped description of the NC source line of a machining step, or null.
  /// </summary>
  private static object? LineOf(MachiningStep? step)
  {
    // Returns null when there is no step or its command sentence has no first indexed file line. A
    // non-null line implies a non-null sentence, which is what the later sentence! relies on.
    var sentence = step?.SourceCommand?.GetSentence();
    var line = sentence?.FirstIndexedFileLine;
    if (step == null || line == null)
      return null;
    // blockEndLine is one past lineIndex; for example, lineIndex 41 gives blockEndLine 42.
    return new
    {
      stepIndex = step.StepIndex,
      sentenceIndex = step.SentenceIndex,
      fileIndex = line.FileIndex,
      lineIndex = line.LineIndex,
      blockEndLine = line.LineIndex + 1,
      filePath = line.FilePath,
      blockText = sentence!.BlockText
    };
  }

  private static void ApplyZoomRangeByStep(Hi.CutterLocations.ClStrips.ClStrip clStrip,
    double x0, double x1)
  {
    var dispBegin = clStrip.GetDispBegin();
    var absDispEnd = clStrip.AbsDispEnd;
    // The fractions apply to the span from dispBegin to AbsDispEnd, at least 1. Example: begin
    // 100, end 300, x0 0.25, x1 0.5 gives len 200, newBegin 150, newEnd 200. A rounded width of 0
    // is widened to 1.
    var len = Math.Max(1, absDispEnd - dispBegin);
    int newBegin = dispBegin + (int)Math.Round(len * x0);
    int newEnd = dispBegin + (int)Math.Round(len * x1);
    if (newEnd - newBegin < 1)
      newEnd = newBegin + 1;
    clStrip.SetDispSegment(newBegin, newEnd, Sender);
  }

  private static void ApplyZoomRangeByTime(Hi.CutterLocations.ClStrips.ClStrip clStrip,
    double x0, double x1)
  {
    // Leaves the window unchanged when no time range can be found. A degenerate range (end not
    // after begin) is handled in step indices instead.
    if (!TryGetShownTimeRange(clStrip, out var tBegin, out var tEnd))
      return;
    if (tEnd <= tBegin)
    {
      ApplyZoomRangeByStep(clStrip, x0, x1);
      return;
    }
    // Both fractions map into the shown time span, and the result goes back to a display segment
    // through ShowTimeRange.
    var rangeBegin = Hi.Geom.MathUtil.Interpolate(tBegin, tEnd, x0);
    var rangeEnd = Hi.Geom.MathUtil.Interpolate(tBegin, tEnd, x1);
    if (rangeEnd <= rangeBegin)
      return;
    ShowTimeRange(clStrip, rangeBegin, rangeEnd, tEnd);
  }

  private static void ApplyWheelByStep(Hi.CutterLocations.ClStrips.ClStrip clStrip,
    double scale, double xPos)
  {
      var dispBegin = clStrip.GetDispBegin();
      var absDispEnd = clStrip.AbsDispEnd;
      // The step under the cursor is the fixed point and both ends scale their distance to it.
      // Example: begin 100, end 300, xPos 0.5 gives anchor 200; scale 0.5 gives newBegin 150 and
      // newEnd 250.
      var dispRange = Math.Max(1, absDispEnd - dispBegin);
      int stepAtX0 = dispBegin + (int)Math.Round(dispRange * xPos);
      int newBegin = (int)Math.Round((dispBegin - stepAtX0) * scale) + stepAtX0;
      int newEnd = (int)Math.Round((absDispEnd - stepAtX0) * scale) + stepAtX0;
      // Keeps at least one step shown when rounding or a small scale collapses the window.
      if (newEnd - newBegin < 1)
        newEnd = newBegin + 1;
      clStrip.SetDispSegment(newBegin, newEnd, Sender);
  }

  private static void ApplyWheelByTime(Hi.CutterLocations.ClStrips.ClStrip clStrip,
    double scale, double xPos)
  {
    if (!TryGetShownTimeRange(clStrip, out var tBegin, out var tEnd))
      return;
    if (tEnd <= tBegin)
    {
      ApplyWheelByStep(clStrip, scale, xPos);
      return;
    }
    // Same anchor scaling as the step version, done on timecodes; x0 here is a time, not a
    // fraction.
    var x0 = Hi.Geom.MathUtil.Interpolate(tBegin, tEnd, xPos);
    var newBegin = (tBegin - x0) * scale + x0;
    var newEnd = (tEnd - x0) * scale + x0;
    if (newEnd <= newBegin)
      return;
    ShowTimeRange(clStrip, newBegin, newEnd, tEnd);
  }

  private static void ApplyPanByStep(Hi.CutterLocations.ClStrips.ClStrip clStrip,
    double xOffsetPercentage)
  {
      var dispBegin = clStrip.GetDispBegin();
      var absDispEnd = clStrip.AbsDispEnd;
      var dispRange = absDispEnd - dispBegin;
      // The sign is inverted, so a positive offset moves the window toward lower indices. The
      // magnitude is 2 × width × |offset|, at least 1. Example: width 200, offset 0.1 gives delta
      // -40, so 100..300 becomes 60..260.
      int delta = -Math.Sign(xOffsetPercentage)
        * Math.Max((int)Math.Round(Math.Abs(2 * dispRange * xOffsetPercentage)), 1);
      int newBegin = dispBegin + delta;
      int newEnd = absDispEnd + delta;
      int stripPosesCount = clStrip.StripPosesCount;
      // At either edge the shift is cut short but the width is kept. Example: begin 20, end 220,
      // delta -40 gives begin 0 and end 200. The end is capped at StripPosesCount the same way.
      if (delta < 0 && newBegin < 0)
      {
        newBegin = 0;
        newEnd = absDispEnd + (newBegin - dispBegin);
      }
      else if (delta > 0 && newEnd > stripPosesCount)
      {
        newEnd = stripPosesCount;
        newBegin = dispBegin + (newEnd - absDispEnd);
      }
      else if (delta == 0)
      {
        return;
      }
      clStrip.SetDispBegin(newBegin, Sender);
      clStrip.SetDispEnd(newEnd, Sender);
  }

  private static void ApplyPanByTime(Hi.CutterLocations.ClStrips.ClStrip clStrip,
    double xOffsetPercentage)
  {
    if (!TryGetShownTimeRange(clStrip, out var tBegin, out var tEnd))
      return;
    if (tEnd <= tBegin)
    {
      ApplyPanByStep(clStrip, xOffsetPercentage);
      return;
    }
    // The new start is taken at fraction -2·offset of the shown time span, matching the step pan's
    // sign and factor. The width is kept.
    var tStart = Hi.Geom.MathUtil.Interpolate(tBegin, tEnd, -xOffsetPercentage * 2);
    var range = tEnd - tBegin;
    var newEnd = tStart + range;
    if (newEnd <= tStart)
      return;
    ShowTimeRange(clStrip, tStart, newEnd, tEnd);
  }

  /// <summary>
  /// The shown time range; false if no valid range exists.
  /// </summary>
  private static bool TryGetShownTimeRange(Hi.CutterLocations.ClStrips.ClStrip clStrip,
    out TimeSpan tBegin, out TimeSpan tEnd)
  {
    // The chart range is refreshed from the current display segment before it is read as the shown
    // time range.
    clStrip.UpdateChartRangeByDispSegment();
    TimeSpan? tStart;
    TimeSpan? tLast;
    int dispBegin, dispEnd;
    using (ReaderWriterLockUtil.ReadLock(clStrip.StripPosesClearLock))
    {
      dispBegin = clStrip.GetDispBegin();
      dispEnd = clStrip.AbsDispEnd;
      // Times of the first and last shown positions; the last uses AbsDispEnd - 1 because the end
      // is exclusive.
      tStart = clStrip.GetStripPos(dispBegin, true)?.GetLastTime(true);
      tLast = clStrip.GetStripPos(dispEnd - 1, true)?.GetLastTime(true);
      // If only the first time is missing, the scan starts no lower than FirstStepIndexLowerBound.
      // It takes the EndTimecode of the first later position that has a machining step.
      if (tStart == null && tLast != null)
      {
        for (var i = Math.Max(dispBegin + 1, clStrip.FirstStepIndexLowerBound);
          i < dispEnd; i++)
        {
          var step = clStrip.GetStripPos(i, true)?.MachiningStep;
          if (step is not null)
          {
            tStart = step.EndTimecode;
            break;
          }
        }
      }
    }
    // Chart range values win. Position times are the fallback and zero is the last resort. The
    // method still reports false unless both position times were found.
    tBegin = clStrip.ChartRange.min ?? tStart ?? TimeSpan.Zero;
    tEnd = clStrip.ChartRange.max ?? tLast ?? TimeSpan.Zero;
    return tStart != null && tLast != null;
  }

  private static void ShowTimeRange(Hi.CutterLocations.ClStrips.ClStrip clStrip,
    TimeSpan tNewBegin, TimeSpan tNewEnd, TimeSpan tShownEnd)
  {
    // The requested times are written into the chart range and passed through LimitChartRange. The
    // display segment is then derived back from it, with the previously shown end passed along.
    clStrip.ChartRange.min = tNewBegin;
    clStrip.ChartRange.max = tNewEnd;
    clStrip.LimitChartRange(false);
    clStrip.UpdateDispSegmentByChartRange(Sender, tShownEnd);
  }

  /// <summary>
  /// Sets/clears the selected step.
  /// </summary>
  [HttpPost("select-step")]
  public IActionResult SelectStep([FromBody] StepIndexDto? dto)
  {
    try
    {
      var clStrip = _projectService?.ClStrip;
      if (clStrip == null || dto == null)
        return Ok(new { hasStrip = false, error = "No strip or empty body" });

      // A null StepIndex clears the selection. The response reports the index of the position
      // actually set, which is null when GetStripPos returned nothing.
      var pos = dto.StepIndex is int index ? clStrip.GetStripPos(index, false) : null;
      clStrip.SetSelectedPos(pos, this);
      return Ok(new { hasStrip = true, selectedIndex = pos?.Index });
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Error selecting step");
      return Ok(new { hasStrip = false, error = ex.Message });
    }
  }

  /// <summary>
  /// Sets/clears the entered step; the selected step stays untouched.
  /// </summary>
  [HttpPost("enter-step")]
  public IActionResult EnterStep([FromBody] StepIndexDto? dto)
  {
    try
    {
      var clStrip = _projectService?.ClStrip;
      if (clStrip == null || dto == null)
        return Ok(new { hasStrip = false, error = "No strip or empty body" });

      // Same as SelectStep, but only the entered position changes.
      var pos = dto.StepIndex is int index ? clStrip.GetStripPos(index, false) : null;
      clStrip.SetEnteredPos(pos, this);
      return Ok(new { hasStrip = true, enteredIndex = pos?.Index });
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Error entering step");
      return Ok(new { hasStrip = false, error = ex.Message });
    }
  }

  /// <summary>
  /// Raw window indices; nothing here clamps them or checks that DispBegin is below DispEnd.
  /// </summary>
  public class DispRangeDto
  {
    public int DispBegin { get; set; }
    public int DispEnd { get; set; }
    public bool PinEnd { get; set; }
  }

  /// <summary>
  /// Scale multiplies distances to the wheel position; it is clamped to [0.05, 20] by Wheel.
  /// </summary>
  public class WheelDto
  {
    public double Scale { get; set; }
    public double XPositionPercentage { get; set; }
    public XValueCategory XValueCategory { get; set; } = XValueCategory.IndexByTime;
  }

  public class PanDto
  {
    /// <summary>
    /// A fraction of the shown range; positive values move the window toward earlier steps or
    /// times.
    /// </summary>
    public double XOffsetPercentage { get; set; }
    public XValueCategory XValueCategory { get; set; } = XValueCategory.IndexByTime;
  }

  public class ZoomRangeDto
  {
    /// <summary>
    /// Fractions of the shown range in either order; they are sorted and clamped by ZoomRange.
    /// </summary>
    public double X0Percentage { get; set; }
    public double X1Percentage { get; set; }
    public XValueCategory XValueCategory { get; set; } = XValueCategory.IndexByTime;
  }

  public class FeatureSegmentDto
  {
    /// <summary>
    /// The anchor step.
    /// </summary>
    public int? StepIndex { get; set; }
    /// <summary>0 (touch segment) or 1 (feature segment)</summary>
    public FeatureSegmentBoundary Boundary { get; set; }
    /// <summary>the gap length in mm, or null for the default</summary>
    public double? GapLength_mm { get; set; }
  }

  public class StepIndexDto
  {
    /// <summary>
    /// Null clears the selected or entered step.
    /// </summary>
    public int? StepIndex { get; set; }
  }
}
