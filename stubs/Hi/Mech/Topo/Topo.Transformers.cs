// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Geom;

namespace Hi.Mech.Topo;

public partial class StaticTranslation : IToPresentDto, IMakeXmlSource
{
    /// <inheritdoc/>
    public object ToPresentDto() => new { kind = nameof(StaticTranslation), x = Trans.x, y = Trans.y, z = Trans.z };

    /// <inheritdoc/>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(nameof(StaticTranslation), TransformerXml.Vec("Trans", Trans));
}

public partial class StaticRotation : IToPresentDto, IMakeXmlSource
{
    /// <inheritdoc/>
    public object ToPresentDto() => new
    {
        kind = nameof(StaticRotation),
        axis = Axis.ToPresentDto(),
        angle_deg = Angle_deg,
        pivot = Pivot.ToPresentDto(),
    };

    /// <inheritdoc/>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(nameof(StaticRotation), TransformerXml.Vec("Axis", Axis), TransformerXml.Num("Angle_deg", Angle_deg), TransformerXml.Vec("Pivot", Pivot));
}

public partial class GeneralTransform : IToPresentDto, IMakeXmlSource
{
    /// <inheritdoc/>
    public object ToPresentDto() => new
    {
        kind = nameof(GeneralTransform),
        scale = Scale,
        rotation = Rotation?.ToPresentDto(),
        translation = Translation?.ToPresentDto(),
    };

    /// <inheritdoc/>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(nameof(GeneralTransform), TransformerXml.Num("Scale", Scale),
            Rotation?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly),
            Translation?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly));
}

/// <summary>The identity: no transformation.</summary>
public partial class NoTransform : ITransformer, IToPresentDto, IMakeXmlSource
{
    /// <inheritdoc/>
    public mat4d_t GetMat() => mat4d_t.Idt;

    /// <inheritdoc/>
    public object ToPresentDto() => new { kind = nameof(NoTransform) };

    /// <inheritdoc/>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(nameof(NoTransform));
}

/// <summary>A translation along an axis by a moving value (a linear machine axis).</summary>
public partial class DynamicTranslation : ITransformer, IToPresentDto, IMakeXmlSource
{
    /// <summary>Along Z, at zero.</summary>
    public DynamicTranslation() : this(new vec3d_t(0, 0, 1), 0) { }

    /// <summary>Along <paramref name="axis"/>, at <paramref name="step"/>.</summary>
    public DynamicTranslation(vec3d_t axis, double step)
    {
        Axis = axis;
        Step = step;
    }

    /// <summary>The direction of travel; the translation is <see cref="Axis"/> × <see cref="Step"/>.</summary>
    public vec3d_t Axis { get; set; }

    /// <summary>The axis value.</summary>
    public double Step { get; set; }

    /// <inheritdoc/>
    public mat4d_t GetMat() => new(Axis * Step);

    /// <inheritdoc/>
    public object ToPresentDto() => new { kind = nameof(DynamicTranslation), axis = Axis.ToPresentDto(), step = Step };

    /// <inheritdoc/>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(nameof(DynamicTranslation), TransformerXml.Vec("Axis", Axis), TransformerXml.Num("Step", Step));
}

/// <summary>A rotation about an axis through a pivot by a moving angle (a rotary machine axis or a spindle).</summary>
public partial class DynamicRotation : ITransformer, IToPresentDto, IMakeXmlSource
{
    /// <summary>About Z through the origin, at zero.</summary>
    public DynamicRotation() : this(new vec3d_t(0, 0, 1), 0, default) { }

    /// <summary>About <paramref name="axis"/> through <paramref name="pivot"/>, at <paramref name="angle_deg"/> degrees.</summary>
    public DynamicRotation(vec3d_t axis, double angle_deg, vec3d_t pivot)
    {
        Axis = axis;
        Angle_deg = angle_deg;
        Pivot = pivot;
    }

    /// <summary>The rotation axis.</summary>
    public vec3d_t Axis { get; set; }

    /// <summary>The point the axis passes through.</summary>
    public vec3d_t Pivot { get; set; }

    /// <summary>The axis value in degrees.</summary>
    public double Angle_deg { get; set; }

    /// <inheritdoc/>
    public mat4d_t GetMat() => new StaticRotation(Axis, Angle_deg, Pivot).GetMat();

    /// <inheritdoc/>
    public object ToPresentDto() => new
    {
        kind = nameof(DynamicRotation),
        axis = Axis.ToPresentDto(),
        angle_deg = Angle_deg,
        pivot = Pivot.ToPresentDto(),
    };

