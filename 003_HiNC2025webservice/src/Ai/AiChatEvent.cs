using System.Text.Json.Serialization;

namespace SyleMex_webservice.Ai;

/// <summary>
/// One event of the stream <see cref="AiChatHub.Ask"/> sends for a turn. <see cref="Type"/> says
/// which kind it is, and only that kind's fields are sent:
/// <list type="bullet">
/// <item><c>text</c>: <see cref="Text"/>, the next piece of the answer to show.</item>
/// <item><c>toolStart</c>: a tool call begins: <see cref="CallId"/>, <see cref="Code"/> (the tool's
/// text code, e.g. AiToolShell) and <see cref="Args"/> (a preview of its arguments).</item>
/// <item><c>toolEnd</c>: the call ended: <see cref="CallId"/>, <see cref="Code"/>, <see cref="Ok"/>,
/// <see cref="Output"/> (its result, shortened) and <see cref="Outcome"/>.</item>
/// <item><c>setup</c>: a wait card for the call: <see cref="CallId"/>, <see cref="SetupId"/> (what the
/// hub's Answer names), <see cref="Code"/>, <see cref="Need"/> and <see cref="Again"/>.</item>
/// <item><c>error</c>: the turn ends without an answer: <see cref="Code"/>, <see cref="Message"/> and
/// <see cref="Args"/> of an <see cref="AiError"/>.</item>
/// <item><c>done</c>: the turn ended with its answer.</item>
/// </list>
/// </summary>
public sealed class AiChatEvent
{
    /// <summary>The <see cref="Type"/> of a piece of the answer's text.</summary>
    public const string TextType = "text";

    /// <summary>The <see cref="Type"/> of a tool call's start.</summary>
    public const string ToolStartType = "toolStart";

    /// <summary>The <see cref="Type"/> of a tool call's end.</summary>
    public const string ToolEndType = "toolEnd";

    /// <summary>The <see cref="Type"/> of a wait card that asks the person about a setup.</summary>
    public const string SetupType = "setup";

    /// <summary>The <see cref="Type"/> of the error that ends a turn.</summary>
    public const string ErrorType = "error";

    /// <summary>The <see cref="Type"/> of a turn's normal end.</summary>
    public const string DoneType = "done";

    private AiChatEvent(string type)
    {
        Type = type;
    }

    /// <summary>Which kind of event this is: text, toolStart, toolEnd, setup, error or done.</summary>
    public string Type { get; }

    /// <summary>text: the next piece of the answer, to be added to what was shown.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Text { get; private init; }

    /// <summary>toolStart, toolEnd, setup: the tool call's id within the turn (t1, t2, ...).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string CallId { get; private init; }

    /// <summary>toolStart, toolEnd, setup: the tool's text code (e.g. AiToolShell); error: the error's code.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Code { get; private init; }

    /// <summary>toolStart: a preview of the call's arguments; error: the error's diagnostic arguments.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object Args { get; private init; }

    /// <summary>toolEnd: whether the call succeeded.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Ok { get; private init; }

    /// <summary>toolEnd: the call's result as the chat shows it, shortened in the middle when long.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Output { get; private init; }

    /// <summary>toolEnd: how the call ended: done, error, readOnly (refused under reading only) or notSetUp
    /// (the person declined a setup it needed).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Outcome { get; private init; }

    /// <summary>setup: the card's id, which the hub's Answer names with the person's decision.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string SetupId { get; private init; }

    /// <summary>setup: what the call waits for: <c>preparing</c> (HiNC prepares the folders for the AI's
    /// commands) or <c>git</c> (Git is to be installed).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Need { get; private init; }

    /// <summary>setup: true when the person already said "ready" for this same need and it is still not met.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Again { get; private init; }

    /// <summary>error: the text to show the person.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Message { get; private init; }

    /// <summary>A piece of the answer's text.</summary>
    public static AiChatEvent OfText(string text) => new(TextType) { Text = text ?? "" };

    /// <summary>A tool call begins.</summary>
    /// <param name="callId">The call's id within the turn.</param>
    /// <param name="code">The tool's text code.</param>
    /// <param name="args">A preview of the call's arguments.</param>
    public static AiChatEvent OfToolStart(string callId, string code, object args) =>
        new(ToolStartType) { CallId = callId, Code = code, Args = args ?? new { } };

    /// <summary>A tool call ended.</summary>
    /// <param name="callId">The call's id within the turn.</param>
    /// <param name="code">The tool's text code.</param>
    /// <param name="ok">Whether the call succeeded.</param>
    /// <param name="output">The call's result as the chat shows it.</param>
    /// <param name="outcome">How the call ended (done, error, readOnly, notSetUp).</param>
    public static AiChatEvent OfToolEnd(string callId, string code, bool ok, string output, string outcome) =>
        new(ToolEndType) { CallId = callId, Code = code, Ok = ok, Output = output ?? "", Outcome = outcome ?? "done" };

    /// <summary>A wait card: the call waits for a setup the person is asked about.</summary>
    /// <param name="callId">The call's id within the turn.</param>
    /// <param name="setupId">The card's id, for the hub's Answer.</param>
    /// <param name="code">The tool's text code.</param>
    /// <param name="need">What the call waits for: preparing or git.</param>
    /// <param name="again">Whether the person already said "ready" for this need.</param>
    public static AiChatEvent OfSetup(string callId, string setupId, string code, string need, bool again) =>
        new(SetupType) { CallId = callId, SetupId = setupId, Code = code, Need = need, Again = again };

    /// <summary>The error that ends the turn.</summary>
    public static AiChatEvent OfError(AiError error)
    {
        System.ArgumentNullException.ThrowIfNull(error);
        return new(ErrorType) { Code = error.Code, Message = error.Message, Args = error.Args };
    }

    /// <summary>The turn's normal end.</summary>
    public static AiChatEvent Done() => new(DoneType);
}
