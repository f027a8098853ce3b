// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Xml.Linq;
using Hi.Geom;

namespace Hi.Milling.Apts;

/// <summary>A cutter's shaper profile: the outline its flutes sweep.</summary>
public interface IShaperProfile
{
    /// <summary>The profile as (Z, R) pairs from the tip upward.</summary>
    IReadOnlyList<PairZr> GetZrList();
}

/// <summary>An APT (Automatically Programmed Tool) cutter shape.</summary>
public interface IAptBased
{
    /// <summary>The cutting diameter D in millimetres.</summary>
    double Diameter_mm { get; set; }

    /// <summary>The flute height in millimetres.</summary>
    double FluteHeight_mm { get; set; }

    /// <summary>The general APT this shape is a case of.</summary>
    GeneralApt ToGeneralApt();
}

/// <summary>An APT shape with a corner radius.</summary>
public interface IAptRc : IAptBased
{
    /// <summary>The corner radius Rc in millimetres.</summary>
    double Rc_mm { get; set; }
}

/// <summary>A shaper profile given by an APT shape.</summary>
public class AptProfile : IShaperProfile
{
    /// <summary>The APT shape.</summary>
    public IAptBased? Apt { get; set; }

    /// <inheritdoc/>
    public IReadOnlyList<PairZr> GetZrList() => Apt?.ToGeneralApt().GetZrList() ?? [];

    /// <summary>The profile as XML.</summary>
    public XElement MakeXmlSource()
    {
        var g = Apt?.ToGeneralApt();
        var xml = new XElement(nameof(AptProfile), new XAttribute("Kind", Apt?.GetType().Name ?? ""));
        if (g != null)
            xml.Add(new XAttribute("D", g.Diameter_mm), new XAttribute("Rc", g.Rc_mm), new XAttribute("Rr", g.Rr_mm),
                new XAttribute("Rz", g.Rz_mm), new XAttribute("Alpha", g.Alpha_deg), new XAttribute("Beta", g.Beta_deg),
                new XAttribute("FluteHeight", g.FluteHeight_mm));
        return xml;
    }

    /// <summary>Reads a profile written by <see cref="MakeXmlSource"/>.</summary>
    public static AptProfile FromXml(XElement xml)
    {
        double V(string name) => (double?)xml.Attribute(name) ?? 0;
        double d = V("D"), h = V("FluteHeight");
        IAptBased? apt = (string?)xml.Attribute("Kind") switch
        {
            nameof(ColumnApt) => new ColumnApt { Diameter_mm = d, Rc_mm = V("Rc"), FluteHeight_mm = h },
            nameof(ConeApt) => new ConeApt { Diameter_mm = d, Alpha_deg = V("Alpha"), FluteHeight_mm = h },
            nameof(BallApt) => new BallApt { Diameter_mm = d, FluteHeight_mm = h },
            nameof(TaperApt) => new TaperApt { Diameter_mm = d, Rz_mm = V("Rz"), Alpha_deg = V("Alpha"), Beta_deg = V("Beta"), FluteHeight_mm = h },
            nameof(GeneralApt) => new GeneralApt { Diameter_mm = d, Rc_mm = V("Rc"), Rr_mm = V("Rr"), Rz_mm = V("Rz"), Alpha_deg = V("Alpha"), Beta_deg = V("Beta"), FluteHeight_mm = h },
            _ => null,
        };
        return new AptProfile { Apt = apt };
    }
}

/// <summary>The general seven-parameter APT shape: D, Rc, Rr, Rz, Alpha, Beta and the flute height.</summary>
public class GeneralApt : IAptRc
{
    /// <inheritdoc/>
    public double Diameter_mm { get; set; } = 10;
    /// <inheritdoc/>
    public double Rc_mm { get; set; }
    /// <summary>The radial offset Rr of the corner centre in millimetres.</summary>
    public double Rr_mm { get; set; }
    /// <summary>The axial offset Rz of the corner centre in millimetres.</summary>
    public double Rz_mm { get; set; }
    /// <summary>The bottom angle Alpha in degrees.</summary>
    public double Alpha_deg { get; set; }
    /// <summary>The side taper angle Beta in degrees.</summary>
    public double Beta_deg { get; set; }
    /// <inheritdoc/>
    public double FluteHeight_mm { get; set; } = 30;

    /// <inheritdoc/>
    public GeneralApt ToGeneralApt() => this;

    /// <summary>How far a given Rz may differ from the one D and the angles fix, for a cutter of diameter <paramref name="diameter_mm"/>.</summary>
    public static double SelfAgreementTolerance_mm(double diameter_mm) => Math.Max(1e-6, Math.Abs(diameter_mm) * 1e-6);

