// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.NcParsers;

namespace Hi.SqliteUtils;

/// <summary>A source NC file of a recorded result: its index among the files the run read and its path.</summary>
/// <param name="FileIndex">The file's index.</param>
/// <param name="FilePath">The file's path.</param>
public record NcResultSourceFile(int FileIndex, string? FilePath);

/// <summary>The recorded sentence of a piece: its text and lines.</summary>
public class RecordedSentence : ISentenceCarrier
{
    private readonly Sentence? _sentence;

    /// <summary>Creates the recorded sentence of index <paramref name="sentenceIndex"/>.</summary>
    public RecordedSentence(int sentenceIndex, Sentence? sentence)
    {
        SentenceIndex = sentenceIndex;
        _sentence = sentence;
    }

    /// <inheritdoc/>
    public int SentenceIndex { get; }

    /// <summary>The sentence's text, or null.</summary>
    public string? BlockText => _sentence?.BlockText;

    /// <inheritdoc/>
    public Sentence? GetSentence() => _sentence;
}

/// <summary>A syntax piece as a recorded result holds it: its sentence and its JSON as compact UTF-8.</summary>
public class SyntaxPieceRecord
{
    /// <summary>Creates the record of a piece.</summary>
    public SyntaxPieceRecord(int sentenceIndex, Sentence? sentence, ReadOnlyMemory<byte> compactUtf8Json)
    {
        SentenceIndex = sentenceIndex;
        Sentence = new RecordedSentence(sentenceIndex, sentence);
        CompactUtf8Json = compactUtf8Json;
    }

    /// <summary>The sentence's index in the recorded run.</summary>
    public int SentenceIndex { get; }

    /// <summary>The recorded sentence.</summary>
    public RecordedSentence Sentence { get; }

    /// <summary>The piece's JSON as compact UTF-8; empty when none was recorded.</summary>
    public ReadOnlyMemory<byte> CompactUtf8Json { get; }

    /// <summary>The record holds the piece's JSON.</summary>
    public bool HasJson => !CompactUtf8Json.IsEmpty;
}
