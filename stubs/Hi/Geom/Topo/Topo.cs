// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Geom.Topo;

/// <summary>Stand-in.</summary>
public class NativeTopoStl3d
{
}
