// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Collections.Concurrent;
using Hi.Common.Messages;
using Hi.CutterLocations.ClStrips;
using Hi.MachiningSteps;
using Hi.NcParsers.Syntaxs;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.Extensions.Logging;

namespace Hi.MachiningProcs;

public partial class LocalProjectService
{
    /// <summary>The parts of the play that know the service; made once, on first use, and never replaced.</summary>
    private sealed class ExecutionParts
    {
        public ExecutionParts(LocalProjectService service)
        {
            Player = new PacePlayer(service.PlayRun, service.ClearPlay, service.OnPlayFailed);
            Shell = new SessionShell(service);
            service.MachiningProjectChanging += service.OnProjectChangingForPlay;
            service.MachiningProjectChanged += service.OnProjectChangedForPlay;
        }

        public PacePlayer Player { get; }

        public SessionShell Shell { get; }
    }

    private ExecutionParts? _execution;
    private bool _executionMade;
    private object? _executionLock;
    private volatile MachiningSession? _session;
    private volatile bool _sessionBeginning;
    private volatile bool _hostTeardown;
    private volatile bool _setupEquipmentDirty;
    private long _stepPropertiesGeneration;
    private readonly object _playGate = new();
    private bool _resetting;
    private readonly ConcurrentDictionary<string, CompiledStepColorTree> _stepColorTrees = new(StringComparer.Ordinal);

    private ExecutionParts Execution
        => LazyInitializer.EnsureInitialized(ref _execution, ref _executionMade, ref _executionLock, () => new ExecutionParts(this))!;

    /// <summary>The player of the project's mission; exists from construction and is never replaced.</summary>
    public PacePlayer PacePlayer => Execution.Player;

    /// <summary>The cutter location strip of the play; exists from construction and is never replaced.</summary>
    public ClStrip ClStrip { get; } = new();

    /// <summary>Runs after each step the play builds; exists from construction and is never replaced.</summary>
    public MachiningActRunner MachiningActRunner { get; } = new();

    /// <summary>The session shell: the globals of mission scripts.</summary>
    public SessionShell SessionShell => Execution.Shell;

    /// <summary>The open machining session, or null while none is open.</summary>
    public MachiningSession? MachiningSession => _session;

    /// <summary>A session is being opened.</summary>
    public bool IsSessionBeginning => _sessionBeginning;

    /// <summary>The play of the project that is going away is being torn down (between a project's changing and changed events).</summary>
    public bool IsHostTeardownInFlight => _hostTeardown;

    /// <summary>The options mission scripts and step formulas are compiled with: this library and the base libraries referenced, their namespaces imported.</summary>
    public ScriptOptions ScriptOptions { get; } = ScriptOptions.Default
        .WithReferences(typeof(LocalProjectService).Assembly, typeof(object).Assembly, typeof(Enumerable).Assembly,
            typeof(System.Collections.Generic.List<>).Assembly, typeof(Uri).Assembly)
        .WithImports("System", "System.Linq", "System.Collections.Generic", "Hi.Geom", "Hi.MachiningProcs", "Hi.MachiningSteps",
            "Hi.CutterLocations.ClStrips", "Hi.Common.Messages")
        .WithAllowUnsafe(false);

    /// <summary>Whether the session detects collisions (the setting is kept; this engine computes no geometry).</summary>
    public bool EnableCollisionDetection { get; set; }

    /// <summary>The machining resolution of the cutting simulation (the setting is kept; this engine computes no geometry).</summary>
    public double MachiningResolution_mm { get; set; } = 0.1;

    /// <summary>Raised on the play's thread with each syntax piece the play ran.</summary>
    public event Action<SyntaxPiece>? OnSyntaxPieceRan;

    /// <summary>Raised on the play's thread with the previous step (null for the first) and each step the play built.</summary>
    public event Action<MachiningStep, MachiningStep>? MachiningStepBuilt;

    /// <summary>Raised when the NC pipeline was reset: what the play read is gone.</summary>
    public event Action? OnNcPipelineReset;

    /// <summary>Raised on the play's thread with each act and the sentence it came from (the play's cursor).</summary>
    public event Action<SourcedActEntry?>? OnSourcedActEntry;

