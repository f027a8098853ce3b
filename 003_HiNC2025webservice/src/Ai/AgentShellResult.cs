namespace SyleMex_webservice.Ai;

/// <summary>
/// Structured outcome of one supervised-shell execution: stdout/stderr, exit code,
/// timeout and truncation are independent facts so the model (and a human reading
/// the trace) never has to parse flags out of prose.
/// </summary>
public sealed record AgentShellResult(
    string Shell,
    int? ExitCode,
    string Output,
    string Error,
    bool TimedOut,
    bool Truncated);
