/*
 * Serves HTTP endpoints that store a Cylindroid in the injected IndexService under a string key,
 * then read or edit its ordered list of Z-R pairs in place. New must run first, or the key must
 * already be indexed. Every other endpoint starts by looking the key up with TryGetValue; when
 * that lookup yields an ActionResult, the endpoint returns it unchanged. Negative radii are
 * clamped to zero on every write path, and RemovePairAt keeps at least two pairs.
 */
using Hi.Geom;
using Microsoft.AspNetCore.Mvc;
using SyleMex_webservice.Common;

namespace SyleMex_webservice.Geom;

/// <summary>
/// Minimal HTTP controller exposing a <see cref="Hi.Geom.Cylindroid"/> and its Z-R pairs.
/// </summary>
[ApiController]
[Route("api/[Controller]")]
[HeldToProjectGeneration]
[RefuseSolidEditWhilePlayerLocked("cylindroidKey")]
public class CylindroidController : ControllerBase
{
    /// <summary>
    /// Injected index mapping string keys to geometry objects; every endpoint here reads or writes
    /// through it.
    /// </summary>
    IndexService IndexService { get; }

    public CylindroidController(IndexService indexService)
    {
        IndexService = indexService;
    }

    [HttpPost("[action]")]
    public async Task<ActionResult<string>> New(string? key = null)
    {
        // A caller-given key is used as given; when it is omitted, a new GUID string becomes the
        // key returned to the caller.
        key ??= Guid.NewGuid().ToString();
        // The starting profile has three pairs, (Z 0, R 20), (Z 30, R 20) and (Z 60, R 10), so
        // GetPairCount reports 3 until the list is edited.
        IndexService[key] = (object)new Cylindroid(new[] {
            new PairZr(0, 20),
            new PairZr(30, 20),
            new PairZr(60, 10)
        });
        return Ok(key);
    }

    [HttpGet("[action]")]
    public async Task<ActionResult<object>> Get(string cylindroidKey)
    {
        if (IndexService.TryGetValue<Hi.Geom.Cylindroid>(this, cylindroidKey, out var cylindroid) is ActionResult invalid)
            return invalid;

        return Ok(cylindroid?.ToPresentDto());
    }

    [HttpGet("[action]")]
    public async Task<ActionResult<int>> GetPairCount(string cylindroidKey)
    {
        if (IndexService.TryGetValue<Hi.Geom.Cylindroid>(this, cylindroidKey, out var cylindroid) is ActionResult invalid)
            return invalid;

        // A missing pair list reads as zero pairs rather than as an error.
        return Ok(cylindroid?.PairZrs?.Count ?? 0);
    }

    [HttpGet("[action]")]
    public async Task<ActionResult<object>> GetPairAt(string cylindroidKey, int index)
    {
        if (IndexService.TryGetValue<Hi.Geom.Cylindroid>(this, cylindroidKey, out var cylindroid) is ActionResult invalid)
            return invalid;

        // With a null list the bound is 0, so every index fails here. Past this check the list
        // exists and holds the index; with 3 pairs, only 0, 1 and 2 pass.
        if (index < 0 || index >= (cylindroid?.PairZrs?.Count ?? 0))
            return BadRequest($"Index {index} out of range");

        var pair = cylindroid!.PairZrs![index];
        return Ok(new { z = pair.Z, r = pair.R });
    }

    [HttpPost("[action]")]
    public async Task<ActionResult> UpdatePairAt(string cylindroidKey, int index, double z, double r)
    {
        if (IndexService.TryGetValue<Hi.Geom.Cylindroid>(this, cylindroidKey, out var cylindroid) is ActionResult invalid)
            return invalid;

        if (index < 0 || index >= (cylindroid?.PairZrs?.Count ?? 0))
            return BadRequest($"Index {index} out of range");

        // For example, r = -5 is stored as 0; z is neither checked nor clamped.
        if (r < 0) r = 0; // Clamp negative R values

        cylindroid!.PairZrs![index] = new PairZr(z, r);
        return Ok();
    }

    [HttpPost("[action]")]
    public async Task<ActionResult> UpdateAllPairs(string cylindroidKey, [FromBody] List<PairZrDto> pairs)
    {
        if (IndexService.TryGetValue<Hi.Geom.Cylindroid>(this, cylindroidKey, out var cylindroid) is ActionResult invalid)
            return invalid;

        // The list is emptied before the body is read, so a null body leaves the cylindroid with
        // no pairs. This endpoint applies no minimum pair count.
        cylindroid!.PairZrs!.Clear();
        if (pairs != null)
        {
            foreach (var pair in pairs)
            {
                var clampedR = pair.R < 0 ? 0 : pair.R;
                cylindroid.PairZrs.Add(new PairZr(pair.Z, clampedR));
            }
        }
        return Ok();
    }

    [HttpPost("[action]")]
    public async Task<ActionResult<int>> AddPair(string cylindroidKey, double z, double r)
    {
        if (IndexService.TryGetValue<Hi.Geom.Cylindroid>(this, cylindroidKey, out var cylindroid) is ActionResult invalid)
            return invalid;

        if (r < 0) r = 0; // Clamp negative R values

        cylindroid!.PairZrs!.Add(new PairZr(z, r));
        // The pair is appended at the end and its index returned: with the three starting pairs,
        // this returns 3.
        return Ok(cylindroid.PairZrs.Count - 1);
    }

    [HttpPost("[action]")]
    public async Task<ActionResult> RemovePairAt(string cylindroidKey, int index)
    {
        if (IndexService.TryGetValue<Hi.Geom.Cylindroid>(this, cylindroidKey, out var cylindroid) is ActionResult invalid)
            return invalid;

        // The minimum-count check runs before the index check, so with exactly two pairs any
        // index, even an out-of-range one, gets this message.
        if (cylindroid!.PairZrs!.Count <= 2)
            return BadRequest("Cylindroid must have at least 2 Z-R pairs");

        if (index < 0 || index >= cylindroid.PairZrs.Count)
            return BadRequest($"Index {index} out of range");

        cylindroid.PairZrs.RemoveAt(index);
        return Ok();
    }

    [HttpPost("[action]")]
    public async Task<ActionResult> SortByZ(string cylindroidKey)
    {
        if (IndexService.TryGetValue<Hi.Geom.Cylindroid>(this, cylindroidKey, out var cylindroid) is ActionResult invalid)
            return invalid;

        // ToList materializes the ordered copy before Clear; OrderBy is deferred, so clearing
        // first would leave nothing to enumerate. The same list instance is refilled in place.
        // OrderBy is stable, so pairs with equal Z keep their relative order.
        var sorted = cylindroid!.PairZrs!.OrderBy(p => p.Z).ToList();
        cylindroid.PairZrs.Clear();
        foreach (var pair in sorted)
        {
            cylindroid.PairZrs.Add(pair);
        }
        return Ok();
    }

    /// <summary>
    /// Request-body shape for UpdateAllPairs, one element per Z-R pair.
    /// </summary>
    public class PairZrDto
    {
        public double Z { get; set; }
        public double R { get; set; }
    }
}
