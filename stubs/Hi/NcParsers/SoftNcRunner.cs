// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Fanuc;
using Hi.NcParsers.Dependencys.Generic;
using Hi.NcParsers.Dependencys.Heidenhain;
using Hi.NcParsers.Dependencys.Siemens;
using Hi.NcParsers.Dependencys.Syntec;

namespace Hi.NcParsers
{
    /// <summary>
    /// The soft NC controller: it runs NC lines against its dependency tables (brand, parameters, work
    /// coordinates, offsets…). The tables are live: what the routes edit is what the runner reads.
    /// </summary>
    public class SoftNcRunner : IMakeXmlSource
    {
        /// <summary>The element name of a runner.</summary>
        public static string XName => nameof(SoftNcRunner);

        private static readonly string[] Axes = ["X", "Y", "Z", "A", "C"];
        private static readonly string[] RotaryAxes = ["A", "C"];

        /// <summary>Creates a runner with no tables.</summary>
        public SoftNcRunner()
        {
        }

        /// <summary>The runner's dependency tables; the list exists from construction and is never replaced.</summary>
        public List<INcDependency> NcDependencyList { get; } = new();

        /// <summary>The tables the runner reads: the live list itself.</summary>
        public List<INcDependency> GetEffectiveNcDependencyList() => NcDependencyList;

        /// <summary>Registers the XML generator of runners.</summary>
        public static void Reg()
        {
            XFactory.Default.Generators.TryAdd(XName, (xml, baseDirectory, relFile, progress, res) => FromXml(xml));
        }

        private static SoftNcRunner Make(string brand, params INcDependency[] brandTables)
        {
            var runner = new SoftNcRunner();
            runner.NcDependencyList.Add(new CncBrandDependency { Brand = brand });
            runner.NcDependencyList.AddRange(brandTables);
            runner.NcDependencyList.Add(new ToolingMcConfig { ToolingTime = TimeSpan.FromSeconds(5) });
            runner.NcDependencyList.Add(new ToolOffsetTable());
            runner.NcDependencyList.Add(new SubProgramFolderConfig());
            return runner;
        }

        /// <summary>A new Fanuc runner.</summary>
        public static SoftNcRunner FanucNcRunner => Make("Fanuc", new FanucParameterTable(Axes, RotaryAxes),
            new RetainedCommonVariableTable(), new FanucGotoIterationDependency(), new FanucWhileDoIterationDependency());

        /// <summary>A new Siemens runner.</summary>
        public static SoftNcRunner SiemensNcRunner => Make("Siemens", new SiemensMachineDataTable(Axes, RotaryAxes),
            new SiemensFrameTable(), new SiemensToolOffsetTable(), new SiemensRParameterTable(), new FallbackConfig(),
            new SiemensGotoIterationDependency(), new SiemensLoopIterationDependency());

        /// <summary>A new Heidenhain runner.</summary>
        public static SoftNcRunner HeidenhainNcRunner => Make("Heidenhain", new HeidenhainParameterTable(Axes, RotaryAxes),
            new HeidenhainDatumTable(), new FallbackConfig(), new HeidenhainGotoIterationDependency());

        /// <summary>A new Syntec runner.</summary>
        public static SoftNcRunner SyntecNcRunner => Make("Syntec", new SyntecParameterTable(Axes, RotaryAxes),
            new RetainedCommonVariableTable(), new FanucGotoIterationDependency(), new FanucWhileDoIterationDependency());

        /// <summary>A new Mazak runner (Fanuc-compatible tables).</summary>
        public static SoftNcRunner MazakNcRunner => Make("Mazak", new FanucParameterTable(Axes, RotaryAxes),
            new RetainedCommonVariableTable(), new FanucGotoIterationDependency(), new FanucWhileDoIterationDependency());

        /// <summary>A new runner of <paramref name="brand"/>, or null for an unknown brand.</summary>
        private static SoftNcRunner? OfBrand(string? brand) => brand switch
        {
            "Fanuc" => FanucNcRunner,
            "Siemens" => SiemensNcRunner,
            "Heidenhain" => HeidenhainNcRunner,
            "Syntec" => SyntecNcRunner,
            "Mazak" => MazakNcRunner,
            _ => null,
        };

