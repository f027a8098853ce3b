using Microsoft.AspNetCore.SignalR;

namespace SyleMex_webservice.Execution;

/// <summary>
/// SignalR hub for real-time state sync of <see cref="Hi.CutterLocations.ClStrips.ClStrip"/>
/// (see ClStripBroadcastService). Clients call GetSnapshot on load; the snapshot is sent
/// as DispRangeChanged.
/// </summary>
public class ClStripHub : Hub
{
  /// <summary>
  /// SignalR creates a hub per invocation, so shared state lives in the injected broadcast service.
  /// </summary>
  private readonly ClStripBroadcastService _service;
  private readonly ILogger<ClStripHub> _logger;

  public ClStripHub(
    ClStripBroadcastService service,
    ILogger<ClStripHub> logger)
  {
    _service = service;
    _logger = logger;
  }

  public override Task OnConnectedAsync()
  {
    _logger.LogDebug("Client connected to ClStripHub: {Id}", Context.ConnectionId);
    return base.OnConnectedAsync();
  }

  public override Task OnDisconnectedAsync(Exception? exception)
  {
    // A non-null exception means the connection dropped rather than closed normally, so it is
    // logged as a warning.
    if (exception != null)
      _logger.LogWarning(exception, "ClStripHub connection {Id} dropped", Context.ConnectionId);
    else
      _logger.LogDebug("Client disconnected from ClStripHub: {Id}", Context.ConnectionId);
    return base.OnDisconnectedAsync(exception);
  }

  /// <summary>
  /// Snapshot request of a client (on load / reconnect); sent to the caller only,
  /// no broadcast to all clients.
  /// </summary>
  public async Task GetSnapshot()
  {
    var snapshot = _service.GetSnapshot();
    // The snapshot uses the same event name as the broadcast updates, so one client handler serves
    // both.
    await Clients.Caller.SendAsync("DispRangeChanged", snapshot);
  }
}
