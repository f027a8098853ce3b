// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Geom;

namespace Hi.NcMech.Solids;

/// <summary>A displayable solid of the machining equipment.</summary>
public partial class Solid : IExpandToBox3d
{
    /// <summary>How a solid is drawn.</summary>
    public enum RenderingModeEnum
    {
        /// <summary>Drawn with its faces.</summary>
        Face,
        /// <summary>Drawn as a wire frame.</summary>
        Wire,
        /// <summary>Drawn see-through.</summary>
        Transparent,
        /// <summary>Not drawn.</summary>
        Hide,
    }

    /// <summary>Registers the solid's XML generators.</summary>
    public static void Reg(XFactory? factory = null) { }

    /// <summary>Draws the solid in the given mode.</summary>
    public void Display(Bind bind, RenderingModeEnum mode) { }

    /// <inheritdoc/>
    public void ExpandToBox3d(ref box3d_t box) { }
}
