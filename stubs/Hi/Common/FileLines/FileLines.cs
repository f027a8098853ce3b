// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Common.FileLines;

internal static class ZzMarker
{
}
