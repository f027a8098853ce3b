/*
 * Serves the execution view's charts from the project service's cutter-location strip of machining
 * steps. The strip chart clamps a display range and picks its items: an aspect's fixed items, or
 * one Individual item for a requested key. It then walks the range in locked chunks, giving either
 * one point per step or one min/max point per key slice, with optional id rows and color-tree lane
 * data. Tree getters leave per-step state in a ColorTreeTrack that the same visit reads next, so
 * getters run once per step, in order, on one thread. Other endpoints list step properties, set
 * the inspecting key, edit item ranges and the shared color guide, and build 360-degree cycle
 * lines for the selected step.
 */
using SyleMex_webservice.Common;
using SyleMex_webservice.Environments;
using Hi.Coloring;
using Hi.Common.FileLines;
using Hi.Common.Messages;
using Hi.CutterLocations.ClStrips;
using Hi.Geom;
using Hi.Geom.UnitUtils;
using Hi.Mapping;
using Hi.MachiningProcs;
using Hi.MachiningSteps;
using Hi.MillingForces;
using Hi.MillingStepUtils;
using Hi.MillingForces.Training;
using Hi.NcParsers;
using Hi.Parallels;
using Microsoft.AspNetCore.Mvc;
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;

namespace SyleMex_webservice.Execution
{
    // Execution charts: the strip chart of per-step quantities over the
    // visible step range, the step-property and color-guide settings behind
    // it, and the 360-degree cycle lines of the selected step.
    [ApiController]
    [Route("api/execution")]
    [HeldToProjectGeneration]
    public class ExecutionChartsController : ControllerBase
    {
        /// <summary>
        /// Injected services. The project service owns the strip, the project, the inspecting key,
        /// the step-property dictionary and the shared color guide that the endpoints read and
        /// write. The catalog service resolves labels in the request language, and the user service
        /// carries the physics switch.
        /// </summary>
        private readonly LocalProjectService _projectService;
        private readonly PresentCatalogService _presentCatalogService;
        private readonly UserService _userService;
        private readonly ILogger<ExecutionChartsController> _logger;

        /// <summary>
        /// The single switch gating the step-physics capability server-side:
        /// the flag only decides what a response discloses. Read live,
        /// project-free.
        /// </summary>
        private bool EnablePhysics => _userService?.EnablePhysics ?? false;

        /// <summary>
        /// Drops the physics items from a strip-chart category list while
        /// the flag is off. Every physics chart entry keys its own catalog
        /// key, so the key tells.
        /// </summary>
        private List<StripItem> FilterPhysicsItems(List<StripItem> specs)
            => EnablePhysics
                ? specs
                : specs.FindAll(s => !StepPhysicsKeys.IsPhysics(s.CatalogKey ?? s.Key));

        public ExecutionChartsController(LocalProjectService projectService, PresentCatalogService presentCatalogService, UserService userService, ILogger<ExecutionChartsController> logger)
        {
            _projectService = projectService;
            _presentCatalogService = presentCatalogService;
            _userService = userService;
            _logger = logger;
        }

        /// <summary>
        /// The strip chart: min/max per physical dimension item against the category.
        /// aspect = Availability | SurfaceRoughness | Force | Individual.
        /// </summary>
        public enum StripAspect { Availability, SurfaceRoughness, Force, Individual }

        // The strip chart's x axis: the step index or the step's end time.
        public enum StripXValueCategory { IndexByStep, IndexByTime }

        // One dimension item of the strip chart: a key, its per-step getter
        // and display label.
        private sealed record StripItem(string Key, string Label, string Unit, Func<MachiningStep, double> Getter, string CatalogKey = null, bool IsCategorical = false, string CategoryLabelPrefix = null, ColorTreeTrack Tree = null, IReadOnlyDictionary<int, string> ValueLabels = null, double Scale = 1);
        // Guards one chart pass against conflating two inspecting-column
        // generations.
        private sealed class StaleSlots { public int Count; public int Generation = -1; }

        #region Color-tree tracks

        // The lanes a color-tree member draws into, and the values its
        // chart line fills.
        private sealed class ColorTreeTrack
        {
            /// <summary>
            /// ReadAlso turns a lane into a leaf index as Leaves.Count - 1 - lane. With 4 leaves,
            /// lane 0 is index 3 and lane 3 is index 0, and Holding's per-leaf results are indexed
            /// the same way.
            /// </summary>
            public CompiledStepColorTree Compiled;
            // node id -> lane
            public Dictionary<int, int> LaneOfId;
            // value slot -> Compiled.Leaves index of the leaf carrying a
            //                shown value
            public int[] ValueLeaves;
            // plot lane -> value slot, -1 when the lane has no value
            public int[] ValueSlotOfLane;
            /// <summary>
            /// Built per tree by the project service in NewColorTreeTrack. When it is null,
            /// ReadAlso reports no also-tops and UndecidedLanes returns an empty array.
            /// </summary>
            public StepColorTreeHoldingReader Holding;
            // lane -> its value key is withheld by the physics switch, so
            // the lane keeps its mark but has no value slot
            public bool[] ValueHiddenOfLane;

            // the tops above the holder's, as the last read left them —
            // filled by ReadAlso
            public int LastAlsoCount;
            /// <summary>
            /// Sized to Leaves.Count by NewColorTreeTrack, which bounds the writes, since ReadAlso
            /// adds at most one entry per leaf past the holder's index. Only the first
            /// LastAlsoCount entries are current; later ones are left over from earlier steps.
            /// </summary>
            public int[] LastAlsoLanes;
            /// <summary>
            /// Parallel to LastAlsoLanes: each also-top's value, or NaN when its lane has no value
            /// slot because it has no ValueKey or the physics switch withholds it.
            /// </summary>
            public float[] LastAlsoValues;
            // plot lane -> the lanes whose leaves count the same steps,
            // null when there are none
            public int[][] SameStepsLanesOfLane;

            // the inspecting key this built tree stands in for, null when
            // the tree is read for its own key
            public string StandsInFor;

            // The tree's lane for the last step read; -1 where nothing
            // holds or the step carries no value. The value rides with its
            // lane in LastValue.
            public int LastLane = -1;
            /// <summary>
            /// The chart reads this only while LastLane is 0 or more and that lane has a value
            /// slot.
            /// </summary>
            public float LastValue = float.NaN;

            /// <summary>
            /// Reads the lanes above the holder's that hold the step as well;
            /// per step, from the one chart plotting thread only.
            /// </summary>
            public void ReadAlso(MachiningStep step, int lane)
            {
                // Cleared first, so an early return below leaves no also-tops from the previous
                // step for CountLane or the chart to pick up.
                LastAlsoCount = 0;
                var leaves = Compiled.Leaves;
                var index = leaves.Count - 1 - lane;
                // CanHoldAfter false means no leaf past this index can hold the step too, so the
                // per-step Read is skipped.
                if (Holding is null || !Compiled.CanHoldAfter(index))
                    return;
                // Read gives one holding state per leaf, indexed like Compiled.Leaves, and the
                // loop takes every later index whose state is Holding. For example, with 4 leaves
                // and lane 1 (index 2), only index 3 is checked.
                var holding = Holding.Read(step, index);
                for (int i = index + 1; i < leaves.Count; i++)
                    // an also-top's value is hidden exactly like its lane
                    if (holding[i] == CompiledStepColorTree.Holding.Holding)
                    {
                        int also = leaves[i].Lane;
                        LastAlsoLanes[LastAlsoCount] = also;
                        // A lane without a value slot still counts as held but gets NaN here, and
                        // CountLane then leaves it out of the holder's same-steps totals.
                        LastAlsoValues[LastAlsoCount]
                            = ValueSlotOfLane[also] >= 0 ? (float)Holding.ValueOf(i) : float.NaN;
                        LastAlsoCount++;
                    }
            }

            /// <summary>
            /// The lanes held by a step — LastLane and LastAlsoLanes
            /// together; a step nothing holds stands for no lane. Per step,
            /// from the one chart plotting thread only.
            /// </summary>
            public int[] LastHoldingLanes()
            {
                // A new array is made on each call because the per-step chart stores the result
                // per point; a shared buffer would make every point alias the last step's lanes.
                if (LastLane < 0)
                    return Array.Empty<int>();
                var lanes = new int[1 + LastAlsoCount];
                lanes[0] = LastLane;
                Array.Copy(LastAlsoLanes, 0, lanes, 1, LastAlsoCount);
                return lanes;
            }

            /// <summary>
            /// The lanes whose holding the reader left undecided.
            /// </summary>
            public int[] UndecidedLanes()
            {
                // Leaves are walked from the last index to the first, and each leaf the reader
                // marks undecided contributes its lane.
                var leaves = Compiled.Leaves;
                if (Holding is null)
                    return Array.Empty<int>();
                var lanes = new List<int>();
                for (int i = leaves.Count - 1; i >= 0; i--)
                    if (Holding.WasUndecided(i))
                        lanes.Add(leaves[i].Lane);
                return lanes.ToArray();
            }
        }

        #endregion

        // One row of the strip chart's value-id band: a key, its own label
        // prefix, and its per-step getter.
        private sealed record IdRowSpec(string Key, string LabelPrefix, Func<MachiningStep, double> Getter);

