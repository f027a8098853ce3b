/*
 * Exposes a POST endpoint that checks a completion request and passes its script text, caret
 * position and context to ScriptCompletionService, returning the items wrapped as { items }. A
 * missing body or an unknown context gets 400, cancellation gets 499, and any other exception is
 * logged and returned as 500 with its message.
 */
using Microsoft.AspNetCore.Mvc;

namespace SyleMex_webservice.Missions;

[ApiController]
[Route("api/script")]
public class ScriptCompletionController : ControllerBase
{
    private readonly ScriptCompletionService _service;
    private readonly ILogger<ScriptCompletionController> _logger;

    public ScriptCompletionController(
        ScriptCompletionService service,
        ILogger<ScriptCompletionController> logger)
    {
        _service = service;
        _logger = logger;
    }

    [HttpPost("completions")]
    public async Task<IActionResult> GetCompletions(
        [FromBody] ScriptCompletionRequest? request,
        CancellationToken ct)
    {
        if (request == null)
            return BadRequest(new { error = "Request body is required." });
        // A null context is accepted and passed on unchanged; any value other than "script" or
        // "step-variable" is refused before the service runs.
        if (request.Context is not (null or "script" or "step-variable"))
            return BadRequest(new { error = "context is \"script\" (the default) or \"step-variable\"." });

        try
        {
            // A missing script body is sent to the service as empty text.
            var items = await _service.GetCompletionsAsync(
                request.ScriptText ?? "",
                request.Position,
                request.Context,
                ct);
            return Ok(new { items });
        }
        catch (OperationCanceledException)
        {
            // An OperationCanceledException, such as one raised through ct, gets 499 and is not
            // logged as a failure.
            return new StatusCodeResult(StatusCodes.Status499ClientClosedRequest);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Script completion failed.");
            return StatusCode(StatusCodes.Status500InternalServerError, new { error = ex.Message });
        }
    }
}

public class ScriptCompletionRequest
{
    /// <summary>The script body to complete in.</summary>
    public string? ScriptText { get; set; }
    /// <summary>Caret offset into <c>ScriptText</c>.</summary>
    public int Position { get; set; }
    /// <summary>"script" (the default) or "step-variable".</summary>
    public string? Context { get; set; }
}