        private static string F(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        private static double D(XAttribute? a) => a == null ? 0 : double.Parse(a.Value, CultureInfo.InvariantCulture);
        private static XElement Xyz(string name, string id, vec3d_t v)
            => new(name, new XAttribute("Id", id), new XAttribute("X", F(v.x)), new XAttribute("Y", F(v.y)), new XAttribute("Z", F(v.z)));
        private static vec3d_t Xyz(XElement e) => new(D(e.Attribute("X")), D(e.Attribute("Y")), D(e.Attribute("Z")));

        /// <summary>The lengths, radius and wears of a Siemens tool edge, written as attributes of their names.</summary>
        private static readonly PropertyInfo[] EdgeFields = typeof(SiemensToolEdgeOffset).GetProperties().Where(p => p.PropertyType == typeof(double)).ToArray();

        /// <summary>
        /// The runner as XML: its brand, the native parameters, M-codes and block skip of its parameter table,
        /// the work coordinates, the tool change, the tool offsets and the subprogram folders, and the tables kept
        /// with the project case: the variables (retained variables, R parameters), the Siemens tool edges and tool
        /// names, and the Heidenhain datum shifts.
        /// </summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            var deps = NcDependencyList;
            var xml = new XElement(XName, new XAttribute("Brand", deps.OfType<CncBrandDependency>().FirstOrDefault()?.Brand ?? ""));
            if (deps.OfType<ControllerParameterTableBase>().FirstOrDefault() is { } table)
            {
                xml.Add(new XElement("Parameters", new XAttribute("ToolWordTriggersChange", table.ToolWordTriggersChange),
                    new XAttribute("BlockSkip", string.Join(",", table.BlockSkipLayers.Order())),
                    table.SystemParams.Select(p => new XElement("System", new XAttribute("Id", p.Key), new XAttribute("Value", F(p.Value)))),
                    table.AxisParams.SelectMany(p => p.Value.Select(a => new XElement("Axis", new XAttribute("Id", p.Key), new XAttribute("Axis", a.Key), new XAttribute("Value", F(a.Value))))),
                    table.IntAxisParams.SelectMany(p => p.Value.Select(a => new XElement("IntAxis", new XAttribute("Id", p.Key), new XAttribute("Axis", a.Key), new XAttribute("Value", a.Value)))),
                    table.MCodeDeclarations.Select(m => new XElement("MCode", new XAttribute("Code", m.Key), new XAttribute("ToolChange", m.Value.IsToolChange),
                        new XAttribute("Spindle", m.Value.SpindleDirection?.ToString() ?? ""), new XAttribute("Coolant", m.Value.CoolantMode ?? ""), new XAttribute("Note", m.Value.UnmodeledNote ?? "")))));
            }
            var coordinates = new XElement("WorkCoordinates");
            foreach (var provider in deps.OfType<IIsoCoordinateConfig>())
            {
                foreach (var id in provider.CoordinateIds)
                {
                    var xyz = vec3d_t.Zero;
                    if (provider.TryGetCoordinateOffset(id, ref xyz))
                        coordinates.Add(Xyz("Coordinate", id, xyz));
                }
            }
            xml.Add(coordinates);
            if (deps.OfType<ToolingMcConfig>().FirstOrDefault() is { } tooling)
                xml.Add(new XElement("Tooling", new XAttribute("Seconds", F(tooling.ToolingTime.TotalSeconds)),
                    tooling.AxisPositions.Select(p => new XElement("Position", new XAttribute("Axis", p.Key), new XAttribute("Value", F(p.Value))))));
            if (deps.OfType<ToolOffsetTable>().FirstOrDefault() is { } offsets)
                xml.Add(new XElement("ToolOffsets", offsets.Offsets.Select(o => new XElement("Row", new XAttribute("Tool", o.Key),
                    new XAttribute("IdealHeight", F(o.Value.IdealHeight_mm)), new XAttribute("AxialWear", F(o.Value.AxialWear_mm)),
                    new XAttribute("IdealRadius", F(o.Value.IdealRadius_mm)), new XAttribute("RadialWear", F(o.Value.RadialWear_mm))))));
            if (deps.OfType<SubProgramFolderConfig>().FirstOrDefault() is { } folders)
                xml.Add(new XElement("SubProgramFolders", new XAttribute("Internal", folders.InternalFolder ?? ""), new XAttribute("External", folders.ExternalFolder ?? "")));
            foreach (var variables in deps.OfType<VariableTable>())
                xml.Add(new XElement(variables.GetType().Name, variables.Variables.Select(v => new XElement("Variable", new XAttribute("Id", v.Key),
                    v.Value is { } value ? new XAttribute("Value", F(value)) : null))));
            if (deps.OfType<SiemensToolOffsetTable>().FirstOrDefault() is { } edges)
                xml.Add(new XElement("SiemensToolOffsets",
                    edges.Edges.Select(e => new XElement("Edge", new XAttribute("Tool", e.Key.Item1), new XAttribute("Edge", e.Key.Item2),
                        EdgeFields.Select(p => new XAttribute(p.Name, F((double)p.GetValue(e.Value)!))))),
                    edges.ToolNames.Select(n => new XElement("ToolName", new XAttribute("Name", n.Key), new XAttribute("Tool", n.Value)))));
            if (deps.OfType<HeidenhainDatumTable>().FirstOrDefault() is { } datums)
                xml.Add(new XElement("DatumShifts", datums.DatumShiftTable.Select(p => Xyz("Shift", p.Key.ToString(CultureInfo.InvariantCulture), p.Value))));
            return xml;
        }

