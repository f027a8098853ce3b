/*
 * Serves HTTP endpoints that store a GeomCombination in the IndexService and manage its list of
 * child geometries, each an IStlSource. Children are created by type name, replaced, wrapped
 * through GeomSlotTransform, removed or cleared, and each endpoint that changes the list calls
 * CleanStlCache afterwards. Children can also be indexed under keys of the form
 * "{combinationKey}-item-{index}". Endpoints that look geometry up by key, such as those of
 * CylindroidController, can then reach a child directly.
 */
using Hi.Common;
using Hi.Geom;
using Microsoft.AspNetCore.Mvc;
using SyleMex_webservice.Common;

namespace SyleMex_webservice.Geom;

/// <summary>
/// HTTP controller exposing a <see cref="Hi.Geom.GeomCombination"/> and its child geometries.
/// </summary>
[ApiController]
[Route("api/[Controller]")]
[HeldToProjectGeneration]
[RefuseSolidEditWhilePlayerLocked("geomCombinationKey")]
public class GeomCombinationController : ControllerBase
{
    IndexService IndexService { get; }

    public GeomCombinationController(IndexService indexService)
    {
        IndexService = indexService;
    }

    [HttpPost("[action]")]
    public async Task<ActionResult<string>> New(string? key = null)
    {
        key ??= Guid.NewGuid().ToString();
        IndexService[key] = (object)new GeomCombination();
        return Ok(key);
    }

    [HttpGet("[action]")]
    public async Task<ActionResult<object>> Get(string geomCombinationKey)
    {
        if (IndexService.TryGetValue<Hi.Geom.GeomCombination>(this, geomCombinationKey, out var geomCombination) is ActionResult invalid)
            return invalid;

        // Null children are listed with type "null" rather than skipped, so each entry's index
        // matches its position in StlSources.
        return Ok(new {
            kind = "GeomCombination",
            itemCount = geomCombination?.StlSources?.Count ?? 0,
            items = geomCombination?.StlSources?.Select((s, i) => (object)new { index = i, type = s?.KindName() ?? "null" }).ToList()
                    ?? new List<object>()
        });
    }

    [HttpGet("[action]")]
    public async Task<ActionResult<int>> GetCount(string geomCombinationKey)
    {
        if (IndexService.TryGetValue<Hi.Geom.GeomCombination>(this, geomCombinationKey, out var geomCombination) is ActionResult invalid)
            return invalid;

        return Ok(geomCombination?.StlSources?.Count ?? 0);
    }

    [HttpPost("[action]")]
    public async Task<ActionResult<string>> AddItem(string geomCombinationKey, string geometryType)
    {
        if (IndexService.TryGetValue<Hi.Geom.GeomCombination>(this, geomCombinationKey, out var geomCombination) is ActionResult invalid)
            return invalid;

        // Only these five names are accepted, and each child starts from its type's parameterless
        // constructor. Any other name throws ArgumentException before the combination is touched.
        Hi.Geom.IStlSource item = geometryType switch
        {
            "Box3d" => new Hi.Geom.Box3d(),
            "Cylindroid" => new Hi.Geom.Cylindroid(),
            "StlFile" => new Hi.Geom.StlFile(),
            "TransformationGeom" => new Hi.Geom.TransformationGeom(),
            "GeomCombination" => new Hi.Geom.GeomCombination(),
            _ => throw new ArgumentException($"Unknown geometry type: {geometryType}")
        };

        geomCombination!.StlSources!.Add(item);
        geomCombination.CleanStlCache();
        // The key uses the new child's index: a combination "g" that had two children returns
        // "g-item-2".
        var newKey = $"{geomCombinationKey}-item-{geomCombination.StlSources.Count - 1}";
        IndexService[newKey] = (object)item;
        return Ok(newKey);
    }

    [HttpPost("[action]")]
    public async Task<ActionResult<string>> SetItemAt(string geomCombinationKey, int index, string geometryType)
    {
        if (IndexService.TryGetValue<Hi.Geom.GeomCombination>(this, geomCombinationKey, out var geomCombination) is ActionResult invalid)
            return invalid;

        // The index is checked before the type name is matched, so an out-of-range index gets
        // BadRequest even when the type name is unknown.
        if (index < 0 || index >= geomCombination!.StlSources!.Count)
            return BadRequest($"Index {index} out of range");

        Hi.Geom.IStlSource item = geometryType switch
        {
            "Box3d" => new Hi.Geom.Box3d(),
            "Cylindroid" => new Hi.Geom.Cylindroid(),
            "StlFile" => new Hi.Geom.StlFile(),
            "TransformationGeom" => new Hi.Geom.TransformationGeom(),
            "GeomCombination" => new Hi.Geom.GeomCombination(),
            _ => throw new ArgumentException($"Unknown geometry type: {geometryType}")
        };

        geomCombination.StlSources[index] = item;
        geomCombination.CleanStlCache();
        // Uses the same key pattern as AddItem, so replacing slot 1 of "g" points "g-item-1" at
        // the new child.
        var newKey = $"{geomCombinationKey}-item-{index}";
        IndexService[newKey] = (object)item;
        return Ok(newKey);
    }