    /// <inheritdoc/>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(nameof(DynamicRotation), TransformerXml.Vec("Axis", Axis), TransformerXml.Num("Angle_deg", Angle_deg), TransformerXml.Vec("Pivot", Pivot));
}

/// <summary>A fixed transformation given by its whole matrix.</summary>
public partial class StaticFreeform : ITransformer, IToPresentDto, IMakeXmlSource
{
    private mat4d_t _mat = mat4d_t.Idt;

    /// <summary>The identity.</summary>
    public StaticFreeform() { }

    /// <summary>The transformation of <paramref name="mat"/>.</summary>
    public StaticFreeform(mat4d_t mat) => _mat = mat;

    /// <inheritdoc/>
    public mat4d_t GetMat() => _mat;

    /// <summary>Sets the matrix.</summary>
    public void SetMat(mat4d_t mat) => _mat = mat;

    /// <inheritdoc/>
    public object ToPresentDto() => new { kind = nameof(StaticFreeform), mat = _mat.ToArray() };

    /// <inheritdoc/>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(nameof(StaticFreeform), new XElement("Mat", string.Join(",", _mat.ToArray().Select(TransformerXml.Text))));
}

/// <summary>The XML of the transformers, and their generators in <see cref="XFactory.Default"/>.</summary>
internal static class TransformerXml
{
    /// <summary>Registers the transformers' generators when the SDK is loaded, before any XML is read.</summary>
#pragma warning disable CA2255 // the SDK's own registration, run as it loads
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void Reg()
    {
        var generators = XFactory.Default.Generators;
        generators.TryAdd(nameof(StaticTranslation), (x, _, _, _, _) => new StaticTranslation { Trans = ReadVec(x, "Trans") });
        generators.TryAdd(nameof(StaticRotation), (x, _, _, _, _) => new StaticRotation(ReadVec(x, "Axis"), ReadNum(x, "Angle_deg"), ReadVec(x, "Pivot")));
        generators.TryAdd(nameof(GeneralTransform), (x, b, r, p, res) => new GeneralTransform(ReadNum(x, "Scale"),
            XFactory.Default.Generate<StaticRotation>(x.Element(nameof(StaticRotation)), b, r, null, true, res)!,
            XFactory.Default.Generate<StaticTranslation>(x.Element(nameof(StaticTranslation)), b, r, null, true, res)!));
        generators.TryAdd(nameof(NoTransform), (_, _, _, _, _) => new NoTransform());
        generators.TryAdd(nameof(DynamicTranslation), (x, _, _, _, _) => new DynamicTranslation(ReadVec(x, "Axis"), ReadNum(x, "Step")));
        generators.TryAdd(nameof(DynamicRotation), (x, _, _, _, _) => new DynamicRotation(ReadVec(x, "Axis"), ReadNum(x, "Angle_deg"), ReadVec(x, "Pivot")));
        generators.TryAdd(nameof(StaticFreeform), (x, _, _, _, _) =>
        {
            var m = (x.Element("Mat")?.Value ?? "").Split(',').Select(ParseNum).ToArray();
            if (m.Length != 16)
                throw new InvalidDataException($"A StaticFreeform matrix needs 16 values, not {m.Length}.");
            return new StaticFreeform(new mat4d_t(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]));
        });
    }

    /// <summary>A number as round-trip text.</summary>
    public static string Text(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>An element holding a number.</summary>
    public static XElement Num(string name, double v) => new(name, Text(v));

    /// <summary>An element holding a vector as "x,y,z".</summary>
    public static XElement Vec(string name, vec3d_t v) => new(name, $"{Text(v.x)},{Text(v.y)},{Text(v.z)}");

    private static double ParseNum(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    private static double ReadNum(XElement xml, string name)
        => xml.Element(name) is { } e ? ParseNum(e.Value) : throw new InvalidDataException($"<{xml.Name.LocalName}> has no <{name}>.");

    private static vec3d_t ReadVec(XElement xml, string name)
    {
        var parts = (xml.Element(name)?.Value ?? throw new InvalidDataException($"<{xml.Name.LocalName}> has no <{name}>.")).Split(',');
        if (parts.Length != 3)
            throw new InvalidDataException($"<{name}> needs three values, not {parts.Length}.");
        return new vec3d_t(ParseNum(parts[0]), ParseNum(parts[1]), ParseNum(parts[2]));
    }
}
