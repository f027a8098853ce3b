// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Globalization;
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Geom.UnitUtils;
using Hi.MachiningSteps;

namespace Hi.MachiningProcs;

/// <summary>How the terms of a condition combine.</summary>
public enum StepColorJoin
{
    /// <summary>Every term holds.</summary>
    All,
    /// <summary>At least one term holds.</summary>
    Any,
}

/// <summary>The comparison of a term: a step quantity against the term's threshold, or whether it has a value.</summary>
public enum StepColorOp
{
    /// <summary>Value &lt; threshold.</summary>
    Less,
    /// <summary>Value ≤ threshold.</summary>
    LessOrEqual,
    /// <summary>Value &gt; threshold.</summary>
    Greater,
    /// <summary>Value ≥ threshold.</summary>
    GreaterOrEqual,
    /// <summary>Value = threshold.</summary>
    Equal,
    /// <summary>Value ≠ threshold.</summary>
    NotEqual,
    /// <summary>The step has a value (not NaN).</summary>
    HasValue,
    /// <summary>The step has no value (NaN).</summary>
    NoValue,
}

/// <summary>One term of a condition: a step quantity's key, a comparison and its threshold.</summary>
public class StepColorTerm
{
    /// <summary>Creates a term.</summary>
    public StepColorTerm(string key, StepColorOp op, double threshold = double.NaN)
    {
        Key = key;
        Op = op;
        Threshold = threshold;
    }

    /// <summary>The key of the step quantity compared.</summary>
    public string Key { get; set; }

    /// <summary>The comparison.</summary>
    public StepColorOp Op { get; set; }

    /// <summary>The threshold (NaN for the comparisons that need none).</summary>
    public double Threshold { get; set; }

    /// <summary>True for the comparisons that compare against a threshold (all but HasValue and NoValue).</summary>
    public static bool NeedsThreshold(StepColorOp op) => op is not (StepColorOp.HasValue or StepColorOp.NoValue);

    /// <summary>Whether the term holds for <paramref name="value"/>; null when the value is NaN and the comparison needs one.</summary>
    public static bool? Holds(StepColorOp op, double threshold, double value) => op switch
    {
        StepColorOp.HasValue => !double.IsNaN(value),
        StepColorOp.NoValue => double.IsNaN(value),
        _ when double.IsNaN(value) => null,
        StepColorOp.Less => value < threshold,
        StepColorOp.LessOrEqual => value <= threshold,
        StepColorOp.Greater => value > threshold,
        StepColorOp.GreaterOrEqual => value >= threshold,
        StepColorOp.Equal => value == threshold,
        StepColorOp.NotEqual => value != threshold,
        _ => null,
    };
}

/// <summary>The condition of a node: terms joined by all or any; no term holds always.</summary>
public class StepColorCondition
{
    /// <summary>How the terms combine.</summary>
    public StepColorJoin Join { get; set; }

    /// <summary>The terms; the list exists from construction.</summary>
    public List<StepColorTerm> Terms { get; set; } = [];
}

