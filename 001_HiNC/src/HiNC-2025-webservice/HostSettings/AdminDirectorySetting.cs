using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Hi.Common.PathUtils;
using Hi.HiNcKits;
using SyleMex.AppUpdate;
using SyleMex_webservice.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SyleMex.HostSettings;

/// <summary>
/// Checks, probes and locates the setting that names HiNC's administrative directory.
/// </summary>
public static class AdminDirectorySetting
{
    /// <summary>The configuration key of the administrative directory.</summary>
    public const string Key = "ProxyConfig:AdminDirectory";

    public const string NotInstalled = "AdminDirectoryNotInstalled";

    public const string SetByLaunch = "AdminDirectorySetByLaunch";

    public const string AdminOnly = "AdminDirectoryAdminOnly";

    /// <summary>The settings file of one station in the data directory.</summary>
    public static string StationSettingsFile(string dataDirectory, string environmentName) =>
        Path.Combine(dataDirectory, $"appsettings.local.{environmentName}.json");

    /// <summary>
    /// Where the administrative directory's value comes from: if the configuration provider that sets it
    /// last is not a file, the value is set outside any settings file and there is no file to write;
    /// otherwise the file is this station's own settings file if it exists, else the shared local one.
    /// </summary>
    public static AdminDirectorySource FindSource(
        IConfigurationRoot configuration, string dataDirectory, string environmentName)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);

        // The last provider that sets the key wins.
        IConfigurationProvider? supplier = configuration.Providers.Reverse().FirstOrDefault(provider =>
            provider.TryGet(Key, out _));
        // A null supplier means no provider sets the key. It falls through to a file, so a write
        // can add the key. A non-file provider (environment, command line) that sets it last would
        // override any file written.
        if (supplier is not null and not FileConfigurationProvider)
            return new AdminDirectorySource(true, null);

        string own = StationSettingsFile(dataDirectory, environmentName);
        return new AdminDirectorySource(
            false,
            File.Exists(own) ? own : Path.Combine(dataDirectory, "appsettings.local.json"));
    }

    /// <summary>True if the two denote the same folder (ignoring case on Windows).</summary>
    public static bool SamePath(string? left, string? right)
    {
        // Null or empty never matches, not even when both are empty.
        if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
            return false;
        try
        {
            // GetFullPath resolves relative paths against the current directory. Trimming makes
            // "D:\a\" equal "D:\a", and a root keeps its separator.
            return string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks a requested administrative directory: a full path HiNC can use, not a network share of this
    /// computer (<see cref="IsShareOfThisComputer"/>), not holding a protected place, and not inside the
    /// installation. Returns null and the normalized path when the folder is acceptable; writing is
    /// probed separately (<see cref="ProbeWritable"/>).
    /// </summary>
    public static AdminDirectoryRefusal? CheckFolder(
        string? requested, IEnumerable<PathRootsStartup.ProtectedPlace>? places, string installRoot,
        out string? fullPath)
    {
        // fullPath stays null on every refusal. Only an accepted folder gives it out.
        fullPath = null;

        string full = requested?.Trim() ?? "";
        // "C:Admin" and "\Admin" are not fully qualified and are refused like a relative name.
        if (string.IsNullOrEmpty(full) || !Path.IsPathFullyQualified(full))
        {
            return new AdminDirectoryRefusal(
                "AdminDirectoryNotFullPath",
                "Write the folder's full path: a drive and a folder (D:\\HiNC-Admin), or a network share " +
                    @"(\\server\share\HiNC-Admin).",
                new { path = full });
        }
        string noTrailing;
        PathRoot root;
        try
        {
            // GetFullPath folds `C:\a\..\b` into `C:\b`.
            noTrailing = Path.TrimEndingDirectorySeparator(Path.GetFullPath(full));
            root = new PathRoot(noTrailing, false);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException
                                               or System.Security.SecurityException)
        {
            return new AdminDirectoryRefusal(
                "AdminDirectoryNotUsable",
                $"{full} is not a folder HiNC can use: {e.Message}",
                new { path = full });
        }
        // This is a policy whose only root is the requested folder. The Projects test and the
        // protected-places check both use it.
        var one = new PathPolicy([root]);

        // The folder must be able to hold HiNC's Projects folder.
        if (!one.TryResolveUnder(noTrailing, "Projects", PathAccess.Use, out _, out PathRefusal refusal)
            && refusal == PathRefusal.InvalidName)
        {
            return new AdminDirectoryRefusal(
                "AdminDirectoryNotUsable",
                $"{full} is not a folder HiNC can use: {PathRefusalUtil.Describe(refusal, full)}",
                new { path = full });
        }

        if (IsShareOfThisComputer(noTrailing, out string? shareHost))
        {
            return new AdminDirectoryRefusal(
                "AdminDirectoryShareOfThisComputer",
                $@"{noTrailing} is a network share of this computer ({shareHost}), by which HiNC cannot tell " +
                    "which of this computer's folders it is. Write the folder's own path on this computer " +
                    @"(D:\HiNC-Admin).",
                new { path = noTrailing, host = shareHost });
        }

        // Only the first finding is reported.
        PathRootsStartup.Finding? clash = PathRootsStartup.Check(
                one, places ?? Array.Empty<PathRootsStartup.ProtectedPlace>())
            .FirstOrDefault();
        if (clash is not null)
        {
            string place = Path.TrimEndingDirectorySeparator(clash.Place.Directory ?? "");
            return new AdminDirectoryRefusal(
                "AdminDirectoryHoldsProtectedFolder",
                $"{noTrailing} takes in {clash.Place.What} ({place}): whatever HiNC serves could read and " +
                    "write there, and with sign-in on HiNC would not start. Choose a folder that does not " +
                    "hold it.",
                new { path = noTrailing, code = clash.Place.Code, place });
        }

        // An update replaces the installation folder and an uninstall deletes it.
        if (LiesIn(noTrailing, installRoot))
        {
            return new AdminDirectoryRefusal(
                "AdminDirectoryInsideInstall",
                $"{noTrailing} lies in the folder HiNC is installed in ({installRoot}), which an update " +
                    "replaces and an uninstall deletes. Choose a folder outside it.",
                new { path = noTrailing, installRoot });
        }

        fullPath = noTrailing;
        return null;
    }

    /// <summary>
    /// True for a UNC path <paramref name="fullPath"/> whose host addresses this computer;
    /// <paramref name="host"/> is the host part of any UNC path.
    /// </summary>
    public static bool IsShareOfThisComputer(string fullPath, out string? host)
    {
        host = null;
        // The device forms \\?\ and \\.\ are not examined, so \\?\UNC\host\share is not taken as a
        // share.
        if (string.IsNullOrEmpty(fullPath) || !fullPath.StartsWith(@"\\", StringComparison.Ordinal) ||
            fullPath.StartsWith(@"\\?\", StringComparison.Ordinal) || fullPath.StartsWith(@"\\.\", StringComparison.Ordinal))
            return false;
        int next = fullPath.IndexOf('\\', 2);
        // "\\server\share\x" gives "server", and "\\server" alone gives "server". host is set even
        // when the answer is false.
        host = next < 0 ? fullPath[2..] : fullPath[2..next];
        return AddressesThisComputer(host);
    }

    /// <summary>
    /// True if <paramref name="host"/> is localhost, one of this computer's own names, or an address of one
    /// of its network interfaces (directly or as resolved by DNS within a short wait).
    /// </summary>
    public static bool AddressesThisComputer(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return false;
        // A trailing dot of a fully qualified DNS name is dropped: "host." becomes "host".
        string named = host.Trim().TrimEnd('.');

        // An IPv6 address written as a '.ipv6-literal.net' name: a dash for each colon, an 's' for the scope's '%'
        if (named.EndsWith(".ipv6-literal.net", StringComparison.OrdinalIgnoreCase))
        {
            // An example: "fe80--1s4.ipv6-literal.net" becomes "fe80::1%4". Hex digits hold no
            // 's', so every 's' replaced is the scope mark.
            named = named[..^".ipv6-literal.net".Length].Replace('-', ':').Replace('s', '%');
        }

        if (string.Equals(named, "localhost", StringComparison.OrdinalIgnoreCase))
            return true;

        foreach (string own in OwnNames())
        {
            if (string.Equals(named, own, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // A literal address is compared directly and never sent to DNS.
        if (IPAddress.TryParse(named, out IPAddress? literal))
            return IsOwnAddress(literal);

        try
        {
            // A name that gives no answer within the wait is not taken as this computer's
            Task<IPAddress[]> asked = Dns.GetHostAddressesAsync(named);
            // A timeout makes Wait return false, and the lookup goes on unobserved. A failed
            // lookup surfaces from Wait as AggregateException, caught below.
            return asked.Wait(ResolveWait) && asked.Result.Any(IsOwnAddress);
        }
        catch (Exception e) when (e is AggregateException or SocketException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>The computer's own names.</summary>
    private static IEnumerable<string> OwnNames()
    {
        // The machine name goes in first, so the list has a name even if every later call throws.
        var names = new List<string> { Environment.MachineName };
        try
        {
            names.Add(Dns.GetHostName());

            var properties = IPGlobalProperties.GetIPGlobalProperties();
            names.Add(properties.HostName);
            if (!string.IsNullOrEmpty(properties.DomainName))
                names.Add(properties.HostName + "." + properties.DomainName);
        }
        catch (Exception e) when (e is SocketException or NetworkInformationException)
        {
            // The machine name alone remains
        }
        return names.Where(name => !string.IsNullOrEmpty(name));
    }

    /// <summary>
    /// True for a loopback or unspecified address, or one of this computer's network interfaces' unicast
    /// addresses; an IPv6 link-local address without a scope matches such an address on any interface.
    /// </summary>
    private static bool IsOwnAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();

        if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
            return true;

        // ScopeId 0 means the address names no interface.
        bool unzonedLinkLocal = address.AddressFamily == AddressFamily.InterNetworkV6
            && address.IsIPv6LinkLocal && address.ScopeId == 0;
        try
        {
            // && binds tighter than ||, so this reads: equal addresses, or (unzoned link-local and
            // the interface address is link-local and equal once rebuilt from its bytes).
            // Rebuilding drops the interface's scope id, so fe80::1 matches fe80::1%12.
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses)
                .Any(unicast => unicast.Address.Equals(address)
                    || unzonedLinkLocal && unicast.Address.IsIPv6LinkLocal
                    && new IPAddress(unicast.Address.GetAddressBytes()).Equals(address));
        }
        catch (Exception e) when (e is NetworkInformationException or SocketException)
        {
            return false;
        }
    }

    /// <summary>True if <paramref name="directory"/> is <paramref name="folder"/> or lies under it.</summary>
    public static bool LiesIn(string directory, string folder)
    {
        if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(folder))
            return false;
        try
        {
            return new PathPolicy([new PathRoot(Path.GetFullPath(folder), false)]).RootsHolding(directory).Count > 0;
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// The outermost of the folder and its ancestors that does not exist, or <c>null</c> when the folder
    /// exists.
    /// </summary>
    private static string? OutermostMissing(string fullPath)
    {
        string? outermost = null;
        // This walks up while the path is missing. It stops at the first existing ancestor, or at
        // the root where GetDirectoryName gives null. Example: with D:\A present, D:\A\B\C gives
        // D:\A\B.
        for (string? probe = fullPath; !string.IsNullOrEmpty(probe) && !Path.Exists(probe);
             probe = Path.GetDirectoryName(probe))
        {
            outermost = probe;
        }
        return outermost;
    }

    /// <summary>
    /// Tests that HiNC can make and write the folder by creating it and writing and deleting a probe file
    /// in it. <paramref name="madeFrom"/> is the outermost folder this made; on failure the folders it made
    /// are removed again and it is null. Null when the probe passed.
    /// </summary>
    public static AdminDirectoryRefusal? ProbeWritable(string fullPath, out string? madeFrom)
    {
        ArgumentException.ThrowIfNullOrEmpty(fullPath);
        madeFrom = null;
        try
        {
            // This is taken before CreateDirectory so it names only what this call is about to
            // make. It is null when the folder already exists.
            madeFrom = OutermostMissing(fullPath);
            Directory.CreateDirectory(fullPath);
            // The unique name keeps two probes apart and never overwrites an existing file.
            string probe = Path.Combine(fullPath, $".hinc-write-probe-{Guid.NewGuid():N}");
            File.WriteAllBytes(probe, ReadOnlySpan<byte>.Empty);
            File.Delete(probe);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
                                               or NotSupportedException or System.Security.SecurityException)
        {
            // With madeFrom null (the folder existed) nothing is removed. Only empty folders go,
            // so a folder still holding an undeleted probe stays.
            RemoveMade(fullPath, madeFrom);
            madeFrom = null;
            return new AdminDirectoryRefusal(
                "AdminDirectoryNotWritable",
                $"HiNC cannot make or write the folder {fullPath}: {e.Message}",
                new { path = fullPath, error = e.Message });
        }
    }

    /// <summary>
    /// Removes the empty folders from <paramref name="fullPath"/> up to and including
    /// <paramref name="madeFrom"/>, stopping there.
    /// </summary>
    public static void RemoveMade(string? fullPath, string? madeFrom)
    {
        if (string.IsNullOrEmpty(fullPath) || string.IsNullOrEmpty(madeFrom))
            return;
        for (string? probe = fullPath; !string.IsNullOrEmpty(probe); probe = Path.GetDirectoryName(probe))
        {
            RemoveIfEmpty(probe);
            // The test comes after the removal, so madeFrom itself is removed, and the walk stops
            // there rather than climbing further.
            if (SamePath(probe, madeFrom))
                return;
        }
    }

    /// <summary>Deletes <paramref name="directory"/> if it is there and empty.</summary>
    private static void RemoveIfEmpty(string directory)
    {
        try
        {
            // A folder that holds anything is never deleted. Directory.Delete here is not
            // recursive.
            if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
                Directory.Delete(directory);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
                                               or NotSupportedException or System.Security.SecurityException)
        {
            // The folder stays
        }
    }

    /// <summary>
    /// The value the file at <paramref name="settingsFile"/> names for the administrative directory,
    /// made full against <paramref name="baseDirectory"/>, or null if the file is absent, unreadable, or
    /// names none.
    /// </summary>
    public static string? SavedDirectory(string? settingsFile, string baseDirectory)
    {
        try
        {
            if (string.IsNullOrEmpty(settingsFile) || !File.Exists(settingsFile))
                return null;
            if (!SettingsLayout.TryReadSetting(File.ReadAllText(settingsFile), Key, out string? value)
                || string.IsNullOrWhiteSpace(value))
                return null;
            // A relative value is resolved against baseDirectory: "Admin" with "D:\Data" gives
            // "D:\Data\Admin". A base that is not fully qualified throws ArgumentException and
            // yields null.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(value, baseDirectory));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
                                               or NotSupportedException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>The administrative directory of a station's next start: from its own file if that names one, else from the shared local file.</summary>
    public static string? NextStartDirectory(string dataDirectory, string environmentName)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        string own = StationSettingsFile(dataDirectory, environmentName);
        // Once the own file names the key, the shared file is not read. This holds even when the
        // own value comes out null.
        if (Names(own))
            return SavedDirectory(own, dataDirectory);
        return SavedDirectory(Path.Combine(dataDirectory, "appsettings.local.json"), dataDirectory);
    }

    /// <summary>True if the settings file at <paramref name="settingsFile"/> exists and sets an administrative directory.</summary>
    private static bool Names(string settingsFile)
    {
        try
        {
            return File.Exists(settingsFile)
                && SettingsLayout.TryReadSetting(File.ReadAllText(settingsFile), Key, out _);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
                                               or NotSupportedException or System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>The comment above the key the post writes, which names the version that wrote it.</summary>
    public static string CommentOf(string productVersion, bool aboveTemplate = true) =>
        $"Set by an administrator in the page (Preference, Admin Folder) of HiNC {productVersion}; taken when HiNC starts.\n" +
        (aboveTemplate
            ? "Nothing was moved: the folder named before keeps its projects. Change the keys here: the \"ProxyConfig\"\nexample further down, uncommented as well, would write a key twice, and HiNC does not start on such a file."
            : "Nothing was moved: the folder named before keeps its projects.");

    /// <summary>AddressesThisComputer's wait on DNS.</summary>
    private static readonly TimeSpan ResolveWait = TimeSpan.FromSeconds(2);
}

/// <summary>
/// Stops HiNC and starts it again so that it takes up settings saved in the page.
/// </summary>
public static class SettingsRestart
{
    /// <summary>True once a restart has been ordered.</summary>
    public static bool Pending { get; private set; }

    /// <summary>
    /// Marks a restart as pending and stops HiNC after <paramref name="delay"/>.
    /// </summary>
    public static void StopForRestart(IHostApplicationLifetime lifetime, TimeSpan delay)
    {
        ArgumentNullException.ThrowIfNull(lifetime);
        // This is set before the stop is scheduled and never cleared.
        Pending = true;
        // This is not awaited. The delay lets the answer to the request go out before the host
        // stops.
        _ = Task.Delay(delay).ContinueWith(_ => lifetime.StopApplication(), TaskScheduler.Default);
    }

    /// <summary>Starts HiNC again; on failure reports that it has to be started by hand.</summary>
    public static void Restart()
    {
        try
        {
            // pid may be null. It then prints as empty.
            int? pid = AppInstall.StartAgain(AppInstall.SettingsRestartArgs);
            Console.WriteLine(
                $" HiNC restarts (PID {pid}) to take up the settings saved in the page.");
        }
        catch (Exception e)
        {
            // Every failure ends here, and nothing is thrown to the caller.
            AppInstall.WriteServiceLineWithoutHost(LogLevel.Error,
                $"HiNC could not restart itself to take up the settings saved in the page " +
                $"({e.GetType().Name}: {e.Message}); start it again by hand. The saved settings are taken then.");
        }
    }
}
