// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Numerical.NcArgs;

/// <summary>Stand-in.</summary>
public class HeidenhainCycleDef7Arg
{
}
