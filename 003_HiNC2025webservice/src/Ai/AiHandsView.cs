namespace SyleMex_webservice.Ai;

/// <summary>
/// The AI's hands as <c>GET api/ai/hands</c> shows them to the browser: their availability, what
/// the Windows administrator's one-time setup and Git look like, and which of the settings controls
/// this caller is offered. Where the computer has no sandbox host only <see cref="Code"/> is set
/// (AiHandsNoSandboxHost).
/// </summary>
public sealed class AiHandsView
{
    /// <summary>The hands' availability code (<see cref="AgentHandsAvailability.Code"/>).</summary>
    public string Code { get; init; }

    /// <summary>How many items of the Admin directory the sandbox could not be given.</summary>
    public int UngrantedCount { get; init; }

    /// <summary>Whether the administrator's one-time setup is done; null where that cannot be told
    /// (the page then says neither).</summary>
    public bool? AdminSetupDone { get; init; }

    /// <summary>The kind of Windows user HiNC runs as (e.g. administrator or standard).</summary>
    public string WindowsUser { get; init; }

    /// <summary>The command line a Windows administrator runs for the one-time setup.</summary>
    public string SetupCommand { get; init; }

    /// <summary>The command line a Windows administrator runs to take the setup away again.</summary>
    public string RemoveCommand { get; init; }

    /// <summary>Whether this request came from the computer that runs HiNC: the setup's buttons are
    /// offered there only.</summary>
    public bool Local { get; init; }

    /// <summary>Whether this caller may change the settings (an administrator of this installation).</summary>
    public bool Editable { get; init; }

    /// <summary>Git as the AI's commands would find it on this computer; null without a sandbox host.</summary>
    public AgentGitState Git { get; init; }
}
