// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Milling;

internal static class ZzMarker
{
}
