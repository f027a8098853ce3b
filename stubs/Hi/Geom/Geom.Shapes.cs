// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Common;
using Hi.Common.PathUtils;
using Hi.Mech.Topo;

namespace Hi.Geom;

/// <summary>An object that yields a triangle mesh.</summary>
public interface IGetStl
{
    /// <summary>The mesh, or null when there is none to give.</summary>
    Stl? GetStl();
}

/// <summary>A geometry that is a source of a mesh on its own (a child of a <see cref="GeomCombination"/>).</summary>
public interface IStlSource : IGetStl
{
}

/// <summary>Present forms of the geometry values.</summary>
public static class GeomPresentUtil
{
    /// <summary>The box as a DTO for clients: its corners and size.</summary>
    public static object ToPresentDto(this box3d_t box) => new
    {
        min = ToPresentDto(box.Min),
        max = ToPresentDto(box.Max),
        size = ToPresentDto(box.Size),
    };

    /// <summary>The vector as a DTO for clients.</summary>
    public static object ToPresentDto(this vec3d_t v) => new { x = v.x, y = v.y, z = v.z };
}

/// <summary>A point of a profile of revolution: height <see cref="Z"/> and radius <see cref="R"/>.</summary>
public partial class PairZr
{
    /// <summary>Creates a pair.</summary>
    public PairZr(double z, double r)
    {
        Z = z;
        R = r;
    }

    /// <summary>The height.</summary>
    public double Z { get; set; }

    /// <summary>The radius.</summary>
    public double R { get; set; }
}

/// <summary>Meshes of revolution about Z.</summary>
internal static class RevolutionMesh
{
    /// <summary>The closed surface of revolution of <paramref name="zrs"/> about Z, in <paramref name="sectors"/> sectors.</summary>
    public static Stl Of(IReadOnlyList<PairZr> zrs, int sectors = 36)
    {
        var stl = new Stl();
        if (zrs.Count < 2)
            return stl;
        for (int k = 0; k + 1 < zrs.Count; k++)
            for (int i = 0; i < sectors; i++)
            {
                stl.Tris.Add(new Tri3d(P(zrs[k], i), P(zrs[k], i + 1), P(zrs[k + 1], i + 1)));
                stl.Tris.Add(new Tri3d(P(zrs[k], i), P(zrs[k + 1], i + 1), P(zrs[k + 1], i)));
            }
        var bottom = new vec3d_t(0, 0, zrs[0].Z);
        var top = new vec3d_t(0, 0, zrs[^1].Z);
        for (int i = 0; i < sectors; i++)
        {
            stl.Tris.Add(new Tri3d(bottom, P(zrs[0], i + 1), P(zrs[0], i)));
            stl.Tris.Add(new Tri3d(top, P(zrs[^1], i), P(zrs[^1], i + 1)));
        }
        return stl;

        vec3d_t P(PairZr p, int i)
        {
            double a = 2 * Math.PI * i / sectors;
            return new vec3d_t(p.R * Math.Cos(a), p.R * Math.Sin(a), p.Z);
        }
    }
}

/// <summary>An axis-aligned box solid.</summary>
public partial class Box3d : IStlSource, IToPresentDto
{
    /// <summary>A 10 mm cube at the origin.</summary>
    public Box3d() : this(0, 0, 0, 10, 10, 10) { }

    /// <summary>The box between the two corners.</summary>
    public Box3d(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        => Box = new box3d_t(minX, minY, minZ, maxX, maxY, maxZ);

    /// <summary>The box.</summary>
    public box3d_t Box { get; set; }

    /// <summary>The box's 12 triangles, facing outward.</summary>
    public Stl GetStl()
    {
        var b = Box;
        int[][] faces = [[0, 2, 3, 1], [4, 5, 7, 6], [0, 1, 5, 4], [2, 6, 7, 3], [0, 4, 6, 2], [1, 3, 7, 5]];
        var stl = new Stl();
        foreach (var f in faces)
        {
            stl.Tris.Add(new Tri3d(C(f[0]), C(f[1]), C(f[2])));
            stl.Tris.Add(new Tri3d(C(f[0]), C(f[2]), C(f[3])));
        }
        return stl;

        vec3d_t C(int i) => new((i & 1) == 0 ? b.Min.x : b.Max.x, (i & 2) == 0 ? b.Min.y : b.Max.y, (i & 4) == 0 ? b.Min.z : b.Max.z);
    }

    /// <inheritdoc/>
    public object ToPresentDto() => new { kind = nameof(Box3d), box = Box.ToPresentDto() };
}

/// <summary>A solid of revolution about Z given by its profile pairs.</summary>
public partial class Cylindroid : IStlSource, IToPresentDto
{
    /// <summary>A cylindroid of the default profile: radius 20 up to Z 30, narrowing to radius 10 at Z 60.</summary>
    public Cylindroid() : this([new PairZr(0, 20), new PairZr(30, 20), new PairZr(60, 10)]) { }

    /// <summary>A cylindroid of the given profile.</summary>
    public Cylindroid(IEnumerable<PairZr> pairs) => PairZrs.AddRange(pairs);

    /// <summary>The profile pairs; the list exists from construction.</summary>
    public List<PairZr> PairZrs { get; } = [];

