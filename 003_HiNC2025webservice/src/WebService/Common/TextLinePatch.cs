using System.Buffers;
using Hi.Common.PathUtils;
using Microsoft.Win32.SafeHandles;

namespace SyleMex_webservice.Common;

/// <summary>
/// Change chosen lines of a text file without reading or re-encoding the rest: terminators are kept as they are, so a mixed-ending file stays
/// untouched, and text that was never UTF-8 to begin with is carried through byte for byte.
/// </summary>
internal static class TextLinePatch
{
    /// <summary>
    /// 1 &lt;&lt; 20 = 1,048,576 bytes. It is the chunk for both the scan and the copy, and the
    /// temporary stream's buffer.
    /// </summary>
    private const int ChunkBytes = 1 << 20;

    private const int MaxLineKiB = 16;
    /// <summary>
    /// 16 * 1024 = 16,384 bytes; limits both the new text and the old line being replaced.
    /// </summary>
    private const int MaxLineBytes = MaxLineKiB * 1024;

    /// <summary>
    /// ReplaceWithRetriesAsync compares IOException.HResult against these two to tell a replace
    /// that could not move the copy into place.
    /// </summary>
    private const int HResultUnableToMoveReplacement = unchecked((int)0x80070498);
    private const int HResultUnableToMoveReplacement2 = unchecked((int)0x80070499);

    private const string ChangedWhileRewriting = "The file changed on disk while it was being rewritten";

    /// <summary>
    /// Writes to one file are serialized through a fixed set of gates, picked by the hash of the full path. <see cref="Enter"/> is for the
    /// callers that cannot await; <see cref="EnterAsync"/> for all others.
    /// </summary>
    private const int GateStripes = 64;
    /// <summary>
    /// Distinct paths can land on the same stripe and wait on each other. That costs throughput but
    /// keeps writes to one file serialized.
    /// </summary>
    private static readonly SemaphoreSlim[] Gates = CreateGates();

    private static SemaphoreSlim[] CreateGates()
    {
        var gates = new SemaphoreSlim[GateStripes];
        for (int i = 0; i < gates.Length; i++)
        {
            gates[i] = new SemaphoreSlim(1, 1);
        }
        return gates;
    }

    private static SemaphoreSlim GateOf(string path)
    {
        // The full path is used so that "a.txt" and "./a.txt" share one gate. On Windows the
        // comparer ignores case, so differently cased spellings share it too.
        var fullPath = Path.GetFullPath(path);
        // GateStripes is a power of two, so the mask keeps the index in 0..63 even for a negative
        // hash; for example, -5 & 63 = 59. A stripe count that is not a power of two would break
        // this.
        return Gates[PathComparer.GetHashCode(fullPath) & (GateStripes - 1)];
    }

    private static readonly StringComparer PathComparer = OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    internal static async Task<IDisposable> EnterAsync(string path, CancellationToken ct)
    {
        var gate = GateOf(path);
        // A cancelled wait leaves the gate untouched; a lease exists only once the turn is held.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        return new GateLease(gate);
    }

    internal static IDisposable Enter(string path)
    {
        var gate = GateOf(path);
        // This blocks the calling thread and cannot be cancelled.
        gate.Wait();
        return new GateLease(gate);
    }

    private sealed class GateLease : IDisposable
    {
        /// Exchanged rather than read, because <see cref="IDisposable.Dispose"/> may run more than once, and the second run must not release
        /// a turn that is no longer held.
        private SemaphoreSlim? _gate;

        public GateLease(SemaphoreSlim gate) => _gate = gate;

        public void Dispose() => Interlocked.Exchange(ref _gate, null)?.Release();
    }

    /// <summary>
    /// Six delays doubling from 50 ms, 3,150 ms in all. Attempts 0 to 5 wait after failing, and
    /// attempt 6 gives up.
    /// </summary>
    private static readonly int[] ReplaceDelaysMs = [50, 100, 200, 400, 800, 1600];

    private static readonly byte[] CrLf = [0x0D, 0x0A];

    /// <summary>
    /// Apply the edits at their given lines. <see cref="LineEdit.OldText"/> makes sure an edit can only be applied to the line the caller has
    /// actually seen.
    /// </summary>
    public static Task<(long Length, bool Patched)> ApplyAsync(
        string path,
        IReadOnlyList<LineEdit> edits,
        long expectedLength,
        CancellationToken ct) => ApplyAsync(path, new LinePatch(edits, null, null), expectedLength, ct);

