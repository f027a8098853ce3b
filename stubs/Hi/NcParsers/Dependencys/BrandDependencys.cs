// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Geom;

namespace Hi.NcParsers.Dependencys
{
    /// <summary>
    /// The parameter table of an ISO controller (Fanuc, Syntec); it also holds the ISO work coordinates (G54…G59)
    /// and the canned-cycle peck retraction (parameter 4002).
    /// </summary>
    public abstract class IsoParameterTableBase : ControllerParameterTableBase, IIsoCoordinateConfig, ICannedCycleConfig
    {
        /// <summary>Creates a table holding <paramref name="axes"/>; <paramref name="rotaryAxes"/> are rotary.</summary>
        protected IsoParameterTableBase(IEnumerable<string> axes, IEnumerable<string> rotaryAxes) : base(axes, rotaryAxes) { }

        /// <summary>The system number of the cutter compensation type.</summary>
        protected virtual int CutterCompTypeId => 5003;
        /// <summary>The system number of the peck retraction.</summary>
        protected const int PeckRetractionId = 4002;
        /// <summary>The factor the peck retraction is stored with (1 for mm, 1000 for µm).</summary>
        protected abstract double PeckRetractionScale { get; }

        /// <inheritdoc/>
        protected override IReadOnlyDictionary<int, string> Labels => new Dictionary<int, string>(base.Labels)
        {
            [CutterCompTypeId] = "Cutter compensation type",
            [PeckRetractionId] = "Peck retraction (G73/G83)",
        };

        /// <summary>The type of cutter radius compensation.</summary>
        public CutterCompensationType CutterCompType
        {
            get => SystemParams.TryGetValue(CutterCompTypeId, out var v) ? (CutterCompensationType)(int)v : CutterCompensationType.TypeC;
            set => SystemParams[CutterCompTypeId] = (int)value;
        }

        /// <inheritdoc/>
        public double PeckRetractionDistance_mm => SystemParams.TryGetValue(PeckRetractionId, out var v) ? v / PeckRetractionScale : 0;

        /// <summary>The work coordinates by id.</summary>
        public IsoCoordinateTable IsoCoordinateTable { get; } = new();

        /// <inheritdoc/>
        public IEnumerable<string> CoordinateIds => IsoCoordinateTable.Keys;

        /// <inheritdoc/>
        public bool TryGetCoordinateOffset(string id, ref vec3d_t offset)
        {
            if (!IsoCoordinateTable.TryGetValue(id, out var found))
                return false;
            offset = found;
            return true;
        }

        /// <inheritdoc/>
        public void SetCoordinateOffset(string id, vec3d_t offset) => IsoCoordinateTable[id] = offset;
    }
}

namespace Hi.NcParsers.Dependencys.Fanuc
{
    /// <summary>The Fanuc parameter table: the peck retraction (parameter 4002) is kept in mm.</summary>
    public class FanucParameterTable : IsoParameterTableBase
    {
        /// <summary>Creates a table holding <paramref name="axes"/>; <paramref name="rotaryAxes"/> are rotary.</summary>
        public FanucParameterTable(IEnumerable<string> axes, IEnumerable<string> rotaryAxes) : base(axes, rotaryAxes) { }

        /// <inheritdoc/>
        protected override double PeckRetractionScale => 1;
    }

    /// <summary>The GOTO loop guard: how often one target may be jumped to.</summary>
    public class FanucGotoIterationDependency : INcDependency
    {
        /// <summary>The most jumps to one target.</summary>
        public int MaxIterationsPerTarget { get; set; } = 10000;
    }

    /// <summary>The WHILE-DO loop guard: how often one loop may repeat.</summary>
    public class FanucWhileDoIterationDependency : INcDependency
    {
        /// <summary>The most repeats of one loop id.</summary>
        public int MaxIterationsPerLoopId { get; set; } = 10000;
    }
}

