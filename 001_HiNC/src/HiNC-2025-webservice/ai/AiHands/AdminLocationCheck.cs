using System.Runtime.InteropServices;
using Hi.Common.PathUtils;
using SyleMex_webservice.Common;
using Microsoft.Win32.SafeHandles;

namespace SyleMex.AiHands;

/// <summary>Checks the path roots the AI's hands would be given: none may be the top of a drive, or lead to
/// one, and none may hold one of the protected places.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class AdminLocationCheck
{
    /// <summary>A path root that is a top of a drive, or leads to one.</summary>
    public const string DriveRootCode = "PathRootIsDriveRoot";

    private const uint FileReadAttributes = 0x80;
    private const uint FileFlagBackupSemantics = 0x02000000;
    private const uint VolumeNameDos = 0;
    private const uint VolumeNameGuid = 1;
    private const string UncPrefix = @"\\?\UNC\";
    private const string LongPathPrefix = @"\\?\";

    /// <summary><c>CreateFileW</c> — only to open a folder's handle, to ask Windows what it really is:
    /// neither <c>File.Exists</c> nor <c>GetFileAttributesW</c> looks through a symbolic link.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, FileShare share,
        nint security, FileMode mode, uint flags, nint template);

    /// <summary><c>GetFinalPathNameByHandleW</c> — the folder's real home, its links followed.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(
        SafeFileHandle file, System.Text.StringBuilder path, uint length, uint flags);

    /// <summary>The places a path root must not hold, each with the code that reports it.</summary>
    public static IReadOnlyList<PathRootsStartup.ProtectedPlace> HandsPlaces(
        string? operatorSettingsFile, string? manifestFolder)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A known folder can be redirected away from the profile, so Documents and Desktop are
        // checked both where Windows says they are and under the profile itself.
        var places = new List<PathRootsStartup.ProtectedPlace>
        {
            Place("PathRootHoldsDocuments", "the Documents folder",
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
            Place("PathRootHoldsDocuments", "the Documents folder",
                string.IsNullOrEmpty(home) ? null : Path.Combine(home, "Documents")),
            Place("PathRootHoldsDesktop", "the Desktop",
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
            Place("PathRootHoldsDesktop", "the Desktop",
                string.IsNullOrEmpty(home) ? null : Path.Combine(home, "Desktop")),
            Place("PathRootHoldsAppData", "the roaming application data folder (%APPDATA%)",
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)),
            Place("PathRootHoldsStartup", "the Startup folder",
                Environment.GetFolderPath(Environment.SpecialFolder.Startup)),
            Place("PathRootHoldsHandsRecord", "the record of the AI's hands", manifestFolder),
            Place("PathRootHoldsOperatorSettings", "the folder of the operator's settings file",
                string.IsNullOrEmpty(operatorSettingsFile)
                    ? null : Path.GetDirectoryName(Path.GetFullPath(operatorSettingsFile))),
        };
        return places;
    }

    private static PathRootsStartup.ProtectedPlace Place(string code, string what, string? directory) =>
        new(code, "AiHands-Location--" + code, what, directory!);

    /// <summary>The problems with the path roots of <paramref name="policy"/>: a root that is, or leads to,
    /// the top of a drive, and a root that holds one of the <paramref name="places"/>.</summary>
    public static IReadOnlyList<Problem> Check(PathPolicy policy, IEnumerable<PathRootsStartup.ProtectedPlace> places)
    {
        var problems = new List<Problem>();
        foreach (var root in policy.Roots)
        {
            // A root that names a drive top is reported as written. Only otherwise are its links
            // followed, and a root that resolves to a drive top is reported with where it leads.
            if (IsDriveTop(root.Directory))
                problems.Add(new Problem(root.Directory, DriveRootCode, null));
            else
            {
                var final = FinalPath(root.Directory);
                if (final != null && IsDriveTop(final))
                    problems.Add(new Problem(root.Directory, DriveRootCode, final));
            }
        }
        // Places whose directory is unknown (no profile, no manifest folder, no settings file) are
        // left out rather than compared.
        foreach (var finding in PathRootsStartup.Check(
            policy, places.Where(p => !string.IsNullOrEmpty(p.Directory))))
        {
            // A root is reported once for each code, however many of the places carrying it it holds.
            if (!problems.Any(p => p.Root == finding.Root.Directory && p.Code == finding.Place.Code))
                problems.Add(new Problem(finding.Root.Directory, finding.Place.Code, finding.Place.Directory));
        }
        return problems;
    }

    /// <summary>The problems with one folder, checked as a policy with that folder as its only root.</summary>
    public static IReadOnlyList<Problem> CheckToolFolder(
        string folder, IEnumerable<PathRootsStartup.ProtectedPlace> places) =>
        Check(new PathPolicy(new[] { new PathRoot(Path.GetFullPath(folder), false) }), places);

    private static bool IsDriveTop(string folder)
    {
        // Case is ignored, so `c:\` matches its root `C:\`. `D:\data` has root `D:\` and is not a
        // top. A relative path has no root and never counts.
        var drive = Path.GetPathRoot(folder);
        return !string.IsNullOrEmpty(drive)
            && string.Equals(
                Path.TrimEndingDirectorySeparator(drive), Path.TrimEndingDirectorySeparator(folder),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Where a folder really is — <c>null</c> when it cannot be looked at.</summary>
    public static string? FinalPath(string folder)
    {
        // Backup semantics is what lets CreateFileW open a directory. Only attribute access is
        // asked for, and every share mode is granted, so others' opens of the folder are not
        // refused.
        using var handle = CreateFileW(folder, FileReadAttributes,
            FileShare.Read | FileShare.Write | FileShare.Delete, 0, FileMode.Open,
            FileFlagBackupSemantics, 0);
        if (handle.IsInvalid)
            return null;
        // The DOS name first, without its long-path prefix; failing that, the name through the volume's GUID.
        foreach (var flags in new uint[] { VolumeNameDos, VolumeNameGuid })
        {
            var buffer = new System.Text.StringBuilder(1024);
            var length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, flags);
            // On success the length leaves out the terminating null. When the buffer is too small,
            // it is the size needed, at least the capacity, so that name is passed over and the
            // next flag is tried.
            if (length != 0 && length < buffer.Capacity)
            {
                var path = buffer.ToString();
                if (flags == VolumeNameDos)
                {
                    if (path.StartsWith(UncPrefix, StringComparison.OrdinalIgnoreCase))
                        return $@"\\{path[8..]}";
                    if (path.StartsWith(LongPathPrefix, StringComparison.Ordinal))
                        return path[4..];
                }
                return path;
            }
        }
        // Null when neither name could be had; Check then goes by the path as written.
        return null;
    }

    /// <summary>One path root and why the AI's hands cannot be built with it.</summary>
    public sealed record Problem(string Root, string Code, string? Place)
    {
        /// <summary>One sentence about it.</summary>
        public string Message =>
            Code == DriveRootCode
                ? $@"Path root {Root} is the top of a drive"
                  + $"{(Place == null ? "" : $" (it leads to {Place})")}: the AI's hands are not built, since the"
                  + $" container would be given the whole drive. Give HiNC a folder of its own"
                  + " (ProxyConfig:AdminDirectory, Paths:ExtraRoots) and restart."
                : $"Path root {Root} holds {Place} ({Code}): the AI's hands are not built, since through HiNC the"
                  + $" agent reaches every path root. Give HiNC a folder of its own"
                  + " (ProxyConfig:AdminDirectory, Paths:ExtraRoots) that does not hold it, and restart.";
    }
}
