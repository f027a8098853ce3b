// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Geom;
using Hi.NcParsers.Dependencys;

namespace Hi.NcParsers.LogicSyntaxs;

/// <summary>Resolves work coordinate ids to their offsets through the runner's dependency tables.</summary>
public static class CoordinateOffsetUtil
{
    /// <summary>
    /// The offset of coordinate <paramref name="id"/> from the first table of <paramref name="dependencies"/> that
    /// knows it; false when none does.
    /// </summary>
    public static bool TryResolveOffset(IEnumerable<INcDependency>? dependencies, string id, out vec3d_t offset)
    {
        offset = default;
        foreach (var env in dependencies?.OfType<HardNcEnv>() ?? [])
            if (env.IsoCoordinateTable.TryGetCoordinateOffset(id, out offset))
                return true;
        return false;
    }
}
