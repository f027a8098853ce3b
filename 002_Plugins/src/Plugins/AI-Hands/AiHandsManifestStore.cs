using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;

namespace SyleMex.AiHands;

/// <summary>
///     Reads and writes the AI hands' record, manifest.json, in the folder it
///     lives in. Writes go through a lock file and a rename, so two writers
///     can't tear it; a read never sees half a write.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class AiHandsManifestStore
{
    public AiHandsManifestStore(string folder) => Folder = folder;

    /// <summary>
    ///     The folder whose manifest.json this is.
    /// </summary>
    public string Folder { get; }

    /// <summary>
    ///     How long a writer waits for another one to release the lock.
    /// </summary>
    public static readonly TimeSpan LockWait = TimeSpan.FromSeconds(20);

    /// <summary>
    ///     The manifest.json this reads and writes.
    /// </summary>
    public string FilePath => Path.Combine(Folder, "manifest.json");

    /// <summary>
    ///     The manifest as it is now; one never written is empty.
    /// </summary>
    public AiHandsManifest Read() => Update(m => m, false, false);

    /// <summary>
    ///     Reads the manifest, applies <paramref name="change" /> (which may
    ///     throw to refuse) and writes it back — one lock for all three, so
    ///     no other writer lands in between.
    /// </summary>
    public T Update<T>(Func<AiHandsManifest, T> change, bool write = true,
        bool createIfMissing = true, TimeSpan? lockWait = null)
    {
        if (!Directory.Exists(Folder))
        {
            // Without a folder and not asked to create one, nothing is written.
            if (!createIfMissing)
                return change(new AiHandsManifest());

            Directory.CreateDirectory(Folder);
        }

        using FileStream _ = TakeLock(lockWait ?? LockWait);

        // Read passes write = false but still takes the lock, so a read waits for a writer.
        AiHandsManifest manifest = Load();
        // If change throws, nothing is saved and the lock is still released.
        T result = change(manifest);
        if (write)
            Save(manifest);

        return result;
    }

    private AiHandsManifest Load()
    {
        if (!File.Exists(FilePath))
            return new AiHandsManifest();

        string json = File.ReadAllText(FilePath);
        // An empty file, or a JSON null, reads as an empty manifest.
        return string.IsNullOrWhiteSpace(json)
            ? new AiHandsManifest()
            : System.Text.Json.JsonSerializer.Deserialize(json, AiHandsManifestJson.Default.AiHandsManifest)
              ?? new AiHandsManifest();
    }

    private void Save(AiHandsManifest manifest)
    {
        string json = System.Text.Json.JsonSerializer.Serialize(
            manifest, AiHandsManifestJson.Default.AiHandsManifest);

        // One fixed temp name; only the lock holder writes it.
        string temp = FilePath + ".tmp";
        File.WriteAllText(temp, json);
        // The overwriting rename swaps the whole file in one step, so a reader finds the old or
        // the new content.
        File.Move(temp, FilePath, true);
    }

    /// <summary>
    ///     The lock a writer keeps while it has the file, as long as it keeps
    ///     the handle. Each writer may be another process, so an open handle
    ///     with no sharing lets the kernel decide. It lives in Folder.
    /// </summary>
    private FileStream TakeLock(TimeSpan wait)
    {
        string path = Path.Combine(Folder, "manifest.lock");
        Stopwatch clock = Stopwatch.StartNew();

        while (true)
        {
            try
            {
                // FileShare.None makes a second open fail with IOException while the handle lives.
                // OpenOrCreate leaves the lock file in place between writers.
                return new FileStream(
                    path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.None);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // It is retried every 50 ms until wait runs out (20 s by default). It then throws
                // with the last error inside.
                if (clock.Elapsed >= wait)
                    throw new TimeoutException(
                        $"The AI hands' record {FilePath} stayed locked for {wait.TotalSeconds:0.#} s.", ex);

                Thread.Sleep(50);
            }
        }
    }
}
