using System.Collections.Generic;

namespace SyleMex.AppUpdate;

/// <summary>
/// The <c>Update</c> settings section: the update servers and how HiNC looks for updates.
/// </summary>
public sealed class AppUpdateConfig
{
    /// <summary>The update servers by name (<c>Update:Servers:{name}</c>). Those of the lowest priority are tried
    /// first, in a random order among themselves (<see cref="UpdateServer.InAttemptOrder"/>).</summary>
    public Dictionary<string, UpdateServerConfig>? Servers { get; set; }

    /// <summary>Which versions are offered: <see cref="UpdateTrack.Stable"/> ones only, or the previews too
    /// (<see cref="UpdateTrack.Latest"/>).</summary>
    public UpdateTrack Track { get; set; } = UpdateTrack.Stable;

    /// <summary>Whether HiNC looks for updates by itself: when it starts and every
    /// <see cref="CheckIntervalMinutes"/>.</summary>
    public bool Scan { get; set; } = true;

    /// <summary>Minutes between two looks for updates; 0 or less looks only when HiNC starts.</summary>
    public int CheckIntervalMinutes { get; set; } = 360;
}

/// <summary>One update server (<c>Update:Servers:{name}</c>).</summary>
public sealed class UpdateServerConfig
{
    /// <summary>An http(s) address, or a folder (local or a network share) holding the versions table
    /// (<c>hinc-versions.json</c>) and the release files.</summary>
    public string? Url { get; set; }

    /// <summary>The order the servers are tried in: lowest first.</summary>
    public int Priority { get; set; }
}
