/*
 * Exposes a translation entity over HTTP, kept in the shared IndexService under a string key. New
 * and NewWithValue store a fresh entity and return its key. Get, UpdateStep, UpdateAxis and
 * NormalizeAxis resolve that key through TryGetValue and return its non-null ActionResult
 * directly. Otherwise they read or change the stored entity in place, so later calls with the same
 * key see the change.
 */
using SyleMex_webservice.Common;
using Microsoft.AspNetCore.Mvc;

using Me = Hi.Mech.Topo.DynamicTranslation;

namespace SyleMex_webservice.Mech.Topo;

[ApiController]
[Route("api/[Controller]")]
[HeldToProjectGeneration]
[RefuseSolidEditWhilePlayerLocked("dynamicTranslationKey")]
public class DynamicTranslationController : ControllerBase
{
    IndexService IndexService { get; }


    public DynamicTranslationController(IndexService indexService)
    {
        IndexService = indexService;
    }


    [HttpPost("[action]")]
    public async Task<ActionResult<string>> New(string? key = null)
    {
        // A null key gets a fresh GUID string, and a key the caller supplies is used as given.
        key ??= Guid.NewGuid().ToString();
        IndexService[key] = new Me();
        return Ok(key);
    }


    [HttpPost("[action]")]
    public async Task<ActionResult<string>> NewWithValue(string? key = null, double axisX = 0, double axisY = 0, double axisZ = 1, double step = 0)
    {
        key ??= Guid.NewGuid().ToString();
        // The defaults are axis (0,0,1) and step 0. The axis components go to the constructor as
        // sent, and normalizing them is left to NormalizeAxis.
        IndexService[key] = new Me(new(axisX, axisY, axisZ), step);
        return Ok(key);
    }


    [HttpGet("[action]")]
    public async Task<ActionResult<object>> Get(string dynamicTranslationKey)
    {
        ActionResult? r = IndexService.TryGetValue(this, dynamicTranslationKey, out Me? entity); if (r != null) return r;
        // A null entity after a successful lookup yields 200 with a null body through the ?.
        // operator.
        return Ok(entity?.ToPresentDto());
    }


    [HttpPost("[action]")]
    public async Task<ActionResult> UpdateStep(string dynamicTranslationKey, double step)
    {
        ActionResult? r = IndexService.TryGetValue(this, dynamicTranslationKey, out Me? entity); if (r != null) return r;
        entity.Step = step;
        return Ok();
    }


    [HttpPost("[action]")]
    public async Task<ActionResult> UpdateAxis(string dynamicTranslationKey, double x, double y, double z)
    {
        ActionResult? r = IndexService.TryGetValue(this, dynamicTranslationKey, out Me? entity); if (r != null) return r;
        entity.Axis = new(x, y, z);
        return Ok();
    }


    [HttpPost("[action]")]
    public async Task<ActionResult> NormalizeAxis(string dynamicTranslationKey)
    {
        ActionResult? r = IndexService.TryGetValue(this, dynamicTranslationKey, out Me? entity); if (r != null) return r;
        entity.Axis = entity.Axis.GetNormalized();
        return Ok();
    }
}
