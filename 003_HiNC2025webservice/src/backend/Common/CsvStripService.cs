using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace SyleMex_webservice.Common;

/// <summary>
/// Schema, strips and row lookups over CSV files that may still be appended to, for <see cref="CsvStripController"/>.
///
/// <list type="bullet">
/// <item>The header is line <c>headerLine</c> (0-based); <c>skipLines</c> lines after it (units, say) are not data. Every line after
///   those that holds more than blanks is a row; rows are counted from 0 and each keeps its line number.</item>
/// <item>Rows are indexed, and the columns asked for are parsed to numbers, by one background pass per file at a time over
///   <see cref="CsvLineReader"/>. A column is parsed when a strip first asks for it and kept in memory from then on, so later strips
///   over it read no file at all. A request waits for the pass at most <see cref="WaitBudget"/>, then answers with what is there and
///   says it is still parsing.</item>
/// <item>A last line without a newline is a row while it lasts, but is read anew by every pass, since its writer may not have finished
///   it. A file that only grew, and still ends its complete lines with the same bytes, keeps its index; any other change starts it
///   anew under a new generation.</item>
/// <item>A time is shipped as seconds (<see cref="CsvTimeFormat"/>); a cell that does not parse is NaN and left out of its bucket.</item>
/// </list>
/// </summary>
public sealed class CsvStripService
{
    private const string KindNumber = "number";
    private const string KindTime = "time";
    private const string KindText = "text";
    private const string KindEmpty = "empty";

    /// <summary>Data rows the schema looks at to tell a column's kind.</summary>
    private const int SampleRows = 64;

    /// <summary>Share of a column's non-blank sample cells that must parse for the column to be of that kind.</summary>
    private const double KindShare = 0.9;

    /// <summary>The first lines of the file, shown as they are so the header line and the lines to skip can be chosen.</summary>
    private const int PreviewLines = 20;
    private const int MaxPreviewChars = 512;
    private const int MaxNameChars = 256;
    private const int MaxSampleChars = 64;

    private const int MaxBuckets = 20_000;

    /// <summary>Files (with their header settings) whose index is kept; past that the least recently used idle one is dropped.</summary>
    private const int MaxFiles = 8;

    /// <summary>Parsed columns kept per file; past that the least recently asked for go.</summary>
    private const int MaxColumnsPerFile = 64;

    private const int PublishEveryRows = 1 << 16;
    private const int InitialRows = 1024;
    private const int ProbeBytes = 64;

    private static readonly TimeSpan WaitBudget = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan PollPeriod = TimeSpan.FromMilliseconds(25);

    private static readonly byte[] DelimiterCandidates = [(byte)',', (byte)';', (byte)'\t', (byte)'|'];

    private static readonly CsvTimeFormat[] TimeFormats =
    [
        CsvTimeFormat.ClockHms, CsvTimeFormat.ClockMs, CsvTimeFormat.IsoDateTime,
        CsvTimeFormat.DateTimeSpace, CsvTimeFormat.DateTimeSlash,
    ];

    private static readonly StringComparer PathComparer = OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    private readonly ConcurrentDictionary<string, FileState> _files = new(PathComparer);
    private readonly ILogger<CsvStripService> _logger;
    private long _generationSeed;

    public CsvStripService(ILogger<CsvStripService> logger)
    {
        _logger = logger;
    }

    private readonly record struct StoreKey(int Column, CsvTimeFormat Format);

    /// <summary>One column parsed as one format, row by row from row 0.</summary>
    private sealed class ColumnStore
    {
        /// Replaced, never shrunk, under the file's gate; values past <see cref="Parsed"/> are not yet published.
        public double[] Values = new double[InitialRows];
        /// Rows published; under the file's gate.
        public int Parsed;
        /// Rows the running pass has written; only the pass touches it.
        public int Written;
        public long LastUsed;
    }

    private sealed class FileState : FileScanEntry
    {
        public readonly string Path;
        public readonly int HeaderLine;
        public readonly int SkipLines;

