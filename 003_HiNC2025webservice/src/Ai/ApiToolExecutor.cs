using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.Swagger;

namespace SyleMex_webservice.Ai;

/// <summary>
/// Lets the AI's tools act on HiNC through its own web API and read its documentation
/// (<see cref="AgentTools"/>).
///
/// A call is made to the address HiNC is actually listening on, like any client, and
/// carries the requester's token: the API decides what the caller may do, in the same
/// terms as a hand-written client. What it reads back is capped: one call cannot flood a
/// conversation.
///
/// What the AI knows of the API is read in turn from HiNC itself, in the form Swagger
/// gives its description (<see cref="Search"/>).
/// </summary>
public sealed partial class ApiToolExecutor
{
    /// <summary>The name of the HTTP client these calls go through.</summary>
    public const string HttpClientName = "ai-self";

    /// <summary>A call has its worth: calculations, extractions and validations take time.</summary>
    public static readonly TimeSpan CallTimeout = TimeSpan.FromMinutes(10);

    /// <summary>The most an answer may weigh when read back.</summary>
    public const int MaxAnswerBytes = 4 * 1024 * 1024;

    public const int MaxSearchResults = 8;
    public const int GuideWindow = 15000;

    /// <summary>The site's folder, below wwwroot.</summary>
    public const string DocSiteFolder = "HiAPI-docsite";

    /// <summary>The entry page on using HiNC's web API.</summary>
    public const string HttpGuidePage = "technique/api-foundations/web-service-api.html";

    public const string ProjectConstructionPage = "workflows/project-construction.html";

    /// <summary>The name of Swagger's document.</summary>
    public const string SwaggerDocumentName = "v3.1";

    private readonly IHttpClientFactory _http;
    private readonly IServer _server;
    private readonly IWebHostEnvironment _environment;
    private readonly IServiceProvider _services;
    private readonly ILogger<ApiToolExecutor> _logger;
    private readonly Lazy<List<ApiOperation>> _operations;

    public ApiToolExecutor(IHttpClientFactory http, IServer server, IWebHostEnvironment environment,
        IServiceProvider services, ILogger<ApiToolExecutor> logger)
    {
        _http = http;
        _server = server;
        _environment = environment;
        _services = services;
        _logger = logger;
        _operations = new Lazy<List<ApiOperation>>(ReadOperations);
    }

    /// <summary>HiNC's own address, seen as a client sees it; null during the very first moments.</summary>
    public Uri? SelfAddress => ListeningAddress(_server);

    /// <summary>
    /// The first address HiNC is listening on, with the wildcard replaced by a local loop
    /// (<c>http://0.0.0.0:8080</c> is not an address a client may go to).
    /// </summary>
    public static Uri? ListeningAddress(IServer? server)
    {
        // Only the first listening address is used.
        var raw = server?.Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault();
        if (raw is null) return null;
        // Wildcards and "localhost" become loopback literals of the same family: "://[::]" becomes
        // "://[::1]".
        var normalized = raw.Replace("://*", "://127.0.0.1", StringComparison.Ordinal)
            .Replace("://+", "://127.0.0.1", StringComparison.Ordinal)
            .Replace("://0.0.0.0", "://127.0.0.1", StringComparison.Ordinal)
            .Replace("://[::]", "://[::1]", StringComparison.Ordinal)
            .Replace("://localhost", "://127.0.0.1", StringComparison.Ordinal);
        return Uri.TryCreate(normalized, UriKind.Absolute, out var uri) ? uri : null;
    }