    /// <summary>Raised with the index and the message of each message added to <see cref="ShellProgress"/>.</summary>
    public event Action<int, IMessage>? OnShellMessageAdded
    {
        add => ShellProgress.MessageAdded += value;
        remove => ShellProgress.MessageAdded -= value;
    }

    /// <summary>Raised after <see cref="ShellProgress"/> was emptied.</summary>
    public event Action? OnShellMessageCleared
    {
        add => ShellProgress.Cleared += value;
        remove => ShellProgress.Cleared -= value;
    }

    /// <summary>Raised with the new value when <see cref="IsSetupEquipmentDirty"/> changes.</summary>
    public event Action<bool>? SetupEquipmentDirtyChanged;

    /// <summary>Raised with the new generation when <see cref="StepPropertiesGeneration"/> advances.</summary>
    public event Action<long>? StepPropertiesGenerationChanged;

#pragma warning disable CS0067 // Raised by parts of the engine this stand-in does not rebuild (result review, cutting physics).
    /// <summary>Raised when the persisted NC result review of the open run was (re)written or removed.</summary>
    public event Action? NcResultReviewChanged;

    /// <summary>Raised with a step range whose physics were recomputed.</summary>
    public event Action<int, int>? StepPhysicsRecomputed;

    /// <summary>Raised with the generation of a scan of the inspecting slots.</summary>
    public event Action<int>? InspectingSlotsScanned;

    /// <summary>Raised with a step range whose steps were revised.</summary>
    public event Action<int, int>? StepsRevised;
#pragma warning restore CS0067

    /// <summary>The setup equipment was edited since the project was last saved.</summary>
    public bool IsSetupEquipmentDirty => _setupEquipmentDirty;

    /// <summary>Marks the setup equipment edited (true) or saved (false), raising <see cref="SetupEquipmentDirtyChanged"/> on a change.</summary>
    public void MarkSetupEquipmentDirty(bool dirty)
    {
        if (_setupEquipmentDirty == dirty)
            return;
        _setupEquipmentDirty = dirty;
        SetupEquipmentDirtyChanged?.Invoke(dirty);
    }

    /// <summary>The generation of the step properties: advanced when a project opens and when a session begins; 0 while no project is open.</summary>
    public long StepPropertiesGeneration => Interlocked.Read(ref _stepPropertiesGeneration);

    private void AdvanceStepPropertiesGeneration()
    {
        var generation = Interlocked.Increment(ref _stepPropertiesGeneration);
        StepPropertiesGenerationChanged?.Invoke(generation);
    }

    /// <summary>The persisted NC result under review, or null while none is open; the stand-in records no results, so none opens.</summary>
    public NcResultReview? NcResultReview { get; }

    /// <summary>The step properties: the built-in presents of <see cref="MachiningStep"/>, the project's step variables and step colour trees, by key.</summary>
    public IReadOnlyDictionary<string, PropertyAccess<MachiningStep>> StepPropertyAccessDictionary
    {
        get
        {
            var properties = PresentAccess.OfMachiningStep().ToDictionary(p => p.Key, p => (PropertyAccess<MachiningStep>)p.Value);
            foreach (var (key, variable) in StepVariableAccesses)
                properties[key] = variable;
            foreach (var (key, tree) in _stepColorTrees)
            {
                properties[key] = new PresentAccess(tree.ToPresentAttribute(), step => ReadStepColorTreeTrace(tree, step).LeafId,
                    step => ReadStepColorTreeTrace(tree, step).LeafValue);
            }
            return properties;
        }
    }

    /// <summary>The compiled step colour tree of <paramref name="key"/>; false when the project has none.</summary>
    public bool TryGetStepColorTree(string key, out CompiledStepColorTree tree)
        => _stepColorTrees.TryGetValue(key ?? "", out tree!);

    /// <summary>True when <paramref name="key"/> names a step colour tree of the project.</summary>
    public bool IsStepColorTreeKey(string key) => key != null && _stepColorTrees.ContainsKey(key);

