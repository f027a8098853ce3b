// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Mech.Topo;

namespace Hi.Geom;

/// <summary>A geometry placed by a transformer.</summary>
public class TransformationGeom
{
    /// <summary>An empty one.</summary>
    public TransformationGeom() { }

    /// <summary>Places <paramref name="geom"/>.</summary>
    public TransformationGeom(object? geom) => Geom = geom;

    /// <summary>The geometry, or null.</summary>
    public object? Geom { get; set; }

    /// <summary>The transformer, or null (the identity).</summary>
    public ITransformer? Transformer { get; set; }
}

/// <summary>A geometry made of several.</summary>
public class GeomCombination
{
    /// <summary>The geometries combined; the list exists from construction.</summary>
    public List<object> StlSources { get; } = [];
}
