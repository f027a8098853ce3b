/*
 * Serves HTTP endpoints that store an ExtendedCylinder in the IndexService under a string key and
 * expose its full length for reading and for validated update. The start section comes from a
 * delegate, which GetBeginZ invokes on every Get and update. The resulting begin Z is reported by
 * Get and is also the lower bound that a new full length must exceed.
 */
using Hi.Geom;
using Microsoft.AspNetCore.Mvc;
using SyleMex_webservice.Common;

namespace SyleMex_webservice.Geom;

/// <summary>
/// Minimal HTTP controller exposing an <see cref="Hi.Geom.ExtendedCylinder"/>.
/// Only the full length can be changed over HTTP.
/// </summary>
[ApiController]
[Route("api/[Controller]")]
[HeldToProjectGeneration]
[RefuseSolidEditWhilePlayerLocked("extendedCylinderKey")]
public class ExtendedCylinderController : ControllerBase
{
    IndexService IndexService { get; }

    public ExtendedCylinderController(IndexService indexService)
    {
        IndexService = indexService;
    }

    /// <summary>
    /// Creates an extended cylinder of the given full length whose begin section is the pair (Z=0, R=20).
    /// </summary>
    [HttpPost("[action]")]
    public async Task<ActionResult<string>> New(string? key = null, double fullLength = 100)
    {
        key ??= Guid.NewGuid().ToString();
        // The begin section is supplied as a factory, so each invocation yields a new PairZr with
        // Z=0 and R=20.
        IndexService[key] = (object)new ExtendedCylinder(fullLength, () => new PairZr(0, 20));
        return Ok(key);
    }

    [HttpGet("[action]")]
    public async Task<ActionResult<object>> Get(string extendedCylinderKey)
    {
        if (IndexService.TryGetValue<Hi.Geom.ExtendedCylinder>(this, extendedCylinderKey, out var extCylinder) is ActionResult invalid)
            return invalid;
        return Ok(new
        {
            kind = "ExtendedCylinder",
            fullLength = extCylinder?.FullLength ?? 0,
            beginZ = GetBeginZ(extCylinder)
        });
    }

    [HttpPost("[action]")]
    public async Task<ActionResult> UpdateFullLength(string extendedCylinderKey, double fullLength)
    {
        if (IndexService.TryGetValue<Hi.Geom.ExtendedCylinder>(this, extendedCylinderKey, out var extCylinder) is ActionResult invalid)
            return invalid;
        var beginZ = GetBeginZ(extCylinder);
        // With begin Z 0, as New creates it, 100 passes while 0, -1, NaN and infinity are refused;
        // with a begin Z of 30, fullLength 25 would be refused as well. Invariant formatting keeps
        // the numbers in the message independent of the server culture.
        if (!double.IsFinite(fullLength) || fullLength <= 0 || fullLength <= beginZ)
            return BadRequest(FormattableString.Invariant($"fullLength = {fullLength} is invalid: it must be positive and larger than ")
                + FormattableString.Invariant($"the beam's start-section Z ({beginZ}). FullLength is the beam's full length ")
                + $"measured from Z=0 (the cutter tip) and includes the span below the start section "
                + $"(e.g. the flute height) — it is not the remainder above it.");
        extCylinder!.FullLength = fullLength;
        return Ok();
    }

    private static double GetBeginZ(Hi.Geom.ExtendedCylinder? extCylinder)
    {
        // Any null along the chain (the cylinder, its source delegate or the pair that delegate
        // returns) yields 0.
        return extCylinder?.BeginPairZrSource?.Invoke()?.Z ?? 0;
    }

    /// <summary>
    /// Returns the full length of the extended cylinder.
    /// </summary>
    [HttpGet("[action]")]
    public async Task<ActionResult<double>> GetFullLength(string extendedCylinderKey)
    {
        if (IndexService.TryGetValue<Hi.Geom.ExtendedCylinder>(this, extendedCylinderKey, out var extCylinder) is ActionResult invalid)
            return invalid;
        return Ok(extCylinder?.FullLength ?? 0);
    }
}
