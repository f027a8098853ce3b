namespace SyleMex_webservice.Execution;

/// <summary>
/// Session message-payload DTOs shared by the status-notifier hubs.
/// A cursor locates the current NC sentence (block, file, line, file index);
/// a status message carries its kind, severity, notification text and anchor,
/// with an optional id, format and format arguments.
/// </summary>

public record SessionCursorDto(
    int SentenceIndex,
    string Block,
    string FilePath,
    int LineNumber,
    int FileIndex);

/// <summary>
/// Id, Format and Args default to null, so a message may carry only its plain notification text.
/// </summary>
public record SessionStatusMessageDto(
    string Kind,
    string Severity,
    string Notification,
    string Anchor,
    string? Id = null,
    string? Format = null,
    string[]? Args = null);
