// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Disp;
using Hi.Geom;

namespace Hi.Mech.Topo;

/// <summary>Something placed at an anchor.</summary>
public interface IGetAnchor
{
    /// <summary>The anchor, or null.</summary>
    Anchor? GetAnchor();
}

/// <summary>A displayee drawn in the frame of its anchor.</summary>
public interface IAnchoredDisplayee : IDisplayee, IGetAnchor
{
}

/// <summary>Something that holds an assembly.</summary>
public interface IGetAsmb
{
    /// <summary>The assembly.</summary>
    Asmb GetAsmb();
}

/// <summary>A transformation between two frames.</summary>
public partial interface ITransformer
{
    /// <summary>The matrix from the child frame to the parent frame.</summary>
    mat4d_t GetMat();
}

/// <summary>A displayee placed at an anchor.</summary>
public class AnchoredDisplayee : IAnchoredDisplayee
{
    /// <summary>Places <paramref name="displayee"/> at <paramref name="anchor"/>.</summary>
    public AnchoredDisplayee(Anchor? anchor, IDisplayee? displayee)
    {
        Anchor = anchor;
        Displayee = displayee;
    }

    /// <summary>The anchor.</summary>
    public Anchor? Anchor { get; set; }

    /// <summary>The displayee.</summary>
    public IDisplayee? Displayee { get; set; }

    /// <inheritdoc/>
    public Anchor? GetAnchor() => Anchor;

    /// <inheritdoc/>
    public void Display(Bind bind) => Displayee?.Display(bind);

    /// <inheritdoc/>
    public void ExpandToBox3d(ref box3d_t dst) => Displayee?.ExpandToBox3d(ref dst);
}

/// <summary>A node of the assembly graph: a frame. It is drawn as its coordinate axes.</summary>
public partial class Anchor : IAnchoredDisplayee
{
    private readonly List<Branch> _branches = [];

    /// <summary>Creates an anchor.</summary>
    public Anchor() { }

    /// <summary>Creates a named anchor.</summary>
    public Anchor(string? name) => Name = name;

    /// <summary>The anchor's name.</summary>
    public string? Name { get; set; }

    /// <summary>The anchor's identity.</summary>
    public Guid Guid { get; set; } = Guid.NewGuid();

    /// <summary>The branches that start or end at this anchor.</summary>
    public IReadOnlyList<Branch> Branches
    {
        get { lock (_branches) return _branches.ToArray(); }
    }

    internal void AddBranch(Branch branch) { lock (_branches) _branches.Add(branch); }

    internal void RemoveBranch(Branch branch) { lock (_branches) _branches.Remove(branch); }

    /// <summary>The anchor itself.</summary>
    public Anchor? GetAnchor() => this;

    /// <summary>Draws the anchor's axes (the stand-in renderer draws nothing).</summary>
    public void Display(Bind bind)
    {
        ArgumentNullException.ThrowIfNull(bind);
    }

    /// <summary>Grows <paramref name="dst"/> to hold the anchor's origin.</summary>
    public void ExpandToBox3d(ref box3d_t dst) => dst.Expand(vec3d_t.Zero);

    /// <inheritdoc/>
    public override string ToString() => Name ?? Guid.ToString();
}

/// <summary>An edge of the assembly graph: <see cref="To"/>'s frame placed in <see cref="From"/>'s frame by a transformer.</summary>
public partial class Branch
{
    /// <summary>Links <paramref name="to"/> under <paramref name="from"/>; the branch registers itself on both anchors.</summary>
    public Branch(Anchor from, Anchor to, ITransformer? transformer = null)
    {
        From = from ?? throw new ArgumentNullException(nameof(from));
        To = to ?? throw new ArgumentNullException(nameof(to));
        Transformer = transformer;
        from.AddBranch(this);
        to.AddBranch(this);
    }

    /// <summary>The parent anchor.</summary>
    public Anchor From { get; }

    /// <summary>The child anchor.</summary>
    public Anchor To { get; }

    /// <summary>The transformer from <see cref="To"/>'s frame to <see cref="From"/>'s; null is the identity.</summary>
    public ITransformer? Transformer { get; set; }

    /// <summary>The identity.</summary>
    public Guid Guid { get; set; } = Guid.NewGuid();

    /// <summary>The matrix from <see cref="To"/>'s frame to <see cref="From"/>'s.</summary>
    public mat4d_t GetMat() => Transformer?.GetMat() ?? mat4d_t.Idt;

