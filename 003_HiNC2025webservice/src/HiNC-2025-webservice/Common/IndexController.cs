/*
 * Exposes entries of the injected IndexService over HTTP by key: an entry's kind name, a
 * presentable DTO or summary of it, removal, and a second key for the same object.
 */
using Hi.Common;
using Microsoft.AspNetCore.Mvc;

namespace SyleMex_webservice.Common;

[ApiController]
[Route("api/[Controller]")]
public class IndexController : ControllerBase
{
    private IndexService IndexService { get; }

    public IndexController(IndexService indexService)
    {
        IndexService = indexService;
    }

    [HttpGet("[action]")]
    public async Task<ActionResult<string>> GetType(string key)
    {
        if (!IndexService.TryGetValue(key, out object? value))
            return NotFound("Key '" + key + "' not found");

        // A stored null, or a null KindName, yields an empty string rather than an error.
        string kind = (value != null ? KindNameUtil.KindName(value) : null) ?? "";
        return Ok(kind);
    }

    [HttpGet("[action]")]
    public async Task<ActionResult<object>> Get(string key)
    {
        if (!IndexService.TryGetValue(key, out object? value))
            return NotFound("Key '" + key + "' not found");

        if (value is IToPresentDto presentable)
            return Ok(presentable.ToPresentDto());

        string kind = (value != null ? KindNameUtil.KindName(value) : null) ?? "";
        return Ok(new { type = kind, summaryOnly = true });
    }

    [HttpPost("[action]")]
    public async Task<ActionResult> Remove(string key)
    {
        // Answers 200 whether or not the key existed.
        IndexService.TryRemove(key, out _);
        return Ok();
    }

    [HttpPost("[action]")]
    public async Task<ActionResult<string>> Alias(string sourceKey, string aliasKey)
    {
        if (!IndexService.TryGetValue(sourceKey, out object? value))
            return NotFound("Source key '" + sourceKey + "' not found");

        // The alias holds the same object reference as the source, and removing either key leaves
        // the other in place. An existing alias key gives 409.
        if (!IndexService.TryAdd(aliasKey, value))
            return Conflict("Alias key '" + aliasKey + "' already exists");

        return Ok(aliasKey);
    }
}
