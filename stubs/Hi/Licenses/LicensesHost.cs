// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
// The licence server is not here: the Sentinel probe and the start gate always refuse, and the choice of a licence
// source only chooses which of the refusing sources answers. No setting, date, key or test passes it.
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace Hi.Licenses;

/// <summary>The <c>HiNC:LicenseSource</c> setting.</summary>
public enum LicenseSourceSetting
{
    /// <summary>Not set: the source follows the servers, the hi-key and the channel.</summary>
    Auto,
    /// <summary>The cloud licence.</summary>
    Cloud,
    /// <summary>The local Sentinel key.</summary>
    Sentinel,
}

/// <summary>The licence source chosen for a start.</summary>
public enum LicenseSourceKind
{
    /// <summary>No cloud: the local Sentinel key licenses, through its start gate.</summary>
    None,
    /// <summary>The cloud lease client.</summary>
    Cloud,
    /// <summary>The cloud is asked for, but no licence server is configured.</summary>
    Unavailable,
}

/// <summary>What a probe of the Sentinel key answered.</summary>
/// <param name="Granted">Whether the key granted the licence.</param>
/// <param name="HiApiStatus">The status of the HiAPI feature's login; -1 when not reached.</param>
/// <param name="SubstituteStatus">The status of the substitute feature's login; -1 when not reached.</param>
public sealed record SentinelProbeResult(bool Granted, int HiApiStatus, int SubstituteStatus);

/// <summary>The licence source chosen for a start, and why.</summary>
public sealed class LicenseSourceDecision
{
    /// <summary>The source chosen.</summary>
    public LicenseSourceKind Source { get; init; }

    /// <summary>Why, in a phrase for the log.</summary>
    public string Reason { get; init; } = "";

    /// <summary>A setting that is not followed, in a sentence; null when there is none.</summary>
    public string? Warning { get; init; }

    /// <summary>Whether the Sentinel key was probed and refused on the way to the choice.</summary>
    public bool SentinelRefused { get; init; }

    /// <summary>The Sentinel probe's answer, when it was probed.</summary>
    public SentinelProbeResult? Probe { get; init; }
}

public static partial class LicenseSourceChoice
{
    /// <summary>The file whose presence in the program folder says the program ships with a hi-key.</summary>
    public const string HiKeyFileName = "hi.key";

    /// <summary>The <c>HiNC:LicenseSource</c> setting read: blank is <see cref="LicenseSourceSetting.Auto"/>; a value
    /// that is not Auto, Cloud or Sentinel is read as Auto, with <paramref name="problem"/> saying so.</summary>
    public static LicenseSourceSetting ParseSetting(string? value, ref string? problem)
    {
        if (string.IsNullOrWhiteSpace(value))
            return LicenseSourceSetting.Auto;
        if (Enum.TryParse(value.Trim(), ignoreCase: true, out LicenseSourceSetting setting)
            && Enum.IsDefined(setting) && !int.TryParse(value, out _))
            return setting;
        problem = $"HiNC:LicenseSource = \"{value}\" is not Auto, Cloud or Sentinel; it is read as Auto.";
        return LicenseSourceSetting.Auto;
    }

    /// <summary>Whether the program folder <paramref name="programDirectory"/> holds the hi-key file.</summary>
    public static bool HiKeyPresent(string programDirectory) =>
        !string.IsNullOrEmpty(programDirectory) && File.Exists(Path.Combine(programDirectory, HiKeyFileName));

    /// <summary>Probes the Sentinel key: no key is reached in this stand-in, and the probe is refused.</summary>
    public static SentinelProbeResult ProbeSentinel() => new(false, -1, -1);

    /// <summary>
    /// Chooses the licence source. The setting is followed where it names one; otherwise a restart into the cloud
    /// sign-in page and the cloud channel choose the cloud, a hi-key the Sentinel key, and configured cloud servers
    /// the cloud once the Sentinel key has refused. The cloud without a server is <see cref="LicenseSourceKind.Unavailable"/>.
    /// </summary>
    public static LicenseSourceDecision Decide(LicenseSourceSetting setting, string? rawSetting, bool hasServers,
        bool hiKeyPresent, bool cloudChannel, bool restartedByCloud, Func<SentinelProbeResult> probeSentinel)
    {
        ArgumentNullException.ThrowIfNull(probeSentinel);
        LicenseSourceDecision Cloud(string reason, string? warning = null, SentinelProbeResult? probe = null) => new()
        {
            Source = hasServers ? LicenseSourceKind.Cloud : LicenseSourceKind.Unavailable,
            Reason = hasServers ? reason : reason + ", but no cloud licence server is configured",
            Warning = warning,
            SentinelRefused = probe is { Granted: false },
            Probe = probe,
        };

        switch (setting)
        {
            case LicenseSourceSetting.Sentinel:
                return new()
                {
                    Source = LicenseSourceKind.None,
                    Reason = "HiNC:LicenseSource is Sentinel",
                    Warning = hasServers ? "Cloud:Servers are configured, but HiNC:LicenseSource = Sentinel: they are not used." : null,
                };
            case LicenseSourceSetting.Cloud:
                return Cloud($"HiNC:LicenseSource is {rawSetting?.Trim() ?? "Cloud"}");
        }

        if (restartedByCloud)
            return Cloud("HiNC was restarted to its cloud sign-in page");
        if (cloudChannel)
            return Cloud("this HiNC is of the cloud channel");
        if (hiKeyPresent)
            return new() { Source = LicenseSourceKind.None, Reason = "the program ships with a hi-key" };
        if (!hasServers)
            return new() { Source = LicenseSourceKind.None, Reason = "no cloud licence server is configured" };

        SentinelProbeResult probe = probeSentinel();
        if (probe.Granted)
            return new() { Source = LicenseSourceKind.None, Reason = "the Sentinel key answered", Probe = probe };
        return Cloud(string.Create(CultureInfo.InvariantCulture,
            $"the Sentinel key refused (HiAPI {probe.HiApiStatus}, substitute {probe.SubstituteStatus}) and cloud licence servers are configured"),
            probe: probe);
    }
}