    /// <summary>The outline as (Z, R) pairs: the bottom from the axis, the corner arc about (Rr, Rz), the side up to the flute height.</summary>
    public IReadOnlyList<PairZr> GetZrList()
    {
        double alpha = Alpha_deg * Math.PI / 180, beta = Beta_deg * Math.PI / 180;
        double rc = Math.Max(0, Rc_mm);
        double zBottom = Rz_mm - rc * Math.Cos(alpha), rBottom = Rr_mm + rc * Math.Sin(alpha);
        var list = new List<PairZr> { new(Math.Max(0, zBottom - rBottom * Math.Tan(alpha)), 0) };
        const int n = 8;
        for (int i = 0; i <= n; i++)
        {
            double t = alpha - Math.PI / 2 + (Math.PI / 2 - alpha - beta) * i / n;
            list.Add(new PairZr(Rz_mm + rc * Math.Sin(t), Rr_mm + rc * Math.Cos(t)));
        }
        var side = list[^1];
        if (FluteHeight_mm > side.Z)
            list.Add(new PairZr(FluteHeight_mm, side.R + (FluteHeight_mm - side.Z) * Math.Tan(beta)));
        return list;
    }
}

/// <summary>A flat or bull-nose end mill: D, corner radius Rc, flute height.</summary>
public class ColumnApt : IAptRc
{
    /// <inheritdoc/>
    public double Diameter_mm { get; set; } = 10;
    /// <inheritdoc/>
    public double Rc_mm { get; set; }
    /// <inheritdoc/>
    public double FluteHeight_mm { get; set; } = 30;

    /// <inheritdoc/>
    public GeneralApt ToGeneralApt() => new() { Diameter_mm = Diameter_mm, Rc_mm = Rc_mm, Rr_mm = Diameter_mm / 2 - Rc_mm, Rz_mm = Rc_mm, FluteHeight_mm = FluteHeight_mm };
}

/// <summary>A ball end mill: D and flute height.</summary>
public class BallApt : IAptRc
{
    /// <inheritdoc/>
    public double Diameter_mm { get; set; } = 10;
    /// <summary>The corner radius: half the diameter.</summary>
    public double Rc_mm { get => Diameter_mm / 2; set => Diameter_mm = 2 * value; }
    /// <inheritdoc/>
    public double FluteHeight_mm { get; set; } = 30;

    /// <inheritdoc/>
    public GeneralApt ToGeneralApt() => new() { Diameter_mm = Diameter_mm, Rc_mm = Diameter_mm / 2, Rz_mm = Diameter_mm / 2, FluteHeight_mm = FluteHeight_mm };
}

/// <summary>A cone (chamfer or spot) cutter: D, bottom angle Alpha, flute height.</summary>
public class ConeApt : IAptBased
{
    /// <inheritdoc/>
    public double Diameter_mm { get; set; } = 10;
    /// <summary>The bottom angle Alpha in degrees.</summary>
    public double Alpha_deg { get; set; } = 45;
    /// <inheritdoc/>
    public double FluteHeight_mm { get; set; } = 30;

    /// <inheritdoc/>
    public GeneralApt ToGeneralApt() => new()
    {
        Diameter_mm = Diameter_mm, Rr_mm = Diameter_mm / 2, Alpha_deg = Alpha_deg, FluteHeight_mm = FluteHeight_mm,
        Rz_mm = TaperApt.SelfAgreeingRz_mm(Diameter_mm, Alpha_deg * Math.PI / 180),
    };
}

/// <summary>A tapered cutter: D, Rz, bottom angle Alpha, side angle Beta, flute height.</summary>
public class TaperApt : IAptBased
{
    /// <inheritdoc/>
    public double Diameter_mm { get; set; } = 10;
    /// <summary>The height Rz of the sharp corner in millimetres: D/2 tan(Alpha).</summary>
    public double Rz_mm { get; set; }
    /// <summary>The bottom angle Alpha in degrees.</summary>
    public double Alpha_deg { get; set; }
    /// <summary>The side taper angle Beta in degrees.</summary>
    public double Beta_deg { get; set; }
    /// <inheritdoc/>
    public double FluteHeight_mm { get; set; } = 30;

    /// <summary>The Rz that agrees with D and the bottom angle <paramref name="alpha_rad"/>: D/2 tan(Alpha).</summary>
    public static double SelfAgreeingRz_mm(double diameter_mm, double alpha_rad) => diameter_mm / 2 * Math.Tan(alpha_rad);

    /// <inheritdoc/>
    public GeneralApt ToGeneralApt() => new() { Diameter_mm = Diameter_mm, Rr_mm = Diameter_mm / 2, Rz_mm = Rz_mm, Alpha_deg = Alpha_deg, Beta_deg = Beta_deg, FluteHeight_mm = FluteHeight_mm };
}
