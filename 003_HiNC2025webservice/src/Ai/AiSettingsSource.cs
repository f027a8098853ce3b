namespace SyleMex_webservice.Ai;

/// <summary>Where the AI settings in use come from (<see cref="AiSettingsSnapshot.Source"/>).</summary>
public enum AiSettingsSource
{
    /// <summary>There are no settings: no <c>AiSettings.json</c>, and the installation's settings
    /// hold no <c>Ai:Endpoint</c>.</summary>
    None,

    /// <summary>The installation's settings (the <c>Ai</c> section of appsettings and the
    /// environment), as no <c>AiSettings.json</c> is there.</summary>
    Install,

    /// <summary><c>AiSettings.json</c>, saved from AI Assistant Settings; the installation's settings
    /// give way to it while it is there.</summary>
    Settings,
}
