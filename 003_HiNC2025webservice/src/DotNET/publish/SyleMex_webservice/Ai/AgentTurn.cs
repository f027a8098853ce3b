using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.AI;

namespace SyleMex_webservice.Ai;

/// <summary>
/// One AI turn's use of its hands, plus its tool calls.
///
/// A turn starts its hands lazily: the first of its own tools that needs the shell or the files opens the sandbox, so a
/// turn that never touches the helper leaves nothing behind. The sandbox ends when the turn does.
/// </summary>
internal sealed class AgentTurn : IDisposable
{
    public const string GitName = "HiNC AI";

    public const string GitEmail = "hinc-ai@localhost";

    /// <summary>Also in role.md.</summary>
    public const string ReadOnlyRefusal = "Refused: the person set the AI to read only (\"Read only\"), so it cannot change anything now.";

    /// <summary>The person chose not to wait while HiNC prepares the folders for the AI's commands (hands: "Decline" on the wait card).</summary>
    public const string NotSetUpPreparing = "Not run: HiNC is still preparing the folders for the AI's commands, and the person chose not to wait. The shell, read_file and write_file stay unavailable for the rest of this turn; use call_api, search_api and read_guide instead.";

    /// <summary>The person chose not to install Git while a command needed it (hands: "Decline" on the install card).</summary>
    public const string NotSetUpGit = "Not run: this command runs git, and Git is not installed for the AI's commands on this computer -- the person chose not to install it now. Commands without git still run; do the rest of this turn without git, or tell the person that the setup under the chat's input box can install it.";

    /// <summary>Prepended to the first command's answer after Git is installed while the AI kept the same helper.</summary>
    public const string HandsRestartedForGit = "(HiNC restarted the AI's shell before this command so that Git, installed or found since the shell started, is on its PATH; programs that earlier commands of this turn left running were ended.)";

    private readonly string _turnId;
    private readonly IAgentHands _hands;
    private readonly ApiToolExecutor _api;
    private readonly AiTurnTokens _tokens;
    private readonly string _adminDirectory;

    /// <summary>
    /// Null until the first shell or file call of the turn needs it, and set back to null whenever
    /// the sandbox is let go, so the next such call starts a new one.
    /// </summary>
    private IAgentHandsTurn _handsTurn;
    /// <summary>
    /// The Git state read just before the sandbox started, which LacksGit compares with; EndHands
    /// clears it together with the sandbox.
    /// </summary>
    private AgentGitState _gitAtStart;

    public AgentTurn(string turnId, string mode, bool network, IAgentHands hands, ApiToolExecutor api, AiTurnTokens tokens, string adminDirectory, AiAsker asker)
    {
        _adminDirectory = adminDirectory;
        _turnId = turnId;
        Mode = mode;
        Network = network;
        _hands = hands;
        _api = api;
        _tokens = tokens;
        // A token is issued only when there are tokens to issue from and the asker has a user;
        // otherwise Token stays null, HINC_TOKEN is not set and call_api sends none. Dispose
        // revokes it.
        Token = tokens == null || asker?.User == null ? null : tokens.Issue(asker.User);
    }

    /// <summary>The mode this turn has (agent for now; readOnly refuses the applicable tools).</summary>
    public string Mode { get; }

    /// <summary>Whether the AI was allowed the network when this turn started; fixed for the turn's one sandbox.</summary>
    public bool Network { get; }

    /// <summary>Whether the computer has the AI's hands now (the sandbox's helper is installed and can work).</summary>
    public bool HasHands => _hands != null;

    /// <summary>The AI's hands, so a tool can tell a host change apart (hands: the sandbox moves with Admin/AI/).</summary>
    public IAgentHands Hands => _hands;

    /// <summary>How the person answered the wait card that asked about the folder setup.</summary>
    public string HandsDeclined { get; set; }

    /// <summary>Whether the person declined the install card that asked about Git, for the folders the AI is using.</summary>
    public bool GitDeclined { get; set; }

    /// <summary>How this computer's Git states "now", for checking whether one was installed since the shell started, or null where that is not said (a test host).</summary>
    public Func<AgentGitState> GitNow { get; init; }