        /// <summary>
        /// Builds the strip chart in up to two walks over the clamped range. For IndexByTime, a
        /// first walk finds the finite-key extent and the point count. A second walk then fills one
        /// point per step or, when widthHint is below that count, one min/max point per key slice.
        /// Item getters run once per step in strip order on this thread, because a tree getter
        /// leaves state in its track that the same visit reads right after.
        /// </summary>
        [HttpGet("strip-chart")]
        public IActionResult GetStripChart([FromQuery] StripAspect aspect = StripAspect.Availability, [FromQuery] StripXValueCategory xValueCategory = StripXValueCategory.IndexByTime, [FromQuery] int widthHint = 0, [FromQuery] int? dispBegin = null, [FromQuery] int? dispEnd = null, [FromQuery] string inspectingKey = null, [FromQuery] string idRows = null, CancellationToken cancellationToken = default)
        {
            // Walk copies at most this many step references per hold of the read lock. Writers on
            // the strip can therefore take the lock between chunks, and the visitors run with the
            // lock released.
            const int chunkSize = 65536;
            // DurationOf tolerates a null step or missing motion and returns 0 seconds for lane
            // totals; BeginSecondOf does not. BeginSecondOf is called only for a step that ends a
            // run of NaN keys. Only IndexByTime makes such runs, and there a finite key implies a
            // non-null step.
            static double DurationOf(MachiningStep s) => s?.MachineMotionStep?.StepDuration.TotalSeconds ?? 0;
            static double BeginSecondOf(MachiningStep s) => s.MachineMotionStep.BeginTimecode.TotalSeconds;
            try
            {
                // Without a strip or a project, the chart answers an empty, not-ready payload
                // instead of an error.
                var clStrip = _projectService?.ClStrip;
                if (clStrip is null || _projectService.MachiningProject is null)
                    return Ok(EmptyStripPayload(aspect, xValueCategory));
                bool unresolvedKey = false;
                bool pendingKey = false;
                // Shared with the Individual getter built below. It records the inspecting-slot
                // generation that the getter reads and counts steps lacking a slot of that
                // generation; the payload turns both into its pending flag.
                var staleSlots = new StaleSlots();
                // Individual builds its item from the requested key and may set the unresolved or
                // pending flag. The fixed aspects take their items, drop physics items while the
                // switch is off, and localize the labels.
                var itemSpecs = aspect == StripAspect.Individual
                    ? BuildIndividualItemSpecs(inspectingKey, staleSlots, out unresolvedKey, out pendingKey)
                    : LocalizeStripItems(FilterPhysicsItems(GetStripItemsForAspect(aspect)));
                // No item (for example, when the filter leaves no fixed item or the key yields
                // none) gives the empty payload carrying the Individual flags.
                if (itemSpecs.Count == 0)
                    return Ok(EmptyStripPayload(aspect, xValueCategory, unresolvedKey, pendingKey));

                int totalCount, actualBegin, actualEnd;
                // The bounds are taken under the strip's read lock so the count and the display
                // bounds agree. Example: 1000 poses with dispBegin -3 and dispEnd 5000 give 0 and
                // 1000. A null bound falls back to the strip's own display bounds, and an end
                // below the begin collapses to an empty range.
                using (ReaderWriterLockUtil.ReadLock(clStrip.StripPosesClearLock))
                {
                    totalCount = clStrip.StripPoses.Count;
                    actualBegin = Math.Max(0, dispBegin ?? clStrip.GetDispBegin());
                    actualEnd = Math.Min(totalCount, dispEnd ?? clStrip.AbsDispEnd);
                    if (actualEnd < actualBegin)
                        actualEnd = actualBegin;
                }

                // IndexByStep keys each step by its strip index, so every key is finite.
                // IndexByTime keys by end time in seconds and gives NaN for a pose without a
                // machining step; the walks below turn those into gaps.
                Func<MachiningStep, int, double> keyFunc = xValueCategory switch
                {
                    StripXValueCategory.IndexByStep => (_, origIndex) => origIndex,
                    StripXValueCategory.IndexByTime => (s, _) => s is null ? double.NaN : s.EndTimecode.TotalSeconds,
                    _ => throw new ArgumentOutOfRangeException(nameof(xValueCategory)),
                };

                // Visits the steps of the range in chunks, each chunk copied
                // under the strip's read lock.
                void Walk(Action<MachiningStep, int> visit)
                {
                    // The pooled buffer may be longer than chunkSize; only the first count entries
                    // of each chunk are read. Returning it with clearArray true drops the step
                    // references it held.
                    var buffer = ArrayPool<MachiningStep>.Shared.Rent(chunkSize);
                    try
                    {
                        for (int begin = actualBegin; begin < actualEnd; begin += chunkSize)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            int count = Math.Min(chunkSize, actualEnd - begin);
                            using (ReaderWriterLockUtil.ReadLock(clStrip.StripPosesClearLock))
                            {
                                // The lock is released between chunks, so the strip can shrink in
                                // between; the count is clamped again, and nothing left ends the
                                // walk early.
                                count = Math.Min(count, clStrip.StripPoses.Count - begin);
                                if (count <= 0)
                                    return;
                                // A null pose is copied as a null step and still visited, so the
                                // visitor sees every index of the chunk.
                                for (int k = 0; k < count; k++)
                                    buffer[k] = clStrip.StripPoses[begin + k]?.MachiningStep;
                            }
                            // Visits run outside the lock, on the copied references.
                            for (int k = 0; k < count; k++)
                            {
                                visit(buffer[k], begin + k);
                                // Cancellation is also polled inside a chunk every 8192 steps; the
                                // mask is true at k = 8191, 16383 and so on.
                                if ((k & 8191) == 8191)
                                    cancellationToken.ThrowIfCancellationRequested();
                            }
                        }
                    }
                    finally
                    {
                        // Reached on normal end, early return, cancellation and a visitor's
                        // exception alike.
                        ArrayPool<MachiningStep>.Shared.Return(buffer, true);
                    }
                }

                // The x extent of the finite keys. firstKey and lastKey bound the slices of the
                // bucketed pass. lastFiniteOrigIndex is the strip index of the last finite key:
                // the bucketed walk stops there, and its final point carries it.
                double firstKey = double.NaN;
                double lastKey = double.NaN;
                // This default, the range's last index, is exact for IndexByStep, where every key
                // is finite.
                int lastFiniteOrigIndex = actualEnd - 1;
                int finiteCount;
                if (xValueCategory == StripXValueCategory.IndexByStep)
                {
                    // Every index counts; for example, the range 10..20 gives 10 points keyed 10
                    // through 19.
                    finiteCount = actualEnd - actualBegin;
                    if (finiteCount > 0)
                    {
                        firstKey = actualBegin;
                        lastKey = actualEnd - 1;
                    }
                }
                else
                {
                    // a run of steps without a key counts as one gap point
                    int n = 0;
                    // Only a run between finite keys adds a point; a leading run (while n is still
                    // 0) and a trailing run add none. Example: keys NaN, 1, 2, NaN, NaN, 5 give n
                    // = 4, matching the per-step points 1, 2, gap, 5.
                    bool holeBefore = false;
                    Walk((step, origIndex) =>
                    {
                        double key = keyFunc(step, origIndex);
                        if (double.IsNaN(key))
                        {
                            if (n > 0)
                                holeBefore = true;
                            return;
                        }
                        if (holeBefore)
                        {
                            holeBefore = false;
                            n++;
                        }
                        if (n == 0)
                            firstKey = key;
                        lastKey = key;
                        lastFiniteOrigIndex = origIndex;
                        n++;
                    });
                    finiteCount = n;
                }

                int itemCount = itemSpecs.Count;
                // A widthHint of 0 or below means one point per finite point. A hint below
                // finiteCount switches to buckets; for example, a hint of 800 for 100000 points
                // gives roughly one min/max point per slice of an 800-slice range.
                int width = widthHint > 0 ? widthHint : finiteCount;
                bool bucketed = width < finiteCount;
                // Id rows are read per step beside the items. rowLastValue starts at NaN, so the
                // first value of each row opens run 0.
                var rowSpecs = BuildIdRowSpecs(idRows);
                int rowCount = rowSpecs.Count;
                var outRowMin = new double[rowCount][];
                var outRowMax = new double[rowCount][];
                var outRowRun = new int[rowCount][];
                var rowLastValue = new double[rowCount];
                var rowRunNow = new int[rowCount];
                Array.Fill(rowLastValue, double.NaN);
                var outMin = new double[itemCount][];
                var outMax = new double[itemCount][];
                // The strip index that gave each bucket's min and max. These are filled only in
                // the bucketed pass and sent as null otherwise.
                int[][] outMinStep = null;
                int[][] outMaxStep = null;
                // Lane data is gathered only for a single item that carries a tree, which only the
                // Individual path builds; without one, laneCount and valueCount are 0.
                var track = itemCount == 1 ? itemSpecs[0].Tree : null;
                int laneCount = track?.Compiled.Leaves.Count ?? 0;
                int valueCount = track?.ValueLeaves.Length ?? 0;
                // Per-lane step counts and seconds for the tree's lane totals, plus the same
                // totals for steps that no lane holds.
                var laneSteps = new int[laneCount];
                var laneSeconds = new double[laneCount];
                int noValueSteps = 0;
                double noValueSeconds = 0;
                int[][] holdingLanes = null;
                int[] leafStepIndex = null;
                double[][] valueMin = null;
                double[][] valueMax = null;
                double[] outXs;
                int[] outIndexes;

                // The run number of an id row: it grows each time the row's
                // value changes; -1 for no value.
                int RunOf(int r, double v)
                {
                    // NaN leaves rowLastValue untouched, so a run continues across a gap. Example:
                    // values 3, 3, 5, NaN, 5, 3 give runs 0, 0, 1, -1, 1, 2.
                    if (double.IsNaN(v))
                        return -1;
                    if (!double.IsNaN(rowLastValue[r]) && v != rowLastValue[r])
                        rowRunNow[r]++;
                    rowLastValue[r] = v;
                    return rowRunNow[r];
                }

                // Adds the step's duration to the lane holding it, or to the
                // no-value total.
                void CountLane(MachiningStep s)
                {
                    // Reads the track state that the item getter left for this same step, so it
                    // must be called after the getters. A null step adds nothing, not even to the
                    // no-value total.
                    if (s is null)
                        return;
                    double seconds = DurationOf(s);
                    if (track.LastLane >= 0)
                    {
                        laneSteps[track.LastLane]++;
                        laneSeconds[track.LastLane] += seconds;
                        // Besides the holder, an also-top lane counts when it is listed among the
                        // holder lane's same-steps lanes and carries a value. One step can
                        // therefore add its seconds to several lanes.
                        var sameSteps = track.SameStepsLanesOfLane?[track.LastLane];
                        if (sameSteps != null)
                            for (int a = 0; a < track.LastAlsoCount; a++)
                                if (Array.IndexOf(sameSteps, track.LastAlsoLanes[a]) >= 0 && !float.IsNaN(track.LastAlsoValues[a]))
                                {
                                    laneSteps[track.LastAlsoLanes[a]]++;
                                    laneSeconds[track.LastAlsoLanes[a]] += seconds;
                                }
                    }
                    else
                    {
                        noValueSteps++;
                        noValueSeconds += seconds;
                    }
                }

                if (!bucketed)
                {
                    // one point per step
                    outXs = new double[finiteCount];
                    outIndexes = new int[finiteCount];
                    for (int i = 0; i < itemCount; i++)
                    {
                        outMin[i] = new double[finiteCount];
                        outMax[i] = new double[finiteCount];
                    }
                    for (int r = 0; r < rowCount; r++)
                    {
                        outRowMin[r] = new double[finiteCount];
                        outRowRun[r] = new int[finiteCount];
                    }
                    // The tree series per point: the lanes holding the step, the step's index when
                    // a lane holds it (else -1), and one value array per value slot.
                    var rawHolding = track != null ? new int[finiteCount][] : null;
                    var rawTopStep = track != null ? new int[finiteCount] : null;
                    var rawValues = track != null ? new double[valueCount][] : null;
                    for (int v = 0; v < valueCount; v++)
                        rawValues[v] = new double[finiteCount];
                    int j = 0;
                    bool holeBefore = false;
                    Walk((step, origIndex) =>
                    {
                        // The first walk sized the arrays, and the strip can change between walks,
                        // so points beyond that count are dropped.
                        if (j >= finiteCount)
                            return;
                        double key = keyFunc(step, origIndex);
                        if (double.IsNaN(key))
                        {
                            if (j > 0)
                                holeBefore = true;
                            return;
                        }
                        if (holeBefore)
                        {
                            // the gap point: no values
                            holeBefore = false;
                            // The gap point sits at the begin time of the step after the gap and
                            // carries the previous strip index. All its values are NaN and its
                            // runs are -1.
                            outXs[j] = BeginSecondOf(step);
                            outIndexes[j] = origIndex - 1;
                            for (int i = 0; i < itemCount; i++)
                            {
                                outMin[i][j] = double.NaN;
                                outMax[i][j] = double.NaN;
                            }
                            for (int r = 0; r < rowCount; r++)
                            {
                                outRowMin[r][j] = double.NaN;
                                outRowRun[r][j] = -1;
                            }
                            if (track != null)
                            {
                                rawHolding[j] = Array.Empty<int>();
                                rawTopStep[j] = -1;
                                for (int v = 0; v < valueCount; v++)
                                    rawValues[v][j] = double.NaN;
                            }
                            j++;
                            if (j >= finiteCount)
                                return;
                        }
                        outXs[j] = key;
                        outIndexes[j] = origIndex;
                        for (int i = 0; i < itemCount; i++)
                        {
                            // The getters run before the tree block below, because an Individual
                            // tree getter sets LastLane, LastValue and the also-tops for this very
                            // step. Reading the track first would see the previous step's state.
                            double value = itemSpecs[i].Getter(step);
                            outMin[i][j] = value;
                            outMax[i][j] = value;
                        }
                        for (int r = 0; r < rowCount; r++)
                        {
                            double value = rowSpecs[r].Getter(step);
                            outRowMin[r][j] = value;
                            outRowRun[r][j] = RunOf(r, value);
                        }
                        if (track != null)
                        {
                            // The holder's value goes to its lane's slot and each also-top's value
                            // to its own slot; every other slot stays NaN for this point.
                            int top = track.LastLane;
                            rawHolding[j] = track.LastHoldingLanes();
                            rawTopStep[j] = top >= 0 ? origIndex : -1;
                            for (int v = 0; v < valueCount; v++)
                                rawValues[v][j] = double.NaN;
                            int slot = top >= 0 ? track.ValueSlotOfLane[top] : -1;
                            if (slot >= 0)
                                rawValues[slot][j] = track.LastValue;
                            for (int a = 0; a < track.LastAlsoCount; a++)
                            {
                                int alsoSlot = track.ValueSlotOfLane[track.LastAlsoLanes[a]];
                                if (alsoSlot >= 0)
                                    rawValues[alsoSlot][j] = track.LastAlsoValues[a];
                            }
                            // Counted for each step with a finite key, after the getter updated
                            // the track.
                            CountLane(step);
                        }
                        j++;
                    });
                    // If there are fewer points than the first walk counted (for example, after
                    // the strip shrank), every series is trimmed to the points written.
                    if (j < finiteCount)
                    {
                        Array.Resize(ref outXs, j);
                        Array.Resize(ref outIndexes, j);
                        for (int i = 0; i < itemCount; i++)
                        {
                            Array.Resize(ref outMin[i], j);
                            Array.Resize(ref outMax[i], j);
                        }
                        for (int r = 0; r < rowCount; r++)
                        {
                            Array.Resize(ref outRowMin[r], j);
                            Array.Resize(ref outRowRun[r], j);
                        }
                        if (rawHolding != null)
                            Array.Resize(ref rawHolding, j);
                        if (rawTopStep != null)
                            Array.Resize(ref rawTopStep, j);
                        for (int v = 0; v < valueCount; v++)
                            Array.Resize(ref rawValues[v], j);
                    }
                    // Each point holds one value, so min and max share the same arrays here, as do
                    // the row mins and maxes.
                    holdingLanes = rawHolding;
                    leafStepIndex = rawTopStep;
                    valueMin = rawValues;
                    valueMax = rawValues;
                    for (int r = 0; r < rowCount; r++)
                        outRowMax[r] = outRowMin[r];
                }
                else
                {
                    // one min/max point per key slice of the width
                    double sliceLen = (lastKey - firstKey) / width;
                    // queuedKey is the start of the current slice. After a gap or a slice change,
                    // it is realigned to a multiple of sliceLen rather than to firstKey: key 7.3
                    // with 2 s slices gives 6.
                    double queuedKey = firstKey;
                    // The accumulators start at +inf/-inf with step -1. A bucket that no value
                    // entered keeps min above max, which the output stage turns into NaN.
                    var bucketMin = new double[itemCount];
                    var bucketMax = new double[itemCount];
                    var bucketMinStep = new int[itemCount];
                    var bucketMaxStep = new int[itemCount];
                    for (int i = 0; i < itemCount; i++)
                    {
                        bucketMin[i] = double.PositiveInfinity;
                        bucketMax[i] = double.NegativeInfinity;
                        bucketMinStep[i] = -1;
                        bucketMaxStep[i] = -1;
                    }
                    var bucketRowMin = new double[rowCount];
                    var bucketRowMax = new double[rowCount];
                    var bucketRowRun = new int[rowCount];
                    Array.Fill(bucketRowMin, double.PositiveInfinity);
                    Array.Fill(bucketRowMax, double.NegativeInfinity);
                    Array.Fill(bucketRowRun, -1);
                    // Row buckets are kept only when rows were asked for. The capacity of width +
                    // 2 allows a point per slice plus gap and final points.
                    var rowMinList = new List<double[]>(rowCount > 0 ? width + 2 : 0);
                    var rowMaxList = new List<double[]>(rowCount > 0 ? width + 2 : 0);
                    var rowRunList = new List<int[]>(rowCount > 0 ? width + 2 : 0);
                    // One bit per lane, 64 lanes per word; 70 lanes need (70 + 63) >> 6 = 2 words.
                    var bucketHolding = new ulong[(laneCount + 63) >> 6];
                    int bucketTopLane = -1;
                    int bucketTopStep = -1;
                    var bucketValueMin = new double[valueCount];
                    var bucketValueMax = new double[valueCount];

                    // Empties the bucket's tree part: no lanes, no top lane, and empty value
                    // ranges.
                    void ResetBucketTree()
                    {
                        Array.Clear(bucketHolding);
                        bucketTopLane = -1;
                        bucketTopStep = -1;
                        for (int v = 0; v < valueCount; v++)
                        {
                            bucketValueMin[v] = double.PositiveInfinity;
                            bucketValueMax[v] = double.NegativeInfinity;
                        }
                    }

                    ResetBucketTree();
                    var holdingList = track != null ? new List<int[]>(width + 2) : null;
                    var topStepList = track != null ? new List<int>(width + 2) : null;
                    var valueMinList = track != null ? new List<double[]>(width + 2) : null;
                    var valueMaxList = track != null ? new List<double[]>(width + 2) : null;
                    var xsList = new List<double>(width + 2);
                    var indexList = new List<int>(width + 2);
                    var minList = new List<double[]>(width + 2);
                    var maxList = new List<double[]>(width + 2);
                    var minStepList = new List<int[]>(width + 2);
                    var maxStepList = new List<int[]>(width + 2);
                    // prevKey is the last finite key seen and becomes the x of a closed bucket.
                    // holeFirstIndex is the first strip index of the current NaN run.
                    double prevKey = firstKey;
                    int j = 0;
                    bool holeBefore = false;
                    int holeFirstIndex = -1;

                    // Emits the current bucket as one point.
                    void Flush(double key, int origIndex)
                    {
                        // The accumulators are reused after ResetBucket, so each point gets copies
                        // of them.
                        xsList.Add(key);
                        indexList.Add(origIndex);
                        var mins = new double[itemCount];
                        var maxs = new double[itemCount];
                        Array.Copy(bucketMin, mins, itemCount);
                        Array.Copy(bucketMax, maxs, itemCount);
                        minList.Add(mins);
                        maxList.Add(maxs);
                        var minSteps = new int[itemCount];
                        var maxSteps = new int[itemCount];
                        Array.Copy(bucketMinStep, minSteps, itemCount);
                        Array.Copy(bucketMaxStep, maxSteps, itemCount);
                        minStepList.Add(minSteps);
                        maxStepList.Add(maxSteps);
                        if (rowCount > 0)
                        {
                            rowMinList.Add((double[])bucketRowMin.Clone());
                            rowMaxList.Add((double[])bucketRowMax.Clone());
                            rowRunList.Add((int[])bucketRowRun.Clone());
                        }
                        if (track != null)
                        {
                            holdingList.Add(LanesOf(bucketHolding, laneCount));
                            topStepList.Add(bucketTopStep);
                            var vMin = new double[valueCount];
                            var vMax = new double[valueCount];
                            for (int v = 0; v < valueCount; v++)
                            {
                                // A slot that no step filled keeps min above max and is sent as
                                // NaN.
                                bool empty = bucketValueMin[v] > bucketValueMax[v];
                                vMin[v] = empty ? double.NaN : bucketValueMin[v];
                                vMax[v] = empty ? double.NaN : bucketValueMax[v];
                            }
                            valueMinList.Add(vMin);
                            valueMaxList.Add(vMax);
                        }
                    }

                    void ResetBucket()
                    {
                        for (int i = 0; i < itemCount; i++)
                        {
                            bucketMin[i] = double.PositiveInfinity;
                            bucketMax[i] = double.NegativeInfinity;
                            bucketMinStep[i] = -1;
                            bucketMaxStep[i] = -1;
                        }
                        Array.Fill(bucketRowMin, double.PositiveInfinity);
                        Array.Fill(bucketRowMax, double.NegativeInfinity);
                        Array.Fill(bucketRowRun, -1);
                        if (track != null)
                            ResetBucketTree();
                    }

                    Walk((step, origIndex) =>
                    {
                        // Steps after the last finite key are skipped, so a trailing run without
                        // keys adds no gap; the final Flush covers the rest.
                        if (origIndex > lastFiniteOrigIndex)
                            return;
                        double key = keyFunc(step, origIndex);
                        if (double.IsNaN(key))
                        {
                            // A gap opens only after a finite key was seen, and it remembers where
                            // its run began; later NaN steps of the same run change nothing.
                            if (j > 0 && !holeBefore)
                            {
                                holeBefore = true;
                                holeFirstIndex = origIndex;
                            }
                            return;
                        }
                        if (holeBefore)
                        {
                            // close the bucket before the gap, then an empty
                            // point marks the gap itself
                            holeBefore = false;
                            Flush(prevKey, holeFirstIndex);
                            ResetBucket();
                            Flush(BeginSecondOf(step), origIndex);
                            // The next slice starts at the first key after the gap.
                            queuedKey = Math.Floor(key / sliceLen) * sliceLen;
                        }
                        // A key a full slice past the bucket's start closes the bucket at the last
                        // key inside it. The closed point carries the index of the step that opens
                        // the next bucket. When j == 0 there is no earlier key, so the current one
                        // is used.
                        if (key - queuedKey >= sliceLen)
                        {
                            Flush(j == 0 ? key : prevKey, origIndex);
                            queuedKey = Math.Floor(key / sliceLen) * sliceLen;
                            ResetBucket();
                        }
                        // The getters run first so a tree item sets the track for this step before
                        // the tree block reads it. A NaN value fails both comparisons and never
                        // enters a bucket.
                        for (int i = 0; i < itemCount; i++)
                        {
                            double value = itemSpecs[i].Getter(step);
                            if (value < bucketMin[i])
                            {
                                bucketMin[i] = value;
                                bucketMinStep[i] = origIndex;
                            }
                            if (value > bucketMax[i])
                            {
                                bucketMax[i] = value;
                                bucketMaxStep[i] = origIndex;
                            }
                        }
                        // Rows keep their min, their max and the last run number seen in the
                        // bucket; a bucket with no row value keeps run -1.
                        for (int r = 0; r < rowCount; r++)
                        {
                            double value = rowSpecs[r].Getter(step);
                            if (value < bucketRowMin[r])
                                bucketRowMin[r] = value;
                            if (value > bucketRowMax[r])
                                bucketRowMax[r] = value;
                            int run = RunOf(r, value);
                            if (run >= 0)
                                bucketRowRun[r] = run;
                        }
                        if (track != null)
                        {
                            // the bucket keeps the holdings of its topmost lane only
                            int top = track.LastLane;
                            // A lane higher than the bucket's current top discards what lower
                            // lanes gathered. A lower lane, or -1 for a step that no lane holds,
                            // adds nothing. Example: lanes 2, 5, 3 in one bucket keep only lane
                            // 5's holdings and values.
                            if (top > bucketTopLane)
                            {
                                bucketTopLane = top;
                                bucketTopStep = origIndex;
                                Array.Clear(bucketHolding);
                                for (int v = 0; v < valueCount; v++)
                                {
                                    bucketValueMin[v] = double.PositiveInfinity;
                                    bucketValueMax[v] = double.NegativeInfinity;
                                }
                            }
                            if (top >= 0 && top == bucketTopLane)
                            {
                                // Sets bit top & 63 of word top >> 6; lane 65 sets bit 1 of word
                                // 1.
                                bucketHolding[top >> 6] |= 1ul << (top & 63);
                                int slot = track.ValueSlotOfLane[top];
                                if (slot >= 0)
                                {
                                    float value = track.LastValue;
                                    if (value < bucketValueMin[slot])
                                        bucketValueMin[slot] = value;
                                    if (value > bucketValueMax[slot])
                                        bucketValueMax[slot] = value;
                                }
                                for (int a = 0; a < track.LastAlsoCount; a++)
                                {
                                    int also = track.LastAlsoLanes[a];
                                    bucketHolding[also >> 6] |= 1ul << (also & 63);
                                    int alsoSlot = track.ValueSlotOfLane[also];
                                    if (alsoSlot >= 0)
                                    {
                                        float value = track.LastAlsoValues[a];
                                        if (value < bucketValueMin[alsoSlot])
                                            bucketValueMin[alsoSlot] = value;
                                        if (value > bucketValueMax[alsoSlot])
                                            bucketValueMax[alsoSlot] = value;
                                    }
                                }
                            }
                            // Lane totals count every keyed step, whatever the top-lane filter
                            // kept for the bucket.
                            CountLane(step);
                        }
                        prevKey = key;
                        j++;
                    });
                    // The last bucket is closed at the last finite key, so the series ends at
                    // lastKey.
                    Flush(lastKey, lastFiniteOrigIndex);
                    outXs = xsList.ToArray();
                    outIndexes = indexList.ToArray();
                    if (track != null)
                    {
                        holdingLanes = holdingList.ToArray();
                        leafStepIndex = topStepList.ToArray();
                        // Turns the per-point value ranges into one min series and one max series
                        // per value slot.
                        valueMin = new double[valueCount][];
                        valueMax = new double[valueCount][];
                        for (int v = 0; v < valueCount; v++)
                        {
                            valueMin[v] = new double[outXs.Length];
                            valueMax[v] = new double[outXs.Length];
                            for (int x = 0; x < outXs.Length; x++)
                            {
                                valueMin[v][x] = valueMinList[x][v];
                                valueMax[v][x] = valueMaxList[x][v];
                            }
                        }
                    }
                    // A bucket that no row value entered reads NaN with run -1.
                    for (int r = 0; r < rowCount; r++)
                    {
                        outRowMin[r] = new double[outXs.Length];
                        outRowMax[r] = new double[outXs.Length];
                        outRowRun[r] = new int[outXs.Length];
                        for (int x = 0; x < outXs.Length; x++)
                        {
                            double low = rowMinList[x][r];
                            double high = rowMaxList[x][r];
                            bool empty = low > high;
                            outRowMin[r][x] = empty ? double.NaN : low;
                            outRowMax[r][x] = empty ? double.NaN : high;
                            outRowRun[r][x] = empty ? -1 : rowRunList[x][r];
                        }
                    }
                    outMinStep = new int[itemCount][];
                    outMaxStep = new int[itemCount][];
                    for (int i = 0; i < itemCount; i++)
                    {
                        outMin[i] = new double[outXs.Length];
                        outMax[i] = new double[outXs.Length];
                        outMinStep[i] = new int[outXs.Length];
                        outMaxStep[i] = new int[outXs.Length];
                    }
                    // Empty item buckets become NaN, and their step indexes stay -1.
                    for (int x = 0; x < outXs.Length; x++)
                        for (int i = 0; i < itemCount; i++)
                        {
                            double low = minList[x][i];
                            double high = maxList[x][i];
                            if (low > high)
                            {
                                low = double.NaN;
                                high = double.NaN;
                            }
                            outMin[i][x] = low;
                            outMax[i][x] = high;
                            outMinStep[i][x] = minStepList[x][i];
                            outMaxStep[i][x] = maxStepList[x][i];
                        }
                }

                int pointCount = outXs.Length;
                // If the generation moved since the Individual getter captured it, the inspecting
                // column changed under this pass. The payload then reports pending and echoes the
                // captured generation.
                int currentGeneration = _projectService.InspectingSlotGeneration;
                bool staleGeneration = staleSlots.Generation >= 0 && currentGeneration != staleSlots.Generation;
                var items = new object[itemSpecs.Count];
                for (int i = 0; i < itemSpecs.Count; i++)
                {
                    var spec = itemSpecs[i];
                    items[i] = new
                    {
                        key = spec.Key,
                        label = spec.Label,
                        unit = spec.Unit,
                        scale = spec.Scale,
                        min = outMin[i],
                        max = outMax[i],
                        minStep = outMinStep?[i],
                        maxStep = outMaxStep?[i],
                        isCategorical = spec.IsCategorical,
                        categoryLabelPrefix = spec.IsCategorical ? spec.CategoryLabelPrefix ?? "" : null,
                        valueLabels = spec.ValueLabels,
                        idColors = spec.IsCategorical ? IdColorsPayload(spec.Key, outMin[i], outMax[i], spec.Tree) : null,
                        colorTree = spec.Tree is null ? null : ColorTreePayload(spec.Key, spec.Tree, holdingLanes, leafStepIndex, valueMin, valueMax, laneSteps, laneSeconds, noValueSteps, noValueSeconds),
                    };
                }
                var rows = new object[rowCount];
                for (int r = 0; r < rowCount; r++)
                    rows[r] = new
                    {
                        key = rowSpecs[r].Key,
                        labelPrefix = rowSpecs[r].LabelPrefix,
                        min = outRowMin[r],
                        max = outRowMax[r],
                        run = outRowRun[r],
                    };
                return Ok(new
                {
                    success = true,
                    ready = pointCount > 0,
                    aspect = aspect.ToString(),
                    xValueCategory = xValueCategory.ToString(),
                    xs = outXs,
                    indexes = outIndexes,
                    items,
                    idRows = rows,
                    bucketed,
                    dispBegin = actualBegin,
                    dispEnd = actualEnd,
                    totalCount,
                    unresolvedKey = false,
                    pending = staleSlots.Count > 0 | staleGeneration,
                    generation = staleSlots.Generation >= 0 ? staleSlots.Generation : currentGeneration,
                });
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only a cancellation of this request's token maps to the empty payload; other
                // cancellations fall through to the general handler.
                return Ok(EmptyStripPayload(aspect, xValueCategory));
            }
            catch (Exception ex)
            {
                // Failures answer 200 with success false and the exception message.
                _logger.LogError(ex, "Error building strip chart for aspect {Aspect}", aspect);
                return Ok(new { success = false, notification = ex.Message });
            }
        }

