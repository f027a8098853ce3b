namespace SyleMex_webservice.Ai;

/// <summary>
/// Result of one HiNc agent tool call, in the shape the AI rail consumes.
/// `Text` is the tool output the model continues from.
/// </summary>
public sealed record AgentToolResult(bool Ok, string Text);
