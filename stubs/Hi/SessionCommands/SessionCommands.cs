// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.SessionCommands;

/// <summary>Stand-in.</summary>
public interface ISessionCommand
{
}
