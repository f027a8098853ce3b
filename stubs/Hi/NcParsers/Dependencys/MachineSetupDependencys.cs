// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Geom;
using Hi.Machining;

namespace Hi.NcParsers.Dependencys
{
    /// <summary>A table or setting a <see cref="SoftNcRunner"/> reads while it runs NC lines.</summary>
    public interface INcDependency
    {
    }

    /// <summary>Names the controller brand of a runner ("Fanuc", "Siemens", "Heidenhain", "Syntec", "Mazak").</summary>
    public class CncBrandDependency : INcDependency
    {
        /// <summary>The brand's name.</summary>
        public string Brand { get; set; } = "";
    }

    /// <summary>The machine axes of the controller.</summary>
    public interface IMachineAxisConfig
    {
        /// <summary>The axis names.</summary>
        IReadOnlyList<string> AxisNames { get; }

        /// <summary>Whether <paramref name="axis"/> is a rotary axis.</summary>
        bool IsRotaryAxis(string axis);

        /// <summary>Whether <paramref name="axis"/> is a rotary axis whose position wraps at 360°.</summary>
        bool IsModularRotary(string axis);
    }

    /// <summary>The hard stroke limits of the machine axes.</summary>
    public interface IStrokeLimitConfig
    {
        /// <summary>The positive limit of <paramref name="axis"/>, null when unset.</summary>
        double? GetPositiveLimit(string axis);
        /// <summary>The negative limit of <paramref name="axis"/>, null when unset.</summary>
        double? GetNegativeLimit(string axis);
        /// <summary>Sets the positive limit of <paramref name="axis"/>.</summary>
        void SetPositiveLimit(string axis, double value);
        /// <summary>Sets the negative limit of <paramref name="axis"/>.</summary>
        void SetNegativeLimit(string axis, double value);
    }

    /// <summary>The rapid feedrates of the machine axes.</summary>
    public interface IRapidFeedrateConfig
    {
        /// <summary>The rapid rate of a linear axis, mm/min.</summary>
        double GetLinearAxisRapidRate_mmdmin(string axis);
        /// <summary>The rapid rate of a rotary axis, °/min.</summary>
        double GetRotaryAxisRapidRate_degdmin(string axis);
        /// <summary>Sets the rapid rate of a linear axis, mm/min.</summary>
        void SetLinearAxisRapidRate_mmdmin(string axis, double value);
        /// <summary>Sets the rapid rate of a rotary axis, °/min.</summary>
        void SetRotaryAxisRapidRate_degdmin(string axis, double value);
    }

    /// <summary>The home (reference) positions of the machine axes.</summary>
    public interface IHomeMcConfig
    {
        /// <summary>The home position of <paramref name="axis"/>, null when unset.</summary>
        double? GetHomePosition(string axis);
        /// <summary>Sets the home position of <paramref name="axis"/>.</summary>
        void SetHomePosition(string axis, double value);
    }

    /// <summary>The tool change: its duration and the axis positions it moves to.</summary>
    public interface IToolingMcConfig
    {
        /// <summary>How long a tool change takes.</summary>
        TimeSpan ToolingTime { get; set; }
        /// <summary>The tool-change position of <paramref name="axis"/>; NaN means the axis stays; null when unset.</summary>
        double? GetToolingPosition(string axis);
        /// <summary>Sets the tool-change position of <paramref name="axis"/> (NaN: the axis stays).</summary>
        void SetToolingPosition(string axis, double value);
    }

    /// <summary>The tool-change settings held as a file of their own.</summary>
    public class ToolingMcConfig : IToolingMcConfig, INcDependency
    {
        /// <inheritdoc/>
        public TimeSpan ToolingTime { get; set; }

        /// <summary>The tool-change position by axis (NaN: the axis stays).</summary>
        public Dictionary<string, double> AxisPositions { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <inheritdoc/>
        public double? GetToolingPosition(string axis) => AxisPositions.TryGetValue(axis, out var v) ? v : null;

        /// <inheritdoc/>
        public void SetToolingPosition(string axis, double value) => AxisPositions[axis] = value;
    }

    /// <summary>The canned-cycle settings.</summary>
    public interface ICannedCycleConfig
    {
        /// <summary>The retraction distance of a peck (G73/G83), mm.</summary>
        double PeckRetractionDistance_mm { get; }
    }

    /// <summary>The block-skip ("/n") layers.</summary>
    public interface IBlockSkipConfig
    {
        /// <summary>Whether layer <paramref name="layer"/> (1–9) is enabled.</summary>
        bool IsLayerEnabled(int layer);
        /// <summary>Enables or disables layer <paramref name="layer"/> (1–9).</summary>
        void SetLayerEnabled(int layer, bool enabled);
    }

