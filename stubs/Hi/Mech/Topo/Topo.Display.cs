// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Geom;

namespace Hi.Mech.Topo;

/// <summary>Something that carries an index in a topology (a marker interface).</summary>
public interface IGetTopoIndex
{
}

/// <summary>Helpers over anchored displayees.</summary>
public static class TopoUtil
{
    /// <summary>Grows <paramref name="dst"/> to hold <paramref name="displayee"/> in its anchor's frame as <paramref name="matMap"/> places it.</summary>
    public static void ExpandToBox3d(this IAnchoredDisplayee displayee, ref box3d_t dst, Dictionary<Anchor, mat4d_t> matMap)
        => Asmb.ExpandToBox3d(ref dst, matMap, displayee);
}
