using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SyleMex.AiHands;

/// <summary>
/// Handing a hand back: removing the container's SID from the folders it was given, and
/// deleting the container profile itself.
/// </summary>
[SupportedOSPlatform("windows")]
public static partial class AiHandsRemoval
{
    public sealed record Report(
        string Name,
        IReadOnlyList<string> Leftovers,
        bool MissingAdmin,
        int DeleteResult,
        TimeSpan Elapsed)
    {
        public bool Complete => Leftovers.Count == 0 && !MissingAdmin;

        public string? Problem =>
            Complete ? null
            : !MissingAdmin
                ? $"{Leftovers.Count} item(s) still name the SID (the user cannot change them): {string.Join("; ", Leftovers.Take(10))}"
                : "The Admin directory was not there: if it moved, the container's entries moved with it (icacls <its new place> /remove *<SID>); if it is on a drive that is not connected, it is tried again.";
    }

    public static Report RemoveProfile(ManifestProfile profile, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var unreached = new List<string>();
        var missingAdmin = false;
        foreach (var folder in new[] { profile.Admin }.Concat(profile.ToolFolders)
                     .Where(f => !string.IsNullOrEmpty(f)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var report = AclTools.RemoveTree(folder!, profile.Sid, cancellationToken);
            if (report.RootMissing && string.Equals(folder, profile.Admin, StringComparison.OrdinalIgnoreCase))
                missingAdmin = true;
            unreached.AddRange(report.Unreached);
        }
        var deleteResult = AppContainerProfile.Delete(profile.Name);
        return new Report(profile.Name, unreached, missingAdmin, deleteResult, stopwatch.Elapsed);
    }

    /// <summary>
    /// Takes a profile back when no owner and no live claim holds it and no other live process
    /// is already removing it; the outcome is written back to the manifest afterwards.
    /// </summary>
    public static Report? TakeBack(
        AiHandsManifestStore store, string name, ManifestClaim me, CancellationToken cancellationToken)
    {
        var profile = store.Update(model =>
        {
            var current = model.Profile(name);
            if (current is null) return null;
            current.Claims.RemoveAll(c => !c.IsAlive());
            if (current.Owners.Count > 0 || current.Claims.Count > 0) return null;
            if (current.RemovingBy is not null && !current.RemovingBy.Is(me) && current.RemovingBy.IsAlive()) return null;
            // A profile already marked pendingCleanup keeps that state.
            if (current.State != "pendingCleanup")
                current.State = "removing";
            current.RemovingBy = me;
            return current.Copy();
        });
        if (profile is null) return null;
        Report report;
        try
        {
            report = RemoveProfile(profile, cancellationToken);
        }
        catch
        {
            store.Update(model =>
            {
                var current = model.Profile(name);
                if (current is not null && current.RemovingBy?.Is(me) == true)
                    current.RemovingBy = null;
                return 0;
            });
            throw;
        }
        store.Update(model =>
        {
            var current = model.Profile(name);
            if (current is null || current.RemovingBy?.Is(me) != true) return 0;
            current.RemovingBy = null;
            if (report.Complete && current.Owners.Count == 0 && current.Claims.Count == 0)
                model.Profiles.Remove(current);
            else
                current.RemovalProblem = report.Problem;
            return 0;
        });
        return report;
    }

    /// <summary>
    /// The cleanup run's job: every profile left pendingCleanup or removing is taken back where
    /// possible, and what happened is appended to cleanup.log in the record folder. Returns 0
    /// when nothing is left, 1 otherwise.
    /// </summary>
    public static int RunCleanup(string recordFolder)
    {
        var store = new AiHandsManifestStore(recordFolder);
        var logFile = Path.Combine(recordFolder, "cleanup.log");
        void Log(string line)
        {
            try { File.AppendAllText(logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}"); }
            catch (IOException) { }
        }
        Log($"cleanup started (process {Environment.ProcessId}).");
        var problems = 0;
        try
        {
            var me = ManifestClaim.OfThisProcess("cleanup");
            foreach (var name in store.Read().Profiles
                         .Where(p => p.State is "pendingCleanup" or "removing")
                         .Select(p => p.Name).ToList())
            {
                var report = TakeBack(store, name, me, CancellationToken.None);
                if (report is null)
                {
                    Log(name + ": left alone (in use, or another process is taking it back).");
                    continue;
                }
                Log($"{name}: taken back in {report.Elapsed.TotalSeconds:0.0} s; profile deleted 0x{report.DeleteResult:X8}; {(report.Complete ? "nothing left" : report.Problem)}");
                if (!report.Complete) problems++;
            }
        }
        catch (Exception error)
        {
            problems++;
            Log($"cleanup failed: {error}");
        }
        Log("cleanup ended (" + (problems == 0 ? "nothing left" : problems + " problem(s)") + ").");
        DeleteOwnCopyLater();
        return problems == 0 ? 0 : 1;
    }

    /// <summary>
    /// When this process runs from a RalroTra-AiHands-cleanup-* folder under Temp, a detached
    /// command waits a few seconds and then deletes that folder; any other location is left
    /// untouched.
    /// </summary>
    private static void DeleteOwnCopyLater()
    {
        var directory = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        if (!Path.GetFileName(directory).StartsWith("RalroTra-AiHands-cleanup-", StringComparison.OrdinalIgnoreCase)
            || !AclTools.IsUnder(Path.GetTempPath(), directory)) return;
        try
        {
            var cmd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
            AiHandsNative.StartDetached($"\"{cmd}\" /d /c ping -n 4 127.0.0.1 >nul & rd /s /q \"{directory}\"", Path.GetTempPath());
        }
        catch (Exception) { }
    }
}