    /// <summary>A provider of work coordinates (G54…): each id's offset.</summary>
    public interface IIsoCoordinateConfig
    {
        /// <summary>The coordinate ids the provider holds.</summary>
        IEnumerable<string> CoordinateIds { get; }
        /// <summary>The offset of <paramref name="id"/>; false (offset untouched) when the provider lacks it.</summary>
        bool TryGetCoordinateOffset(string id, ref vec3d_t offset);
        /// <summary>Sets the offset of <paramref name="id"/>.</summary>
        void SetCoordinateOffset(string id, vec3d_t offset);
    }

    /// <summary>The folders NC subprograms are looked up in.</summary>
    public class SubProgramFolderConfig : INcDependency
    {
        /// <summary>The internal (controller memory) folder, or null.</summary>
        public string? InternalFolder { get; set; }
        /// <summary>The external (data server) folder, or null.</summary>
        public string? ExternalFolder { get; set; }
    }

    /// <summary>A table of variables by address; a null value is an unset variable.</summary>
    public class VariableTable : INcDependency
    {
        /// <summary>The variables by address.</summary>
        public Dictionary<int, double?> Variables { get; } = new();

        /// <summary>Sets (or with null, unsets) the variable at <paramref name="id"/>.</summary>
        public void SetVariable(int id, double? value) => Variables[id] = value;
    }

    /// <summary>The retained common variables (#500–#999) that survive a power cycle.</summary>
    public class RetainedCommonVariableTable : VariableTable
    {
    }

    /// <summary>The type of cutter radius compensation.</summary>
    public enum CutterCompensationType
    {
        /// <summary>Type A.</summary>
        TypeA,
        /// <summary>Type B.</summary>
        TypeB,
        /// <summary>Type C.</summary>
        TypeC,
    }

    /// <summary>What an M-code does.</summary>
    public class MCodeEffects
    {
        /// <summary>Whether the code changes the tool.</summary>
        public bool IsToolChange { get; set; }
        /// <summary>The spindle direction it sets, or null.</summary>
        public Hi.Numerical.SpindleDirection? SpindleDirection { get; set; }
        /// <summary>The coolant mode it sets ("Mist", "Flood", "Off"), or null.</summary>
        public string? CoolantMode { get; set; }
        /// <summary>A note on an effect that is not modelled, or null.</summary>
        public string? UnmodeledNote { get; set; }

        /// <summary>The coolant mode's canonical spelling ("Mist", "Flood", "Off"); null for an unknown mode.</summary>
        public static string? NormalizeCoolantMode(string? mode)
        {
            foreach (var known in new[] { "Mist", "Flood", "Off" })
                if (string.Equals(known, mode?.Trim(), StringComparison.OrdinalIgnoreCase))
                    return known;
            return null;
        }
    }

    /// <summary>Which radius a tool's radius offset is taken from.</summary>
    public enum RadiusOffsetBasis
    {
        /// <summary>The cutter's nominal radius.</summary>
        CutterRadius,
        /// <summary>Zero: the program is written for the tool centre.</summary>
        Zero,
    }

    /// <summary>One tool's length and radius offsets with their wear, mm.</summary>
    public class ToolOffsetRow
    {
        /// <summary>The ideal length (height) offset.</summary>
        public double IdealHeight_mm { get; set; }
        /// <summary>The axial wear.</summary>
        public double AxialWear_mm { get; set; }
        /// <summary>The ideal radius offset.</summary>
        public double IdealRadius_mm { get; set; }
        /// <summary>The radial wear.</summary>
        public double RadialWear_mm { get; set; }
    }

    /// <summary>The controller's tool offset table (H and D registers) by tool id.</summary>
    public class ToolOffsetTable : INcDependency
    {
        /// <summary>The rows by tool id.</summary>
        public Dictionary<int, ToolOffsetRow> Offsets { get; } = new();

        /// <summary>Writes the row of <paramref name="toolId"/>, creating it when missing.</summary>
        public void SetToolOffset(int toolId, double idealHeight_mm, double axialWear_mm, double idealRadius_mm, double radialWear_mm)
        {
            if (!Offsets.TryGetValue(toolId, out var row))
                Offsets[toolId] = row = new ToolOffsetRow();
            row.IdealHeight_mm = idealHeight_mm;
            row.AxialWear_mm = axialWear_mm;
            row.IdealRadius_mm = idealRadius_mm;
            row.RadialWear_mm = radialWear_mm;
        }

