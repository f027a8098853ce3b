using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.AI;
using Microsoft.AspNetCore.SignalR;

namespace SyleMex_webservice.Ai;

/// <summary>
/// What the agent chat can do: its tools, their declarations for the model, and the limits
/// they are kept to. The declarations are the model's contract; the sender keeps to them.
/// </summary>
public static partial class AgentTools
{
    /// <summary>How many tool calls one turn may start.</summary>
    public const int MaxToolCalls = 30;
    /// <summary>The most text of a tool's answer the model reads.</summary>
    public const int MaxModelOutput = 16000;
    /// <summary>The most text a tool's answer sends down the chat.</summary>
    public const int MaxShownOutput = 2000;
    /// <summary>How long a command may run, unless it names another (and at most so many) seconds.</summary>
    public const int DefaultShellTimeoutSeconds = 120;
    /// <summary>How long a command may run at most.</summary>
    public const int MaxShellTimeoutSeconds = 600;
    /// <summary>How many lines a read_file answer gives at most; the rest may be asked for with offset and limit.</summary>
    public const int MaxReadLines = 2000;
    /// <summary>How much of a command shows on the tool's approval card (rest marked with "…").</summary>
    public const int CommandPreview = 80;

    /// <summary>The model's tool names.</summary>
    public const string Shell = "shell";
    public const string ReadFile = "read_file";
    public const string WriteFile = "write_file";
    public const string SearchApi = "search_api";
    public const string CallApi = "call_api";
    public const string ReadGuide = "read_guide";

    /// <summary>What the person allows a turn: to read only, or to act with the choice under the input box.</summary>
    public const string ReadOnly = "readOnly";
    /// <summary>
    /// Modes are compared case-sensitively: "ReadOnly" is neither mode and is refused by TakeMode.
    /// </summary>
    public const string AllowAlways = "allowAlways";

    /// <summary>
    /// Both call_api declarations share this schema, so the GET-only one still lists all five
    /// methods; only its description says GET.
    /// </summary>
    private const string CallApiSchema = "{\"type\":\"object\",\"properties\":{\"method\":{\"type\":\"string\",\"enum\":" +
        "[\"GET\",\"POST\",\"PUT\",\"PATCH\",\"DELETE\"]},\"path\":{\"type\":\"string\",\"description\":\"The route, " +
        "beginning with api/ (e.g. api/Project/status), without the query.\"},\"query\":{\"type\":\"object\"," +
        "\"description\":\"The query parameters: names and values.\"},\"body\":{\"type\":\"object\"," +
        "\"description\":\"The request body as JSON (an array or a single value is sent as given).\"}},\"required\":[\"method\",\"path\"]}";

    /// <summary>The text code of a tool's name; AiToolUnknown for any other name.</summary>
    public static string CodeOf(string tool) => tool switch
    {
        Shell => "AiToolShell",
        ReadFile => "AiToolReadFile",
        WriteFile => "AiToolWriteFile",
        SearchApi => "AiToolSearchApi",
        CallApi => "AiToolCallApi",
        ReadGuide => "AiToolReadGuide",
        _ => "AiToolUnknown",
    };

    /// <summary>Whether a tool needs the hands offered ( the shell and the files ); the rest are offered always.</summary>
    public static bool IsHands(string tool) => tool is Shell or ReadFile or WriteFile;

    /// <summary>
    /// Whether hands are offered: when they are available, or when they are being prepared
    /// and can be set up.
    /// </summary>
    public static bool OffersHands(string code, bool canSetUp )
        => code == "AiHandsAvailable" || (canSetUp && code == "AiHandsPreparing");

    /// <summary>
    /// Whether a command line would run git: quoted text and # comments are left out first,
    /// and git (or git.exe) counts only as a word of its own - not preceded by a name or path
    /// character, '$', '@', '%' or '-', nor followed by a name or path character.
    /// </summary>
    public static bool RunsGit(string command)
    {
        if (string.IsNullOrEmpty(command)) return false;
        // Quoted text goes first, so a # inside quotes does not cut the line. Each quote becomes a
        // blank so the words on either side stay apart: echo 'git' gives false, and "x"git still
        // finds git.
        var runs = CommentPart().Replace(QuotedPart().Replace(command, " "), " ");
        return GitWord().IsMatch(runs);
    }

    [GeneratedRegex("'[^']*'|\"[^\"]*\"")]
    private static partial Regex QuotedPart();

    /// <summary>
    /// A # counts as a comment only at a line's start or after a blank, so a#b stays whole.
    /// </summary>
    [GeneratedRegex("(?m)(^|(?<=\\s))#[^\\r\\n]*")]
    private static partial Regex CommentPart();

