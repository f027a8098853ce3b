/*
 * Plain property types exchanged with the hands' helper over its protocol streams: a readiness
 * report with the helper's shell and pid, requests with an Id, an Op and operation-specific
 * fields, and responses with an Id, a success flag and result fields.
 */
namespace SyleMex.AiHands;

/// <summary>The helper's report that it is ready.</summary>
public sealed class HandsReady
{
    public bool Ready { get; set; }
    public string? Shell { get; set; }
    public int Pid { get; set; }
}

/// <summary>One request to the hands' helper.</summary>
public sealed class HandsRequest
{
    public long Id { get; set; }

    public string? Op { get; set; }

    public string? Command { get; set; }

    public int TimeoutMs { get; set; }

    public string? Path { get; set; }

    public string? Content { get; set; }

    public int SkipLines { get; set; }

    public int MaxLines { get; set; }

    public string? Host { get; set; }

    public int Port { get; set; }
}

/// <summary>One response from the hands' helper.</summary>
public sealed class HandsResponse
{
    public long Id { get; set; }
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? Shell { get; set; }

    /// <summary>
    /// Nullable, unlike the other numbers, so a response can carry no exit code at all.
    /// </summary>
    public int? ExitCode { get; set; }

    public string? Stdout { get; set; }

    public string? Stderr { get; set; }

    public bool TimedOut { get; set; }

    public bool Truncated { get; set; }

    public string? Content { get; set; }
}