        /// <summary>
        /// The not-ready strip payload: empty series and zero bounds, carrying only the two
        /// Individual flags.
        /// </summary>
        private static object EmptyStripPayload(StripAspect aspect, StripXValueCategory xValueCategory, bool unresolvedKey = false, bool pending = false)
            => new
            {
                success = true,
                ready = false,
                aspect = aspect.ToString(),
                xValueCategory = xValueCategory.ToString(),
                xs = Array.Empty<double>(),
                indexes = Array.Empty<int>(),
                items = Array.Empty<object>(),
                idRows = Array.Empty<object>(),
                bucketed = false,
                dispBegin = 0,
                dispEnd = 0,
                totalCount = 0,
                unresolvedKey,
                pending,
            };

        // The one-based file number of the step's source line, NaN when
        // the source carries none.
        private static double FileNoOf(MachiningStep s)
        {
            // Tries three sources in turn: the snapshot's own file-line index, then an indexed
            // file line, then the begin of the sentence's character segment. Each index is
            // zero-based, so index 0 reads as file 1.
            var carrier = s?.SourceCommand;
            if (carrier is SentenceSnapshot sentence)
                return sentence.TryGetFileLineIndex(out int hiFile, out _) ? hiFile + 1 : double.NaN;
            if (carrier is IIndexedFileLine line)
                return line.FileIndex >= 0 ? line.FileIndex + 1 : double.NaN;
            var at = carrier?.GetSentence()?.CharIndexSegment?.Begin;
            return at is null ? double.NaN : at.FileIndex + 1;
        }

