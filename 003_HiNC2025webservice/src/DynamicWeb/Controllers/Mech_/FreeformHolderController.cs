/*
 * Exposes HTTP endpoints that read and edit the FreeformHolder attached to a milling tool in the
 * local project's tool house. Each action first resolves the tool id to a MillingTool whose holder
 * is a FreeformHolder, and returns 404 or 400 when it can't. Geometry and transformer objects pass
 * between client and holder through the shared IndexService, a key-to-object store. Reads publish
 * holder objects under keys, and writes look objects up by key and assign them to the holder. Most
 * geometry and transformer writes then call Resync, and unexpected exceptions are logged and
 * returned as 500 with their message.
 */
using System;
using SyleMex_webservice.Common;
using SyleMex_webservice.Geom;
using Hi.Geom;
using Hi.Geom.Resolution;
using Hi.Mech;
using Hi.Mech.Topo;
using Hi.Milling.MillingTools;
using Hi.Machining;
using Hi.MachiningProcs;
using Hi.NcMech.Holders;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace SyleMex_webservice.Mech;

/// <summary>
/// Each action is routed as POST api/FreeformHolder/{ActionName}. Get and IndexCurrentGeometry opt
/// out of the ToolHouse lock that the class attribute applies to every other action.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[HeldToProjectGeneration]
// A FreeformHolder holds its own working geometry (StlFile / transformations)
// so editing it mutates the shared ToolHouse holder.
[RefuseWhilePlayerLocked(PlayerLockedEdit.ToolHouse)]
public class FreeformHolderController : ControllerBase
{
    /// <summary>
    /// Key-to-object store through which geometry and transformer instances reach the client, and
    /// come back from it, by string key.
    /// </summary>
    private IndexService IndexService { get; }
    private IProjectService ProjectService { get; }
    /// <summary>
    /// Evaluated on every access, so ToolHouse follows whatever local project the project service
    /// returns at that moment. It is null when the service or its local project is null.
    /// </summary>
    private LocalProjectService? LocalProjectService
        => ProjectService?.GetLocalProjectService();
    private MachiningToolHouse? ToolHouse
        => LocalProjectService?.MachiningToolHouse;
    private ILogger<FreeformHolderController> Logger { get; }

    public FreeformHolderController(
       IndexService indexService,
       IProjectService projectService, ILogger<FreeformHolderController> logger)
    {
        IndexService = indexService;
        ProjectService = projectService;
        Logger = logger;
    }

    private MillingTool? GetMillingTool(int id)
    {
        // A null tool house, an unknown id and a tool that is not a MillingTool all yield null
        // here, and TryGetHolder reports all three as 404 ToolNotFound.
        if (ToolHouse == null) return null;
        // Only milling tools carry holders
        return ToolHouse.TryGetValue(id, out IMachiningTool? tool)
            ? tool as MillingTool : null;
    }

    // Resolves the tool and asserts its holder is a (possibly-subclassed) FreeformHolder.
    private bool TryGetHolder(int toolId,
                              out MillingTool? mt,
                              out FreeformHolder? holder,
                              out ActionResult? error)
    {
        // Every out parameter must be assigned before each return, so holder starts as null for
        // the early exits and error is set in every branch.
        holder = null;
        mt = GetMillingTool(toolId);
        if (mt == null)
        {
            error = NotFound(ApiError.ToolNotFound(toolId));
            return false;
        }
        // The type pattern accepts subclasses of FreeformHolder and fails on a null holder. A tool
        // with no holder therefore gets the 400, with "None" as the reported type.
        if (mt.Holder is not FreeformHolder fh)
        {
            error = BadRequest(
                $"Tool {toolId} holder is not a FreeformHolder " +
                $"(got {mt.Holder?.GetType().Name ?? "None"}). " +
                "Call ToolHouse/SetHolderType with holderType=FreeformHolder first.");
            return false;
        }
        holder = fh;
        error = null;
        return true;
    }

    // Settings changed: update the holder from its geometry, drop the cached data,
    // and realign the tool anchor by the exposed cutter height.
    private static void Resync(MillingTool? mt, FreeformHolder holder)
    {
        // mt is nullable only by its type. Callers pass the tool resolved by a successful
        // TryGetHolder, so in practice all three steps run: refresh from geometry, drop the cache,
        // then realign the anchor.
        holder.UpdateByGeom();
        holder.ClearCache();
        mt?.AlignAnchorByExposedCutterHeight();
    }

    // ================================================================
    // READ
    // ================================================================

