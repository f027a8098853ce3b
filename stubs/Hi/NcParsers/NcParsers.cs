// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Common.Messages;

namespace Hi.NcParsers;

/// <summary>A line of an NC file, with where it stands.</summary>
public class IndexedFileLine
{
    /// <summary>Creates a file line.</summary>
    public IndexedFileLine(string filePath, int fileIndex, int lineIndex, string line)
    {
        FilePath = filePath;
        FileIndex = fileIndex;
        LineIndex = lineIndex;
        Line = line;
    }

    /// <summary>The file's path.</summary>
    public string FilePath { get; }
    /// <summary>The file's index among the files the run read.</summary>
    public int FileIndex { get; }
    /// <summary>The zero-based line index in the file.</summary>
    public int LineIndex { get; }
    /// <summary>The line's text.</summary>
    public string Line { get; }
}

/// <summary>One NC sentence (block): the file lines it spans.</summary>
public partial class Sentence
{
    /// <summary>Creates a sentence over its lines.</summary>
    public Sentence(IReadOnlyList<IndexedFileLine> lines) => IndexedFileLines = lines;

    /// <summary>The lines of the sentence.</summary>
    public IReadOnlyList<IndexedFileLine> IndexedFileLines { get; }
    /// <summary>The first line, or null.</summary>
    public IndexedFileLine? FirstIndexedFileLine => IndexedFileLines.Count > 0 ? IndexedFileLines[0] : null;

    /// <summary>The sentence's text: its lines joined by line breaks.</summary>
    public string BlockText => string.Join("\n", IndexedFileLines.Select(line => line.Line));
}

/// <summary>Something that knows the index of the NC sentence it belongs to.</summary>
public interface ISentenceIndexed
{
    /// <summary>The sentence's index in the run.</summary>
    int SentenceIndex { get; }
}

/// <summary>Something that carries an NC sentence and its index.</summary>
public interface ISentenceCarrier : ISentenceIndexed
{
    /// <summary>The sentence, or null.</summary>
    Sentence? GetSentence();
}

/// <summary>A diagnostic of an NC program: a message with the sentence it is about.</summary>
public class NcDiagnostic : Message
{
    /// <summary>Creates a diagnostic.</summary>
    public NcDiagnostic(Severity severity, string id, ISentenceCarrier? carrier, string format, params object[] args)
        : base(severity, Category.Nc, id, format, args) => SentenceCarrier = carrier;

    /// <summary>The sentence the diagnostic is about, or null.</summary>
    public ISentenceCarrier? SentenceCarrier { get; }
    /// <summary>That sentence's index, or -1.</summary>
    public int SentenceIndex => SentenceCarrier?.SentenceIndex ?? -1;
}
