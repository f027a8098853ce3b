// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Diagnostics;
using System.Globalization;
using Hi.Coloring;
using Hi.Common.Messages;
using Hi.Geom;
using Hi.MachiningSteps;

namespace Hi.MachiningProcs;

public partial class LocalProjectService
{
    private volatile IReadOnlyDictionary<string, PropertyAccess<MachiningStep>> _stepVariableAccesses
        = new Dictionary<string, PropertyAccess<MachiningStep>>(StringComparer.Ordinal);
    private MachiningProject? _stepDefinitionsOf;
    private int _inspectingSlotGeneration;
    private int _stepChartsHooked;

    /// <summary>Held while the project's step variables and step colour trees are edited and recompiled.</summary>
    public object StepDefinitionEditLock { get; } = new();

    /// <summary>The compiled step variables of the project, by key (recompiled for a project opened since).</summary>
    internal IReadOnlyDictionary<string, PropertyAccess<MachiningStep>> StepVariableAccesses
    {
        get
        {
            EnsureStepDefinitions();
            return _stepVariableAccesses;
        }
    }

    /// <summary>The step property the per-step column, the charts and the 3D view show (the project's); setting it fills the inspecting slots again.</summary>
    public string? InspectingKey
    {
        get => MachiningProject?.InspectingKey;
        set
        {
            var project = MachiningProject;
            if (project == null)
                return;
            project.InspectingKey = value;
            ScanInspectingSlots();
        }
    }

    /// <summary>The generation of the inspecting slots: advanced each time the slots are filled again.</summary>
    public int InspectingSlotGeneration => Volatile.Read(ref _inspectingSlotGeneration);

    /// <summary>The open project's colour guides (its step definitions compiled into them), or null while no project is open.</summary>
    public DictionaryColorGuide? DictionaryColorGuide
    {
        get
        {
            EnsureStepDefinitions();
            return MachiningProject?.DictionaryColorGuide;
        }
    }

    /// <summary>The step keys the play left without values, and why; this engine computes no spindle quantities to miss, so empty.</summary>
    public StepKeyAbsence StepKeyAbsence => StepKeyAbsence.None;

    /// <summary>True for the keys of the step colour trees the engine brings itself.</summary>
    public bool IsBuiltInStepColorTreeKey(string key) => key != null && StepPresentCatalog.BuiltInStepColorTreeKeys.Contains(key);

    /// <summary>Redraws the strip's drawing with the current colour guide.</summary>
    public void RefreshDrawing() => ClStrip.RefreshDrawingInRendering(true);

    /// <summary>Under what the steps on the strip were played: collision detection, physics, review.</summary>
    public PlayedUnderFacts ReadPlayedUnder()
    {
        var count = ClStrip.StripPosesCount;
        IReadOnlyList<(int From, int To)> all = count > 0 ? [(0, count - 1)] : [];
        var capability = MachiningEquipment?.SpindleCapability;
        return new PlayedUnderFacts
        {
            StepCount = count,
            UnderReview = NcResultReview != null,
            Ranges = new PlayedUnderRanges
            {
                // Collision detection needs a licence this engine never holds: on, it answered no result.
                CollisionDetectionOff = EnableCollisionDetection ? [] : all,
                AnyCollisionDetectionOff = !EnableCollisionDetection && count > 0,
                CollisionDetectionRefused = EnableCollisionDetection ? all : [],
                AnyCollisionDetectionRefused = EnableCollisionDetection && count > 0,
                // The physics licence is refused: the physics was off for every step.
                PhysicsOff = all,
                AnyPhysicsOff = count > 0,
            },
            HasSpindleCapability = capability != null,
            SpindleCapabilityName = capability?.Name,
        };
    }

