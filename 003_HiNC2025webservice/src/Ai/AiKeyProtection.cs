namespace SyleMex_webservice.Ai;

/// <summary>How <see cref="AiSettingsStore"/> encrypts the AI key it writes to <c>AiSettings.json</c>.</summary>
public enum AiKeyProtection
{
    /// <summary>Windows DPAPI for the current Windows user, bound to the endpoint identity: only
    /// that user on that computer can read the key back. Windows only; the default there.</summary>
    Dpapi,

    /// <summary>ASP.NET Core Data Protection with the owner-only key ring in
    /// <see cref="AiSettingsStore.KeyRingDirectory"/>, scoped by the endpoint identity: the default
    /// on every platform other than Windows.</summary>
    DataProtection,
}
