// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Geom;

namespace Hi.Numerical.NcArgs;

/// <summary>The argument of a Heidenhain cycle 7 (datum shift): a row of the datum shift table, or the shift itself.</summary>
public class HeidenhainCycleDef7Arg
{
    /// <summary>The datum shift table's row (CYCL DEF 7 #n), or null when the shift is given directly.</summary>
    public int? TableIndex { get; set; }

    /// <summary>The shift given directly.</summary>
    public vec3d_t Shift { get; set; }

    /// <inheritdoc/>
    public override string ToString() => TableIndex is int row ? $"#{row}" : Shift.ToString();
}
