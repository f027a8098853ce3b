// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Hi.Cbtr;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.Mech.Topo;

namespace Hi.Geom;

public partial class Box3d : IMakeXmlSource
{
    /// <inheritdoc/>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(nameof(Box3d), GeomXml.Vec("Min", Box.Min), GeomXml.Vec("Max", Box.Max));
}

public partial class Cylindroid : IMakeXmlSource
{
    /// <inheritdoc/>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(nameof(Cylindroid), PairZrs.Select(p => new XElement(nameof(PairZr),
            new XAttribute("Z", GeomXml.Text(p.Z)), new XAttribute("R", GeomXml.Text(p.R)))));
}

public partial class ExtendedCylinder : IMakeXmlSource
{
    /// <summary>The full length; the start section is wired by the host again when it reads the cylinder.</summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(nameof(ExtendedCylinder), new XAttribute(nameof(FullLength), GeomXml.Text(FullLength)));
}

public partial class TransformationGeom : IMakeXmlSource
{
    /// <summary>The geometry and the transformer; a geometry that writes no XML is left out.</summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(nameof(TransformationGeom),
            new XElement(nameof(Geom), (Geom as IMakeXmlSource)?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)),
            new XElement(nameof(Transformer), Transformer?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)));
}

public partial class GeomCombination : IMakeXmlSource
{
    /// <summary>The sources that write XML, in order.</summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(nameof(GeomCombination), StlSources.OfType<IMakeXmlSource>().Select(s => s.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)));
}

public partial class StlFile : IMakeXmlSource
{
    /// <summary>
    /// The source file as it is referenced; the mesh is read back from it. A held mesh whose source file is not there
    /// under <paramref name="baseDirectory"/> (one picked from outside the project) is written to it, unless no side
    /// file may be written (<paramref name="exhibitionOnly"/>).
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        if (CacheStl != null && !exhibitionOnly
            && PathPolicy.Current.TryResolveUnder(baseDirectory, SourceFile, PathAccess.Create, out var path, out _) && !File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var writer = new BinaryWriter(File.Create(path));
            CacheStl.WriteBin(writer);
        }
        return new(nameof(StlFile), new XAttribute(nameof(SourceFile), SourceFile));
    }
}

/// <summary>The XML of the geometries, and their generators in <see cref="XFactory.Default"/>.</summary>
internal static class GeomXml
{
    /// <summary>Registers the geometries' generators when the SDK is loaded, before any XML is read.</summary>
#pragma warning disable CA2255 // the SDK's own registration, run as it loads
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void Reg()
    {
        var generators = XFactory.Default.Generators;
        generators.TryAdd(nameof(Box3d), (x, _, _, _, _) => new Box3d { Box = new box3d_t(ReadVec(x, "Min"), ReadVec(x, "Max")) });
        generators.TryAdd(nameof(Cylindroid), (x, _, _, _, _) => new Cylindroid(x.Elements(nameof(PairZr))
            .Select(e => new PairZr(Num((string?)e.Attribute("Z")), Num((string?)e.Attribute("R"))))));
        generators.TryAdd(nameof(ExtendedCylinder), (x, _, _, _, _) => new ExtendedCylinder { FullLength = Num((string?)x.Attribute(nameof(ExtendedCylinder.FullLength))) });
        generators.TryAdd(nameof(TransformationGeom), (x, b, r, p, res) => new TransformationGeom(
            XFactory.Default.Generate<IGetStl>(x.Element(nameof(TransformationGeom.Geom))?.Elements().FirstOrDefault(), b, r, null, false, res))
        {
            Transformer = XFactory.Default.Generate<ITransformer>(x.Element(nameof(TransformationGeom.Transformer))?.Elements().FirstOrDefault(), b, r, null, false, res),
        });
        generators.TryAdd(nameof(GeomCombination), (x, b, r, p, res) =>
        {
            var combination = new GeomCombination();
            foreach (var e in x.Elements())
                if (XFactory.Default.Generate<IStlSource>(e, b, r, null, false, res) is { } source)
                    combination.StlSources.Add(source);
            return combination;
        });
        generators.TryAdd(nameof(StlFile), (x, b, _, _, _) => new StlFile { SourceFile = (string?)x.Attribute(nameof(StlFile.SourceFile)) ?? "", BaseDirectory = b });
        generators.TryAdd(nameof(CubeTreeFile), (x, b, _, _, _) => new CubeTreeFile { SourceFile = (string?)x.Attribute(nameof(CubeTreeFile.SourceFile)) ?? "", BaseDirectory = b });
    }

    /// <summary>A number as round-trip text.</summary>
    public static string Text(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>An element holding a vector as "x,y,z".</summary>
    public static XElement Vec(string name, vec3d_t v) => new(name, $"{Text(v.x)},{Text(v.y)},{Text(v.z)}");

    private static double Num(string? text) => double.Parse(text ?? "", NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>The vector an element <paramref name="name"/> of <paramref name="xml"/> holds as "x,y,z".</summary>
    public static vec3d_t ReadVec(XElement xml, string name)
    {
        var parts = ((string?)xml.Element(name) ?? throw new InvalidDataException($"<{xml.Name.LocalName}> has no <{name}>.")).Split(',');
        if (parts.Length != 3)
            throw new InvalidDataException($"<{name}> of <{xml.Name.LocalName}> needs three numbers.");
        return new vec3d_t(Num(parts[0]), Num(parts[1]), Num(parts[2]));
    }
}
