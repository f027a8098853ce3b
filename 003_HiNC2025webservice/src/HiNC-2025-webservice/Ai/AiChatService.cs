using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using SyleMex_webservice.Common;
using Hi.HiNcKits;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.AI;
using OpenAI.Responses;

namespace SyleMex_webservice.Ai;

/// <summary>Answers the AI chat: checks a request, streams the model's answer and runs the tool steps
/// the model asks for, one round after another.</summary>
public sealed partial class AiChatService
{
    /// <summary>How long an answer may go quiet before the read gives up. It is not a limit on how
    /// long an answer may be.</summary>
    public static readonly TimeSpan ChatIdleTimeout = TimeSpan.FromMinutes(10);

    /// <summary>How long the connection test may take in all.</summary>
    public static readonly TimeSpan TestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>How long a new ask waits for stopped turns to end before it is refused.</summary>
    public static readonly TimeSpan StoppedTurnWait = TimeSpan.FromSeconds(2);

    /// <summary>How long a new ask waits for its conversation's running turn to be stopped.</summary>
    public static readonly TimeSpan StopArrivalWait = TimeSpan.FromMilliseconds(300);

    /// <summary>The model sees at most this many messages of a conversation, the user's and the model's together.</summary>
    public const int MaxMessages = 40;

    /// <summary>The messages the model sees hold at most this many characters of text in all. Older
    /// messages that do not fit are left out; the last message is always in.</summary>
    public const int MaxTotalCharacters = 100_000;

    /// <summary>The texts in a request may in all hold at most this many bytes of UTF-8.</summary>
    public const int MaxTextBytes = 1024 * 1024;

    /// <summary>A message holds at most this many images, sent or not.</summary>
    public const int MaxImagesPerMessage = 4;

    /// <summary>An image in a message holds at most this many bytes once decoded.</summary>
    public const int MaxImageBytes = 3 * 1024 * 1024;

    /// <summary>A request sends at most this many images in all.</summary>
    public const int MaxRequestImages = 8;

    /// <summary>A request's images hold this many bytes at most in all.</summary>
    public const int MaxRequestImageBytes = 8 * 1024 * 1024;

    /// <summary>Turns may be in flight at once, from different conversations, up to this many. A
    /// further ask is refused, not queued.</summary>
    public const int MaxConcurrentTurns = 4;

