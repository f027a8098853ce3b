using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace SyleMex_webservice.Common;

/// <summary>
/// A sparse checkpoint of a line index: line <see cref="Line"/> (0-based, counted from the content start, after any byte-order mark)
/// begins at byte <see cref="Offset"/>.
/// </summary>
internal readonly record struct LineCheckpoint(long Line, long Offset);

/// <summary>
/// Line index over text files that may be large or still growing, so that any window of lines can be read without reading the file up
/// to it.
///
/// <list type="bullet">
/// <item>Lines end at a LINE FEED; a CARRIAGE RETURN in front of it is not part of the line's text. A UTF-8 byte-order mark at the start
///   is not content.</item>
/// <item>Every <see cref="CheckpointEvery"/> lines the index keeps a <see cref="LineCheckpoint"/>; a window is read from the checkpoint in
///   front of it.</item>
/// <item>Indexing runs in the background, one pass per file at a time. A pass over a large file publishes what it has every
///   <see cref="PublishEveryBytes"/>, so windows near the start are answered while the rest is still read.</item>
/// <item>Each request compares the file's length and last write time with what the index saw. A file that only grew, and still has the
///   bytes the index ended on (<see cref="TextLineSnapshot.TailProbe"/>), is indexed on from where the index stopped; any other change
///   starts the index anew under a new <see cref="TextLineSnapshot.Generation"/>, so a client can tell that its line numbers are stale.</item>
/// <item>A line's text is clipped to <see cref="MaxLineKiB"/> KiB at a character boundary, as <see cref="TextLinePatch"/> clips the old
///   text it compares, so a line shown in a window can be named as old text in a patch.</item>
/// </list>
/// </summary>
public sealed class TextLineIndexService
{
    /// <summary>Lines from one checkpoint to the next.</summary>
    private const int CheckpointEvery = 1024;

    private const int ChunkBytes = 1 << 20;
    private const int WindowChunkBytes = 64 * 1024;

    private const int MaxLineKiB = 16;
    private const int MaxLineBytes = MaxLineKiB * 1024;

    private const int MaxWindowLines = 10_000;

    /// <summary>Bytes kept from the end of the indexed range, to recognise the same file when it has grown.</summary>
    private const int ProbeBytes = 64;

    /// <summary>A NUL byte within this many bytes of the start marks the file as binary; it is then not indexed.</summary>
    private const int BinaryProbeBytes = 8 * 1024;

    private const long PublishEveryBytes = 64L << 20;

    /// <summary>Files whose index is kept; past that the least recently used idle one is dropped.</summary>
    private const int MaxFiles = 64;

    /// <summary>How long a request waits for the lines it asks for while they are still being indexed.</summary>
    private static readonly TimeSpan WaitBudget = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan PollPeriod = TimeSpan.FromMilliseconds(25);

    private static readonly StringComparer PathComparer = OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    private readonly ConcurrentDictionary<string, Entry> _entries = new(PathComparer);
    private readonly ILogger<TextLineIndexService> _logger;
    private long _generationSeed;

    public TextLineIndexService(ILogger<TextLineIndexService> logger)
    {
        _logger = logger;
    }

    private sealed class Entry : FileScanEntry
    {
        public string Path => Key;

        /// The latest published index; replaced whole, never changed in place.
        public volatile TextLineSnapshot Snapshot;

        public Entry(string path) : base(path) { }
    }

    /// <summary>
    /// The length of <paramref name="bytes"/> without a UTF-8 sequence cut off at its end: a lead byte whose continuation bytes are missing
    /// is dropped together with those that are there. Bytes that are not UTF-8 at all are left as they are.
    /// </summary>
    public static int Utf8CompleteLength(ReadOnlySpan<byte> bytes)
    {
        int n = bytes.Length;
        int limit = Math.Max(0, n - 4);
        int i = n - 1;
        // Back over at most three continuation bytes to the byte that starts the last sequence.
        while (i >= limit && (bytes[i] & 0xC0) == 0x80)
        {
            i--;
        }
        if (i < limit)
        {
            return n;
        }
        byte lead = bytes[i];
        int need = (lead & 0xE0) == 0xC0 ? 2
            : (lead & 0xF0) == 0xE0 ? 3
            : (lead & 0xF8) == 0xF0 ? 4
            : 1;
        return n - i < need ? i : n;
    }