        // Published under Gate.
        public long Generation;
        public CsvSchema Schema;
        public int[] RowLines = new int[InitialRows];
        /// Rows ending in a newline.
        public int RowCount;
        /// The last row when it has no newline yet, with its line.
        public byte[] TailRow;
        public int TailLine;
        public readonly Dictionary<StoreKey, ColumnStore> Stores = new();

        // What the last complete pass saw.
        public bool Scanned;
        public long ObservedLength;
        public DateTime ObservedWriteUtc;
        public long CommittedEnd;
        public byte[] Probe = [];

        public FileState(string path, int headerLine, int skipLines, string key) : base(key)
        {
            Path = path;
            HeaderLine = headerLine;
            SkipLines = skipLines;
        }

        public long DataStart => (long)HeaderLine + 1 + SkipLines;

        public bool Behind()
        {
            foreach (var store in Stores.Values)
            {
                if (store.Parsed < RowCount)
                {
                    return true;
                }
            }
            return false;
        }

        public int LineOf(int row) => row < RowCount ? RowLines[row] : TailLine;
    }

    // ---- Schema ----

    /// <summary>
    /// The file's delimiter, columns with their kinds, the column suggested as x (-1: none, x is the row number), and its first lines as
    /// they are. Null when the file does not exist; <paramref name="length"/> is its length.
    /// </summary>
    internal CsvSchema GetSchema(string path, int headerLine, int skipLines, out long length)
    {
        length = 0;
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            return null;
        }
        length = info.Length;
        try
        {
            return ReadSchema(info.FullName, Math.Max(0, headerLine), Math.Max(0, skipLines), length);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    private static CsvSchema ReadSchema(string path, int headerLine, int skipLines, long length)
    {
        long dataStart = (long)headerLine + 1 + skipLines;
        var preview = new List<string>();
        byte[] header = null;
        var samples = new List<byte[]>();
        long sampleBytes = 0;

        using (var reader = new CsvLineReader(path, length))
        {
            long line = -1;
            while (reader.TryReadLine(out var span))
            {
                line++;
                if (line < PreviewLines)
                {
                    preview.Add(Text(span, MaxPreviewChars));
                }
                if (line == headerLine)
                {
                    header = span.ToArray();
                }
                else if (line >= dataStart && !CsvCell.IsBlank(span))
                {
                    samples.Add(span.ToArray());
                    sampleBytes += span.Length + 1;
                }
                if (line >= PreviewLines - 1 && (samples.Count >= SampleRows || line >= dataStart + SampleRows * 16L))
                {
                    break;
                }
            }
        }

        byte delimiter = DetectDelimiter(header);
        if (delimiter == 0)
        {
            delimiter = samples.Count > 0 ? DetectDelimiter(samples[0]) : (byte)0;
        }
        if (delimiter == 0)
        {
            delimiter = (byte)',';
        }

        var names = new List<string>();
        if (header is not null)
        {
            var fields = new CsvFields(header, delimiter);
            while (fields.Next(out var field))
            {
                names.Add(Text(CsvCell.Trim(field), MaxNameChars));
            }
        }

        var cells = new List<List<byte[]>>();
        foreach (var sample in samples)
        {
            var fields = new CsvFields(sample, delimiter);
            int f = 0;
            while (fields.Next(out var field))
            {
                if (f == cells.Count)
                {
                    cells.Add(new List<byte[]>());
                }
                var trimmed = CsvCell.Trim(field);
                if (!trimmed.IsEmpty)
                {
                    cells[f].Add(trimmed.ToArray());
                }
                f++;
            }
        }

        int columnCount = Math.Max(names.Count, cells.Count);
        var columns = new List<CsvColumnInfo>(columnCount);
        int suggestedX = -1, monotonicX = -1;
        for (int c = 0; c < columnCount; c++)
        {
            var name = c < names.Count && names[c].Length > 0 ? names[c] : $"Column {c + 1}";
            var values = c < cells.Count ? cells[c] : new List<byte[]>();
            var (kind, format, monotonic, sampleAt) = KindOf(values);
            var sample = sampleAt >= 0 ? Text(values[sampleAt], MaxSampleChars) : null;
            columns.Add(new CsvColumnInfo(c, name, kind, format, sample));

            if (kind == KindTime && suggestedX < 0)
            {
                suggestedX = c;
            }
            if (monotonic && monotonicX < 0)
            {
                monotonicX = c;
            }
        }
        if (suggestedX < 0)
        {
            suggestedX = monotonicX;
        }

        double avgRowBytes = samples.Count > 0 ? (double)sampleBytes / samples.Count : 0;
        return new CsvSchema((char)delimiter, columns, suggestedX, preview, avgRowBytes);
    }

    /// <summary>
    /// A column's kind from its non-blank sample cells, the time format when it is a time, whether it is a number that rises through the
    /// sample (a likely x), and the first cell that is of the kind found (-1 when there is none).
    /// </summary>
    private static (string Kind, CsvTimeFormat? Format, bool Monotonic, int SampleAt) KindOf(List<byte[]> values)
    {
        if (values.Count == 0)
        {
            return (KindEmpty, null, false, -1);
        }
        int needed = (int)Math.Ceiling(values.Count * KindShare);

        int numbers = 0, firstNumber = -1;
        bool rising = true;
        double previous = double.NegativeInfinity, first = double.NaN;
        for (int i = 0; i < values.Count; i++)
        {
            if (!CsvCell.TryParseNumber(values[i], out double number))
            {
                continue;
            }
            numbers++;
            if (firstNumber < 0)
            {
                firstNumber = i;
            }
            if (double.IsNaN(number))
            {
                continue;
            }
            rising &= number >= previous;
            previous = number;
            if (double.IsNaN(first))
            {
                first = number;
            }
        }
        if (numbers >= needed)
        {
            return (KindNumber, null, rising && numbers >= 2 && previous > first, firstNumber);
        }

        CsvTimeFormat? best = null;
        int bestCount = 0, bestFirst = -1;
        foreach (var format in TimeFormats)
        {
            int count = 0, firstTime = -1;
            for (int i = 0; i < values.Count; i++)
            {
                if (CsvCell.TryParseTime(values[i], format, out _, out _))
                {
                    count++;
                    if (firstTime < 0)
                    {
                        firstTime = i;
                    }
                }
            }
            if (count >= needed && count > bestCount)
            {
                best = format;
                bestCount = count;
                bestFirst = firstTime;
            }
        }
        return best is null ? (KindText, null, false, 0) : (KindTime, best, false, bestFirst);
    }

    /// <summary>
    /// The candidate that occurs most often outside quotes, the earlier one on a tie; 0 when none occurs (or there is no line).
    /// </summary>
    private static byte DetectDelimiter(byte[] line)
    {
        if (line is null)
        {
            return 0;
        }
        Span<int> counts = stackalloc int[DelimiterCandidates.Length];
        bool quoted = false;
        foreach (byte b in line)
        {
            if (b == (byte)'"')
            {
                quoted = !quoted;
                continue;
            }
            if (!quoted)
            {
                int at = Array.IndexOf(DelimiterCandidates, b);
                if (at >= 0)
                {
                    counts[at]++;
                }
            }
        }
        int best = 0;
        for (int i = 1; i < counts.Length; i++)
        {
            if (counts[i] > counts[best])
            {
                best = i;
            }
        }
        return counts[best] > 0 ? DelimiterCandidates[best] : (byte)0;
    }

    /// <summary>UTF-8 bytes as text of at most <paramref name="maxChars"/> characters, decoding no more of a long line than that needs.</summary>
    private static string Text(ReadOnlySpan<byte> bytes, int maxChars)
    {
        if (bytes.Length > maxChars * 4)
        {
            bytes = bytes[..(maxChars * 4)];
            bytes = bytes[..TextLineIndexService.Utf8CompleteLength(bytes)];
        }
        var text = Encoding.UTF8.GetString(bytes);
        if (text.Length > maxChars)
        {
            int cut = char.IsHighSurrogate(text[maxChars - 1]) ? maxChars - 1 : maxChars;
            text = text[..cut];
        }
        return text;
    }

    // ---- Strip ----

    /// <summary>
    /// The rows <paramref name="begin"/> .. <paramref name="end"/> (exclusive; -1 for the last row) reduced to at most
    /// <paramref name="buckets"/> buckets: per bucket its first row and that row's line, x, and per selected column the minimum and
    /// maximum of the values that parsed. <paramref name="xColumn"/> out of the columns (-1, say) makes x the row number. Null when the
    /// file does not exist; columns it does not have are left out.
    /// </summary>
    internal async Task<CsvStripResult> GetStripAsync(string path, int headerLine, int skipLines, int xColumn,
        CsvTimeFormat xFormat, List<int> columns, long begin, long end, int buckets, CancellationToken ct)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            return null;
        }
        var state = StateOf(info.FullName, headerLine, skipLines);

