// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Cbtr;

internal static class ZzMarker
{
}
