using Hi.Common.PathUtils;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace SyleMex_webservice.Common;

/// <summary>
/// Reading <c>Paths:ExtraRoots</c> as <see cref="PathRoot"/>s, and refusing to run
/// while one of them takes in a folder no root may hold. The settings
/// files sit in the folder the program is started from and the admin folder may be
/// named in them, so allowing them under a root would make an unwatched settings file
/// and let the login gate be switched off. Turning the gate off therefore lifts the
/// refusal.
/// </summary>
public static class PathRootsStartup
{
    /// <summary>The exit code a refused start uses; the installer reads it as "refuse".</summary>
    public const int RefusedExitCode = 78;

    /// <summary>
    /// Read as an array of folder paths; a plain string under this key is reported and never
    /// becomes a root.
    /// </summary>
    public const string ExtraRootsKey = "Paths:ExtraRoots";

    /// <summary>
    /// The program policy: the admin folder, then each <c>Paths:ExtraRoots</c> entry in
    /// file order. The admin folder is first because on a 'console launcher' install the
    /// administration folder contains the program folder, and the roots are matched
    /// longest first. A root that is not a usable absolute folder is left out and
    /// returned in <paramref name="problems"/>.
    /// </summary>
    public static PathPolicy ReadPathPolicy(IConfiguration configuration, string adminDirectory, List<string> problems)
    {
        var roots = new List<PathRoot>();
        // A blank admin folder gives no root and is not reported as a problem.
        if (!string.IsNullOrWhiteSpace(adminDirectory))
            AddRoot(roots, adminDirectory, "ProxyConfig:AdminDirectory", problems);

        var section = configuration.GetSection(ExtraRootsKey);
        // A scalar value means the key was written as one string, not an array; it is reported and
        // turned into no root.
        if (!string.IsNullOrWhiteSpace(section.Value))
        {
            problems.Add(
                $"Setting {ExtraRootsKey} = \"{section.Value}\" is not read: {ExtraRootsKey} is an array of folder paths " +
                $"([\"D:/NC\", \"E:/Projects\"]).");
        }
        foreach (var item in section.GetChildren())
        {
            // A child without a value is a nested object or array; it is reported and skipped, and
            // later entries are still read.
            if (item.Value is null)
            {
                problems.Add(
                    $"Setting {ExtraRootsKey}:{item.Key} is not a folder path and is not read; {ExtraRootsKey} is an array of folder paths.");
                continue;
            }
            AddRoot(roots, item.Value, $"{ExtraRootsKey}:{item.Key}", problems);
        }
        return new PathPolicy(roots);
    }

    private static void AddRoot(List<PathRoot> roots, string directory, string setting, List<string> problems)
    {
        // Only the exception types listed in the filter become a problem entry; any other escapes
        // and ends the whole read.
        try
        {
            // A blank entry skips GetFullPath and is handed to PathRoot as it stands.
            roots.Add(new PathRoot(string.IsNullOrWhiteSpace(directory) ? directory : System.IO.Path.GetFullPath(directory), false));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.IO.PathTooLongException or System.Security.SecurityException)
        {
            problems.Add($"Setting {setting} = \"{directory}\" is not a folder HiNC can use as a path root and is left out: {ex.Message}");
        }
    }