    [HttpPost("[action]")]
    [AllowWhilePlayerLocked]
    public ActionResult Get([FromQuery] int toolId, [FromQuery] string? sessionKey = null)
    {
        try
        {
            if (!TryGetHolder(toolId, out var mt, out var holder, out var error))
                return error!;

            // Without a sessionKey the three keys stay null, the response carries null keys, and
            // the index is not touched.
            string? geomKey = null, toSpindleKey = null, toCutterKey = null;
            if (!string.IsNullOrEmpty(sessionKey))
            {
                // The keys are built from the session key with fixed suffixes. For example,
                // sessionKey "s1" gives "s1-HolderGeom", "s1-HolderGeomToSpindle" and
                // "s1-HolderGeomToCutter". Repeated Get calls with the same session overwrite the
                // same three entries.
                geomKey = sessionKey + "-HolderGeom";
                toSpindleKey = sessionKey + "-HolderGeomToSpindle";
                toCutterKey = sessionKey + "-HolderGeomToCutter";
                // SET when non-null, REMOVE when null, so a client picking "None"
                // (or the None pseudo) leaves no ghost behind.
                if (holder!.Geom != null) IndexService[geomKey] = holder.Geom;
                else IndexService.TryRemove(geomKey, out _);
                if (holder.GeomToSpindleTransformer != null)
                    IndexService[toSpindleKey] = holder.GeomToSpindleTransformer;
                else IndexService.TryRemove(toSpindleKey, out _);
                if (holder.GeomToCutterTransformer != null)
                    IndexService[toCutterKey] = holder.GeomToCutterTransformer;
                else IndexService.TryRemove(toCutterKey, out _);
            }

            // Both resolution fields fall back to 0.0 when the holder has no PolarResolution2d.
            // SetPolarResolution never stores such values, because it rejects anything at or below
            // zero.
            var pr = holder!.PolarResolution2d;
            return Ok(new
            {
                name = holder.Name,
                note = holder.Note,
                abstractNote = holder.AbstractNote,
                geomKind = holder.Geom is { } geomObj
                    ? Hi.Common.KindNameUtil.KindName(geomObj) : null,
                toSpindleKind = holder.GeomToSpindleTransformer?.GetType().Name,
                toCutterKind = holder.GeomToCutterTransformer?.GetType().Name,
                geomKey,
                toSpindleKey,
                toCutterKey,
                resolution = new
                {
                    linear = pr?.LinearResolution_mm ?? 0.0,
                    angleDeg = pr?.AngleResolution_deg ?? 0.0
                }
            });
        }
        catch (Exception ex)
        {
            // Any failure, including one thrown while writing to the index, is logged with the
            // tool id and reported as 500. Index entries written before the failure stay in place.
            Logger.LogError(ex, "Failed to get freeform holder for tool {Id}", toolId);
            return StatusCode(500, ex.Message);
        }
    }

    // ================================================================
    // WRITE — geometry / settings
    // Default-create a holder geometry BY TYPE.
    // geometryType ∈ StlFile | Box3d | Cylindroid | TransformationGeom |
    // GeomCombination | None, where None BREAKS the link and there
    // is no geometry (returns "").
    // ================================================================

    /// <summary>Creates a default holder geometry by type and returns its index key.</summary>
    [HttpPost("[action]")]
    public ActionResult<string> CreateGeometry(
        [FromQuery] int toolId,
        [FromQuery] string geometryKey,
        [FromQuery] string geometryType)
    {
        try
        {
            if (!TryGetHolder(toolId, out var mt, out var holder, out var error))
                return (ActionResult<string>)error!;

            // A null geometryKey is replaced by a fresh GUID string, which is returned so the
            // client can address the new geometry.
            geometryKey ??= Guid.NewGuid().ToString();

            // Each type is matched by its exact, case-sensitive name and created with its
            // parameterless constructor. For example, "Box3d" matches, but "box3d" throws an
            // ArgumentException, which the generic catch turns into a 500.
            IStlSource? geom = geometryType switch
            {
                nameof(Box3d) => new Box3d(),
                nameof(Cylindroid) => new Cylindroid(),
                nameof(StlFile) => new StlFile(),
                // Degenerate-but-valid empty states, then real content via the picker.
                nameof(TransformationGeom) => new TransformationGeom(),
                nameof(GeomCombination) => new GeomCombination(),
                // None: the link is broken — leave Geom null and do NOT index.
                "None" or "" or null => null,
                _ => throw new ArgumentException("Unknown geometry type: " + geometryType)
            };
            // The holder's geometry is replaced and resynced before any indexing, so the holder
            // changes even when the returned key is empty.
            holder!.Geom = geom;
            Resync(mt, holder);

            // For None nothing is indexed, and any object already stored under geometryKey is left
            // as it was.
            if (geom == null)
                return (ActionResult<string>)Ok("");

            IndexService[geometryKey] = geom;
            Logger.LogDebug("Created {Type} holder geometry for tool {Id}",
                geometryType, toolId);
            return (ActionResult<string>)Ok(geometryKey);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to create holder geometry for tool {Id}", toolId);
            return (ActionResult<string>)StatusCode(500, ex.Message);
        }
    }

