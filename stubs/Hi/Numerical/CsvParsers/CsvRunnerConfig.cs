// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;

namespace Hi.Numerical.CsvParsers;

/// <summary>The settings of the CSV runner: the column tags a CSV NC file is read by.</summary>
public class CsvRunnerConfig : INcDependency, IMakeXmlSource
{
    /// <summary>The prefix of the machine coordinate columns (e.g. "MC.X").</summary>
    public string MachineCoordinatePrefix { get; set; } = "MC.";

    /// <summary>The prefix of the cutter location columns (e.g. "CL.X").</summary>
    public string CutterLocationPrefix { get; set; } = "CL.";

    /// <summary>The tag of the tool id column.</summary>
    public string ToolIdTag { get; set; } = "ToolId";

    /// <summary>The tag of the spindle speed column (rpm).</summary>
    public string SpindleSpeedTag_rpm { get; set; } = "SpindleSpeed_rpm";

    /// <summary>The tag of the spindle direction column.</summary>
    public string SpindleDirectionTag { get; set; } = "SpindleDirection";

    /// <summary>The tag of the feed rate column (mm/min).</summary>
    public string FeedrateTag_mmdmin { get; set; } = "Feedrate_mmdmin";

    /// <summary>The tag of the duration column.</summary>
    public string DurationTag { get; set; } = "Duration";

    /// <summary>The tag of the actual time column.</summary>
    public string ActualTimeTag { get; set; } = "ActualTime";

    /// <summary>The tag of the coolant column.</summary>
    public string CoolantTag { get; set; } = "Coolant";

    /// <summary>The tag of the column whose C# script runs as a line begins.</summary>
    public string LineBeginCsScriptTag { get; set; } = "LineBeginCsScript";

    /// <summary>The tag of the column whose C# script runs as a line ends.</summary>
    public string LineEndCsScriptTag { get; set; } = "LineEndCsScript";

    private static readonly string[] TagNames =
    [
        nameof(MachineCoordinatePrefix), nameof(CutterLocationPrefix), nameof(ToolIdTag), nameof(SpindleSpeedTag_rpm),
        nameof(SpindleDirectionTag), nameof(FeedrateTag_mmdmin), nameof(DurationTag), nameof(ActualTimeTag),
        nameof(CoolantTag), nameof(LineBeginCsScriptTag), nameof(LineEndCsScriptTag),
    ];

    /// <summary>Registers the XML generator of the config.</summary>
    public static void Reg() => XFactory.Default.Generators.TryAdd(nameof(CsvRunnerConfig), (x, b, r, p, res) =>
    {
        var config = new CsvRunnerConfig();
        foreach (var name in TagNames)
            if ((string?)x.Attribute(name) is { } value)
                typeof(CsvRunnerConfig).GetProperty(name)!.SetValue(config, value);
        return config;
    });

    /// <inheritdoc/>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(nameof(CsvRunnerConfig), TagNames.Select(name => new XAttribute(name, typeof(CsvRunnerConfig).GetProperty(name)!.GetValue(this) ?? "")));
}
