// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Geom;






/// <summary>Stand-in.</summary>
public class Stl
{
}

/// <summary>Stand-in.</summary>
public class StlFile
{
}
