using System;
using System.Collections.Generic;

namespace SyleMex_webservice.Ai;

/// <summary>
/// Raised when the Hands path cannot be reached at all — the sandbox host is not
/// running, or the channel broke. Distinct from a tool returning `Ok=false` for a
/// rejected command: that is a normal outcome the model adapts to, whereas this is an
/// infrastructure failure the model must not try to route around.
/// </summary>
public sealed class AgentHandsException : Exception
{
    /// <summary>
    /// The inner exception is optional so a failure detected without an underlying exception can
    /// still be raised; when given, it is kept as InnerException.
    /// </summary>
    public AgentHandsException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// Whether Hands is usable right now, and if not, why.
///
/// "No sandbox host" and "no system-root grants" are kept apart: the first leaves no
/// tools available, the second lists the subtrees that lack grants.
/// </summary>
public sealed record AgentHandsAvailability(
    string Code,
    string? Detail,
    IReadOnlyList<string>? UngrantedSubtrees)
{
    /// <summary>
    /// Only the exact, case-sensitive code "AiHandsAvailable" counts as usable; every other code,
    /// including NoSandboxHost's, reads as unavailable.
    /// </summary>
    public bool IsAvailable => Code == "AiHandsAvailable";

    /// <summary>
    /// No sandbox host answered. Hands has no standalone execution mode, so no tools
    /// are available.
    /// </summary>
    public static readonly AgentHandsAvailability NoSandboxHost = new(
        "AiHandsNoSandboxHost", null, Array.Empty<string>());
}
