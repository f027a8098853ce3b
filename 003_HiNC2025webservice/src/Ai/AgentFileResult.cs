namespace SyleMex_webservice.Ai;

/// <summary>
/// Outcome of a read-only `file_read` tool call.
/// </summary>
public sealed record AgentFileResult(
    bool Ok,
    string Content,
    string Error,
    bool Truncated);
