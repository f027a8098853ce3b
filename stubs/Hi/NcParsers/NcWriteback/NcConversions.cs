// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.NcWriteback;

/// <summary>The links from the pieces of a converted NC program to the source pieces they were written from.</summary>
public class NcConversionMap
{
    private readonly Dictionary<int, SyntaxPiece> _srcByDst = [];

    /// <summary>Links the result piece of sentence <paramref name="dstSentenceIndex"/> to its source piece.</summary>
    internal void Link(int dstSentenceIndex, SyntaxPiece srcPiece) => _srcByDst[dstSentenceIndex] = srcPiece;

    /// <summary>The source piece the result piece of sentence <paramref name="dstSentenceIndex"/> was written from, or null.</summary>
    public SyntaxPiece? GetSrcPiece(int dstSentenceIndex) => _srcByDst.GetValueOrDefault(dstSentenceIndex);
}

/// <summary>One NC conversion of a session: a source file written back as a result file, piece by piece.</summary>
public class NcConversion
{
    /// <summary>Creates the conversion of <paramref name="srcFilePath"/> into <paramref name="dstFilePath"/>.</summary>
    public NcConversion(string srcFilePath, string dstFilePath)
    {
        SrcFilePath = srcFilePath;
        DstFilePath = dstFilePath;
    }

    /// <summary>The source file.</summary>
    public string SrcFilePath { get; }

    /// <summary>The result file.</summary>
    public string DstFilePath { get; }

    /// <summary>The pieces of the result file, in their order.</summary>
    public List<SyntaxPiece> DstPieces { get; } = [];

    /// <summary>The links from result pieces to source pieces.</summary>
    public NcConversionMap Map { get; } = new();
}
