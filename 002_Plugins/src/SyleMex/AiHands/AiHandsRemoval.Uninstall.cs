namespace SyleMex.AiHands;

/// <summary>
/// Before an uninstall: the installation's profiles are marked for cleanup, and the helper's copy that takes them
/// back is started, since the program folder goes away with the uninstall.
/// </summary>
public static partial class AiHandsRemoval
{
    /// <summary>How the folder of the helper's cleanup copy under Temp begins; the copy deletes that folder when done.</summary>
    public const string CleanupCopyPrefix = "RalroTra-AiHands-cleanup-";

    /// <summary>
    /// Velopack's hook before an uninstall: drops this installation's ownership of the profiles in the manifest, marks
    /// every profile no installation owns any longer pendingCleanup, and starts the helper's cleanup copy to take them
    /// back. What happens goes to <paramref name="log"/>; nothing is thrown, so the uninstall goes on whatever happens.
    /// </summary>
    /// <param name="helperFolder">The folder of HiNC-AiHands.exe in this installation.</param>
    /// <param name="programFolder">This installation's program folder, the first part of its owner keys.</param>
    /// <param name="store">The manifest.</param>
    /// <param name="log">Where each line of what happened goes.</param>
    public static void OnBeforeUninstall(string helperFolder, string programFolder, AiHandsManifestStore store,
        Action<string> log)
    {
        IReadOnlyList<string> marked;
        try
        {
            marked = MarkForCleanup(store, programFolder);
        }
        catch (Exception error)
        {
            log($"AI hands: the record {store.FilePath} could not be marked for cleanup ({error.Message}); the container profiles stay until a HiNC takes them back.");
            return;
        }
        if (marked.Count == 0)
        {
            log("AI hands: no container profile is left to take back.");
            return;
        }
        log($"AI hands: {marked.Count} container profile(s) marked for cleanup: {string.Join(", ", marked)}.");
        try
        {
            var pid = StartCleanupCopy(helperFolder, store.Folder, out var copyFolder);
            log($"AI hands: the cleanup runs from {copyFolder} (process {pid}); it writes cleanup.log in {store.Folder}.");
        }
        catch (Exception error)
        {
            log($"AI hands: the cleanup could not be started ({error.Message}); the profiles stay marked, and the next HiNC that turns its AI on or off takes them back.");
        }
    }

    /// <summary>
    /// Drops the owners of this installation (those beginning with <paramref name="programFolder"/> and '|', see
    /// AiHandsHost.InstanceKeyOf) from every profile, and marks pendingCleanup every profile that no installation owns
    /// any longer. A manifest folder that is not there is left so. Returns the names marked.
    /// </summary>
    public static IReadOnlyList<string> MarkForCleanup(AiHandsManifestStore store, string programFolder)
    {
        var prefix = (Path.TrimEndingDirectorySeparator(programFolder ?? "") + "|").ToUpperInvariant();
        return store.Update<IReadOnlyList<string>>(model =>
        {
            var marked = new List<string>();
            foreach (var profile in model.Profiles)
            {
                profile.Owners.RemoveAll(owner => owner.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                if (profile.Owners.Count > 0) continue; // another installation still uses it
                profile.State = "pendingCleanup";
                marked.Add(profile.Name);
            }
            return marked;
        }, write: true, createIfMissing: false);
    }

    /// <summary>
    /// Copies the helper's folder to a new <see cref="CleanupCopyPrefix"/> folder under Temp and starts the copy,
    /// detached, with <see cref="HandsHelperCommand.CleanupSwitch"/> and the record folder. Returns the copy's process id.
    /// </summary>
    /// <exception cref="FileNotFoundException">The helper is not in <paramref name="helperFolder"/>.</exception>
    public static int StartCleanupCopy(string helperFolder, string recordFolder, out string copyFolder)
    {
        var exe = Path.Combine(helperFolder, HandsHelperCommand.ExeName);
        if (!File.Exists(exe))
            throw new FileNotFoundException($"The hands' helper {exe} is not there.", exe);
        copyFolder = Path.Combine(Path.GetTempPath(), CleanupCopyPrefix + Guid.NewGuid().ToString("N")[..12]);
        try
        {
            CopyTree(helperFolder, copyFolder);
            var copy = Path.Combine(copyFolder, HandsHelperCommand.ExeName);
            return AiHandsNative.StartDetached(
                $"\"{copy}\" {HandsHelperCommand.CleanupSwitch} \"{Path.TrimEndingDirectorySeparator(Path.GetFullPath(recordFolder))}\"",
                copyFolder);
        }
        catch
        {
            try { Directory.Delete(copyFolder, true); }
            catch (Exception) { }
            throw;
        }
    }

    private static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }
}
