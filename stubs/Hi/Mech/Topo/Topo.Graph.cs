// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Runtime.CompilerServices;
using Hi.Disp;
using Hi.Geom;

namespace Hi.Mech.Topo;

public partial class Anchor
{
    /// <summary>
    /// The assembly that holds this anchor in its <see cref="Asmb.Anchors"/>, found among the assemblies the graph
    /// has been read through; null when none holds it.
    /// </summary>
    public Asmb? Parent => Asmb.KnownAsmbs().FirstOrDefault(asmb => asmb.Anchors.Contains(this));

    /// <summary>The branches leaving this anchor (this anchor is their fletch), keyed by their arrow.</summary>
    public Dictionary<Anchor, Branch> BranchMap =>
        Branches.Where(branch => ReferenceEquals(branch.Fletch, this))
            .GroupBy(branch => branch.Arrow).ToDictionary(group => group.Key, group => group.First());

    /// <summary>The branches arriving at this anchor (this anchor is their arrow), keyed by their fletch.</summary>
    public Dictionary<Anchor, Branch> BranchMapInv =>
        Branches.Where(branch => ReferenceEquals(branch.Arrow, this))
            .GroupBy(branch => branch.Fletch).ToDictionary(group => group.Key, group => group.First());

    /// <summary>Draws the anchor in its frame as <paramref name="matMap"/> places it; nothing when it is not placed.</summary>
    public void Display(Bind bind, Dictionary<Anchor, mat4d_t> matMap) => Asmb.Display(bind, matMap, this);
}

public partial class Branch
{
    /// <summary>The anchor the branch starts from: <see cref="From"/>.</summary>
    public Anchor Fletch => From;

    /// <summary>The anchor the branch points to: <see cref="To"/>.</summary>
    public Anchor Arrow => To;

    /// <summary>The branch's name, or null.</summary>
    public string? Name { get; set; }

    /// <summary>Whether the branch is an error term: a static offset standing before an axis.</summary>
    public bool IsErrorTerm { get; set; }

    /// <summary>Whether the branch cuts a loop of the graph: it stays, but no chain is read through it.</summary>
    public bool IsBreak { get; set; }

    /// <summary>The link as text: "fletch->arrow" by the anchors' names.</summary>
    public string ToLinkString() => $"{Fletch}->{Arrow}";

    /// <summary>Whether a branch from <paramref name="fletch"/> to <paramref name="arrow"/> exists.</summary>
    public static bool IsExisted(Anchor? fletch, Anchor? arrow) =>
        fletch != null && arrow != null && fletch.BranchMap.ContainsKey(arrow);

    /// <inheritdoc/>
    public override string ToString() => Name ?? ToLinkString();
}

public partial class Asmb
{
    // The assemblies the graph has been read through, with what they hold: the anchors and sub-assemblies find
    // their parent among them. Weak: an assembly nobody holds any more drops out.
    private static readonly ConditionalWeakTable<Asmb, object> Known = new();

    /// <summary>Notes this assembly as one the graph is read through (the parents are found among these).</summary>
    public Asmb Track()
    {
        Known.AddOrUpdate(this, this);
        return this;
    }

    internal static IEnumerable<Asmb> KnownAsmbs()
    {
        var seen = new HashSet<Asmb>(ReferenceEqualityComparer.Instance);
        foreach (var (root, _) in Known.ToArray())
            foreach (var asmb in root.DescendantAsmbsAndSelf())
                if (seen.Add(asmb))
                    yield return asmb;
    }

    /// <summary>The assembly that holds this one in its <see cref="Asmbs"/>, or null.</summary>
    public Asmb? Parent
    {
        get => _parent ?? KnownAsmbs().FirstOrDefault(asmb => asmb.Asmbs.Contains(this));
        set => _parent = value;
    }
    private Asmb? _parent;

    /// <summary>This assembly, then its parent, up to the top.</summary>
    public IEnumerable<Asmb> AncestorsAndSelf()
    {
        var seen = new HashSet<Asmb>(ReferenceEqualityComparer.Instance);
        for (var asmb = this; asmb != null && seen.Add(asmb); asmb = asmb.Parent)
            yield return asmb;
    }

    /// <summary>Whether <paramref name="name"/> may stand in a path: letters, digits, '_' and '-' only.</summary>
    public static bool IsAddressableName(string? name) =>
        !string.IsNullOrEmpty(name) && name.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-');

    /// <summary>
    /// The path of <paramref name="target"/> below this assembly: the names from this one down, joined by '/'
    /// (this assembly's own path is its name); null when <paramref name="target"/> is not below it.
    /// </summary>
    public string? GetPath(Asmb target)
    {
        Track();
        var names = new List<string>();
        foreach (var asmb in target.AncestorsAndSelf())
        {
            names.Add(asmb.Name ?? asmb.Guid.ToString());
            if (ReferenceEquals(asmb, this))
            {
                names.Reverse();
                return string.Join("/", names);
            }
        }
        return null;
    }

    /// <summary>The branches whose two anchors both lie in this assembly or below it.</summary>
    public IEnumerable<Branch> InnerBranches()
    {
        Track();
        var anchors = DescendantAnchors().ToHashSet();
        return anchors.SelectMany(anchor => anchor.Branches)
            .Where(branch => anchors.Contains(branch.Fletch) && anchors.Contains(branch.Arrow))
            .Distinct().ToList();
    }

    /// <summary>The inner branch whose guid is <paramref name="guid"/>, or null.</summary>
    public Branch? GetBranchByGuid(string? guid) =>
        Guid.TryParse(guid, out var id) ? InnerBranches().FirstOrDefault(branch => branch.Guid == id) : null;

    /// <summary>
    /// The chain of branches leading from <paramref name="src"/> to <paramref name="dst"/> through this assembly's
    /// anchors, walked either way along a branch and never through a break; each entry names the anchor reached
    /// and the branch taken. Empty when they are the same anchor or not linked.
    /// </summary>
    public List<(Anchor anchor, Branch brn)> GetBranchChain(Anchor src, Anchor dst)
    {
        Track();
        var anchors = DescendantAnchors().ToHashSet();
        var cameBy = new Dictionary<Anchor, Branch>(ReferenceEqualityComparer.Instance);
        var queue = new Queue<Anchor>();
        queue.Enqueue(src);
        var reached = new HashSet<Anchor>(ReferenceEqualityComparer.Instance) { src };
        while (queue.Count > 0 && !reached.Contains(dst))
        {
            var anchor = queue.Dequeue();
            foreach (var branch in anchor.Branches.Where(branch => !branch.IsBreak))
            {
                var next = ReferenceEquals(branch.Fletch, anchor) ? branch.Arrow : branch.Fletch;
                if (!anchors.Contains(next) || !reached.Add(next))
                    continue;
                cameBy[next] = branch;
                queue.Enqueue(next);
            }
        }
        var chain = new List<(Anchor anchor, Branch brn)>();
        if (ReferenceEquals(src, dst) || !cameBy.ContainsKey(dst))
            return chain;
        for (var anchor = dst; !ReferenceEquals(anchor, src);)
        {
            var branch = cameBy[anchor];
            chain.Add((anchor, branch));
            anchor = ReferenceEquals(branch.Arrow, anchor) ? branch.Fletch : branch.Arrow;
        }
        chain.Reverse();
        return chain;
    }

    /// <summary>The matrix of each anchor reachable from <paramref name="root"/>: see <see cref="GetMatMap"/>.</summary>
    public Dictionary<Anchor, mat4d_t> GetMat4dMap(Anchor? root)
    {
        Track();
        return GetMatMap(root);
    }
}
