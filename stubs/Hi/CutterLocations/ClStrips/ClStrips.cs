// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Common;
using Hi.Parallels;
using Hi.Disp;
using Hi.Geom;
using Hi.MachiningSteps;

namespace Hi.CutterLocations.ClStrips;

/// <summary>One position of the cutter location strip: its index and the machining step built for it.</summary>
public class ClStripPos
{
    /// <summary>Creates the position at <paramref name="index"/>.</summary>
    public ClStripPos(int index, MachiningStep? machiningStep = null)
    {
        Index = index;
        MachiningStep = machiningStep;
    }

    /// <summary>The position's index on the strip (the step index).</summary>
    public int Index { get; }

    /// <summary>The machining step of the position, or null while the play has not built it.</summary>
    public MachiningStep? MachiningStep { get; internal set; }

    /// <summary>The end time of the position's step, or null while it has none.</summary>
    /// <param name="lockHeld">True when the caller already holds <see cref="ClStrip.StripPosesClearLock"/>.</param>
    public TimeSpan? GetLastTime(bool lockHeld) => MachiningStep?.EndTimecode;
}

/// <summary>The shown time range of the strip's chart; a bound that is null follows the strip.</summary>
public class ChartRange
{
    /// <summary>The shown range's begin, or null.</summary>
    public TimeSpan? min;

    /// <summary>The shown range's end, or null.</summary>
    public TimeSpan? max;
}

/// <summary>
/// The cutter location strip of the play: the positions in play order, the displayed segment, and the
/// selected and entered positions. Positions are appended by the play and removed only all at once by
/// <see cref="Clear"/>, under the write hold of <see cref="StripPosesClearLock"/>.
/// </summary>
public partial class ClStrip : IDisplayee
{
    private readonly List<ClStripPos> _poses = [];
    private readonly object _dispGate = new();
    private volatile int _count;
    private int _dispBegin;
    private int _dispEnd;
    private bool _dispEndPinned = true;
    private int _lastAbsDispEnd;
    private ClStripPos? _selected;
    private ClStripPos? _entered;

    /// <summary>The lock of the positions: readers hold it to read <see cref="StripPoses"/>; adding and clearing take it to write.</summary>
    public ReaderWriterLockSlim StripPosesClearLock { get; } = new(LockRecursionPolicy.NoRecursion);

    /// <summary>The positions; read them while holding the read lock of <see cref="StripPosesClearLock"/>.</summary>
    public IReadOnlyList<ClStripPos> StripPoses => _poses;

    /// <summary>The number of positions (no lock needed).</summary>
    public int StripPosesCount => _count;

    /// <summary>The lowest index a built step may have on the strip.</summary>
    public int FirstStepIndexLowerBound => 0;

    /// <summary>The shown time range of the chart.</summary>
    public ChartRange ChartRange { get; } = new();

    /// <summary>Whether the strip is drawn with dots at its positions.</summary>
    public bool IsShowDot { get; set; }

    /// <summary>Whether a viewer keeps the strip's drawing alive between frames.</summary>
    public bool IsKeepingDispAlive { get; set; }

    /// <summary>The strip changed since it was last drawn: the renderer should refresh its drawing.</summary>
    public bool CallRefreshDrawing { get; private set; }

    /// <summary>Raised when the displayed segment's begin changes.</summary>
    public event EventHandler? DispBeginChanged;

    /// <summary>Raised when the displayed segment's effective end changes (also as a pinned end follows the strip).</summary>
    public event EventHandler? AbsDispEndChanged;

    /// <summary>Raised with the new selected position (null when cleared); the sender is who selected it.</summary>
    public event EventHandler<ClStripPos?>? PosSelected;

    /// <summary>Raised with the new entered (hovered) position; the sender is who entered it.</summary>
    public event EventHandler<ClStripPos?>? PosEntered;

#pragma warning disable CS0067 // Raised by the viewers of the renderer this stand-in does not rebuild.
    /// <summary>Raised when a viewer clicks a position; the sender is the viewer's display engine.</summary>
    public event EventHandler<ClStripPos?>? PosClicked;
#pragma warning restore CS0067

    /// <summary>Raised after the strip was emptied.</summary>
    public event Action? Cleared;

    /// <summary>The position at <paramref name="index"/>, or null when the strip has none there.</summary>
    /// <param name="index">The position's index.</param>
    /// <param name="lockHeld">True when the caller already holds <see cref="StripPosesClearLock"/> (the lock does not recurse).</param>
    public ClStripPos? GetStripPos(int index, bool lockHeld)
    {
        if (lockHeld)
            return index >= 0 && index < _poses.Count ? _poses[index] : null;
        using (StripPosesClearLock.ReadLock())
            return index >= 0 && index < _poses.Count ? _poses[index] : null;
    }

    /// <summary>Appends a position for <paramref name="step"/> (its <see cref="MachiningStep.StepIndex"/> becomes the position's index).</summary>
    public ClStripPos Append(MachiningStep? step)
    {
        ClStripPos pos;
        using (StripPosesClearLock.WriteLock())
        {
            pos = new ClStripPos(_poses.Count, step);
            if (step != null)
                step.StepIndex = pos.Index;
            _poses.Add(pos);
            _count = _poses.Count;
            CallRefreshDrawing = true;
        }
        RaiseAbsDispEndIfMoved(this);
        return pos;
    }

