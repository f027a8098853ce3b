/*
 * Exposes a NoTransform entity through the shared IndexService and offers only creation and
 * reading. New stores a fresh one under a given or GUID key and returns the key. Get resolves the
 * key through TryGetValue and returns the entity's ToPresentDto result.
 */
using SyleMex_webservice.Common;
using Microsoft.AspNetCore.Mvc;

using Me = Hi.Mech.Topo.NoTransform;

namespace SyleMex_webservice.Mech.Topo;

[ApiController]
[Route("api/[Controller]")]
[HeldToProjectGeneration]
[RefuseSolidEditWhilePlayerLocked("noTransformKey")]
public class NoTransformController : ControllerBase
{
    IndexService IndexService { get; }


    public NoTransformController(IndexService indexService)
    {
        IndexService = indexService;
    }


    [HttpPost("[action]")]
    public async Task<ActionResult<string>> New(string? key = null)
    {
        key ??= Guid.NewGuid().ToString();
        IndexService[key] = new Me();
        return Ok(key);
    }


    [HttpGet("[action]")]
    public async Task<ActionResult<object>> Get(string noTransformKey)
    {
        ActionResult? r = IndexService.TryGetValue(this, noTransformKey, out Me? entity); if (r != null) return r;
        // A null entity after a successful lookup gives 200 with a null body.
        return Ok(entity?.ToPresentDto());
    }
}
