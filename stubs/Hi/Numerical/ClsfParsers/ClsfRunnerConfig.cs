// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Globalization;
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;

namespace Hi.Numerical.ClsfParsers;

/// <summary>The settings of the CL file runner: the rates of its traverse moves and the CL words it leaves out.</summary>
public class ClsfRunnerConfig : INcDependency, IMakeXmlSource
{
    /// <summary>The rate of a fast traverse (RAPID), in mm/min.</summary>
    public double RapidFeedrate_mmdmin { get; set; } = 10000;

    /// <summary>The rate rotary axes catch up at, in deg/min.</summary>
    public double RotaryRapidFeedrate_degdmin { get; set; } = 3600;

    /// <summary>Whether the tools of the project's tool house are taken before the CL file's own tool definitions.</summary>
    public bool PreferToolHouse { get; set; } = true;

    /// <summary>The CL words left out of the output.</summary>
    public List<string> ExcludedWords { get; set; } = [];

    /// <summary>Registers the XML generator of the config.</summary>
    public static void Reg() => XFactory.Default.Generators.TryAdd(nameof(ClsfRunnerConfig), (x, b, r, p, res) =>
    {
        var config = new ClsfRunnerConfig();
        config.RapidFeedrate_mmdmin = (double?)x.Attribute(nameof(RapidFeedrate_mmdmin)) ?? config.RapidFeedrate_mmdmin;
        config.RotaryRapidFeedrate_degdmin = (double?)x.Attribute(nameof(RotaryRapidFeedrate_degdmin)) ?? config.RotaryRapidFeedrate_degdmin;
        config.PreferToolHouse = (bool?)x.Attribute(nameof(PreferToolHouse)) ?? true;
        config.ExcludedWords = x.Elements("ExcludedWord").Select(e => e.Value).ToList();
        return config;
    });

    /// <inheritdoc/>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(nameof(ClsfRunnerConfig),
            new XAttribute(nameof(RapidFeedrate_mmdmin), RapidFeedrate_mmdmin.ToString("R", CultureInfo.InvariantCulture)),
            new XAttribute(nameof(RotaryRapidFeedrate_degdmin), RotaryRapidFeedrate_degdmin.ToString("R", CultureInfo.InvariantCulture)),
            new XAttribute(nameof(PreferToolHouse), PreferToolHouse),
            ExcludedWords.Select(w => new XElement("ExcludedWord", w)));
}
