// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.CutterLocations.ClStrips;

/// <summary>Stand-in.</summary>
public class ClStripPos
{
}
