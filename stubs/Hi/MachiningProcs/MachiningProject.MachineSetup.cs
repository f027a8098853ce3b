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
using Hi.Machining.NcMachiningEquipments.Cncs;
using Hi.NcMech;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Workpieces;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;

namespace Hi.MachiningProcs;

public partial class MachiningProject
{
    /// <summary>The NC runner suit; a new project runs a Fanuc runner.</summary>
    public NcRunnerSuit NcRunnerSuit { get; } = new() { SoftNcRunner = SoftNcRunner.FanucNcRunner };

    /// <summary>The CL file runner suit: a runner whose tables hold the CL runner's settings.</summary>
    public NcRunnerSuit ClsfRunnerSuit { get; } = new() { SoftNcRunner = new SoftNcRunner { NcDependencyList = { new Hi.Numerical.ClsfParsers.ClsfRunnerConfig() } } };

    /// <summary>The CSV runner suit: a runner whose tables hold the CSV runner's column tags.</summary>
    public NcRunnerSuit CsvRunnerSuit { get; } = new() { SoftNcRunner = new SoftNcRunner { NcDependencyList = { new Hi.Numerical.CsvParsers.CsvRunnerConfig() } } };

    /// <summary>The machine setup: machine tool, fixture and workpiece.</summary>
    public SetupEquipment SetupEquipment { get; set; } = new();

    /// <summary>The settings of the machining acts.</summary>
    public MachiningActRunnerConfig MachiningActRunnerConfig { get; set; } = new();

    /// <summary>The radius (mm) the workpiece's difference overlay is drawn at in a new project.</summary>
    public const double DefaultDiffVisualRadius_mm = 1.0;

    /// <summary>The radius (mm) the workpiece's difference overlay is drawn at.</summary>
    public double DiffVisualRadius_mm { get; set; } = DefaultDiffVisualRadius_mm;

    /// <summary>Whether the user chose the workpiece's resolution.</summary>
    public bool IsInitResolutionChosen { get; set; }

    /// <summary>Registers the XML generators of the machine setup's parts.</summary>
    private static void RegMachineSetup()
    {
        Hi.Physics.WorkpieceMaterial.Reg();
        Hi.MillingForces.Fittings.CuttingPara.Reg();
        Hi.Physics.CoolantHeatCondition.Reg();
        Hi.Milling.SpindleCapability.Reg(null);
        Hi.Numerical.ClsfParsers.ClsfRunnerConfig.Reg();
        Hi.Numerical.CsvParsers.CsvRunnerConfig.Reg();
        SoftNcRunner.Reg();
        Hi.Mech.Topo.TransformerXml.Reg();
        HiMachining.Milling.ClMillingDevice.Reg();
        Hi.NcMech.Xyzabc.GeneralXyzabcMachineTool.Reg();
    }

    /// <summary>The runner suits whose settings tables are kept in the project file, by their element names.</summary>
    private (string Name, NcRunnerSuit Suit)[] RunnerConfigSuits => [(nameof(ClsfRunnerSuit), ClsfRunnerSuit), (nameof(CsvRunnerSuit), CsvRunnerSuit)];