    /// <summary>
    /// The protected places, as they are resolved at a given start. The folder the
    /// executable runs from is checked against the two a 'console launcher' install can
    /// move apart: a root holding where the program's files sit is refused like one
    /// holding where its settings are read from.
    /// </summary>
    public static IReadOnlyList<ProtectedPlace> ProtectedPlaces(string contentRoot)
    {
        // The order here is the order Check reports in. The two program-folder entries share a
        // code, so a root holding both is reported once. The second has a null folder when the
        // base directory is the content root.
        return new[]
        {
            new ProtectedPlace("PathRootHoldsUserProfile", "PathRoots-Check--HoldsUserProfile", "the user's profile folder", System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile)),
            new ProtectedPlace("PathRootHoldsProgramFolder", "PathRoots-Check--HoldsProgramFolder", "the program's folder", contentRoot),
            new ProtectedPlace("PathRootHoldsProgramFolder", "PathRoots-Check--HoldsProgramFolder", "the folder the program's files are in",
                SameFolder(System.AppContext.BaseDirectory, contentRoot) ? null : System.AppContext.BaseDirectory),
            new ProtectedPlace("PathRootHoldsSettingsFolder", "PathRoots-Check--HoldsSettingsFolder", "the folder of HiNC's settings files", System.IO.Directory.GetCurrentDirectory()),
            new ProtectedPlace("PathRootHoldsInstallFolder", "PathRoots-Check--HoldsInstallFolder", "the folder HiNC is installed in", Program.InstallRootDirectory),
        };
    }

    private static bool SameFolder(string a, string b)
    {
        // Either side empty counts as different, so the base directory stays a separate place.
        // Trailing separators are trimmed, so "C:\App\" equals "C:\App". Case is ignored only on
        // Windows.
        return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b)
            && string.Equals(
                System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(a)),
                System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(b)),
                RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>
    /// Every protected place each configured root takes in, in place order and then root
    /// order, each root and place code once.
    /// </summary>
    public static IReadOnlyList<Finding> Check(PathPolicy policy, IEnumerable<ProtectedPlace> places)
    {
        var findings = new List<Finding>();
        foreach (var place in places)
        {
            foreach (var root in policy.RootsHolding(place.Directory))
            {
                // Roots are matched by reference and places by code: a root that takes in both
                // program-folder places gives one finding, not two.
                if (findings.Any(f => ReferenceEquals(f.Root, root) && f.Place.Code == place.Code))
                    continue;
                findings.Add(new Finding(place, root));
            }
        }
        return findings;
    }

    /// <summary>
    /// Logs each finding; unless the login gate is on, it also goes to the 'in-product
    /// alert' queue. Raises InvalidOperationException when there is one and the gate is
    /// on. The caller lets that propagate so the 'console launcher' shows it in its
    /// startup-error window.
    /// </summary>
    public static void Apply(IReadOnlyList<Finding> findings, bool gateOn, ILogger logger, HostNotices notices)
    {
        foreach (var f in findings)
        {
            // With the gate on, findings are logged but not queued, because the start is refused
            // below anyway.
            if (gateOn)
                logger.LogCritical("[{Id}] {Message} This instance has its login gate on (Auth:Enabled), so it does not start with such a root.", f.Place.Id, f.Message);
            else
            {
                logger.LogWarning("[{Id}] {Message}", f.Place.Id, f.Message);
                notices.Add(f.Place.Code, f.Message, new { FolderPath = f.Root.Directory, PlacePath = f.Place.Directory });
            }
        }
        // The throw comes after every finding is logged, so the log lists them all and not only
        // the first.
        if (gateOn && findings.Count > 0)
            throw new System.InvalidOperationException(
                $"HiNC does not start: {findings.Count} path root(s) take in a folder no root may hold while the login gate is on. " +
                string.Join(" ", findings.Select(f => $"[{f.Place.Id}] {f.Message}")));
    }

    /// <summary>
    /// Stops a start when the process-wide policy is not the one the settings state:
    /// every file HiNC reads or writes is judged by it, so an instance would not keep to
    /// the folders its settings name. A host reaches
    /// this when something read a file through HiNC before it called Program.BuildApp,
    /// which fixes the policy before the settings are read; a host that has to set the
    /// policy itself calls PathPolicy.Configure at its very start. The log line carries
    /// the same reason the startup-error window shows, because that window covers an exit
    /// of any code.
    /// </summary>
    public static void RefuseUnlessProcessWide(bool isProcessWide, PathPolicy processPolicy, PathPolicy settingsPolicy, ILogger logger)
    {
        // Nothing is logged when the process-wide policy is the settings' one.
        if (isProcessWide)
            return;
        var reason =
            $"HiNC does not start: the path policy of this process was fixed before HiNC read its settings and is not the one they state. " +
            $"The process's policy: {processPolicy}. The settings' policy: {settingsPolicy} (ProxyConfig:AdminDirectory, then each entry of {ExtraRootsKey}). " +
            $"Every file HiNC reads or writes is held to the process's policy, so this instance would not keep to the folders its settings name. " +
            $"A host that wraps HiNC's web service calls Program.BuildApp before it reads or writes any file through HiNC; " +
            $"a host that has to set the policy itself calls PathPolicy.Configure at its very start, with the same roots in the same order as the settings state them.";
        // Logged before the throw, so the reason is in the log whatever the caller does with the
        // exception.
        logger.LogCritical("[PathRoots-Check--PolicyFixedBeforeStart] {Message}", reason);
        throw new System.InvalidOperationException(reason);
    }

    /// <summary>
    /// Directory is null for a place that needs no separate check.
    /// </summary>
    public sealed record ProtectedPlace(string Code, string Id, string What, string? Directory);

    public sealed record Finding(ProtectedPlace Place, PathRoot Root)
    {
        /// <summary>
        /// The text names both the root and the place so the admin can see which setting to change.
        /// </summary>
        public string Message =>
            $"Path root {Root.Directory} takes in {Place.What} ({Place.Directory}): whatever this HiNC serves -- its pages, a script, a program that calls its API -- can read and write there. " +
            $"Give HiNC a folder of its own: set ProxyConfig:AdminDirectory, or the entry of {ExtraRootsKey}, to a folder that does not hold it, and restart.";
    }
}