    /// <summary>
    /// Examples: "git status" and "GIT.EXE log" match; "mygit", "$git", "C:\tools\git.exe",
    /// "git-lfs" and "git.cmd" do not.
    /// </summary>
    [GeneratedRegex("(?i)(?<![\\w.\\\\/:$@%-])git(\\.exe)?(?![\\w.\\\\/:-])")]
    private static partial Regex GitWord();

    /// <summary>The request's mode: reading only, or acting with the choice under the input box.</summary>
    public static string TakeMode(AiAskRequest? request)
        => request?.Mode switch
        {
            null or AllowAlways => AllowAlways,
            ReadOnly => ReadOnly,
            _ => throw new HubException("The request's mode is readOnly or allowAlways.")
        };

    /// <summary>
    /// The tools offered this turn: with hands, the shell and the files; without, only the
    /// API tools. Under reading only, call_api keeps GET alone and neither the shell nor
    /// write_file is offered.
    /// </summary>
    public static List<AITool> Offered(string mode, bool hands)
    {
        // call_api is always offered, and under reading only it is the GET-only declaration. With
        // hands and reading only, read_file is the one hands tool offered.
        var reading = mode == ReadOnly;
        var offered = new List<AITool> { SearchApiTool, reading ? CallApiGetOnlyTool : CallApiTool, ReadGuideTool };
        if (hands)
        {
            if (!reading) offered.Add(ShellTool);
            offered.Add(ReadFileTool);
            if (!reading) offered.Add(WriteFileTool);
        }
        return offered;
    }

    /// <summary>A tool/method call that changes something - the kinds the person may decline.</summary>
    public static bool Changes(string tool, string method) => tool is Shell or WriteFile || (tool is CallApi && method != "GET");

    /// <summary>The method of an HTTP request, taken as the model wrote it ( upper-cased ); null when it is no HTTP method.</summary>
    public static string? TakeMethod(string? method)
    {
        // " get " gives "GET"; null, blank or "HEAD" give null.
        var upper = method?.Trim().ToUpperInvariant();
        return upper is not null && Methods.Contains(upper) ? upper : null;
    }

    /// <summary>The methods an HTTP request may use.</summary>
    public static readonly IReadOnlyList<string> Methods = new[] { "GET", "POST", "PUT", "PATCH", "DELETE" };

