// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Geom;
using Hi.Parallels;

namespace Hi.CutterLocations.ClStrips;

public partial class ClStrip
{
    /// <summary>The end times of the built steps of [<paramref name="begin"/>, <paramref name="end"/>) in strip order; the caller holds the read lock.</summary>
    private IEnumerable<(int Index, TimeSpan Time)> TimesIn(int begin, int end)
    {
        for (var i = Math.Max(0, begin); i < Math.Min(end, _poses.Count); i++)
        {
            if (_poses[i].MachiningStep is { } step)
                yield return (i, step.EndTimecode);
        }
    }

    /// <summary>Sets the chart's time range to the end times of the first and the last built steps of the displayed segment (unchanged when it holds none).</summary>
    public void UpdateChartRangeByDispSegment()
    {
        var begin = GetDispBegin();
        var end = AbsDispEnd;
        using (StripPosesClearLock.ReadLock())
        {
            var times = TimesIn(begin, end).ToList();
            if (times.Count == 0)
                return;
            ChartRange.min = times[0].Time;
            ChartRange.max = times[^1].Time;
        }
    }

    /// <summary>
    /// Keeps the chart's time range within the strip's times (the end times of its first and last built steps):
    /// clipped, or with <paramref name="keepLength"/> shifted inside with its length kept as far as the strip allows.
    /// </summary>
    public void LimitChartRange(bool keepLength)
    {
        TimeSpan first, last;
        using (StripPosesClearLock.ReadLock())
        {
            var times = TimesIn(0, _poses.Count).ToList();
            if (times.Count == 0)
                return;
            (first, last) = (times[0].Time, times[^1].Time);
        }
        if (ChartRange.min is not { } min || ChartRange.max is not { } max)
            return;
        if (keepLength)
        {
            var length = max - min;
            if (min < first)
                (min, max) = (first, first + length);
            if (max > last)
                (min, max) = (last - length, last);
        }
        ChartRange.min = min < first ? first : min;
        ChartRange.max = max > last ? last : max;
    }

    /// <summary>
    /// Sets the displayed segment to the positions whose steps end within the chart's time range. The end follows the
    /// strip as it grows when the range reaches <paramref name="tShownEnd"/> and that is the strip's last time.
    /// </summary>
    /// <param name="sender">Who set the segment.</param>
    /// <param name="tShownEnd">The end time the chart showed before the change.</param>
    public void UpdateDispSegmentByChartRange(object? sender, TimeSpan tShownEnd)
    {
        if (ChartRange.min is not { } min || ChartRange.max is not { } max)
            return;
        int begin = -1, end = -1;
        var last = TimeSpan.MinValue;
        using (StripPosesClearLock.ReadLock())
        {
            foreach (var (index, time) in TimesIn(0, _poses.Count))
            {
                if (begin < 0 && time >= min)
                    begin = index;
                if (time <= max)
                    end = index + 1;
                last = time;
            }
        }
        if (begin < 0 || end <= begin)
            return;
        SetDispBegin(begin, sender);
        SetDispEnd(end, sender, max >= tShownEnd && tShownEnd >= last);
    }

    /// <summary>
    /// <paramref name="view"/> with its turn kept, moved and scaled so that the strip's cutter locations, placed by
    /// <paramref name="mat"/>, fill the view; <paramref name="view"/> itself when the strip has no built step.
    /// </summary>
    public mat4d_t GetFittingView(mat4d_t view, mat4d_t mat)
    {
        var box = box3d_t.ReversedPoleBox;
        ExpandToBox3d(ref box);
        if (!box.IsValid)
            return view;
        box = box.GetTransformedBoundingBox(mat);
        var scale = Math.Sqrt(view[0, 0] * view[0, 0] + view[0, 1] * view[0, 1] + view[0, 2] * view[0, 2]);
        if (!(scale > 1e-12))
            scale = 1;
        var radius = box.Size.Length / 2;
        var fit = radius > 1e-12 ? 1 / radius : 1;
        var k = fit / scale;
        var turned = new mat4d_t(
            view[0, 0] * k, view[0, 1] * k, view[0, 2] * k, 0,
            view[1, 0] * k, view[1, 1] * k, view[1, 2] * k, 0,
            view[2, 0] * k, view[2, 1] * k, view[2, 2] * k, 0,
            0, 0, 0, 1);
        return turned * new mat4d_t(-box.Center);
    }
}