    /// <summary>Removes every position, clears the selection and the displayed segment, and raises <see cref="Cleared"/>.</summary>
    public void Clear()
    {
        using (StripPosesClearLock.WriteLock())
        {
            _poses.Clear();
            _count = 0;
            CallRefreshDrawing = true;
        }
        bool beginMoved;
        lock (_dispGate)
        {
            beginMoved = _dispBegin != 0;
            _dispBegin = 0;
            _dispEnd = 0;
            _dispEndPinned = true;
            _selected = null;
            _entered = null;
            ChartRange.min = null;
            ChartRange.max = null;
        }
        if (beginMoved)
            DispBeginChanged?.Invoke(this, EventArgs.Empty);
        RaiseAbsDispEndIfMoved(this);
        PosSelected?.Invoke(this, null);
        PosEntered?.Invoke(this, null);
        Cleared?.Invoke();
    }

    /// <summary>The displayed segment's begin.</summary>
    public int GetDispBegin()
    {
        lock (_dispGate) return _dispBegin;
    }

    /// <summary>The displayed segment's end as set (exclusive); a pinned end is the strip's count.</summary>
    public int GetDispEnd()
    {
        lock (_dispGate) return _dispEndPinned ? _count : _dispEnd;
    }

    /// <summary>The displayed segment's effective end (exclusive): the set end within the strip, or the strip's count when pinned.</summary>
    public int AbsDispEnd
    {
        get
        {
            lock (_dispGate) return EffectiveEnd();
        }
    }

    private int EffectiveEnd() => Math.Max(_dispBegin, _dispEndPinned ? _count : Math.Min(_dispEnd, _count));

    /// <summary>Sets the displayed segment's begin; <paramref name="sender"/> is who set it.</summary>
    public void SetDispBegin(int begin, object? sender)
    {
        bool moved;
        lock (_dispGate)
        {
            begin = Math.Max(0, begin);
            moved = begin != _dispBegin;
            _dispBegin = begin;
        }
        if (moved)
            DispBeginChanged?.Invoke(sender ?? this, EventArgs.Empty);
        RaiseAbsDispEndIfMoved(sender);
    }

    /// <summary>Sets the displayed segment's end (exclusive); with <paramref name="pinEnd"/> an end at or past the strip's end follows the strip as it grows.</summary>
    public void SetDispEnd(int end, object? sender, bool pinEnd = false)
    {
        lock (_dispGate)
        {
            _dispEnd = Math.Max(0, end);
            _dispEndPinned = pinEnd && end >= _count;
        }
        RaiseAbsDispEndIfMoved(sender);
    }

    /// <summary>Sets the displayed segment: begin and exclusive end.</summary>
    public void SetDispSegment(int begin, int end, object? sender)
    {
        SetDispBegin(begin, sender);
        SetDispEnd(end, sender);
    }

    private void RaiseAbsDispEndIfMoved(object? sender)
    {
        bool moved;
        lock (_dispGate)
        {
            var end = EffectiveEnd();
            moved = end != _lastAbsDispEnd;
            _lastAbsDispEnd = end;
        }
        if (moved)
            AbsDispEndChanged?.Invoke(sender ?? this, EventArgs.Empty);
    }

    /// <summary>The selected position, or null.</summary>
    public ClStripPos? GetSelectedPos()
    {
        lock (_dispGate) return _selected;
    }

    /// <summary>Selects a position (null clears the selection) and raises <see cref="PosSelected"/>.</summary>
    public void SetSelectedPos(ClStripPos? pos, object? sender)
    {
        lock (_dispGate) _selected = pos;
        PosSelected?.Invoke(sender ?? this, pos);
    }

    /// <summary>The entered (hovered) position, or null.</summary>
    public ClStripPos? GetEnteredPos()
    {
        lock (_dispGate) return _entered;
    }

    /// <summary>Enters a position (null leaves it) and raises <see cref="PosEntered"/>.</summary>
    public void SetEnteredPos(ClStripPos? pos, object? sender)
    {
        lock (_dispGate) _entered = pos;
        PosEntered?.Invoke(sender ?? this, pos);
    }

    /// <summary>Brings the strip's drawing up to date within a frame; this stand-in draws nothing, so it only marks the drawing fresh.</summary>
    /// <param name="force">Refresh even when nothing changed.</param>
    public void RefreshDrawingInRendering(bool force) => CallRefreshDrawing = false;

    /// <summary>Draws the strip; the stand-in renderer draws nothing but the background.</summary>
    public void Display(Bind bind)
    {
    }

    /// <summary>Grows <paramref name="dst"/> to hold the cutter locations of the strip's steps.</summary>
    public void ExpandToBox3d(ref box3d_t dst)
    {
        var held = StripPosesClearLock.IsReadLockHeld || StripPosesClearLock.IsWriteLockHeld;
        if (!held)
            StripPosesClearLock.EnterReadLock();
        try
        {
            for (int i = 0; i < _poses.Count; i++)
            {
                if (_poses[i].MachiningStep is { } step)
                    dst.Expand(step.Cl);
            }
        }
        finally
        {
            if (!held)
                StripPosesClearLock.ExitReadLock();
        }
    }
}
