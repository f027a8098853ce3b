namespace SyleMex_webservice.Ai;

/// <summary>
/// Outcome of launching the Hands setup. Kept separate from `AgentToolResult`,
/// which describes a tool the AI can call; this describes a one-off local-user action.
/// </summary>
public sealed record AgentAdminSetupResult(
    string Outcome,
    int? ExitCode,
    string Reason);