    /// <summary>
    /// Whether a shell command must see new PATH entries that an already running shell cannot give, for Git.
    /// False where no shell runs yet or Git is not installed now.
    /// </summary>
    public bool LacksGit(AgentGitState now)
    {
        // Git is new since the shell started, or found somewhere else than then.
        return _handsTurn != null && now?.Installed == true && (_gitAtStart?.Installed != true || !string.Equals(_gitAtStart.Path, now.Path, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The API token this turn's agent loop holds; the shell and file tools get it as HINC_TOKEN and call_api sends it, so those act as the person rather than signed out.</summary>
    public string Token { get; private set; }

    /// <summary>
    /// Fully reads one tool call's arguments before anything else: a malformed list must not end the
    /// turn, so a bad one is recorded as the call's error. Never touches the hands or the network.
    /// </summary>
    public Call Prepare(FunctionCallContent call, string callId)
    {
        IDictionary<string, object> args = call.Arguments;
        var prepared = new Call { Tool = call.Name, Code = AgentTools.CodeOf(call.Name), CallId = callId, ModelCallId = call.CallId };
        if (call.Exception != null)
        {
            prepared.StartArgs = new { };
            // The exception's message is left out; only its type goes to the model.
            prepared.Error = "The arguments of this call could not be read as a JSON object (" + call.Exception.GetType().Name + "); call it again with valid JSON.";
            return prepared;
        }
        switch (call.Name)
        {
            case "shell":
                prepared.Command = AgentTools.TextArg(args, "command");
                // A missing timeout is 120 seconds, and so is zero or a negative one; above 600 is
                // cut to 600, so 900 gives 600 and -5 gives 120.
                int timeout = AgentTools.IntArg(args, "timeoutSec") ?? 120;
                prepared.TimeoutSeconds = timeout > 0 ? Math.Min(timeout, 600) : 120;
                prepared.StartArgs = new { command = AgentTools.Preview(prepared.Command) };
                if (string.IsNullOrWhiteSpace(prepared.Command)) prepared.Error = "shell needs a command.";
                break;
            case "read_file":
                prepared.Path = AgentTools.TextArg(args, "path");
                // A negative offset reads from the start.
                prepared.Offset = Math.Max(0, AgentTools.IntArg(args, "offset") ?? 0);
                int limit = AgentTools.IntArg(args, "limit") ?? 2000;
                // The same rule as the shell's timeout, capped at 2000: 5000 gives 2000 and 0
                // gives 2000.
                prepared.Limit = limit > 0 ? Math.Min(limit, 2000) : 2000;
                prepared.StartArgs = new { path = prepared.Path ?? "" };
                if (string.IsNullOrWhiteSpace(prepared.Path)) prepared.Error = "read_file needs a path.";
                break;
            case "write_file":
                prepared.Path = AgentTools.TextArg(args, "path");
                prepared.Text = AgentTools.TextArg(args, "text");
                // The preview records the size in UTF-8 bytes rather than the text itself; "é"
                // counts 2 bytes, and a missing text counts 0.
                int written = Encoding.UTF8.GetByteCount(prepared.Text ?? "");
                prepared.StartArgs = new { path = prepared.Path ?? "", bytes = written };
                if (string.IsNullOrWhiteSpace(prepared.Path)) prepared.Error = "write_file needs a path.";
                else if (prepared.Text == null) prepared.Error = "write_file needs the file's text (text; an empty text for an empty file).";
                break;
            case "search_api":
                prepared.Query = AgentTools.TextArg(args, "query") ?? "";
                prepared.StartArgs = new { query = prepared.Query };
                break;
            case "call_api":
                PrepareCallApi(prepared, args);
                break;
            case "read_guide":
                prepared.Path = AgentTools.TextArg(args, "page") ?? "";
                prepared.Offset = Math.Max(0, AgentTools.IntArg(args, "offset") ?? 0);
                prepared.StartArgs = new { page = prepared.Path };
                break;
            default:
                prepared.StartArgs = new { tool = call.Name ?? "" };
                prepared.Error = "There is no tool named \"" + call.Name + "\".";
                break;
        }
        // This comes after the switch because only call_api sets Method, which Changes reads.
        prepared.Changes = AgentTools.Changes(prepared.Tool, prepared.Method);
        // Without hands, a shell or file call says how the AI can go on; a change in readOnly is left to the read-only
        // refusal instead.
        if (prepared.Error == null && AgentTools.IsHands(prepared.Tool) && _hands == null
            && !(Mode == "readOnly" && prepared.Changes))
            prepared.Error = "The AI has no shell and no file tools on this HiNC now; use call_api, search_api and read_guide.";
        return prepared;
    }

    /// <summary>The read of call_api's method, path, query and body; an unusable one stays the call's error.</summary>
    private static void PrepareCallApi(Call c, IDictionary<string, object> args)
    {
        string body = null;
        string method = AgentTools.TextArg(args, "method");
        string path = AgentTools.TextArg(args, "path") ?? "";
        // A "path" that carries a query keeps it for when no "query" is given.
        string pathQuery = null;
        // Only the first '?' splits, so "api/x?a=1?b" gives the path "api/x" and the query
        // "a=1?b".
        int marking = path.IndexOf('?');
        if (marking >= 0)
        {
            pathQuery = path[(marking + 1)..];
            path = path[..marking];
        }
        c.Method = AgentTools.TakeMethod(method);
        c.StartArgs = new { method = c.Method ?? method ?? "", path };
        // A "query" argument, when present, wins over the path's own query; "api/x?a=1" with no
        // "query" gives "a=1".
        c.QueryString = AgentTools.TryArg(args, "query", out JsonElement query) ? ApiToolExecutor.QueryOf(query) : pathQuery ?? "";
        // A "body" that comes over as text holding a JSON object or array continues as that JSON;
        // anything else goes on as the JSON it came over as.
        if (AgentTools.TryArg(args, "body", out JsonElement bodyArgument))
        {
            bool bodyText = bodyArgument.ValueKind == JsonValueKind.String && (body = bodyArgument.GetString()) != null;
            // The text counts as JSON only when its first character other than whitespace is '['
            // or '{'.
            bool bodyJson = bodyText && body.TrimStart() is ['[' or '{', .. ];
            if (bodyJson)
            {
                // Parsing normalizes the text, so "{\"a\":1}" sent as a string goes on as {"a":1}.
                // Text that does not parse, such as "{oops", goes on as the JSON string it came
                // as.
                try { using var doc = JsonDocument.Parse(body); c.Body = doc.RootElement.GetRawText(); }
                catch (JsonException) { c.Body = bodyArgument.GetRawText(); }
            }
            else
                c.Body = bodyArgument.GetRawText();
        }
        // These checks come after StartArgs and the body are set, so the preview still shows what
        // the model sent when the call is refused.
        if (c.Method == null) { c.Error = "method is GET, POST, PUT, PATCH or DELETE."; return; }
        if (!AgentTools.TryTakeApiPath(path, out c.RequestPath, out string pathMessage)) c.Error = "path is a route of HiNC's API beginning with api/ (e.g. api/Project/status), with no host, no .. and no query (give that in query).";
    }

    /// <summary>
    /// Runs one prepared call and returns its result; null when the turn was canceled so no answer goes out.
    /// A tool's own failure is the call's result, truthful to the model.
    /// </summary>
    public async Task<AgentToolResult> RunAsync(Call c, CancellationToken stop)
    {
        try
        {
            switch (c.Tool)
            {
                case "search_api":
                    return _api.Search(c.Query);
                case "read_guide":
                    return _api.ReadGuide(c.Path, c.Offset);
                case "call_api":
                    return await _api.CallAsync(c.Method, c.RequestPath, c.QueryString, c.Body, Token, stop);
                case "shell":
                    if (HandsTurn(out string shellOut) is not { } handsForShell) return new AgentToolResult(false, shellOut);
                    AgentShellResult outcome = await handsForShell.RunShellAsync(c.Command, TimeSpan.FromSeconds(c.TimeoutSeconds), stop);
                    // A call counts as successful only when it exits with 0 and does not time out.
                    return new AgentToolResult(outcome.ExitCode == 0 && !outcome.TimedOut, AgentTools.ShellResultText(outcome, c.TimeoutSeconds));
                case "read_file":
                    if (HandsTurn(out string readOut) is not { } handsForRead) return new AgentToolResult(false, readOut);
                    AgentFileResult read = await handsForRead.ReadFileAsync(c.Path, c.Offset, c.Limit, stop);
                    if (!read.Ok) return new AgentToolResult(false, c.Path + " could not be read: " + read.Error);
                    string content = read.Content ?? "";
                    if (!read.Truncated) return new AgentToolResult(true, content);
                    // The next offset moves on by the number of line breaks in what came back.
                    // From offset 100, a read holding 2000 '\n' characters gives 2100.
                    int nextOffset = c.Offset + content.Count(ch => ch == '\n');
                    return new AgentToolResult(true, content + $"\n[the file goes on: read on with offset={nextOffset}]");
                case "write_file":
                    if (HandsTurn(out string writeOut) is not { } handsForWrite) return new AgentToolResult(false, writeOut);
                    AgentFileResult wrote = await handsForWrite.WriteFileAsync(c.Path, c.Text, stop);
                    return wrote.Ok
                        ? new AgentToolResult(true, $"Wrote {Encoding.UTF8.GetByteCount(c.Text)} bytes to {c.Path}.")
                        : new AgentToolResult(false, c.Path + " could not be written: " + wrote.Error);
                default:
                    return new AgentToolResult(false, "There is no tool named \"" + c.Tool + "\".");
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { return null; }
        catch (OperationCanceledException) when (_handsTurn != null)
        {
            // The hands were stopped from outside the turn: this call gets a result the model can answer with, and the
            // sandbox is let go.
            _handsTurn.Dispose();
            _handsTurn = null;
            return new AgentToolResult(false, "HiNC stopped the AI's hands while the call ran (the AI was turned off, or the Admin directory taken back); what it started was ended. Use call_api, search_api and read_guide.");
        }
        // A failure of the sandbox's helper is the call's result, with the sandbox disposed.
        catch (AgentHandsException e)
        {
            _handsTurn?.Dispose();
            _handsTurn = null;
            return new AgentToolResult(false, "The sandbox's helper failed (" + e.Message + "); what the command started was ended. The next call starts it again.");
        }
    }

    /// <summary>The hands for this turn, started with that turn's sandbox the first time; null with the sentence the call's result says when they could not be had.</summary>
    private IAgentHandsTurn HandsTurn(out string unavailable)
    {
        unavailable = null;
        if (_handsTurn != null) return _handsTurn;
        // The Git identity is set so that commits made in the sandbox have an author and a
        // committer.
        var extra = new Dictionary<string, string>
        {
            ["GIT_AUTHOR_NAME"] = GitName,
            ["GIT_COMMITTER_NAME"] = GitName,
            ["GIT_AUTHOR_EMAIL"] = GitEmail,
            ["GIT_COMMITTER_EMAIL"] = GitEmail,
        };
        // The trailing separator is trimmed, so "C:\Admin\" is passed on as "C:\Admin".
        if (!string.IsNullOrWhiteSpace(_adminDirectory)) extra["HINC_ADMIN"] = Path.TrimEndingDirectorySeparator(_adminDirectory);
        // The address this app is at, so HiNC's own commands find it.
        Uri address = _api.SelfAddress;
        if (address != null) extra["HINC_URL"] = address.GetLeftPart(UriPartial.Authority);
        if (Token != null) extra["HINC_TOKEN"] = Token;
        // Git is read before the sandbox starts, so LacksGit compares with what its shell could
        // see. If the start throws, _handsTurn stays null and LacksGit stays false.
        try { _gitAtStart = ReadGit(); _handsTurn = _hands.StartTurn(_turnId, extra, Network); }
        // No helper offering a sandbox is what the call's result names, not a thrown exception for the log.
        catch (InvalidOperationException) { unavailable = Unavailable(_hands.Availability.Code); return null; }
        // A start that did not happen is named with what the helper said.
        catch (AgentHandsException e) { unavailable = "The sandbox's helper could not be started (" + e.Message + ")."; return null; }
        return _handsTurn;
    }

    /// <summary>The sentence a call's result names where the AI's hands could not be had this time.</summary>
    public static string Unavailable(string code)
    {
        return "The AI's hands are not available now (" + code + "); use call_api, search_api and read_guide.";
    }

    /// <summary>Ends the hands when the person stopped waiting for them (hands: "Decline"); false when there were none running.</summary>
    public bool EndHands()
    {
        bool had = _handsTurn != null;
        _handsTurn?.Dispose();
        _handsTurn = null;
        // This is cleared so that a later start reads Git again rather than comparing with an old
        // state.
        _gitAtStart = null;
        return had;
    }

    /// <summary>The Git state now, or null where none can be told.</summary>
    private AgentGitState ReadGit()
    {
        // Null where no GitNow is given, or where reading it throws.
        try { return GitNow?.Invoke(); }
        catch (Exception) { return null; } // No state is preferred to an error
    }

    /// <summary>An id of the conversation's first 16 characters and 6 random hexadecimal digits.</summary>
    public static string NewTurnId(string conversationId)
    {
        // Three random bytes give six hex digits. "abcdefghijklmnopqrstu" gives
        // "abcdefghijklmnop-" followed by six digits; a shorter id is kept whole, and a null one
        // throws.
        return conversationId[..Math.Min(conversationId.Length, 16)] + "-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(3));
    }

    public void Dispose()
    {
        // The finally block revokes and clears the token even if disposing the sandbox throws.
        try { _handsTurn?.Dispose(); }
        finally
        {
            _handsTurn = null;
            _tokens?.Revoke(Token);
            Token = null;
        }
    }

    /// <summary>One tool call read and prepared.</summary>
    internal sealed class Call
    {
        public string Tool;
        public string Code;
        public string CallId;
        /// <summary>The call's CallId in the model's message, for the answer's call_id.</summary>
        public string ModelCallId;
        public object StartArgs;        // The preview answered to start and record
        public string Error;            // Why the call cannot run, said to the model
        public bool Changes;            // Whether the call changes anything
        public string Command;          // shell
        public int TimeoutSeconds;      // shell
        public string Path;             // read_file, write_file; read_guide (the guide's own path)
        public int Offset;              // read_file, read_guide
        public int Limit;               // read_file
        public string Text;             // write_file
        public string Query;            // search_api
        public string Method;           // call_api
        public string RequestPath;      // call_api
        public string QueryString;      // call_api
        public string Body;             // call_api
    }
}