    /// <summary>Puts a compiled step colour tree under its key, replacing one of the same key.</summary>
    internal void PutStepColorTree(CompiledStepColorTree tree)
    {
        _stepColorTrees[tree.Key] = tree;
        AdvanceStepPropertiesGeneration();
    }

    /// <summary>Walks <paramref name="step"/> through <paramref name="tree"/> with the step's values of the tree's keys.</summary>
    public StepColorTreeTrace ReadStepColorTreeTrace(CompiledStepColorTree tree, MachiningStep step)
    {
        var accesses = PresentAccess.OfMachiningStep();
        var values = Enumerable.Repeat(double.NaN, tree.Keys.Count).ToArray();
        for (var i = 0; i < values.Length; i++)
        {
            var key = tree.Keys[i];
            if (accesses.TryGetValue(key, out var access) && access.GetQuantityFunc != null)
                values[i] = access.GetQuantityFunc(step) ?? double.NaN;
            else if (StepVariableAccesses.TryGetValue(key, out var variable) && variable.GetQuantityFunc != null)
                values[i] = variable.GetQuantityFunc(step) ?? double.NaN;
            else if (key != tree.Key && _stepColorTrees.TryGetValue(key, out var inner))
                values[i] = ReadStepColorTreeTrace(inner, step).LeafValue;
            else
                return new StepColorTreeTrace(null, double.NaN, values, [], $"[{key}] is no step quantity");
        }
        return tree.Trace(values);
    }

    /// <summary>Walks the step at <paramref name="stepIndex"/> through <paramref name="tree"/>; an error trace when the strip has no built step there.</summary>
    public StepColorTreeTrace ReadStepColorTreeTrace(CompiledStepColorTree tree, int stepIndex)
        => ClStrip.GetStripPos(stepIndex, false)?.MachiningStep is { } step
            ? ReadStepColorTreeTrace(tree, step)
            : new StepColorTreeTrace(null, double.NaN, [], [], $"Step {stepIndex} is not built");

    #region Play

    /// <summary>Reports a message to the shell's messages.</summary>
    internal void ReportShell(Severity severity, string id, string format, params object[] args)
        => ShellProgress.Report(new Message(severity, Category.General, id, format, args));

    internal void RaiseSyntaxPieceRan(SyntaxPiece piece) => OnSyntaxPieceRan?.Invoke(piece);

    internal void RaiseMachiningStepBuilt(MachiningStep preStep, MachiningStep step) => MachiningStepBuilt?.Invoke(preStep, step);

    internal void RaiseSourcedActEntry(SourcedActEntry? entry) => OnSourcedActEntry?.Invoke(entry);

    private void PlayRun(PacePlayer player, CancellationToken token)
    {
        var session = _session ?? BeginSessionCore();
        MissionPlay.Run(this, player, session, token);
    }

    private void OnPlayFailed(Exception ex)
    {
        _logger?.LogError(ex, "The play failed: {Message}", ex.Message);
        ReportShell(Severity.ERROR, "Play--Failed", "The play failed: {0}", ex.Message);
    }

    /// <summary>Empties what the play built: the strip, the shell's messages, the NC and step diagnostics, the time data and the session.</summary>
    private void ClearPlay()
    {
        _session = null;
        ClStrip.Clear();
        ShellProgress.Clear();
        MachiningProject?.TimeMapping.Clear();
        NcDiagnosticProgress.Clear();
        NcManipulationDiagnosticProgress.Clear();
        StepDiagnosticProgress.Clear();
        OnNcPipelineReset?.Invoke();
    }

    private MachiningSession BeginSessionCore()
    {
        _sessionBeginning = true;
        try
        {
            var session = new MachiningSession();
            _session = session;
            AdvanceStepPropertiesGeneration();
            return session;
        }
        finally
        {
            _sessionBeginning = false;
        }
    }

    private void OnProjectChangingForPlay(MachiningProject project, string projectPath)
    {
        _hostTeardown = true;
        // Terminates the play and clears what it built and the finished state: the next project plays afresh.
        PacePlayer.Reset();
        _stepColorTrees.Clear();
    }