        CsvSchema schema;
        lock (state.Gate)
        {
            schema = state.Schema;
        }
        // Before the first pass has read it; the pass reads it again, as the file then is.
        schema ??= ReadSchema(state.Path, state.HeaderLine, state.SkipLines, info.Length);

        int columnCount = schema.Columns.Count;
        bool xIsRow = xColumn < 0 || xColumn >= columnCount;
        var resolvedX = xIsRow ? CsvTimeFormat.Number
            : xFormat == CsvTimeFormat.Auto ? schema.Columns[xColumn].TimeFormat ?? CsvTimeFormat.Number
            : xFormat;
        var itemColumns = (columns ?? new List<int>()).Where(c => c >= 0 && c < columnCount).Distinct().ToList();
        var xKey = new StoreKey(xIsRow ? -1 : xColumn, resolvedX);
        var keys = itemColumns.Select(c => new StoreKey(c, CsvTimeFormat.Number)).ToList();
        if (!xIsRow)
        {
            keys.Add(xKey);
        }
        Register(state, keys);

        StartIfStale(state, info.Length, info.LastWriteTimeUtc);
        await WaitAsync(state, () =>
        {
            if (end < 0 || end > state.RowCount)
            {
                return false;
            }
            foreach (var key in keys)
            {
                if (!state.Stores.TryGetValue(key, out var store) || store.Parsed < end)
                {
                    return false;
                }
            }
            return true;
        }, ct).ConfigureAwait(false);

