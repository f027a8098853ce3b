// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Geom;

namespace Hi.NcMech.Solids;

public partial class Solid
{
    /// <summary>The solid's geometry, or null.</summary>
    public object? Geom { get; set; }

    /// <summary>The solid's colour (red, green, blue in 0..1), or null for the holder's colour.</summary>
    public vec3d_t? Rgb { get; set; }
}
