// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Geom;
using Hi.Machining;
using Hi.Mech;
using Hi.Mech.Topo;
using Hi.NcMech.Solids;

namespace Hi.NcMech.Xyzabc;

/// <summary>
/// A machine tool of up to three linear axes (xyz), three rotary axes (abc) and a spindle: an assembly whose
/// branches the axis roles name, with the table mount and the tool mount as its ends.
/// </summary>
public partial class GeneralXyzabcMachineTool : IMachiningChain
{
    private readonly Dictionary<Anchor, Solid> _anchorToSolid = new(ReferenceEqualityComparer.Instance);

    /// <summary>Creates a machine tool whose assembly holds its root anchor ("Base").</summary>
    public GeneralXyzabcMachineTool()
    {
        Root = new Anchor("Base");
        Asmb.Anchors.Add(Root);
        Asmb.Track();
    }

    /// <summary>The machine tool's assembly.</summary>
    public Asmb Asmb { get; } = new("MachineTool");

    /// <summary>The root anchor.</summary>
    public Anchor Root { get; }

    /// <summary>The anchor the table mounts the fixture by, or null.</summary>
    public Anchor? TableMount { get; set; }

    /// <summary>The anchor the spindle mounts the tool by, or null.</summary>
    public Anchor? ToolMount { get; set; }

    /// <summary>The X axis branch, or null.</summary>
    public Branch? AxisX { get; set; }

    /// <summary>The Y axis branch, or null.</summary>
    public Branch? AxisY { get; set; }

    /// <summary>The Z axis branch, or null.</summary>
    public Branch? AxisZ { get; set; }

    /// <summary>The A axis branch, or null.</summary>
    public Branch? AxisA { get; set; }

    /// <summary>The B axis branch, or null.</summary>
    public Branch? AxisB { get; set; }

    /// <summary>The C axis branch, or null.</summary>
    public Branch? AxisC { get; set; }

    /// <summary>The spindle branch, or null.</summary>
    public Branch? Spindle { get; set; }

    /// <summary>The spindle branch's transformer, or null.</summary>
    public ITransformer? SpindleTransformer => Spindle?.Transformer;

    /// <summary>Whether the collision index pairs are generated when the machine is read.</summary>
    public bool EnableAutoGeneratingCollisionIndexPairsOnXmlLoaded { get; set; } = true;

    /// <summary>The pairs of solid indices (in <see cref="GetAnchorToSolidDictionary"/> order) that may collide.</summary>
    public List<(int, int)> CollisionIndexPairs { get; } = [];

    /// <inheritdoc/>
    public Anchor? GetAnchor() => Root;

    /// <inheritdoc/>
    public Asmb GetAsmb() => Asmb;

    /// <inheritdoc/>
    public IGetAnchor? GetTableMount() => TableMount;

    /// <inheritdoc/>
    public IGetAnchor? GetToolMount() => ToolMount;

    /// <inheritdoc/>
    public Dictionary<Anchor, Solid> GetAnchorToSolidDictionary() => _anchorToSolid;

    /// <summary>
    /// Whether the spindle turns about the tool axis: its rotation axis, carried to the tool mount's frame, runs
    /// along Z through the tool mount's origin. False without a rotating spindle linked to the tool mount.
    /// </summary>
    public bool IsSpindleOnToolAxis()
    {
        if (Spindle?.Transformer is not DynamicRotation rotation || ToolMount == null ||
            !Asmb.TryGetMat4d(Spindle.Fletch, ToolMount, out var mat))
            return false;
        var pivot = mat.Transform(rotation.Pivot);
        var tip = mat.Transform(rotation.Pivot + rotation.Axis);
        var axis = tip - pivot;
        const double tol = 1e-9;
        return axis.LengthSquare > 0 && Math.Abs(axis.x) < tol && Math.Abs(axis.y) < tol
            && Math.Abs(pivot.x) < tol && Math.Abs(pivot.y) < tol;
    }

    /// <summary>
    /// Regenerates <see cref="CollisionIndexPairs"/>: two solids may collide when a moving (non-static) branch
    /// lies on the chain between their anchors. Throws when the table mount and the tool mount are not linked.
    /// </summary>
    public void GenerateCollisionIndexPairs()
    {
        if (TableMount == null || ToolMount == null || Asmb.GetBranchChain(TableMount, ToolMount).Count == 0)
            throw new InvalidOperationException("The table mount and the tool mount are not linked by the machine's branches.");
        var anchors = _anchorToSolid.Where(entry => entry.Value != null).Select(entry => entry.Key).ToList();
        CollisionIndexPairs.Clear();
        for (int i = 0; i < anchors.Count; i++)
            for (int j = i + 1; j < anchors.Count; j++)
                if (Asmb.GetBranchChain(anchors[i], anchors[j]).Any(entry =>
                        entry.brn.Transformer is { } transformer && transformer is not IStaticTransformer))
                    CollisionIndexPairs.Add((i, j));
    }
}
