// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.CutterLocations.ClStrips;
using Hi.MachiningSteps;
using Hi.Parallels;

namespace Hi.Numerical.StepSelectionUtils;

/// <summary>What bounds a feature segment of the strip.</summary>
public enum FeatureSegmentBoundary
{
    /// <summary>A touch segment: the run of feed steps between two rapid moves.</summary>
    Touch = 0,
    /// <summary>A feature segment: feed steps joined by rapid moves no longer than the gap length.</summary>
    Feature = 1,
}

/// <summary>The options of a feature segment search.</summary>
/// <param name="GapLength_mm">The longest rapid move that still joins two runs of feed steps into one feature.</param>
public readonly record struct FeatureSegmentOptions(double GapLength_mm)
{
    /// <summary>The default options: a gap length of 5 mm.</summary>
    public static FeatureSegmentOptions Default { get; } = new(5);
}

/// <summary>A segment of the strip: its positions [<see cref="Begin"/>, <see cref="End"/>), the step it was found from and its boundary.</summary>
public struct FeatureSegment
{
    /// <summary>The first position of the segment.</summary>
    public int Begin;

    /// <summary>The position after the segment's last (exclusive).</summary>
    public int End;

    /// <summary>The step the segment was found from.</summary>
    public int AnchorStepIndex;

    /// <summary>What bounds the segment.</summary>
    public FeatureSegmentBoundary Boundary;
}

/// <summary>Finds the segment of the strip that holds a step.</summary>
public static class FeatureSegmentSelector
{
    /// <summary>
    /// Finds the <paramref name="boundary"/> segment that holds the step at <paramref name="stepIndex"/>: the run of
    /// built feed (non-rapid) steps around it, for <see cref="FeatureSegmentBoundary.Feature"/> also across rapid
    /// moves no longer than <see cref="FeatureSegmentOptions.GapLength_mm"/> that lead to further feed steps.
    /// </summary>
    /// <returns>False when the position does not exist, its step is not built or is a rapid move.</returns>
    public static bool TryGetFeatureSegment(ClStrip clStrip, int stepIndex, FeatureSegmentBoundary boundary,
        FeatureSegmentOptions options, ref FeatureSegment segment)
    {
        using (clStrip.StripPosesClearLock.ReadLock())
        {
            var anchor = clStrip.GetStripPos(stepIndex, true)?.MachiningStep;
            if (anchor == null || anchor.IsRapid)
                return false;
            var gap = boundary == FeatureSegmentBoundary.Feature && double.IsFinite(options.GapLength_mm) ? Math.Max(0, options.GapLength_mm) : -1;
            var begin = stepIndex;
            while (Reach(clStrip, begin, -1, gap) is { } next)
                begin = next;
            var end = stepIndex;
            while (Reach(clStrip, end, +1, gap) is { } next)
                end = next;
            segment = new FeatureSegment { Begin = begin, End = end + 1, AnchorStepIndex = stepIndex, Boundary = boundary };
            return true;
        }
    }

    /// <summary>
    /// The feed step next to <paramref name="from"/> in <paramref name="direction"/>: the adjacent one, or past rapid
    /// moves whose summed length stays within <paramref name="gap"/> (a negative gap joins none); null when none.
    /// </summary>
    private static int? Reach(ClStrip clStrip, int from, int direction, double gap)
    {
        var rapidLength = 0.0;
        for (var i = from + direction; clStrip.GetStripPos(i, true)?.MachiningStep is { } step; i += direction)
        {
            if (!step.IsRapid)
                return i;
            rapidLength += (step.Cl - step.BeginCl).Length;
            if (rapidLength > gap)
                return null;
        }
        return null;
    }
}
