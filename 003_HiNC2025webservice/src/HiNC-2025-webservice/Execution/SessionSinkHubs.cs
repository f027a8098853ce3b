using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace SyleMex_webservice.Execution;

// One SignalR hub per shared log sink. Separate endpoints keep the log
// windows independent -- each window subscribes to its own hub only.

/// <summary>Common base of the shared log-sink hubs: serves a sink's recent messages on request.</summary>
public abstract class SessionSinkHub : Hub
{
    private readonly ISessionSinkBroadcast _service;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    protected SessionSinkHub(ISessionSinkBroadcast service, Microsoft.Extensions.Logging.ILogger logger)
    {
        _service = service;
        _logger = logger;
    }

    public override Task OnConnectedAsync()
    {
        _logger.LogDebug("Client connected to {Hub}: {Id}", GetType().Name, Context.ConnectionId);
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        if (exception != null)
            _logger.LogWarning(exception, "{Hub} connection {Id} dropped", GetType().Name, Context.ConnectionId);
        else
            _logger.LogDebug("Client disconnected from {Hub}: {Id}", GetType().Name, Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    /// <summary>
    /// Failures are only logged, so the caller gets no reply and no hub error.
    /// </summary>
    public async Task GetMessages(int limit = 1000)
    {
        try
        {
            var (messages, count) = _service.GetRecentMessages(limit);
            // Only the requesting connection is answered. The count is the sink's total, not the
            // number of entries sent.
            await Clients.Caller.SendAsync("MessagesUpdate", new { messages, count });
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error getting messages for {Hub}", GetType().Name);
        }
    }
}

/// <summary>Shared machining-session message sink</summary>
public sealed class ShellMessageHub(
    ShellMessageBroadcastService service,
    Microsoft.Extensions.Logging.ILogger<ShellMessageHub> logger) : SessionSinkHub(service, logger)
{
}

/// <summary>Shared NC-diagnostics sink</summary>
public sealed class NcDiagnosticHub(
    NcDiagnosticBroadcastService service,
    Microsoft.Extensions.Logging.ILogger<NcDiagnosticHub> logger) : SessionSinkHub(service, logger)
{
}

/// <summary>Shared step-diagnostics sink</summary>
public sealed class StepDiagnosticHub(
    StepDiagnosticBroadcastService service,
    Microsoft.Extensions.Logging.ILogger<StepDiagnosticHub> logger) : SessionSinkHub(service, logger)
{
}

/// <summary>Shared manipulation-diagnostics sink</summary>
public sealed class NcManipulationDiagnosticHub(
    NcManipulationDiagnosticBroadcastService service,
    Microsoft.Extensions.Logging.ILogger<NcManipulationDiagnosticHub> logger) : SessionSinkHub(service, logger)
{
}
