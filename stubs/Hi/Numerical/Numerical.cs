// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Numerical;

internal static class ZzMarker
{
}
