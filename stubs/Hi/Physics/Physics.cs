// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Physics;

internal static class ZzMarker
{
}