    /// <summary>Unlinks the branch from its anchors.</summary>
    public void Detach()
    {
        From.RemoveBranch(this);
        To.RemoveBranch(this);
    }

    /// <summary>The branch between two anchors, in either direction, or null.</summary>
    public static Branch? Get(Anchor? a, Anchor? b)
    {
        if (a == null || b == null)
            return null;
        return a.Branches.FirstOrDefault(br =>
            (ReferenceEquals(br.From, a) && ReferenceEquals(br.To, b)) ||
            (ReferenceEquals(br.From, b) && ReferenceEquals(br.To, a)));
    }
}

/// <summary>An assembly: a group of anchors and of sub-assemblies. Its anchors are linked by branches.</summary>
public partial class Asmb : IGetAsmb
{
    /// <summary>Creates an assembly.</summary>
    public Asmb() { }

    /// <summary>Creates a named assembly.</summary>
    public Asmb(string? name) => Name = name;

    /// <summary>The assembly's name.</summary>
    public string? Name { get; set; }

    /// <summary>The assembly's identity.</summary>
    public Guid Guid { get; set; } = Guid.NewGuid();

    /// <summary>The anchors of this assembly (not of its sub-assemblies).</summary>
    public List<Anchor> Anchors { get; } = [];

    /// <summary>The sub-assemblies.</summary>
    public List<Asmb> Asmbs { get; } = [];

    /// <inheritdoc/>
    public Asmb GetAsmb() => this;

    /// <summary>This assembly and all below it.</summary>
    public IEnumerable<Asmb> DescendantAsmbsAndSelf()
    {
        var result = new List<Asmb>();
        var seen = new HashSet<Asmb>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<Asmb>();
        stack.Push(this);
        while (stack.Count > 0)
        {
            var asmb = stack.Pop();
            if (!seen.Add(asmb))
                continue;
            result.Add(asmb);
            for (int i = asmb.Asmbs.Count - 1; i >= 0; i--)
                stack.Push(asmb.Asmbs[i]);
        }
        return result;
    }

    /// <summary>The anchors of this assembly and of all below it.</summary>
    public IEnumerable<Anchor> DescendantAnchors()
        => DescendantAsmbsAndSelf().SelectMany(asmb => asmb.Anchors).Distinct().ToArray();

    /// <summary>
    /// The matrix of each anchor reachable from <paramref name="root"/> through branches: the map from the
    /// anchor's frame to the root's frame. Empty when <paramref name="root"/> is null.
    /// </summary>
    public static Dictionary<Anchor, mat4d_t> GetMatMap(Anchor? root)
    {
        var map = new Dictionary<Anchor, mat4d_t>(ReferenceEqualityComparer.Instance);
        if (root == null)
            return map;
        map[root] = mat4d_t.Idt;
        var queue = new Queue<Anchor>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            var anchor = queue.Dequeue();
            var mat = map[anchor];
            foreach (var branch in anchor.Branches)
            {
                bool forward = ReferenceEquals(branch.From, anchor);
                var next = forward ? branch.To : branch.From;
                if (map.ContainsKey(next))
                    continue;
                map[next] = forward ? mat * branch.GetMat() : mat * branch.GetMat().GetInverse();
                queue.Enqueue(next);
            }
        }
        return map;
    }

    /// <summary>The matrix from <paramref name="src"/>'s frame to <paramref name="dst"/>'s; false when they are not linked.</summary>
    public bool TryGetMat4d(Anchor? src, Anchor? dst, out mat4d_t mat)
    {
        mat = mat4d_t.Idt;
        if (src == null || dst == null)
            return false;
        if (!GetMatMap(dst).TryGetValue(src, out var found))
            return false;
        mat = found;
        return true;
    }

    /// <summary>Draws each displayee in its anchor's frame, with frames taken from <paramref name="root"/>.</summary>
    public void Display(Bind bind, Anchor? root, params IAnchoredDisplayee[] displayees)
        => Display(bind, GetMatMap(root), displayees);

    /// <summary>Draws each displayee whose anchor <paramref name="matMap"/> places, in that anchor's frame.</summary>
    public static void Display(Bind bind, Dictionary<Anchor, mat4d_t> matMap, params IAnchoredDisplayee[] displayees)
    {
        foreach (var displayee in displayees)
        {
            if (displayee?.GetAnchor() is not { } anchor || !matMap.TryGetValue(anchor, out var mat))
                continue;
            bind.ModelMatStack.PushMul(mat);
            try
            {
                displayee.Display(bind);
            }
            finally
            {
                bind.ModelMatStack.Pop();
            }
        }
    }

    /// <summary>Grows <paramref name="dst"/> to hold each displayee in its anchor's frame, with frames taken from <paramref name="root"/>.</summary>
    public void ExpandToBox3d(ref box3d_t dst, Anchor? root, params IAnchoredDisplayee[] displayees)
        => ExpandToBox3d(ref dst, GetMatMap(root), displayees);

    /// <summary>Grows <paramref name="dst"/> to hold each displayee whose anchor <paramref name="matMap"/> places.</summary>
    public static void ExpandToBox3d(ref box3d_t dst, Dictionary<Anchor, mat4d_t> matMap, params IAnchoredDisplayee[] displayees)
    {
        foreach (var displayee in displayees)
        {
            if (displayee?.GetAnchor() is not { } anchor || !matMap.TryGetValue(anchor, out var mat))
                continue;
            var local = box3d_t.ReversedPoleBox;
            displayee.ExpandToBox3d(ref local);
            if (!local.IsValid)
                continue;
            for (int i = 0; i < 8; i++)
                dst.Expand(mat.Transform(new vec3d_t(
                    (i & 1) == 0 ? local.Min.x : local.Max.x,
                    (i & 2) == 0 ? local.Min.y : local.Max.y,
                    (i & 4) == 0 ? local.Min.z : local.Max.z)));
        }
    }
}

