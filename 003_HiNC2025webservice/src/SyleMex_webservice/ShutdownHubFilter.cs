using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SyleMex_webservice;

/// <summary>
/// Refuses every hub method call once the host has begun to stop (<see cref="IHostApplicationLifetime.ApplicationStopping"/>, the moment
/// the rendering intake is closed too): a call arriving then would start work that the teardown of the native core is about to pull out
/// from under it. The caller receives a <see cref="HubException"/> saying so. Connecting and disconnecting are not calls and pass, so a
/// hub's disconnect cleanup still runs.
/// </summary>
public sealed class ShutdownHubFilter : IHubFilter
{
    private const string RefusalMessage = "The service is shutting down; the call was not run.";

    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<ShutdownHubFilter> _logger;

    /// <summary>1 once the first refusal has been logged; later ones are logged at debug level only.</summary>
    private int _refusalLogged;

    public ShutdownHubFilter(IHostApplicationLifetime lifetime, ILogger<ShutdownHubFilter> logger)
    {
        _lifetime = lifetime;
        _logger = logger;
    }

    /// <summary>
    /// Runs the hub method unless the host is stopping; then answers the call with a <see cref="HubException"/> instead.
    /// </summary>
    public ValueTask<object> InvokeMethodAsync(HubInvocationContext invocationContext,
        Func<HubInvocationContext, ValueTask<object>> next)
    {
        if (!_lifetime.ApplicationStopping.IsCancellationRequested)
        {
            return next(invocationContext);
        }

        if (Interlocked.Exchange(ref _refusalLogged, 1) == 0)
        {
            _logger.LogInformation("Hub calls are refused from now on: the service is shutting down (first refused: {Hub}.{Method}, ConnectionId: {ConnectionId})",
                invocationContext.Hub.GetType().Name, invocationContext.HubMethodName, invocationContext.Context.ConnectionId);
        }
        else
        {
            _logger.LogDebug("Hub call refused while shutting down: {Hub}.{Method}, ConnectionId: {ConnectionId}",
                invocationContext.Hub.GetType().Name, invocationContext.HubMethodName, invocationContext.Context.ConnectionId);
        }
        return ValueTask.FromException<object>(new HubException(RefusalMessage));
    }
}
