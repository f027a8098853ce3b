// Stand-in for the AI provider: an OpenAI-compatible chat completions endpoint that answers from the request.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AiEndpoint;

/// <summary>
/// Answers <c>POST chat/completions</c> as an OpenAI-compatible provider streams it (server-sent events of
/// <c>chat.completion.chunk</c> objects, then <c>data: [DONE]</c>), from what the request holds: a last user message
/// that names an API route is answered with a <c>call_api</c> tool call for it, when the request offers that tool;
/// a tool's result is answered with text made from that result; any other message with text made from the message.
/// </summary>
public static partial class ChatCompletions
{
    /// <summary>The most facts of a tool's result the answer lists.</summary>
    private const int MaxFacts = 40;

    /// <summary>Answers one request.</summary>
    public static async Task AnswerAsync(HttpContext context)
    {
        var authorization = context.Request.Headers.Authorization.ToString();
        if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || authorization[7..].Trim().Length == 0)
        {
            await RefuseAsync(context, StatusCodes.Status401Unauthorized, "No API key was sent (Authorization: Bearer ...).");
            return;
        }

        JsonObject? request;
        try { request = await JsonNode.ParseAsync(context.Request.Body, cancellationToken: context.RequestAborted) as JsonObject; }
        catch (JsonException) { request = null; }
        if (request?["messages"] is not JsonArray { Count: > 0 } messages)
        {
            await RefuseAsync(context, StatusCodes.Status400BadRequest, "The body is a JSON object with a non-empty messages array.");
            return;
        }
        if (request["stream"]?.GetValueKind() != JsonValueKind.True)
        {
            await RefuseAsync(context, StatusCodes.Status400BadRequest, "This stand-in answers streamed requests only (stream: true).");
            return;
        }

        var model = (string?)request["model"] ?? "";
        var tools = (request["tools"] as JsonArray ?? []).Select(t => (string?)t?["function"]?["name"]).ToHashSet();
        var stream = new ChunkStream(context, model);
        await stream.BeginAsync();

        var last = messages[^1] as JsonObject;
        if ((string?)last?["role"] == "tool")
        {
            await stream.TextAsync(AnswerToolResults(messages));
            return;
        }

        var said = TextOf(last?["content"]);
        var route = RoutePattern().Matches(said).LastOrDefault();
        if (route == null)
        {
            await stream.TextAsync($"Stand-in for the AI provider, model {model}. You wrote: \"{Cut(said, 200)}\". " +
                "Name a route of the API (for example GET api/host/notices) and I call it with call_api.");
            return;
        }

