using System.Diagnostics;
using Microsoft.Win32;
using SyleMex_webservice.Ai;

namespace SyleMex.AiHands;

/// <summary>
/// Where the AI's git is: HiNC's own MinGit first, then Git for Windows as installed for the machine or the user, then
/// any git.exe on the PATH. Each find is a <see cref="GitFound"/> whose state names its kind: <c>hinc</c>,
/// <c>gitForWindows</c> or <c>path</c>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class GitLocator
{
    /// <summary>How long <c>git --version</c> may take.</summary>
    public static readonly TimeSpan VersionTimeout = TimeSpan.FromSeconds(10);

    private const string GitForWindowsKey = @"SOFTWARE\GitForWindows";

    /// <summary>HiNC's MinGit folder: beside the installation's versions (Velopack's root folder), so an update keeps it;
    /// without one, in the program folder.</summary>
    public static string MinGitFolderOf(string? rootAppDirectory, string programFolder) =>
        Path.Combine(string.IsNullOrWhiteSpace(rootAppDirectory) ? programFolder : rootAppDirectory, "MinGit");

    /// <summary>The git.exe of a git folder: its <c>cmd\git.exe</c>.</summary>
    public static string GitExeOf(string gitFolder) => Path.Combine(gitFolder, "cmd", "git.exe");

    /// <summary>Git for Windows's install folder as its installer recorded it, for the machine or, with
    /// <paramref name="currentUser"/>, for this user alone; null where there is none.</summary>
    public static string? ReadGitForWindowsInstallPath(bool currentUser)
    {
        try
        {
            using var hive = RegistryKey.OpenBaseKey(currentUser ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hive.OpenSubKey(GitForWindowsKey);
            return key?.GetValue("InstallPath") as string is { Length: > 0 } path ? path : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>What <c>git --version</c> says of the program (e.g. <c>2.47.1.windows.1</c>); null when it is not
    /// there, does not start, or is not git.</summary>
    public static string? ReadVersion(string gitExe)
    {
        if (!File.Exists(gitExe)) return null;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(gitExe, "--version")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            if (process is null) return null;
            var output = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(VersionTimeout))
            {
                try { process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
                return null;
            }
            const string prefix = "git version ";
            var text = output.Result.Trim();
            return process.ExitCode == 0 && text.StartsWith(prefix, StringComparison.Ordinal) ? text[prefix.Length..].Trim() : null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Every git that answers <c>git --version</c>, best first: HiNC's MinGit, then (unless
    /// <see cref="GitSearch.OnlyHinc"/>) Git for Windows for the machine and for the user, then the PATH's. A git.exe
    /// that is there but does not answer goes to <paramref name="problems"/>.</summary>
    public static IEnumerable<GitFound> Found(GitSearch search, List<string> problems)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (exe, kind, root) in Candidates(search))
        {
            string full;
            try { full = Path.GetFullPath(exe); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
            if (!seen.Add(full) || !File.Exists(full)) continue;
            var version = search.ReadVersion(full);
            if (version is null)
            {
                problems.Add($"{full} ({kind}) does not answer git --version.");
                continue;
            }
            yield return new GitFound(new AgentGitState(true, full, version, kind), Path.GetDirectoryName(full)!, root);
        }
    }

    /// <summary>No git: the state names where HiNC's MinGit would be.</summary>
    public static GitFound NotFound(GitSearch search) =>
        new(new AgentGitState(false, GitExeOf(search.MinGitFolder), null, null),
            Path.GetDirectoryName(GitExeOf(search.MinGitFolder))!, search.MinGitFolder);

    private static IEnumerable<(string Exe, string Kind, string Root)> Candidates(GitSearch search)
    {
        yield return (GitExeOf(search.MinGitFolder), "hinc", search.MinGitFolder);
        if (search.OnlyHinc) yield break;
        foreach (var currentUser in new[] { false, true })
            if (search.GitForWindowsInstallPath(currentUser) is { } installed)
                yield return (GitExeOf(installed), "gitForWindows", Path.TrimEndingDirectorySeparator(installed));
        foreach (var entry in (search.Environment("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var folder = entry.Trim('"');
            if (folder.Length == 0 || !Path.IsPathFullyQualified(folder)) continue;
            yield return (Path.Combine(folder, "git.exe"), "path", ToolRootOf(folder));
        }
    }

    /// <summary>The folder a container must read for a git on the PATH: the installation's top for Git for Windows's
    /// <c>cmd</c>, <c>bin</c> or <c>mingw64\bin</c>, else the folder itself.</summary>
    public static string ToolRootOf(string folder)
    {
        var full = Path.TrimEndingDirectorySeparator(folder);
        var name = Path.GetFileName(full);
        var parent = Path.GetDirectoryName(full);
        if (parent is null) return full;
        if (name.Equals("cmd", StringComparison.OrdinalIgnoreCase)) return parent;
        if (name.Equals("bin", StringComparison.OrdinalIgnoreCase))
        {
            if (File.Exists(GitExeOf(parent))) return parent;
            var top = Path.GetDirectoryName(parent);
            if (Path.GetFileName(parent).Equals("mingw64", StringComparison.OrdinalIgnoreCase) && top is not null && File.Exists(GitExeOf(top)))
                return top;
        }
        return full;
    }
}