/// <summary>A fixed translation.</summary>
public partial class StaticTranslation : ITransformer
{
    /// <summary>No translation.</summary>
    public StaticTranslation() { }

    /// <summary>A translation by (x, y, z).</summary>
    public StaticTranslation(double x, double y, double z) => Trans = new vec3d_t(x, y, z);

    /// <summary>The translation.</summary>
    public vec3d_t Trans { get; set; }

    /// <inheritdoc/>
    public mat4d_t GetMat() => new(Trans);

    /// <summary>A copy.</summary>
    public object Clone() => new StaticTranslation { Trans = Trans };
}

/// <summary>A fixed rotation about an axis through a pivot.</summary>
public partial class StaticRotation : ITransformer
{
    /// <summary>No rotation (about Z through the origin).</summary>
    public StaticRotation() : this(new vec3d_t(0, 0, 1), 0) { }

    /// <summary>A rotation of <paramref name="angle_deg"/> degrees about <paramref name="axis"/> through <paramref name="pivot"/>.</summary>
    public StaticRotation(vec3d_t axis, double angle_deg, vec3d_t pivot = default)
    {
        Axis = axis;
        Angle_deg = angle_deg;
        Pivot = pivot;
    }

    /// <summary>The rotation axis.</summary>
    public vec3d_t Axis { get; set; }

    /// <summary>The rotation angle in degrees.</summary>
    public double Angle_deg { get; set; }

    /// <summary>The point the axis passes through.</summary>
    public vec3d_t Pivot { get; set; }

    /// <inheritdoc/>
    public mat4d_t GetMat()
    {
        if (Axis.LengthSquare == 0 || Angle_deg == 0)
            return mat4d_t.Idt;
        return new mat4d_t(Pivot) * new mat4d_t(Axis, Angle_deg * Math.PI / 180) * new mat4d_t(-Pivot);
    }

    /// <summary>A copy.</summary>
    public object Clone() => new StaticRotation(Axis, Angle_deg, Pivot);
}

/// <summary>A scale, then a rotation, then a translation.</summary>
public partial class GeneralTransform : ITransformer
{
    /// <summary>The identity.</summary>
    public GeneralTransform() : this(1, new StaticRotation(), new StaticTranslation()) { }

    /// <summary>A transform of the given parts.</summary>
    public GeneralTransform(double scale, StaticRotation rotation, StaticTranslation translation)
    {
        Scale = scale;
        Rotation = rotation ?? new StaticRotation();
        Translation = translation ?? new StaticTranslation();
    }

    /// <summary>The uniform scale.</summary>
    public double Scale { get; set; }

    /// <summary>The rotation.</summary>
    public StaticRotation Rotation { get; set; }

    /// <summary>The translation.</summary>
    public StaticTranslation Translation { get; set; }

    /// <summary>The matrix: translation · rotation · scale.</summary>
    public mat4d_t GetMat()
    {
        var scale = new mat4d_t(Scale, 0, 0, 0, 0, Scale, 0, 0, 0, 0, Scale, 0, 0, 0, 0, 1);
        return (Translation?.GetMat() ?? mat4d_t.Idt) * (Rotation?.GetMat() ?? mat4d_t.Idt) * scale;
    }
}