/// <summary>The Sentinel key as the licence dialog shows it.</summary>
public sealed class SentinelKeyInfo
{
    /// <summary>Whether a key was found.</summary>
    public bool Found { get; init; }

    /// <summary>What was found, in a sentence.</summary>
    public string? Message { get; init; }

    /// <summary>Reads the key: none is reached in this stand-in.</summary>
    public static SentinelKeyInfo Read() => new()
    {
        Found = false,
        Message = "No Sentinel key is reached: this build's licence is a stand-in that refuses.",
    };
}

/// <summary>The state of the Sentinel runtime (the licence manager) on this computer.</summary>
/// <param name="Installed">Whether the licence manager is there.</param>
/// <param name="Path">Where it was looked for.</param>
public sealed record SentinelRuntimeState(bool Installed, string Path);

/// <summary>What a start gate gives the Sentinel refusal: the facts of the start and the ways to tell the operator.</summary>
public sealed class SentinelStartParts
{
    /// <summary>Whether HiNC runs from its installation.</summary>
    public bool Installed { get; init; }

    /// <summary>Whether an operator sits at an interactive desktop.</summary>
    public bool Desktop { get; init; }

    /// <summary>Whether the standard output goes to a file or a pipe.</summary>
    public bool OutputCaptured { get; init; }

    /// <summary>Probes the Sentinel key.</summary>
    public Func<SentinelProbeResult> Probe { get; init; } = LicenseSourceChoice.ProbeSentinel;

    /// <summary>Reads the state of the Sentinel runtime.</summary>
    public Func<SentinelRuntimeState>? ReadRuntime { get; init; }

    /// <summary>The language the notice is written for.</summary>
    public CultureInfo Culture { get; init; } = CultureInfo.InvariantCulture;

    /// <summary>The licence update page the notice offers; null when there is none.</summary>
    public string? UpdatePageUrl { get; init; }

    /// <summary>Writes a line to the console and the log.</summary>
    public Action<LogLevel, string>? Report { get; init; }

    /// <summary>Shows the notice and answers whether the operator wants its page opened.</summary>
    public Func<SentinelRefusalNotice, bool>? Ask { get; init; }

    /// <summary>Opens a page in the browser.</summary>
    public Action<string>? OpenPage { get; init; }
}

/// <summary>
/// The notice of a start the Sentinel licence refuses, and the start gate that gives it. In this stand-in the gate
/// always refuses.
/// </summary>
public sealed class SentinelRefusalNotice
{
    /// <summary>Where the Sentinel licence manager is installed on Windows.</summary>
    public static string LicenseManagerPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System), "hasplms.exe");

    /// <summary>The notice's title.</summary>
    public string Title { get; init; } = "HiNC";

    /// <summary>The notice's text.</summary>
    public string Message { get; init; } = "";

    /// <summary>The page the notice offers to open; null when there is none.</summary>
    public string? PageUrl { get; init; }

    /// <summary>Whether the Sentinel licence manager is at <paramref name="path"/>.</summary>
    public static SentinelRuntimeState ReadRuntimeState(string path) =>
        new(!string.IsNullOrEmpty(path) && File.Exists(path), path);

    /// <summary>
    /// The start gate: probes the key, reports the refusal to the console and the log and, when an operator sits at
    /// the desktop of an installed HiNC, shows it and opens the update page if asked. Returns whether HiNC may
    /// start: never, in this stand-in.
    /// </summary>
    public static bool PassAtStart(SentinelStartParts parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        SentinelProbeResult probe;
        try
        {
            probe = parts.Probe();
        }
        catch (Exception e)
        {
            parts.Report?.Invoke(LogLevel.Error, $"The Sentinel probe failed ({e.Message}): it counts as refused.");
            probe = new SentinelProbeResult(false, -1, -1);
        }
        SentinelRuntimeState? runtime = parts.ReadRuntime?.Invoke();

        string runtimeText = runtime is null ? "" : runtime.Installed
            ? $" The licence manager is installed ({runtime.Path})."
            : $" The licence manager is not installed ({runtime.Path}).";
        var notice = new SentinelRefusalNotice
        {
            Message = string.Create(CultureInfo.InvariantCulture,
                $"HiNC cannot start: its Sentinel licence refused (HiAPI status {probe.HiApiStatus}, substitute status {probe.SubstituteStatus}).") +
                runtimeText + (parts.UpdatePageUrl is null ? "" : " Open the licence update page?"),
            PageUrl = parts.UpdatePageUrl,
        };
        parts.Report?.Invoke(LogLevel.Critical, notice.Message);

        if (parts.Installed && parts.Desktop && !parts.OutputCaptured && parts.Ask is { } ask
            && ask(notice) && notice.PageUrl is { } page)
            parts.OpenPage?.Invoke(page);

        // The stand-in's licence refuses, whatever the probe said.
        return false;
    }
}
