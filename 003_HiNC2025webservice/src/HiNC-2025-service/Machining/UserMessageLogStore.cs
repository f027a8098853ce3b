/*
 * Generic base for services that listen to shell-message sinks and tell every client of hub THub
 * that messages changed. Derived types supply Subscribe, Unsubscribe and the replay list. The base
 * subscribes on construction, paces pushes through a LooseRunner, and undoes both on Dispose.
 * ShellMessageDto is the row record for those messages.
 */
using Hi.Common;
using Hi.MachiningProcs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SyleMex_webservice.Execution
{
    /// <summary>
    /// Shared base of the shell-message hubs: subscribes its sinks, broadcasts "MessagesChanged"
    /// to the hub's clients (loose-polled — bursts merge into few pushes), and serves the replay entries.
    /// </summary>
    public abstract class SessionSinkBroadcastService<THub> : IDisposable, ISessionSinkBroadcast
        where THub : Hub
    {
        private static readonly TimeSpan NotifyInterval = TimeSpan.FromMilliseconds(500);
        protected LocalProjectService ProjectService { get; }
        protected ILogger Logger { get; }
        private readonly IHubContext<THub> _hub;
        private readonly Hi.Common.LooseRunner _runner;
        private bool _disposed;

        protected SessionSinkBroadcastService(LocalProjectService projectService, IHubContext<THub> hub, ILogger logger)
        {
            ProjectService = projectService;
            _hub = hub;
            Logger = logger;
            _runner = new Hi.Common.LooseRunner(logger) { MinInterval = NotifyInterval };
            // Subscribe runs from the base constructor before the derived constructor body, so
            // fields that the derived body assigns are not yet set inside Subscribe.
            Subscribe();
        }

        protected abstract void Subscribe();
        protected abstract void Unsubscribe();
        public abstract (List<object> Messages, int TotalCount) GetRecentMessages(int limit);

        /// <summary>
        /// The runner's token is passed to SendAsync, which is waited on synchronously inside the
        /// runner callback; repeated calls within MinInterval collapse into fewer sends.
        /// </summary>
        protected void NotifyChanged() => _runner.TryRun(ct =>
            _hub.Clients.All.SendAsync("MessagesChanged", ct).GetAwaiter().GetResult());

        public void Dispose()
        {
            // The flag makes a second Dispose a no-op, so Unsubscribe and the runner disposal each
            // run at most once per sequential caller.
            if (_disposed) return;
            _disposed = true;
            Unsubscribe();
            _runner.Dispose();
        }
    }

    /// <summary>Runtime shell-message DTO row.</summary>
    public record ShellMessageDto(
        int Index,
        string Severity,
        string Category,
        string Id,
        string Notification,
        string Detail,
        int Count,
        string Format = null,
        string[] Args = null);
}
