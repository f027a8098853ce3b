using Microsoft.AspNetCore.SignalR;

using SyleMex_webservice.Common;

namespace SyleMex_webservice.Ai;

/// <summary>
/// The hub the AI chat runs on: Ask streams answer events for a question,
/// and Answer carries what the person chose on a card. The hub resolves the
/// caller (the connection, and the user behind it) and hands both to the
/// service.
/// </summary>
public class AiChatHub(AiChatService chat, AiApprovals approvals,
                       ILogger<AiChatHub> logger) : Hub
{
    /// <summary>The largest message the hub receives, 12 MiB.</summary>
    public const int MaximumReceiveMessageSize = 12 * 1024 * 1024;

    /// <summary>The address the hub is mapped at.</summary>
    public const string HubPath = "/aiChatHub";

    public IAsyncEnumerable<AiChatEvent> Ask(AiAskRequest request, CancellationToken cancellationToken)
    {
        // The token is cancelled when the client stops the stream or disconnects, and that ends
        // the service's enumeration of answer events.
        return chat.AskAsync(request, new AiAsker(Context.ConnectionId, Context.User), cancellationToken);
    }

    public void Answer(string setupId, string decision)
    {
        // The connection id lets the approvals tie a card to the connection it was shown on. A
        // refusal is only logged, and the caller gets no error back.
        string? refused = approvals.TryAnswer(setupId, Context.ConnectionId, decision);
        if (refused != null)
            logger.LogInformation("An answer to an AI chat card was not taken: {Reason}.", refused);
    }

    /// <summary>Guards requests to this hub: 403 to a caller on the AI's
    /// sandbox connection, 404 while the AI is not configured, and 403 to a
    /// caller with cross-site evidence when the gate is on.</summary>
    public static void UseGate(WebApplication app)
    {
        // These are resolved once, when the middleware is added. Current is read on each request,
        // so setting changes apply, but gateOn keeps its startup value.
        AiSettingsProvider settings = app.Services.GetRequiredService<AiSettingsProvider>();
        bool gateOn = app.Services.GetRequiredService<AuthConfig>().Enabled;
        ILogger<AiChatHub> logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger<AiChatHub>();
        // This service is optional; without it the sandbox check is skipped.
        IAgentHands? hands = app.Services.GetService<IAgentHands>();
        app.Use(async (context, next) =>
        {
            // GetEndpoint is set by routing, so this middleware must come after UseRouting; before
            // it, every request takes the pass-through branch.
            if (context.GetEndpoint()?.Metadata.GetMetadata<HubMetadata>()?.HubType != typeof(AiChatHub))
            {
                // Not this hub.
                await next(context);
                return;
            }
            // A connection from the AI's own sandbox may neither ask a turn
            // nor answer a card.
            if (hands != null
                && hands.IsSandboxConnection(LocalConnectionGuard.ConnectionAddressOf(context),
                    LocalConnectionGuard.ConnectionPortOf(context),
                    context.Connection.LocalIpAddress, context.Connection.LocalPort))
            {
                // This is checked before configuration, so the sandbox gets 403 even while the AI
                // is not configured.
                logger.LogWarning("Refused a connection to the AI chat hub from the AI's own sandbox: a turn is the person's to ask, and a card the person's to answer.");
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                // Returning without next ends the request with this status and an empty body.
                return;
            }
            if (!settings.Current.IsConfigured)
            {
                // Not configured: the hub is not served.
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            string? evidence = gateOn ? CrossSiteRequestGuard.CrossSiteEvidence(context.Request) : null;
            if (evidence != null)
            {
                // A value over 200 characters or with control characters is not logged, so each
                // log line stays single and short.
                logger.LogInformation("Refused a connection to the AI chat hub from a page of another origin ({Evidence}): only this service's own pages may open it from a browser.",
                    evidence.Length > 200 || evidence.Any(char.IsControl) ? "(not shown)" : evidence);
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }
            await next(context);
        });
    }
}