namespace Hi.NcParsers.Dependencys.Syntec
{
    /// <summary>The Syntec parameter table (Pr…): the peck retraction (parameter 4002) is kept in µm.</summary>
    public class SyntecParameterTable : IsoParameterTableBase
    {
        /// <summary>Creates a table holding <paramref name="axes"/>; <paramref name="rotaryAxes"/> are rotary.</summary>
        public SyntecParameterTable(IEnumerable<string> axes, IEnumerable<string> rotaryAxes) : base(axes, rotaryAxes) { }

        /// <inheritdoc/>
        protected override double PeckRetractionScale => 1000;
    }
}

namespace Hi.NcParsers.Dependencys.Siemens
{
    /// <summary>The Siemens machine data (MD…), with the two indexing position tables (MD10910, MD10930).</summary>
    public class SiemensMachineDataTable : ControllerParameterTableBase
    {
        /// <summary>Creates a table holding <paramref name="axes"/>; <paramref name="rotaryAxes"/> are rotary.</summary>
        public SiemensMachineDataTable(IEnumerable<string> axes, IEnumerable<string> rotaryAxes) : base(axes, rotaryAxes) { }

        /// <inheritdoc/>
        protected override int PositiveLimitId => 36110;
        /// <inheritdoc/>
        protected override int NegativeLimitId => 36100;
        /// <inheritdoc/>
        protected override int RapidRateId => 32000;
        /// <inheritdoc/>
        protected override int HomeId => 34100;
        /// <inheritdoc/>
        protected override int RotaryFlagId => 30300;
        /// <inheritdoc/>
        protected override int ModuloFlagId => 30310;
        /// <inheritdoc/>
        protected override int MaxSpindleSpeedId => 35100;

        /// <inheritdoc/>
        protected override IReadOnlyDictionary<int, string> Labels => new Dictionary<int, string>(base.Labels)
        {
            [30500] = "Indexing table assignment",
        };

        /// <summary>The positions of indexing table 1 (MD10910).</summary>
        public List<double> IndexAxPosTab1 { get; set; } = new();

        /// <summary>The positions of indexing table 2 (MD10930).</summary>
        public List<double> IndexAxPosTab2 { get; set; } = new();
    }

    /// <summary>The Siemens frames (G54…G57, G505…) by id.</summary>
    public class SiemensFrameTable : INcDependency, IIsoCoordinateConfig
    {
        /// <summary>Creates the table with the settable frames at zero.</summary>
        public SiemensFrameTable()
        {
            foreach (var id in new[] { "G54", "G55", "G56", "G57" })
                Frames[id] = vec3d_t.Zero;
        }

        /// <summary>The frame offsets by id.</summary>
        public Dictionary<string, vec3d_t> Frames { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <inheritdoc/>
        public IEnumerable<string> CoordinateIds => Frames.Keys;

        /// <inheritdoc/>
        public bool TryGetCoordinateOffset(string id, ref vec3d_t offset)
        {
            if (!Frames.TryGetValue(id, out var found))
                return false;
            offset = found;
            return true;
        }

        /// <inheritdoc/>
        public void SetCoordinateOffset(string id, vec3d_t offset) => Frames[id] = offset;
    }

    /// <summary>One Siemens tool edge ($TC_DP): lengths, radius and their wear, mm.</summary>
    public class SiemensToolEdgeOffset
    {
        /// <summary>Length 1.</summary>
        public double Length1_mm { get; set; }
        /// <summary>Length 2.</summary>
        public double Length2_mm { get; set; }
        /// <summary>Length 3.</summary>
        public double Length3_mm { get; set; }
        /// <summary>Radius.</summary>
        public double Radius_mm { get; set; }
        /// <summary>Wear of length 1.</summary>
        public double WearLength1_mm { get; set; }
        /// <summary>Wear of length 2.</summary>
        public double WearLength2_mm { get; set; }
        /// <summary>Wear of length 3.</summary>
        public double WearLength3_mm { get; set; }
        /// <summary>Wear of the radius.</summary>
        public double WearRadius_mm { get; set; }
        /// <summary>The $TC_DP fields kept as written, by field number.</summary>
        public Dictionary<int, string> VerbatimDpFields { get; } = new();
    }

