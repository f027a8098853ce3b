// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.Numerical.NcArgs;

namespace Hi.Numerical;

/// <summary>The brand of an NC controller.</summary>
public enum CncBrand
{
    /// <summary>Fanuc.</summary>
    FANUC,
    /// <summary>Siemens.</summary>
    SIEMENS,
    /// <summary>Heidenhain.</summary>
    HEIDENHAIN,
    /// <summary>Syntec.</summary>
    SYNTEC,
    /// <summary>Mazak.</summary>
    MAZAK,
}

/// <summary>Values that NC flags and cycles set, read off the controller's tables.</summary>
public static class NcFlagUtil
{
    /// <summary>The coordinate offset of a Heidenhain program: the datum preset of Q339 (cycle 247), shifted by
    /// cycle 7's datum shift (its table row or its own values).</summary>
    public static vec3d_t GetHeidenhainCoordinateOffset(int presetQ339, HeidenhainCycleDef7Arg? shift, HardNcEnv env)
    {
        var offset = env.HeidenhainDatumPresetTable.TryGetValue(presetQ339, out var preset) ? preset : vec3d_t.Zero;
        if (shift == null)
            return offset;
        if (shift.TableIndex is int row)
            return offset + (env.HeidenhainDatumShiftTable.TryGetValue(row, out var tableShift) ? tableShift : vec3d_t.Zero);
        return offset + shift.Shift;
    }
}
