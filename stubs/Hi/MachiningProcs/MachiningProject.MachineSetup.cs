// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Xml.Linq;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Numerical;
using Hi.Mech;
using Hi.Mech.Topo;
using Hi.Machining.MachiningActs;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;

namespace Hi.MachiningProcs;

public partial class MachiningProject
{
    /// <summary>The NC runner suit; a new project runs a Fanuc runner.</summary>
    public NcRunnerSuit NcRunnerSuit { get; } = new() { SoftNcRunner = SoftNcRunner.FanucNcRunner };

    /// <summary>The machine setup: machine tool, fixture and workpiece.</summary>
    public SetupEquipment SetupEquipment { get; set; } = new();

    /// <summary>The settings of the machining acts.</summary>
    public MachiningActRunnerConfig MachiningActRunnerConfig { get; set; } = new();

    /// <summary>Registers the XML generators of the machine setup's parts.</summary>
    private static void RegMachineSetup()
    {
        SoftNcRunner.Reg();
        Hi.Mech.Topo.TransformerXml.Reg();
        HiMachining.Milling.ClMillingDevice.Reg();
        Hi.NcMech.Xyzabc.GeneralXyzabcMachineTool.Reg();
    }

    /// <summary>Writes the machine setup into the project's element.</summary>
    private void WriteMachineSetup(XElement xml, string baseDirectory, string relFile)
    {
        var suit = new XElement(nameof(NcRunnerSuit));
        if (NcRunnerSuit.SoftNcRunnerFile != null)
            suit.Add(new XAttribute("SoftNcRunnerFile", NcRunnerSuit.SoftNcRunnerFile));
        if (NcRunnerSuit.SoftNcRunner != null)
            suit.Add(NcRunnerSuit.SoftNcRunner.MakeXmlSource(baseDirectory, relFile, false));
        xml.Add(suit);
        var setup = new XElement(nameof(SetupEquipment));
        if (SetupEquipment.MachiningChainFile != null)
            setup.Add(new XAttribute("MachiningChainFile", SetupEquipment.MachiningChainFile));
        if (SetupEquipment.MachiningChain != null)
            setup.Add(new XElement("MachiningChain", SetupEquipment.MachiningChain.MakeXmlSource(baseDirectory, relFile, false)));
        if (SetupEquipment.TableToComp != null)
            setup.Add(new XElement("TableToComp", SetupEquipment.TableToComp.MakeXmlSource(baseDirectory, relFile, false)));
        if (Branch.Get(SetupEquipment.Fixture?.TableMount, SetupEquipment.Fixture?.GeomAnchor)?.Transformer is { } fixtureGeom)
            setup.Add(new XElement("FixtureGeom", fixtureGeom.MakeXmlSource(baseDirectory, relFile, false)));
        xml.Add(setup);
        if (NcEnv is { } env)
            xml.Add(new XElement(nameof(NcEnv), new XAttribute("CncBrand", env.CncBrand),
                new XAttribute("RapidFeedrate_mmdmin", env.RapidFeedrate_mmdmin), new XAttribute("ToolingTime_s", env.ToolingTime.TotalSeconds),
                env.IsoCoordinateTable.Select(p => new XElement("Iso", new XAttribute("Id", p.Key),
                    new XAttribute("X", p.Value.x), new XAttribute("Y", p.Value.y), new XAttribute("Z", p.Value.z)))));
        xml.Add(new XElement(nameof(MachiningActRunnerConfig),
            new XAttribute("IsIdealOffsetDependentOnToolHouse", MachiningActRunnerConfig.IsIdealOffsetDependentOnToolHouse),
            new XAttribute("RadiusOffsetBasis", MachiningActRunnerConfig.RadiusOffsetBasis)));
    }

    /// <summary>Reads the machine setup from the project's element.</summary>
    private void ReadMachineSetup(XElement src, string baseDirectory, IProgress<IMessage>? progress)
    {
        if (src.Element(nameof(NcRunnerSuit)) is { } suit)
        {
            NcRunnerSuit.SoftNcRunnerFile = (string?)suit.Attribute("SoftNcRunnerFile");
            if (suit.Element(SoftNcRunner.XName) is { } runner)
                NcRunnerSuit.SoftNcRunner = SoftNcRunner.FromXml(runner);
        }
        if (src.Element(nameof(SetupEquipment)) is { } setup)
        {
            var reports = progress == null ? null : new ActionProgress<object>(o => { if (o is IMessage m) progress.Report(m); });
            SetupEquipment.MachiningChainFile = (string?)setup.Attribute("MachiningChainFile");
            SetupEquipment.MachiningChain = XFactory.Default.Generate<IMachiningChain>(setup.Element("MachiningChain")?.Elements().FirstOrDefault(), baseDirectory, null, reports, false, null);
            SetupEquipment.TableToComp = XFactory.Default.Generate<ITransformer>(setup.Element("TableToComp")?.Elements().FirstOrDefault(), baseDirectory, null, reports, false, null);
            if (Branch.Get(SetupEquipment.Fixture?.TableMount, SetupEquipment.Fixture?.GeomAnchor) is { } fixtureBranch
                && XFactory.Default.Generate<ITransformer>(setup.Element("FixtureGeom")?.Elements().FirstOrDefault(), baseDirectory, null, reports, false, null) is { } fixtureGeom)
                fixtureBranch.Transformer = fixtureGeom;
            SetupEquipment.Rewire();
        }
        if (src.Element(nameof(NcEnv)) is { } envXml && NcEnv is { } env)
        {
            if (Enum.TryParse<CncBrand>((string?)envXml.Attribute("CncBrand"), out var brand))
                env.CncBrand = brand;
            env.RapidFeedrate_mmdmin = (double?)envXml.Attribute("RapidFeedrate_mmdmin") ?? env.RapidFeedrate_mmdmin;
            env.ToolingTime = TimeSpan.FromSeconds((double?)envXml.Attribute("ToolingTime_s") ?? env.ToolingTime.TotalSeconds);
            foreach (var iso in envXml.Elements("Iso"))
                env.IsoCoordinateTable[(string)iso.Attribute("Id")!] = new vec3d_t((double)iso.Attribute("X")!, (double)iso.Attribute("Y")!, (double)iso.Attribute("Z")!);
        }
        if (src.Element(nameof(MachiningActRunnerConfig)) is { } config)
        {
            MachiningActRunnerConfig.IsIdealOffsetDependentOnToolHouse = (bool?)config.Attribute("IsIdealOffsetDependentOnToolHouse") ?? false;
            if (Enum.TryParse<RadiusOffsetBasis>((string?)config.Attribute("RadiusOffsetBasis"), out var basis))
                MachiningActRunnerConfig.RadiusOffsetBasis = basis;
        }
    }
}