    /// <summary>
    /// The route of an api request, taken as the model wrote it: api/&lt;rest&gt;, blanks round it
    /// and a leading "/" taken away. A route with a blank, a control character, '?', '#' or '\',
    /// or with an empty, "." or ".." segment (also when escaped), is refused. key is the route
    /// without its trailing "/", lower-cased.
    /// </summary>
    public static bool TryTakeApiPath(string? path, out string requestPath, out string key)
    {
        requestPath = null!;
        key = null!;
        var print = path?.Trim();
        if (string.IsNullOrEmpty(print)) return false;
        // Only one leading "/" goes: "//api/x" then fails the api/ check.
        if (print[0] == '/') print = print[1..];
        if (print.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c is '?' or '#' or '\\')) return false;
        // "api/" alone, with nothing after it, is refused.
        if (!print.StartsWith("api/", StringComparison.OrdinalIgnoreCase) || print.Length == 4) return false;
        // Only one trailing "/" is dropped; "api/x//" leaves an empty segment and is refused.
        var route = print.EndsWith('/') ? print[..^1] : print;
        foreach (var segment in route.Split('/'))
        {
            string text;
            // Checking the unescaped segment catches "%2e%2e" and a "%2F" that would turn into a
            // slash.
            try { text = Uri.UnescapeDataString(segment); }
            catch (UriFormatException) { return false; }
            if (segment.Length == 0 || text is "." or ".." || text.Contains('/') || text.Contains('\\')) return false;
        }
        // requestPath keeps the case and trailing "/" as written. Example: " /API/Project/status/
        // " gives requestPath "/API/Project/status/" and key "api/project/status".
        requestPath = "/" + print;
        key = route.ToLowerInvariant();
        return true;
    }

    /// <summary>
    /// Cuts text at max characters keeping its start and its end ( where a command's and an
    /// output's point live ) and putting the count left out in the middle; the cut keeps the
    /// two UTF-16 halves of a character the same side of the take.
    /// </summary>
    public static string Cut(string? text, int max)
    {
        text ??= "";
        if (text.Length <= max) return text;
        // Example: max 10 gives head 5 and tail 5, one less on a side that would split a surrogate
        // pair. The marker line comes on top of max, so a cut answer is longer than max.
        var head = max / 2;
        var tail = max - head;
        // The head > 0 and tail > 0 guards keep the index inside the text when max is 0 or 1.
        if (head > 0 && char.IsHighSurrogate(text[head - 1])) head--;
        if (tail > 0 && char.IsLowSurrogate(text[^tail])) tail--;
        return $"{text[..head]}\n[... {text.Length - head - tail} characters left out ...]\n{text[^tail..]}";
    }

    /// <summary>A command's first line cut to the approval card's width, flagged when it is cut or
    /// more than the one line - the person still asked for the whole command.</summary>
    public static string Preview(string? command)
    {
        var first = (command ?? "").TrimStart().ReplaceLineEndings("\n").Split('\n')[0];
        // Also flagged when text follows the first line: "ls\nrm x" shows "ls…".
        var cut = first.Length > CommandPreview || first.Length < (command ?? "").Trim().Length;
        if (first.Length > CommandPreview)
        {
            var end = CommandPreview;
            // Backing off one char keeps a surrogate pair whole, so the preview may be 79
            // characters.
            if (char.IsHighSurrogate(first[end - 1])) end--;
            first = first[..end];
        }
        return cut ? first + "…" : first;
    }

    /// <summary>One of a tool call's arguments; false when it is missing or null.</summary>
    public static bool TryArg(IDictionary<string, object?>? args, string name, out JsonElement value)
    {
        value = default;
        if (args is null || !args.TryGetValue(name, out var raw) || raw is null) return false;
        // Arguments may arrive as JsonElement or as plain objects; the rest are serialized so one
        // path reads both.
        value = raw is JsonElement element ? element : JsonSerializer.SerializeToElement(raw);
        // An explicit JSON null counts as missing.
        return value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null);
    }

    /// <summary>A tool call's text argument, or null ( numbers and true / false are taken as the text they are ).</summary>
    public static string? TextArg(IDictionary<string, object?>? args, string name)
        => TryArg(args, name, out var value) ? (value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString()) : null;

    /// <summary>A tool call's whole-number argument, or null ( a number rounded to whole, or text holding a whole number ).</summary>
    public static int? IntArg(IDictionary<string, object?>? args, string name)
    {
        if (!TryArg(args, name, out var value)) return null;
        // NaN is refused because Clamp leaves it NaN. Round goes to even: 2.5 gives 2. 1e12 clamps
        // to int.MaxValue. The text "12" gives 12; "12.5" gives null.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) && !double.IsNaN(number))
            return (int)Math.Clamp(Math.Round(number), int.MinValue, int.MaxValue);
        return value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var held) ? held : null;
    }

    private static AIFunction Declare(string name, string description, string schema)
        => new DeclaredTool(name, description, JsonDocument.Parse(schema).RootElement.Clone());

    /// <summary>The text a shell's answer gives the model and the transcript.</summary>
    public static string ShellResultText(AgentShellResult result, int timeoutSeconds)
    {
        var text = new StringBuilder();
        text.Append("shell: ").Append(result.Shell).Append('\n');
        // A timed-out run shows the limit in place of an exit code.
        text.Append(result.TimedOut ? $"ended at the time limit ({timeoutSeconds} s): every process it started was ended\n" : $"exit code: {result.ExitCode}\n");
        if (result.Truncated) text.Append("(the output was longer than the sandbox keeps: its middle is left out)\n");
        text.Append("--- standard output ---\n").Append(result.Output ?? "");
        if (!string.IsNullOrEmpty(result.Error))
        {
            // Keeps the standard error header on a line of its own when the output does not end in
            // a newline.
            if (!(result.Output ?? "").EndsWith('\n')) text.Append('\n');
            text.Append("--- standard error ---\n").Append(result.Error);
        }
        return text.ToString();
    }

    /// <summary>
    /// The names below are written out and must equal the constants above, which CodeOf, IsHands
    /// and Changes compare with.
    /// </summary>
    private static readonly AIFunction ShellTool = Declare("shell",
        "Runs one command in a shell on the computer that runs HiNC, inside a sandbox that " +
        "reaches the Admin directory (HiNC's projects) and little else. The shell is PowerShell 7 where the computer has it, else cmd; the result says which. " +
        "Write full paths in a command: the shell starts in the Admin directory, but in the sandbox PowerShell's current location may read as empty. " +
        "With cmd a command is one line (one with a line break is refused) of at most about 8,000 characters: write a longer script to a .cmd file with write_file and run that. " +
        "The environment holds HINC_ADMIN (the Admin directory's full path), HINC_URL (HiNC's own address, for curl), HINC_TOKEN when HiNC asks for sign-in (send it as " +
        "\"Authorization: Bearer\" to HINC_URL/api/...), and git (commits are made as \"HiNC AI\"). Gives the exit code, the standard output " +
        "and the standard error, a long one shortened in the middle. " +
        "timeoutSec: how long the command may run, default " + DefaultShellTimeoutSeconds + ", at most " + MaxShellTimeoutSeconds + "; at the limit every process it started is ended.",
        "{\"type\":\"object\",\"properties\":{\"command\":{\"type\":\"string\",\"description\":\"The command line.\"}," +
        "\"timeoutSec\":{\"type\":\"integer\",\"description\":\"Seconds the command may run: default " + DefaultShellTimeoutSeconds + ", at most " + MaxShellTimeoutSeconds + ".\"}},\"required\":[\"command\"]}");

    private static readonly AIFunction ReadFileTool = Declare("read_file",
        "Reads a text file by lines. A path that is not a full path is taken from the Admin " +
        "directory. offset: how many lines to skip (default 0); limit: how many lines to give " +
        "(default and at most " + MaxReadLines + "). The result says when the file goes on.",
        "{\"type\":\"object\",\"properties\":{\"path\":{\"type\":\"string\",\"description\":\"The file.\"}," +
        "\"offset\":{\"type\":\"integer\",\"description\":\"Lines to skip, default 0.\"}," +
        "\"limit\":{\"type\":\"integer\",\"description\":\"Lines to give, default and at most " + MaxReadLines + ".\"}}," +
        "\"required\":[\"path\"]}");

    private static readonly AIFunction WriteFileTool = Declare("write_file",
        "Writes a whole text file as UTF-8, making the folders it needs, in place of what the file " +
        "held. A path that is not a full path is taken from the Admin directory.",
        "{\"type\":\"object\",\"properties\":{\"path\":{\"type\":\"string\",\"description\":\"The file.\"}," +
        "\"text\":{\"type\":\"string\",\"description\":\"The file's whole text.\"}},\"required\":[\"path\",\"text\"]}");

    private static readonly AIFunction SearchApiTool = Declare("search_api",
        "Searches HiNC's web API (its OpenAPI document) for the operations whose path, summary, " +
        "description or tags match the words of query, and gives at most 8, best first: method, path, summary, parameters and request body. " +
        "Use it to find the call_api to make.",
        "{\"type\":\"object\",\"properties\":{\"query\":{\"type\":\"string\",\"description\":\"Words to look for, e.g. \\\"load project\\\".\"}},\"required\":[\"query\"]}");

    private static readonly AIFunction CallApiTool = Declare("call_api",
        "Calls HiNC's own web API as the person who asked, and gives the HTTP status and the answer's body. Find the route with search_api " +
        "first. An answer with \"success\": false is a failure.",
        CallApiSchema);

    /// <summary>
    /// Same name as CallApiTool; Offered never offers both in one turn.
    /// </summary>
    private static readonly AIFunction CallApiGetOnlyTool = Declare("call_api",
        "Calls HiNC's own web API as the person who asked, and gives the HTTP status and the answer's body. Only GET is taken now: the " +
        "person set the AI not to act, so nothing may be changed. Find the route with search_api first.",
        CallApiSchema);

    private static readonly AIFunction ReadGuideTool = Declare("read_guide",
        "Reads a page of the documentation HiNC serves (the user guide, and the guides for scripts and agents that drive HiNC's API) as plain text. page: the page's path on the site as its links give it (e.g. workflows/project-construction.html); " +
        "blank for the entry pages. offset: the character to read on from, for a long page.",
        "{\"type\":\"object\",\"properties\":{\"page\":{\"type\":\"string\",\"description\":\"The page's path on the site; blank for the entry pages.\"}," +
        "\"offset\":{\"type\":\"integer\",\"description\":\"The character to read on from, default 0.\"}}}");

    private sealed class DeclaredTool : AIFunction
    {
        public DeclaredTool(string name, string description, JsonElement schema) { mName = name; mDescription = description; mSchema = schema; }
        public override string Name => mName;
        public override string Description => mDescription;
        public override JsonElement JsonSchema => mSchema;
        protected override ValueTask<object?> InvokeCoreAsync(AIFunctionArguments arguments, CancellationToken cancellationToken)
            => throw new NotSupportedException("The turn runs its tools itself.");
        private readonly string mName, mDescription;
        private readonly JsonElement mSchema;
    }
}
