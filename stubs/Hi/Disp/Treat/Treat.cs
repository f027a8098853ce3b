// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Disp.Treat;

internal static class ZzMarker
{
}
