using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace SyleMex_webservice.Ai;

/// <summary>
/// Whether the AI surface can be used, as <c>GET api/ai/status</c> answers it: whether settings
/// are there and complete (and if not, what they lack), the hands' availability, and whether the
/// Windows administrator's permission the AI needs on this computer is given. No key, no endpoint.
/// </summary>
public sealed class AiStatus
{
    /// <summary>True when a chat can be asked now: the settings are complete and no permission
    /// stands in the way (<see cref="Permission"/> is granted, or there is no sandbox host).</summary>
    public bool Usable { get; init; }

    /// <summary>True when there are AI settings and they are complete.</summary>
    public bool Configured { get; init; }

    /// <summary>Where the settings in use come from: "install", "settings" or "none".</summary>
    public string Source { get; init; }

    /// <summary>The names of the settings that are missing or not workable (Protocol, Endpoint,
    /// Model, ApiKey, UpstreamHost), in a fixed order; empty when <see cref="Configured"/>.</summary>
    public IReadOnlyList<string> Missing { get; init; }

    /// <summary>The hands' availability code (e.g. AiHandsAvailable, AiHandsPreparing,
    /// AiHandsNoSandboxHost), so the client can enable the hands controls or explain why not.</summary>
    public string Hands { get; init; }

    /// <summary>The Windows administrator's permission for the AI on this computer: "granted",
    /// "needed" or "unknown" (<see cref="AiPermissions"/>); null where there is no sandbox host and
    /// so nothing to grant.</summary>
    public string Permission { get; init; }

    /// <summary>The status from the settings in use, the hands' availability and the permission's state.</summary>
    /// <param name="settings">The settings in use; null counts as none.</param>
    /// <param name="hands">The hands' availability; null counts as no sandbox host.</param>
    /// <param name="permission">What <see cref="AiPermissions.Of(IAgentHands, IAgentHandsSetup)"/> answered.</param>
    public static AiStatus Of(AiSettingsSnapshot settings, AgentHandsAvailability hands, string permission)
    {
        var config = settings?.Config;
        IReadOnlyList<string> missing = config is null
            ? new[] { nameof(AiConfig.Protocol), nameof(AiConfig.Endpoint), nameof(AiConfig.Model), nameof(AiConfig.ApiKey), nameof(AiConfig.UpstreamHost) }
            : config.MissingKeys();
        var configured = missing.Count == 0;
        return new AiStatus
        {
            Usable = configured && (permission is null || permission == AiPermissions.Granted),
            Configured = configured,
            Source = settings?.Source switch
            {
                AiSettingsSource.Install => "install",
                AiSettingsSource.Settings => "settings",
                _ => "none",
            },
            Missing = missing,
            Hands = (hands ?? AgentHandsAvailability.NoSandboxHost).Code,
            Permission = permission,
        };
    }

    /// <summary>
    /// Whether a host, as an endpoint names it, is this computer, judged by the name alone with no
    /// look-up: <c>localhost</c> or a name under <c>.localhost</c>, a loopback address (IPv6 with or
    /// without brackets), or this computer's own name. A provider there is reached directly, never
    /// through a proxy.
    /// </summary>
    public static bool IsThisComputerByName(string host)
    {
        var name = host?.Trim().TrimEnd('.');
        if (string.IsNullOrEmpty(name)) return false;
        if (name.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)) return true;

        var literal = name.StartsWith('[') && name.EndsWith(']') ? name[1..^1] : name;
        if (IPAddress.TryParse(literal, out var address))
        {
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            return IPAddress.IsLoopback(address);
        }

        if (name.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return true;
        try
        {
            return name.Equals(Dns.GetHostName(), StringComparison.OrdinalIgnoreCase);
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