    /// <summary>
    /// Wraps an existing child with a transformer, replaces the child by the wrapper
    /// and returns the key item-{index} under which the wrapper is indexed.
    /// </summary>
    [HttpPost("[action]")]
    public async Task<ActionResult<string>> SetItemTransformAt(string geomCombinationKey, int index, string transformerType)
    {
        if (IndexService.TryGetValue<Hi.Geom.GeomCombination>(this, geomCombinationKey, out var geomCombination) is ActionResult invalid)
            return invalid;

        if (index < 0 || index >= geomCombination!.StlSources!.Count)
            return BadRequest($"Index {index} out of range");

        object wrapped;
        // An ArgumentException from Apply becomes 400 and an InvalidOperationException becomes
        // 409; in both cases the slot is left untouched.
        try   { wrapped = GeomSlotTransform.Apply(geomCombination.StlSources[index], transformerType); }
        catch (ArgumentException ex)        { return BadRequest(ex.Message); }
        catch (InvalidOperationException ex) { return Conflict(ex.Message); }

        // A result that is not an IStlSource is refused with 409, and the slot keeps its old
        // child.
        if (wrapped is not Hi.Geom.IStlSource final)
            return Conflict($"A {wrapped?.KindName() ?? "null"} cannot be a combination child");

        geomCombination.StlSources[index] = final;
        geomCombination.CleanStlCache();
        var newKey = $"{geomCombinationKey}-item-{index}";
        // Reindex receives the slot key and the wrapper, not the child that was wrapped.
        GeomSlotTransform.Reindex(IndexService, newKey, final);
        return Ok(newKey);
    }

    [HttpPost("[action]")]
    public async Task<ActionResult> RemoveItemAt(string geomCombinationKey, int index)
    {
        if (IndexService.TryGetValue<Hi.Geom.GeomCombination>(this, geomCombinationKey, out var geomCombination) is ActionResult invalid)
            return invalid;

        if (index < 0 || index >= geomCombination!.StlSources!.Count)
            return BadRequest($"Index {index} out of range");

        // Children after the index shift down by one, but keys indexed earlier under item-{n} are
        // not renamed. After removing index 0 of "g", for example, "g-item-1" still names the
        // object that now sits at index 0.
        geomCombination.StlSources.RemoveAt(index);
        geomCombination.CleanStlCache();
        return Ok();
    }

    [HttpPost("[action]")]
    public async Task<ActionResult> Clear(string geomCombinationKey)
    {
        if (IndexService.TryGetValue<Hi.Geom.GeomCombination>(this, geomCombinationKey, out var geomCombination) is ActionResult invalid)
            return invalid;

        // Index entries created earlier for the children stay in the IndexService.
        geomCombination!.StlSources!.Clear();
        geomCombination.CleanStlCache();
        return Ok();
    }

    [HttpPost("[action]")]
    public async Task<ActionResult> CleanCache(string geomCombinationKey)
    {
        if (IndexService.TryGetValue<Hi.Geom.GeomCombination>(this, geomCombinationKey, out var geomCombination) is ActionResult invalid)
            return invalid;

        geomCombination!.CleanStlCache();
        return Ok();
    }

    [HttpPost("[action]")]
    [AllowWhilePlayerLocked]
    public async Task<ActionResult<string>> IndexItemAt(string geomCombinationKey, int index)
    {
        if (IndexService.TryGetValue<Hi.Geom.GeomCombination>(this, geomCombinationKey, out var geomCombination) is ActionResult invalid)
            return invalid;

        if (index < 0 || index >= geomCombination!.StlSources!.Count)
            return BadRequest($"Index {index} out of range");

        // Only an index entry is written; the combination itself is unchanged, which fits the
        // AllowWhilePlayerLocked marking. This can refresh a slot key left pointing at a shifted
        // child after RemoveItemAt.
        var itemKey = $"{geomCombinationKey}-item-{index}";
        IndexService[itemKey] = (object)geomCombination.StlSources[index];
        return Ok(itemKey);
    }

    [HttpGet("[action]")]
    public async Task<ActionResult<string>> GetItemTypeAt(string geomCombinationKey, int index)
    {
        if (IndexService.TryGetValue<Hi.Geom.GeomCombination>(this, geomCombinationKey, out var geomCombination) is ActionResult invalid)
            return invalid;

        if (index < 0 || index >= geomCombination!.StlSources!.Count)
            return BadRequest($"Index {index} out of range");

        // As in Get, a null child is reported as "null".
        return Ok(geomCombination.StlSources[index]?.KindName() ?? "null");
    }
}