    /// <summary>Writes the machine setup into the project's element.</summary>
    private void WriteMachineSetup(XElement xml, string baseDirectory, string relFile)
    {
        var suit = new XElement(nameof(NcRunnerSuit));
        if (NcRunnerSuit.SoftNcRunnerFile != null)
            suit.Add(new XAttribute("SoftNcRunnerFile", NcRunnerSuit.SoftNcRunnerFile));
        if (NcRunnerSuit.SoftNcRunner != null)
            suit.Add(NcRunnerSuit.SoftNcRunner.MakeXmlSource(baseDirectory, relFile, false));
        xml.Add(suit);
        foreach (var (name, runnerSuit) in RunnerConfigSuits)
            xml.Add(new XElement(name, runnerSuit.SoftNcRunner?.GetEffectiveNcDependencyList().OfType<IMakeXmlSource>()
                .Select(d => d.MakeXmlSource(baseDirectory, relFile, false))));
        var setup = new XElement(nameof(SetupEquipment));
        if (SetupEquipment.MachiningChainFile != null)
            setup.Add(new XAttribute("MachiningChainFile", SetupEquipment.MachiningChainFile));
        if (SetupEquipment.MachiningChain != null)
            setup.Add(new XElement("MachiningChain", SetupEquipment.MachiningChain.MakeXmlSource(baseDirectory, relFile, false)));
        if (SetupEquipment.TableToComp != null)
            setup.Add(new XElement("TableToComp", SetupEquipment.TableToComp.MakeXmlSource(baseDirectory, relFile, false)));
        setup.Add(SetupEquipment.Fixture?.MakeXmlSource(baseDirectory, relFile, false));
        if (SetupEquipment.Workpiece is { } workpiece)
            setup.Add(new XElement(nameof(SetupEquipment.Workpiece),
                new XAttribute(nameof(workpiece.InitResolution), workpiece.InitResolution),
                new XAttribute(nameof(IsInitResolutionChosen), IsInitResolutionChosen),
                new XAttribute(nameof(DiffVisualRadius_mm), DiffVisualRadius_mm),
                MechanismXml.Write("Graph", workpiece, WorkpieceRoles(workpiece), baseDirectory, relFile, false),
                workpiece.WorkpieceMaterialFile == null ? null : new XAttribute(nameof(workpiece.WorkpieceMaterialFile), workpiece.WorkpieceMaterialFile),
                workpiece.CuttingParaFile == null ? null : new XAttribute(nameof(workpiece.CuttingParaFile), workpiece.CuttingParaFile),
                new XElement(nameof(workpiece.InitGeom), workpiece.InitGeom?.MakeXmlSource(baseDirectory, relFile, false)),
                new XElement(nameof(workpiece.IdealGeom), (workpiece.IdealGeom as IMakeXmlSource)?.MakeXmlSource(baseDirectory, relFile, false)),
                new XElement(nameof(workpiece.WorkpieceMaterial), workpiece.WorkpieceMaterial?.MakeXmlSource(baseDirectory, relFile, false)),
                new XElement(nameof(workpiece.CuttingPara), workpiece.CuttingPara?.MakeXmlSource(baseDirectory, relFile, false))));
        setup.Add(new XElement("Environment", new XAttribute(nameof(SetupEquipment.AmbientTemperature_C), SetupEquipment.AmbientTemperature_C),
            SetupEquipment.CoolantHeatConditionFile == null ? null : new XAttribute(nameof(SetupEquipment.CoolantHeatConditionFile), SetupEquipment.CoolantHeatConditionFile),
            SetupEquipment.SpindleCapabilityFile == null ? null : new XAttribute(nameof(SetupEquipment.SpindleCapabilityFile), SetupEquipment.SpindleCapabilityFile),
            SetupEquipment.CoolantHeatCondition?.MakeXmlSource(baseDirectory, relFile, false),
            SetupEquipment.SpindleCapability?.MakeXmlSource(baseDirectory, relFile, false)));
        xml.Add(setup);
        if (NcEnv is { } env)
            xml.Add(new XElement(nameof(NcEnv), new XAttribute("CncBrand", env.CncBrand),
                new XAttribute("RapidFeedrate_mmdmin", env.RapidFeedrate_mmdmin), new XAttribute("ToolingTime_s", env.ToolingTime.TotalSeconds),
                new XAttribute(nameof(env.EnableShortestRotary), env.EnableShortestRotary),
                new XAttribute(nameof(env.HeidenhainMasterAxisChar), env.HeidenhainMasterAxisChar),
                Xyz(nameof(env.MaxRotarySpeedABC_radds), env.MaxRotarySpeedABC_radds),
                env.IsoCoordinateTable.Select(p => Xyz("Iso", p.Value, new XAttribute("Id", p.Key))),
                env.HeidenhainDatumPresetTable.Select(p => Xyz("HeidenhainDatumPreset", p.Value, new XAttribute("Id", p.Key))),
                env.HeidenhainDatumShiftTable.Select(p => Xyz("HeidenhainDatumShift", p.Value, new XAttribute("Id", p.Key))),
                Box(nameof(env.StrokeLimitXyz_mm), env.StrokeLimitXyz_mm), Box(nameof(env.StrokeLimitAbc_rad), env.StrokeLimitAbc_rad),
                env.MillingToolOffsetTable == null ? null : new XElement(nameof(env.MillingToolOffsetTable),
                    env.MillingToolOffsetTable.Select(o => new XElement("Row", new XAttribute("Tool", o.Key),
                        new XAttribute(nameof(o.Value.IdealHeight_mm), o.Value.IdealHeight_mm), new XAttribute(nameof(o.Value.AxialWear_mm), o.Value.AxialWear_mm),
                        new XAttribute(nameof(o.Value.IdealRadius_mm), o.Value.IdealRadius_mm), new XAttribute(nameof(o.Value.RadialWear_mm), o.Value.RadialWear_mm))))));
        var config = MachiningActRunnerConfig;
        xml.Add(new XElement(nameof(MachiningActRunnerConfig),
            new XAttribute("IsIdealOffsetDependentOnToolHouse", config.IsIdealOffsetDependentOnToolHouse),
            new XAttribute("RadiusOffsetBasis", config.RadiusOffsetBasis),
            new XAttribute(nameof(config.EnableDeflectionTransformation), config.EnableDeflectionTransformation),
            new XAttribute(nameof(config.EnableStrokeLimitCheck), config.EnableStrokeLimitCheck),
            new XAttribute(nameof(config.EnableChipStockTruncation), config.EnableChipStockTruncation),
            new XAttribute(nameof(config.EnableSpindleSlowdownFeedback), config.EnableSpindleSlowdownFeedback),
            new XAttribute(nameof(config.RapidCutVolumeThreshold_mm3), config.RapidCutVolumeThreshold_mm3)));
    }