        /// <summary>Reads a runner written by <see cref="MakeXmlSource"/>: a new runner of its brand with the written values.</summary>
        public static SoftNcRunner FromXml(XElement xml)
        {
            var runner = OfBrand((string?)xml.Attribute("Brand")) ?? new SoftNcRunner();
            var deps = runner.NcDependencyList;
            if (deps.OfType<ControllerParameterTableBase>().FirstOrDefault() is { } table && xml.Element("Parameters") is { } parameters)
            {
                table.ToolWordTriggersChange = (bool?)parameters.Attribute("ToolWordTriggersChange") ?? false;
                var layers = ((string?)parameters.Attribute("BlockSkip") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToHashSet();
                for (int layer = 1; layer <= 9; layer++)
                    table.SetLayerEnabled(layer, layers.Contains(layer));
                foreach (var e in parameters.Elements("System"))
                    table.SystemParams[(int)e.Attribute("Id")!] = D(e.Attribute("Value"));
                foreach (var e in parameters.Elements("Axis"))
                    table.AxisParam((int)e.Attribute("Id")!)[(string)e.Attribute("Axis")!] = D(e.Attribute("Value"));
                foreach (var e in parameters.Elements("IntAxis"))
                    table.IntAxisParam((int)e.Attribute("Id")!)[(string)e.Attribute("Axis")!] = (int)e.Attribute("Value")!;
                foreach (var e in parameters.Elements("MCode"))
                    table.DeclareMCode((string)e.Attribute("Code")!, new MCodeEffects
                    {
                        IsToolChange = (bool?)e.Attribute("ToolChange") ?? false,
                        SpindleDirection = Enum.TryParse<Hi.Numerical.SpindleDirection>((string?)e.Attribute("Spindle"), out var d) ? d : null,
                        CoolantMode = MCodeEffects.NormalizeCoolantMode((string?)e.Attribute("Coolant")),
                        UnmodeledNote = string.IsNullOrEmpty((string?)e.Attribute("Note")) ? null : (string?)e.Attribute("Note"),
                    });
            }
            var providers = deps.OfType<IIsoCoordinateConfig>().ToList();
            foreach (var e in xml.Element("WorkCoordinates")?.Elements("Coordinate") ?? [])
            {
                var id = (string)e.Attribute("Id")!;
                var provider = providers.FirstOrDefault(p => p.CoordinateIds.Contains(id)) ?? providers.FirstOrDefault();
                provider?.SetCoordinateOffset(id, Xyz(e));
            }
            if (deps.OfType<ToolingMcConfig>().FirstOrDefault() is { } tooling && xml.Element("Tooling") is { } toolingXml)
            {
                tooling.ToolingTime = TimeSpan.FromSeconds(D(toolingXml.Attribute("Seconds")));
                foreach (var e in toolingXml.Elements("Position"))
                    tooling.SetToolingPosition((string)e.Attribute("Axis")!, D(e.Attribute("Value")));
            }
            if (deps.OfType<ToolOffsetTable>().FirstOrDefault() is { } offsets)
                foreach (var e in xml.Element("ToolOffsets")?.Elements("Row") ?? [])
                    offsets.SetToolOffset((int)e.Attribute("Tool")!, D(e.Attribute("IdealHeight")), D(e.Attribute("AxialWear")),
                        D(e.Attribute("IdealRadius")), D(e.Attribute("RadialWear")));
            if (deps.OfType<SubProgramFolderConfig>().FirstOrDefault() is { } folders && xml.Element("SubProgramFolders") is { } f)
            {
                folders.InternalFolder = string.IsNullOrEmpty((string?)f.Attribute("Internal")) ? null : (string?)f.Attribute("Internal");
                folders.ExternalFolder = string.IsNullOrEmpty((string?)f.Attribute("External")) ? null : (string?)f.Attribute("External");
            }
            foreach (var variables in deps.OfType<VariableTable>())
                foreach (var e in xml.Element(variables.GetType().Name)?.Elements("Variable") ?? [])
                    variables.SetVariable((int)e.Attribute("Id")!, e.Attribute("Value") == null ? null : D(e.Attribute("Value")));
            if (deps.OfType<SiemensToolOffsetTable>().FirstOrDefault() is { } edges && xml.Element("SiemensToolOffsets") is { } edgesXml)
            {
                foreach (var e in edgesXml.Elements("Edge"))
                {
                    var edge = edges.Edges[((int)e.Attribute("Tool")!, (int)e.Attribute("Edge")!)] = new SiemensToolEdgeOffset();
                    foreach (var p in EdgeFields)
                        p.SetValue(edge, D(e.Attribute(p.Name)));
                }
                foreach (var e in edgesXml.Elements("ToolName"))
                    edges.ToolNames[(string)e.Attribute("Name")!] = (int)e.Attribute("Tool")!;
            }
            if (deps.OfType<HeidenhainDatumTable>().FirstOrDefault() is { } datums)
                foreach (var e in xml.Element("DatumShifts")?.Elements("Shift") ?? [])
                    datums.SetDatumShift((int)e.Attribute("Id")!, Xyz(e));
            return runner;
        }
    }

