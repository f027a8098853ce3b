// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.NcParsers.Mapper.BuildRes;

internal static class ZzMarker
{
}
