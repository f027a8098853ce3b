// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Geom;

namespace Hi.Disp;

/// <summary>How a drawing takes part in picking.</summary>
public enum Stamp
{
    /// <summary>The drawing is stamped by the user's own pick stamp.</summary>
    User,
    /// <summary>The drawing is stamped with one stamp unique within its displayee.</summary>
    Within_Unique,
}

/// <summary>
/// A buffered drawing of vertex data: per vertex either a position (3 doubles) or a normal and a position (6
/// doubles), drawn as the primitive <see cref="Mode"/> (1 lines, 4 triangles, as in OpenGL).
/// </summary>
public class Drawing : IDisplayee, IDisposable
{
    /// <summary>Creates the drawing of <paramref name="data"/>.</summary>
    /// <param name="data">The vertex data.</param>
    /// <param name="stamp">How the drawing takes part in picking.</param>
    /// <param name="mode">The primitive: 1 lines, 4 triangles.</param>
    /// <remarks>The stand-in renderer does no picking: the stamp is not kept.</remarks>
    public Drawing(double[] data, Stamp stamp, int mode)
    {
        _data = data;
        _mode = mode;
    }

    private double[] _data;
    private readonly int _mode;

    /// <summary>The doubles one vertex takes: 6 (normal and position) for triangles, 3 (position) otherwise.</summary>
    private int Stride => _mode == 4 ? 6 : 3;

    /// <summary>Draws the buffer; the stand-in renderer draws nothing but the background.</summary>
    public void Display(Bind bind)
    {
    }

    /// <summary>Grows <paramref name="dst"/> to hold the positions of the drawing.</summary>
    public void ExpandToBox3d(ref box3d_t dst)
    {
        var stride = Stride;
        var offset = stride - 3;
        for (var i = 0; i + stride <= _data.Length; i += stride)
            dst.Expand(new vec3d_t(_data[i + offset], _data[i + offset + 1], _data[i + offset + 2]));
    }

    /// <summary>Releases the buffer.</summary>
    public void Dispose()
    {
        _data = [];
        GC.SuppressFinalize(this);
    }
}
