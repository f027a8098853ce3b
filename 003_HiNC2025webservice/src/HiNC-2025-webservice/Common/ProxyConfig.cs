namespace SyleMex_webservice.Common;

/// <summary>The <c>ProxyConfig</c> settings section: where this host keeps its Admin directory and projects.</summary>
public class ProxyConfig : Hi.HiNcKits.IProxyConfig
{
    /// <summary>The Admin directory, made absolute when the settings are bound; null when none is set.</summary>
    public string? AdminDirectory { get; set; }

    /// <summary>The projects home: configured, then resolved under the Admin directory.</summary>
    public string? ProjectsHome { get; set; }
}
