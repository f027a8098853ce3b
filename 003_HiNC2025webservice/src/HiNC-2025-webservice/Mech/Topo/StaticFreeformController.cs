/*
 * Exposes a static freeform entity whose matrix is sent and returned as a flat array of 16
 * doubles. New and NewWithValue store an entity in the shared IndexService under a given or GUID
 * key. Update overwrites the matrix, IndexMat registers it under a derived key, and InvertMat
 * returns its inverse without storing anything. Each lookup goes through TryGetValue, and its
 * non-null ActionResult is returned unchanged.
 */
using SyleMex_webservice.Common;
using Microsoft.AspNetCore.Mvc;

using Me = Hi.Mech.Topo.StaticFreeform;

namespace SyleMex_webservice.Mech.Topo;

[ApiController]
[Route("api/[Controller]")]
[HeldToProjectGeneration]
[RefuseSolidEditWhilePlayerLocked("staticFreeformKey")]
public class StaticFreeformController : ControllerBase
{
    IndexService IndexService { get; }


    public StaticFreeformController(IndexService indexService)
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
    public async Task<ActionResult<string>> NewWithValue(
        string? key = null,
        double[]? matrix = null)
    {
        key ??= Guid.NewGuid().ToString();

        Me entity;
        // A null matrix, or any length other than 16, falls back to the default entity and returns
        // 200 rather than 400. A valid array goes to mat4d_t in index order 0 to 15.
        if (matrix != null && matrix.Length == 16)
        {
            Hi.Geom.mat4d_t mat = new Hi.Geom.mat4d_t(
                matrix[0], matrix[1], matrix[2], matrix[3],
                matrix[4], matrix[5], matrix[6], matrix[7],
                matrix[8], matrix[9], matrix[10], matrix[11],
                matrix[12], matrix[13], matrix[14], matrix[15]);
            entity = new Me(mat);
        }
        else
        {
            entity = new Me();
        }

        IndexService[key] = entity;
        return Ok(key);
    }


    [HttpGet("[action]")]
    public async Task<ActionResult<object>> Get(string staticFreeformKey)
    {
        ActionResult? r = IndexService.TryGetValue(this, staticFreeformKey, out Me? entity); if (r != null) return r;
        return Ok(entity?.ToPresentDto());
    }


    [HttpPost("[action]")]
    public async Task<ActionResult> Update(
        string staticFreeformKey,
        double[] matrix)
    {
        // The length is checked before the lookup, so a malformed matrix gets 400 even when the
        // key is unknown.
        if (matrix == null || matrix.Length != 16)
            return BadRequest("Invalid matrix: must be 16 elements");

        ActionResult? r = IndexService.TryGetValue(this, staticFreeformKey, out Me? entity); if (r != null) return r;

        Hi.Geom.mat4d_t mat = new Hi.Geom.mat4d_t(
            matrix[0], matrix[1], matrix[2], matrix[3],
            matrix[4], matrix[5], matrix[6], matrix[7],
            matrix[8], matrix[9], matrix[10], matrix[11],
            matrix[12], matrix[13], matrix[14], matrix[15]);
        // SetMat replaces the whole matrix, and no individual entry can be edited through this
        // controller.
        entity.SetMat(mat);

        return Ok();
    }


    [HttpPost("[action]")]
    [AllowWhilePlayerLocked]
    public async Task<ActionResult<string>> IndexMat(string staticFreeformKey)
    {
        ActionResult? r = IndexService.TryGetValue(this, staticFreeformKey, out Me? entity); if (r != null) return r;
        // The key "ff1" gives "ff1-Mat". The stored value is whatever GetMat returns at the time
        // of the call, and a repeat call assigns the same slot again.
        string key = staticFreeformKey + "-Mat";
        IndexService[key] = entity.GetMat();
        return Ok(key);
    }


    [HttpPost("[action]")]
    [AllowWhilePlayerLocked]
    [ProjectGenerationComparedOnArrival]
    public async Task<ActionResult<double[]>> InvertMat(string staticFreeformKey)
    {
        ActionResult? r = IndexService.TryGetValue(this, staticFreeformKey, out Me? entity); if (r != null) return r;
        Hi.Geom.mat4d_t mat = entity.GetMat();
        Hi.Geom.mat4d_t inverse = mat.GetInverse();
        // Any non-finite inverse is reported as not invertible with 400. Otherwise the inverse is
        // sent back through ToArray and the stored matrix stays unchanged.
        if (!inverse.IsFinite) return BadRequest("Matrix is not invertible");
        return Ok(inverse.ToArray());
    }
}