        var method = route.Groups["method"].Success ? route.Groups["method"].Value.ToUpperInvariant() : "GET";
        var path = route.Groups["path"].Value.TrimEnd('.');
        if (!tools.Contains("call_api"))
        {
            await stream.TextAsync($"Stand-in for the AI provider, model {model}. You named {method} {path}, " +
                "but this request offers no call_api tool to call it with.");
            return;
        }
        await stream.ToolCallAsync("call_api", new JsonObject { ["method"] = method, ["path"] = path }.ToJsonString());
    }

    /// <summary>The text answering the tool results that end the conversation: for each, the call it answers and the
    /// facts it holds.</summary>
    private static string AnswerToolResults(JsonArray messages)
    {
        var results = new List<string>();
        for (var index = messages.Count - 1; index >= 0 && (string?)messages[index]?["role"] == "tool"; index--)
        {
            var callId = (string?)messages[index]!["tool_call_id"];
            var call = messages.OfType<JsonObject>()
                .SelectMany(m => m["tool_calls"] as JsonArray ?? [])
                .FirstOrDefault(c => (string?)c?["id"] == callId)?["function"];
            results.Insert(0, Describe(call, TextOf(messages[index]!["content"])));
        }
        return string.Join("\n\n", results);
    }

    /// <summary>One tool result in words: which call it was, its first line, and the facts of the rest.</summary>
    private static string Describe(JsonNode? function, string result)
    {
        var name = (string?)function?["name"] ?? "the tool";
        JsonObject? args = null;
        try { args = JsonNode.Parse((string?)function?["arguments"] ?? "") as JsonObject; }
        catch (JsonException) { }
        var what = name == "call_api" && args != null ? $"{name} for {(string?)args["method"]} {(string?)args["path"]}" : name;

        var lines = result.ReplaceLineEndings("\n").Split('\n');
        var blank = Array.FindIndex(lines, l => l.Length == 0);
        var body = blank < 0 ? result : string.Join('\n', lines[(blank + 1)..]);
        var facts = new List<string>();
        try { Facts(JsonNode.Parse(body), "", facts); }
        catch (JsonException) { facts.AddRange(lines[(blank + 1)..].Where(l => l.Trim().Length > 0)); }

        var shown = facts.Take(MaxFacts).Select(f => "- " + f).ToList();
        if (facts.Count > MaxFacts) shown.Add($"- ... and {facts.Count - MaxFacts} more");
        return $"I called {what}; it answered {lines[0].Trim()}" + (shown.Count > 0 ? ":\n" + string.Join('\n', shown) : ".");
    }

    /// <summary>The leaves of a JSON value, each as "path: value".</summary>
    private static void Facts(JsonNode? node, string path, List<string> facts)
    {
        switch (node)
        {
            case JsonObject o:
                foreach (var (key, value) in o) Facts(value, path.Length == 0 ? key : path + "." + key, facts);
                if (o.Count == 0) facts.Add($"{path}: (empty)");
                break;
            case JsonArray a:
                for (var i = 0; i < a.Count; i++) Facts(a[i], $"{path}[{i}]", facts);
                if (a.Count == 0) facts.Add($"{path}: (none)");
                break;
            default:
                facts.Add($"{(path.Length == 0 ? "value" : path)}: {node?.ToString() ?? "null"}");
                break;
        }
    }

    /// <summary>A message's text: its content string, or its text parts joined.</summary>
    private static string TextOf(JsonNode? content) => content switch
    {
        JsonValue v when v.GetValueKind() == JsonValueKind.String => (string)v!,
        JsonArray parts => string.Join("\n", parts.Where(p => (string?)p?["type"] == "text").Select(p => (string?)p!["text"])),
        _ => "",
    };

    private static string Cut(string text, int max) => text.Length <= max ? text : text[..max] + "...";

    private static Task RefuseAsync(HttpContext context, int status, string message)
    {
        context.Response.StatusCode = status;
        return context.Response.WriteAsJsonAsync(new { error = new { message, type = "invalid_request_error", code = (string?)null } });
    }

    /// <summary>A route of the API as a message names it, with its method when one stands before it.</summary>
    [GeneratedRegex(@"(?:\b(?<method>GET|POST|PUT|PATCH|DELETE)\s+)?/?\b(?<path>api/[A-Za-z0-9_.~%/{}-]+)", RegexOptions.IgnoreCase)]
    private static partial Regex RoutePattern();

    /// <summary>One answer as server-sent chunks: the role first, then text or a tool call in pieces, then the finish
    /// reason and <c>[DONE]</c>.</summary>
    private sealed class ChunkStream(HttpContext context, string model)
    {
        private readonly string _id = "chatcmpl-" + Guid.NewGuid().ToString("N");
        private readonly long _created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public Task BeginAsync()
        {
            context.Response.ContentType = "text/event-stream";
            context.Response.Headers.CacheControl = "no-cache";
            return SendAsync(new JsonObject { ["role"] = "assistant", ["content"] = "" }, null);
        }

        /// <summary>The text, a word at a time, then <c>stop</c>.</summary>
        public async Task TextAsync(string text)
        {
            foreach (Match word in Regex.Matches(text, @"\s*\S+\s*"))
                await SendAsync(new JsonObject { ["content"] = word.Value }, null);
            await EndAsync("stop");
        }

        /// <summary>One call of a tool, its arguments in three fragments, then <c>tool_calls</c>.</summary>
        public async Task ToolCallAsync(string name, string arguments)
        {
            var callId = "call_" + Guid.NewGuid().ToString("N")[..24];
            await SendAsync(ToolDelta(new JsonObject { ["id"] = callId, ["type"] = "function", ["function"] = new JsonObject { ["name"] = name, ["arguments"] = "" } }), null);
            var third = arguments.Length / 3;
            foreach (var fragment in new[] { arguments[..third], arguments[third..(2 * third)], arguments[(2 * third)..] })
                await SendAsync(ToolDelta(new JsonObject { ["function"] = new JsonObject { ["arguments"] = fragment } }), null);
            await EndAsync("tool_calls");
        }

        private static JsonObject ToolDelta(JsonObject call)
        {
            call["index"] = 0;
            return new JsonObject { ["tool_calls"] = new JsonArray(call) };
        }

        private async Task EndAsync(string finishReason)
        {
            await SendAsync(new JsonObject(), finishReason);
            await context.Response.WriteAsync("data: [DONE]\n\n");
            await context.Response.Body.FlushAsync();
        }

        private async Task SendAsync(JsonObject delta, string? finishReason)
        {
            var chunk = new JsonObject
            {
                ["id"] = _id,
                ["object"] = "chat.completion.chunk",
                ["created"] = _created,
                ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finishReason }),
            };
            await context.Response.WriteAsync("data: " + chunk.ToJsonString() + "\n\n");
            await context.Response.Body.FlushAsync();
        }
    }
}
