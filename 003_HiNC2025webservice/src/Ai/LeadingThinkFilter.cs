using System;
using System.Text;

namespace SyleMex_webservice.Ai;

/// <summary>
/// Takes a leading <c>&lt;think&gt;…&lt;/think&gt;</c> block out of one streamed reply's text. Some
/// models (served OpenAI's way) write their reasoning into the answer itself, as such a block before
/// the answer; the person is shown the answer alone.
/// </summary>
/// <remarks>
/// Only a block at the very start counts (white space before it is allowed); a
/// <c>&lt;think&gt;</c> later in the text is text. The white space after the block is left out too.
/// Text that might still turn out to be the block's start is held back until it is clear, so
/// <see cref="Push"/> may answer less than it was given, and <see cref="Flush"/> gives what is held at
/// the end of the reply. One filter serves one reply; it is not thread-safe.
/// </remarks>
public sealed class LeadingThinkFilter
{
    /// <summary>The tag a leading reasoning block opens with.</summary>
    public const string OpenTag = "<think>";

    /// <summary>The tag a leading reasoning block closes with.</summary>
    public const string CloseTag = "</think>";

    private enum State
    {
        /// <summary>Nothing but white space and maybe the start of <see cref="OpenTag"/> came yet.</summary>
        Start,

        /// <summary>Inside the block: held until <see cref="CloseTag"/> comes.</summary>
        Thinking,

        /// <summary>The block ended; the white space after it is left out.</summary>
        AfterThink,

        /// <summary>Everything goes through as it comes.</summary>
        Passing,
    }

    private readonly StringBuilder _held = new();
    private State _state;

    /// <summary>Where in <see cref="_held"/> the search for <see cref="CloseTag"/> goes on from.</summary>
    private int _searchFrom;

    /// <summary>
    /// Takes the next piece of the reply's text and gives what is to be shown of it now: empty while
    /// it is held back or inside the leading block.
    /// </summary>
    public string Push(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        switch (_state)
        {
            case State.Passing:
                return text;

            case State.AfterThink:
                return AfterThink(text);

            case State.Thinking:
                _held.Append(text);
                return EndOfThinking();

            default:
                _held.Append(text);
                var held = _held.ToString();
                var lead = held.TrimStart();
                if (lead.Length < OpenTag.Length && OpenTag.StartsWith(lead, StringComparison.Ordinal))
                    return ""; // white space alone, or what may still become the tag
                if (!lead.StartsWith(OpenTag, StringComparison.Ordinal))
                {
                    _state = State.Passing;
                    _held.Clear();
                    return held;
                }

                _state = State.Thinking;
                _searchFrom = held.Length - lead.Length + OpenTag.Length;
                return EndOfThinking();
        }
    }

    /// <summary>
    /// Gives what is still held at the end of the reply: text that never became more than the start of
    /// the tag, or, when the block never closed, the whole of it as the model wrote it, since nothing
    /// else of the reply came.
    /// </summary>
    public string Flush()
    {
        var rest = _state is State.Start or State.Thinking ? _held.ToString() : "";
        _held.Clear();
        _searchFrom = 0;
        _state = State.Passing;
        return rest;
    }

    /// <summary>Looks for the block's end in what came since the last look; the text after it is the answer.</summary>
    private string EndOfThinking()
    {
        var from = Math.Max(0, _searchFrom);
        var at = _held.ToString(from, _held.Length - from).IndexOf(CloseTag, StringComparison.Ordinal);
        if (at < 0)
        {
            // The tag may be split over two pieces: its start is looked at again next time.
            _searchFrom = Math.Max(from, _held.Length - (CloseTag.Length - 1));
            return "";
        }

        var end = from + at + CloseTag.Length;
        var after = _held.ToString(end, _held.Length - end);
        _held.Clear();
        _searchFrom = 0;
        _state = State.AfterThink;
        return AfterThink(after);
    }

    /// <summary>Leaves out the white space between the block and the answer.</summary>
    private string AfterThink(string text)
    {
        var answer = text.TrimStart();
        if (answer.Length == 0) return "";
        _state = State.Passing;
        return answer;
    }
}
