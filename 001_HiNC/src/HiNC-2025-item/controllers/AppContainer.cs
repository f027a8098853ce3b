using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using SyleMex_webservice.Ai;

namespace SyleMex.AiHands;

/// <summary>
/// The Windows-facing half of the AI hands: the AppContainer profile that isolates the AI's shell,
/// and the paths the grants for the Admin directory walk.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class AppContainerProfile
{
    /// <summary>Every profile HiNC creates starts with this; <see cref="NameFor"/> is the rest: 12 lowercase hex characters of a SHA-256 of the normalized
    /// Admin directory, stable across runs.</summary>
    public const string NamePrefix = "HiNC.AiHands.";
    /// <summary>The SID of the internetClient capability.</summary>
    public const string InternetClientCapability = "S-1-15-3-1";

    /// <summary>Absolute, windows separators, trimmed of a trailing separator, uppercased with the invariant culture (NTFS is case-insensitive).
    /// Null, empty and not fully qualified folders are refused.</summary>
    public static string NormalizeAdmin(string? adminDirectory)
    {
        if (string.IsNullOrWhiteSpace(adminDirectory) || !Path.IsPathFullyQualified(adminDirectory))
            throw new ArgumentException(
                $"The Admin directory must be a fully qualified folder; \"{adminDirectory}\" is not.",
                nameof(adminDirectory));
        // Slashes are turned into backslashes before GetFullPath so both separators normalize
        // alike.
        var forwardSlashed = adminDirectory.Contains('/') ? adminDirectory.Replace('/', '\\') : adminDirectory;
        var full = Path.GetFullPath(forwardSlashed);
        // Uppercasing makes spellings that differ only in case, like c:/Admin/ and C:\ADMIN, the
        // same string, hence the same profile name.
        return Path.TrimEndingDirectorySeparator(full).ToUpperInvariant();
    }

    /// <summary>The profile name for an Admin directory, from its normalization (<see cref="NormalizeAdmin"/>).</summary>
    public static string NameFor(string adminDirectory)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(NormalizeAdmin(adminDirectory)));
        // Six bytes of the hash give 12 hex characters; ToHexString is uppercase, so they are
        // lowercased.
        return NamePrefix + Convert.ToHexString(bytes, 0, 6).ToLowerInvariant();
    }

    /// <summary>The profile's SID, derived from the name alone.</summary>
    public static string DeriveSid(string name)
    {
        var hr = AiHandsNative.DeriveAppContainerSidFromAppContainerName(name, out var handle);
        if (hr != 0)
            throw new Win32Exception(hr, $"DeriveAppContainerSidFromAppContainerName(\"{name}\") failed (0x{hr:X8}).");
        return AiHandsNative.SidToString(handle, AiHandsNative.FreeSid);
    }

    /// <summary>The container's SID, the profile created where absent, and whether this call created it.</summary>
    public static string CreateOrOpen(string name, string adminDirectory, out bool created)
    {
        var hr = AiHandsNative.CreateAppContainerProfile(
            name, "HiNC AI hands", $"The sandbox of HiNC's AI assistant for the Admin directory {adminDirectory}",
            IntPtr.Zero, 0, out var handle);
        if (hr == 0)
        {
            created = true;
            return AiHandsNative.SidToString(handle, AiHandsNative.FreeSid);
        }
        if (hr != unchecked((int)0x800700B7)) // ERROR_ALREADY_EXISTS -- the only expected failure; anything else is reported, not swallowed.
            throw new Win32Exception(hr, $"CreateAppContainerProfile(\"{name}\") failed (0x{hr:X8}).");
        created = false;
        // An existing profile's SID is derived from the name alone, so it equals the one creation
        // returned.
        return DeriveSid(name);
    }

    /// <summary>Deletes the profile; the HRESULT of the deletion.</summary>
    public static int Delete(string name) => AiHandsNative.DeleteAppContainerProfile(name);

    /// <summary>Whether the profile's folder under %LOCALAPPDATA%\Packages exists.</summary>
    public static bool FolderExists(string name)
        => Directory.Exists(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", name));

    /// <summary>The container's folder, by its SID. The buffer the call returns is freed either way.</summary>
    public static string FolderPath(string sid)
    {
        var hr = AiHandsNative.GetAppContainerFolderPath(sid, out var folder);
        if (hr != 0)
            throw new Win32Exception(hr, $"GetAppContainerFolderPath({sid}) failed (0x{hr:X8}).");
        try
        {
            return Marshal.PtrToStringUni(folder)!;
        }
        finally
        {
            // The buffer is freed even when the conversion throws.
            AiHandsNative.CoTaskMemFree(folder);
        }
    }

    /// <summary>Every proper ancestor of the Admin directory, deepest first, down to the filesystem root.</summary>
    public static IReadOnlyList<string> Ancestors(string adminDirectory)
    {
        // Ancestors keep the caller's case, not the uppercase of NormalizeAdmin; C:\HiNC\Admin
        // gives C:\HiNC, then C:\.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(NormalizeAdminKeepCase(adminDirectory)));
        var list = new List<string>();
        // The loop ends at the root, whose Parent is null, so the root is the last entry.
        for (var parent = Directory.GetParent(full); parent is not null; parent = parent.Parent)
            list.Add(parent.FullName);
        return list;
    }

    /// <summary>The Admin directory with the caller's spelling kept, after <see cref="NormalizeAdmin"/> has refused the same inputs it does.</summary>
    private static string NormalizeAdminKeepCase(string adminDirectory)
    {
        // Called for its refusals alone: it throws the same ArgumentException for null, blank or
        // relative input.
        NormalizeAdmin(adminDirectory);
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(adminDirectory.Replace('/', '\\')));
    }
}

/// <summary>
/// Where and how the AI's git is looked for.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class GitSearch
{
    /// <summary>HiNC's MinGit folder.</summary>
    public required string MinGitFolder { init; get; }
    /// <summary><c>HiNC:AiHandsOnlyHincGitForTest</c>: look only in the MinGit folder, as if no other git existed.</summary>
    public bool OnlyHinc { init; get; }
    /// <summary>Reads an environment variable; the process's own unless replaced.</summary>
    public Func<string, string?> Environment { init; get; } = System.Environment.GetEnvironmentVariable;
    /// <summary>Git for Windows's install folder, from the registry; replaceable for tests.</summary>
    public Func<bool, string?> GitForWindowsInstallPath { init; get; } = GitLocator.ReadGitForWindowsInstallPath;
    /// <summary>One candidate's version, null when it is not git; replaceable for tests.</summary>
    public Func<string, string?> ReadVersion { init; get; } = GitLocator.ReadVersion;
}

/// <summary>One git.exe the walk found: its state, the folder to hand the AI, and the folder HiNC grants the right to read.</summary>
public sealed record GitFound(AgentGitState State, string CmdFolder, string ToolRoot);