        // The strip chart's value-id band rows: fixed, read-only per-step
        // values.
        private static readonly (string Key, Func<MachiningStep, double> Getter)[] IdRowReaders =
        {
            ("ToolId", s => s?.MachineMotionStep?.ToolId ?? double.NaN),
            ("FileNo", FileNoOf),
        };

        // The requested id rows, comma separated; unknown and repeated
        // names are skipped.
        private List<IdRowSpec> BuildIdRowSpecs(string idRows)
        {
            // Names keep request order, so "FileNo, ToolId,FileNo,Other" gives FileNo then ToolId.
            // The label prefix comes from the step-property entry of the same name and is empty
            // when there is none.
            var specs = new List<IdRowSpec>();
            if (string.IsNullOrWhiteSpace(idRows))
                return specs;
            var dict = _projectService?.StepPropertyAccessDictionary;
            foreach (var name in idRows.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Names match the reader keys ordinally, so "toolid" is not ToolId.
                int at = Array.FindIndex(IdRowReaders, x => string.Equals(x.Key, name, StringComparison.Ordinal));
                if (at < 0 || specs.Exists(s => s.Key == name))
                    continue;
                PropertyAccess<MachiningStep> entry = null;
                dict?.TryGetValue(name, out entry);
                specs.Add(new IdRowSpec(IdRowReaders[at].Key, entry?.PresentAttribute?.CategoryLabelPrefix ?? "", IdRowReaders[at].Getter));
            }
            return specs;
        }

        // The lanes set in a bit set, top lane first.
        private static int[] LanesOf(ulong[] words, int laneCount)
        {
            // Counts first so the result is sized exactly, then fills from the highest lane down.
            // Example: bits 0, 3 and 65 of 70 lanes give [65, 3, 0].
            int count = 0;
            for (int lane = 0; lane < laneCount; lane++)
                if ((words[lane >> 6] & (1ul << (lane & 63))) != 0)
                    count++;
            if (count == 0)
                return Array.Empty<int>();
            var lanes = new int[count];
            int at = 0;
            for (int lane = laneCount - 1; lane >= 0; lane--)
                if ((words[lane >> 6] & (1ul << (lane & 63))) != 0)
                    lanes[at++] = lane;
            return lanes;
        }

        /// <summary>
        /// Builds a tree's lane maps. Value slots go, in leaf order, to leaves with a non-empty
        /// ValueKey that the physics switch does not withhold; a withheld leaf keeps its lane with
        /// ValueHiddenOfLane set. Example: ValueKeys on leaves 1 and 3, with leaf 3's withheld,
        /// give one slot, for leaf 1's lane.
        /// </summary>
        private ColorTreeTrack NewColorTreeTrack(CompiledStepColorTree compiled)
        {
            var leaves = compiled.Leaves;
            var track = new ColorTreeTrack
            {
                Compiled = compiled,
                LaneOfId = new Dictionary<int, int>(leaves.Count),
                ValueSlotOfLane = new int[leaves.Count],
                ValueHiddenOfLane = new bool[leaves.Count],
                LastAlsoLanes = new int[leaves.Count],
                LastAlsoValues = new float[leaves.Count],
                Holding = _projectService.NewStepColorTreeHoldingReader(compiled),
            };
            // -1 marks lanes without a value slot until the loop assigns one.
            Array.Fill(track.ValueSlotOfLane, -1);
            var valueLeaves = new List<int>();
            for (int i = 0; i < leaves.Count; i++)
            {
                var leaf = leaves[i];
                track.LaneOfId[leaf.Id] = leaf.Lane;
                bool hidden = !string.IsNullOrEmpty(leaf.ValueKey) && IsHiddenKey(leaf.ValueKey);
                track.ValueHiddenOfLane[leaf.Lane] = hidden;
                if (!string.IsNullOrEmpty(leaf.ValueKey) && !hidden)
                {
                    track.ValueSlotOfLane[leaf.Lane] = valueLeaves.Count;
                    valueLeaves.Add(i);
                }
            }
            track.ValueLeaves = valueLeaves.ToArray();
            // A second pass, once every id has its lane: a leaf with SameStepsAsId and its own
            // value slot is added to the same-steps list of the lane its id names. An id that is
            // not in the tree is skipped.
            foreach (var leaf in leaves)
            {
                if (leaf.SameStepsAsId is int sameAsId
                    && track.ValueSlotOfLane[leaf.Lane] >= 0
                    && track.LaneOfId.TryGetValue(sameAsId, out int targetLane))
                {
                    // Created on the first such leaf, so a tree without any keeps null, which
                    // CountLane checks. Each addition appends into a new array.
                    track.SameStepsLanesOfLane ??= new int[leaves.Count][];
                    track.SameStepsLanesOfLane[targetLane] = [.. track.SameStepsLanesOfLane[targetLane] ?? Array.Empty<int>(), leaf.Lane];
                }
            }
            return track;
        }

        /// <summary>
        /// A key is withheld when it is a physics key and the switch is off.
        /// </summary>
        private bool IsHiddenKey(string key)
            => !EnablePhysics && StepPhysicsKeys.IsPhysics(key);

