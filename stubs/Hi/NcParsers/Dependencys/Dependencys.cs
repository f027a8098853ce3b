// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Geom;
using Hi.NcParsers.Keywords.Generic;
using Hi.Numerical;

namespace Hi.NcParsers.Dependencys;

/// <summary>The hard settings and tables of the machine's NC controller.</summary>
public partial class HardNcEnv
{
    /// <summary>
    /// Rotary axes take the shortest way to a position; such axes roll over, so their positions read modulo 360°.
    /// </summary>
    public bool EnableShortestRotary { get; set; }

    /// <summary>The controller's brand.</summary>
    public CncBrand CncBrand { get; set; } = CncBrand.FANUC;

    /// <summary>The ISO work coordinates (G54…G59) by their id.</summary>
    public IsoCoordinateTable IsoCoordinateTable { get; } = new();

    /// <summary>The Heidenhain datum preset table by row.</summary>
    public Dictionary<int, vec3d_t> HeidenhainDatumPresetTable { get; } = new();

    /// <summary>The Heidenhain datum shift table by row.</summary>
    public Dictionary<int, vec3d_t> HeidenhainDatumShiftTable { get; } = new();
}

/// <summary>The ISO work coordinate table: each id's offset from the machine's program-zero reference.</summary>
public class IsoCoordinateTable : Dictionary<string, vec3d_t>
{
    /// <summary>A table with the ids every ISO controller has (<see cref="IsoKeywords.G54Series"/>) at zero.</summary>
    public IsoCoordinateTable()
        : base(StringComparer.OrdinalIgnoreCase)
    {
        foreach (var id in IsoKeywords.G54Series)
            this[id] = vec3d_t.Zero;
    }

    /// <summary>The offset of <paramref name="id"/>; false for an id the table does not hold.</summary>
    public bool TryGetCoordinateOffset(string id, out vec3d_t offset) => TryGetValue(id ?? "", out offset);
}
