// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Text.Json.Nodes;

namespace Hi.NcParsers.Syntaxs;

/// <summary>
/// The parse result of one NC sentence as the run executed it: the sentence (its file and lines) and the
/// sentence's syntax as a JSON object (its words and the state they lead to).
/// </summary>
public class SyntaxPiece : ISentenceCarrier
{
    /// <summary>Creates the piece of a sentence.</summary>
    public SyntaxPiece(int sentenceIndex, Sentence? sentence, JsonObject? jsonObject)
    {
        SentenceIndex = sentenceIndex;
        Sentence = sentence;
        JsonObject = jsonObject;
    }

    /// <summary>The sentence's index in the run.</summary>
    public int SentenceIndex { get; }

    /// <summary>The sentence the piece parses, or null for a piece outside any file.</summary>
    public Sentence? Sentence { get; }

    /// <summary>The syntax of the sentence as JSON, or null.</summary>
    public JsonObject? JsonObject { get; }

    /// <inheritdoc/>
    public Sentence? GetSentence() => Sentence;

    /// <inheritdoc/>
    public override string ToString() => $"Sn {SentenceIndex}: {Sentence?.BlockText}";
}
