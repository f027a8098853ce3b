/*
 * Defines immutable records for a line-based patch, whose edits, deletions and insertions each
 * carry an OldText, plus two exception types that reject a patch with a message.
 */
using System.Buffers;

namespace SyleMex_webservice.Common;

internal sealed record LineEdit(long Line, string Text, string OldText);
internal sealed record LineDelete(long Line, string OldText);
/// <summary>
/// Texts holds several lines, placed after the line numbered After.
/// </summary>
internal sealed record LineInsert(long After, IReadOnlyList<string> Texts, string OldText);
internal sealed record LinePatch(IReadOnlyList<LineEdit> Edits, IReadOnlyList<LineDelete> Deletes, IReadOnlyList<LineInsert> Inserts);

internal sealed class LinePatchConflictException: Exception
{
    public LinePatchConflictException(string message): base(message) { }
}

internal sealed class LinePatchRequestException: Exception
{
    /// <summary>
    /// This constructor leaves Refusal at its type's default value and Line null.
    /// </summary>
    public LinePatchRequestException(string message): base(message) { }

    public LinePatchRequestException(
        LinePatchRefusal refusal,
        string message,
        long? line = null,
        Exception? inner = null
    )
        : base(message, inner)
    {
        Refusal = refusal;
        Line = line;
    }

    public LinePatchRefusal Refusal {get;}
    public long? Line {get;}
}