        // Taken together under the gate; the arrays are only ever appended to past the counts taken here.
        long generation;
        int committed;
        int[] rowLines;
        byte[] tailRow;
        int tailLine;
        var taken = new (double[] Values, int Parsed)[keys.Count];
        lock (state.Gate)
        {
            generation = state.Generation;
            committed = state.RowCount;
            rowLines = state.RowLines;
            tailRow = state.TailRow;
            tailLine = state.TailLine;
            schema = state.Schema ?? schema;
            for (int k = 0; k < keys.Count; k++)
            {
                taken[k] = state.Stores.TryGetValue(keys[k], out var store) ? (store.Values, store.Parsed) : (Array.Empty<double>(), 0);
            }
        }
        bool parsing = !state.Pass.IsCompleted;

        int total = committed + (tailRow is not null ? 1 : 0);
        var tailValues = new double[keys.Count];
        if (tailRow is not null)
        {
            ParseTail(tailRow, (byte)schema.Delimiter, keys, tailValues);
        }

        int first = (int)Math.Clamp(begin, 0, total);
        int last = end < 0 ? total : (int)Math.Clamp(end, first, total);
        int n = last - first;
        int wanted = Math.Clamp(buckets, 1, MaxBuckets);
        int perBucket = n <= wanted ? 1 : (int)((n + (long)wanted - 1) / wanted);
        int count = n == 0 ? 0 : (int)(((long)n + perBucket - 1) / perBucket);