    /// <summary>
    /// Up to <paramref name="count"/> lines from line <paramref name="firstLine"/> (0-based) on, as the index stands once it has caught up
    /// with the file or <see cref="WaitBudget"/> has passed; a negative <paramref name="firstLine"/> asks for the last lines.
    /// <see cref="TextLineWindow.Offset"/> is the index of the first line returned, and <see cref="TextLineWindow.Indexing"/> says more of
    /// the file is still being indexed. Null when the file does not exist; a binary file gives a window without lines.
    /// </summary>
    internal async Task<TextLineWindow> ReadWindowAsync(string path, long firstLine, int count, CancellationToken ct)
    {
        var fullPath = Path.GetFullPath(path);
        var info = new FileInfo(fullPath);
        if (!info.Exists)
        {
            return null;
        }
        count = Math.Clamp(count, 0, MaxWindowLines);

        var entry = EntryOf(fullPath);
        StartIfStale(entry, info.Length, info.LastWriteTimeUtc);

        var waited = Stopwatch.StartNew();
        while (true)
        {
            var indexing = entry.Pass;
            var current = entry.Snapshot;
            if (indexing.IsCompleted
                || current is not null && (current.IsBinary || firstLine >= 0 && current.LfCount >= firstLine + count) && current.ObservedLength == info.Length && current.ObservedWriteUtc == info.LastWriteTimeUtc
                || current is not null && waited.Elapsed >= WaitBudget)
            {
                break;
            }
            await Task.WhenAny(indexing, Task.Delay(PollPeriod, ct)).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
        }

        var snapshot = entry.Snapshot;
        var running = !entry.Pass.IsCompleted;
        var failure = Volatile.Read(ref entry.Failure);
        if (!running && failure is not null)
        {
            throw new IOException(failure.Message, failure);
        }

        long lineCount = snapshot.LineCount;
        long first = firstLine < 0 ? Math.Max(0, lineCount - count) : Math.Min(firstLine, lineCount);
        int n = (int)Math.Min(count, lineCount - first);
        var lines = new List<string>(n);
        var clipped = new List<ClippedTextLine>();
        long fileLength = info.Length;
        if (n > 0 && !snapshot.IsBinary)
        {
            using var handle = File.OpenHandle(fullPath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, FileOptions.None, 0);
            ReadLines(handle, snapshot, first, n, lines, clipped);
            fileLength = RandomAccess.GetLength(handle);
        }
        return new TextLineWindow(snapshot, fileLength, running, first, lines, clipped);
    }

    private Entry EntryOf(string fullPath) => FileScanEntry.Use(_entries, fullPath, p => new Entry(p), MaxFiles);

    /// <summary>
    /// Starts a pass unless one is running or the index already covers the file as it is (see <see cref="FileScanEntry.StartIfStale"/>).
    /// </summary>
    private void StartIfStale(Entry entry, long length, DateTime writeUtc)
        => entry.StartIfStale(length, writeUtc, () => entry.Snapshot is { } snapshot
                && snapshot.ObservedLength == length && snapshot.ObservedWriteUtc == writeUtc
                && (snapshot.IsBinary || snapshot.IndexedEnd == length),
            () => Index(entry));

    /// <summary>
    /// One background pass: brings the index up to the file's length, going on until the file stops growing.
    /// </summary>
    private void Index(Entry entry)
    {
        long length = 0;
        DateTime writeUtc = default;
        try
        {
            while (true)
            {
                using var handle = File.OpenHandle(entry.Path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, FileOptions.SequentialScan, 0);
                length = RandomAccess.GetLength(handle);
                writeUtc = File.GetLastWriteTimeUtc(handle);

                var previous = entry.Snapshot;
                bool unchanged = previous is not null && previous.ObservedLength == length && previous.ObservedWriteUtc == writeUtc;
                if (unchanged && (previous.IsBinary || previous.IndexedEnd == length))
                {
                    return;
                }

                bool continuable = previous is not null && !previous.IsBinary
                    && previous.IndexedEnd >= 3 && length >= previous.IndexedEnd
                    && (unchanged || length > previous.ObservedLength)
                    && ProbeMatches(handle, previous);
                if (!continuable && previous is not null)
                {
                    _logger.LogDebug("Line index of {Path} starts anew: the file changed (length {Old} -> {New})",
                        entry.Path, previous.ObservedLength, length);
                }
                Scan(entry, handle, continuable ? previous : null, length, writeUtc);
            }
        }
        catch (Exception ex)
        {
            lock (entry.Gate)
            {
                entry.Failure = ex;
                entry.FailedLength = length;
                entry.FailedWriteUtc = writeUtc;
            }
            _logger.LogWarning(ex, "Line index of {Path} failed", entry.Path);
        }
    }

