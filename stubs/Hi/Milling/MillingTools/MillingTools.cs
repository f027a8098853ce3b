// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Disp;
using Hi.Geom;
using Hi.Machining;
using Hi.Mech.Topo;
using Hi.Milling.Cutters;

namespace Hi.Milling.MillingTools;

/// <summary>A holder of a milling tool, placed at its anchor.</summary>
public partial class MillingHolder : IAnchoredDisplayee
{
    /// <summary>The holder's anchor.</summary>
    public Anchor? Anchor { get; set; } = new("Holder");

    /// <inheritdoc/>
    public Anchor? GetAnchor() => Anchor;

    /// <summary>Draws the holder (the stand-in renderer draws nothing).</summary>
    public void Display(Bind bind)
    {
        ArgumentNullException.ThrowIfNull(bind);
    }

    /// <summary>The holder holds no geometry in the stand-in: the box is left as it is.</summary>
    public void ExpandToBox3d(ref box3d_t dst) { }
}

/// <summary>A milling tool: a cutter in a holder, in one assembly.</summary>
public partial class MillingTool : IMachiningTool
{
    private ICutter? _cutter;
    private MillingHolder? _holder;

    /// <summary>Creates a tool whose assembly holds its root anchor.</summary>
    public MillingTool()
    {
        Root = new Anchor("ToolRoot");
        Asmb.Anchors.Add(Root);
    }

    /// <summary>The tool's assembly.</summary>
    public Asmb Asmb { get; } = new("MillingTool");

    /// <summary>The root anchor.</summary>
    public Anchor Root { get; }

    /// <summary>The cutter, or null; its anchor joins the tool's assembly.</summary>
    public ICutter? Cutter
    {
        get => _cutter;
        set => _cutter = Adopt(_cutter, value, value?.GetAnchor());
    }

    /// <summary>The holder, or null; its anchor joins the tool's assembly.</summary>
    public MillingHolder? Holder
    {
        get => _holder;
        set => _holder = Adopt(_holder, value, value?.Anchor);
    }

    private T? Adopt<T>(T? old, T? value, Anchor? anchor) where T : class, IGetAnchor
    {
        if (old is IGetAsmb { } oldPart && !ReferenceEquals(old, value))
        {
            Asmb.Asmbs.Remove(oldPart.GetAsmb());
            oldPart.GetAsmb().Parent = null;
        }
        else if (old?.GetAnchor() is { } oldAnchor && !ReferenceEquals(oldAnchor, anchor))
            Asmb.Anchors.Remove(oldAnchor);
        if (value is IGetAsmb { } part)
        {
            if (!Asmb.Asmbs.Contains(part.GetAsmb()))
                Asmb.Asmbs.Add(part.GetAsmb());
            part.GetAsmb().Parent = Asmb;
        }
        else if (anchor != null && !Asmb.Anchors.Contains(anchor))
            Asmb.Anchors.Add(anchor);
        return value;
    }

    /// <summary>The root anchor.</summary>
    public Anchor? GetAnchor() => Root;

    /// <inheritdoc/>
    public Asmb GetAsmb() => Asmb;

    /// <summary>Draws the cutter and the holder (the stand-in renderer draws nothing).</summary>
    public void Display(Bind bind)
    {
        Cutter?.Display(bind);
        Holder?.Display(bind);
    }

    /// <inheritdoc/>
    public void ExpandToBox3d(ref box3d_t dst)
    {
        Cutter?.ExpandToBox3d(ref dst);
        Holder?.ExpandToBox3d(ref dst);
    }
}
