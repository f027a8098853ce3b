namespace SyleMex.AiHands;

/// <summary>The states of a manifest entry.</summary>
public static class ManifestStates
{
    /// <summary>
    /// The string values, not the member names, are what entries hold and compare against.
    /// </summary>
    public const string Granting = "granting";
    public const string Granted = "granted";
    public const string Removing = "removing";
    public const string PendingCleanup = "pendingCleanup";
}
