using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Hi.Common.PathUtils;
using Hi.MachiningProcs;

namespace SyleMex_webservice.Common;

// A machining procedure refused a path outside its root: answered as 400 whose body carries the refusal kind.

public sealed class PathRefusedExceptionFilter : IExceptionFilter
{
    private readonly NamedRootResolver _roots;
    private readonly ILogger<PathRefusedExceptionFilter> _logger;

    public PathRefusedExceptionFilter(NamedRootResolver roots, ILogger<PathRefusedExceptionFilter> logger)
    {
        _roots = roots;
        _logger = logger;
    }

    public void OnException(ExceptionContext context)
    {
        if (context.Exception is not PathRefusedException refusedException || refusedException.Refusal == PathRefusal.None) return;
        _logger.LogInformation("{Action} refused: {Message}", context.ActionDescriptor.DisplayName, refusedException.Message);
        context.Result = new BadRequestObjectResult(FileRefusals.PathRefused(_roots, refusedException.Refusal, refusedException.RefusedPath));
        context.ExceptionHandled = true;
    }
}