    /// <summary>Compiles the project's step variables and step colour trees again (with the built-in trees), registers them as step properties, and fills the inspecting slots again.</summary>
    public void RefreshStepVariables(IProgress<object>? progress)
    {
        lock (StepDefinitionEditLock)
        {
            var project = MachiningProject;
            _stepDefinitionsOf = project;
            HookStepCharts();
            var accesses = new Dictionary<string, PropertyAccess<MachiningStep>>(StringComparer.Ordinal);
            var variables = (project?.StepVariableList ?? []).Where(v => v != null && !string.IsNullOrEmpty(v.Key)
                && !StepPresentCatalog.IsBuiltInKey(v.Key)).ToList();
            var firsts = variables.GroupBy(v => v.Key!).Select(g => g.First()).ToList();
            var results = StepVariableCompiler.Compile(firsts.Select(v => v.Body).ToList(), ScriptOptions, ScriptingPolicy.StepFormula);
            for (var i = 0; i < firsts.Count; i++)
            {
                var variable = firsts[i];
                if (results[i].Func is not { } func)
                {
                    progress.ConfigurationWarning("StepVariable-Project--CompileFailed", "The step variable [{0}] does not compile: {1}",
                        variable.Key!, results[i].Errors.FirstOrDefault()?.Message ?? "");
                    continue;
                }
                var present = new PresentAttribute(variable.Name ?? variable.Key!, variable.Name ?? variable.Key!)
                {
                    DataFormatString = variable.Format ?? "G4",
                    UnitName = variable.UnknownUnitName ?? variable.Unit.ToString(),
                };
                accesses[variable.Key!] = new PresentAccess(present, step => func(step), step => func(step));
            }
            _stepVariableAccesses = accesses;

            _stepColorTrees.Clear();
            foreach (var key in BuiltInStepColorTrees.KeysInOrder)
                if (BuiltInStepColorTrees.New(key, CultureInfo.InvariantCulture)?.Compile() is { } builtIn)
                    _stepColorTrees[key] = builtIn;
            foreach (var tree in (project?.StepColorTreeList ?? []).Where(t => t != null && !string.IsNullOrEmpty(t.Key)))
            {
                if (StepPresentCatalog.IsBuiltInKey(tree.Key) || accesses.ContainsKey(tree.Key!) || _stepColorTrees.ContainsKey(tree.Key!)
                    || tree.UnreadableSource != null)
                    continue;
                var numbered = tree.Clone();
                if (numbered.Compile() is { } compiled)
                    _stepColorTrees[tree.Key!] = compiled;
                else
                    progress.ConfigurationWarning("StepColorTree-Project--Problems", "The color tree [{0}] is not registered: {1}",
                        tree.Key!, string.Join(", ", numbered.FindProblems().Where(p => p.Refuses).Select(p => p.Code + " at " + p.Path)));
            }

            if (project?.DictionaryColorGuide is { } guide)
            {
                foreach (var (key, compiled) in _stepColorTrees)
                    guide.KeyToColorGuide[key] = new FuncDiscreteColorGuide(null, compiled.Leaves.ToDictionary(l => l.Id, l => l.Hue));
                // A range guide for each numeric step property: the built-in quantities (not the vectors) and the step variables.
                var numeric = PresentAccess.OfMachiningStep().Where(p => !p.Value.Present.IsCategorical
                    && typeof(MachiningStep).GetProperty(p.Key)!.PropertyType != typeof(vec3d_t)).Select(p => p.Key);
                foreach (var key in numeric.Concat(accesses.Keys))
                    guide.KeyToColorGuide.TryAdd(key, new FuncRangeColorGuide(null, new RangeColorRule()));
                guide.RefreshSelectedColorGuide();
            }
        }
        AdvanceStepPropertiesGeneration();
        ScanInspectingSlots();
    }

    /// <summary>Compiles the step definitions for the open project when they were compiled for another.</summary>
    private void EnsureStepDefinitions()
    {
        var project = MachiningProject;
        if (project != null && !ReferenceEquals(project, _stepDefinitionsOf))
            RefreshStepVariables(null);
    }

    /// <summary>Fills the inspecting slot of each step the play builds from now on.</summary>
    private void HookStepCharts()
    {
        if (Interlocked.Exchange(ref _stepChartsHooked, 1) == 0)
            MachiningStepBuilt += (_, step) => FillInspectingSlot(step, InspectingSlotGeneration);
    }

