// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.MachiningProcs;

/// <summary>Plays the project's player command, step by step.</summary>
public class PacePlayer
{
}

/// <summary>An act entry with the source it came from.</summary>
public class SourcedActEntry
{
}

/// <summary>The review of an NC result.</summary>
public class NcResultReview
{
}
