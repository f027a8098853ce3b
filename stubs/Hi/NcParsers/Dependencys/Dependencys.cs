// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.NcParsers.Dependencys;

/// <summary>Stand-in.</summary>
public class HardNcEnv
{
}