    /// <summary>Compiles <paramref name="tree"/> (compile a numbered clone); null when a problem refuses it.</summary>
    public CompiledStepColorTree? CompileStepColorTree(StepColorTree tree)
    {
        EnsureStepDefinitions();
        return tree?.Compile();
    }

    /// <summary>
    /// Reports the problems of <paramref name="tree"/> and the keys it reads that are no step quantity of the
    /// project, or that <paramref name="isHiddenKey"/> hides.
    /// </summary>
    public void CheckStepColorTree(StepColorTree tree, IProgress<object>? progress, Func<string, bool>? isHiddenKey)
    {
        var properties = StepPropertyAccessDictionary;
        foreach (var problem in tree.FindProblems())
        {
            var text = problem.Refuses ? "The color tree [{0}] has a problem that refuses it: {1} at {2}." : "The color tree [{0}] has a problem: {1} at {2}.";
            progress?.Report(new Message(problem.Refuses ? Severity.ERROR : Severity.WARNING, Category.Configuration,
                "StepColorTree-Check--" + problem.Code, text, tree.Key ?? "", problem.Code, problem.Path ?? ""));
        }
        foreach (var key in tree.GetReferencedKeys())
        {
            if (key == tree.Key)
                progress.ConfigurationWarning("StepColorTree-Check--ReadsItself", "The color tree [{0}] reads its own key.", key);
            else if (!properties.TryGetValue(key, out var access) || access.GetQuantityFunc == null)
                progress.ConfigurationWarning("StepColorTree-Check--UnknownKey", "The color tree [{0}] reads [{1}], which is no step quantity of the project: it has no value.", tree.Key ?? "", key);
            else if (isHiddenKey?.Invoke(key) == true)
                progress.ConfigurationWarning("StepColorTree-Check--HiddenKey", "The color tree [{0}] reads [{1}], which the physics switch hides.", tree.Key ?? "", key);
        }
    }

    /// <summary>Warns of each project colour tree that reads <paramref name="key"/>.</summary>
    public void ReportStepColorTreesReferencing(string key, IProgress<object>? progress)
    {
        foreach (var tree in (MachiningProject?.StepColorTreeList ?? []).Where(t => t != null && t.GetReferencedKeys().Contains(key)))
            progress.ConfigurationWarning("StepColorTree-Project--KeyReferenced", "The color tree [{0}] reads [{1}], which is gone: it has no value there.", tree.Key ?? "", key);
    }

    /// <summary>
    /// Replaces the registered tree of <paramref name="key"/> with <paramref name="tree"/> when they differ only in
    /// names and hues; false when the tree's structure changed (or none is registered), which needs a refresh.
    /// </summary>
    public bool TryUpdateStepColorTreeAppearance(string key, StepColorTree tree)
    {
        if (!_stepColorTrees.TryGetValue(key, out var registered) || tree.Clone().Compile() is not { } compiled
            || compiled.Structure != registered.Structure)
            return false;
        _stepColorTrees[key] = compiled;
        if (DictionaryColorGuide is { } guide)
        {
            guide.KeyToColorGuide[key] = new FuncDiscreteColorGuide(null, compiled.Leaves.ToDictionary(l => l.Id, l => l.Hue));
            guide.RefreshSelectedColorGuide();
        }
        return true;
    }

    /// <summary>A reader of <paramref name="tree"/> over the project's step quantities.</summary>
    public StepColorTreeHoldingReader NewStepColorTreeHoldingReader(CompiledStepColorTree tree)
    {
        var presents = PresentAccess.OfMachiningStep();
        var variables = StepVariableAccesses;
        Func<MachiningStep, double> ReaderOf(string key)
        {
            if (presents.TryGetValue(key, out var present) && present.GetQuantityFunc is { } read)
                return step => read(step) ?? double.NaN;
            if (variables.TryGetValue(key, out var variable) && variable.GetQuantityFunc is { } readVariable)
                return step => readVariable(step) ?? double.NaN;
            if (key != tree.Key && _stepColorTrees.TryGetValue(key, out var inner))
                return step => ReadStepColorTreeTrace(inner, step).LeafValue;
            return _ => double.NaN;
        }
        return new StepColorTreeHoldingReader(tree, tree.Keys.Select(ReaderOf).ToArray());
    }

