/*
 * Exposes a static rotation entity over HTTP, kept in the shared IndexService under a string key.
 * New and NewWithValue store a fresh entity and return its key. Get, UpdateAxis, UpdatePivot,
 * NormalizeAxis and UpdateAngle first resolve the key through TryGetValue and return its non-null
 * ActionResult unchanged, then read or mutate the stored entity in place.
 * GeneralTransformController can look these entities up by key, and through IndexRotation it can
 * also index a transform's rotation so that these actions can edit it.
 */
using SyleMex_webservice.Common;
using Microsoft.AspNetCore.Mvc;

using Me = Hi.Mech.Topo.StaticRotation;

namespace SyleMex_webservice.Mech.Topo;

[ApiController]
[Route("api/[Controller]")]
[HeldToProjectGeneration]
[RefuseSolidEditWhilePlayerLocked("staticRotationKey")]
public class StaticRotationController : ControllerBase
{
    IndexService IndexService { get; }


    public StaticRotationController(IndexService indexService)
    {
        IndexService = indexService;
    }


    [HttpPost("[action]")]
    public async Task<ActionResult<string>> New(string? key = null)
    {
        // A null key becomes a fresh GUID string, and a key the caller gives is used unchanged.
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
        // The defaults are axis (0,0,1), angle 0 and a pivot at the origin. The constructor gets
        // angle 0, and the initializer then assigns Angle_deg, so angleDeg = 45 leaves Angle_deg
        // at 45.
        IndexService[key] = new Me(new(axisX, axisY, axisZ), 0, new(pivotX, pivotY, pivotZ))
        { Angle_deg = angleDeg };
        return Ok(key);
    }


    [HttpGet("[action]")]
    public async Task<ActionResult<object>> Get(string staticRotationKey)
    {
        ActionResult? r = IndexService.TryGetValue(this, staticRotationKey, out Me? entity); if (r != null) return r;
        // A null entity after a successful lookup is still answered with 200 and a null body.
        return Ok(entity?.ToPresentDto());
    }


    [HttpPost("[action]")]
    public async Task<ActionResult> UpdateAxis(string staticRotationKey, double x, double y, double z)
    {
        ActionResult? r = IndexService.TryGetValue(this, staticRotationKey, out Me? entity); if (r != null) return r;
        entity.Axis = new(x, y, z);
        return Ok();
    }


    [HttpPost("[action]")]
    public async Task<ActionResult> UpdatePivot(string staticRotationKey, double x, double y, double z)
    {
        ActionResult? r = IndexService.TryGetValue(this, staticRotationKey, out Me? entity); if (r != null) return r;
        entity.Pivot = new(x, y, z);
        return Ok();
    }


    [HttpPost("[action]")]
    public async Task<ActionResult> NormalizeAxis(string staticRotationKey)
    {
        ActionResult? r = IndexService.TryGetValue(this, staticRotationKey, out Me? entity); if (r != null) return r;
        // The axis is replaced by the GetNormalized result, and pivot and angle are not touched.
        entity.Axis = entity.Axis.GetNormalized();
        return Ok();
    }


    /// <summary>
    /// The parameter here is named angle_deg, while DynamicRotationController.UpdateAngle uses
    /// angleDeg, so clients must send the name each one expects.
    /// </summary>
    [HttpPost("[action]")]
    public async Task<ActionResult> UpdateAngle(string staticRotationKey, double angle_deg)
    {
        ActionResult? r = IndexService.TryGetValue(this, staticRotationKey, out Me? entity); if (r != null) return r;
        entity.Angle_deg = angle_deg;
        return Ok();
    }
}
