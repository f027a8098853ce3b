// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Geom.UnitUtils;
using Hi.MachiningSteps;

namespace Hi.MachiningProcs;

/// <summary>
/// A compiled step colour tree: a decision tree over step quantities whose leaves classify (and colour) each
/// step. A branch compares one of the tree's <see cref="Keys"/> against a threshold.
/// </summary>
public class CompiledStepColorTree
{
    /// <summary>A leaf: a class of steps.</summary>
    /// <param name="Id">The leaf's id, unique in its tree.</param>
    /// <param name="Name">The leaf's name.</param>
    /// <param name="Hue_deg">The leaf's hue, or null for one derived from its id.</param>
    public sealed record Leaf(int Id, string? Name, double? Hue_deg = null);

    /// <summary>A node of the tree: a leaf, or a branch on a key.</summary>
    public abstract record Node;

    /// <summary>A node that ends in <paramref name="Leaf"/>.</summary>
    public sealed record LeafNode(Leaf Leaf) : Node;

    /// <summary>A node that goes to <paramref name="Below"/> when the key's value is below <paramref name="Threshold"/>, else to <paramref name="AtOrAbove"/>; a NaN value reaches no leaf.</summary>
    public sealed record BranchNode(int KeyIndex, double Threshold, Node Below, Node AtOrAbove) : Node;

    /// <summary>Creates a tree.</summary>
    public CompiledStepColorTree(string key, IReadOnlyList<string> keys, Node root)
    {
        Key = key;
        Keys = keys;
        Root = root;
        var leaves = new List<Leaf>();
        void Collect(Node node)
        {
            switch (node)
            {
                case LeafNode l:
                    if (!leaves.Contains(l.Leaf))
                        leaves.Add(l.Leaf);
                    break;
                case BranchNode b:
                    if (b.KeyIndex < 0 || b.KeyIndex >= keys.Count)
                        throw new ArgumentException($"A branch tests key #{b.KeyIndex}; the tree has {keys.Count} keys.", nameof(root));
                    Collect(b.Below);
                    Collect(b.AtOrAbove);
                    break;
            }
        }
        Collect(root);
        Leaves = leaves;
    }

    /// <summary>The tree's key (the step property it presents).</summary>
    public string Key { get; }

    /// <summary>The keys of the step quantities the branches test.</summary>
    public IReadOnlyList<string> Keys { get; }

    /// <summary>The root node.</summary>
    public Node Root { get; }

    /// <summary>The leaves, in the order the tree first reaches them.</summary>
    public IReadOnlyList<Leaf> Leaves { get; }

    /// <summary>The hue of a leaf: its own, else one spread by its id (golden angle).</summary>
    public static double HueOf(double? hue_deg, int id) => hue_deg ?? (id * 137.50776405) % 360;

    /// <summary>Walks the tree with the values of the keys; see <see cref="StepColorTreeTrace"/>.</summary>
    public StepColorTreeTrace Trace(IReadOnlyList<double> values)
    {
        var visits = new List<StepColorTreeTrace.Visit>();
        var node = Root;
        while (node is BranchNode branch)
        {
            var value = values[branch.KeyIndex];
            if (double.IsNaN(value))
                return new StepColorTreeTrace(null, double.NaN, values, visits, $"[{Keys[branch.KeyIndex]}] has no value at this step");
            var below = value < branch.Threshold;
            visits.Add(new StepColorTreeTrace.Visit(Keys[branch.KeyIndex], value, branch.Threshold, below));
            node = below ? branch.Below : branch.AtOrAbove;
        }
        var leaf = ((LeafNode)node).Leaf;
        return new StepColorTreeTrace(leaf.Id, leaf.Id, values, visits, null);
    }

    /// <summary>The present of the tree as a step property: its value is the leaf id a step reaches.</summary>
    public PresentAttribute ToPresentAttribute() => new(Key, Key) { IsCategorical = true, DataFormatString = "D" };
}

/// <summary>The walk of one step through a step colour tree.</summary>
/// <param name="LeafId">The leaf the step reached, or null.</param>
/// <param name="LeafValue">The value presented for the step (the leaf id), or NaN.</param>
/// <param name="Values">The step's values of the tree's keys.</param>
/// <param name="Visits">The branches passed, from the root.</param>
/// <param name="Error">Why no leaf was reached, or null.</param>
public sealed record StepColorTreeTrace(int? LeafId, double LeafValue, IReadOnlyList<double> Values, IReadOnlyList<StepColorTreeTrace.Visit> Visits, string? Error)
{
    /// <summary>One branch passed: the key tested, its value, the threshold and the side taken.</summary>
    public sealed record Visit(string Key, double Value, double Threshold, bool Below);
}

/// <summary>A step variable of the project: a formula over a step, kept per step of the strip.</summary>
public class StepVariable
{
    /// <summary>The variable's key (its step property key).</summary>
    public string? Key { get; set; }

    /// <summary>The display name.</summary>
    public string? Name { get; set; }

    /// <summary>The formula's C# body.</summary>
    public string? Body { get; set; }

    /// <summary>The .NET format string of the value.</summary>
    public string? Format { get; set; }

    /// <summary>The value's unit.</summary>
    public PhysicsUnit Unit { get; set; }

    /// <summary>A unit name read from a saved project that names no <see cref="PhysicsUnit"/>, or null.</summary>
    public string? UnknownUnitName { get; set; }
}

/// <summary>The step colour trees the engine brings itself, and their texts in other languages.</summary>
public static class BuiltInStepColorTrees
{
    /// <summary>The built-in trees' keys, in the order the pages list them.</summary>
    public static IReadOnlyList<string> KeysInOrder { get; } = MachiningSteps.StepPresentCatalog.BuiltInStepColorTreeKeys.OrderBy(k => k, StringComparer.Ordinal).ToArray();

    /// <summary>A built-in tree's text in <paramref name="culture"/>; this stand-in carries no translations, so the English text.</summary>
    public static string Text(string english, System.Globalization.CultureInfo culture) => english;

    /// <summary>A built-in tree's short text in <paramref name="culture"/>; this stand-in carries no translations, so the English short text.</summary>
    public static string ShortText(string englishName, string englishShortName, System.Globalization.CultureInfo culture) => englishShortName;
}
