// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.MachiningProcs.Pacing;
using Hi.NcParsers;

namespace Hi.MachiningProcs;

/// <summary>
/// Plays the project's player command on a thread of its own, pace by pace: a run can be paused and resumed,
/// run to the next step or to the end of the line, terminated, and the player reset.
/// </summary>
/// <remarks>
/// A run is <see cref="IsLocked"/> from its start until it ends (paused runs stay locked), and
/// <see cref="IsRunning"/> while it is not paused. A run that played its command to the end leaves the player
/// <see cref="IsFinished"/> until a reset or the next <see cref="Start"/>, which plays the command again from there
/// (the other launches are refused meanwhile). Events are raised outside the player's lock, on the thread that
/// made the change (the play's own thread for pauses and the end).
/// </remarks>
public class PacePlayer
{
    private enum Target { Free, NextStep, LineEnd }

    private readonly Action<PacePlayer, CancellationToken> _play;
    private readonly Action? _resetting;
    private readonly Action<Exception>? _failed;
    private readonly object _gate = new();
    private Thread? _thread;
    private CancellationTokenSource? _cancellation;
    private Target _target;
    private bool _pauseRequested;
    private bool _isRunning;
    private bool _isLocked;
    private bool _isFinished;
    private long _runCount;

    /// <summary>Creates a player of <paramref name="play"/>, which runs on the player's thread and calls <see cref="Pace"/> at each step and line end.</summary>
    /// <param name="play">The play: it receives the player and a token cancelled when the run is terminated.</param>
    /// <param name="resetting">Clears what the play built, called by <see cref="Reset"/> after the run ended and before <see cref="ResetedEvent"/>.</param>
    /// <param name="failed">Told of an exception that escaped the play; the run then ends unfinished.</param>
    public PacePlayer(Action<PacePlayer, CancellationToken> play, Action? resetting = null, Action<Exception>? failed = null)
    {
        _play = play;
        _resetting = resetting;
        _failed = failed;
    }

    /// <summary>A run is playing and not paused.</summary>
    public bool IsRunning
    {
        get { lock (_gate) return _isRunning; }
    }

    /// <summary>A run is open (running or paused).</summary>
    public bool IsLocked
    {
        get { lock (_gate) return _isLocked; }
    }

    /// <summary>The last run played the command to its end; cleared by <see cref="Reset"/> and by the next <see cref="Start"/>.</summary>
    public bool IsFinished
    {
        get { lock (_gate) return _isFinished; }
    }

    /// <summary>How many runs this player started; monotonic across resets.</summary>
    public long RunCount => Interlocked.Read(ref _runCount);

    /// <summary>Raised with the new value when <see cref="IsRunning"/> changes.</summary>
    public event Action<bool>? IsRunningChangedEvent;

    /// <summary>Raised with the new value when <see cref="IsLocked"/> changes.</summary>
    public event Action<bool>? IsLockedChangedEvent;

    /// <summary>Raised with the new value when <see cref="IsFinished"/> changes.</summary>
    public event Action<bool>? IsFinishedChangedEvent;

    /// <summary>Raised after the player was reset.</summary>
    public event Action? ResetedEvent;

    /// <summary>Starts a run that plays freely (a finished player plays its command again), or lets a paused run go on freely.</summary>
    /// <returns>True when a run was started or resumed; false when a run is already playing.</returns>
    public bool Start() => Launch(Target.Free);

    /// <summary>Starts or resumes a run that pauses at the next machining step.</summary>
    /// <returns>True when a run was started or resumed.</returns>
    public bool RunToNextPace() => Launch(Target.NextStep);

    /// <summary>Starts or resumes a run that pauses at the end of the current NC line.</summary>
    /// <returns>True when a run was started or resumed.</returns>
    public bool RunToLineEnd() => Launch(Target.LineEnd);

    /// <summary>Lets a paused run go on freely (nothing when no run is paused).</summary>
    public void Resume()
    {
        lock (_gate)
        {
            if (!_isLocked || _isRunning)
                return;
        }
        Launch(Target.Free);
    }

    /// <summary>Asks the playing run to pause at its next pace.</summary>
    public void Pause()
    {
        lock (_gate)
        {
            if (_isRunning)
                _pauseRequested = true;
        }
    }

    /// <summary>Ends the open run (paused or playing) and waits until its thread has left.</summary>
    public void Terminate()
    {
        Thread? thread;
        lock (_gate)
        {
            if (!_isLocked)
                return;
            _cancellation?.Cancel();
            Monitor.PulseAll(_gate);
            thread = _thread;
        }
        if (thread != null && thread != Thread.CurrentThread)
            thread.Join();
    }

