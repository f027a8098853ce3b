using System.Buffers;
using Microsoft.Win32.SafeHandles;

namespace SyleMex_webservice.Common;

/// <summary>
/// Sequential reader over the complete lines of a file, which may still be appended to.
///
/// <list type="bullet">
/// <item>Every read is positioned. The caller's reader keeps its own offset, so there is no
///   shared file offset for a second reader on the same handle to move.</item>
/// <item>The target is fixed when the scan starts and bytes past it are ignored. This keeps rows
///   and their line numbers aligned while a writer goes on, without coordinating with it.</item>
/// </list>
///
/// Reads go through <see cref="RandomAccess"/> in 1 MiB chunks. A value is a span into the
/// buffer, so one returned line stays valid only until the next <see cref="TryReadLine"/> call —
/// copy values out, never hold them.
/// </summary>
internal sealed class CsvLineReader : IDisposable
{
    private const int ChunkBytes = 1 << 20;

    // A line longer than this is not a CSV line. The buffer grows to fit one, so without a cap a
    // file with no newline anywhere would allocate toward the whole file. 64 MiB refuses a file
    // that is damaged or the wrong kind.
    private const int MaxLineBytes = 64 << 20;

    /// <summary>
    /// Dispose closes this handle, and Handle shares it out, so a second reader using it must
    /// finish first.
    /// </summary>
    private readonly SafeFileHandle _handle;
    private readonly long _target;

    private byte[] _buffer;

    // Valid bytes are _buffer[_start, _end); _filePos is the file offset the next read starts at.
    private int _start;
    private int _end;
    private long _filePos;
    private bool _eof;
    private bool _bomChecked;

    public CsvLineReader(string path, long target)
    {
        // Read+Write+Delete sharing: this reader never writes, and the file may still be written
        // or replaced by its producer while it is read.
        _handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, FileOptions.SequentialScan);
        // A negative target becomes 0, so the first Fill reports end of file and no line is
        // returned.
        _target = Math.Max(0, target);
        _buffer = ArrayPool<byte>.Shared.Rent(ChunkBytes);
    }

    /// <summary>The opened file, for a second reader over the same bytes.</summary>
    public SafeFileHandle Handle => _handle;

    /// <summary>
    /// File offset just past the last line handed out.
    /// </summary>
    public long BytesConsumed => _filePos - (_end - _start);

    /// <summary>
    /// The next complete line, without its newline. <paramref name="line"/> is valid until the
    /// next call. Returns false at <see cref="_target"/> or at end of file, whichever is first;
    /// a final line with no newline is still a line, since a write can end mid-flush exactly as
    /// well as between rows.
    /// </summary>
    public bool TryReadLine(out ReadOnlySpan<byte> line)
    {
        // Each pass of Fill either adds bytes or sets _eof, so this loop always ends.
        while (true)
        {
            ReadOnlySpan<byte> held = _buffer.AsSpan(_start, _end - _start);
            int at = held.IndexOf((byte)'\n');
            if (at >= 0)
            {
                // The span points into _buffer. Only _start moves, so nothing is copied here.
                line   = StripCr(held.Slice(0, at));
                _start += at + 1;
                return true;
            }

            if (_eof)
            {
                // An unterminated final line still counts: a write that crashed mid-flush leaves
                // one, and dropping it would leave the chart one row short of the file forever.
                if (_end > _start)
                {
                    line   = StripCr(held);
                    _start = _end;
                    return true;
                }
                line = default;
                return false;
            }

            Fill();
        }
    }

    private static ReadOnlySpan<byte> StripCr(ReadOnlySpan<byte> s)
    {
        // Removes one trailing CR only, so CRLF and LF files give the same lines. An empty line
        // stays empty.
        return s.Length > 0 && s[s.Length - 1] == (byte)'\r' ? s.Slice(0, s.Length - 1) : s;
    }

    private void Fill()
    {
        // Slide the held remainder down to the front so the read below starts at a clean offset.
        if (_start > 0)
        {
            // Sliding first means the growth below happens only when one unfinished line fills the
            // whole buffer.
            _buffer.AsSpan(_start, _end - _start).CopyTo(_buffer);
            _end -= _start;
            _start = 0;
        }

        // A line longer than the buffer: grow rather than misreport it as end of file.
        if (_end == _buffer.Length)
        {
            if (_buffer.Length >= MaxLineBytes)
                throw new IOException($"A line exceeds {MaxLineBytes} bytes");

            // Doubling from 1 MiB reaches the 64 MiB cap in six steps. Rent may return an array
            // larger than asked for.
            byte[] larger = ArrayPool<byte>.Shared.Rent(_buffer.Length * 2);
            _buffer.AsSpan(0, _end).CopyTo(larger);
            // The old array goes back to the pool only after its bytes have been copied out.
            ArrayPool<byte>.Shared.Return(_buffer);
            _buffer = larger;
        }

        long remaining = _target - _filePos;
        if (remaining <= 0)
        {
            _eof = true;
            return;
        }

        // The cast cannot overflow, because the result is at most the free space in the buffer, an
        // int.
        int want = (int)Math.Min(_buffer.Length - _end, remaining);
        int read = RandomAccess.Read(_handle, _buffer.AsSpan(_end, want), _filePos);
        // A read of 0 means the file ends before the target, so it holds fewer bytes than the
        // target.
        if (read <= 0)
        {
            _eof = true;
            return;
        }

        // A UTF-8 BOM would ride in the first field and make the first column unselectable by name.
        if (!_bomChecked)
        {
            // The first successful read lands with _start and _end still 0, so the file's first
            // bytes sit at index 0.
            _bomChecked = true;
            // The BOM is skipped by moving _start, so BytesConsumed counts its three bytes as
            // consumed.
            if (read >= 3 && _buffer[0] == 0xEF && _buffer[1] == 0xBB && _buffer[2] == 0xBF)
                _start = 3;
        }

        _filePos += read;
        _end     += read;
    }

    public void Dispose()
    {
        _handle.Dispose();
        ArrayPool<byte>.Shared.Return(_buffer);
    }
}