    /// <summary>The closed surface of revolution of the pairs taken by ascending Z.</summary>
    public Stl GetStl() => RevolutionMesh.Of(PairZrs.OrderBy(p => p.Z).ToList());

    /// <inheritdoc/>
    public object ToPresentDto() => new
    {
        kind = nameof(Cylindroid),
        pairs = PairZrs.Select(p => new { z = p.Z, r = p.R }).ToList(),
    };
}

/// <summary>A cylinder that starts at a section its host gives and runs up to its full length.</summary>
public partial class ExtendedCylinder : IGetStl
{
    /// <summary>A cylinder of <paramref name="fullLength"/> from the section <paramref name="beginPairZrSource"/> gives.</summary>
    public ExtendedCylinder(double fullLength, Func<PairZr?>? beginPairZrSource)
    {
        FullLength = fullLength;
        BeginPairZrSource = beginPairZrSource;
    }

    /// <summary>The length from Z = 0 to the cylinder's top.</summary>
    public double FullLength { get; set; }

    /// <summary>The start section, given by the host.</summary>
    public Func<PairZr?>? BeginPairZrSource { get; set; }

    /// <summary>The cylinder from the start section up to <see cref="FullLength"/>; empty without a section or length.</summary>
    public Stl GetStl()
    {
        var begin = BeginPairZrSource?.Invoke();
        return begin == null || FullLength <= begin.Z
            ? new Stl()
            : RevolutionMesh.Of([begin, new PairZr(FullLength, begin.R)]);
    }
}

/// <summary>A geometry placed under a transformer.</summary>
public partial class TransformationGeom : IStlSource
{
    /// <summary>An empty transformation geometry.</summary>
    public TransformationGeom() { }

    /// <summary>Places <paramref name="geom"/> under a transformer.</summary>
    public TransformationGeom(IGetStl? geom) => Geom = geom;

    /// <summary>The geometry placed.</summary>
    public IGetStl? Geom { get; set; }

    /// <summary>The transformer; null is the identity.</summary>
    public ITransformer? Transformer { get; set; }

    /// <summary>A copy of the geometry's mesh moved by the transformer; null when there is no geometry mesh.</summary>
    public Stl? GetStl()
    {
        var stl = Geom?.GetStl();
        if (stl == null)
            return null;
        var copy = new Stl(stl.Tris.Select(t => new Tri3d(t.P0, t.P1, t.P2)));
        if (Transformer != null)
            copy.Transform(Transformer.GetMat());
        return copy;
    }
}

/// <summary>A combination of mesh sources; the combined mesh is cached until <see cref="CleanStlCache"/>.</summary>
public partial class GeomCombination : IStlSource
{
    private Stl? _stlCache;

    /// <summary>The sources; the list exists from construction.</summary>
    public List<IStlSource> StlSources { get; } = [];

    /// <summary>The triangles of every source's mesh, cached.</summary>
    public Stl GetStl()
        => _stlCache ??= new Stl(StlSources.ToArray().SelectMany(s => s?.GetStl()?.Tris ?? []));

    /// <summary>Drops the cached mesh: the next <see cref="GetStl"/> combines the sources anew.</summary>
    public void CleanStlCache() => _stlCache = null;
}

/// <summary>An STL file as a geometry: its source path, and the mesh read from it.</summary>
public partial class StlFile : IStlSource, IToPresentDto
{
    private const string ReleasedFileGoneLead = "The released STL mesh cannot be read back, the file is gone: ";

    /// <summary>The source file, relative to <see cref="BaseDirectory"/> or absolute; empty for none.</summary>
    public string SourceFile { get; set; } = string.Empty;

    /// <summary>The folder the source file was last loaded against, or null.</summary>
    public string? BaseDirectory { get; set; }

    /// <summary>The mesh read from the file, or null when none is held.</summary>
    public Stl? CacheStl { get; set; }

    /// <summary>
    /// Reads <see cref="SourceFile"/> against <paramref name="baseDirectory"/> (kept as <see cref="BaseDirectory"/>)
    /// through the path policy (<see cref="PathRefusedException"/> on a refused path), keeps the mesh and returns it.
    /// </summary>
    public Stl LoadStlByFile(string? baseDirectory, CancellationToken token = default)
    {
        BaseDirectory = baseDirectory;
        var path = PathPolicy.Current.Resolve(baseDirectory, SourceFile, PathAccess.Read);
        var stl = new Stl(path, Stl.StlType.Auto, token);
        CacheStl = stl;
        return stl;
    }

    /// <summary>
    /// The held mesh; when none is held, the mesh read back from <see cref="SourceFile"/> (a
    /// <see cref="FileNotFoundException"/> when the file is gone); null when there is no source file either.
    /// </summary>
    public Stl? GetStl()
    {
        if (CacheStl != null || string.IsNullOrEmpty(SourceFile))
            return CacheStl;
        var path = PathPolicy.Current.Resolve(BaseDirectory, SourceFile, PathAccess.Read);
        if (!File.Exists(path))
            throw new FileNotFoundException(ReleasedFileGoneLead + path, path);
        return CacheStl = new Stl(path, Stl.StlType.Auto);
    }

    /// <inheritdoc/>
    public object ToPresentDto() => new
    {
        kind = nameof(StlFile),
        sourceFile = SourceFile,
        hasMesh = CacheStl != null,
        triangleCount = CacheStl?.Tris.Count ?? 0,
    };
}