    /// <summary>
    /// Applies a geometry transformer (or None to unwrap) around the CURRENT holder
    /// geometry, sets it on the holder, and re-syncs. Returns the geometry key
    /// (empty when the geometry becomes null).
    /// </summary>
    [HttpPost("[action]")]
    public ActionResult<string> SetGeometryTransform(
        [FromQuery] int toolId,
        [FromQuery] string? geometryKey,
        [FromQuery] string transformerType)
    {
        try
        {
            if (!TryGetHolder(toolId, out var mt, out var holder, out var error))
                return (ActionResult<string>)error!;

            // The key is required even when the transform leaves no geometry, because it is passed
            // to GeomSlotTransform.Reindex together with the result, which may be null.
            if (string.IsNullOrEmpty(geometryKey))
                return (ActionResult<string>)BadRequest("geometryKey is required");

            // Apply works on the holder's current geometry, not on whatever is stored under
            // geometryKey. An InvalidOperationException it throws maps to 409, and an
            // ArgumentException maps to 400.
            var geom = GeomSlotTransform.Apply(holder!.Geom, transformerType);
            // The holder slot accepts an IStlSource OR null — a wrapping kind yields
            // neither a source nor null, so surface it instead of forcing a kind.
            if (geom != null && geom is not IStlSource)
                return (ActionResult<string>)Conflict(
                    "A " + Hi.Common.KindNameUtil.KindName(geom) +
                    " cannot be the holder geometry");
            holder!.Geom = geom as IStlSource;
            Resync(mt, holder);
            // Reindex runs only after the holder has been updated and resynced. An exception here
            // therefore still leaves the new geometry on the holder.
            GeomSlotTransform.Reindex(IndexService, geometryKey, geom);
            return (ActionResult<string>)Ok(geom == null ? "" : geometryKey);
        }
        catch (InvalidOperationException ex)
        {
            return (ActionResult<string>)Conflict(ex.Message);
        }
        catch (ArgumentException ex)
        {
            return (ActionResult<string>)BadRequest(ex.Message);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to set the holder geometry transform for tool {Id}", toolId);
            return (ActionResult<string>)StatusCode(500, ex.Message);
        }
    }

    [HttpPost("[action]")]
    public ActionResult UpdateGeometry([FromQuery] int toolId, [FromQuery] string geometryKey)
    {
        try
        {
            if (!TryGetHolder(toolId, out var mt, out var holder, out var error))
                return error!;

            // Unlike CreateGeometry, this action needs the object to be in the index already, for
            // example placed there by CreateGeometry, IndexCurrentGeometry or Get with a session
            // key.
            if (!IndexService.TryGetValue(geometryKey, out var geomObj))
                return NotFound($"Key '{geometryKey}' not found");

            // A stored null fails this type test as well, so it yields a 409 with an empty type
            // name.
            if (geomObj is not IStlSource geom)
                return Conflict($"Key '{geometryKey}' is not an IStlSource " +
                                $"(got {geomObj?.GetType().Name})");

            // Setting the same geometry instance again is a no-op: don't discard the
            // holder's cached data.
            if (holder!.Geom != geom)
            {
                holder.Geom = geom;
                Resync(mt, holder);
            }
            // AbstractNote is read after any resync, so it reflects the holder's state with the
            // geometry just assigned.
            return Ok(new { abstractNote = holder.AbstractNote });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to set holder geometry for tool {Id}", toolId);
            return StatusCode(500, ex.Message);
        }
    }

    /// <summary>
    /// Indexes the holder's CURRENT geometry and returns its key — an empty string
    /// when there is none, so the UI can render the "None" pseudo. Use when the
    /// client did not bootstrap via CreateGeometry.
    /// Allowed while the player is locked: indexes only, no holder mutation.
    /// </summary>
    [HttpPost("[action]")]
    [AllowWhilePlayerLocked]
    public ActionResult<string> IndexCurrentGeometry(
        [FromQuery] int toolId, [FromQuery] string? geometryKey)
    {
        try
        {
            // The tool itself is discarded, because this action only reads the holder.
            if (!TryGetHolder(toolId, out _, out var holder, out var error))
                return (ActionResult<string>)error!;

            if (holder!.Geom == null)
                return (ActionResult<string>)Ok("");

            geometryKey ??= Guid.NewGuid().ToString();
            // Any existing entry under the key is overwritten with the holder's current geometry
            // instance.
            IndexService[geometryKey] = holder.Geom;
            return (ActionResult<string>)Ok(geometryKey);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to index holder geometry for tool {Id}", toolId);
            return (ActionResult<string>)StatusCode(500, ex.Message);
        }
    }