        /// <summary>
        /// Assembles the tree part of an item: the leaf views, per-point holdings and value ranges,
        /// undecided lanes, and per-leaf totals. The values entries pair slot v with the lane of
        /// leaf ValueLeaves[v].
        /// </summary>
        private object ColorTreePayload(string key, ColorTreeTrack track, int[][] holdingLanes, int[] leafStepIndex, double[][] valueMin, double[][] valueMax, int[] laneSteps, double[] laneSeconds, int noValueSteps, double noValueSeconds)
        {
            var compiled = track.Compiled;
            var lang = _presentCatalogService.ResolveLanguage(Request);
            return new
            {
                key,
                name = PresentCatalogService.ResolveBuiltInTreeText(key, compiled.Name, lang),
                origin = OriginOf(key),
                standsInFor = track.StandsInFor,
                editTreeId = EditTreeId(key),
                leaves = LeafViews(compiled, key, track.ValueHiddenOfLane),
                holdingLanes,
                undecidedLanes = track.UndecidedLanes(),
                leafStepIndex,
                values = track.ValueLeaves
                    .Select((leafIndex, v) => new { lane = compiled.Leaves[leafIndex].Lane, min = valueMin[v], max = valueMax[v] })
                    .ToArray(),
                laneTotals = compiled.Leaves
                    .Select(leaf => new { lane = leaf.Lane, id = leaf.Id, steps = laneSteps[leaf.Lane], seconds = laneSeconds[leaf.Lane] })
                    .ToArray(),
                noValue = new { steps = noValueSteps, seconds = noValueSeconds },
                notes = BuiltInTreeNotes.Of(_projectService, key),
            };
        }

        /// <summary>
        /// Returns builtIn for the project's built-in keys, project for trees the project saved,
        /// and session for any other key.
        /// </summary>
        private string OriginOf(string key)
        {
            if (_projectService?.IsBuiltInStepColorTreeKey(key) ?? false)
                return "builtIn";
            return EditTreeId(key) is null ? "session" : "project";
        }

        /// <summary>
        /// Builds the leaf display rows. Without valueHiddenOfLane (as from the color-guide
        /// payload), a leaf's value is checked against the switch live.
        /// </summary>
        private object[] LeafViews(CompiledStepColorTree compiled, string treeKey, bool[] valueHiddenOfLane = null)
        {
            var lang = _presentCatalogService.ResolveLanguage(Request);
            var registry = _projectService?.StepPropertyAccessDictionary;
            return compiled.Leaves.Select(leaf =>
            {
                bool hasValue = !string.IsNullOrEmpty(leaf.ValueKey);
                PropertyAccess<MachiningStep> entry = null;
                if (hasValue)
                    registry?.TryGetValue(leaf.ValueKey, out entry);
                return (object)new
                {
                    // Hue is scaled by 360 for the degree field, and the same value feeds HslToRgb
                    // at saturation 1 and lightness 0.5 for the swatch color.
                    id = leaf.Id,
                    lane = leaf.Lane,
                    name = PresentCatalogService.ResolveBuiltInTreeText(treeKey, leaf.Name, lang),
                    shortName = PresentCatalogService.ResolveBuiltInTreeShortText(treeKey, leaf.Name, leaf.ShortName, lang),
                    hue = leaf.Hue * 360.0,
                    color = HexColor(ColorUtil.HslToRgb(leaf.Hue, 1.0, 0.5)),
                    valueKey = hasValue ? leaf.ValueKey : null,
                    valueName = hasValue ? _presentCatalogService.ResolveName(leaf.ValueKey, entry?.PresentAttribute?.Name ?? leaf.ValueKey, lang) : null,
                    valueUnit = !hasValue ? null : entry?.PresentAttribute is null ? "" : SelectedStepInfoService.UnitLabel(entry.PresentAttribute.Unit),
                    valueScale = hasValue ? (entry?.PresentAttribute is null ? 1.0 : SelectedStepInfoService.UnitScale(entry.PresentAttribute.Unit)) : (double?)null,
                    valueLabels = hasValue ? _presentCatalogService.ResolveValueLabels(leaf.ValueKey, lang) : null,
                    valueHidden = hasValue && (valueHiddenOfLane?[leaf.Lane] ?? IsHiddenKey(leaf.ValueKey)),
                    sameStepsAsId = leaf.SameStepsAsId,
                };
            }).ToArray();
        }

        // The edit route of a tree the project saved; built-in lenses and
        // trees the project does not carry have none.
        private string EditTreeId(string key)
        {
            // Built-in keys get no edit route. Other keys get one only when a saved tree in the
            // project has the key, compared ordinally.
            if (_projectService?.IsBuiltInStepColorTreeKey(key) ?? false)
                return null;
            bool saved = _projectService?.MachiningProject?.StepColorTreeList
                ?.Any(t => t is not null && string.Equals(t.Key, key, StringComparison.Ordinal)) ?? false;
            return saved ? "execution/step-colors/" + key : null;
        }

        // The id colors of a categorical item, when the color guide selected
        // is that item's discrete guide: by lane for a tree, else by each id
        // seen in the values.
        private object IdColorsPayload(string key, double[] min, double[] max, ColorTreeTrack track = null)
        {
            var guide = _projectService?.DictionaryColorGuide;
            if (guide is null
                || guide.SelectedKey != (track?.StandsInFor ?? key)
                || guide.SelectedColorGuide is not FuncDiscreteColorGuide discrete)
                return null;
            var colors = new SortedDictionary<int, string>();
            void Add(double v)
            {
                // Only whole numbers in int range become ids; NaN, infinities and values like 2.5
                // are skipped, and each id is colored once.
                if (!double.IsFinite(v) || v != Math.Floor(v) || v < int.MinValue || v > int.MaxValue)
                    return;
                int id = (int)v;
                if (!colors.ContainsKey(id))
                    colors[id] = HexColor(discrete.GetIdRgb(v));
            }
            // A tree item's values are lanes, so colors are keyed by lane while each color comes
            // from the leaf id.
            if (track != null)
            {
                foreach (var leaf in track.Compiled.Leaves)
                    colors[leaf.Lane] = HexColor(discrete.GetIdRgb(leaf.Id));
            }
            else
            {
                foreach (var v in min)
                    Add(v);
                foreach (var v in max)
                    Add(v);
            }
            return new { colors, noValue = HexColor(ColorUtil.NoValueGreen) };
        }

        internal static string HexColor(vec3d_t rgb)
            => "#" + ColorUtil.ToDualHexString(rgb);

        // Replaces each item's label with the catalog's name in the
        // request's language.
        private List<StripItem> LocalizeStripItems(List<StripItem> specs)
        {
            // Works in place: each record is replaced by a copy with the localized label, and the
            // same list is returned.
            var lang = _presentCatalogService.ResolveLanguage(Request);
            for (int i = 0; i < specs.Count; i++)
            {
                var spec = specs[i];
                specs[i] = spec with { Label = _presentCatalogService.ResolveName(spec.CatalogKey ?? spec.Key, spec.Label, lang) };
            }
            return specs;
        }

        // The fixed items of an aspect; CatalogKey is the quantity's catalog
        // key where it differs from the item key.
        private List<StripItem> GetStripItemsForAspect(StripAspect aspect)
        {
            // With no runner or channel reader, the getters read NaN rather than failing. crSig
            // and crScale give the ratio items their unit label and scale.
            var reads = _projectService?.MachiningActRunner?.StepPhysicsChannelReader;
            var crSig = SelectedStepInfoService.UnitLabel(PhysicsUnit.ChanceRaitio);
            var crScale = SelectedStepInfoService.UnitScale(PhysicsUnit.ChanceRaitio);
            // keys the project reports absent are never offered
            var absent = _projectService?.StepKeyAbsence.Keys;
            // Individual and any other value get an empty list here; Individual items come from
            // BuildIndividualItemSpecs.
            return aspect switch
            {
                // Availability aspect: one value per step
                StripAspect.Availability => new List<StripItem>
                {
                    new("StressRatio", "Stress Ratio", crSig, s => reads?.StressRatio(s) ?? double.NaN, Scale: crScale),
                    new("MaxSpindleTorqueRatio", "Max Spindle Torque Ratio", crSig, s => reads?.MaxSpindleTorqueRatio(s) ?? double.NaN, Scale: crScale),
                    new("MaxSpindlePowerRatio", "Max Spindle Power Ratio", crSig, s => reads?.MaxSpindlePowerRatio(s) ?? double.NaN, Scale: crScale),
                    new("SpindleWorkingTemperatureRatio", "Spindle Working Temperature Ratio", crSig, s => reads?.SpindleWorkingTemperatureRatio(s) ?? double.NaN, Scale: crScale),
                    new("ThermalStressRatio", "Thermal Stress Ratio", crSig, s => reads?.ThermalStressRatio(s) ?? double.NaN, Scale: crScale),
                }.FindAll(item => absent is null || !absent.Contains(item.Key)),
                // Surface Roughness aspect
                StripAspect.SurfaceRoughness => new List<StripItem>
                {
                    new("ReCutDepth_um", "Re-cut Depth", "µm", s => reads?.ReCutDepth_um(s) ?? double.NaN),
                    new("ProgramSideCusp_um", "Program-side Cusp", "µm", s => s?.ProgramSideCusp_um ?? double.NaN),
                    new("DeltaTipDeflectionX_um", "Δ Tip Deflection (TR.X)", "µm", s => reads?.DeltaTipDeflection_um(s, 0) ?? double.NaN, "DeltaTipDeflectionOnToolRunningCoordinate_um.X"),
                    new("DeltaTipDeflectionY_um", "Δ Tip Deflection (TR.Y)", "µm", s => reads?.DeltaTipDeflection_um(s, 1) ?? double.NaN, "DeltaTipDeflectionOnToolRunningCoordinate_um.Y"),
                    new("DeltaTipDeflectionZ_um", "Δ Tip Deflection (TR.Z)", "µm", s => reads?.DeltaTipDeflection_um(s, 2) ?? double.NaN, "DeltaTipDeflectionOnToolRunningCoordinate_um.Z"),
                },
                // Force aspect
                StripAspect.Force => new List<StripItem>
                {
                    new("MaxForceX_N", "Max Force (TR.X)", "N", s => reads?.MaxForce_N(s, 0) ?? double.NaN, "MaxForceOnToolRunningCoordinate_N.X"),
                    new("MaxForceY_N", "Max Force (TR.Y)", "N", s => reads?.MaxForce_N(s, 1) ?? double.NaN, "MaxForceOnToolRunningCoordinate_N.Y"),
                    new("MaxForceZ_N", "Max Force (TR.Z)", "N", s => reads?.MaxForce_N(s, 2) ?? double.NaN, "MaxForceOnToolRunningCoordinate_N.Z"),
                },
                _ => new List<StripItem>(),
            };
        }

