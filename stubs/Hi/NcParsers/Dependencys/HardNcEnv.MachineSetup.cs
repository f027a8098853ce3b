// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Geom;
using Hi.Machining.NcMachiningEquipments.Cncs;

namespace Hi.NcParsers.Dependencys;

public partial class HardNcEnv
{
    /// <summary>The rapid feedrate, mm/min.</summary>
    public double RapidFeedrate_mmdmin { get; set; } = 10000;

    /// <summary>How long a tool change takes.</summary>
    public TimeSpan ToolingTime { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>The stroke limits of the linear axes X, Y, Z, mm.</summary>
    public box3d_t StrokeLimitXyz_mm { get; set; } = new(-1000, -1000, -1000, 1000, 1000, 1000);

    /// <summary>The stroke limits of the rotary axes A, B, C (as x, y, z), rad.</summary>
    public box3d_t StrokeLimitAbc_rad { get; set; } = new(-2 * Math.PI, -2 * Math.PI, -2 * Math.PI, 2 * Math.PI, 2 * Math.PI, 2 * Math.PI);

    /// <summary>The most rotary speed of A, B, C (as x, y, z), rad/s.</summary>
    public vec3d_t MaxRotarySpeedABC_radds { get; set; } = new(Math.PI, Math.PI, Math.PI);

    /// <summary>The Heidenhain master rotary axis ('A', 'B' or 'C').</summary>
    public char HeidenhainMasterAxisChar { get; set; } = 'C';

    /// <summary>The milling tool offset table, or null.</summary>
    public MillingToolOffsetTable? MillingToolOffsetTable { get; set; } = new();
}