    /// <summary>
    /// A runner of the project with its file name and the tables kept with the project case (not with the
    /// runner's file).
    /// </summary>
    public class NcRunnerSuit
    {
        /// <summary>The runner, or null.</summary>
        public SoftNcRunner? SoftNcRunner { get; set; }

        /// <summary>The runner's file name, or null when the runner is kept in the project file.</summary>
        public string? SoftNcRunnerFile { get; set; }

        /// <summary>The tables kept with the project case; the list exists from construction.</summary>
        public List<INcDependency> PerCaseNcDependencyList { get; } = new();

        /// <summary>
        /// Ties the runner's per-case tables (tool edges, R parameters, retained variables) to the suit, so that
        /// they are kept with the project case.
        /// </summary>
        public void WireNcDependencyProxies()
        {
            foreach (var dep in SoftNcRunner?.GetEffectiveNcDependencyList() ?? [])
                if (dep is SiemensToolOffsetTable or VariableTable && !PerCaseNcDependencyList.Contains(dep))
                    PerCaseNcDependencyList.Add(dep);
        }
    }
}

namespace Hi.NcParsers.Keywords.Generic
{
    /// <summary>ISO keywords.</summary>
    public static class IsoKeywords
    {
        /// <summary>The work coordinate codes in their order.</summary>
        public static readonly string[] G54Series = ["G54", "G55", "G56", "G57", "G58", "G59"];
    }
}
