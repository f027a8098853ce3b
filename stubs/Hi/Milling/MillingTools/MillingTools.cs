// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Milling.MillingTools;

internal static class ZzMarker
{
}
