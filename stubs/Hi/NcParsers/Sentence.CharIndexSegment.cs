// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.NcParsers;

/// <summary>A place in the NC files a run read: the file's index, the line and the character in it.</summary>
/// <param name="FileIndex">The file's index among the files the run read.</param>
/// <param name="LineIndex">The zero-based line index.</param>
/// <param name="CharIndex">The zero-based character index in the line.</param>
public record FileCharIndex(int FileIndex, int LineIndex, int CharIndex);

/// <summary>The span of a sentence in its files: from the start of its first line to the end of its last.</summary>
/// <param name="Begin">The start of the span.</param>
/// <param name="End">The end of the span (the last character's place after it).</param>
public record CharIndexSegment(FileCharIndex? Begin, FileCharIndex? End);

public partial class Sentence
{
    /// <summary>The span of the sentence in its files, or null for a sentence without lines.</summary>
    public CharIndexSegment? CharIndexSegment
    {
        get
        {
            var first = FirstIndexedFileLine;
            if (first == null)
                return null;
            var last = IndexedFileLines[^1];
            return new CharIndexSegment(new FileCharIndex(first.FileIndex, first.LineIndex, 0),
                new FileCharIndex(last.FileIndex, last.LineIndex, last.Line.Length));
        }
    }
}
