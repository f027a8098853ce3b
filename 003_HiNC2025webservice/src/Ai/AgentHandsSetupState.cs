namespace SyleMex_webservice.Ai;

/// <summary>
/// Capability and install state the UI uses to decide whether to offer the
/// "Enable actions for AI" setup action, or to report the outcome of running it.
///
/// `AdminSetupDone` is nullable on purpose: null means the runner could not read the
/// result file (never run, unreadable, no path). The page shows nothing rather than
/// asserting either outcome, because treating "unknown" as "not done" makes the
/// button report a false state.
/// </summary>
public sealed record AgentHandsSetupState(
    bool? AdminSetupDone,
    string WindowsUser,
    string SetupCommand,
    string RemoveCommand,
    AgentGitState Git);

/// <summary>
/// Git Bash visibility on the Hands host, reported as `installed` / `path` /
/// `version` / `kind`.
///
/// `Installed` tells the operator about the host. It does not claim that a
/// supervised child process will find Git on its own PATH.
/// </summary>
public sealed record AgentGitState(
    bool Installed,
    string Path,
    string Version,
    string Kind);
