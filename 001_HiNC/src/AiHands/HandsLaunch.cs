namespace SyleMex.AiHands;

/// <summary>How <see cref="HandsProcess.Start"/> starts the hands' helper: the program, its command line, working folder
/// and whole environment, the AppContainer it runs in, and the job that holds it.</summary>
public sealed class HandsLaunch
{
    /// <summary>The helper's full path (HiNC-AiHands.exe).</summary>
    public required string ExePath { get; init; }

    /// <summary>The command line after the program's quoted path; empty for none.</summary>
    public string Arguments { get; init; } = "";

    /// <summary>The folder it starts in: the Admin directory, from which relative paths are taken.</summary>
    public required string WorkingDirectory { get; init; }

    /// <summary>The whole environment of the helper and its commands; nothing of HiNC's own is inherited.</summary>
    public IReadOnlyDictionary<string, string> Environment { get; init; } = new Dictionary<string, string>();

    /// <summary>The AppContainer's SID, in its text form.</summary>
    public required string AppContainerSid { get; init; }

    /// <summary>Whether the container has the internetClient capability: the network beyond this computer.</summary>
    public bool InternetClient { get; init; }

    /// <summary>Whether the helper starts in the job from its first instruction, so nothing it starts escapes the job
    /// (ended with it); true unless a caller has reason to say otherwise.</summary>
    public bool InJob { get; init; } = true;

    /// <summary>Whether a process of the job that crashes ends at once, without Windows's error dialog that no one
    /// would see in the container; true unless a caller says otherwise.</summary>
    public bool DieOnUnhandledException { get; init; } = true;
}
