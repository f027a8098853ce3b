using System.Collections.Concurrent;
using System.Diagnostics;

namespace SyleMex_webservice.Common;

/// <summary>
/// A file's entry in a cache of indexes built in the background (the line index, the CSV strip): the pass that is running or
/// ran last, the failure an unchanged file is not scanned again for, and when the entry was last used.
/// </summary>
internal abstract class FileScanEntry
{
    public readonly string Key;
    public readonly object Gate = new();

    /// The pass that is running or ran last; replaced under <see cref="Gate"/>.
    public volatile Task Pass = Task.CompletedTask;

    /// Why the last pass failed, and the file as it was then: an unchanged file is not scanned again.
    public Exception Failure;
    public long FailedLength;
    public DateTime FailedWriteUtc;

    public long LastUsed;

    protected FileScanEntry(string key) => Key = key;

    /// <summary>
    /// Starts <paramref name="pass"/> unless one is running or <paramref name="isCurrent"/> (asked under the gate) says the index
    /// already covers the file as it is. A file unchanged since its last pass failed is not tried again: the failure is thrown instead.
    /// </summary>
    public void StartIfStale(long length, DateTime writeUtc, Func<bool> isCurrent, Action pass)
    {
        lock (Gate)
        {
            if (!Pass.IsCompleted)
            {
                return;
            }
            if (Failure is not null)
            {
                if (FailedLength == length && FailedWriteUtc == writeUtc)
                {
                    throw new IOException(Failure.Message, Failure);
                }
                Failure = null;
            }
            if (isCurrent())
            {
                return;
            }
            Pass = Task.Run(pass);
        }
    }

    /// <summary>
    /// The entry of <paramref name="key"/>, made by <paramref name="create"/> when there is none, marked as used now. When the cache
    /// holds more than <paramref name="maxEntries"/>, the least recently used idle entry goes; one whose pass still runs stays.
    /// </summary>
    public static T Use<T>(ConcurrentDictionary<string, T> cache, string key, Func<string, T> create, int maxEntries)
        where T : FileScanEntry
    {
        var entry = cache.GetOrAdd(key, create);
        Volatile.Write(ref entry.LastUsed, Stopwatch.GetTimestamp());
        if (cache.Count > maxEntries)
        {
            T oldest = null;
            foreach (var candidate in cache.Values)
            {
                if (candidate != entry && candidate.Pass.IsCompleted
                    && (oldest is null || Volatile.Read(ref candidate.LastUsed) < Volatile.Read(ref oldest.LastUsed)))
                {
                    oldest = candidate;
                }
            }
            if (oldest is not null)
            {
                cache.TryRemove(new KeyValuePair<string, T>(oldest.Key, oldest));
            }
        }
        return entry;
    }
}
