namespace SyleMex_webservice.Common;

/// <summary>
/// Why a line patch was refused, when the refusal has a code of its own for the client (<see cref="FileRefusals.ForLinePatch"/>). A
/// <see cref="LinePatchRequestException"/> made from a message alone carries the default value, which names none of these and is answered
/// with the message only.
/// </summary>
internal enum LinePatchRefusal
{
    /// <summary>The file is a link (a reparse point) and is not edited through it.</summary>
    FileIsLink = 1,

    /// <summary>The file carries the read-only attribute.</summary>
    FileReadOnly,

    /// <summary>The line to be edited is not UTF-8, so it cannot be edited as text; the exception names the line.</summary>
    LineNotUtf8,

    /// <summary>The file system denied access to the file or to its temporary copy.</summary>
    DiskAccessDenied,

    /// <summary>The file stayed in use through every retry, so it could not be written or replaced.</summary>
    DiskInUse,
}
