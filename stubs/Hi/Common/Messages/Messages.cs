// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Microsoft.Extensions.Logging;

namespace Hi.Common.Messages;

/// <summary>How grave a message is.</summary>
public enum Severity
{
    /// <summary>Information.</summary>
    INFO,
    /// <summary>A warning: the work goes on.</summary>
    WARNING,
    /// <summary>An error.</summary>
    ERROR,
}

/// <summary>What a message is about.</summary>
public enum Category
{
    /// <summary>A general message.</summary>
    General,
    /// <summary>A setting or configuration.</summary>
    Configuration,
    /// <summary>An NC program.</summary>
    Nc,
    /// <summary>A machining step.</summary>
    Step,
}

/// <summary>A message the engine produces.</summary>
public interface IMessage
{
    /// <summary>How grave it is.</summary>
    Severity GetSeverity();
    /// <summary>What it is about.</summary>
    Category GetCategory();
    /// <summary>Its stable id.</summary>
    string GetId();
    /// <summary>Its text for people.</summary>
    string GetNotification();
    /// <summary>The producer's detail, or null.</summary>
    object? GetDetail();
    /// <summary>The localizable template with <c>{i}</c> holes, or null.</summary>
    string? GetFormat();
    /// <summary>The template's arguments, or null.</summary>
    object[]? GetArgs();
}

/// <summary>A plain message.</summary>
public class Message : IMessage
{
    /// <summary>Creates a message.</summary>
    public Message(Severity severity, Category category, string id, string format, params object[] args)
    {
        Severity = severity;
        Category = category;
        Id = id;
        Format = format;
        Args = args;
    }

    /// <summary>How grave it is.</summary>
    public Severity Severity { get; }
    /// <summary>What it is about.</summary>
    public Category Category { get; }
    /// <summary>Its id.</summary>
    public string Id { get; }
    /// <summary>Its template.</summary>
    public string Format { get; }
    /// <summary>Its arguments.</summary>
    public object[] Args { get; }
    /// <summary>The producer's detail.</summary>
    public object? Detail { get; init; }

    /// <inheritdoc/>
    public Severity GetSeverity() => Severity;
    /// <inheritdoc/>
    public Category GetCategory() => Category;
    /// <inheritdoc/>
    public string GetId() => Id;
    /// <inheritdoc/>
    public string GetNotification() => Args.Length == 0 ? Format : string.Format(System.Globalization.CultureInfo.InvariantCulture, Format, Args);
    /// <inheritdoc/>
    public object? GetDetail() => Detail;
    /// <inheritdoc/>
    public string? GetFormat() => Format;
    /// <inheritdoc/>
    public object[]? GetArgs() => Args;
    /// <inheritdoc/>
    public override string ToString() => $"[{Severity}] {Id}: {GetNotification()}";
}

/// <summary>An <see cref="IProgress{T}"/> over an action.</summary>
public class ActionProgress<T> : IProgress<T>
{
    private readonly Action<T> _action;

    /// <summary>Reports through <paramref name="action"/>.</summary>
    public ActionProgress(Action<T> action) => _action = action;

    /// <inheritdoc/>
    public void Report(T value) => _action(value);

    /// <summary>A progress that writes each report to the log, at the level of its severity.</summary>
    public static ActionProgress<T> FromLogger(ILogger logger) => new(value =>
    {
        var level = value is IMessage m
            ? m.GetSeverity() switch { Severity.ERROR => LogLevel.Error, Severity.WARNING => LogLevel.Warning, _ => LogLevel.Information }
            : LogLevel.Information;
        logger.Log(level, "{Message}", value);
    });
}

/// <summary>A list of messages that grows only, with the events of its growth.</summary>
public class MessageList<T>
{
    private readonly List<T> _data = [];
    private readonly object _lock = new();

    /// <summary>The messages so far; an enumeration may meet a concurrent add (callers copy with retry).</summary>
    public IReadOnlyList<T> Data => _data;

    /// <summary>Adds a message and returns its index.</summary>
    public int Add(T item)
    {
        lock (_lock)
        {
            _data.Add(item);
            return _data.Count - 1;
        }
    }

    /// <summary>Removes every message.</summary>
    public void Clear()
    {
        lock (_lock) _data.Clear();
    }
}

/// <summary>A sink of messages that raises <see cref="MessageAdded"/> per message and <see cref="Cleared"/> when emptied.</summary>
public class MessageSink<T> : IProgress<T>
{
    /// <summary>The messages.</summary>
    public MessageList<T> Messages { get; } = new();

    /// <summary>The messages (a second name used by some callers).</summary>
    public IReadOnlyList<T> Diagnostics => Messages.Data;

    /// <summary>Raised with the index and the message after each add.</summary>
    public event Action<int, T>? MessageAdded;

    /// <summary>Raised after the sink is emptied.</summary>
    public event Action? Cleared;

    /// <inheritdoc/>
    public void Report(T value)
    {
        var index = Messages.Add(value);
        MessageAdded?.Invoke(index, value);
    }

    /// <summary>Empties the sink.</summary>
    public void Clear()
    {
        Messages.Clear();
        Cleared?.Invoke();
    }
}

/// <summary>The shell's message sink: the messages of the running session and of the project's work.</summary>
public class ShellProgress : MessageSink<IMessage>
{
}

/// <summary>Collects reported messages.</summary>
public class MessageCollector : IProgress<object>
{
    /// <summary>The collected messages, in report order.</summary>
    public List<IMessage> Messages { get; } = [];

    /// <summary>Collects a message; anything else is kept as an information message of its text.</summary>
    public void Report(object value) => Messages.Add(value as IMessage
        ?? new Message(Severity.INFO, Category.General, "Report", "{0}", value?.ToString() ?? ""));
}

/// <summary>Helpers that report messages.</summary>
public static class MessageUtil
{
    /// <summary>Reports a configuration warning.</summary>
    public static void ConfigurationWarning(this IProgress<object>? progress, string id, string text, params object[] args)
        => progress?.Report(new Message(Severity.WARNING, Category.Configuration, id, text, args));
}