    private void OnProjectChangedForPlay(MachiningProject project, string projectPath)
    {
        if (project != null)
        {
            AdvanceStepPropertiesGeneration();
        }
        else
        {
            Interlocked.Exchange(ref _stepPropertiesGeneration, 0);
            StepPropertiesGenerationChanged?.Invoke(0);
        }
        _hostTeardown = false;
    }

    /// <summary>Whether a start of the player is admitted now; a refusal is reported to <paramref name="progress"/>.</summary>
    public bool IsPlayerStartAdmitted(IProgress<IMessage>? progress)
    {
        string? refusal = null, id = null;
        lock (_playGate)
        {
            if (MachiningProject == null)
                (id, refusal) = ("Start--NoProject", "No project is open.");
            else if (_hostTeardown)
                (id, refusal) = ("Start--ProjectChanging", "The project is changing.");
            else if (_resetting)
                (id, refusal) = ("Start--BusyReset", "The player is being reset.");
        }
        if (refusal == null)
            return true;
        progress?.Report(new Message(Severity.WARNING, Category.General, id!, refusal));
        return false;
    }

    /// <summary>Starts the player (after a play that went to its end, the mission plays again on the open session), or lets a paused run go on.</summary>
    /// <param name="progress">Told why a start is refused.</param>
    /// <param name="launched">True when a run was started or resumed; false when a run was already playing.</param>
    /// <returns>False when the start was refused.</returns>
    public bool TryStartPlayer(IProgress<IMessage>? progress, out bool launched)
    {
        launched = false;
        if (!IsPlayerStartAdmitted(progress))
            return false;
        launched = PacePlayer.Start();
        return true;
    }

    /// <summary>Runs (or starts) the play to the end of the current NC line; false when refused.</summary>
    public bool RunToLineEnd(IProgress<IMessage>? progress)
        => IsPlayerStartAdmitted(progress) && (PacePlayer.RunToLineEnd() || Refuse(progress));

    /// <summary>Runs (or starts) the play to its next machining step; false when refused.</summary>
    public bool RunToNextPace(IProgress<IMessage>? progress)
        => IsPlayerStartAdmitted(progress) && (PacePlayer.RunToNextPace() || Refuse(progress));

    private bool Refuse(IProgress<IMessage>? progress)
    {
        var (id, text) = PacePlayer.IsFinished
            ? ("Start--Finished", "The mission was played to its end: start it to play it again, or reset the player.")
            : ("Start--Running", "The play is running: pause it first.");
        progress?.Report(new Message(Severity.WARNING, Category.General, id, text));
        return false;
    }

    /// <summary>Terminates the play and clears what it built (strip, diagnostics, session); false when a reset is already going on.</summary>
    public bool ResetPlayer(IProgress<IMessage>? progress)
    {
        lock (_playGate)
        {
            if (_resetting)
            {
                progress?.Report(new Message(Severity.WARNING, Category.General, "Reset--Busy", "The player is being reset already."));
                return false;
            }
            _resetting = true;
        }
        try
        {
            PacePlayer.Reset();
            progress?.Report(new Message(Severity.INFO, Category.General, "Reset--Done", "The player was reset."));
            return true;
        }
        finally
        {
            lock (_playGate) _resetting = false;
        }
    }

    /// <summary>Opens a machining session without playing; false (and a message) when one is open or no project is.</summary>
    public bool BeginSession(IProgress<IMessage>? progress)
    {
        if (MachiningProject == null)
        {
            progress?.Report(new Message(Severity.WARNING, Category.General, "Session--NoProject", "No project is open."));
            return false;
        }
        if (_session != null)
        {
            progress?.Report(new Message(Severity.INFO, Category.General, "Session--Open", "A session is open already."));
            return false;
        }
        BeginSessionCore();
        return true;
    }

    /// <summary>Ends the open session: resets the player, which terminates the play and clears what it built; false when no session is open.</summary>
    public bool EndSession(IProgress<IMessage>? progress)
    {
        if (_session == null && !PacePlayer.IsLocked)
        {
            progress?.Report(new Message(Severity.INFO, Category.General, "Session--None", "No session is open."));
            return false;
        }
        return ResetPlayer(progress);
    }

    #endregion
}