    private static bool ProbeMatches(SafeFileHandle handle, TextLineSnapshot snapshot)
    {
        var probe = snapshot.TailProbe;
        if (probe.Length == 0)
        {
            return true;
        }
        Span<byte> current = stackalloc byte[ProbeBytes];
        current = current[..probe.Length];
        return TextLinePatch.ReadFully(handle, current, snapshot.IndexedEnd - probe.Length) == probe.Length
               && current.SequenceEqual(probe);
    }

    /// <summary>
    /// Reads from where <paramref name="from"/> stopped (or from the start when it is null) up to <paramref name="length"/>, publishing
    /// snapshots on the way and at the end.
    /// </summary>
    private void Scan(Entry entry, SafeFileHandle handle, TextLineSnapshot from, long length, DateTime writeUtc)
    {
        long generation, contentStart, indexedEnd, lfCount, tailStart, longest;
        LineCheckpoint[] checkpoints;
        int checkpointCount;
        if (from is not null)
        {
            generation = from.Generation;
            contentStart = from.ContentStart;
            indexedEnd = from.IndexedEnd;
            lfCount = from.LfCount;
            tailStart = from.TailStart;
            // The open tail's length so far is recounted as the tail grows.
            longest = from.LongestLineBytes;
            checkpoints = from.Checkpoints;
            checkpointCount = from.CheckpointCount;
        }
        else
        {
            generation = Interlocked.Increment(ref _generationSeed);
            Span<byte> bom = stackalloc byte[3];
            contentStart = TextLinePatch.ReadFully(handle, bom, 0) == 3 && bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF ? 3 : 0;
            indexedEnd = contentStart;
            lfCount = 0;
            tailStart = contentStart;
            longest = 0;
            checkpoints = new LineCheckpoint[64];
            checkpoints[0] = new LineCheckpoint(0, contentStart);
            checkpointCount = 1;
        }
        bool isBinary = false;

        void Publish()
        {
            var probe = new byte[(int)Math.Min(ProbeBytes, indexedEnd - contentStart)];
            int got = TextLinePatch.ReadFully(handle, probe, indexedEnd - probe.Length);
            if (got < probe.Length)
            {
                probe = [];
            }
            entry.Snapshot = new TextLineSnapshot(generation, isBinary, contentStart, indexedEnd, lfCount, tailStart,
                Math.Max(longest, indexedEnd - tailStart), checkpoints, checkpointCount, length, writeUtc, probe);
        }

        var chunk = ArrayPool<byte>.Shared.Rent(ChunkBytes);
        try
        {
            long nextPublish = indexedEnd + PublishEveryBytes;
            if (from is null)
            {
                Publish();
            }
            while (indexedEnd < length)
            {
                int want = (int)Math.Min(ChunkBytes, length - indexedEnd);
                int got = TextLinePatch.ReadFully(handle, chunk.AsSpan(0, want), indexedEnd);
                if (got == 0)
                {
                    // Cut shorter while it was read: the next pass sees the new length.
                    length = indexedEnd;
                    break;
                }
                var span = chunk.AsSpan(0, got);
                if (indexedEnd < BinaryProbeBytes && span[..(int)Math.Min(got, BinaryProbeBytes - indexedEnd)].Contains((byte)0))
                {
                    isBinary = true;
                    break;
                }

                int c = 0;
                while (true)
                {
                    int nl = span[c..].IndexOf((byte)'\n');
                    if (nl < 0)
                    {
                        break;
                    }
                    long lfAt = indexedEnd + c + nl;
                    longest = Math.Max(longest, lfAt - tailStart);
                    lfCount++;
                    tailStart = lfAt + 1;
                    if (lfCount % CheckpointEvery == 0)
                    {
                        if (checkpointCount == checkpoints.Length)
                        {
                            // A new array: snapshots already out keep reading the old one.
                            Array.Resize(ref checkpoints, checkpoints.Length * 2);
                        }
                        // Past the count of every published snapshot, so none of them sees it change.
                        checkpoints[checkpointCount++] = new LineCheckpoint(lfCount, tailStart);
                    }
                    c += nl + 1;
                }
                indexedEnd += got;

                if (indexedEnd >= nextPublish && indexedEnd < length)
                {
                    Publish();
                    nextPublish = indexedEnd + PublishEveryBytes;
                }
            }
            Publish();
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(chunk);
        }
    }

