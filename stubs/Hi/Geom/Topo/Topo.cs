// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Disp;

namespace Hi.Geom.Topo;

/// <summary>
/// A displayable triangle topology built from an <see cref="Stl"/>. It keeps its own copy of the triangles
/// until disposed.
/// </summary>
public class NativeTopoStl3d : IDisplayee, IDisposable
{
    private readonly object _gate = new();
    private Tri3d[]? _tris;

    /// <summary>Builds the topology of <paramref name="stl"/>'s triangles.</summary>
    public NativeTopoStl3d(Stl stl)
    {
        ArgumentNullException.ThrowIfNull(stl);
        _tris = stl.Tris.Select(t => new Tri3d(t.P0, t.P1, t.P2)).ToArray();
    }

    /// <summary>Whether the topology was disposed.</summary>
    public bool IsDisposed { get { lock (_gate) return _tris == null; } }

    /// <summary>How many triangles the topology holds (0 once disposed).</summary>
    public int TriCount { get { lock (_gate) return _tris?.Length ?? 0; } }

    /// <summary>A fresh <see cref="Stl"/> of the topology's triangles, or null once disposed.</summary>
    public Stl? GenStl()
    {
        lock (_gate)
            return _tris == null ? null : new Stl(_tris.Select(t => new Tri3d(t.P0, t.P1, t.P2)));
    }

    /// <summary>Draws the triangles (the stand-in renderer draws nothing).</summary>
    public void Display(Bind bind)
    {
        ArgumentNullException.ThrowIfNull(bind);
    }

    /// <inheritdoc/>
    public void ExpandToBox3d(ref box3d_t dst)
    {
        lock (_gate)
        {
            if (_tris == null)
                return;
            foreach (var tri in _tris)
            {
                dst.Expand(tri.P0);
                dst.Expand(tri.P1);
                dst.Expand(tri.P2);
            }
        }
    }

    /// <summary>Releases the triangles.</summary>
    public void Dispose()
    {
        lock (_gate)
            _tris = null;
    }
}