    /// <summary>An element holding a vector as its X, Y and Z attributes.</summary>
    private static XElement Xyz(string name, vec3d_t v, params object[] more)
        => new(name, more, new XAttribute("X", v.x), new XAttribute("Y", v.y), new XAttribute("Z", v.z));

    /// <summary>The vector an element written by <see cref="Xyz"/> holds.</summary>
    private static vec3d_t Xyz(XElement e) => new((double)e.Attribute("X")!, (double)e.Attribute("Y")!, (double)e.Attribute("Z")!);

    /// <summary>An element holding a box's corners as its <c>Min</c> and <c>Max</c> vectors.</summary>
    private static XElement Box(string name, box3d_t box) => new(name, Xyz("Min", box.Min), Xyz("Max", box.Max));

    /// <summary>The box an element written by <see cref="Box(string, box3d_t)"/> holds.</summary>
    private static box3d_t Box(XElement e) => new(Xyz(e.Element("Min")!), Xyz(e.Element("Max")!));

    /// <summary>The workpiece's role anchors as its graph's XML names them.</summary>
    private static (string Role, object? Element)[] WorkpieceRoles(Workpiece workpiece)
        => [(nameof(workpiece.FixtureMount), workpiece.FixtureMount), (nameof(workpiece.GeomAnchor), workpiece.GeomAnchor),
            (nameof(workpiece.ProgramZeroAnchor), workpiece.ProgramZeroAnchor)];