    [HttpPost("[action]")]
    public ActionResult UpdateGeometryContent([FromQuery] int toolId)
    {
        try
        {
            if (!TryGetHolder(toolId, out var mt, out var holder, out var error))
                return error!;
            // Nothing is assigned here. Resync alone brings the holder, its cache and the tool
            // anchor into line with the current state of the holder's geometry and transformers.
            Resync(mt, holder!);
            return Ok(new { abstractNote = holder!.AbstractNote });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to resync freeform holder for tool {Id}", toolId);
            return StatusCode(500, ex.Message);
        }
    }

    [HttpPost("[action]")]
    public ActionResult UpdateGeomToSpindleTransformer(
        [FromQuery] int toolId, [FromQuery] string transformerKey)
        => SetTransformer(toolId, transformerKey, toSpindle: true);

    [HttpPost("[action]")]
    public ActionResult UpdateGeomToCutterTransformer(
        [FromQuery] int toolId, [FromQuery] string transformerKey)
        => SetTransformer(toolId, transformerKey, toSpindle: false);

    /// <summary>
    /// Shared by the two transformer endpoints. toSpindle chooses which slot receives the indexed
    /// ITransformer, and the other slot is left unchanged. Unlike UpdateGeometry, this resyncs even
    /// when the same instance is assigned again.
    /// </summary>
    private ActionResult SetTransformer(int toolId, string transformerKey, bool toSpindle)
    {
        try
        {
            if (!TryGetHolder(toolId, out var mt, out var holder, out var error))
                return error!;

            // A missing key gives 404, and an entry of another type gives 409. A stored null also
            // fails the type test and gives 409 with an empty type name.
            if (!IndexService.TryGetValue(transformerKey, out var tObj))
                return NotFound($"Key '{transformerKey}' not found");

            if (tObj is not ITransformer transformer)
                return Conflict($"Key '{transformerKey}' is not an ITransformer " +
                                $"(got {tObj?.GetType().Name})");

            if (toSpindle)
                holder!.GeomToSpindleTransformer = transformer;
            else
                holder!.GeomToCutterTransformer = transformer;

            Resync(mt, holder);
            // Both transformer kinds are returned, so the client sees the slot it just changed and
            // the slot it left alone.
            return Ok(new
            {
                geomToSpindleKind = holder.GeomToSpindleTransformer?.GetType().Name,
                geomToCutterKind = holder.GeomToCutterTransformer?.GetType().Name
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to set holder transformer for tool {Id}", toolId);
            return StatusCode(500, ex.Message);
        }
    }

    // ================================================================
    // WRITE — settings
    // ================================================================

    [HttpPost("[action]")]
    public ActionResult SetName([FromQuery] int toolId, [FromQuery] string? name = null)
    {
        try
        {
            if (!TryGetHolder(toolId, out var mt, out var holder, out var error))
                return error!;
            // Name and Note are plain assignments with no Resync, so cached data and the tool
            // anchor are untouched. A null is stored as given.
            holder!.Name = name;
            return Ok();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to set freeform holder name for tool {Id}", toolId);
            return StatusCode(500, ex.Message);
        }
    }

    [HttpPost("[action]")]
    public ActionResult SetNote([FromQuery] int toolId, [FromQuery] string? note = null)
    {
        try
        {
            if (!TryGetHolder(toolId, out var mt, out var holder, out var error))
                return error!;
            holder!.Note = note;
            return Ok();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to set freeform holder note for tool {Id}", toolId);
            return StatusCode(500, ex.Message);
        }
    }

    /// <summary>
    /// Sets the polar resolution of the holder and drops its cached data.
    /// </summary>
    [HttpPost("[action]")]
    public ActionResult SetPolarResolution(
        [FromQuery] int toolId, [FromQuery] double linear, [FromQuery] double angleDeg)
    {
        try
        {
            if (!TryGetHolder(toolId, out var mt, out var holder, out var error))
                return error!;
            // These checks run after the tool lookup, so an unknown tool reports 404 before an
            // invalid value reports 400. Zero and negative values are rejected for each field
            // separately.
            if (linear <= 0)
                return BadRequest("Linear resolution must be greater than 0");
            if (angleDeg <= 0)
                return BadRequest("Angle resolution must be greater than 0");

            holder!.PolarResolution2d = new PolarResolution2d
            {
                LinearResolution_mm = linear,
                AngleResolution_deg = angleDeg
            };
            // Only the cache is dropped, not a full Resync, so the holder's geometry and the tool
            // anchor are not rebuilt by a resolution change.
            holder.ClearCache();
            return Ok();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to set freeform holder resolution for tool {Id}", toolId);
            return StatusCode(500, ex.Message);
        }
    }
}