    /// <summary>Terminates the open run, clears what the play built and the finished state, and raises <see cref="ResetedEvent"/>.</summary>
    public void Reset()
    {
        Terminate();
        bool finishedCleared;
        lock (_gate)
        {
            finishedCleared = _isFinished;
            _isFinished = false;
            _pauseRequested = false;
            _target = Target.Free;
        }
        _resetting?.Invoke();
        if (finishedCleared)
            IsFinishedChangedEvent?.Invoke(false);
        ResetedEvent?.Invoke();
    }

    /// <summary>Blocks until no run is playing: it paused, ended or was terminated.</summary>
    public void Wait()
    {
        lock (_gate)
        {
            while (_isRunning)
                Monitor.Wait(_gate);
        }
    }

    /// <summary>
    /// Called by the play on the player's thread at each pace: pauses there when a pause was asked for or the
    /// run's target is reached, until the run is resumed; throws <see cref="OperationCanceledException"/> once
    /// the run is terminated.
    /// </summary>
    public void Pace(PaceKind kind)
    {
        bool pausing;
        CancellationToken token;
        lock (_gate)
        {
            token = _cancellation?.Token ?? CancellationToken.None;
            token.ThrowIfCancellationRequested();
            pausing = _pauseRequested
                || (_target == Target.NextStep && kind == PaceKind.Step)
                || (_target == Target.LineEnd && kind == PaceKind.LineEnd);
            if (!pausing)
                return;
            _pauseRequested = false;
            _target = Target.Free;
            _isRunning = false;
            Monitor.PulseAll(_gate);
        }
        IsRunningChangedEvent?.Invoke(false);
        lock (_gate)
        {
            while (!_isRunning && !token.IsCancellationRequested)
                Monitor.Wait(_gate);
            token.ThrowIfCancellationRequested();
        }
    }

    private bool Launch(Target target)
    {
        bool started, finishedCleared = false;
        Thread thread;
        lock (_gate)
        {
            if (_isLocked)
            {
                if (_isRunning)
                    return false;
                _target = target;
                _pauseRequested = false;
                _isRunning = true;
                Monitor.PulseAll(_gate);
                started = false;
                thread = _thread!;
            }
            else
            {
                if (_isFinished && target != Target.Free)
                    return false;
                (finishedCleared, _isFinished) = (_isFinished, false);
                Interlocked.Increment(ref _runCount);
                _target = target;
                _pauseRequested = false;
                _isLocked = true;
                _isRunning = true;
                var cancellation = new CancellationTokenSource();
                _cancellation = cancellation;
                thread = new Thread(() => RunThread(cancellation.Token)) { IsBackground = true, Name = "PacePlayer run " + _runCount };
                _thread = thread;
                started = true;
            }
        }
        if (finishedCleared)
            IsFinishedChangedEvent?.Invoke(false);
        if (started)
        {
            IsLockedChangedEvent?.Invoke(true);
            IsRunningChangedEvent?.Invoke(true);
            thread.Start();
        }
        else
        {
            IsRunningChangedEvent?.Invoke(true);
        }
        return true;
    }

    private void RunThread(CancellationToken token)
    {
        var finished = false;
        try
        {
            _play(this, token);
            finished = !token.IsCancellationRequested;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _failed?.Invoke(ex);
        }
        finally
        {
            bool wasRunning;
            lock (_gate)
            {
                wasRunning = _isRunning;
                _isRunning = false;
                _isLocked = false;
                _isFinished = finished;
                _thread = null;
                _cancellation = null;
                Monitor.PulseAll(_gate);
            }
            if (finished)
                IsFinishedChangedEvent?.Invoke(true);
            if (wasRunning)
                IsRunningChangedEvent?.Invoke(false);
            IsLockedChangedEvent?.Invoke(false);
        }
    }
}

/// <summary>An act of the play with the NC sentence it came from: the play's cursor.</summary>
public class SourcedActEntry
{
    /// <summary>Creates the entry of an act and its sentence.</summary>
    public SourcedActEntry(ISentenceCarrier? sentenceSource, object? act = null)
    {
        SentenceSource = sentenceSource;
        Act = act;
    }

    /// <summary>The sentence the act came from, or null.</summary>
    public ISentenceCarrier? SentenceSource { get; }

    /// <summary>The act (the machining step or the syntax piece), or null.</summary>
    public object? Act { get; }
}
