// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.MachiningProcs.Pacing;

/// <summary>Where the play stands when it calls <see cref="PacePlayer.Pace"/>.</summary>
public enum PaceKind
{
    /// <summary>A machining step was built.</summary>
    Step,
    /// <summary>An NC line (sentence) was run to its end.</summary>
    LineEnd,
}