    /// <summary>The Siemens tool edges by (tool, edge) and the tool names.</summary>
    public class SiemensToolOffsetTable : INcDependency
    {
        /// <summary>The edges by (tool, edge).</summary>
        public Dictionary<(int, int), SiemensToolEdgeOffset> Edges { get; } = new();

        /// <summary>The tool ids by tool name.</summary>
        public Dictionary<string, int> ToolNames { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The Siemens R parameters (R0–R999).</summary>
    public class SiemensRParameterTable : VariableTable
    {
    }

    /// <summary>The GOTO loop guard: how often one label may be jumped to.</summary>
    public class SiemensGotoIterationDependency : INcDependency
    {
        /// <summary>The most jumps to one label.</summary>
        public int MaxIterationsPerLabel { get; set; } = 10000;
    }

    /// <summary>The LOOP guard: how often one loop may repeat.</summary>
    public class SiemensLoopIterationDependency : INcDependency
    {
        /// <summary>The most repeats of one loop.</summary>
        public int MaxIterationsPerLoop { get; set; } = 10000;
    }
}

namespace Hi.NcParsers.Dependencys.Heidenhain
{
    /// <summary>The Heidenhain machine parameters (MP…), with the tool axis direction.</summary>
    public class HeidenhainParameterTable : ControllerParameterTableBase
    {
        /// <summary>Creates a table holding <paramref name="axes"/>; <paramref name="rotaryAxes"/> are rotary.</summary>
        public HeidenhainParameterTable(IEnumerable<string> axes, IEnumerable<string> rotaryAxes) : base(axes, rotaryAxes) { }

        private const int ToolAxisDirectionId = 7680;

        /// <inheritdoc/>
        protected override IReadOnlyDictionary<int, string> Labels => new Dictionary<int, string>(base.Labels)
        {
            [ToolAxisDirectionId] = "Tool axis direction",
        };

        /// <summary>The tool axis direction (+1 or -1 along the tool axis).</summary>
        public int ToolAxisDirection
        {
            get => SystemParams.TryGetValue(ToolAxisDirectionId, out var v) ? (int)v : 1;
            set => SystemParams[ToolAxisDirectionId] = value;
        }
    }

    /// <summary>The Heidenhain datum preset and datum shift tables; the presets are its work coordinates by row number.</summary>
    public class HeidenhainDatumTable : INcDependency, IIsoCoordinateConfig
    {
        /// <summary>Creates the tables with preset 0 at zero.</summary>
        public HeidenhainDatumTable() => DatumPresetTable[0] = vec3d_t.Zero;

        /// <summary>The datum presets by row.</summary>
        public Dictionary<int, vec3d_t> DatumPresetTable { get; } = new();

        /// <summary>The datum shifts by row.</summary>
        public Dictionary<int, vec3d_t> DatumShiftTable { get; } = new();

        /// <summary>Sets preset row <paramref name="index"/>.</summary>
        public void SetDatumPreset(int index, vec3d_t offset) => DatumPresetTable[index] = offset;

        /// <summary>Sets shift row <paramref name="index"/>.</summary>
        public void SetDatumShift(int index, vec3d_t offset) => DatumShiftTable[index] = offset;

        /// <inheritdoc/>
        public IEnumerable<string> CoordinateIds => DatumPresetTable.Keys.Select(k => k.ToString()).ToList();

        /// <inheritdoc/>
        public bool TryGetCoordinateOffset(string id, ref vec3d_t offset)
        {
            if (!int.TryParse(id, out var row) || !DatumPresetTable.TryGetValue(row, out var found))
                return false;
            offset = found;
            return true;
        }

        /// <inheritdoc/>
        public void SetCoordinateOffset(string id, vec3d_t offset)
        {
            if (!int.TryParse(id, out var row))
                throw new ArgumentException($"A Heidenhain datum preset is a row number, not '{id}'.", nameof(id));
            DatumPresetTable[row] = offset;
        }
    }

    /// <summary>The label-jump loop guard: how often one label may be jumped to.</summary>
    public class HeidenhainGotoIterationDependency : INcDependency
    {
        /// <summary>The most jumps to one label.</summary>
        public int MaxIterationsPerLabel { get; set; } = 10000;
    }
}