        var xs = new double[count];
        var rows = new int[count];
        var lines = new int[count];
        int xIndex = keys.Count - 1;
        for (int b = 0; b < count; b++)
        {
            int r0 = first + b * perBucket;
            int r1 = Math.Min(last, r0 + perBucket);
            rows[b] = r0;
            lines[b] = r0 < committed ? rowLines[r0] : tailLine;
            if (xIsRow)
            {
                xs[b] = r0;
            }
            else
            {
                xs[b] = double.NaN;
                for (int r = r0; r < r1; r++)
                {
                    double x = ValueAt(taken[xIndex], committed, tailValues[xIndex], r);
                    if (!double.IsNaN(x))
                    {
                        xs[b] = x;
                        break;
                    }
                }
            }
        }

        var items = new List<CsvStripItem>(itemColumns.Count);
        bool complete = end < 0 ? !parsing : end <= total;
        for (int k = 0; k < keys.Count; k++)
        {
            var (values, parsed) = taken[k];
            int parsedRows = parsed >= committed ? total : parsed;
            if (parsedRows < last)
            {
                complete = false;
            }
            if (!xIsRow && k == xIndex)
            {
                continue;
            }

            var min = new double[count];
            var max = new double[count];
            for (int b = 0; b < count; b++)
            {
                int r0 = first + b * perBucket;
                int r1 = Math.Min(last, r0 + perBucket);
                double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
                int stored = Math.Min(r1, Math.Min(parsed, committed));
                for (int r = r0; r < stored; r++)
                {
                    double v = values[r];
                    if (v < lo) lo = v;
                    if (v > hi) hi = v;
                }
                if (r1 > committed && tailRow is not null)
                {
                    double v = tailValues[k];
                    if (v < lo) lo = v;
                    if (v > hi) hi = v;
                }
                // NaN compares false both ways, so it never became lo or hi; a bucket without a value is NaN.
                min[b] = lo <= hi ? lo : double.NaN;
                max[b] = lo <= hi ? hi : double.NaN;
            }
            int column = keys[k].Column;
            items.Add(new CsvStripItem(column, schema.Columns[column].Name, parsedRows, min, max));
        }