        /// <summary>
        /// Takes the ideal offsets from the tool house: a row for every tool (wear kept), its height the height of
        /// the tool's geometry box and its radius half the box's width, or zero under <see cref="RadiusOffsetBasis.Zero"/>.
        /// </summary>
        public void UpdateIdealByToolHouse(MachiningToolHouse toolHouse, RadiusOffsetBasis basis)
        {
            foreach (var (id, tool) in toolHouse)
            {
                if (!Offsets.TryGetValue(id, out var row))
                    Offsets[id] = row = new ToolOffsetRow();
                var box = box3d_t.ReversedPoleBox;
                tool.ExpandToBox3d(ref box);
                row.IdealHeight_mm = box.IsValid ? box.Size.z : 0;
                row.IdealRadius_mm = basis == RadiusOffsetBasis.Zero || !box.IsValid ? 0 : Math.Max(box.Size.x, box.Size.y) / 2;
            }
        }
    }

    /// <summary>Macro-variable addresses of the ISO work coordinates (#5201… external, #5221… G54–G59).</summary>
    public static class IsoCoordinateAddressMap
    {
        /// <summary>What the address holds ("G54 X" …), or null when it holds no work coordinate.</summary>
        public static string? DescribeAddress(int id)
        {
            if (id is >= 5201 and <= 5203)
                return $"EXT {"XYZ"[id - 5201]}";
            if (id is >= 5221 and <= 5343 && (id - 5221) % 20 < 3)
                return $"G{54 + (id - 5221) / 20} {"XYZ"[(id - 5221) % 20]}";
            return null;
        }
    }

