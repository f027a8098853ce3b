// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Common.Messages;

/// <summary>The severities by their other names, to compare with <see cref="IMessage.GetSeverity"/>.</summary>
public static class MessageSeverity
{
    /// <summary>A warning.</summary>
    public const Severity Warning = Severity.WARNING;

    /// <summary>An error.</summary>
    public const Severity Error = Severity.ERROR;
}
