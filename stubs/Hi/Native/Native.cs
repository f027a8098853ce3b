// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Native;

internal static class ZzMarker
{
}