/// <summary>A node of a step colour tree: a leaf (a class of steps) or a group of nodes.</summary>
[System.Text.Json.Serialization.JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[System.Text.Json.Serialization.JsonDerivedType(typeof(StepColorLeaf), "leaf")]
[System.Text.Json.Serialization.JsonDerivedType(typeof(StepColorGroup), "group")]
public abstract class StepColorNode
{
    /// <summary>The node's id, unique in its tree; 0 while unnumbered.</summary>
    public int Id { get; set; }

    /// <summary>The node's name.</summary>
    public string? Name { get; set; }

    /// <summary>The condition a step meets to reach the node, or null to reach it always.</summary>
    public StepColorCondition? When { get; set; }

    /// <summary>A deep copy.</summary>
    public abstract StepColorNode Copy();

    /// <summary>Copies the base members onto <paramref name="node"/>.</summary>
    protected T CopyBase<T>(T node) where T : StepColorNode
    {
        node.Id = Id;
        node.Name = Name;
        node.When = When == null ? null : new StepColorCondition
        {
            Join = When.Join,
            Terms = (When.Terms ?? []).Where(t => t != null).Select(t => new StepColorTerm(t.Key, t.Op, t.Threshold)).ToList(),
        };
        return node;
    }
}

/// <summary>A leaf: the class a step falls into when it reaches the leaf first.</summary>
public class StepColorLeaf : StepColorNode
{
    /// <summary>The short name (lane labels).</summary>
    public string? ShortName { get; set; }

    /// <summary>The hue in degrees, or null for one derived from the id.</summary>
    public double? Hue_deg { get; set; }

    /// <summary>The key of the step quantity the leaf shows as its value, or null.</summary>
    public string? ValueKey { get; set; }

    /// <inheritdoc/>
    public override StepColorNode Copy() => CopyBase(new StepColorLeaf { ShortName = ShortName, Hue_deg = Hue_deg, ValueKey = ValueKey });
}

/// <summary>A group: its children are tried, in order, by the steps that meet the group's condition.</summary>
public class StepColorGroup : StepColorNode
{
    /// <summary>The children, in order.</summary>
    public List<StepColorNode> Children { get; set; } = [];

    /// <inheritdoc/>
    public override StepColorNode Copy()
        => CopyBase(new StepColorGroup { Children = (Children ?? []).Where(c => c != null).Select(c => c.Copy()).ToList() });
}

/// <summary>A problem of a step colour tree: a code, where it is, and whether it refuses the tree.</summary>
/// <param name="Code">The problem's code (IdRepeated, IdOutOfRange, KeyMissing, TermKeyMissing, ThresholdMissing, GroupEmpty, NoLeaf).</param>
/// <param name="Path">Where: "key", or a node path such as nodes[0].children[1].when.terms[0].</param>
/// <param name="Refuses">The tree cannot be stored or compiled with this problem.</param>
public sealed record StepColorTreeProblem(string Code, string? Path, bool Refuses);

/// <summary>
/// A step colour tree of a project: nodes tried in order; a step falls into the first leaf whose condition,
/// and the conditions of the groups above it, it meets.
/// </summary>
public class StepColorTree
{
    /// <summary>The largest node id.</summary>
    public const int MaxId = 1048575;

    /// <summary>The tree's key (the step property it presents).</summary>
    public string? Key { get; set; }

    /// <summary>The display name.</summary>
    public string? Name { get; set; }

    /// <summary>The id the next unnumbered node takes.</summary>
    public int NextId { get; set; } = 1;

    /// <summary>The top-level nodes, in order.</summary>
    public List<StepColorNode> Nodes { get; set; } = [];

    /// <summary>The source text of a tree a saved project held that could not be read, or null.</summary>
    public string? UnreadableSource { get; set; }

    /// <summary>Every node, depth first, with its path.</summary>
    public IEnumerable<(StepColorNode Node, string Path)> Walk()
    {
        IEnumerable<(StepColorNode, string)> Of(List<StepColorNode>? nodes, string path)
        {
            for (var i = 0; i < (nodes?.Count ?? 0); i++)
            {
                var node = nodes![i];
                if (node == null)
                    continue;
                var at = $"{path}[{i}]";
                yield return (node, at);
                if (node is StepColorGroup group)
                    foreach (var child in Of(group.Children, at + ".children"))
                        yield return child;
            }
        }
        return Of(Nodes, "nodes");
    }

    /// <summary>The leaves, depth first.</summary>
    public IEnumerable<StepColorLeaf> GetLeaves() => Walk().Select(w => w.Node).OfType<StepColorLeaf>();

    /// <summary>
    /// A deep copy, numbered: its counter is past every id, and each unnumbered node takes the next id, depth first.
    /// </summary>
    public StepColorTree Clone()
    {
        var copy = CopyAsIs();
        var ids = copy.Walk().Select(w => w.Node.Id).Where(id => id > 0 && id <= MaxId).ToList();
        copy.NextId = Math.Max(copy.NextId, ids.Count == 0 ? 1 : ids.Max() + 1);
        foreach (var (node, _) in copy.Walk())
            if (node.Id == 0 && copy.NextId <= MaxId)
                node.Id = copy.NextId++;
        return copy;
    }

    private StepColorTree CopyAsIs() => new()
    {
        Key = Key,
        Name = Name,
        NextId = NextId,
        UnreadableSource = UnreadableSource,
        Nodes = (Nodes ?? []).Where(n => n != null).Select(n => n.Copy()).ToList(),
    };

    /// <summary>The tree's problems, in the order of its nodes.</summary>
    public List<StepColorTreeProblem> FindProblems()
    {
        var problems = new List<StepColorTreeProblem>();
        if (string.IsNullOrEmpty(Key))
            problems.Add(new("KeyMissing", "key", true));
        var seen = new HashSet<int>();
        foreach (var (node, path) in Walk())
        {
            if (node.Id < 0 || node.Id > MaxId)
                problems.Add(new("IdOutOfRange", path, true));
            else if (node.Id != 0 && !seen.Add(node.Id))
                problems.Add(new("IdRepeated", path, true));
            var terms = node.When?.Terms ?? [];
            for (var i = 0; i < terms.Count; i++)
            {
                var term = terms[i];
                var termPath = $"{path}.when.terms[{i}]";
                if (term == null || string.IsNullOrEmpty(term.Key))
                    problems.Add(new("TermKeyMissing", termPath, true));
                else if (StepColorTerm.NeedsThreshold(term.Op) && !double.IsFinite(term.Threshold))
                    problems.Add(new("ThresholdMissing", termPath, true));
            }
            if (node is StepColorGroup group && !(group.Children ?? []).Any(c => c != null))
                problems.Add(new("GroupEmpty", path, false));
        }
        if (!GetLeaves().Any())
            problems.Add(new("NoLeaf", "nodes", false));
        return problems;
    }

    /// <summary>The keys of the step quantities the tree reads (terms and leaf values), in order of appearance.</summary>
    public IReadOnlyList<string> GetReferencedKeys()
    {
        var keys = new List<string>();
        foreach (var (node, _) in Walk())
        {
            foreach (var term in node.When?.Terms ?? [])
                if (!string.IsNullOrEmpty(term?.Key) && !keys.Contains(term.Key))
                    keys.Add(term.Key);
            if (node is StepColorLeaf { ValueKey: { Length: > 0 } valueKey } && !keys.Contains(valueKey))
                keys.Add(valueKey);
        }
        return keys;
    }

    /// <summary>A copy whose references to <paramref name="oldKey"/> (terms and leaf values) read <paramref name="newKey"/>.</summary>
    public StepColorTree WithKeyRenamed(string oldKey, string newKey)
    {
        var copy = CopyAsIs();
        foreach (var (node, _) in copy.Walk())
        {
            foreach (var term in node.When?.Terms ?? [])
                if (term?.Key == oldKey)
                    term.Key = newKey;
            if (node is StepColorLeaf leaf && leaf.ValueKey == oldKey)
                leaf.ValueKey = newKey;
        }
        return copy;
    }

    /// <summary>The compiled tree; null when a problem refuses it or a node is unnumbered (compile a <see cref="Clone"/>).</summary>
    public CompiledStepColorTree? Compile()
    {
        if (string.IsNullOrEmpty(Key) || FindProblems().Any(p => p.Refuses) || Walk().Any(w => w.Node.Id == 0))
            return null;
        var keys = GetReferencedKeys();
        var leaves = GetLeaves().ToList();
        CompiledStepColorTree.Node Of(StepColorNode node)
        {
            var when = node.When;
            var terms = (when?.Terms ?? []).Select(t => new CompiledStepColorTree.Term(IndexOf(keys, t.Key), t.Op, t.Threshold)).ToArray();
            var children = node is StepColorGroup g ? (g.Children ?? []).Where(c => c != null).Select(Of).ToArray() : [];
            return new CompiledStepColorTree.Node(node.Id, node.Name, node is StepColorLeaf ? leaves.IndexOf((StepColorLeaf)node) : -1,
                when?.Join ?? StepColorJoin.All, terms, children);
        }
        var roots = (Nodes ?? []).Where(n => n != null).Select(Of).ToArray();
        var compiledLeaves = leaves.Select((leaf, i) => new CompiledStepColorTree.Leaf(leaf.Id, leaves.Count - 1 - i, leaf.Name, leaf.ShortName,
            CompiledStepColorTree.HueOf(leaf.Hue_deg, leaf.Id), leaf.ValueKey, string.IsNullOrEmpty(leaf.ValueKey) ? -1 : IndexOf(keys, leaf.ValueKey))).ToArray();
        return new CompiledStepColorTree(Key!, Name, keys, roots, compiledLeaves);
    }

    private static int IndexOf(IReadOnlyList<string> keys, string key)
    {
        for (var i = 0; i < keys.Count; i++)
            if (keys[i] == key)
                return i;
        return -1;
    }
}

/// <summary>
/// A compiled step colour tree: its nodes with their terms reading the tree's <see cref="Keys"/> by index,
/// and its leaves with their lanes (the first leaf, which takes precedence, on the top lane).
/// </summary>
public class CompiledStepColorTree
{
    /// <summary>Whether a leaf holds a step: the leaf's conditions and its groups' conditions all hold.</summary>
    public enum Holding
    {
        /// <summary>A condition does not hold.</summary>
        NotHolding,
        /// <summary>Every condition holds.</summary>
        Holding,
        /// <summary>No condition fails, but a quantity compared has no value.</summary>
        Undecided,
    }

    /// <summary>A leaf of the compiled tree.</summary>
    /// <param name="Id">The leaf's id.</param>
    /// <param name="Lane">The chart lane: the leaf count less one, less the leaf's index.</param>
    /// <param name="Name">The name.</param>
    /// <param name="ShortName">The short name.</param>
    /// <param name="Hue">The hue as a fraction of a turn (0..1).</param>
    /// <param name="ValueKey">The key of the quantity the leaf shows, or null.</param>
    /// <param name="ValueKeyIndex">That key's index in <see cref="Keys"/>, or -1.</param>
    /// <param name="SameStepsAsId">The id of a leaf that counts the same steps, or null.</param>
    public sealed record Leaf(int Id, int Lane, string? Name, string? ShortName, double Hue, string? ValueKey, int ValueKeyIndex, int? SameStepsAsId = null);

    /// <summary>A compiled term: the key's index, the comparison, the threshold.</summary>
    public sealed record Term(int KeyIndex, StepColorOp Op, double Threshold);

    /// <summary>A compiled node: a leaf (<paramref name="LeafIndex"/> ≥ 0) or a group with its children.</summary>
    public sealed record Node(int Id, string? Name, int LeafIndex, StepColorJoin Join, Term[] Terms, Node[] Children);

    /// <summary>A node of the tree as a specialization against absent keys names it.</summary>
    public sealed record SpecializedNode(int Id, string? Name, bool IsLeaf, bool HoldsAlways);

    /// <summary>What reading the tree without the absent step keys changed: nodes left out, conditions narrowed, leaves without value.</summary>
    public sealed class StepColorTreeSpecialization
    {
        /// <summary>Nodes left out.</summary>
        public List<SpecializedNode> Omitted { get; } = [];

        /// <summary>Nodes whose conditions lost terms.</summary>
        public List<SpecializedNode> Narrowed { get; } = [];

        /// <summary>Leaves that show no value.</summary>
        public List<SpecializedNode> Valueless { get; } = [];

        /// <summary>Nothing was changed.</summary>
        public bool IsEmpty => Omitted.Count == 0 && Narrowed.Count == 0 && Valueless.Count == 0;
    }

    private readonly Node[] _roots;

    /// <summary>Creates a compiled tree.</summary>
    public CompiledStepColorTree(string key, string? name, IReadOnlyList<string> keys, Node[] roots, IReadOnlyList<Leaf> leaves)
    {
        Key = key;
        Name = name;
        Keys = keys;
        _roots = roots;
        Leaves = leaves;
        var structure = new System.Text.StringBuilder();
        void Describe(Node[] nodes)
        {
            foreach (var node in nodes)
            {
                structure.Append('(').Append(node.Id).Append(' ').Append(node.LeafIndex).Append(' ').Append(node.Join);
                foreach (var term in node.Terms)
                    structure.Append(' ').Append(term.KeyIndex < 0 ? "" : keys[term.KeyIndex]).Append(term.Op).Append(term.Threshold.ToString("R", CultureInfo.InvariantCulture));
                Describe(node.Children);
                structure.Append(')');
            }
        }
        Describe(roots);
        foreach (var leaf in leaves)
            structure.Append(' ').Append(leaf.ValueKey);
        Structure = structure.ToString();
    }

    /// <summary>The tree's structure as text: its nodes, conditions and leaf values, without names and hues.</summary>
    public string Structure { get; }

    /// <summary>The tree's key (the step property it presents).</summary>
    public string Key { get; }

    /// <summary>The tree's name.</summary>
    public string? Name { get; }

    /// <summary>The keys of the step quantities the tree reads.</summary>
    public IReadOnlyList<string> Keys { get; }

    /// <summary>The leaves, in precedence order.</summary>
    public IReadOnlyList<Leaf> Leaves { get; }

    /// <summary>What the tree lost against the absent step keys; this engine reports no absent keys, so empty.</summary>
    public StepColorTreeSpecialization Specialization { get; } = new();

    /// <summary>The hue of a leaf as a fraction of a turn: its own when finite, else one spread by its id (golden ratio).</summary>
    public static double HueOf(double? hue_deg, int id)
        => hue_deg is { } deg && double.IsFinite(deg) ? ((deg / 360) % 1 + 1) % 1 : (id * 0.6180339887498949) % 1;

    /// <summary>Whether a leaf after the leaf at <paramref name="index"/> could hold a step too.</summary>
    public bool CanHoldAfter(int index) => index >= 0 && index < Leaves.Count - 1;

    private static Holding Eval(Node node, IReadOnlyList<double> values)
    {
        if (node.Terms.Length == 0)
            return Holding.Holding;
        bool any = false, undecided = false;
        foreach (var term in node.Terms)
        {
            var held = StepColorTerm.Holds(term.Op, term.Threshold, term.KeyIndex < 0 ? double.NaN : values[term.KeyIndex]);
            if (held == null)
                undecided = true;
            else if (held.Value)
                any = true;
            else if (node.Join == StepColorJoin.All)
                return Holding.NotHolding;
        }
        if (node.Join == StepColorJoin.Any && any)
            return Holding.Holding;
        if (undecided)
            return Holding.Undecided;
        return node.Join == StepColorJoin.All ? Holding.Holding : Holding.NotHolding;
    }

    /// <summary>Whether each leaf holds a step with <paramref name="values"/> of <see cref="Keys"/>.</summary>
    public Holding[] ReadHolding(IReadOnlyList<double> values)
    {
        var holding = new Holding[Leaves.Count];
        void Walk(Node[] nodes, Holding above)
        {
            foreach (var node in nodes)
            {
                var own = above == Holding.NotHolding ? Holding.NotHolding : Eval(node, values);
                var state = own == Holding.NotHolding || above == Holding.NotHolding ? Holding.NotHolding
                    : own == Holding.Undecided || above == Holding.Undecided ? Holding.Undecided : Holding.Holding;
                if (node.LeafIndex >= 0)
                    holding[node.LeafIndex] = state;
                Walk(node.Children, state);
            }
        }
        Walk(_roots, Holding.Holding);
        return holding;
    }

    /// <summary>Walks the tree with the values of <see cref="Keys"/>: the first leaf reached, and the nodes tried on the way.</summary>
    public StepColorTreeTrace Trace(IReadOnlyList<double> values)
    {
        var visits = new List<StepColorTreeTrace.Visit>();
        string? error = null;
        Node? Walk(Node[] nodes)
        {
            foreach (var node in nodes)
            {
                var state = Eval(node, values);
                visits.Add(new StepColorTreeTrace.Visit(node.Id, node.LeafIndex >= 0, state == Holding.Holding));
                if (state == Holding.Undecided)
                {
                    var key = node.Terms.Select(t => t.KeyIndex).Where(k => k >= 0 && double.IsNaN(values[k])).Select(k => Keys[k]).FirstOrDefault();
                    error = $"[{key}] has no value at this step";
                    return null;
                }
                if (state != Holding.Holding)
                    continue;
                if (node.LeafIndex >= 0)
                    return node;
                var reached = Walk(node.Children);
                if (reached != null || error != null)
                    return reached;
            }
            return null;
        }
        var leafNode = Walk(_roots);
        if (leafNode == null)
            return new StepColorTreeTrace(null, double.NaN, values, visits, error ?? "No leaf holds the step");
        return new StepColorTreeTrace(leafNode.Id, leafNode.Id, values, visits, null);
    }

    /// <summary>The present of the tree as a step property: its value is the leaf id a step reaches.</summary>
    public PresentAttribute ToPresentAttribute() => new(Name ?? Key, Name ?? Key) { IsCategorical = true, DataFormatString = "D" };
}

/// <summary>The walk of one step through a step colour tree.</summary>
/// <param name="LeafId">The leaf the step reached, or null.</param>
/// <param name="LeafValue">The value presented for the step (the leaf id), or NaN.</param>
/// <param name="Values">The step's values of the tree's keys.</param>
/// <param name="Visits">The nodes tried, in order.</param>
/// <param name="Error">Why no leaf was reached, or null.</param>
public sealed record StepColorTreeTrace(int? LeafId, double LeafValue, IReadOnlyList<double> Values, IReadOnlyList<StepColorTreeTrace.Visit> Visits, string? Error)
{
    /// <summary>One node tried: its id, whether it is a leaf, and whether its condition held.</summary>
    public sealed record Visit(int Id, bool IsLeaf, bool Held);
}

/// <summary>
/// Reads, step by step, whether each leaf of a compiled tree holds, with the leaves' values; made for one
/// reading thread.
/// </summary>
public class StepColorTreeHoldingReader
{
    private readonly Func<MachiningStep, double>[] _readers;
    private double[] _values = [];
    private CompiledStepColorTree.Holding[] _holding = [];

    /// <summary>Creates a reader of <paramref name="tree"/> whose keys are read by <paramref name="readers"/> (one a key).</summary>
    public StepColorTreeHoldingReader(CompiledStepColorTree tree, Func<MachiningStep, double>[] readers)
    {
        Tree = tree;
        _readers = readers;
    }

    /// <summary>The tree read.</summary>
    public CompiledStepColorTree Tree { get; }

    /// <summary>The values of the tree's keys at <paramref name="step"/> (NaN where a key cannot be read).</summary>
    public double[] ReadValues(MachiningStep step)
    {
        var values = new double[_readers.Length];
        for (var i = 0; i < values.Length; i++)
            values[i] = _readers[i](step);
        return values;
    }

    /// <summary>Reads whether each leaf holds <paramref name="step"/>; <paramref name="index"/> is the leaf the step fell into.</summary>
    public CompiledStepColorTree.Holding[] Read(MachiningStep step, int index)
    {
        _values = ReadValues(step);
        _holding = Tree.ReadHolding(_values);
        return _holding;
    }

    /// <summary>The value of the leaf at <paramref name="leafIndex"/> at the step last read (NaN without one).</summary>
    public double ValueOf(int leafIndex)
        => Tree.Leaves[leafIndex].ValueKeyIndex is var k and >= 0 && k < _values.Length ? _values[k] : double.NaN;

    /// <summary>Whether the leaf at <paramref name="leafIndex"/> was undecided at the step last read.</summary>
    public bool WasUndecided(int leafIndex) => leafIndex < _holding.Length && _holding[leafIndex] == CompiledStepColorTree.Holding.Undecided;
}

/// <summary>A scan of a compiled tree over a step range: per leaf, the steps that fell into it.</summary>
public class StepColorTreeScan
{
    /// <summary>One leaf's totals.</summary>
    /// <param name="Id">The leaf's id.</param>
    /// <param name="Steps">The steps that fell into it.</param>
    /// <param name="Seconds">Their duration.</param>
    /// <param name="FirstStepIndex">The first of them, or -1.</param>
    public sealed record LeafTotal(int Id, int Steps, double Seconds, int FirstStepIndex);

    /// <summary>The scan ran to its end (false when cancelled).</summary>
    public bool Completed { get; init; }

    /// <summary>The first step index scanned.</summary>
    public int Begin { get; init; }

    /// <summary>The step index the scan ended before.</summary>
    public int End { get; init; }

    /// <summary>The built steps scanned.</summary>
    public int ScannedSteps { get; init; }

    /// <summary>The totals of each leaf, in the tree's order.</summary>
    public IReadOnlyList<LeafTotal> Leaves { get; init; } = [];

    /// <summary>The steps that fell into no leaf.</summary>
    public int NoValueSteps { get; init; }

    /// <summary>Their duration.</summary>
    public double NoValueSeconds { get; init; }

    /// <summary>The steps whose quantities could not be read.</summary>
    public int FaultedSteps { get; init; }

    /// <summary>The strip positions without a built step.</summary>
    public int SkippedPositions { get; init; }

    /// <summary>The scan's duration.</summary>
    public double ElapsedSeconds { get; init; }

    /// <summary>The steps read from a persisted store (none: this engine keeps its steps in memory).</summary>
    public int StoreReads { get; init; }
}

/// <summary>The per-step slot of a tree's result: the leaf id and the leaf's value packed into one double.</summary>
public static class StepColorTreeSlot
{
    /// <summary>Packs <paramref name="id"/> (0..1048575) and <paramref name="value"/>.</summary>
    public static double Pack(int id, float value)
        => BitConverter.Int64BitsToDouble(((long)id << 32) | (uint)BitConverter.SingleToInt32Bits(value));

    /// <summary>Unpacks a slot; false for NaN (no leaf) or a slot no pack made.</summary>
    public static bool TryUnpack(double slot, out int id, out float value)
    {
        var bits = BitConverter.DoubleToInt64Bits(slot);
        id = (int)(bits >> 32);
        value = BitConverter.Int32BitsToSingle((int)(bits & 0xFFFFFFFF));
        if (double.IsNaN(slot) || id <= 0 || id > StepColorTree.MaxId)
        {
            id = 0;
            value = float.NaN;
            return false;
        }
        return true;
    }
}

/// <summary>A step variable of the project: a formula over a step, kept per step of the strip.</summary>
public class StepVariable : IMakeXmlSource
{
    /// <summary>The XML element name.</summary>
    public const string XName = nameof(StepVariable);

    /// <summary>Creates an empty variable.</summary>
    public StepVariable()
    {
    }

    /// <summary>Reads a variable from its XML (see <see cref="MakeXmlSource"/>); a unit no member of <see cref="PhysicsUnit"/> names is kept in <see cref="UnknownUnitName"/>.</summary>
    public StepVariable(XElement src)
    {
        Key = (string?)src.Element(nameof(Key));
        Name = (string?)src.Element(nameof(Name));
        Body = (string?)src.Element(nameof(Body));
        Format = (string?)src.Element(nameof(Format));
        var unit = (string?)src.Element(nameof(Unit));
        if (unit != null && Enum.TryParse<PhysicsUnit>(unit, false, out var known) && Enum.IsDefined(known))
            Unit = known;
        else
            UnknownUnitName = unit;
    }

    /// <summary>The variable's key (its step property key).</summary>
    public string? Key { get; set; }

    /// <summary>The display name.</summary>
    public string? Name { get; set; }

    /// <summary>The formula's C# body: an expression over <c>step</c> (a <see cref="MachiningStep"/>).</summary>
    public string? Body { get; set; }

    /// <summary>The .NET format string of the value.</summary>
    public string? Format { get; set; }

    /// <summary>The value's unit; setting it drops <see cref="UnknownUnitName"/>.</summary>
    public PhysicsUnit Unit
    {
        get => _unit;
        set
        {
            _unit = value;
            UnknownUnitName = null;
        }
    }

    private PhysicsUnit _unit;

    /// <summary>A unit name read from a saved project that names no <see cref="PhysicsUnit"/>, or null.</summary>
    public string? UnknownUnitName { get; set; }

    /// <summary>The variable as XML.</summary>
    public XElement MakeXmlSource(string? baseDirectory, string? relFile, bool exhibitionOnly)
    {
        var xml = new XElement(XName);
        void Add(string name, string? value)
        {
            if (value != null)
                xml.Add(new XElement(name, value));
        }
        Add(nameof(Key), Key);
        Add(nameof(Name), Name);
        Add(nameof(Body), Body);
        Add(nameof(Format), Format);
        Add(nameof(Unit), UnknownUnitName ?? Unit.ToString());
        return xml;
    }

    XElement IMakeXmlSource.MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => MakeXmlSource(baseDirectory, relFile, exhibitionOnly);
}

/// <summary>The step colour trees the engine brings itself, and their texts in other languages.</summary>
public static class BuiltInStepColorTrees
{
    /// <summary>The built-in trees' keys, in the order the pages list them.</summary>
    public static IReadOnlyList<string> KeysInOrder { get; } = MachiningSteps.StepPresentCatalog.BuiltInStepColorTreeKeys.OrderBy(k => k, StringComparer.Ordinal).ToArray();

    /// <summary>A built-in tree's text in <paramref name="culture"/>; this stand-in carries no translations, so the English text.</summary>
    public static string Text(string english, CultureInfo culture) => english;

    /// <summary>A built-in tree's short text in <paramref name="culture"/>; this stand-in carries no translations, so the English short text.</summary>
    public static string ShortText(string englishName, string englishShortName, CultureInfo culture) => englishShortName;

    /// <summary>
    /// A new copy of the built-in tree of <paramref name="key"/> with its texts in <paramref name="culture"/>, or null
    /// for a key no built-in tree has. MachiningStateGeometry sorts the steps by what the geometry of their motion
    /// tells: a rapid that cuts, a rapid, a feed move.
    /// </summary>
    public static StepColorTree? New(string key, CultureInfo culture)
    {
        if (key != "MachiningStateGeometry")
            return null;
        StepColorLeaf Leaf(int id, string name, string shortName, double hue_deg, string? whenKey)
            => new()
            {
                Id = id,
                Name = Text(name, culture),
                ShortName = ShortText(name, shortName, culture),
                Hue_deg = hue_deg,
                When = whenKey == null ? null : new StepColorCondition { Terms = [new StepColorTerm(whenKey, StepColorOp.Equal, 1)] },
            };
        return new StepColorTree
        {
            Key = key,
            Name = Text("Machining State (Geometry)", culture),
            NextId = 12,
            Nodes =
            [
                Leaf(2, "Rapid cut", "Rapid cut", 0, nameof(MachiningStep.IsRapidCut)),
                Leaf(11, "Rapid", "Rapid", 210, nameof(MachiningStep.IsRapid)),
                Leaf(3, "Feed", "Feed", 120, null),
            ],
        };
    }
}
