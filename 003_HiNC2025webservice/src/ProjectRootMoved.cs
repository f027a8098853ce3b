using Microsoft.AspNetCore.Mvc;

namespace SyleMex_webservice.Common;

// A refusal the client reads as 412: the Project is open in another folder than the request states.
// It wraps the finished ApiError body, so every handler writes `return moved.ToResult()` instead of repeating the status code.

public sealed class ProjectRootMoved
{
    public ProjectRootMoved(object body) => Body = body;

    public object Body { get; }

    public ObjectResult ToResult() => new(Body) { StatusCode = StatusCodes.Status412PreconditionFailed };
}
