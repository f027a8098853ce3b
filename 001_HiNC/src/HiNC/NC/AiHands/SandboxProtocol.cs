namespace SyleMex.AiHands;

/// <summary>
/// The protocol constants of the sandboxed AI processes.
/// </summary>
public static class HandsProtocol
{
    /// <summary>Kind of request: a shell command.</summary>
    public const string Shell = "shell";

    /// <summary>Kind of request: reading.</summary>
    public const string Read = "read";

    /// <summary>Kind of request: writing.</summary>
    public const string Write = "write";

    /// <summary>Kind of request: a connection.</summary>
    public const string Connect = "connect";

    /// <summary>The limit for a text, in characters.</summary>
    public const int MaxTextCharacters = 1000000;

    /// <summary>The command-line switch for the command shell.</summary>
    public const string CmdShellSwitch = "--cmd-shell";

}
