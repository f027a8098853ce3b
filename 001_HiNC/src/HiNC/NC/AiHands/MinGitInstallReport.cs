namespace SyleMex.AiHands;

/// <summary>How one install of the AI's git by <see cref="MinGitInstaller"/> went: what was installed, or why not.</summary>
public sealed class MinGitInstallReport
{
    /// <summary>Null when it was installed; else unreachable, digestMismatch, signatureInvalid or other.</summary>
    public string? Failure { get; init; }

    /// <summary>One line on why it was not installed; null when it was.</summary>
    public string? Reason { get; init; }

    /// <summary>Whether it was installed.</summary>
    public bool Ok => Failure is null;

    /// <summary>The release's tag, as far as it was read.</summary>
    public string? Tag { get; init; }

    /// <summary>The asset's file name, as far as it was chosen.</summary>
    public string? Asset { get; init; }

    /// <summary>The download's SHA-256 in lowercase hex, once it was downloaded whole.</summary>
    public string? Sha256 { get; init; }

    /// <summary>How many bytes were downloaded.</summary>
    public long Bytes { get; init; }

    /// <summary>How long the install took.</summary>
    public TimeSpan Elapsed { get; init; }
}