        // The Individual view's single item: the requested key by its
        // catalog format rules. A key other than the inspected one is only
        // answered when it is the stand-in for a withheld key or a built-in
        // catalog key; otherwise the answer is pending. Keys withheld or
        // absent give no item.
        private List<StripItem> BuildIndividualItemSpecs(string inspectingKey, StaleSlots staleSlots, out bool unresolvedKey, out bool pendingKey)
        {
            // Checks run in order: empty key, physics key with the switch off, absent key, no
            // dictionary, unknown key, no getter. Only the unknown key sets unresolvedKey.
            unresolvedKey = false;
            pendingKey = false;
            if (string.IsNullOrEmpty(inspectingKey))
                return new List<StripItem>();
            // pendingKey is set only for MachiningState while it is also the inspected key and its
            // geometry tree is built in. Any other withheld key yields no item and no flag.
            if (!EnablePhysics && StepPhysicsKeys.IsPhysics(inspectingKey))
            {
                pendingKey = string.Equals(inspectingKey, "MachiningState", StringComparison.Ordinal)
                    && string.Equals(inspectingKey, _projectService?.InspectingKey, StringComparison.Ordinal)
                    && _projectService.IsBuiltInStepColorTreeKey("MachiningStateGeometry");
                return new List<StripItem>();
            }
            // A key the project reports absent yields no item and no flag.
            if (_projectService?.StepKeyAbsence.Keys.Contains(inspectingKey) ?? false)
                return new List<StripItem>();
            var dict = _projectService?.StepPropertyAccessDictionary;
            if (dict is null)
                return new List<StripItem>();
            if (!dict.TryGetValue(inspectingKey, out var access))
            {
                unresolvedKey = true;
                return new List<StripItem>();
            }
            if (access?.GetQuantityFunc is null)
                return new List<StripItem>();
            var attribute = access.PresentAttribute;
            var lang = _presentCatalogService.ResolveLanguage(Request);
            var label = _presentCatalogService.ResolveName(inspectingKey, attribute?.Name ?? inspectingKey, lang);
            var unit = attribute is null ? "" : SelectedStepInfoService.UnitLabel(attribute.Unit);
            var scale = attribute is null ? 1.0 : SelectedStepInfoService.UnitScale(attribute.Unit);
            var valueLabels = _presentCatalogService.ResolveValueLabels(inspectingKey, lang);
            // a rotary key on a modulo axis is shown folded into its displayed range
            bool foldReadout = RotaryReadout.IsModuloKey(inspectingKey, RotaryReadout.ModuloAxes(_projectService));
            // Wraps each getter so a modulo rotary key reads its displayed angle. The old getter
            // is captured before the record is copied.
            List<StripItem> Folded(List<StripItem> items)
                => foldReadout
                    ? items.ConvertAll(item =>
                    {
                        var continuous = item.Getter;
                        return item with { Getter = s => RotaryReadout.Displayed_deg(continuous(s), RotaryReadout.DefaultDigits) };
                    })
                    : items;

            // A key other than the inspected one reads its quantity directly rather than the
            // inspecting column.
            if (!string.Equals(inspectingKey, _projectService.InspectingKey, StringComparison.Ordinal))
            {
                // The substitute is chosen in the request's language, because candidates are
                // ordered by localized name.
                var substitute = SubstituteForWithheldKey(lang);
                bool standInTree = string.Equals(inspectingKey, substitute, StringComparison.Ordinal)
                    && string.Equals(inspectingKey, "MachiningStateGeometry", StringComparison.Ordinal)
                    && _projectService.IsBuiltInStepColorTreeKey(inspectingKey);
                bool answerable = standInTree
                    || string.Equals(inspectingKey, substitute, StringComparison.Ordinal)
                    || StepPresentCatalog.IsBuiltInKey(inspectingKey) && !_projectService.IsStepColorTreeKey(inspectingKey);
                // A null substitute means nothing is withheld, so any other key waits as pending.
                // With a substitute, the key is answered if it is that substitute or a built-in
                // catalog key that is not a tree.
                if (substitute is null || !answerable)
                {
                    pendingKey = true;
                    return new List<StripItem>();
                }
                var getter = access.GetQuantityFunc;
                if (standInTree && _projectService.TryGetStepColorTree(inspectingKey, out var standInCompiled))
                {
                    // the stand-in tree reads its ids from the quantity
                    // itself, not from the inspecting column
                    var standInTrack = NewColorTreeTrack(standInCompiled);
                    standInTrack.StandsInFor = _projectService.InspectingKey;
                    return Folded(new List<StripItem>
                    {
                        new(inspectingKey, label, unit, s =>
                        {
                            // Reset per step so a step that maps to no lane leaves no lane, value
                            // or also-tops behind.
                            standInTrack.LastLane = -1;
                            standInTrack.LastValue = float.NaN;
                            standInTrack.LastAlsoCount = 0;
                            // The quantity is truncated to an int id and looked up among the leaf
                            // ids; a null quantity or an unknown id plots NaN. The plotted value
                            // is the lane, so the item is categorical.
                            if (s is null || getter(s) is not double id
                                || !standInTrack.LaneOfId.TryGetValue((int)id, out int lane))
                                return double.NaN;
                            standInTrack.LastLane = lane;
                            standInTrack.ReadAlso(s, lane);
                            return lane;
                        }, null, true, attribute?.CategoryLabelPrefix, standInTrack, valueLabels, scale),
                    });
                }
                // A null step or a null quantity plots NaN.
                return Folded(new List<StripItem>
                {
                    new(inspectingKey, label, unit, s => s is null ? double.NaN : getter(s) ?? double.NaN, null, attribute?.IsCategorical ?? false, attribute?.CategoryLabelPrefix, null, valueLabels, scale),
                });
            }

            // the inspected key reads the inspecting column of its generation;
            // a step without a slot of that generation counts as stale
            bool isTree = _projectService.IsStepColorTreeKey(inspectingKey);
            // A tree key whose compiled tree cannot be fetched gets no track, and its getter plots
            // the raw id instead of a lane.
            var track = isTree && _projectService.TryGetStepColorTree(inspectingKey, out var compiled) ? NewColorTreeTrack(compiled) : null;
            int generation = _projectService.InspectingSlotGeneration;
            // Captured once, before the walks; GetStripChart compares it with the service's
            // generation after the pass.
            staleSlots.Generation = generation;
            return Folded(new List<StripItem>
            {
                new(inspectingKey, label, unit, s =>
                {
                    if (track != null)
                    {
                        // Only LastLane and LastAlsoCount are reset. LastValue is read only
                        // together with a lane, and this getter sets both together.
                        track.LastLane = -1;
                        track.LastAlsoCount = 0;
                    }
                    if (s is null)
                        return double.NaN;
                    // A step without a slot of this generation counts toward pending and plots
                    // NaN.
                    if (!s.TryGetInspectingValue(generation, out double value))
                    {
                        staleSlots.Count++;
                        return double.NaN;
                    }
                    if (!isTree)
                        return value;
                    // A tree slot packs a leaf id and a float value; an unpack failure or an id
                    // that is not in the tree plots NaN.
                    if (!StepColorTreeSlot.TryUnpack(value, out int id, out float treeValue))
                        return double.NaN;
                    if (track is null)
                        return id;
                    if (!track.LaneOfId.TryGetValue(id, out int lane))
                        return double.NaN;
                    track.LastLane = lane;
                    track.LastValue = treeValue;
                    track.ReadAlso(s, lane);
                    return lane;
                }, null, attribute?.IsCategorical ?? false, attribute?.CategoryLabelPrefix, track, valueLabels, scale),
            });
        }

        // The key standing in for an inspecting key the current view
        // withholds (a physics key while the flag is off, or a key the
        // project reports absent); null when nothing is withheld.
        // MachiningState falls back to its geometry tree when available;
        // otherwise the first offered key by localized name, preferring one
        // that is not mapping-derived.
        private string SubstituteForWithheldKey(string lang)
        {
            var inspecting = _projectService?.InspectingKey;
            var absent = _projectService?.StepKeyAbsence.Keys;
            bool flagWithheld = !EnablePhysics && StepPhysicsKeys.IsPhysics(inspecting);
            // Returns null when nothing is withheld, that is, when the key is neither a physics
            // key under the switch nor reported absent.
            if (!flagWithheld && (inspecting is null || absent?.Contains(inspecting) != true))
                return null;
            if (flagWithheld && inspecting == "MachiningState"
                && _projectService.IsBuiltInStepColorTreeKey("MachiningStateGeometry"))
                return "MachiningStateGeometry";
            var dict = _projectService?.StepPropertyAccessDictionary;
            if (dict is null)
                return null;
            // Candidates are keys with a getter that the switch allows, that are not absent and
            // are not trees, sorted by localized label. The first that is not mapping-derived
            // wins, else the first of all, else null.
            var candidates = dict.Where(kv => kv.Value?.GetQuantityFunc != null)
                // flag off, physics keys stand aside entirely
                .Where(kv => EnablePhysics || !StepPhysicsKeys.IsPhysics(kv.Key))
                .Where(kv => absent?.Contains(kv.Key) != true)
                // a tree is never substituted onto
                .Where(kv => !_projectService.IsStepColorTreeKey(kv.Key))
                .Select(kv => (Key: kv.Key, Label: _presentCatalogService.ResolveName(kv.Key, kv.Value.PresentAttribute?.Name ?? kv.Key, lang)))
                .OrderBy(x => x.Label, LocalizedNameOrder(lang))
                .Select(x => x.Key)
                .ToArray();
            return candidates.FirstOrDefault(k => !StepPhysicsKeys.IsMappingDerived(k))
                ?? candidates.FirstOrDefault();
        }

        // The culture-aware name ordering shared by every key listing here.
        internal static StringComparer LocalizedNameOrder(string lang)
            => StringComparer.Create(CultureInfo.GetCultureInfo(lang), false);

        [HttpGet("step-properties")]
        public IActionResult GetStepProperties()
        {
            var generation = _projectService?.StepPropertiesGeneration ?? 0;
            try
            {
                var dict = _projectService?.StepPropertyAccessDictionary;
                if (dict is null)
                    return Ok(new { success = true, inspectingKey = (string)null, properties = Array.Empty<object>(), generation });
                var lang = _presentCatalogService.ResolveLanguage(Request);
                var enablePhysics = EnablePhysics;
                var variableKeys = StepColorTreeController.ProjectVariableKeys(_projectService.MachiningProject);
                var trainingKeys = MillingTraining.StepQuantityNames;
                var absence = _projectService.StepKeyAbsence;
                var available = dict
                    // physics keys are neither offered nor answered while the
                    // flag is off
                    .Where(kv => kv.Value?.GetQuantityFunc != null && (enablePhysics || !StepPhysicsKeys.IsPhysics(kv.Key)))
                    // keys the project reports absent are never offered
                    .Where(kv => absence.Keys.Contains(kv.Key) != true)
                    .Select(kv =>
                    {
                        var key = kv.Key;
                        var name = _presentCatalogService.ResolveName(kv.Key, kv.Value.PresentAttribute?.Name ?? kv.Key, lang);
                        // a key without a short name keeps its full text
                        var shortName = _presentCatalogService.ResolveShortName(kv.Key, kv.Value.PresentAttribute?.ShortName ?? kv.Key, lang);
                        // unit is the enum name, or "None" without an attribute. unitLabel and
                        // unitScale are the display forms, "" and 1 without one.
                        var unit = kv.Value.PresentAttribute?.Unit.ToString() ?? "None";
                        var unitLabel = kv.Value.PresentAttribute is null ? "" : SelectedStepInfoService.UnitLabel(kv.Value.PresentAttribute.Unit);
                        var unitScale = kv.Value.PresentAttribute is null ? 1.0 : SelectedStepInfoService.UnitScale(kv.Value.PresentAttribute.Unit);
                        // Tree keys report source colorTree and editable engineering. Every other
                        // key takes its source from the project's variable keys and the training
                        // names, with editable science.
                        var source = _projectService.IsStepColorTreeKey(kv.Key)
                            ? "colorTree"
                            : StepColorTreeController.SourceOf(kv.Key, variableKeys, trainingKeys);
                        var editable = _projectService.IsStepColorTreeKey(kv.Key)
                            ? "engineering"
                            : "science";
                        var lensBuiltIn = _projectService.IsBuiltInStepColorTreeKey(kv.Key);
                        var isMapping = StepPhysicsKeys.IsMappingDerived(kv.Key);
                        var isCategorical = kv.Value.PresentAttribute?.IsCategorical ?? false;
                        return new
                        {
                            key,
                            name,
                            shortName,
                            unit,
                            unitLabel,
                            unitScale,
                            source,
                            editable,
                            lensBuiltIn,
                            isMapping,
                            isCategorical,
                        };
                    })
                    .OrderBy(x => x.name, LocalizedNameOrder(lang))
                    .ToArray();
                var inspectingKey = _projectService.InspectingKey;
                // A withheld inspecting key is answered with its stand-in: the
                // geometry tree for MachiningState, else the first offered key
                // that is not a tree, preferring one not mapping-derived.
                bool flagWithheld = !enablePhysics && StepPhysicsKeys.IsPhysics(inspectingKey);
                // The same choice as SubstituteForWithheldKey, taken from this already filtered
                // and sorted list with tree keys skipped. With no plain key left, the inspecting
                // key comes back null.
                if (flagWithheld || inspectingKey is not null && absence.Keys.Contains(inspectingKey))
                {
                    if (flagWithheld && inspectingKey == "MachiningState"
                        && _projectService.IsBuiltInStepColorTreeKey("MachiningStateGeometry"))
                        inspectingKey = "MachiningStateGeometry";
                    else
                    {
                        var plain = available.Where(k => k.source != "colorTree").ToArray();
                        inspectingKey = plain.FirstOrDefault(k => !k.isMapping)?.key
                            ?? plain.FirstOrDefault()?.key;
                    }
                }
                return Ok(new { success = true, inspectingKey, properties = available, notes = BuiltInTreeNotes.AbsentKeysView(absence), generation });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error listing step properties");
                return Ok(new { success = false, notification = ex.Message });
            }
        }