        return new CsvStripResult(generation, total, parsing, complete, resolvedX, first, last, perBucket, xs, rows, lines, items);
    }

    private static double ValueAt((double[] Values, int Parsed) store, int committed, double tailValue, int row) =>
        row < committed ? (row < store.Parsed ? store.Values[row] : double.NaN) : tailValue;

    private static void ParseTail(byte[] tailRow, byte delimiter, List<StoreKey> keys, double[] into)
    {
        Array.Fill(into, double.NaN);
        var fields = new CsvFields(tailRow, delimiter);
        int f = 0;
        while (fields.Next(out var field))
        {
            for (int k = 0; k < keys.Count; k++)
            {
                if (keys[k].Column == f)
                {
                    into[k] = ParseCell(field, keys[k].Format);
                }
            }
            f++;
        }
    }

    private static double ParseCell(ReadOnlySpan<byte> field, CsvTimeFormat format)
    {
        if (format == CsvTimeFormat.Number)
        {
            return CsvCell.TryParseNumber(CsvCell.Trim(field), out double value) ? value : double.NaN;
        }
        return CsvCell.TryParseTime(field, format, out long day, out double seconds)
            ? day * 86400.0 + seconds
            : double.NaN;
    }

    /// <summary>
    /// Makes sure every key has a store, marking them used; drops the least recently used stores past
    /// <see cref="MaxColumnsPerFile"/>.
    /// </summary>
    private static void Register(FileState state, List<StoreKey> keys)
    {
        long now = Stopwatch.GetTimestamp();
        lock (state.Gate)
        {
            foreach (var key in keys)
            {
                if (!state.Stores.TryGetValue(key, out var store))
                {
                    state.Stores[key] = store = new ColumnStore();
                }
                store.LastUsed = now;
            }
            while (state.Stores.Count > MaxColumnsPerFile)
            {
                var oldest = state.Stores.Where(s => !keys.Contains(s.Key)).MinBy(s => s.Value.LastUsed);
                if (oldest.Value is null)
                {
                    break;
                }
                state.Stores.Remove(oldest.Key);
            }
        }
    }

    // ---- Locate ----

    /// <summary>
    /// The row <paramref name="row"/> with its line, or the first row at or after line <paramref name="line"/> (the last row when none
    /// is); a row past the last is the last. Row -1 when the file has no data rows; null when it does not exist.
    /// </summary>
    internal async Task<CsvLocateResult> LocateAsync(string path, int headerLine, int skipLines, int? line, int? row,
        CancellationToken ct)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            return null;
        }
        var state = StateOf(info.FullName, headerLine, skipLines);
        StartIfStale(state, info.Length, info.LastWriteTimeUtc);
        await WaitAsync(state, () =>
            row.HasValue ? row.Value < state.RowCount
            : line.HasValue && state.RowCount > 0 && state.RowLines[state.RowCount - 1] >= line.Value, ct).ConfigureAwait(false);

        lock (state.Gate)
        {
            bool parsing = !state.Pass.IsCompleted;
            int committed = state.RowCount;
            int total = committed + (state.TailRow is not null ? 1 : 0);
            if (total == 0)
            {
                return new CsvLocateResult(-1, -1, parsing);
            }

            int found;
            if (row.HasValue)
            {
                found = Math.Clamp(row.Value, 0, total - 1);
            }
            else
            {
                int target = line ?? 0;
                int at = Array.BinarySearch(state.RowLines, 0, committed, target);
                found = at >= 0 ? at : ~at;
                // Past the complete rows: the open last row, when it is at or after the line, else still the last row.
                found = Math.Min(found, total - 1);
            }
            return new CsvLocateResult(found, state.LineOf(found), parsing);
        }
    }

    // ---- Index ----

    private FileState StateOf(string fullPath, int headerLine, int skipLines)
    {
        headerLine = Math.Max(0, headerLine);
        skipLines = Math.Max(0, skipLines);
        var key = $"{fullPath}\n{headerLine}\n{skipLines}";
        return FileScanEntry.Use(_files, key, k => new FileState(fullPath, headerLine, skipLines, k), MaxFiles);
    }

    /// <summary>
    /// Starts a pass unless one is running or the index is current, with every column asked for parsed (see
    /// <see cref="FileScanEntry.StartIfStale"/>).
    /// </summary>
    private void StartIfStale(FileState state, long length, DateTime writeUtc)
        => state.StartIfStale(length, writeUtc,
            () => state.Scanned && state.ObservedLength == length && state.ObservedWriteUtc == writeUtc && !state.Behind(),
            () => RunPasses(state));

    /// <summary>
    /// Waits until <paramref name="ready"/> holds (checked under the file's gate), the pass ends, or <see cref="WaitBudget"/> has passed.
    /// Throws the pass's failure.
    /// </summary>
    private static async Task WaitAsync(FileState state, Func<bool> ready, CancellationToken ct)
    {
        var waited = Stopwatch.StartNew();
        while (true)
        {
            var scan = state.Pass;
            if (scan.IsCompleted)
            {
                break;
            }
            lock (state.Gate)
            {
                if (ready())
                {
                    return;
                }
            }
            if (waited.Elapsed >= WaitBudget)
            {
                return;
            }
            await Task.WhenAny(scan, Task.Delay(PollPeriod, ct)).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
        }
        Exception failure;
        lock (state.Gate)
        {
            failure = state.Failure;
        }
        if (failure is not null)
        {
            throw new IOException(failure.Message, failure);
        }
    }

    /// <summary>
    /// Passes until the index covers the file as it is and every column asked for is parsed.
    /// </summary>
    private void RunPasses(FileState state)
    {
        long length = 0;
        DateTime writeUtc = default;
        try
        {
            while (true)
            {
                var info = new FileInfo(state.Path);
                if (!info.Exists)
                {
                    throw new FileNotFoundException("File not found: " + state.Path, state.Path);
                }
                length = info.Length;
                writeUtc = info.LastWriteTimeUtc;

                bool unchanged, grown;
                long committedEnd;
                byte[] probe;
                CsvSchema known;
                lock (state.Gate)
                {
                    unchanged = state.Scanned && state.ObservedLength == length && state.ObservedWriteUtc == writeUtc;
                    if (unchanged && !state.Behind())
                    {
                        return;
                    }
                    grown = state.Scanned && length > state.ObservedLength;
                    committedEnd = state.CommittedEnd;
                    probe = state.Probe;
                    known = state.Schema;
                }

                var schema = ReadSchema(state.Path, state.HeaderLine, state.SkipLines, length);
                bool kept = unchanged || grown && committedEnd > 0 && ProbeMatches(state.Path, committedEnd, probe);
                if (kept && !SameLayout(known, schema))
                {
                    kept = false;
                }
                if (!kept && state.Scanned)
                {
                    _logger.LogDebug("CSV index of {Path} starts anew: the file changed (length {Old} -> {New})",
                        state.Path, state.ObservedLength, length);
                }
                Pass(state, schema, fresh: !kept, catchUpOnly: unchanged, length, writeUtc);
            }
        }
        catch (Exception ex)
        {
            lock (state.Gate)
            {
                state.Failure = ex;
                state.FailedLength = length;
                state.FailedWriteUtc = writeUtc;
            }
            _logger.LogWarning(ex, "CSV index of {Path} failed", state.Path);
        }
    }

    private static bool SameLayout(CsvSchema a, CsvSchema b) =>
        a is not null && b is not null && a.Delimiter == b.Delimiter && a.Columns.Count == b.Columns.Count
        && a.Columns.Zip(b.Columns).All(p => p.First.Name == p.Second.Name);

    private static bool ProbeMatches(string path, long committedEnd, byte[] probe)
    {
        if (probe.Length == 0)
        {
            return true;
        }
        using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, FileOptions.None, 0);
        Span<byte> current = stackalloc byte[ProbeBytes];
        current = current[..probe.Length];
        return TextLinePatch.ReadFully(handle, current, committedEnd - probe.Length) == probe.Length && current.SequenceEqual(probe);
    }

    /// <summary>
    /// One read of the file from the start up to <paramref name="length"/>: rows past the known ones are added, and every store parses
    /// the rows it has not got yet. Rows the index and all stores already have are only stepped over.
    /// </summary>
    private void Pass(FileState state, CsvSchema schema, bool fresh, bool catchUpOnly, long length, DateTime writeUtc)
    {
        int[] rowLines;
        int known;
        KeyValuePair<StoreKey, ColumnStore>[] stores;
        lock (state.Gate)
        {
            if (fresh)
            {
                state.Generation = Interlocked.Increment(ref _generationSeed);
                state.RowLines = new int[InitialRows];
                state.RowCount = 0;
                state.TailRow = null;
                state.CommittedEnd = 0;
                state.Probe = [];
                state.Scanned = false;
                foreach (var store in state.Stores.Values)
                {
                    store.Values = new double[InitialRows];
                    store.Parsed = 0;
                }
            }
            state.Schema = schema;
            rowLines = state.RowLines;
            known = state.RowCount;
            stores = state.Stores.ToArray();
            foreach (var store in state.Stores.Values)
            {
                store.Written = store.Parsed;
            }
        }

        int maxColumn = stores.Length == 0 ? -1 : stores.Max(s => s.Key.Column);
        var byColumn = new List<KeyValuePair<StoreKey, ColumnStore>>[maxColumn + 1];
        foreach (var s in stores)
        {
            if (s.Key.Column >= 0)
            {
                (byColumn[s.Key.Column] ??= new()).Add(s);
            }
        }
        int MinWritten()
        {
            int min = int.MaxValue;
            foreach (var s in stores)
            {
                min = Math.Min(min, s.Value.Written);
            }
            return min;
        }

        void Publish(int rows)
        {
            lock (state.Gate)
            {
                state.RowLines = rowLines;
                state.RowCount = Math.Max(state.RowCount, rows);
                foreach (var s in stores)
                {
                    s.Value.Parsed = s.Value.Written;
                }
            }
        }

        void Append(ColumnStore store, double value)
        {
            if (store.Written == store.Values.Length)
            {
                var larger = new double[store.Values.Length * 2];
                Array.Copy(store.Values, larger, store.Written);
                lock (state.Gate)
                {
                    store.Values = larger;
                }
            }
            store.Values[store.Written++] = value;
        }

        byte delimiter = (byte)schema.Delimiter;
        long dataStart = state.DataStart;
        long line = -1;
        int row = 0;
        long committedEnd = 0;
        byte[] tailRow = null;
        int tailLine = 0;
        bool reachedEnd = true;
        int minWritten = MinWritten();

        using (var reader = new CsvLineReader(state.Path, length))
        {
            Span<byte> lastByte = stackalloc byte[1];
            bool endsWithNewline = length > 0 && TextLinePatch.ReadFully(reader.Handle, lastByte, length - 1) == 1 && lastByte[0] == (byte)'\n';

            while (reader.TryReadLine(out var span))
            {
                line++;
                bool terminated = endsWithNewline || reader.BytesConsumed < length;
                if (!terminated)
                {
                    if (line >= dataStart && line <= int.MaxValue && !CsvCell.IsBlank(span))
                    {
                        tailRow = span.ToArray();
                        tailLine = (int)line;
                    }
                    break;
                }
                committedEnd = reader.BytesConsumed;
                if (line < dataStart || CsvCell.IsBlank(span))
                {
                    continue;
                }
                if (line > int.MaxValue || row == int.MaxValue - 1)
                {
                    // Rows and lines are ints in the answers; what lies beyond is not indexed.
                    break;
                }

                if (row >= known)
                {
                    if (row == rowLines.Length)
                    {
                        var larger = new int[rowLines.Length * 2];
                        Array.Copy(rowLines, larger, row);
                        rowLines = larger;
                        lock (state.Gate)
                        {
                            state.RowLines = larger;
                        }
                    }
                    rowLines[row] = (int)line;
                }

                if (minWritten == row)
                {
                    var fields = new CsvFields(span, delimiter);
                    int f = 0;
                    while (f <= maxColumn && fields.Next(out var field))
                    {
                        var wanting = byColumn[f];
                        if (wanting is not null)
                        {
                            foreach (var s in wanting)
                            {
                                if (s.Value.Written == row)
                                {
                                    Append(s.Value, ParseCell(field, s.Key.Format));
                                }
                            }
                        }
                        f++;
                    }
                    // A short row: the columns it lacks are NaN.
                    foreach (var s in stores)
                    {
                        if (s.Value.Written == row)
                        {
                            Append(s.Value, double.NaN);
                        }
                    }
                    minWritten = MinWritten();
                }
                row++;

                if (row % PublishEveryRows == 0)
                {
                    Publish(row);
                }
                if (catchUpOnly && row >= known && minWritten >= known)
                {
                    // Nothing changed on disk: once the columns have caught up, the rest is already indexed.
                    reachedEnd = false;
                    break;
                }
            }
        }

        byte[] probe = [];
        if (reachedEnd && committedEnd > 0)
        {
            probe = new byte[(int)Math.Min(ProbeBytes, committedEnd)];
            using var handle = File.OpenHandle(state.Path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, FileOptions.None, 0);
            if (TextLinePatch.ReadFully(handle, probe, committedEnd - probe.Length) < probe.Length)
            {
                probe = [];
            }
        }

        Publish(row);
        if (reachedEnd)
        {
            lock (state.Gate)
            {
                state.TailRow = tailRow;
                state.TailLine = tailLine;
                state.CommittedEnd = committedEnd;
                state.Probe = probe;
                state.ObservedLength = length;
                state.ObservedWriteUtc = writeUtc;
                state.Scanned = true;
            }
        }
    }

}
