using System.Net.Http;
using System.Text.Json;

namespace SyleMex_webservice.Ai;

/// <summary>
/// The request of one turn: the conversation's messages, the page the person is on, so "this test" or "this project" has
/// a reference, the display language, the mode and whether the AI may use the network this time.
/// </summary>
public sealed class AiAskRequest
{
    public string ConversationId { get; set; }

    public List<AiChatMessage> Messages { get; set; }

    public AiPageContext Page { get; set; }

    /// <summary>The display language, which is also the language the AI answers in.</summary>
    public string Lang { get; set; }

    /// <summary>The mode the turn runs in.</summary>
    public string Mode { get; set; }

    /// <summary>
    /// Whether the AI may use the network on the person's computer this turn, null where a request had
    /// none.
    /// </summary>
    public bool? Network { get; set; }
}

/// <summary>One message in the chat: the person's own or the AI's own.</summary>
public sealed class AiChatMessage
{
    /// <summary>
    /// A message's Role holds one of these two strings.
    /// </summary>
    public const string UserRole = "user";
    public const string AssistantRole = "assistant";

    public string Role { get; set; }

    public string Text { get; set; }

    public List<AiChatImage> Images { get; set; }

    /// <summary>How many of this message's images are not sent with it.</summary>
    public int UnsentImages { get; set; }
}

/// <summary>One image of a message, with its media type.</summary>
public sealed class AiChatImage
{
    public const string PngMediaType = "image/png";

    public const string JpegMediaType = "image/jpeg";

    public string MediaType { get; set; }

    /// <summary>The image's bytes, as they sit in the transcript at this point.</summary>
    public string Data { get; set; }
}

/// <summary>The person's current HiNC page: its route, with the route's parameters and the URL's query.</summary>
public sealed class AiPageContext
{
    public string Route { get; set; }

    /// <summary>
    /// These are nullable so that a page without params or query gives null rather than a default
    /// JsonElement, whose ValueKind is Undefined.
    /// </summary>
    public JsonElement? Params { get; set; }

    /// <summary>The query part of the URL.</summary>
    public JsonElement? Query { get; set; }
}
