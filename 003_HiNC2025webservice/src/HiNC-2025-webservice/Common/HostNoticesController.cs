/*
 * Answers GET api/host/notices with success true and the injected HostNotices turned into an array
 * by ToArray.
 */
using Microsoft.AspNetCore.Mvc;

namespace SyleMex_webservice.Common;

[ApiController]
[Route("api/host")]
public class HostNoticesController : ControllerBase
{
    private readonly HostNotices _notices;

    public HostNoticesController(HostNotices notices)
    {
        _notices = notices;
    }

    [HttpGet("notices")]
    public IActionResult GetNotices() => Ok(new { success = true, notices = _notices.ToArray() });
}
