/*
 * Exposes a Me rotation entity over HTTP, kept in the shared IndexService under a string key. New
 * and NewWithValue store a fresh entity and return its key. Get and the Update and NormalizeAxis
 * actions first resolve that key through TryGetValue, return its ActionResult unchanged when it is
 * non-null, and otherwise read or change the stored entity in place. A key must therefore be
 * created before it is read or updated.
 */
using SyleMex_webservice.Common;
using Microsoft.AspNetCore.Mvc;

using Me = Hi.Mech.Topo.DynamicRotation;

namespace SyleMex_webservice.Mech.Topo;

/// <summary>
/// The key name given to RefuseSolidEditWhilePlayerLocked is the same as the dynamicRotationKey
/// parameter used by the lookup actions.
/// </summary>
[ApiController]
[Route("api/[Controller]")]
[HeldToProjectGeneration]
[RefuseSolidEditWhilePlayerLocked("dynamicRotationKey")]
public class DynamicRotationController : ControllerBase
{
    IndexService IndexService { get; }


    public DynamicRotationController(IndexService indexService)
    {
        IndexService = indexService;
    }


    [HttpPost("[action]")]
    public async Task<ActionResult<string>> New(string? key = null)
    {
        // A null key becomes a fresh GUID string, while a key the caller gives is used as it
        // stands, so two calls with the same key assign the same index slot.
        key ??= Guid.NewGuid().ToString();
        IndexService[key] = new Me();
        return Ok(key);
    }


    [HttpPost("[action]")]
    public async Task<ActionResult<string>> NewWithValue(
        string? key = null,
        double axisX = 0, double axisY = 0, double axisZ = 1,
        double angleDeg = 0,
        double pivotX = 0, double pivotY = 0, double pivotZ = 0)
    {
        key ??= Guid.NewGuid().ToString();
        // The defaults are axis (0,0,1), angle 0 and a pivot at the origin. The constructor is
        // passed angle 0, and the initializer then sets Angle_deg, so angleDeg = 90 ends with
        // Angle_deg 90.
        IndexService[key] = new Me(new(axisX, axisY, axisZ), 0, new(pivotX, pivotY, pivotZ))
        { Angle_deg = angleDeg };
        return Ok(key);
    }


    [HttpGet("[action]")]
    public async Task<ActionResult<object>> Get(string dynamicRotationKey)
    {
        ActionResult? r = IndexService.TryGetValue(this, dynamicRotationKey, out Me? entity); if (r != null) return r;
        // After a successful lookup, a null entity still gives 200 with a null body because of the
        // ?. operator.
        return Ok(entity?.ToPresentDto());
    }


    [HttpPost("[action]")]
    public async Task<ActionResult> UpdateAngle(string dynamicRotationKey, double angleDeg)
    {
        ActionResult? r = IndexService.TryGetValue(this, dynamicRotationKey, out Me? entity); if (r != null) return r;
        entity.Angle_deg = angleDeg;
        return Ok();
    }


    [HttpPost("[action]")]
    public async Task<ActionResult> UpdateAxis(string dynamicRotationKey, double x, double y, double z)
    {
        ActionResult? r = IndexService.TryGetValue(this, dynamicRotationKey, out Me? entity); if (r != null) return r;
        entity.Axis = new(x, y, z);
        return Ok();
    }


    [HttpPost("[action]")]
    public async Task<ActionResult> UpdatePivot(string dynamicRotationKey, double x, double y, double z)
    {
        ActionResult? r = IndexService.TryGetValue(this, dynamicRotationKey, out Me? entity); if (r != null) return r;
        entity.Pivot = new(x, y, z);
        return Ok();
    }


    [HttpPost("[action]")]
    public async Task<ActionResult> NormalizeAxis(string dynamicRotationKey)
    {
        ActionResult? r = IndexService.TryGetValue(this, dynamicRotationKey, out Me? entity); if (r != null) return r;
        // The axis is replaced by the result of GetNormalized, not changed in place, and Pivot and
        // angle stay as they were.
        entity.Axis = entity.Axis.GetNormalized();
        return Ok();
    }
}