    /// <summary>
    /// Reads lines <paramref name="first"/> .. first + <paramref name="n"/> - 1 of the snapshot's range, each clipped to
    /// <see cref="MaxLineBytes"/> at a character boundary.
    /// </summary>
    private static void ReadLines(SafeFileHandle handle, TextLineSnapshot snapshot, long first, int n, List<string> lines,
        List<ClippedTextLine> clipped)
    {
        var checkpoint = CheckpointBefore(snapshot, first);
        long pos = checkpoint.Offset;
        long line = checkpoint.Line;
        long end = snapshot.IndexedEnd;

        var chunk = ArrayPool<byte>.Shared.Rent(WindowChunkBytes);
        var collector = ArrayPool<byte>.Shared.Rent(MaxLineBytes);
        int kept = 0;
        long raw = 0;
        byte last = 0;

        void Emit()
        {
            long contentLength = raw - (raw > 0 && last == (byte)'\r' ? 1 : 0);
            int keep = (int)Math.Min(contentLength, kept);
            if (keep < contentLength)
            {
                keep = Utf8CompleteLength(collector.AsSpan(0, keep));
                clipped.Add(new ClippedTextLine(line, contentLength - keep));
            }
            lines.Add(Encoding.UTF8.GetString(collector, 0, keep));
            kept = 0;
            raw = 0;
            last = 0;
        }

        try
        {
            while (pos < end && lines.Count < n)
            {
                int want = (int)Math.Min(WindowChunkBytes, end - pos);
                int got = TextLinePatch.ReadFully(handle, chunk.AsSpan(0, want), pos);
                if (got == 0)
                {
                    // The file is shorter than the snapshot says: it was cut since. The next request indexes it anew.
                    return;
                }
                var span = chunk.AsSpan(0, got);
                int c = 0;
                while (c < got && lines.Count < n)
                {
                    var rest = span[c..];
                    int nl = rest.IndexOf((byte)'\n');
                    if (line < first)
                    {
                        if (nl < 0)
                        {
                            break;
                        }
                        line++;
                        c += nl + 1;
                        continue;
                    }
                    int segment = nl < 0 ? rest.Length : nl;
                    if (segment > 0)
                    {
                        int copy = Math.Min(segment, MaxLineBytes - kept);
                        rest[..copy].CopyTo(collector.AsSpan(kept));
                        kept += copy;
                        raw += segment;
                        last = rest[segment - 1];
                    }
                    if (nl < 0)
                    {
                        break;
                    }
                    Emit();
                    line++;
                    c += nl + 1;
                }
                pos += got;
            }

            // The open tail: the part after the last LINE FEED counts as one more line.
            if (lines.Count < n && pos >= end && line >= first && snapshot.TailOpen && line == snapshot.LfCount)
            {
                Emit();
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(chunk);
            ArrayPool<byte>.Shared.Return(collector);
        }
    }

    /// <summary>The last checkpoint at or before <paramref name="line"/>.</summary>
    private static LineCheckpoint CheckpointBefore(TextLineSnapshot snapshot, long line)
    {
        int lo = 0, hi = snapshot.CheckpointCount - 1;
        while (lo < hi)
        {
            int mid = lo + (hi - lo + 1) / 2;
            if (snapshot.Checkpoints[mid].Line <= line)
            {
                lo = mid;
            }
            else
            {
                hi = mid - 1;
            }
        }
        return snapshot.Checkpoints[lo];
    }

}
