// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Xml.Linq;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;

namespace Hi.MachiningProcs;

/// <summary>A machining project: machine tool, fixture, workpiece, tool house and the NC mission.</summary>
public partial class MachiningProject : IMakeXmlSource
{
    /// <summary>The version of the project API this library speaks.</summary>
    public static Version? ApiVersion { get; } = new(3, 1, 0);

    /// <summary>The element name of a project file.</summary>
    public static string XName => nameof(MachiningProject);

    /// <summary>Creates an empty project.</summary>
    public MachiningProject()
    {
    }

    /// <summary>Reads a project from its file's element; parts that cannot be read are reported and left out.</summary>
    public MachiningProject(XElement src, string baseDirectory, IProgress<IMessage>? progress)
    {
        BaseDirectory = baseDirectory;
        var version = (string?)src.Attribute("ApiVersion");
        if (version != null && Version.TryParse(version, out var fileVersion) && ApiVersion != null && fileVersion.Major > ApiVersion.Major)
            progress?.Report(new Message(Severity.WARNING, Category.General, "Project--NewerVersion", "The project file was written by API {0}; this library speaks {1}.", version, ApiVersion));
        if (src.Element(nameof(PlayerCommand)) is { } player)
            PlayerCommand = Hi.SessionCommands.SessionCommandXml.Gen<Hi.SessionCommands.ISessionCommand>(player.Elements().FirstOrDefault(), baseDirectory, progress);
        ReadMachineSetup(src, baseDirectory, progress);
        if (src.Element("StepVariables") is { } variables)
            StepVariableList = variables.Elements(StepVariable.XName).Select(v => new StepVariable(v)).ToList();
        ReadStepColorTrees(src.Element("StepColorTrees"));
        ReadChartSettings(src.Element("ChartSettings"));
        if (src.Element(nameof(MachiningToolHouse)) is { } toolHouse)
            MachiningToolHouse = new(toolHouse, baseDirectory, progress == null ? null : new ActionProgress<object>(o => { if (o is IMessage m) progress.Report(m); }));
    }

    /// <summary>Registers the XML generators of the project and what it holds.</summary>
    public static void Reg()
    {
        XFactory.Default.Generators.TryAdd(XName, (xml, baseDirectory, relFile, progress, res) => new MachiningProject(xml, baseDirectory, progress));
        RegMachineSetup();
        Hi.Machining.MachiningToolHouse.Reg();
    }

    /// <inheritdoc/>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        var xml = new XElement(XName, new XAttribute("ApiVersion", ApiVersion?.ToString(3) ?? ""));
        xml.Add(new XElement(nameof(PlayerCommand), PlayerCommand?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)));
        WriteMachineSetup(xml, baseDirectory, relFile);
        xml.Add(new XElement("StepVariables", StepVariableList?.Select(v => v.MakeXmlSource(baseDirectory, relFile, exhibitionOnly))));
        xml.Add(WriteStepColorTrees());
        xml.Add(WriteChartSettings());
        xml.Add(MachiningToolHouse?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly));
        return xml;
    }
}
