/*
 * Holds state-changing requests to the project generation the caller states in the
 * If-Project-Generation header. The filter, and InstallAtStatedGenerationAsync for a plain
 * callback, parse the header and ask LocalProjectService.BeginProjectEditAsync for an admission.
 * The work then runs inside the admission's using block, so the admission is released only after
 * the work finishes. A refused admission becomes 412 when the generation has moved, or 503 with
 * Retry-After when a project change is in flight. A blank header or an absent local project
 * service lets the work run unchecked.
 */
using System.Globalization;
using Hi.MachiningProcs;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace SyleMex_webservice.Common;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public sealed class HeldToProjectGenerationAttribute : Attribute, IAsyncActionFilter, IOrderedFilter
{
    public const string HeaderName = "If-Project-Generation";

    public static readonly TimeSpan ChangeWait = TimeSpan.FromSeconds(20);

    /// <summary>
    /// A low order makes this filter run ahead of filters with higher Order values, so the
    /// generation is checked before they do any work.
    /// </summary>
    public int Order => -1000;

    internal static bool Applies(IEnumerable<object> endpointMetadata, string httpMethod) =>
        !HttpMethods.IsGet(httpMethod) && !HttpMethods.IsHead(httpMethod) && !HttpMethods.IsOptions(httpMethod)
        && endpointMetadata.OfType<HeldToProjectGenerationAttribute>().Any();

    /// <summary>
    /// Endpoints marked ProjectChangeNotWaitedFor pass a zero wait; all others, and null metadata,
    /// wait up to twenty seconds.
    /// </summary>
    private static TimeSpan ChangeWaitOf(IEnumerable<object>? endpointMetadata) =>
        endpointMetadata != null && endpointMetadata.OfType<ProjectChangeNotWaitedForAttribute>().Any()
            ? TimeSpan.Zero
            : ChangeWait;

    /// <summary>
    /// NumberStyles.None after Trim accepts only digits: " 42 " parses to 42, while "-1", "+3" or
    /// "1,000" fail and give 400.
    /// </summary>
    private static bool TryParseStated(string stated, out long expected) =>
        long.TryParse(stated.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out expected);

    private static ObjectResult Malformed() =>
        new BadRequestObjectResult(new
        {
            success = false,
            message = "The header If-Project-Generation must be the project generation as GET api/Project/status gives it (projectGeneration, a whole number): nothing was done."
        });

    private static ObjectResult Refusal(HttpContext httpContext, long expected, ProjectEditAdmission admission)
    {
        // With no change in flight the generation has moved, so the answer is 412 with the current
        // generation; otherwise 503 asks for a retry after one second.
        if (!admission.ProjectChangeInFlight)
            return new ObjectResult(ApiError.ProjectGenerationMoved(expected, admission.ProjectGeneration)) { StatusCode = 412 };

        httpContext.Response.Headers.RetryAfter = "1";
        return new ObjectResult(ApiError.ProjectChangeInFlight(expected)) { StatusCode = 503 };
    }

    internal static async Task<ActionResult?> InstallAtStatedGenerationAsync(HttpContext httpContext, Action install)
    {
        // Unlike the filter, this path ignores the HTTP method and checks for the service before
        // parsing, so with no service even a malformed header lets install run.
        string stated = httpContext.Request.Headers[HeaderName].ToString();
        LocalProjectService? service = httpContext.RequestServices.GetService<IProjectService>()?.GetLocalProjectService();
        if (string.IsNullOrWhiteSpace(stated) || service == null)
        {
            install();
            return null;
        }

        if (!TryParseStated(stated, out long expected))
            return Malformed();

        ProjectEditAdmission admission;
        try
        {
            admission = await service.BeginProjectEditAsync(expected, ChangeWaitOf(httpContext.GetEndpoint()?.Metadata), httpContext.RequestAborted);
        }
        catch (OperationCanceledException) when (httpContext.RequestAborted.IsCancellationRequested)
        {
            return new StatusCodeResult(499);
        }

        using (admission)
        {
            if (!admission.IsAdmitted)
                return Refusal(httpContext, expected, admission);

            install();
            return null;
        }
    }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        HttpRequest request = context.HttpContext.Request;
        string stated = request.Headers[HeaderName].ToString();
        if (HttpMethods.IsGet(request.Method) || HttpMethods.IsHead(request.Method) || HttpMethods.IsOptions(request.Method)
            || string.IsNullOrWhiteSpace(stated))
        {
            await next();
            return;
        }

        if (!TryParseStated(stated, out long expected))
        {
            context.Result = Malformed();
            return;
        }

        LocalProjectService? service = context.HttpContext.RequestServices.GetService<IProjectService>()?.GetLocalProjectService();
        if (service == null)
        {
            await next();
            return;
        }

        ProjectEditAdmission admission;
        try
        {
            admission = await service.BeginProjectEditAsync(expected, ChangeWaitOf(context.ActionDescriptor.EndpointMetadata), context.HttpContext.RequestAborted);
        }
        catch (OperationCanceledException) when (context.HttpContext.RequestAborted.IsCancellationRequested)
        {
            context.Result = new StatusCodeResult(499);
            return;
        }

        using (admission)
        {
            if (!admission.IsAdmitted)
            {
                context.Result = Refusal(context.HttpContext, expected, admission);
                return;
            }

            // For endpoints marked ProjectGenerationComparedOnArrival the admission is released
            // here, so the action runs without holding off project changes. Otherwise the
            // admission stays held until next() completes.
            if (context.ActionDescriptor.EndpointMetadata.OfType<ProjectGenerationComparedOnArrivalAttribute>().Any())
                admission.Dispose();

            await next();
        }
    }
}