    public async Task<AgentToolResult> CallAsync(string method, string requestPath, string? query, string? body,
        string? token, CancellationToken cancellationToken)
    {
        var self = SelfAddress;
        if (self is null) return new(false, "HiNC's own address is not known yet (the server is not listening); try again in a moment.");

        var address = new Uri(self, requestPath + (string.IsNullOrEmpty(query) ? "" : "?" + query));
        // A requestPath that is itself absolute, or starts with "//", replaces the base address
        // when combined. Comparing scheme, host and port turns such calls away before any request
        // is sent.
        if (Uri.Compare(address, self, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
            return new(false, "Only HiNC's own API can be called: give a path on it, not a full address.");
        using var request = new HttpRequestMessage(new HttpMethod(method), address);
        // A GET never carries a body, even if one is given.
        if (body is not null && method != "GET") request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.ParseAdd("application/json");

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(CallTimeout);
        HttpResponseMessage response;
        // The call returns once the headers are in, so the body is read through ReadCappedAsync
        // and is never buffered whole.
        try { response = await _http.CreateClient(HttpClientName).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, limit.Token); }
        catch (Exception ex) when (ex is HttpRequestException
            || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new(false, ex is OperationCanceledException
                ? $"HiNC did not answer within {CallTimeout.TotalMinutes} minutes."
                : $"HiNC could not be reached at its own address ({ex.GetType().Name}).");
        }
        using (response)
        {
            byte[] bytes;
            bool tooBig;
            try { (bytes, tooBig) = await ReadCappedAsync(response.Content, limit.Token); }
            catch (Exception ex) when (ex is HttpRequestException || ex is IOException
                || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                // The status line has already arrived, so it is reported even though the body
                // broke off.
                return new(false, $"HTTP {(int)response.StatusCode}: the answer broke off ({(ex is OperationCanceledException ? "time limit" : ex.GetType().Name)}).");
            }

            var mediaType = response.Content.Headers.ContentType?.MediaType ?? "";
            var result = new StringBuilder();
            result.Append("HTTP ").Append((int)response.StatusCode).Append(' ').Append(response.ReasonPhrase).Append('\n');
            if (mediaType.Length > 0) result.Append("content-type: ").Append(mediaType).Append('\n');
            var ok = response.IsSuccessStatusCode;
            // An empty body is handled as text, so it shows as nothing rather than as a binary
            // answer of 0 bytes.
            if (IsText(mediaType) || bytes.Length == 0)
            {
                var text = Encoding.UTF8.GetString(bytes);
                // The API's own word takes precedence over the protocol's: an answer that
                // declares success=false is a failure, even under HTTP 200.
                if (ok && SaysNoSuccess(text)) ok = false;
                result.Append('\n').Append(text);
            }
            else result.Append($"\n(a binary answer of {bytes.Length} bytes{(tooBig ? " or more" : "")}; it is not shown)");
            if (tooBig) result.Append($"\n[the answer is longer than {MaxAnswerBytes} bytes; the rest was not read]");
            return new(ok, result.ToString());
        }
    }

    private static async Task<(byte[] Bytes, bool TooBig)> ReadCappedAsync(HttpContent content, CancellationToken cancellationToken)
    {
        await using var stream = await content.ReadAsStreamAsync(cancellationToken);
        var buffer = new MemoryStream();
        var chunk = new byte[81920];
        // The loop reads one chunk past the cap so an answer of exactly MaxAnswerBytes is not
        // marked too big. A 4 MiB answer stops at a read of 0 and returns false; only one that
        // goes beyond it leaves the loop.
        while (buffer.Length <= MaxAnswerBytes)
        {
            var read = await stream.ReadAsync(chunk, cancellationToken);
            if (read == 0) return (buffer.ToArray(), false);
            buffer.Write(chunk, 0, read);
        }
        // The buffer may hold up to one chunk more than the cap. Only the first MaxAnswerBytes
        // bytes are kept, and GetBuffer avoids copying the whole stream first.
        return (buffer.GetBuffer().AsSpan(0, MaxAnswerBytes).ToArray(), true);
    }

    private static bool IsText(string mediaType) => mediaType.StartsWith("text/", StringComparison.OrdinalIgnoreCase)
        || mediaType.EndsWith("json", StringComparison.OrdinalIgnoreCase)
        || mediaType.EndsWith("xml", StringComparison.OrdinalIgnoreCase)
        || mediaType.Equals("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether an answer declares <c>"success": false</c> at its top: a refusal is a
    /// failure, whatever the protocol says. An answer that is not a JSON document is not
    /// judged: the caller decides.
    /// </summary>
    internal static bool SaysNoSuccess(string answer)
    {
        // Only a boolean false counts. "success":"false" as a string, a missing key, an array root
        // or text that is not JSON all return false.
        try { return JsonNode.Parse(answer) is JsonObject { } o && o.TryGetPropertyValue("success", out var v) && v is JsonValue j && j.TryGetValue<bool>(out var s) && !s; }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// A query given as a JSON object: <c>{"path":"a/b.c", "m":["X","Y"]}</c>. An array
    /// value repeats the key, as ASP.NET Core reads <c>m=X&amp;m=Y</c> into a list; a string
    /// already written is passed on as it is.
    /// </summary>
    public static string? QueryOf(JsonElement? query)
    {
        // Null gives "", a string is passed on without a leading '?', and any other non-object
        // gives "". {"m":["X","Y"],"n":3} gives "m=X&m=Y&n=3"; null values are left out.
        if (query is not { } q) return "";
        if (q.ValueKind == JsonValueKind.String) return (q.GetString() ?? "").TrimStart('?');
        if (q.ValueKind != JsonValueKind.Object) return "";
        var pairs = new List<string>();
        foreach (var prop in q.EnumerateObject())
        {
            var values = prop.Value.ValueKind == JsonValueKind.Array ? prop.Value.EnumerateArray().ToList() : [prop.Value];
            foreach (var v in values)
            {
                if (v.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) continue;
                // Numbers, booleans and nested values are written as their raw JSON text.
                var text = v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
                pairs.Add(Uri.EscapeDataString(prop.Name) + "=" + Uri.EscapeDataString(text ?? ""));
            }
        }
        return string.Join('&', pairs);
    }

    public AgentToolResult Search(string query)
    {
        // The description is read once, on the first search. An empty result after a failure is
        // cached too, and ReadOperations catches everything, so the Lazy never holds an exception.
        var operations = _operations.Value;
        if (operations.Count == 0) return new(false, "HiNC's API description could not be read in this process.");

        // Words are letter or digit runs of two chars or more, lowercased and deduplicated. Each
        // adds 3 for the path, 2 for the summary, 2 for tags or operationId, and 1 for the
        // description. "play file", both in a path, scores 6.
        var words = Words().Matches(query ?? "").Select(m => m.Value.ToLowerInvariant()).Where(w => w.Length > 1).Distinct().ToList();
        if (words.Count == 0) return new(false, "Give some words to look for (the API's paths and summaries are English, e.g. project, mission, play, file).");
        // Ties are broken by path, then method, ordinally, so the same query always lists the same
        // operations.
        var matches = operations.Select(op => (Op: op, Score: words.Sum(w =>
            (op.Path.Contains(w, StringComparison.OrdinalIgnoreCase) ? 3 : 0)
            + (op.Summary.Contains(w, StringComparison.OrdinalIgnoreCase) ? 2 : 0)
            + (op.Tags.Contains(w, StringComparison.OrdinalIgnoreCase) || op.OperationId.Contains(w, StringComparison.OrdinalIgnoreCase) ? 2 : 0)
            + (op.Description.Contains(w, StringComparison.OrdinalIgnoreCase) ? 1 : 0))))
            .Where(x => x.Score > 0).OrderByDescending(x => x.Score).ThenBy(x => x.Op.Path, StringComparer.Ordinal)
            .ThenBy(x => x.Op.Method, StringComparer.Ordinal).Take(MaxSearchResults).ToList();
        // No match is still a successful call; only an unreadable description is a failure.
        if (matches.Count == 0) return new(true, "No operation matched \"" + query + "\"; try other words (the API's paths and summaries are English).");
        return new(true, string.Join("\n\n", matches.Select(x => x.Op.Shown)));
    }

    [GeneratedRegex(@"[\p{L}\p{N}]+")] private static partial Regex Words();

    // ---------------------------------------------------------------- the API, as HiNC describes it

    /// <summary>
    /// The operations, as HiNC's own Swagger document describes them (read in process).
    /// </summary>
    private List<ApiOperation> ReadOperations()
    {
        try
        {
            var provider = _services.GetService<ISwaggerProvider>();
            if (provider is null) return [];
            var document = provider.GetSwagger(SwaggerDocumentName);
            using var writer = new StringWriter();
            // The document is written to JSON and parsed back, so the walk below works on plain
            // JSON nodes.
            document.SerializeAsV3(new OpenApiJsonWriter(writer));
            var root = JsonNode.Parse(writer.ToString()) as JsonObject;
            var schemas = root?["components"]?["schemas"] as JsonObject;
            var operations = new List<ApiOperation>();
            foreach (var (rawPath, pathItem) in (root?["paths"] as JsonObject ?? new JsonObject()))
            {
                if (pathItem is not JsonObject item) continue;
                foreach (var (verb, value) in item)
                {
                    // Only keys naming one of AgentTools.Methods are taken; path-level entries
                    // such as "parameters" are skipped.
                    if (value is not JsonObject op || !AgentTools.Methods.Contains(verb.ToUpperInvariant())) continue;
                    var summary = (string?)op["summary"] ?? "";
                    var description = (string?)op["description"] ?? "";
                    var tags = string.Join(' ', (op["tags"] as JsonArray ?? []).Select(t => (string?)t));
                    var id = (string?)op["operationId"] ?? "";
                    operations.Add(new(verb.ToUpperInvariant(), rawPath, summary, description, tags, id,
                        ShowOperation(verb.ToUpperInvariant(), rawPath, summary, description, op, schemas)));
                }
            }
            return operations;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("The AI's search_api could not read the API description ({Exception}).", ex.GetType().Name);
            return [];
        }
    }

    private static string ShowOperation(string method, string path, string summary, string description, JsonObject op, JsonObject? schemas)
    {
        var b = new StringBuilder();
        b.Append(method).Append(' ').Append(path);
        if (summary.Length > 0) b.Append(" — ").Append(OneLine(summary, 200));
        if (description.Length > 0 && description != summary) b.Append("\n  ").Append(OneLine(description, 400));

        var parameters = (op["parameters"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        if (parameters.Count > 0)
        {
            b.Append("\n  parameters: ");
            b.Append(string.Join("; ", parameters.Select(p =>
            {
                var head = $"{(string?)p["name"]} ({(string?)p["in"]}, {TypeOf(p["schema"], schemas, 0)}{(((bool?)p["required"]) == true ? ", required" : "")})";
                var tail = (string?)p["description"];
                return head + (tail is { Length: > 0 } ? " " + OneLine(tail, 120) : "");
            })));
        }
        // Only the first content type of a request body is shown.
        if (op["requestBody"]?["content"] is JsonObject { } content && content.FirstOrDefault() is var (type, media) && media is JsonObject)
            b.Append("\n  body (").Append(type).Append("): ").Append(TypeOf(media["schema"], schemas, 0));
        return AgentTools.Cut(b.ToString(), 2000);
    }

    private static string TypeOf(JsonNode? schema, JsonObject? schemas, int depth)
    {
        if (schema is not JsonObject o) return "any";
        // References are followed only while depth is under 2; deeper ones give just the schema
        // name. This also ends self-referencing schemas.
        if ((string?)o["$ref"] is string reference)
        {
            var name = reference[(reference.LastIndexOf('/') + 1)..];
            if (depth < 2 && schemas?[name] is JsonObject target) return name + " " + TypeOf(target, schemas, depth + 1);
            return name;
        }
        var type = (string?)o["type"] ?? (o["properties"] is not null ? "object" : "any");
        // An array does not add depth, so "array of X" shows X at the same detail as X alone.
        if (type == "array") return "array of " + TypeOf(o["items"], schemas, depth);
        if (o["enum"] is JsonArray choices) return type + " (" + string.Join("|", choices.Take(12).Select(v => v?.ToString())) + ")";
        if (o["properties"] is JsonObject props && depth < 2)
        {
            var parts = props.Take(30).Select(p => p.Key + ": " + TypeOf(p.Value, schemas, depth + 1));
            return "{ " + string.Join(", ", parts) + (props.Count > 30 ? ", …" : "") + " }";
        }
        return (string?)o["format"] is string format ? type + " (" + format + ")" : type;
    }

    private static string OneLine(string text, int max)
    {
        var line = Regex.Replace(text, @"\s+", " ").Trim();
        return line.Length <= max ? line : line[..max] + "…";
    }

    /// <summary>
    /// A page of the documentation site kept alongside HiNC: what HTTP is, what the
    /// foundations are, the workflows, the glossary, llms.txt.
    /// </summary>
    public AgentToolResult ReadGuide(string? page, int offset)
    {
        // Backslashes are made slashes, and a fragment or query and any leading slash are cut, so
        // a link copied from a page can be given as is.
        var requested = (page ?? "").Trim().Replace('\\', '/');
        var cut = requested.IndexOfAny(['#', '?']);
        if (cut >= 0) requested = requested[..cut];
        requested = requested.TrimStart('/');
        // The address of the page from outside copes with paths written from the root.
        if (requested.StartsWith("HiAPI-docsite/", StringComparison.OrdinalIgnoreCase)) requested = requested[(DocSiteFolder.Length + 1)..];

        if (requested.Length == 0)
            return new(true, $"The documentation's entry pages:\n- {HttpGuidePage}: how a script or an agent drives HiNC's web API; read it first.\n- {ProjectConstructionPage}: how to build a project, in order.\n- llms.txt: the list of every page (long: read it on with offset).");
        // Empty, "." and ".." segments and any colon are refused, so the path stays below the
        // docsite folder. A trailing slash leaves an empty segment and is refused here too.
        if (requested.Split('/').Any(s => s is "" or "." or ".." || s.Contains(':')))
            return new(false, $"\"{page}\" is no page of the documentation site: give its path on the site, as its links write it.");

        var file = _environment.WebRootFileProvider.GetFileInfo($"{DocSiteFolder}/" + requested);
        if (!file.Exists || file.IsDirectory)
        {
            if (!requested.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
            {
                // A directory-style path falls back to its index.html, and the path shown is the
                // one actually read.
                var index = _environment.WebRootFileProvider.GetFileInfo($"{DocSiteFolder}/" + requested.TrimEnd('/') + "/index.html");
                if (index.Exists) { file = index; requested = requested.TrimEnd('/') + "/index.html"; }
            }
        }
        if (!file.Exists || file.IsDirectory) return new(false, $"There is no page \"{requested}\" on the documentation site (blank page: the entry pages; llms.txt lists every page).");

        var extension = Path.GetExtension(requested).ToLowerInvariant();
        if (extension is not (".html" or ".htm" or ".txt" or ".md" or ".json" or ".yml"))
            return new(false, $"\"{requested}\" is no text page.");

        using var stream = file.CreateReadStream();
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var raw = reader.ReadToEnd();
        var text = extension is ".html" or ".htm" ? HtmlToText(raw, requested) : raw;
        // A negative offset reads from 0; one past the end gives an empty window. For a page of
        // 40000 chars, offset 0 shows 0–15000 and points on to offset=15000.
        var from = Math.Clamp(offset, 0, text.Length);
        var to = Math.Min(text.Length, from + GuideWindow);
        // The window must not split a surrogate pair. When its last char is a high surrogate, it
        // ends one earlier, and the next offset starts on the pair.
        if (to < text.Length && to > from && char.IsHighSurrogate(text[to - 1])) to--;
        var result = new StringBuilder();
        result.Append("page: ").Append(requested).Append($" (characters {from}–{to} of {text.Length})\n\n")
            .Append(text, from, to - from);
        if (to < text.Length) result.Append($"\n\n[the page goes on: read on with offset={to}]");
        return new(true, result.ToString());
    }

    /// <summary>
    /// The text of a documentation page, with the furniture cut away and the rest kept in
    /// reading order: the article element when there is one, the body otherwise.
    ///
    /// A link keeps its address when it points outside the site; one pointing inside is
    /// given as the path of the page the reader is brought to, which is what is to be
    /// opened next.
    /// </summary>
    internal static string HtmlToText(string html, string pagePath)
    {
        // The lazy match takes the first article only; without an article, the body, and without a
        // body, the whole document.
        var main = ArticlePattern().Match(html);
        var contained = main.Success ? main.Value : BodyPattern().Match(html) is { Success: true } page ? page.Value : html;
        // Navigation, scripts and buttons are dropped before links are rewritten, so their links
        // never reach the text.
        var text = DropPattern().Replace(contained, " ");
        // Links are rewritten before tags are stripped, since stripping would lose the href. Tags
        // inside the label are removed first.
        text = LinkPattern().Replace(text, m =>
        {
            var label = TagPattern().Replace(m.Groups["text"].Value, "").Trim();
            var target = SitePathOf(WebUtility.HtmlDecode(m.Groups["href"].Value), pagePath);
            return target is not null && label.Length > 0 ? $"{label} ({target})" : label;
        });
        // This must run before BlockPattern, which also matches opening heading tags and would
        // lose the level. "<h2>" becomes a blank line and "## ".
        text = HeadingPattern().Replace(text, m => "\n\n" + new string('#', m.Groups[1].Value[0] - '0') + " ");
        text = ItemPattern().Replace(text, "\n- ");
        text = BlockPattern().Replace(text, "\n");
        text = TagPattern().Replace(text, "");
        // Entities are decoded only after tags are stripped, so an escaped "&lt;b&gt;" in the text
        // survives as literal text.
        text = WebUtility.HtmlDecode(text);
        var lines = text.ReplaceLineEndings("\n").Split('\n').Select(l => Regex.Replace(l, @"[ \t\u00A0]+", " ").Trim());
        return Regex.Replace(string.Join('\n', lines), @"\n{3,}", "\n\n").Trim();
    }

    /// <summary>
    /// Whether a link is one followable piece of the site, as the path a reader asking
    /// for the page would give it back (<see cref="ReadGuide"/>).
    /// </summary>
    private static string? SitePathOf(string href, string pagePath)
    {
        if (string.IsNullOrWhiteSpace(href) || href.StartsWith('#')
            || href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)) return null;
        // The scheme check matters because a root path such as "/a.html" can parse as an absolute
        // file URI on Unix. That one must still resolve within the site.
        if (Uri.TryCreate(href, UriKind.Absolute, out var external) && external.Scheme is "http" or "https" or "mailto")
        {
            // Outside of our site: the link is given as it is.
            return href;
        }
        // Relative links are resolved against the page's path on a reserved placeholder host. On
        // page "workflows/project-construction.html", "../glossary.html" gives "glossary.html".
        var resolved = new Uri(new Uri("https://site.invalid/" + pagePath), href);
        // A protocol-relative or other-scheme href resolves to another host and is given back
        // unchanged.
        if (resolved.Host != "site.invalid") return href;
        return resolved.AbsolutePath.TrimStart('/');
    }

    /// <summary>The article element of a page: the page itself, the chrome not.</summary>
    [GeneratedRegex(@"<article\b[\s\S]*?</article>", RegexOptions.IgnoreCase)] private static partial Regex ArticlePattern();
    [GeneratedRegex(@"<body\b[\s\S]*?</body>", RegexOptions.IgnoreCase)] private static partial Regex BodyPattern();

    /// <summary>What is not part of the page's content: code and style, the chrome, the buttons.</summary>
    [GeneratedRegex(@"<(script|style|nav|header|footer|noscript|svg|button)\b[\s\S]*?</\1\s*>", RegexOptions.IgnoreCase)]
    private static partial Regex DropPattern();

    [GeneratedRegex(@"<a\b[^>]*?\bhref\s*=\s*[""'](?<href>[^""']*)[""'][^>]*>(?<text>[\s\S]*?)</a\s*>", RegexOptions.IgnoreCase)]
    private static partial Regex LinkPattern();

    [GeneratedRegex(@"<h([1-6])\b[^>]*>", RegexOptions.IgnoreCase)] private static partial Regex HeadingPattern();
    [GeneratedRegex(@"<li\b[^>]*>", RegexOptions.IgnoreCase)] private static partial Regex ItemPattern();
    [GeneratedRegex(@"</?(p|div|br|tr|table|pre|blockquote|section|ul|ol|dl|dt|dd|h[1-6])\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex BlockPattern();

    [GeneratedRegex("<[^>]*>")] private static partial Regex TagPattern();

    /// <summary>One operation of the API, as HiNC describes it (Swagger), with what is searched for it.</summary>
    private sealed record ApiOperation(string Method, string Path, string Summary, string Description, string Tags, string OperationId, string Shown);
}
