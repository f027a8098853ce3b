// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.SqliteUtils;

namespace Hi.MachiningProcs;

/// <summary>Where a recorded piece stands: its file line, its id and its sentence.</summary>
/// <param name="LineIndex">The piece's first line in its file.</param>
/// <param name="PieceId">The piece's id (its order in the recording).</param>
/// <param name="SentenceIndex">The piece's sentence index.</param>
public readonly record struct NcResultPieceAddress(int LineIndex, int PieceId, int SentenceIndex);

public partial class NcResultReview
{
    private readonly List<SyntaxPieceRecord> _pieces = [];
    private readonly Dictionary<int, (int Begin, int End)> _stepRangeOfPiece = [];

    /// <summary>The source files of the recording, by file index.</summary>
    public List<NcResultSourceFile> NcFiles { get; } = [];

    /// <summary>The recorded piece of <paramref name="pieceId"/>; false when there is none.</summary>
    public bool TryGetSyntaxPiece(int pieceId, out SyntaxPieceRecord record)
    {
        record = pieceId >= 0 && pieceId < _pieces.Count ? _pieces[pieceId] : null!;
        return record != null;
    }

    /// <summary>The steps [begin, end) of a recorded piece; false when it built none.</summary>
    public bool TryGetStepRangeOfPiece(int pieceId, out int beginStep, out int endStep)
    {
        var found = _stepRangeOfPiece.TryGetValue(pieceId, out var range);
        (beginStep, endStep) = found ? range : (-1, -1);
        return found;
    }

    /// <summary>The ids of the recorded pieces whose first line is <paramref name="lineIndex"/> of file <paramref name="fileIndex"/>, in order.</summary>
    public List<int> FindPieceIds(int fileIndex, int lineIndex)
        => FindPieceAddresses(fileIndex, lineIndex, lineIndex + 1).Select(a => a.PieceId).ToList();

    /// <summary>The addresses of the recorded pieces of file <paramref name="fileIndex"/> whose first line is in [<paramref name="lineBegin"/>, <paramref name="lineEnd"/>), by line then id.</summary>
    public IEnumerable<NcResultPieceAddress> FindPieceAddresses(int fileIndex, int lineBegin, int lineEnd)
    {
        var found = new List<NcResultPieceAddress>();
        for (var id = 0; id < _pieces.Count; id++)
        {
            var line = _pieces[id].Sentence.GetSentence()?.FirstIndexedFileLine;
            if (line != null && line.FileIndex == fileIndex && line.LineIndex >= lineBegin && line.LineIndex < lineEnd)
                found.Add(new NcResultPieceAddress(line.LineIndex, id, _pieces[id].SentenceIndex));
        }
        return found.OrderBy(a => a.LineIndex).ThenBy(a => a.PieceId);
    }
}