    /// <summary>The leading bytes an image of each allowed type starts with.</summary>
    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];
    private static readonly byte[] JpegSignature = [0xff, 0xd8, 0xff];

    private readonly AiSettingsProvider _settings;
    private readonly AiChatClientFactory _clients;
    private readonly ILogger<AiChatService> _logger;
    private readonly AiApprovals _approvals;
    private readonly AiTurnTokens _tokens;
    private readonly ApiToolExecutor _api;
    private readonly AuthConfig _auth;

    /// <summary>The admin directory of the proxy configuration, handed to each turn.</summary>
    private readonly string? _adminDirectory;

    /// <summary>The hands this service offers an agent run: null on a computer that has no sandbox host.</summary>
    private readonly IAgentHands? _hands;

    /// <summary>The setup service for the hands and for Git; null where there is none.</summary>
    private readonly IAgentHandsSetup? _setup;

    public AiChatService(
        AiSettingsProvider settings, AiChatClientFactory clients, ILogger<AiChatService> logger,
        AiApprovals approvals, AiTurnTokens tokens, ApiToolExecutor api, AuthConfig auth,
        ProxyConfig proxyConfig, IAgentHands? hands = null, IAgentHandsSetup? setup = null)
    {
        _adminDirectory = proxyConfig?.AdminDirectory; _settings = settings; _clients = clients;
        _logger = logger; _approvals = approvals; _tokens = tokens; _api = api; _auth = auth;
        _hands = hands; _setup = setup;
    }

    /// <summary>Whether the hands can be had.</summary>
    public AgentHandsAvailability HandsAvailability => _hands?.Availability ?? AgentHandsAvailability.NoSandboxHost;

    /// <summary>Answers one ask as a stream of events. Disposing the enumerator or cancelling the
    /// token ends the read and the turn.</summary>
    public async IAsyncEnumerable<AiChatEvent> AskAsync(
        AiAskRequest request, AiAsker? asker,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var conversationId = TakeConversationId(request);
        // The messages this request holds, from the end when they have to be cut: the request is
        // all there is, and the model knows nothing that was not sent.
        var conversation = TakeConversation(request);
        var mode = AgentTools.TakeMode(request);
        var network = request.Network ?? true;

        if (!_settings.Current.IsConfigured) { throw new HubException("AI is not set up on this instance."); }

        var refusal = PermissionRefusal();
        if (refusal != null) { yield return refusal; yield break; }

        // One turn at a time per conversation; the table lives in AiChatService.Conversations.cs.
        var begun = await BeginTurnAsync(conversationId, cancellationToken);
        if (begun.Turn is null)
        {
            if (begun.Busy is not null) yield return AiChatEvent.OfError(AiErrors.TurnBusy(begun.Busy, MaxConcurrentTurns));
            yield break;
        }
        var turn = begun.Turn;

        AgentTurn? agent = null;
        try
        {
        var settings = _settings.Current;
        // Checked again after taking the turn, since the settings may have changed during the
        // wait.
        if (!settings.IsConfigured) { throw new HubException("AI is not set up on this instance."); }

        // Permission is checked again here, before each round and before each step, because it can
        // change while the turn runs.
        var refusal2 = PermissionRefusal();
        if (refusal2 != null) { yield return refusal2; yield break; }

        // Hands the availability does not allow are not offered, and the prompt and tools then
        // leave them out.
        var hands = _hands != null && AgentTools.OffersHands(_hands.Availability.Code, _setup != null)
            ? _hands : null;
        agent = new AgentTurn(AgentTurn.NewTurnId(conversationId), mode, network, hands, _api, _auth.Enabled ? _tokens : null, _adminDirectory, asker)
        {
            GitNow = _setup == null ? null : () => _setup.State.Git,
        };
        var messages = new List<ChatMessage>
        {
            new(ChatRole.System, AgentSystemPrompt.For(request.Lang, mode, hands != null)),
            new(ChatRole.User, Fold(conversation)),
        };
        var options = new ChatOptions { Tools = AgentTools.Offered(mode, hands != null) };

        using var streaming = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // CancelAfter restarts the timer on each call; the first span covers the wait for the
        // first part.
        streaming.CancelAfter(ChatIdleTimeout);
        using var providerClient = _clients.Create(settings.Config, streaming.Token, new ReasoningWriteBack(settings.Config.IsAnthropic));

        // One round per model reply; a reply that asked for steps runs them and
        // goes again with what they said.
        var said = false; // some round showed visible text
        var paragraphPending = false; // the next visible text follows a round of steps
        var steps = 0;
        while (true)
        {
            var refusal3 = PermissionRefusal();
            if (refusal3 != null) { yield return refusal3; yield break; }

            var leadingThink = new LeadingThinkFilter();
            var replyUpdates = new List<ChatResponseUpdate>();
            var read = false; // this round showed visible text

            // Await using disposes the provider's stream also when the loop below ends with yield
            // break.
            await using (var updates = providerClient.Client
                .GetStreamingResponseAsync(messages, options, streaming.Token)
                .GetAsyncEnumerator(streaming.Token))
            {
                while (true)
                {
                    var moved = false;
                    AiError? readFailure = null;
                    var readCancelled = false;
                    // MoveNextAsync stands alone in the try because C# allows no yield return in a
                    // try with a catch; the failure is kept and reported after it.
                    try { moved = await updates.MoveNextAsync(); }
                    catch (Exception exception)
                    {
                        // The caller's own stop ends the stream silently; a cancel from the idle
                        // timer alone shows as streaming cancelled and becomes a timeout error.
                        if (cancellationToken.IsCancellationRequested) { readCancelled = true; }
                        else { readFailure = FailureOf(exception, providerClient.LastStatus, streaming.IsCancellationRequested, (int)ChatIdleTimeout.TotalSeconds, "turn"); }
                    }

                    if (readCancelled) { yield break; }
                    if (readFailure is not null)
                    {
                        yield return AiChatEvent.OfError(readFailure);
                        yield break;
                    }
                    if (!moved) { break; }

                    // The idle watch counts from the last part received.
                    streaming.CancelAfter(ChatIdleTimeout);
                    replyUpdates.Add(updates.Current);
                    var text = leadingThink.Push(updates.Current.Text);
                    if (text.Length > 0)
                    {
                        // Text of only whitespace is passed on but does not count as said and does
                        // not use up the pending paragraph break.
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            // For example, "Let me look." then a round of steps, then "Done." is
                            // sent as "\n\nDone.".
                            if (paragraphPending) { text = "\n\n" + text; }
                            paragraphPending = false;
                            read = true;
                        }
                        yield return AiChatEvent.OfText(text);
                    }
                }
            }

            // Anything the filter still holds comes out at the end of the round.
            var buffered = leadingThink.Flush();
            if (buffered.Length > 0)
            {
                if (!string.IsNullOrWhiteSpace(buffered))
                {
                    if (paragraphPending) { buffered = "\n\n" + buffered; }
                    paragraphPending = false;
                    read = true;
                }
                yield return AiChatEvent.OfText(buffered);
            }
            said |= read;

            // ToChatResponse joins the streamed parts, so each function call arrives whole.
            var reply = replyUpdates.ToChatResponse().Messages.SelectMany(m => m.Contents).ToList();
            var calls = reply.OfType<FunctionCallContent>().ToList();
            if (calls.Count == 0) { break; } // as much as it wants to say

            // What is said after the steps keeps its paragraph break.
            paragraphPending |= read;
            // The tool calls as made and the visible text ride the next round.
            messages.Add(new ChatMessage(ChatRole.Assistant,
                reply.Where(c => c is FunctionCallContent || c is TextContent { Text.Length: > 0 }).ToList()));

            // Waiting for the steps is not the model's reply: the idle watch is off while they run.
            streaming.CancelAfter(Timeout.InfiniteTimeSpan);
            var results = new List<AIContent>();

            foreach (var call in calls)
            {
                // Steps count across all rounds of the turn; with MaxToolCalls at N, call N+1 ends
                // the turn with an error before it runs.
                if (++steps > AgentTools.MaxToolCalls) { yield return AiChatEvent.OfError(AiErrors.TooManySteps(AgentTools.MaxToolCalls)); yield break; }
                var permissionRefusal = PermissionRefusal();
                if (permissionRefusal != null) { yield return permissionRefusal; yield break; }
                // The second argument runs t1, t2 and so on over the whole turn, never repeating.
                var prepared = agent.Prepare(call, $"t{steps}");
                yield return AiChatEvent.OfToolStart(prepared.CallId, prepared.Code, prepared.StartArgs);

                AgentToolResult? outcome = null;
                var outcomeWord = "done";
                if (prepared.Error is { } early)
                    { outcome = new AgentToolResult(false, early); outcomeWord = "error"; }
                else if (prepared.Changes && mode == "readOnly")
                    { outcome = new AgentToolResult(false, "Refused: the person set the AI to read only (\"Read only\"), so it cannot change anything now."); outcomeWord = "readOnly"; }
                else
                {
                    // The hands must be ready before a step that uses them runs.
                    var restarted = false;
                    if (agent.HasHands && AgentTools.IsHands(prepared.Tool))
                    {
                        var readiness = new HandsReadiness();
                        await foreach (var shown in ReadyHandsAsync(agent, prepared, asker?.ConnectionId, readiness, cancellationToken))
                        {
                            yield return shown;
                        }
                        // A stop while waiting ends the turn without a tool end event.
                        if (readiness.Stopped) { yield break; }
                        if (readiness.Result != null) { outcome = readiness.Result; outcomeWord = readiness.Outcome; }
                        restarted = readiness.Restarted;
                    }

                    if (outcome == null)
                    {
                        outcome = await agent.RunAsync(prepared, cancellationToken);
                        // A null outcome ends the turn, again without a tool end event.
                        if (outcome == null) { yield break; }
                        if (restarted)
                        {
                            outcome = outcome with { Text = "(HiNC restarted the AI's shell before this command so that Git, installed or found since the shell started, is on its PATH; programs that earlier commands of this turn left running were ended.)\n" + outcome.Text };
                        }
                    }
                }

                // The person's view and the model's result are cut apart, to MaxShownOutput and
                // MaxModelOutput.
                yield return AiChatEvent.OfToolEnd(prepared.CallId, prepared.Code, outcome.Ok,
                    AgentTools.Cut(outcome.Text, AgentTools.MaxShownOutput), outcomeWord);
                // Each call of the round gets a result under its own id before the next round asks
                // the model.
                results.Add(new FunctionResultContent(call.CallId, AgentTools.Cut(outcome.Text, AgentTools.MaxModelOutput)));
            }

            messages.Add(new ChatMessage(ChatRole.Tool, results));
            // A new round is a new idle span.
            streaming.CancelAfter(ChatIdleTimeout);
        }

        // A reply that showed nothing and ran no step is a failed ask, not an answer.
        if (!said && steps == 0)
        {
            yield return AiChatEvent.OfError(Logged(AiErrors.ProviderBadAnswer(), providerClient.LastStatus, null, "turn"));
            yield break;
        }

        yield return AiChatEvent.Done();
        }
        finally
        {
            // Runs also when the reader disposes the stream early, so the agent is disposed and
            // the turn leaves the table; EndTurn also releases asks waiting for it.
            agent?.Dispose();
            EndTurn(turn);
        }
    }

    /// <summary>The error to send when the person has not granted what the AI needs here, or null.</summary>
    private AiChatEvent? PermissionRefusal()
    {
        var permission = AiPermissions.Of(_hands, _setup);
        // Null means no permission applies here.
        if (permission == null || permission == "granted") { return null; }
        return AiChatEvent.OfError(AiErrors.PermissionNeeded(_hands!.Availability.Code));
    }

    /// <summary>The system prompt of the connection test: in the language of the tag when it is a
    /// valid one, otherwise in the language the person writes in.</summary>
    internal static string SystemPrompt(string? lang)
    {
        var tag = lang?.Trim();
        // The tag goes into the prompt only when it matches the pattern: "zh-Hant-TW" does, "en
        // us" does not.
        if (string.IsNullOrEmpty(tag) || !LanguageTag().IsMatch(tag))
        {
            return "You are the assistant built into HiNC, a program that simulates and analyses CNC machining. Answer in the language the person writes in.";
        }
        return "You are the assistant built into HiNC, a program that simulates and analyses CNC machining. Answer in the language of the BCP 47 tag " + tag + ".";
    }

    /// <summary>
    /// One to five parts of 1 to 8 letters or digits, joined by hyphens.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9]{1,8}(-[A-Za-z0-9]{1,8}){0,4}$")]
    private static partial Regex LanguageTag();

    /// <summary>Checks what the settings show against the provider, with the same request path a real ask takes.</summary>
    public async Task<AiError?> TestAsync(AiConfig config, CancellationToken cancellationToken)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(TestTimeout);

        using var provider = _clients.Create(config, limit.Token, null); // connection test: no write back

        // No tools, so the provider has nothing to refuse.
        var messages = new List<ChatMessage>
        {
            new(ChatRole.System, SystemPrompt(null)),
            new(ChatRole.User, "Hi"),
        };

        var answered = false;
        var timedOut = false;
        try
        {
            var updates = provider.Client
                .GetStreamingResponseAsync(messages, new ChatOptions(), limit.Token)
                .GetAsyncEnumerator(limit.Token);
            try
            {
                // The first update of any kind is enough to know the connection answers.
                while (!answered && await updates.MoveNextAsync())
                {
                    var update = updates.Current;
                    answered = update.ResponseId != null || update.MessageId != null || update.Role != null || update.Contents.Count > 0;
                }
            }
            finally
            {
                // Worked out before the Cancel below, which would otherwise make every unanswered
                // test look timed out.
                timedOut = !answered && limit.IsCancellationRequested;
                limit.Cancel(); // an answer not read to its end leaves no busy connection behind
                await updates.DisposeAsync();
            }
        }
        catch (Exception exception)
        {
            // The caller's own stop is passed on as a cancellation, not reported as a provider
            // failure.
            if (cancellationToken.IsCancellationRequested) { throw new OperationCanceledException(cancellationToken); }
            // A failure after an answer, for example while disposing, is ignored: the test passed.
            if (!answered) { return FailureOf(exception, provider.LastStatus, timedOut, (int)TestTimeout.TotalSeconds, "connection test"); }
        }

        return answered ? null : Logged(AiErrors.ProviderBadAnswer(), provider.LastStatus, null, "connection test");
    }

    /// <summary>What one failed ask means: an error the provider said in its own HTTP status, a wait
    /// that no message came inside, a provider that could not be reached, or an answer that could
    /// not be used. Every failure also leaves a line in the log.</summary>
    private AiError FailureOf(Exception? ex, int? status, bool timedOut, int waitedSeconds, string what) =>
        Logged(status is < 200 or >= 300 ? AiErrors.ProviderError(status!.Value)
            : timedOut ? AiErrors.ProviderTimeout(waitedSeconds)
            : status == null ? AiErrors.ProviderUnreachable()
            : AiErrors.ProviderBadAnswer(), status, ex, what);

    /// <summary>
    /// Only the exception's type name is logged, not its message.
    /// </summary>
    private AiError Logged(AiError failure, int? status, Exception? ex, string what)
    {
        _logger.LogWarning("The AI {What} failed: {Code}, HTTP status {Status}, {ExceptionType}.",
            what, failure.Code, status?.ToString() ?? "none", ex?.GetType().Name ?? "no exception");
        return failure;
    }

    /// <summary>The conversation's id: 1 to 64 letters, digits or hyphens.</summary>
    internal static string TakeConversationId(AiAskRequest request)
    {
        var id = request?.ConversationId;
        if (id == null || !ConversationIdPattern().IsMatch(id)) { throw new HubException("The request's conversation id is 1 to 64 letters, digits or hyphens."); }
        return id;
    }

    /// <summary>
    /// \z rather than $, since $ would also match before a trailing newline.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9-]{1,64}\z")]
    private static partial Regex ConversationIdPattern();

    /// <summary>The messages a request holds, checked and cut to the
    /// allowed number and size. The last message must be the user's, with
    /// text or an image; an image must be one of the types named above for its bytes.</summary>
    internal sealed record TakenMessage(string Role, string Text, IReadOnlyList<TakenImage> Images, int UnsentImages);

    internal sealed record TakenImage(string MediaType, byte[] Bytes);

    internal static List<TakenMessage> TakeConversation(AiAskRequest request)
    {
        var messages = request?.Messages;
        if (messages is null || messages.Count == 0) { throw new HubException("The request holds no message."); }

        long textBytes = 0;
        var imageCount = 0;
        long imageBytes = 0;
        var images = new List<TakenImage>[messages.Count];
        for (var index = 0; index < messages.Count; index++)
        {
            var message = messages[index];
            if (message is null || message.Role is not ("user" or "assistant")) { throw new HubException("A message's role is user or assistant."); }
            textBytes += Encoding.UTF8.GetByteCount(message.Text ?? "");
            // The total is checked after each message, so a request over the limit fails before
            // its later images are decoded.
            if (textBytes > MaxTextBytes) { throw new HubException($"The messages' texts hold at most {MaxTextBytes} bytes of UTF-8 in all."); }
            var count = message.Images?.Count ?? 0;
            // UnsentImages is checked on its own before it goes into the sum below.
            if (message.UnsentImages is < 0 or > MaxImagesPerMessage) { throw new HubException($"A message's unsent images are 0 to {MaxImagesPerMessage}."); }
            if (message.Role != "user" && (count > 0 || message.UnsentImages > 0)) { throw new HubException("Only the user's messages hold images."); }
            if (count + message.UnsentImages > MaxImagesPerMessage) { throw new HubException($"A message holds at most {MaxImagesPerMessage} images."); }
            imageCount += count;
            // The count is checked before any image of this message is decoded.
            if (imageCount > MaxRequestImages) { throw new HubException($"A request sends at most {MaxRequestImages} images."); }

            // Every message gets a list, empty for assistant messages, so images[index] is never
            // null below.
            images[index] = new(count);
            for (var image = 0; image < count; image++)
            {
                var taken = TakeImage(message.Images![image]);
                imageBytes += taken.Bytes.Length;
                if (imageBytes > MaxRequestImageBytes) { throw new HubException($"The images of a request hold at most {MaxRequestImageBytes} bytes in all."); }
                images[index].Add(taken);
            }
        }

        // What the answer grows out of: the user's turn, with text or an image. An image without
        // a word is a question too.
        var turn = messages[^1];
        // messages[^1] exists because an empty list was refused above.
        if (turn.Role != "user" || (string.IsNullOrWhiteSpace(turn.Text) && images[^1].Count == 0))
        { throw new HubException("The last message is the user's, with text or an image."); }

        var kept = new List<TakenMessage>();
        var keptCharacters = 0;
        // Walks from the newest. The first message kept is always kept, even when it alone passes
        // MaxTotalCharacters: with a limit of 100000 and a newest text of 120000, only it is kept.
        // Characters here are UTF-16 units, not the UTF-8 bytes counted above.
        for (var index = messages.Count - 1; index >= 0 && kept.Count < MaxMessages; index--)
        {
            var count = messages[index].Text?.Length ?? 0;
            // The walk stops at the first message that does not fit, so what is kept is an
            // unbroken run of the newest messages.
            if (kept.Count > 0 && keptCharacters + count > MaxTotalCharacters) { break; } // older than what fits
            kept.Add(new(messages[index].Role, messages[index].Text ?? "", images[index], messages[index].UnsentImages));
            keptCharacters += count;
        }
        // Back to oldest first.
        kept.Reverse();
        return kept;
    }

    /// <summary>Checks an image's type against its bytes and returns the bytes for the provider.</summary>
    private static TakenImage TakeImage(AiChatImage image)
    {
        var signature = image?.MediaType switch { "image/png" => PngSignature, "image/jpeg" => JpegSignature, _ => null };
        if (signature is null) { throw new HubException("An image is image/png or image/jpeg."); }

        var data = image!.Data ?? "";
        // A buffer of Length / 4 * 3 + 3 bytes holds any valid decoding: 8 characters give 9 bytes
        // of room for at most 6 decoded.
        var bytes = new byte[data.Length / 4 * 3 + 3];
        if (!Convert.TryFromBase64String(data, bytes, out var count)) { throw new HubException("An image's data is base64, without a data: prefix."); }
        // The size is checked after decoding, so a base64 text must already have passed the
        // request's text transport.
        if (count > MaxImageBytes) { throw new HubException($"An image holds at most {MaxImageBytes} bytes."); }
        if (!bytes.AsSpan(0, count).StartsWith(signature)) { throw new HubException("An image's bytes are of the type it names."); }

        // Copied to the exact decoded length, without the spare room.
        return new(image.MediaType!, bytes.AsSpan(0, count).ToArray());
    }

    /// <summary>The conversation as the turn the model sees: the images first, numbered in the order
    /// they were attached, then the text. Earlier messages are quoted under a line that says who
    /// wrote them, so what the model wrote itself never reads like the person's words. An image that
    /// is no longer sent is only said to have been attached.</summary>
    internal static List<AIContent> Fold(IReadOnlyList<TakenMessage> conversation)
    {
        // Unsent(2) gives two such lines; Unsent(0) gives an empty string.
        string Unsent(int count) => string.Concat(Enumerable.Repeat("(an image was attached here; it is not sent again)\n", count));

        var content = new List<AIContent>();
        var numbers = new List<int>[conversation.Count];
        var next = 1;
        for (var index = 0; index < conversation.Count; index++)
        {
            numbers[index] = [];
            // Images are numbered over the whole conversation. Two images on message 1 and one on
            // the newest become "Image 1 (with message [1]):", "Image 2 (with message [1]):" and
            // "Image 3:".
            var hasNote = index < conversation.Count - 1;
            foreach (var image in conversation[index].Images)
            {
                numbers[index].Add(next);
                content.Add(new TextContent(hasNote ? $"Image {next} (with message [{index + 1}]):" : $"Image {next}:"));
                content.Add(new DataContent(image.Bytes, image.MediaType));
                next++;
            }
        }

        var newest = conversation[^1];
        var hasText = !string.IsNullOrWhiteSpace(newest.Text);
        // A single message is not quoted. An image with no text and nothing unsent adds no text
        // part, since the images already carry the question.
        if (conversation.Count == 1)
        {
            if (hasText || newest.UnsentImages > 0 || numbers[0].Count == 0)
            { content.Add(new TextContent(Unsent(newest.UnsentImages) + newest.Text)); }
            return content;
        }

        var folded = new StringBuilder(
            "The conversation so far. Each earlier message is quoted under a numbered line that says who wrote it: " +
            "\"User\" is the person you are answering, \"Assistant\" is what you answered before. Only the numbered lines " +
            "outside the quotes say who wrote what.\n\n");

        for (var index = 0; index < conversation.Count - 1; index++)
        {
            var message = conversation[index];
            folded.Append('[').Append(index + 1).Append("] ").Append(message.Role == "user" ? "User wrote" : "Assistant wrote");
            if (numbers[index].Count > 0) { folded.Append(" (with ").Append(ImageList(numbers[index])).Append(')'); }
            folded.Append(":\n").Append(Unsent(message.UnsentImages));
            // Every line of a quoted message starts with "> ", so text inside a message cannot
            // start a line that reads like a numbered "[n] User wrote" heading.
            foreach (var line in message.Text.ReplaceLineEndings("\n").Split('\n')) { folded.Append("> ").Append(line).Append('\n'); }
            folded.Append('\n');
        }

        var latest = numbers[^1];
        // An image with no text is named as the whole message, so the model does not look for
        // missing words.
        if (!hasText && latest.Count > 0)
        {
            folded.Append("The person's message now is ").Append(ImageList(latest, " and ")).Append(" alone, with no text.");
            if (newest.UnsentImages > 0) { folded.Append('\n').Append(Unsent(newest.UnsentImages).TrimEnd('\n')); }
        }
        else
        {
            folded.Append("The person's message now");
            if (latest.Count > 0) { folded.Append(" (with ").Append(ImageList(latest)).Append(')'); }
            folded.Append(":\n").Append(Unsent(newest.UnsentImages)).Append('\n').Append(newest.Text);
        }
        content.Add(new TextContent(folded.ToString()));
        return content;
    }

    /// <summary>The image numbers as words: "Image 3", "Image 1, Image 2", or with another separator "Image 1 and Image 2".</summary>
    internal static string ImageList(List<int> numbers, string separator = ", ") =>
        string.Join(separator, numbers.Select(n => $"Image {n}"));
}