        public class InspectingKeyDto
        {
            public string InspectingKey { get; set; }
        }

        // Sets the step property the per-step overview column and detail block
        // show. Answers the persisted key like the other setters, so the
        // shell syncs from the response instead of inventing defaults.
        [HttpPost("inspecting-key")]
        public IActionResult SetInspectingKey([FromBody] InspectingKeyDto dto)
        {
            try
            {
                if (_projectService?.MachiningProject is null || dto == null)
                    return Ok(new { success = false, notification = "No project or empty body" });
                // The response carries the key read back from the service, not the request's text,
                // together with the color-range warnings.
                _projectService.InspectingKey = dto.InspectingKey;
                return Ok(new
                {
                    success = true,
                    inspectingKey = _projectService.InspectingKey,
                    // the color range's messages ride with the key set
                    messages = ColorRangeMessages(),
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error setting InspectingKey");
                return Ok(new { success = false, notification = ex.Message });
            }
        }

        /// <summary>
        /// Null when there is no project or milling guide; GetItemConfig then returns null.
        /// </summary>
        private ClStripChartConfig ClStripChartConfig
            => _projectService?.MachiningProject?.MillingGuide?.ClStripChartConfig;

        // A strip-chart item's config, by key: the aspect keys and the step
        // property keys each keep their own entry. An entry is created only
        // when asked to, and only for a known key.
        private ClStripChartItemConfig GetItemConfig(string key, bool create)
        {
            // An entry is created only for a step-property key or a StripAspect member name.
            // Enum.IsDefined matches names case-sensitively, so Force qualifies and force does
            // not.
            var cfg = ClStripChartConfig;
            if (cfg is null || string.IsNullOrEmpty(key))
                return null;
            if (cfg.ItemConfigDictionary.TryGetValue(key, out var itemCfg))
                return itemCfg;
            if (!create)
                return null;
            if (_projectService.StepPropertyAccessDictionary?.ContainsKey(key) != true
                && !Enum.IsDefined(typeof(StripAspect), key))
                return null;
            itemCfg = new ClStripChartItemConfig();
            cfg.ItemConfigDictionary[key] = itemCfg;
            return itemCfg;
        }

        /// <summary>
        /// Without a config, the range reads as the enum's default mode over 0 to 1.
        /// </summary>
        private static object ItemConfigPayload(string key, ClStripChartItemConfig cfg)
        {
            var chart = cfg?.TimeChartYConfig;
            return new
            {
                success = true,
                key,
                vRangeMode = (chart?.VRangeMode ?? default(LineChartVRangeMode)).ToString(),
                vRangeMin = chart?.VRange?.Min ?? 0.0,
                vRangeMax = chart?.VRange?.Max ?? 1.0
            };
        }

        [HttpGet("strip-chart-item-config")]
        public IActionResult GetStripChartItemConfig([FromQuery] string inspectingKey)
        {
            try
            {
                // An empty query falls back to the inspecting key, and reading never creates an
                // entry.
                var key = string.IsNullOrEmpty(inspectingKey) ? _projectService?.InspectingKey : inspectingKey;
                var cfg = GetItemConfig(key, false);
                return Ok(ItemConfigPayload(key, cfg));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reading strip-chart item config");
                return Ok(new { success = false, notification = ex.Message });
            }
        }

        /// <summary>
        /// Every field is optional; a null or empty one leaves the stored value as it is.
        /// </summary>
        public class StripChartItemConfigDto
        {
            public string InspectingKey { get; set; }
            public string VRangeMode { get; set; }
            public double? VRangeMin { get; set; }
            public double? VRangeMax { get; set; }
        }

        [HttpPost("strip-chart-item-config")]
        public IActionResult SetStripChartItemConfig([FromBody] StripChartItemConfigDto dto)
        {
            try
            {
                if (_projectService is null || dto is null)
                    return Ok(new { success = false, notification = "No project or empty body" });
                // Creates the key's entry on first write. Min and max are written independently as
                // given, and an unparsable mode is ignored.
                var key = string.IsNullOrEmpty(dto.InspectingKey) ? _projectService.InspectingKey : dto.InspectingKey;
                var cfg = GetItemConfig(key, true);
                if (cfg is null)
                    return Ok(new { success = false, notification = "No config available for key" });
                var chart = cfg.TimeChartYConfig;
                if (!string.IsNullOrEmpty(dto.VRangeMode)
                    && Enum.TryParse<LineChartVRangeMode>(dto.VRangeMode, out var mode))
                    chart.VRangeMode = mode;
                if (dto.VRangeMin.HasValue)
                    chart.VRange.Min = dto.VRangeMin.Value;
                if (dto.VRangeMax.HasValue)
                    chart.VRange.Max = dto.VRangeMax.Value;
                return Ok(ItemConfigPayload(key, cfg));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error setting strip-chart item config");
                return Ok(new { success = false, notification = ex.Message });
            }
        }

        // --- Color guide ------------------------------------------------------
        // One DictionaryColorGuide lives on the project and colors every
        // block: the listing, the selection and the selected coloring's range
        // are read and written here; the shell never invents a value.

        // A coloring key's list label: the catalog name of the step property
        // the key names; any other key echoes its own text.
        private string ColorGuideDisplayName(string key)
        {
            // Only step-property keys with a present attribute get a catalog name.
            var dict = _projectService?.StepPropertyAccessDictionary;
            if (dict is not null && dict.TryGetValue(key, out var entry) && entry?.PresentAttribute is not null)
                return _presentCatalogService.ResolveName(key, entry.PresentAttribute.Name ?? key,
                    _presentCatalogService.ResolveLanguage(Request));
            return key;
        }

        // Warns when the selected coloring's range is empty, so the shell can
        // tell why the scale bar shows no gradient; each warning is logged too.
        private List<ShellMessageDto> ColorRangeMessages()
        {
            // A range whose floor equals its ceiling is the one case warned about. Each collected
            // message is also logged with the guide's key and range.
            var messages = new MessageCollector();
            var guide = _projectService?.DictionaryColorGuide;
            var colorRule = (guide?.SelectedColorGuide as IGetRangeColorRule)?.GetRangeColorRule();
            if (colorRule is not null && colorRule.Floor == colorRule.Ceiling)
                messages.ConfigurationWarning("ColorRange--FloorEqualsCeiling",
                    "The color range's minimum equals its maximum. The color scale bar shows only the pale pink that stands for no value, and the workpiece is blue below this value and red above it. Set two different values to get a gradient.");
            foreach (var message in messages.Messages)
                _logger.LogWarning("{Id} color guide {Key}, range [{Floor}, {Ceiling}]: {Message}",
                    message.GetId(), guide.SelectedKey, colorRule.Floor, colorRule.Ceiling, message.GetNotification());
            return SessionSinkDtoMapper.ToShellDtos(messages);
        }

        // Color-guide payload: the coloring keys paired with their readable
        // labels, the selection, the selected coloring's floor and ceiling
        // with its unit, and the selected key's color tree when it has one.
        private object ColorGuidePayload(List<ShellMessageDto> messages = null)
        {
            // Without a guide, the payload keeps its shape with nulls and empty lists.
            if (messages is null) messages = new List<ShellMessageDto>();
            var guide = _projectService?.DictionaryColorGuide;
            if (guide is null)
                return new { success = true, selectedKey = (string)null, keyToLabel = Array.Empty<object>(), ratioRgbFuncs = Enum.GetNames<RatioRgbFuncEnum>(), rangeColorRule = (object)null, colorTree = (object)null, messages };
            // A step-property guide whose key the project's step-quantity
            // dictionary no longer resolves is left out of the picker: a
            // choice the picture could not paint is never offered.
            var stepProps = _projectService?.StepPropertyAccessDictionary;
            // A step-property guide whose key the dictionary no longer resolves is left out of the
            // list; other guides stay even when they are not step properties.
            bool KeyedInspectableOrphan(string key, IColorGuide keyGuide)
                => DictionaryColorGuide.IsStepPropertyKeyed(keyGuide)
                   && stepProps?.ContainsKey(key) != true;
            // Each entry also flags whether its guide has a range rule and whether its key is a
            // step property.
            var keyToLabel = guide.KeyToColorGuide
                .Where(kv => !KeyedInspectableOrphan(kv.Key, kv.Value))
                .Select(kv => new
                {
                    key = kv.Key,
                    label = ColorGuideDisplayName(kv.Key),
                    hasRangeRule = kv.Value is IGetRangeColorRule,
                    stepInspectable = stepProps?.ContainsKey(kv.Key) == true
                })
                .ToArray();
            var colorRule = (guide.SelectedColorGuide as IGetRangeColorRule)?.GetRangeColorRule();
            // the selection's own unit, as the catalog spells it
            PropertyAccess<MachiningStep> selEntry = null;
            if (guide.SelectedKey is not null)
                stepProps?.TryGetValue(guide.SelectedKey, out selEntry);
            // A selection that is not a step property uses the default unit for its label and
            // scale.
            var selUnit = selEntry?.PresentAttribute?.Unit ?? default;
            var rangeColorRule = colorRule is null ? (object)null : new
            {
                floor = colorRule.Floor,
                ceiling = colorRule.Ceiling,
                ratioRgbFunc = colorRule.RatioRgbFuncEnum.ToString(),
                unit = SelectedStepInfoService.UnitLabel(selUnit),
                unitScale = SelectedStepInfoService.UnitScale(selUnit)
            };
            // The selected key's color tree, keyed on the selection so a pick
            // of another key carries no stale tree (the shell reads `key`).
            object colorTree = null;
            // Sent only when the selected key has a compiled color tree; its leaves use the live
            // physics check.
            if (guide.SelectedKey is { } selKey
                && _projectService.TryGetStepColorTree(selKey, out var compiledSel))
                colorTree = new
                {
                    key = selKey,
                    name = PresentCatalogService.ResolveBuiltInTreeText(selKey, compiledSel.Name,
                        _presentCatalogService.ResolveLanguage(Request)),
                    origin = OriginOf(selKey),
                    editTreeId = EditTreeId(selKey),
                    leaves = LeafViews(compiledSel, selKey),
                    notes = BuiltInTreeNotes.Of(_projectService, selKey),
                };
            return new { success = true, selectedKey = guide.SelectedKey, keyToLabel, ratioRgbFuncs = Enum.GetNames<RatioRgbFuncEnum>(), rangeColorRule, colorTree, messages };
        }

        [HttpGet("color-guide")]
        public IActionResult GetColorGuide()
        {
            try
            {
                return Ok(ColorGuidePayload());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reading color guide");
                return Ok(new { success = false, notification = ex.Message });
            }
        }

        public class ColorGuideDto
        {
            public string SelectedKey { get; set; }
            public double? Floor { get; set; }
            public double? Ceiling { get; set; }
            // the RatioRgbFuncEnum member name
            public string RatioRgbFunc { get; set; }
        }

        // Applies any subset of selection / floor / ceiling / colorimetric mode
        // to the one guide, then refreshes the drawing so every dependent
        // chart refetches its colors against the persisted guide.
        [HttpPost("color-guide")]
        public IActionResult SetColorGuide([FromBody] ColorGuideDto dto)
        {
            try
            {
                var guide = _projectService?.DictionaryColorGuide;
                if (guide is null || dto is null)
                    return Ok(new { success = false, notification = "No project or empty body" });
                // The selection changes only to a key the guide holds; unknown or empty keys are
                // ignored. The range fields then apply to whichever guide is selected after this
                // step, so one request can switch keys and set the range.
                if (!string.IsNullOrEmpty(dto.SelectedKey) && guide.KeyToColorGuide.ContainsKey(dto.SelectedKey))
                    guide.SelectedKey = dto.SelectedKey;
                var colorRule = (guide.SelectedColorGuide as IGetRangeColorRule)?.GetRangeColorRule();
                // A guide without a range rule ignores floor, ceiling and mode.
                if (colorRule is not null)
                {
                    if (dto.Floor.HasValue) colorRule.Floor = dto.Floor.Value;
                    if (dto.Ceiling.HasValue) colorRule.Ceiling = dto.Ceiling.Value;
                    if (!string.IsNullOrEmpty(dto.RatioRgbFunc)
                        && Enum.TryParse<RatioRgbFuncEnum>(dto.RatioRgbFunc, out var rgbFunc))
                        colorRule.RatioRgbFuncEnum = rgbFunc;
                }
                // The drawing is refreshed before the payload is built, and the payload carries
                // the range warnings for the new state.
                _projectService.RefreshDrawing();
                return Ok(ColorGuidePayload(ColorRangeMessages()));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error setting color guide");
                return Ok(new { success = false, notification = ex.Message });
            }
        }

        /// <summary>
        /// Answers the selected step's force cycle line. With the switch off, or with null luggage
        /// or an unknown flag, the line is empty. With no step, the selection decides the empty
        /// line, and without luggage a not-ready or flagged empty line follows. Otherwise the flag
        /// picks workpiece forces in program coordinates or tool forces in tool-running
        /// coordinates.
        /// </summary>
        [HttpGet("cycle-line/force")]
        public IActionResult GetForceCycle([FromQuery] ForceCycleFlag flag = ForceCycleFlag.FateForceOnWorkpieceProgramCoordinate_N)
        {
            try
            {
                if (!EnablePhysics)
                    return Ok(EmptyCycleLinePayload("Force", "N"));
                // When the selection resolves to no step, its pose index and pending state shape
                // the empty line.
                var selected = StripSelection.Of(_projectService);
                var step = selected.Step;
                if (step is null)
                    return Ok(NoBuiltStepPayload("Force", "N", selected, _projectService.NcResultReview is not null));
                // A false TryGetMillingForceLuggage and a null luggage are separate cases: the
                // first gives the not-ready or flagged empty line, the second a plain empty line.
                if (!step.TryGetMillingForceLuggage(out var luggage))
                    return Ok(_projectService.NcResultReview is not null
                        ? EmptyCycleLinePayload("Force", "N", step.StepIndex, ready: true, reviewing: true)
                        : EmptyCycleLinePayload("Force", "N", step.StepIndex, ready: false));
                if (luggage is null)
                    return Ok(EmptyCycleLinePayload("Force", "N", step.StepIndex));
                var vecs = flag switch
                {
                    ForceCycleFlag.FateForceOnWorkpieceProgramCoordinate_N => luggage.GetCuttingForcesToWorkpieceOnProgramCoordinate_N(step.MachineMotionStep),
                    ForceCycleFlag.CuttingForcesToToolOnToolRunningCoordinate_N => luggage.CuttingForcesToToolOnToolRunningCoordinate_N,
                    _ => null,
                };
                return Ok(BuildCyclePayload(vecs, flag.ToString(), "N", step.StepIndex));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error building force cycle-line chart");
                return Ok(new { success = false, notification = ex.Message });
            }
        }

        /// <summary>
        /// Uses the same gates as the force chart and reads the tool moments from the luggage for
        /// the step's machining tool. A null luggage gives no vectors and so an empty line.
        /// </summary>
        [HttpGet("cycle-line/sim-spindle-moment")]
        public IActionResult GetSimSpindleMomentCycle()
        {
            try
            {
                if (!EnablePhysics)
                    return Ok(EmptyCycleLinePayload("Sim Spindle Moment", "Nm"));
                var selected = StripSelection.Of(_projectService);
                var step = selected.Step;
                if (step is null)
                    return Ok(NoBuiltStepPayload("Sim Spindle Moment", "Nm", selected, _projectService.NcResultReview is not null));
                // a step that carries no luggage keeps the chart alive with an
                // empty line rather than erroring
                if (!step.TryGetMillingForceLuggage(out var luggage))
                    return Ok(_projectService.NcResultReview is not null
                        ? EmptyCycleLinePayload("Sim Spindle Moment", "Nm", step.StepIndex, ready: true, reviewing: true)
                        : EmptyCycleLinePayload("Sim Spindle Moment", "Nm", step.StepIndex, ready: false));
                var vecs = luggage?.GetMomentsToToolAboutObservationPointOnSpindleRotationCoordinate_Nm(step.MachiningTool);
                return Ok(BuildCyclePayload(vecs, "Sim Spindle Moment", "Nm", step.StepIndex));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error building sim-spindle-moment cycle-line chart");
                return Ok(new { success = false, notification = ex.Message });
            }
        }

        // The train of moment shots mapped onto the selected step: a
        // timecode and the X/Y/Z components read directly, each axis carried
        // on its own name.
        [HttpGet("cycle-line/sensor-spindle-moment")]
        public IActionResult GetSensorSpindleMomentCycle()
        {
            try
            {
                // Unlike the simulated charts, this one is not gated by the physics switch. Shots
                // come from the project's time mapping for the selected step index.
                var selected = StripSelection.Of(_projectService);
                var step = selected.Step;
                if (step is null)
                    return Ok(NoBuiltStepPayload("Sensor Spindle Moment", "Nm", selected));
                // No time mapping, no shots and an empty list all give the empty line.
                var shots = _projectService.MachiningProject?.TimeMapping?.GetShots(step.StepIndex);
                if (shots is null || shots.Count == 0)
                    // no shots mapped onto the step
                    return Ok(EmptyCycleLinePayload("Sensor Spindle Moment", "Nm", step.StepIndex));
                // All four arrays are index-aligned with the shots; a shot that is not a moment
                // shot, or has no moment, gives NaN on each axis.
                var t = shots.Select(s => s.Timecode.TotalSeconds).ToArray();
                var mx = shots.Select(s => (s as IMomentShot)?.Moment_Nm?.X ?? double.NaN).ToArray();
                var my = shots.Select(s => (s as IMomentShot)?.Moment_Nm?.Y ?? double.NaN).ToArray();
                var mz = shots.Select(s => (s as IMomentShot)?.Moment_Nm?.Z ?? double.NaN).ToArray();
                return Ok(new
                {
                    success = true,
                    ready = true,
                    stepIndex = step.StepIndex,
                    label = "Sensor Spindle Moment",
                    unit = "Nm",
                    timeSecond = t,
                    valueX = mx,
                    valueY = my,
                    valueZ = mz,
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error building sensor-spindle-moment cycle-line chart");
                return Ok(new { success = false, notification = ex.Message });
            }
        }

        // The train of force shots mapped onto the selected step: a timecode
        // and the X/Y/Z forces read directly. Same shape as the
        // sensor-spindle-moment train above.
        [HttpGet("cycle-line/dynamometer-force")]
        public IActionResult GetDynamometerForceCycle()
        {
            try
            {
                var selected = StripSelection.Of(_projectService);
                var step = selected.Step;
                if (step is null)
                    return Ok(NoBuiltStepPayload("Dynamometer Force", "N", selected));
                var shots = _projectService.MachiningProject?.TimeMapping?.GetShots(step.StepIndex);
                if (shots is null || shots.Count == 0)
                    // no shots mapped onto the step
                    return Ok(EmptyCycleLinePayload("Dynamometer Force", "N", step.StepIndex));
                var t = shots.Select(s => s.Timecode.TotalSeconds).ToArray();
                // A shot that is not a force shot gives NaN on each axis, and the arrays stay
                // index-aligned.
                var fx = shots.Select(s => (s as IForceShot)?.Force_N.X ?? double.NaN).ToArray();
                var fy = shots.Select(s => (s as IForceShot)?.Force_N.Y ?? double.NaN).ToArray();
                var fz = shots.Select(s => (s as IForceShot)?.Force_N.Z ?? double.NaN).ToArray();
                return Ok(new
                {
                    success = true,
                    ready = true,
                    stepIndex = step.StepIndex,
                    label = "Dynamometer Force",
                    unit = "N",
                    timeSecond = t,
                    valueX = fx,
                    valueY = fy,
                    valueZ = fz,
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error building dynamometer-force cycle-line chart");
                return Ok(new { success = false, notification = ex.Message });
            }
        }

        /// <summary>
        /// The selected pose's index, when there is one, labels the empty line; building is true
        /// unless the selection is still pending.
        /// </summary>
        private static object NoBuiltStepPayload(string label, string unit, StripSelection selected, bool reviewing = false)
            => EmptyCycleLinePayload(label, unit, selected.Pos?.Index, ready: !selected.Pending, reviewing: reviewing);

        // Turns an input's cut vectors into the 360-degree cyclic-line payload:
        // the vectors spread evenly over the turn, plus the first vector
        // repeated as the closing sample so the polyline meets itself. Empty
        // when the input computed none.
        private static object BuildCyclePayload(List<vec3d_t> vecs, string label, string unit, int? stepIndex = null)
        {
            // Example: 4 vectors sit at 0, 90, 180 and 270 degrees, and the fifth sample at 360
            // repeats vector 0. An empty or null list gives the empty line.
            if (vecs is null || vecs.Count == 0)
                return EmptyCycleLinePayload(label, unit, stepIndex);
            int n = vecs.Count;
            var degree = new double[n + 1];
            var fx = new double[n + 1];
            var fy = new double[n + 1];
            var fz = new double[n + 1];
            double step = 360.0 / n;
            for (int i = 0; i < n; i++)
            {
                degree[i] = i * step;
                fx[i] = vecs[i].X;
                fy[i] = vecs[i].Y;
                fz[i] = vecs[i].Z;
            }
            degree[n] = 360.0;
            fx[n] = vecs[0].X;
            fy[n] = vecs[0].Y;
            fz[n] = vecs[0].Z;
            return new
            {
                success = true,
                ready = true,
                building = true,
                stepIndex,
                label,
                unit,
                timeSecond = degree,
                valueX = fx,
                valueY = fy,
                valueZ = fz,
            };
        }

        /// <summary>
        /// Two NaN samples at 0 and 360 degrees keep the axes of an empty line, and ready is false
        /// in both shapes. The flagged shape sets building true and adds its extra flag; otherwise
        /// building mirrors the ready argument.
        /// </summary>
        private static object EmptyCycleLinePayload(string label, string unit, int? stepIndex = null, bool ready = true, bool reviewing = false)
            => reviewing
                ? new { success = true, ready = false, building = true, reviewing = true, stepIndex, label, unit,
                    timeSecond = new[] { 0.0, 360.0 }, valueX = new[] { double.NaN, double.NaN }, valueY = new[] { double.NaN, double.NaN }, valueZ = new[] { double.NaN, double.NaN } }
                : new { success = true, ready = false, building = ready, stepIndex, label, unit,
                    timeSecond = new[] { 0.0, 360.0 }, valueX = new[] { double.NaN, double.NaN }, valueY = new[] { double.NaN, double.NaN }, valueZ = new[] { double.NaN, double.NaN } };
    }
}