    /// <summary>
    /// Replace, delete and insert lines. The file must still have the length the caller expects, and a patch that names a line beyond the end
    /// of the file is refused outright.
    /// </summary>
    public static async Task<(long Length, bool Patched)> ApplyAsync(
        string path,
        LinePatch patch,
        long expectedLength,
        CancellationToken ct)
    {
        // Rejected before the exclusion is taken, so bad requests never wait behind a write.
        var plan = Validate(patch);
        // 0 is allowed: an empty file can still take lines inserted at its start.
        if (expectedLength < 0)
        {
            throw new LinePatchRequestException("expectedLength must be at least 0");
        }

        using var lease = await EnterAsync(path, ct).ConfigureAwait(false);
        // The path is resolved again once the gate is held, so the path written is the one the
        // policy gives now.
        path = Held(path);
        RefuseUneditable(path);

        string? tmp = null;
        try
        {
            long written = expectedLength;
            DateTime writeUtc;
            long contentStart;
            // The share flags let others keep reading, writing and deleting. The length and
            // write-time checks, not the share mode, are what detect their changes.
            using (var source = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, FileOptions.SequentialScan, 0))
            {
                Confirmed(source, path);
                var measured = RandomAccess.GetLength(source);
                if (measured != expectedLength)
                {
                    throw new LinePatchConflictException(
                        $"The file changed on disk (length {measured}, expected {expectedLength})");
                }
                // The write time is taken through the open handle. It is compared again before the
                // in-place write and before each replace attempt, to catch a write that kept the
                // length.
                writeUtc = File.GetLastWriteTimeUtc(source);

                contentStart = await ScanAsync(source, plan, expectedLength, ct).ConfigureAwait(false);
                // This is checked again after the scan: a truncate or append during it would leave
                // the recorded offsets pointing into a different text.
                if (RandomAccess.GetLength(source) != expectedLength)
                {
                    throw new LinePatchConflictException(ChangedWhileRewriting);
                }

                PlanLineBreaks(source, plan, contentStart);

                // The file is written in place only when every planned line is a plain replacement
                // of the same UTF-8 byte length. For example, "ab" replaced by "é" is 2 bytes for
                // 2, so nothing after it moves.
                if (!Array.TrueForAll(plan, p => !p.Structural && p.SameLength))
                {
                    // Some edit changes a length or moves lines, so everything after it moves: the whole text is written to a temporary
                    // copy that then replaces the file.
                    tmp = Held(Path.Combine(Path.GetDirectoryName(path) ?? string.Empty,
                        $"{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp"));
                    written = await CopyToTempAsync(source, tmp, plan, expectedLength, ct).ConfigureAwait(false);
                }
            }

            if (tmp is not null && contentStart == 0)
            {
                tmp = Held(tmp);
                if (StartsWithBom(tmp))
                {
                    // A file without a byte-order mark must not get one from its new first line, because reading it back would then
                    // drop a U+FEFF that was meant as text.
                    throw new LinePatchRequestException(
                        "the first line of a file without a byte-order mark would start with U+FEFF (it would read back as one)");
                }
            }

            if (tmp is null)
            {
                // An in-place patch keeps the length, so expectedLength is returned as it is.
                await WriteInPlaceAsync(path, plan, expectedLength, writeUtc, ct).ConfigureAwait(false);
                return (expectedLength, true);
            }

            await ReplaceWithRetriesAsync(tmp, path, expectedLength, writeUtc, ct).ConfigureAwait(false);
            // Patched is false when the file was replaced by a new copy, and Length is then the
            // copy's length.
            return (written, false);
        }
        catch
        {
            if (tmp is not null)
            {
                DiscardTemp(tmp, path);
            }
            throw;
        }
    }

    /// <summary>
    /// The edits on one line, combined: it is replaced or dropped, has lines inserted after it (and, for line 0, before it), and carries what
    /// the scan found there. A line edited twice is rejected rather than letting one edit silently win.
    /// </summary>
    private sealed class PlannedLine
    {
        public readonly long Line;
        /// null when the line is not to be replaced
        public LineEdit? Edit;
        public byte[] NewContent = [];
        /// Dropped instead: its content goes away and its terminator with it, so what follows moves up over it.
        public LineDelete? Delete;
        /// Lines inserted after this one.
        public LineInsert? InsertAfter;
        /// Their content, encoded up front so nothing can fail once the file is being rewritten.
        public byte[][] InsertAfterContent = [];
        /// Lines inserted at the start of the file; only ever the plan of line 0.
        public LineInsert? InsertBefore;
        public byte[][] InsertBeforeContent = [];
        public long Offset;               // where the line's old content starts
        public long ContentLength;        // that content, in bytes
        public bool Cr;                   // whether the old line had a CARRIAGE RETURN in front of its LINE FEED
        public bool Terminated;           // whether the line had a LINE FEED at all
        public bool Absent;               // the file is empty; only lines inserted at its start are planned here
        /// Whether the break written with this line's new pieces is a CR LF rather than a lone LINE FEED.
        public bool BreakCrLf;
        /// The old content read in full, for an edit that keeps the line's own length: compared again right before the in-place write.
        public byte[]? OldContent;

        public PlannedLine(long line) => Line = line;

        /// <summary>
        /// The lengths are UTF-8 bytes, not characters.
        /// </summary>
        public bool SameLength => Edit is not null && NewContent.Length == ContentLength;

        /// Deletes and inserts move bytes, so they always go through the copy.
        public bool Structural => Delete is not null || InsertAfter is not null || InsertBefore is not null;

        /// Planned only for lines inserted at the start of the file.
        public bool OnlyInsertBefore => Edit is null && Delete is null && InsertAfter is null;

        /// The line was the file's unterminated end and has lines inserted after it, which take that end over.
        public bool MovesEnd => !Absent && !Terminated && InsertAfter is not null;

        /// An edit that empties the file's unterminated last line.
        public bool EmptiesTail => !Absent && !Terminated && !Cr && InsertAfter is null && Delete is null
                                   && Edit is not null && NewContent.Length == 0;

        /// The first byte after the line: its content and its terminator taken together.
        public long End => Offset + ContentLength + (Cr ? 1 : 0) + (Terminated ? 1 : 0);
    }

    private static PlannedLine[] Validate(LinePatch patch)
    {
        // A null patch or null lists count as empty, and a patch with nothing in any list is
        // refused.
        var edits = patch?.Edits ?? [];
        var deletes = patch?.Deletes ?? [];
        var inserts = patch?.Inserts ?? [];
        if (edits.Count == 0 && deletes.Count == 0 && inserts.Count == 0)
        {
            throw new LinePatchRequestException("No edits");
        }

        var byLine = new Dictionary<long, PlannedLine>();
        PlannedLine At(long line)
        {
            if (!byLine.TryGetValue(line, out var p))
            {
                byLine[line] = p = new PlannedLine(line);
            }
            return p;
        }
        void CheckLine(long line)
        {
            if (line < 0)
            {
                throw new LinePatchRequestException($"line {line} is not a valid line index");
            }
        }

        // Edits are taken before deletes, so the both-replaced-and-deleted check below sees every
        // edit.
        for (int i = 0; i < edits.Count; i++)
        {
            var e = edits[i] ?? throw new LinePatchRequestException($"Edit {i} is missing");
            CheckLine(e.Line);
            var content = Encode(e.Text, $"line {e.Line}", $"line {e.Line} would be longer than {MaxLineKiB} KiB");

            var p = At(e.Line);
            if (p.Edit is not null)
            {
                throw new LinePatchRequestException($"line {e.Line} is edited twice");
            }
            p.Edit = e;
            p.NewContent = content;
        }

        for (int i = 0; i < deletes.Count; i++)
        {
            var d = deletes[i] ?? throw new LinePatchRequestException($"Delete {i} is missing");
            CheckLine(d.Line);
            var p = At(d.Line);
            if (p.Delete is not null)
            {
                throw new LinePatchRequestException($"line {d.Line} is deleted twice");
            }
            if (p.Edit is not null)
            {
                // Two answers for one line; which one would be in the file would depend on which of them happened to be applied last.
                throw new LinePatchRequestException($"line {d.Line} is both replaced and deleted");
            }
            p.Delete = d;
        }

        for (int i = 0; i < inserts.Count; i++)
        {
            var ins = inserts[i] ?? throw new LinePatchRequestException($"Insert {i} is missing");
            // -1 means the start of the file; anything lower is refused.
            if (ins.After < -1)
            {
                throw new LinePatchRequestException($"line {ins.After} is not a valid place to insert after");
            }
            var where = ins.After < 0 ? "the start of the file" : $"line {ins.After}";
            if (ins.Texts is null || ins.Texts.Count == 0)
            {
                throw new LinePatchRequestException($"the insert after {where} has no lines");
            }
            var content = new byte[ins.Texts.Count][];
            for (int k = 0; k < content.Length; k++)
            {
                content[k] = Encode(ins.Texts[k], $"inserted line {k} after {where}",
                    $"inserted line {k} after {where} would be longer than {MaxLineKiB} KiB");
            }
            if (ins.After < 0)
            {
                var p = At(0);
                if (p.InsertBefore is not null)
                {
                    throw new LinePatchRequestException("lines are inserted at the start of the file twice");
                }
                p.InsertBefore = ins;
                p.InsertBeforeContent = content;
            }
            else
            {
                var p = At(ins.After);
                if (p.InsertAfter is not null)
                {
                    // The order the two would end up in is something the caller could not know.
                    throw new LinePatchRequestException($"lines are inserted after line {ins.After} twice");
                }
                p.InsertAfter = ins;
                p.InsertAfterContent = content;
            }
        }

        var plan = byLine.Values.ToArray();
        // The plan is sorted ascending so the scan and the copy each pass through the file once,
        // front to back.
        Array.Sort(plan, (a, b) => a.Line.CompareTo(b.Line));
        return plan;
    }

    /// <summary>
    /// A line's content without the line break, encoded as UTF-8. Rejected when it is longer than one line may be.
    /// </summary>
    private static byte[] Encode(string? text, string what, string tooLong)
    {
        if (text is null)
        {
            throw new LinePatchRequestException($"{what}: the text is missing");
        }
        // Only LINE FEED is refused here; a CARRIAGE RETURN is judged in PlanLineBreaks against
        // the break written after it.
        if (text.Contains('\n'))
        {
            throw new LinePatchRequestException($"{what}: the text must not contain a line break");
        }
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        // The limit is in bytes, not characters: 16,384 bytes is 5,461 three-byte characters.
        if (bytes.Length > MaxLineBytes)
        {
            throw new LinePatchRequestException(tooLong);
        }
        return bytes;
    }

    /// <summary>
    /// The path as the path policy resolves it for writing.
    /// </summary>
    private static string Held(string path) => PathPolicy.Current.Resolve(null, path, PathAccess.Write);

    private static void Confirmed(SafeFileHandle handle, string path) => PathPolicy.Current.ConfirmOpened(handle, path, PathAccess.Write);

    /// <summary>
    /// Refuses a file that is gone, is a link, or is read-only.
    /// </summary>
    private static void RefuseUneditable(string path)
    {
        var entry = new FileInfo(path);
        if (!entry.Exists)
        {
            throw new LinePatchConflictException("The file was removed while it was being rewritten");
        }
        if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new LinePatchRequestException(LinePatchRefusal.FileIsLink,
                "The file is a link and cannot be edited here");
        }
        if (entry.Attributes.HasFlag(FileAttributes.ReadOnly))
        {
            throw new LinePatchRequestException(LinePatchRefusal.FileReadOnly,
                "The file is read-only");
        }
    }

    /// <summary>
    /// Reads through the file once, recording each planned line's content bounds; does nothing else, so a refusal leaves the caller's file and
    /// any temporary copy untouched.
    /// </summary>
    private static async Task<long> ScanAsync(SafeFileHandle source, PlannedLine[] plan, long length,
        CancellationToken ct)
    {
        // The file is read in chunks.
        var chunk = ArrayPool<byte>.Shared.Rent(ChunkBytes);
        // One edit cannot be longer than this, so a longer line is beyond editing and is told about when the first byte over the limit
        // arrives - without holding the rest of it, however long it is.
        var collector = new byte[MaxLineBytes + 1];

        long contentStart = 0;
        try
        {
            long pos = 0, line = 0;
            int next = 0;
            bool collecting = false;
            int collected = 0;
            long lineStart = 0, rawLength = 0;
            byte lastByte = 0;

            while (next < plan.Length && pos < length)
            {
                // want is at most 1 MiB, so the cast to int cannot overflow.
                int want = (int)Math.Min(ChunkBytes, length - pos);
                int avail = await ReadFullyAsync(source, chunk.AsMemory(0, want), pos, ct).ConfigureAwait(false);
                if (avail < want)
                {
                    throw new LinePatchConflictException(ChangedWhileRewriting);
                }
                int c = 0;

                // A UTF-8 byte-order mark is not content: the first line starts after it.
                if (pos == 0 && avail >= 3 && chunk[0] == 0xEF && chunk[1] == 0xBB && chunk[2] == 0xBF)
                {
                    c = 3;
                }
                if (pos == 0)
                {
                    contentStart = c;
                }

                while (c < avail && next < plan.Length)
                {
                    if (!collecting)
                    {
                        // Skip the lines in front of the next planned one.
                        if (line < plan[next].Line)
                        {
                            var seg = chunk.AsSpan(c, avail - c);
                            int newLines = seg.Count((byte)'\n');
                            if (line + newLines < plan[next].Line)
                            {
                                line += newLines;
                                c = avail;
                                continue;
                            }
                            // Here the count above has shown there are enough LINE FEEDs left in
                            // this chunk, so each IndexOf finds one and never returns -1.
                            while (line < plan[next].Line)
                            {
                                c += chunk.AsSpan(c, avail - c).IndexOf((byte)'\n') + 1;
                                line++;
                            }
                            // The target line starts exactly at the next chunk's first byte, so
                            // collecting begins there. A file that ends in a LINE FEED has no line
                            // after it: a plan reaching past the last terminator ends in
                            // BeyondEnd.
                            if (c >= avail)
                            {
                                continue;
                            }
                        }
                        collecting = true;
                        collected = 0;
                        rawLength = 0;
                        lineStart = pos + c;
                    }

                    int nl = chunk.AsSpan(c, avail - c).IndexOf((byte)'\n');
                    int segLength = nl < 0 ? avail - c : nl;
                    if (segLength > 0)
                    {
                        rawLength += segLength;
                        // lastByte is the byte before the LINE FEED even when that feed arrives in
                        // the next chunk. It is only read when rawLength > 0, so a value left over
                        // from an earlier line never counts.
                        lastByte = chunk[c + segLength - 1];
                    }
                    // The collector holds MaxLineBytes + 1 = 16,385 bytes, so a line of exactly
                    // 16,384 content bytes plus its CR still fits. A line to be replaced that
                    // overflows it is refused at once; any other line keeps only its first bytes,
                    // which are enough to compare OldText.
                    int copy = Math.Min(segLength, collector.Length - collected);
                    if (copy < segLength && plan[next].Edit is not null)
                    {
                        throw TooLong(line);
                    }
                    chunk.AsSpan(c, copy).CopyTo(collector.AsSpan(collected));
                    collected += copy;

                    if (nl < 0)
                    {
                        c = avail;
                        continue;
                    }

                    Locate(plan[next], lineStart, collector.AsSpan(0, collected), rawLength, lastByte,
                        terminated: true);

                    collecting = false;
                    next++;
                    line++;
                    c += nl + 1;
                }

                pos += avail;
            }

            if (collecting)
            {
                Locate(plan[next], lineStart, collector.AsSpan(0, collected), rawLength, lastByte,
                    terminated: false);
                next++;
            }

            // An empty file still takes lines inserted at its start.
            if (next < plan.Length && plan[next].Line == 0 && plan[next].OnlyInsertBefore)
            {
                var p = plan[next];
                p.Absent = true;
                p.Offset = contentStart;
                next++;
            }

            if (next < plan.Length)
            {
                throw BeyondEnd(plan[next].Line);
            }
            return contentStart;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(chunk);
        }
    }

    /// <summary>
    /// Records where a planned line's content lies, after checking the text the caller saw against what is on disk. A carriage return right
    /// before the line feed is not part of the content.
    /// </summary>
    private static void Locate(PlannedLine p, long offset, ReadOnlySpan<byte> kept, long rawLength,
        byte lastByte, bool terminated)
    {
        static bool Differs(string? expected, string actual) =>
            expected is not null && !string.Equals(expected, actual, StringComparison.Ordinal);

        // rawLength > 0 keeps a stale lastByte from making an empty line look like one with a CR.
        var cr = rawLength > 0 && lastByte == (byte)'\r';
        var contentLength = rawLength - (cr ? 1 : 0);

        if (p.Edit is not null)
        {
            if (contentLength > MaxLineBytes)
            {
                throw TooLong(p.Line);
            }
            var content = kept[..(int)contentLength];
            var text = System.Text.Encoding.UTF8.GetString(content);
            // Bytes that do not come back the same through UTF-8 cannot be edited as text.
            if (!System.Text.Encoding.UTF8.GetBytes(text).AsSpan().SequenceEqual(content))
            {
                throw new LinePatchRequestException(
                    LinePatchRefusal.LineNotUtf8, $"line {p.Line} is not UTF-8 and cannot be edited here", p.Line);
            }
            if (Differs(p.Edit.OldText, text) || Differs(p.InsertAfter?.OldText, text))
            {
                throw new LinePatchConflictException($"line {p.Line} changed on disk");
            }
            // OldContent is kept only for lines that will be written in place.
            if (p.NewContent.Length == contentLength && !p.Structural)
            {
                p.OldContent = content.ToArray();
            }
        }
        else if (!p.OnlyInsertBefore)
        {
            // Whatever of the line is there, up to the length limit, truncated at a character boundary.
            int keep = (int)Math.Min(contentLength, MaxLineBytes);
            var content = kept[..keep];
            if (keep < contentLength)
            {
                content = content[..TextLineIndexService.Utf8CompleteLength(content)];
            }
            var text = System.Text.Encoding.UTF8.GetString(content);
            if (Differs(p.Delete?.OldText, text) || Differs(p.InsertAfter?.OldText, text))
            {
                throw new LinePatchConflictException($"line {p.Line} changed on disk");
            }
        }

        p.Offset = offset;
        p.ContentLength = contentLength;
        p.Cr = cr;
        p.Terminated = terminated;
    }

    /// <summary>
    /// Decides for each planned line whether the break written with its new pieces is a CR LF or a lone LINE FEED: the line's own ending when
    /// it has one, and otherwise the one in front of it. Texts that would end in a stray carriage return are refused.
    /// </summary>
    private static void PlanLineBreaks(SafeFileHandle source, PlannedLine[] plan, long contentStart)
    {
        RefuseBomLookalike(plan, contentStart);

        foreach (var p in plan)
        {
            if (p.Absent)
            {
                p.BreakCrLf = false;
                continue;
            }
            // A last line that ends in a CARRIAGE RETURN with no LINE FEED counts as Cr. Its
            // content stops before the CR, and CR LF is what its new pieces get.
            if (p.Terminated || p.Cr)
            {
                p.BreakCrLf = p.Cr;
                continue;
            }
            // An unterminated last line needs a break only when something follows it or it is
            // emptied. It borrows the ending of the break in front of it; in a single-line file
            // there is none, so LF is used.
            bool needsBreak = p.InsertAfter is not null || p.InsertBefore is not null || p.EmptiesTail;
            if (needsBreak)
            {
                p.BreakCrLf = PreviousBreakIsCrLf(source, p.Offset, contentStart);
            }
        }

        // A text ending in a carriage return is refused wherever no CR LF is written after it.
        foreach (var p in plan)
        {
            if (p.Edit is not null && p.Delete is null)
            {
                // An edited text ending in '\r' followed by a lone LINE FEED, or left as the
                // file's last byte, would read back as part of the break and lose that character.
                bool final = p.MovesEnd ? p.BreakCrLf : p.Cr;
                if (!final && p.Edit.Text.EndsWith('\r'))
                {
                    throw new LinePatchRequestException(
                        $"line {p.Line}: the text must not end with a carriage return");
                }
            }
            if (p.InsertBefore is not null)
            {
                foreach (var text in p.InsertBefore.Texts)
                {
                    if (!p.BreakCrLf && text.EndsWith('\r'))
                    {
                        throw new LinePatchRequestException(
                            "a line inserted at the start of the file must not end with a carriage return");
                    }
                }
            }
            if (p.InsertAfter is not null)
            {
                var texts = p.InsertAfter.Texts;
                for (int k = 0; k < texts.Count; k++)
                {
                    // The last inserted line that takes over the file's end gets no break after
                    // it. A trailing '\r' there would be the file's last byte and read back as a
                    // CARRIAGE RETURN ending.
                    bool final = (!p.MovesEnd || k != texts.Count - 1) && p.BreakCrLf;
                    if (!final && texts[k].EndsWith('\r'))
                    {
                        throw new LinePatchRequestException(
                            $"a line inserted after line {p.Line} must not end with a carriage return");
                    }
                }
            }
        }
    }

    /// <summary>
    /// A file without a byte-order mark must not get a first line that starts with U+FEFF: written out, it would read back as a byte-order
    /// mark.
    /// </summary>
    private static void RefuseBomLookalike(PlannedLine[] plan, long contentStart)
    {
        if (contentStart != 0 || plan.Length == 0 || plan[0].Line != 0)
        {
            return;
        }
        var first = plan[0];
        var text = first.InsertBefore is not null ? first.InsertBefore.Texts[0]
            : first.Delete is null ? first.Edit?.Text
            : first.InsertAfter?.Texts[0];
        if (text is not null && text.StartsWith('\uFEFF'))
        {
            throw new LinePatchRequestException(
                "the first line of a file without a byte-order mark must not start with U+FEFF (it would read back as one)");
        }
    }

    private static bool StartsWithBom(string file)
    {
        using var handle = File.OpenHandle(file, FileMode.Open, FileAccess.Read,
            FileShare.Read, FileOptions.None, 0);
        Confirmed(handle, file);
        Span<byte> buffer = stackalloc byte[3];
        return ReadFully(handle, buffer, 0) == 3 && buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF;
    }

    /// Whether the break before a line's content is a CR LF: the byte two places in front of the content is a CARRIAGE RETURN.
    private static bool PreviousBreakIsCrLf(SafeFileHandle source, long offset, long contentStart)
    {
        if (offset - 2 < contentStart)
        {
            return false;
        }
        Span<byte> prior = stackalloc byte[1];
        return ReadFully(source, prior, offset - 2) == 1 && prior[0] == (byte)'\r';
    }

    private static LinePatchRequestException TooLong(long line) =>
        new($"line {line} is longer than {MaxLineKiB} KiB and cannot be edited here");

    private static LinePatchRequestException BeyondEnd(long line) =>
        new($"line {line} is beyond the last line of the file");

    private static async Task WriteInPlaceAsync(string path, PlannedLine[] plan, long length, DateTime writeUtc,
        CancellationToken ct)
    {
        using var handle = await OpenForInPlaceAsync(path, ct).ConfigureAwait(false);
        // A fresh handle must show the same length and write time as the scan did, or the offsets
        // no longer apply.
        if (RandomAccess.GetLength(handle) != length || File.GetLastWriteTimeUtc(handle) != writeUtc)
        {
            throw new LinePatchConflictException(ChangedWhileRewriting);
        }
        // Compared before anything is written: overwriting the file at an offset it no longer points to would ruin the line that really owns it.
        foreach (var p in plan)
        {
            // The cast cannot overflow: in-place lines are replacements of at most 16,384 bytes.
            var current = new byte[(int)p.ContentLength];
            if (ReadFully(handle, current, p.Offset) != current.Length
                || !current.AsSpan().SequenceEqual(p.OldContent))
            {
                throw new LinePatchConflictException($"line {p.Line} changed on disk");
            }
        }
        // This is the last point where cancellation is honoured. The writes below take no token,
        // so a cancel cannot stop them after only some of the lines are written.
        ct.ThrowIfCancellationRequested();

        foreach (var p in plan)
        {
            RandomAccess.Write(handle, p.NewContent, p.Offset);
        }
        RandomAccess.FlushToDisk(handle);
    }

    /// <summary>
    /// Opens the file for reading and writing, retrying with growing delays while it is in use.
    /// </summary>
    private static async Task<SafeFileHandle> OpenForInPlaceAsync(string path, CancellationToken ct)
    {
        for (int attempt = 0; ; attempt++)
        {
            path = Held(path);
            PathRefusedException? refused;
            try
            {
                var handle = File.OpenHandle(path, FileMode.Open, FileAccess.ReadWrite,
                    FileShare.Read | FileShare.Write | FileShare.Delete, FileOptions.None, 0);
                // A policy refusal is not retried; only an IOException other than a missing file
                // is.
                if (PathPolicy.Current.TryConfirmOpened(handle, path, PathAccess.Write, out var refusal))
                {
                    return handle;
                }
                handle.Dispose();
                refused = new PathRefusedException(refusal, path);
            }
            catch (IOException ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                throw new LinePatchConflictException("The file was removed while it was being rewritten");
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new LinePatchRequestException(LinePatchRefusal.DiskAccessDenied,
                    "Access to the file was denied", null, ex);
            }
            catch (IOException ex)
            {
                if (attempt >= ReplaceDelaysMs.Length)
                {
                    throw new LinePatchRequestException(LinePatchRefusal.DiskInUse,
                        "The file is in use and could not be written; try again in a moment", null, ex);
                }
                refused = null;
            }

            if (refused is not null)
            {
                // It is thrown outside the try so none of the catches above can turn it into a
                // retry or another refusal.
                throw refused;
            }
            await Task.Delay(ReplaceDelaysMs[attempt], ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes the patched text to a new temporary file next to the original. <see cref="FileMode.CreateNew"/> refuses to overwrite a file
    /// that is already there.
    /// </summary>
    /// <returns>The text's total length in bytes, the terminators included.</returns>
    private static async Task<long> CopyToTempAsync(SafeFileHandle source, string tmp, PlannedLine[] plan,
        long length, CancellationToken ct)
    {
        // Read and written in chunks of 1 MiB.
        var chunk = ArrayPool<byte>.Shared.Rent(ChunkBytes);
        try
        {
            FileStream created;
            try
            {
                // With CreateNew and Share None, an existing file of that name is refused rather
                // than overwritten, and nothing else opens the copy while it is written.
                created = new FileStream(tmp, new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    Share = FileShare.None,
                    BufferSize = ChunkBytes,
                    Options = FileOptions.Asynchronous | FileOptions.SequentialScan,
                });
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new LinePatchRequestException(LinePatchRefusal.DiskAccessDenied,
                    "Access to the file was denied", null, ex);
            }
            if (!PathPolicy.Current.TryConfirmOpened(created.SafeFileHandle, tmp, PathAccess.Write, out var refusal))
            {
                PathPolicy.RemoveRefusedNew(created);
                throw new PathRefusedException(refusal, tmp);
            }
            // Once confirmed, the copy is disposed on every later failure.
            await using var output = created;

            long from = 0;
            foreach (var p in plan)
            {
                // Bytes up to the line's content, the byte-order mark included, are copied
                // verbatim.
                await CopyRangeAsync(source, output, chunk, from, p.Offset, ct).ConfigureAwait(false);

                // The break written with this line's new pieces: CR LF or a lone LINE FEED.
                var startBreak = p.BreakCrLf ? CrLf.AsMemory() : CrLf.AsMemory(1, 1);
                if (p.InsertBeforeContent is not null)
                {
                    foreach (var line in p.InsertBeforeContent)
                    {
                        await output.WriteAsync(line, ct).ConfigureAwait(false);
                        await output.WriteAsync(startBreak, ct).ConfigureAwait(false);
                    }
                }
                if (p.Absent || p.Delete is not null)
                {
                    // Dropped, or not there at all: nothing of the line is written, its terminator included.
                }
                else
                {
                    if (p.Edit is not null)
                    {
                        await output.WriteAsync(p.NewContent, ct).ConfigureAwait(false);
                    }
                    else
                    {
                        await CopyRangeAsync(source, output, chunk, p.Offset, p.Offset + p.ContentLength, ct)
                            .ConfigureAwait(false);
                    }

                    // A line that was the unterminated end and is now followed by inserted lines, or is emptied there, gets the break
                    // owed to it; any other line keeps its own terminator.
                    if (p.MovesEnd || p.EmptiesTail)
                    {
                        await output.WriteAsync(startBreak, ct).ConfigureAwait(false);
                    }
                    else
                    {
                        // With Cr and Terminated, bytes 0..2 give CR LF; Terminated alone gives
                        // 1..2 (LF); Cr alone gives 0..1 (CR); neither writes nothing.
                        var terminatorStart = p.Cr ? 0 : 1;
                        var to = p.Terminated ? 2 : 1;
                        if (to > terminatorStart)
                        {
                            await output.WriteAsync(CrLf.AsMemory(terminatorStart, to - terminatorStart), ct).ConfigureAwait(false);
                        }
                    }
                }

                if (p.InsertAfterContent is not null)
                {
                    for (int k = 0; k < p.InsertAfterContent.Length; k++)
                    {
                        await output.WriteAsync(p.InsertAfterContent[k], ct).ConfigureAwait(false);

                        // The last inserted line takes over the file's unterminated end; an empty one still needs its break, or it would
                        // not be a line at all.
                        var final = p.MovesEnd && k == p.InsertAfterContent.Length - 1;
                        if (final && p.InsertAfterContent[k].Length != 0)
                        {
                            continue;
                        }
                        await output.WriteAsync(startBreak, ct).ConfigureAwait(false);
                    }
                }

                // An absent line has End equal to Offset, so nothing is skipped. Deleting the
                // unterminated last line leaves the previous line's terminator as the file's end.
                from = p.End;
            }
            await CopyRangeAsync(source, output, chunk, from, length, ct).ConfigureAwait(false);
            await output.FlushAsync(ct).ConfigureAwait(false);
            // Written through to the disk before the copy replaces the file, so a crash in between cannot leave the file pointing at
            // data that was never flushed.
            output.Flush(true);
            return output.Length;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(chunk);
        }
    }

    private static async Task CopyRangeAsync(SafeFileHandle source, FileStream output, byte[] chunk, long from,
        long to, CancellationToken ct)
    {
        while (from < to)
        {
            int want = (int)Math.Min(ChunkBytes, to - from);
            int got = await ReadFullyAsync(source, chunk.AsMemory(0, want), from, ct).ConfigureAwait(false);
            if (got < want)
            {
                // Shorter than expected: the file was cut while it was being read.
                throw new LinePatchConflictException(ChangedWhileRewriting);
            }
            await output.WriteAsync(chunk.AsMemory(0, got), ct).ConfigureAwait(false);
            from += got;
        }
    }

    /// <summary>
    /// Looped, because one read may return less than was asked for.
    /// </summary>
    private static async ValueTask<int> ReadFullyAsync(SafeFileHandle handle, Memory<byte> buffer, long at,
        CancellationToken ct)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int n = await RandomAccess.ReadAsync(handle, buffer[total..], at + total, ct).ConfigureAwait(false);
            if (n <= 0)
            {
                break;
            }
            total += n;
        }
        return total;
    }

    internal static int ReadFully(SafeFileHandle handle, Span<byte> buffer, long at)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int n = RandomAccess.Read(handle, buffer[total..], at + total);
            if (n <= 0)
            {
                break;
            }
            total += n;
        }
        return total;
    }

    /// <summary>
    /// Swap in the finished temporary copy with <see cref="File.Replace"/>, retrying with growing delays while the file is in use. Before each
    /// attempt the file must still have the length and write time it had when it was read. When the replace reports that it could not move
    /// the copy into place and the name is then free, the copy is moved there by hand.
    /// </summary>
    private static async Task ReplaceWithRetriesAsync(string tmp, string path, long length, DateTime writeUtc,
        CancellationToken ct)
    {
        // movedAway carries over to the next attempt, which then checks whether the name is free.
        bool movedAway = false;
        for (int attempt = 0; ; attempt++)
        {
            path = Held(path);
            tmp = Held(tmp);
            var entry = new FileInfo(path);
            if (!entry.Exists)
            {
                // An earlier attempt left the name free: the copy is moved into place.
                if (movedAway)
                {
                    File.Move(tmp, path);
                    return;
                }
                throw new LinePatchConflictException("The file was removed while it was being rewritten");
            }
            // Written to since it was read: the patch no longer applies.
            if (entry.Length != length || entry.LastWriteTimeUtc != writeUtc)
            {
                throw new LinePatchConflictException(ChangedWhileRewriting);
            }

            try
            {
                File.Replace(tmp, path, null);
                return;
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new LinePatchRequestException(LinePatchRefusal.DiskAccessDenied,
                    "Access to the file was denied", null, ex);
            }
            catch (IOException ex)
            {
                // The replace could not move the copy into place: retried at once, without waiting.
                movedAway = ex.HResult is HResultUnableToMoveReplacement or HResultUnableToMoveReplacement2;
                // After the last attempt, if the replace still could not move the copy and the
                // name is free, the copy is moved in by hand.
                if (attempt >= ReplaceDelaysMs.Length)
                {
                    if (movedAway && !File.Exists(path))
                    {
                        File.Move(tmp, path);
                        return;
                    }
                    throw new LinePatchRequestException(LinePatchRefusal.DiskInUse,
                        "The file is in use and could not be replaced; try again in a moment", null, ex);
                }
            }

            if (!movedAway)
            {
                await Task.Delay(ReplaceDelaysMs[attempt], ct).ConfigureAwait(false);
            }
        }
    }

    private static void DiscardTemp(string tmp, string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(tmp);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
