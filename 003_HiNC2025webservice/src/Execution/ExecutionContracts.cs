/*
 * Declares a JSON request body carrying one boolean showDots flag, and a SignalR hub through which
 * clients request execution status. The hub logs connects and disconnects, and each
 * GetExecutionStatus call hands only the calling client's proxy to the injected status service,
 * which does the sending.
 */
using System;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;

namespace SyleMex_webservice.Execution
{
    // DTO for incoming JSON to update showDots attribute of a dot-strip or line-style z-line strip.
    public class UpdateClStripDotsRequest
    {
        /// <summary>
        /// Gets or sets a value indicating whether elements should be displayed using dots.
        /// </summary>
        [JsonPropertyName("showDots")]
        public bool ShowDots { get; set; }
    }

    public class ExecutionStatusHub: Hub
    {
        public ExecutionStatusService ExecutionStatusService { get; }
        public ILogger<ExecutionStatusHub> Logger { get; }

        /// <summary>
        /// SignalR creates a hub instance per call, so lasting state belongs in the injected
        /// service rather than in hub fields.
        /// </summary>
        public ExecutionStatusHub(ExecutionStatusService executionStatusService, ILogger<ExecutionStatusHub> logger)
        {
            this.ExecutionStatusService = executionStatusService;
            this.Logger = logger;
        }

        public override async Task OnConnectedAsync()
        {
            Logger.LogDebug("Client connected to ExecutionStatusHub: {Id}", Context.ConnectionId);
            await base.OnConnectedAsync();
        }

        public override async Task OnDisconnectedAsync(Exception? exception)
        {
            // A non-null exception marks an abnormal drop, logged as a warning; clean closes stay
            // at debug level.
            if (exception != null)
            {
                Logger.LogWarning(exception, "ExecutionStatusHub connection {Id} dropped", Context.ConnectionId);
            }
            else
            {
                Logger.LogDebug("Client disconnected from ExecutionStatusHub: {Id}", Context.ConnectionId);
            }
            await base.OnDisconnectedAsync(exception);
        }

        public async Task GetExecutionStatus()
        {
            // Failures are logged and swallowed, so the client's invocation completes normally
            // even if sending status fails.
            try
            {
                await ExecutionStatusService.SendStatusToCallerAsync(Clients.Caller);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error getting execution status");
            }
        }
    }
}