    /// <summary>Sorts the built steps of [<paramref name="begin"/>, <paramref name="end"/>) into the leaves of <paramref name="tree"/>; stops, not completed, when cancelled.</summary>
    public StepColorTreeScan ScanStepColorTree(CompiledStepColorTree tree, int begin, int end, CancellationToken token)
    {
        var watch = Stopwatch.StartNew();
        var reader = NewStepColorTreeHoldingReader(tree);
        var steps = new int[tree.Leaves.Count];
        var seconds = new double[tree.Leaves.Count];
        var first = Enumerable.Repeat(-1, tree.Leaves.Count).ToArray();
        int scanned = 0, noValue = 0, faulted = 0, skipped = 0;
        double noValueSeconds = 0;
        for (var i = begin; i < end; i++)
        {
            if (token.IsCancellationRequested)
                return new StepColorTreeScan { Completed = false, Begin = begin, End = i };
            var step = ClStrip.GetStripPos(i, false)?.MachiningStep;
            if (step == null)
            {
                skipped++;
                continue;
            }
            StepColorTreeTrace trace;
            try
            {
                trace = tree.Trace(reader.ReadValues(step));
            }
            catch (Exception)
            {
                faulted++;
                continue;
            }
            scanned++;
            var duration = step.StepDuration.TotalSeconds;
            var leaf = trace.LeafId is { } id ? tree.Leaves.ToList().FindIndex(l => l.Id == id) : -1;
            if (leaf < 0)
            {
                noValue++;
                noValueSeconds += duration;
                continue;
            }
            steps[leaf]++;
            seconds[leaf] += duration;
            if (first[leaf] < 0)
                first[leaf] = i;
        }
        return new StepColorTreeScan
        {
            Completed = true,
            Begin = begin,
            End = end,
            ScannedSteps = scanned,
            Leaves = tree.Leaves.Select((l, k) => new StepColorTreeScan.LeafTotal(l.Id, steps[k], seconds[k], first[k])).ToList(),
            NoValueSteps = noValue,
            NoValueSeconds = noValueSeconds,
            FaultedSteps = faulted,
            SkippedPositions = skipped,
            ElapsedSeconds = watch.Elapsed.TotalSeconds,
        };
    }

    /// <summary>Fills the inspecting slot of every built step under a new generation, and raises <see cref="InspectingSlotsScanned"/>.</summary>
    private void ScanInspectingSlots()
    {
        HookStepCharts();
        EnsureStepDefinitions();
        var read = InspectingSlotReader();
        var generation = Interlocked.Increment(ref _inspectingSlotGeneration);
        for (var i = 0; i < ClStrip.StripPosesCount; i++)
            if (ClStrip.GetStripPos(i, false)?.MachiningStep is { } step)
                step.SetInspectingValue(generation, read(step));
        InspectingSlotsScanned?.Invoke(generation);
    }

    /// <summary>Fills the inspecting slot of <paramref name="step"/> under <paramref name="generation"/>.</summary>
    private void FillInspectingSlot(MachiningStep step, int generation) => step.SetInspectingValue(generation, InspectingSlotReader()(step));

    /// <summary>Reads a step's inspecting slot: the inspecting key's quantity, or for a tree its leaf and the leaf's value packed.</summary>
    private Func<MachiningStep, double> InspectingSlotReader()
    {
        var key = InspectingKey;
        if (key != null && _stepColorTrees.TryGetValue(key, out var tree))
        {
            var reader = NewStepColorTreeHoldingReader(tree);
            return step =>
            {
                var values = reader.ReadValues(step);
                if (tree.Trace(values).LeafId is not { } id)
                    return double.NaN;
                var leaf = tree.Leaves.First(l => l.Id == id);
                return StepColorTreeSlot.Pack(id, leaf.ValueKeyIndex >= 0 ? (float)values[leaf.ValueKeyIndex] : float.NaN);
            };
        }
        if (key != null && StepPropertyAccessDictionary.TryGetValue(key, out var access) && access.GetQuantityFunc is { } quantity)
            return step => quantity(step) ?? double.NaN;
        return _ => double.NaN;
    }
}
