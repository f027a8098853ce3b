// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Disp;
using Hi.Geom;
using Hi.Mech.Topo;

namespace Hi.Milling.Cutters;

/// <summary>A milling cutter, placed at its anchor.</summary>
public partial class MillingCutter : IAnchoredDisplayee
{
    /// <summary>The cutter's anchor.</summary>
    public Anchor? Anchor { get; set; } = new("Cutter");

    /// <inheritdoc/>
    public Anchor? GetAnchor() => Anchor;

    /// <summary>Draws the cutter (the stand-in renderer draws nothing).</summary>
    public void Display(Bind bind)
    {
        ArgumentNullException.ThrowIfNull(bind);
    }

    /// <summary>The cutter holds no geometry in the stand-in: the box is left as it is.</summary>
    public void ExpandToBox3d(ref box3d_t dst) { }
}