    /// <summary>Reads the machine setup from the project's element.</summary>
    private void ReadMachineSetup(XElement src, string baseDirectory, IProgress<IMessage>? progress)
    {
        if (src.Element(nameof(NcRunnerSuit)) is { } suit)
        {
            NcRunnerSuit.SoftNcRunnerFile = (string?)suit.Attribute("SoftNcRunnerFile");
            if (suit.Element(SoftNcRunner.XName) is { } runner)
                NcRunnerSuit.SoftNcRunner = SoftNcRunner.FromXml(runner);
        }
        foreach (var (name, runnerSuit) in RunnerConfigSuits)
        {
            if (src.Element(name) is not { } suitXml || runnerSuit.SoftNcRunner is not { } configRunner)
                continue;
            var list = configRunner.NcDependencyList;
            foreach (var e in suitXml.Elements())
                if (XFactory.Default.Generate<INcDependency>(e, baseDirectory, null, null, false, null) is { } read
                    && list.FindIndex(d => d.GetType() == read.GetType()) is var at and >= 0)
                    list[at] = read;
        }
        if (src.Element(nameof(SetupEquipment)) is { } setup)
        {
            var reports = progress == null ? null : new ActionProgress<object>(o => { if (o is IMessage m) progress.Report(m); });
            SetupEquipment.MachiningChainFile = (string?)setup.Attribute("MachiningChainFile");
            SetupEquipment.MachiningChain = XFactory.Default.Generate<IMachiningChain>(setup.Element("MachiningChain")?.Elements().FirstOrDefault(), baseDirectory, null, reports, false, null);
            SetupEquipment.TableToComp = XFactory.Default.Generate<ITransformer>(setup.Element("TableToComp")?.Elements().FirstOrDefault(), baseDirectory, null, reports, false, null);
            if (setup.Element(Fixture.XName) is { } fixture)
                SetupEquipment.Fixture = new Fixture(fixture, baseDirectory);
            if (setup.Element(nameof(SetupEquipment.Workpiece)) is { } wpXml && SetupEquipment.Workpiece is { } workpiece)
            {
                XElement? Child(string name) => wpXml.Element(name)?.Elements().FirstOrDefault();
                if (wpXml.Element("Graph") is { } graph)
                {
                    var read = MechanismXml.Read(graph, SetupEquipment.Workpiece = workpiece = new Workpiece(), baseDirectory);
                    workpiece.FixtureMount = read.AnchorOf(nameof(workpiece.FixtureMount));
                    workpiece.GeomAnchor = read.AnchorOf(nameof(workpiece.GeomAnchor));
                    workpiece.ProgramZeroAnchor = read.AnchorOf(nameof(workpiece.ProgramZeroAnchor));
                }
                workpiece.InitResolution = (double?)wpXml.Attribute(nameof(workpiece.InitResolution)) ?? workpiece.InitResolution;
                IsInitResolutionChosen = (bool?)wpXml.Attribute(nameof(IsInitResolutionChosen)) ?? false;
                DiffVisualRadius_mm = (double?)wpXml.Attribute(nameof(DiffVisualRadius_mm)) ?? DefaultDiffVisualRadius_mm;
                workpiece.WorkpieceMaterialFile = (string?)wpXml.Attribute(nameof(workpiece.WorkpieceMaterialFile));
                workpiece.CuttingParaFile = (string?)wpXml.Attribute(nameof(workpiece.CuttingParaFile));
                workpiece.InitGeom = XFactory.Default.Generate<IMakeXmlSource>(Child(nameof(workpiece.InitGeom)), baseDirectory, null, reports, false, null);
                workpiece.IdealGeom = XFactory.Default.Generate<IGetStl>(Child(nameof(workpiece.IdealGeom)), baseDirectory, null, reports, false, null);
                workpiece.WorkpieceMaterial = XFactory.Default.Generate<Hi.Physics.WorkpieceMaterial>(Child(nameof(workpiece.WorkpieceMaterial)), baseDirectory, null, reports, false, null);
                workpiece.CuttingPara = XFactory.Default.Generate<Hi.MillingForces.Fittings.ICuttingPara>(Child(nameof(workpiece.CuttingPara)), baseDirectory, null, reports, false, null);
            }
            if (setup.Element("Environment") is { } environment)
            {
                SetupEquipment.AmbientTemperature_C = (double?)environment.Attribute(nameof(SetupEquipment.AmbientTemperature_C)) ?? SetupEquipment.AmbientTemperature_C;
                SetupEquipment.CoolantHeatConditionFile = (string?)environment.Attribute(nameof(SetupEquipment.CoolantHeatConditionFile));
                SetupEquipment.SpindleCapabilityFile = (string?)environment.Attribute(nameof(SetupEquipment.SpindleCapabilityFile));
                SetupEquipment.CoolantHeatCondition = XFactory.Default.Generate<Hi.Physics.CoolantHeatCondition>(environment.Element(nameof(SetupEquipment.CoolantHeatCondition)), baseDirectory, null, reports, false, null);
                SetupEquipment.SpindleCapability = XFactory.Default.Generate<Hi.Milling.SpindleCapability>(environment.Element(nameof(SetupEquipment.SpindleCapability)), baseDirectory, null, reports, false, null);
            }
            SetupEquipment.Rewire();
        }
        if (src.Element(nameof(NcEnv)) is { } envXml && NcEnv is { } env)
        {
            if (Enum.TryParse<CncBrand>((string?)envXml.Attribute("CncBrand"), out var brand))
                env.CncBrand = brand;
            env.RapidFeedrate_mmdmin = (double?)envXml.Attribute("RapidFeedrate_mmdmin") ?? env.RapidFeedrate_mmdmin;
            env.ToolingTime = TimeSpan.FromSeconds((double?)envXml.Attribute("ToolingTime_s") ?? env.ToolingTime.TotalSeconds);
            env.EnableShortestRotary = (bool?)envXml.Attribute(nameof(env.EnableShortestRotary)) ?? env.EnableShortestRotary;
            env.HeidenhainMasterAxisChar = ((string?)envXml.Attribute(nameof(env.HeidenhainMasterAxisChar)))?.FirstOrDefault() ?? env.HeidenhainMasterAxisChar;
            if (envXml.Element(nameof(env.MaxRotarySpeedABC_radds)) is { } speeds)
                env.MaxRotarySpeedABC_radds = Xyz(speeds);
            foreach (var iso in envXml.Elements("Iso"))
                env.IsoCoordinateTable[(string)iso.Attribute("Id")!] = Xyz(iso);
            foreach (var preset in envXml.Elements("HeidenhainDatumPreset"))
                env.HeidenhainDatumPresetTable[(int)preset.Attribute("Id")!] = Xyz(preset);
            foreach (var shift in envXml.Elements("HeidenhainDatumShift"))
                env.HeidenhainDatumShiftTable[(int)shift.Attribute("Id")!] = Xyz(shift);
            if (envXml.Element(nameof(env.StrokeLimitXyz_mm)) is { } xyzLimits)
                env.StrokeLimitXyz_mm = Box(xyzLimits);
            if (envXml.Element(nameof(env.StrokeLimitAbc_rad)) is { } abcLimits)
                env.StrokeLimitAbc_rad = Box(abcLimits);
            if (envXml.Element(nameof(env.MillingToolOffsetTable)) is { } offsets)
            {
                env.MillingToolOffsetTable = new MillingToolOffsetTable();
                foreach (var row in offsets.Elements("Row"))
                    env.MillingToolOffsetTable[(int)row.Attribute("Tool")!] = new MillingToolOffsetTableRow
                    {
                        IdealHeight_mm = (double)row.Attribute(nameof(MillingToolOffsetTableRow.IdealHeight_mm))!,
                        AxialWear_mm = (double)row.Attribute(nameof(MillingToolOffsetTableRow.AxialWear_mm))!,
                        IdealRadius_mm = (double)row.Attribute(nameof(MillingToolOffsetTableRow.IdealRadius_mm))!,
                        RadialWear_mm = (double)row.Attribute(nameof(MillingToolOffsetTableRow.RadialWear_mm))!,
                    };
            }
        }
        if (src.Element(nameof(MachiningActRunnerConfig)) is { } configXml)
        {
            var config = MachiningActRunnerConfig;
            config.IsIdealOffsetDependentOnToolHouse = (bool?)configXml.Attribute("IsIdealOffsetDependentOnToolHouse") ?? false;
            if (Enum.TryParse<RadiusOffsetBasis>((string?)configXml.Attribute("RadiusOffsetBasis"), out var basis))
                config.RadiusOffsetBasis = basis;
            config.EnableDeflectionTransformation = (bool?)configXml.Attribute(nameof(config.EnableDeflectionTransformation)) ?? config.EnableDeflectionTransformation;
            config.EnableStrokeLimitCheck = (bool?)configXml.Attribute(nameof(config.EnableStrokeLimitCheck)) ?? config.EnableStrokeLimitCheck;
            config.EnableChipStockTruncation = (bool?)configXml.Attribute(nameof(config.EnableChipStockTruncation)) ?? config.EnableChipStockTruncation;
            config.EnableSpindleSlowdownFeedback = (bool?)configXml.Attribute(nameof(config.EnableSpindleSlowdownFeedback)) ?? config.EnableSpindleSlowdownFeedback;
            config.RapidCutVolumeThreshold_mm3 = (double?)configXml.Attribute(nameof(config.RapidCutVolumeThreshold_mm3)) ?? config.RapidCutVolumeThreshold_mm3;
        }
    }
}