/// <summary>
/// One line's fields, in place. C# has no iterator that can <c>yield return</c> a span, so this
/// is the enumerator written out: construct, then drain with <see cref="Next"/>.
///
/// <para><b>Quoted fields that span lines are not supported.</b> The line reader returns at the
/// newline before this parser sees the bytes, so a quoted field that opens on one line and has no
/// closing quote runs to the end of that line.</para>
/// </summary>
internal ref struct CsvFields
{
    private readonly ReadOnlySpan<byte> _line;
    private readonly byte _delimiter;
    private int _pos;
    private bool _done;

    public CsvFields(ReadOnlySpan<byte> line, byte delimiter)
    {
        _line      = line;
        _delimiter = delimiter;
        _pos       = 0;
        _done      = false;
    }

    /// <summary>
    /// The next field. <paramref name="field"/> is for the caller to trim. Returns false once;
    /// called again it keeps that answer.
    /// </summary>
    public bool Next(out ReadOnlySpan<byte> field)
    {
        if (_done)
        {
            field = default;
            return false;
        }

        // Only a quote at the very start of a field opens a quoted field. A quote later in a field
        // is kept as text.
        if (_pos < _line.Length && _line[_pos] == (byte)'"')
        {
            // RFC 4180: a doubled quote is a literal quote. An odd quote with nothing to pair it
            // with runs to the end of the line rather than eating the rest of the file.
            int close     = _pos + 1;
            bool escaped  = false;
            while (close < _line.Length)
            {
                if (_line[close] != (byte)'"')
                { close++; continue; }

                if (close + 1 < _line.Length && _line[close + 1] == (byte)'"')
                {
                    escaped = true;
                    // Skips both quotes of a pair, so the pair never ends the field.
                    close  += 2;
                    continue;
                }
                break;
            }

            // close equals the line length when no closing quote was found, and the field then
            // runs to the end of the line.
            ReadOnlySpan<byte> raw = _line.Slice(_pos + 1, Math.Min(close, _line.Length) - (_pos + 1));
            field = escaped ? Unescape(raw) : raw;

            // Bytes between the closing quote and the next delimiter are dropped, so "ab"x,c
            // yields ab then c.
            int sep = close + 1;
            while (sep < _line.Length && _line[sep] != _delimiter)
                sep++;

            // A trailing delimiter leaves _pos at the line length, so the next call returns one
            // empty field.
            if (sep >= _line.Length)
                _done = true;
            else
                _pos = sep + 1;

            return true;
        }

        // An empty line yields a single empty field, and "a," yields a followed by an empty field.
        int at = _line.Slice(_pos).IndexOf(_delimiter);
        if (at < 0)
        {
            field = _line.Slice(_pos);
            _done = true;
        }
        else
        {
            field = _line.Slice(_pos, at);
            _pos += at + 1;
        }
        return true;
    }

    // Copies only when a doubled quote is actually present; escaped fields are rare.
    private static ReadOnlySpan<byte> Unescape(ReadOnlySpan<byte> raw)
    {
        // The result is a fresh array, so it outlives the line buffer. For example a""b becomes
        // a"b.
        byte[] buffer = new byte[raw.Length];
        int count = 0;
        for (int i = 0; i < raw.Length; i++)
        {
            buffer[count++] = raw[i];
            if (raw[i] == (byte)'"' && i + 1 < raw.Length && raw[i + 1] == (byte)'"')
                i++;
        }
        return buffer.AsSpan(0, count);
    }
}
