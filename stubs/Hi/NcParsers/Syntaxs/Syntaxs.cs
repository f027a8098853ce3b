// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.NcParsers.Syntaxs;

/// <summary>Stand-in.</summary>
public class SyntaxPiece
{
}
