/*
 * Exposes a general transform, built from a scale, a static rotation and a static translation,
 * through keys in the shared IndexService. NewWithKey can assemble one from rotation and
 * translation entities already indexed under other keys. IndexRotation and IndexTranslation go the
 * other way and register a transform's parts under derived keys, so the parts can be looked up by
 * key afterward. Every lookup goes through TryGetValue, and its non-null ActionResult is returned
 * to the caller unchanged.
 */
using SyleMex_webservice.Common;
using Microsoft.AspNetCore.Mvc;

using Me = Hi.Mech.Topo.GeneralTransform;

namespace SyleMex_webservice.Mech.Topo;

[ApiController]
[Route("api/[Controller]")]
[HeldToProjectGeneration]
[RefuseSolidEditWhilePlayerLocked("generalTransformKey")]
public class GeneralTransformController : ControllerBase
{
    IndexService IndexService { get; }


    public GeneralTransformController(IndexService indexService)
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


    [HttpPost("[action]")]
    public async Task<ActionResult<string>> NewWithKey(string? key = null, double scale = 1, string? staticRotationKey = null,
        string? staticTranslationKey = null)
    {
        key ??= Guid.NewGuid().ToString();
        Hi.Mech.Topo.StaticRotation? rotation = null;
        // A null or empty key means a default StaticRotation, and a key that fails lookup ends the
        // request before anything is indexed.
        if (!string.IsNullOrEmpty(staticRotationKey))
        {
            ActionResult? res = IndexService.TryGetValue(this, staticRotationKey, out rotation);
            if (res != null) return res;
        }
        else rotation = new Hi.Mech.Topo.StaticRotation();
        Hi.Mech.Topo.StaticTranslation? translation = null;
        // The same rule as for the rotation applies here: an empty key gives a default
        // StaticTranslation and a failed lookup returns at once.
        if (!string.IsNullOrEmpty(staticTranslationKey))
        {
            ActionResult? res = IndexService.TryGetValue(this, staticTranslationKey, out translation);
            if (res != null) return res;
        }
        else translation = new Hi.Mech.Topo.StaticTranslation();
        // The transform is built from the Clone() results and not from the objects held under the
        // given keys.
        Me entity = new(scale, (Hi.Mech.Topo.StaticRotation)rotation.Clone(), (Hi.Mech.Topo.StaticTranslation)translation.Clone());
        IndexService[key] = entity;
        return Ok(key);
    }


    [HttpGet("[action]")]
    public async Task<ActionResult<object>> Get(string generalTransformKey)
    {
        ActionResult? r = IndexService.TryGetValue(this, generalTransformKey, out Me? entity); if (r != null) return r;
        return Ok(entity?.ToPresentDto());
    }


    [HttpPost("[action]")]
    public async Task<ActionResult> UpdateScale(string generalTransformKey, double scale)
    {
        ActionResult? r = IndexService.TryGetValue(this, generalTransformKey, out Me? entity); if (r != null) return r;
        entity.Scale = scale;
        return Ok();
    }


    /// <summary>
    /// Carries AllowWhilePlayerLocked, unlike the actions that create or update. It only adds an
    /// index entry and leaves the transform's fields as they are.
    /// </summary>
    [HttpPost("[action]")]
    [AllowWhilePlayerLocked]
    public async Task<ActionResult<string>> IndexTranslation(string generalTransformKey)
    {
        ActionResult? r = IndexService.TryGetValue(this, generalTransformKey, out Me? entity); if (r != null) return r;
        // The derived key is the transform key plus a suffix, so "gt1" gives "gt1-Translation".
        // Calling again assigns that same slot to the current Translation.
        string key = generalTransformKey + "-Translation";
        IndexService[key] = entity.Translation;
        return Ok(key);
    }


    [HttpPost("[action]")]
    [AllowWhilePlayerLocked]
    public async Task<ActionResult<string>> IndexRotation(string generalTransformKey)
    {
        ActionResult? r = IndexService.TryGetValue(this, generalTransformKey, out Me? entity); if (r != null) return r;
        // Uses the same scheme as IndexTranslation, so "gt1" gives "gt1-Rotation".
        string key = generalTransformKey + "-Rotation";
        IndexService[key] = entity.Rotation;
        return Ok(key);
    }
}
