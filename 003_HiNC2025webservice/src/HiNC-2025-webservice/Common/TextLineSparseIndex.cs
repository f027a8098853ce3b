using System.Buffers;
using System.Runtime.CompilerServices;

namespace SyleMex_webservice.Common;

// Snapshot of the LF-checkpoint index over the text range ContentStart .. IndexedEnd.
// The trailing partial line (after the last LF) starts at TailStart and counts as one extra line while open.
internal sealed record TextLineSnapshot(long Generation, bool IsBinary, long ContentStart, long IndexedEnd,
    long LfCount, long TailStart, long LongestLineBytes, LineCheckpoint[] Checkpoints, int CheckpointCount,
    long ObservedLength, DateTime ObservedWriteUtc, byte[] TailProbe)
{
    /// <summary>
    /// For "a\nb", LfCount is 1 and the open tail adds one, giving 2 lines. Text ending in LF, or
    /// an empty range, adds nothing.
    /// </summary>
    public long LineCount => LfCount + (IndexedEnd > TailStart ? 1 : 0);
    public bool TailOpen => IndexedEnd > TailStart;
}

internal sealed record TextLineWindow(TextLineSnapshot Snapshot, long FileLength, bool Indexing, long Offset,
    List<string> Lines, List<ClippedTextLine> Clipped);

internal readonly record struct ClippedTextLine(long Index, long OmittedBytes);
