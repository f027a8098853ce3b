// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.NcParsers;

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