    /// <summary>
    /// The native parameter table of a controller: system parameters, per-axis parameters and per-axis
    /// integer parameters by their native number. The typed settings (stroke limits, rapid rates, home,
    /// rotary axes, spindle limit) read and write these same numbers.
    /// </summary>
    public abstract class ControllerParameterTableBase : INcDependency, IMachineAxisConfig, IStrokeLimitConfig,
        IRapidFeedrateConfig, IHomeMcConfig, IBlockSkipConfig
    {
        /// <summary>The per-axis number of the positive stroke limit.</summary>
        protected virtual int PositiveLimitId => 1320;
        /// <summary>The per-axis number of the negative stroke limit.</summary>
        protected virtual int NegativeLimitId => 1321;
        /// <summary>The per-axis number of the rapid rate.</summary>
        protected virtual int RapidRateId => 1420;
        /// <summary>The per-axis number of the home position.</summary>
        protected virtual int HomeId => 1240;
        /// <summary>The per-axis integer number flagging a rotary axis; every axis holds it.</summary>
        protected virtual int RotaryFlagId => 1006;
        /// <summary>The per-axis integer number flagging a rotary axis that wraps at 360°.</summary>
        protected virtual int ModuloFlagId => 1008;
        /// <summary>The system number of the spindle speed limit.</summary>
        protected virtual int MaxSpindleSpeedId => 3772;
        /// <summary>The labels of the numbers the table reads.</summary>
        protected virtual IReadOnlyDictionary<int, string> Labels => new Dictionary<int, string>
        {
            [PositiveLimitId] = "Stroke limit +", [NegativeLimitId] = "Stroke limit -", [RapidRateId] = "Rapid traverse rate",
            [HomeId] = "Reference position", [RotaryFlagId] = "Rotary axis", [ModuloFlagId] = "Rotary roll-over",
            [MaxSpindleSpeedId] = "Maximum spindle speed",
        };

        /// <summary>Creates a table holding <paramref name="axes"/>; the names in <paramref name="rotaryAxes"/> are rotary and wrap at 360°.</summary>
        protected ControllerParameterTableBase(IEnumerable<string> axes, IEnumerable<string> rotaryAxes)
        {
            var rotary = new HashSet<string>(rotaryAxes, StringComparer.OrdinalIgnoreCase);
            foreach (var axis in axes)
            {
                IntAxisParam(RotaryFlagId)[axis] = rotary.Contains(axis) ? 1 : 0;
                IntAxisParam(ModuloFlagId)[axis] = rotary.Contains(axis) ? 1 : 0;
            }
        }

        /// <summary>The system parameters by number.</summary>
        public Dictionary<int, double> SystemParams { get; } = new();
        /// <summary>The per-axis parameters by number, each by axis.</summary>
        public Dictionary<int, Dictionary<string, double>> AxisParams { get; } = new();
        /// <summary>The per-axis integer parameters by number, each by axis.</summary>
        public Dictionary<int, Dictionary<string, int>> IntAxisParams { get; } = new();

        /// <summary>The per-axis parameter <paramref name="id"/>, created empty when missing.</summary>
        public Dictionary<string, double> AxisParam(int id)
        {
            if (!AxisParams.TryGetValue(id, out var values))
                AxisParams[id] = values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            return values;
        }

        /// <summary>The per-axis integer parameter <paramref name="id"/>, created empty when missing.</summary>
        public Dictionary<string, int> IntAxisParam(int id)
        {
            if (!IntAxisParams.TryGetValue(id, out var values))
                IntAxisParams[id] = values = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            return values;
        }

        /// <summary>What system parameter <paramref name="id"/> means, or null.</summary>
        public string? DescribeSystemParam(int id) => Labels.TryGetValue(id, out var label) ? label : null;
        /// <summary>What per-axis parameter <paramref name="id"/> means, or null.</summary>
        public string? DescribeAxisParam(int id) => DescribeSystemParam(id);
        /// <summary>What per-axis integer parameter <paramref name="id"/> means, or null.</summary>
        public string? DescribeIntAxisParam(int id) => DescribeSystemParam(id);

        /// <summary>Whether <paramref name="id"/> is only kept, not read by the runner.</summary>
        public bool IsStorageKeyOnly(int id) => !Labels.ContainsKey(id);

        /// <summary>Whether a tool word (T) itself executes the tool change.</summary>
        public bool ToolWordTriggersChange { get; set; }

        /// <summary>The declared M-codes and their effects, by code.</summary>
        public Dictionary<string, MCodeEffects> MCodeDeclarations { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Declares <paramref name="code"/> with its effects.</summary>
        public void DeclareMCode(string code, MCodeEffects effects) => MCodeDeclarations[code] = effects;

        /// <summary>Removes the declaration of <paramref name="code"/>.</summary>
        public void RemoveMCodeDeclaration(string code) => MCodeDeclarations.Remove(code);

        /// <summary>The spindle speed limit, rpm.</summary>
        public double MaxSpindleSpeed_rpm
        {
            get => SystemParams.TryGetValue(MaxSpindleSpeedId, out var v) ? v : 0;
            set => SystemParams[MaxSpindleSpeedId] = value;
        }

        /// <summary>The enabled block-skip layers.</summary>
        public HashSet<int> BlockSkipLayers { get; } = new() { 1 };

        /// <inheritdoc/>
        public bool IsLayerEnabled(int layer) => BlockSkipLayers.Contains(layer);

        /// <inheritdoc/>
        public void SetLayerEnabled(int layer, bool enabled)
        {
            if (enabled) BlockSkipLayers.Add(layer); else BlockSkipLayers.Remove(layer);
        }

        /// <inheritdoc/>
        public IReadOnlyList<string> AxisNames => IntAxisParam(RotaryFlagId).Keys.ToList();

        /// <inheritdoc/>
        public bool IsRotaryAxis(string axis) => IntAxisParam(RotaryFlagId).TryGetValue(axis, out var v) && v != 0;

        /// <inheritdoc/>
        public bool IsModularRotary(string axis) => IsRotaryAxis(axis) && IntAxisParam(ModuloFlagId).TryGetValue(axis, out var v) && v != 0;

        private double? Get(int id, string axis) => AxisParams.TryGetValue(id, out var values) && values.TryGetValue(axis, out var v) ? v : null;

        /// <inheritdoc/>
        public double? GetPositiveLimit(string axis) => Get(PositiveLimitId, axis);
        /// <inheritdoc/>
        public double? GetNegativeLimit(string axis) => Get(NegativeLimitId, axis);
        /// <inheritdoc/>
        public void SetPositiveLimit(string axis, double value) => AxisParam(PositiveLimitId)[axis] = value;
        /// <inheritdoc/>
        public void SetNegativeLimit(string axis, double value) => AxisParam(NegativeLimitId)[axis] = value;
        /// <inheritdoc/>
        public double GetLinearAxisRapidRate_mmdmin(string axis) => Get(RapidRateId, axis) ?? 0;
        /// <inheritdoc/>
        public double GetRotaryAxisRapidRate_degdmin(string axis) => Get(RapidRateId, axis) ?? 0;
        /// <inheritdoc/>
        public void SetLinearAxisRapidRate_mmdmin(string axis, double value) => AxisParam(RapidRateId)[axis] = value;
        /// <inheritdoc/>
        public void SetRotaryAxisRapidRate_degdmin(string axis, double value) => AxisParam(RapidRateId)[axis] = value;
        /// <inheritdoc/>
        public double? GetHomePosition(string axis) => Get(HomeId, axis);
        /// <inheritdoc/>
        public void SetHomePosition(string axis, double value) => AxisParam(HomeId)[axis] = value;
    }
}

namespace Hi.NcParsers.Dependencys.Generic
{
    /// <summary>The settings a runner falls back on when its brand table does not carry them.</summary>
    public class FallbackConfig : INcDependency, ICannedCycleConfig
    {
        /// <inheritdoc/>
        public double PeckRetractionDistance_mm { get; set; } = 1;
    }
}
