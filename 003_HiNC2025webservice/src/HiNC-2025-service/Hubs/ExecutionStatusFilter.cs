using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using System.Threading;

namespace SyleMex_webservice.Execution
{
    /// <summary>
    /// Broadcasts the consolidated execution status after session-shell actions return 200 or fail
    /// (<see cref="ExecutionStatusService.BroadcastStatusUpdateAsync"/>), so every client follows
    /// the session state.
    /// </summary>
    public sealed class SessionCallStatusBroadcastFilter : IAsyncActionFilter
    {
        private readonly ExecutionStatusService _statusService;
        private readonly ILogger<SessionCallStatusBroadcastFilter> _logger;

        public SessionCallStatusBroadcastFilter(
            ExecutionStatusService statusService,
            ILogger<SessionCallStatusBroadcastFilter> logger)
        {
            _statusService = statusService;
            _logger = logger;
        }

        /// <summary>Actions whose completion must be followed by a status broadcast: the shell-page session messages.</summary>
        public static bool IsSessionCall(ActionDescriptor action)
            => action is ControllerActionDescriptor cad
                && cad.ControllerTypeInfo.AsType() == typeof(Hi.MachiningProcs.SessionShellController)
                && cad.MethodInfo.Name is "EndSession" or "ResetRuntime" or "BeginSession";

        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            // Other actions pass through with no broadcast and no result inspection.
            if (!IsSessionCall(context.ActionDescriptor))
            {
                await next();
                return;
            }
            // The broadcast follows the action's completion, so the pushed status already includes
            // the effect of EndSession, ResetRuntime or BeginSession.
            var done = await next();
            if (done.Canceled)
                return;
            // Faulted actions are broadcast too; otherwise only a 200 result is.
            if (done.Exception == null && done.Result is not Microsoft.AspNetCore.Mvc.Infrastructure.IStatusCodeActionResult { StatusCode: 200 })
                return;
            // Fire-and-forget: a client loss mid-publish must not poison the response.
            string action = context.ActionDescriptor.DisplayName;
            // The continuation runs only when the broadcast faults. Reading t.Exception there
            // marks the fault as observed, and the response never waits for the send.
            _statusService.BroadcastStatusUpdateAsync()
                .ContinueWith(t => _logger.LogWarning(t.Exception?.GetBaseException(),
                    "Execution status broadcast after {Action} failed", action),
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
        }
    }
}
