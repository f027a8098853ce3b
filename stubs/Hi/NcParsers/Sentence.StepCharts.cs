// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.NcParsers;

/// <summary>A place in the files a run read: the file, the line and the character in the line.</summary>
public class FileCharIndex
{
    /// <summary>Creates a place.</summary>
    public FileCharIndex(int fileIndex, int lineIndex, int charIndex)
    {
        FileIndex = fileIndex;
        LineIndex = lineIndex;
        CharIndex = charIndex;
    }

    /// <summary>The file's index among the files the run read.</summary>
    public int FileIndex { get; }

    /// <summary>The zero-based line index.</summary>
    public int LineIndex { get; }

    /// <summary>The zero-based character index in the line.</summary>
    public int CharIndex { get; }
}

/// <summary>The span of text a sentence takes: from its first line's start to its last line's end.</summary>
public class CharIndexSegment
{
    /// <summary>Creates a span.</summary>
    public CharIndexSegment(FileCharIndex begin, FileCharIndex end)
    {
        Begin = begin;
        End = end;
    }

    /// <summary>Where it begins.</summary>
    public FileCharIndex Begin { get; }

    /// <summary>Where it ends (the end of its last line).</summary>
    public FileCharIndex End { get; }
}

public partial class Sentence
{
    /// <summary>The span of text the sentence takes, or null for a sentence without lines.</summary>
    public CharIndexSegment? CharIndexSegment => IndexedFileLines.Count == 0 ? null
        : new CharIndexSegment(new FileCharIndex(IndexedFileLines[0].FileIndex, IndexedFileLines[0].LineIndex, 0),
            new FileCharIndex(IndexedFileLines[^1].FileIndex, IndexedFileLines[^1].LineIndex, IndexedFileLines[^1].Line.Length));
}

/// <summary>A sentence kept apart from the run that read it: its index and its lines.</summary>
public class SentenceSnapshot : ISentenceCarrier
{
    /// <summary>Creates a snapshot.</summary>
    public SentenceSnapshot(int sentenceIndex, Sentence? sentence)
    {
        SentenceIndex = sentenceIndex;
        Sentence = sentence;
    }

    /// <inheritdoc/>
    public int SentenceIndex { get; }

    /// <summary>The sentence, or null.</summary>
    public Sentence? Sentence { get; }

    /// <inheritdoc/>
    public Sentence? GetSentence() => Sentence;

    /// <summary>The file index and line index of the sentence's first line; false without one.</summary>
    public bool TryGetFileLineIndex(out int fileIndex, out int lineIndex)
    {
        var line = Sentence?.FirstIndexedFileLine;
        fileIndex = line?.FileIndex ?? -1;
        lineIndex = line?.LineIndex ?? -1;
        return line != null;
    }
}

/// <summary>Sentence helpers for anything a step may name as its source.</summary>
public static class SentenceCarrierUtil
{
    /// <summary>The sentence of <paramref name="source"/> when it carries one, else null.</summary>
    public static Sentence? GetSentence(this object? source) => (source as ISentenceCarrier)?.GetSentence();
}
