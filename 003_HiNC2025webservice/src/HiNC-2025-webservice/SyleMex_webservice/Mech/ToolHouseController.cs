/*
 * Serves an HTTP API over the current project's pool of tools, which is keyed by integer id. Most
 * actions look up a milling tool in the project's tool house, then read it or change it, and
 * return 404 when the project, the tool house or the tool is absent. Actions that change the
 * pool's membership call NotifyToolHouseChanged afterwards. Initialize, SelectTool and
 * SetHolderType also register objects in the shared IndexService under keys built from a session
 * key plus a fixed suffix. A client can later hand those keys back, and Update uses one to install
 * a session's tool house into the project.
 */
using System.Collections.Concurrent;
using SyleMex_webservice.Common;
using Hi.Common;
using Hi.Machining;
using Hi.MachiningProcs;
using Hi.Geom;
using Hi.Milling.Apts;
using Hi.Milling.Cutters;
using Hi.Milling.MillingTools;
using Hi.NcMech.Holders;
using Hi.MillingForces.Fittings;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace SyleMex_webservice.Mech;


/// <summary>
/// The [controller] token makes every route below start with api/ToolHouse, taken from the class
/// name without its Controller suffix.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[HeldToProjectGeneration]
[RefuseWhilePlayerLocked(PlayerLockedEdit.ToolHouse)]
public class ToolHouseController : ControllerBase
{
    private IndexService IndexService { get; }
    private IProjectService? ProjectService { get; }
    /// <summary>
    /// Re-evaluated on every access, so each action sees the project that is loaded now and not one
    /// captured at construction. It is null when no project service was injected.
    /// </summary>
    private LocalProjectService? LocalProjectService => ProjectService?.GetLocalProjectService();
    /// <summary>
    /// Null whenever the chain above is null or the project has no tool house, which is why most
    /// actions check it first.
    /// </summary>
    private MachiningToolHouse? ToolHouse => LocalProjectService?.MachiningToolHouse;
    private NamedRootResolver Roots { get; }
    private ILogger<ToolHouseController> Logger { get; }

    /// <summary>
    /// The project service may be null. Every lookup that goes through it then yields null, and the
    /// actions answer 404 instead of throwing.
    /// </summary>
    public ToolHouseController(IndexService indexService, IProjectService? projectService,
        NamedRootResolver roots, ILogger<ToolHouseController> logger)
    {
        IndexService = indexService;
        ProjectService = projectService;
        Roots = roots;
        Logger = logger;
    }

    /// <summary>The project's tool for <paramref name="id"/>; null when there is
    /// no tool house or the tool is not a milling tool.</summary>
    private MillingTool? GetMillingTool(int id)
    {
        if (ToolHouse is null) return null;
        // A missing id and an entry that is not a MillingTool both give null, so callers report
        // either case as ToolNotFound.
        return ToolHouse.TryGetValue(id, out var t) ? t as MillingTool : null;
    }

    // ========== Query Actions ==========

    [HttpGet]
    public ActionResult GetToolList()
    {
        // Entries come back in ascending key order. An entry that is not a MillingTool is still
        // listed, with a null note and HasCutter set to false.
        if (ToolHouse is null) return NotFound("No tool house available");
        var list = ToolHouse.OrderBy(e => e.Key).Select(e =>
        {
            var mt = e.Value as MillingTool;
            return new
            {
                Id = e.Key,
                Note = mt?.Note,
                HasCutter = mt?.Cutter is not null,
                CutterType = mt?.Cutter?.GetType().Name,
                AbstractNote = mt?.AbstractNote,
            };
        });
        return Ok(list);
    }

    [HttpGet("{id}")]
    public ActionResult GetTool(int id)
    {
        var mt = GetMillingTool(id);
        if (mt is null) return NotFound(ApiError.ToolNotFound(id));
        // Only a MillingCutter is expanded into a DTO. Any other cutter type still reports its
        // CutterType name but gets a null Cutter.
        var cutter = mt.Cutter as MillingCutter;
        return Ok(new
        {
            Id = id,
            mt.Note,
            mt.ExposedCutterHeight_mm,
            mt.PreservedDistanceBetweenFluteAndSpindleNose_mm,
            mt.SetupAngle_deg,
            HasCutter = mt.Cutter is not null,
            CutterType = mt.Cutter?.GetType().Name,
            Cutter = cutter is null
                ? null
                : CutterDtoBuilder.Build(cutter, null, CutterDtoBuilder.LogAndScrubReadError(Logger, Roots, id)),
        });
    }

    /// <summary>The silhouettes of all pool tools, in millimetres. A tool whose
    /// silhouette cannot be read carries a <c>Failure</c>.</summary>
    [HttpGet("silhouettes")]
    public ActionResult GetSilhouettes(CancellationToken cancellationToken)
    {
        // Builds one entry per pool tool, in ascending key order. A tool whose silhouette throws
        // is still listed, with a Failure in its entry.
        if (ToolHouse is null) return NotFound("No tool house available");
        var list = new List<object?>();
        foreach (var e in ToolHouse.OrderBy(x => x.Key))
        {
            // A cancelled request stops at the next tool and returns an empty result, so the
            // partial list is dropped.
            if (cancellationToken.IsCancellationRequested) return new EmptyResult();
            list.Add(BuildSilhouetteDto(e.Key, e.Value as MillingTool));
        }
        return Ok(list);
    }

    /// <summary>
    /// mt is null for entries that are not milling tools. In that case every field, including
    /// Failure, comes out null except Id.
    /// </summary>
    private object? BuildSilhouetteDto(int id, MillingTool? mt)
    {
        var cutter = mt?.Cutter as MillingCutter;
        // apt is null unless the cutter's shaper profile is an AptProfile. The diameter and flute
        // height below then fall back to the cutter's own values.
        IAptBased? apt = (cutter?.ShaperProfile as AptProfile)?.Apt;
        MillingToolSilhouette? sil = null;
        object? failure = null;
        try { sil = mt?.GetSilhouette(); }
        catch (Exception ex)
        {
            // IOException is logged as a warning without a stack trace, and any other exception as
            // an error with one. In both cases sil stays null, so every silhouette field is null.
            if (ex is IOException)
                Logger.LogWarning("The silhouette of tool {Id} could not be read: {Reason}", id, ex.Message);
            else Logger.LogError(ex, "Failed to read the silhouette of tool {Id}", id);
            // ReadFailure.From receives Roots, so the failure object is built with the resolver
            // that knows the named roots.
            failure = ReadFailure.From(ex, Roots);
        }
        return new
        {
            Id = id,
            mt?.Note,
            mt?.AbstractNote,
            CutterType = mt?.Cutter?.GetType().Name,
            HolderType = mt?.Holder?.GetType().Name,
            Diameter_mm = Finite(apt?.Diameter_mm ?? cutter?.EffectiveCuttingDiameter_mm),
            Rc_mm = Finite((apt as IAptRc)?.Rc_mm),
            FluteHeight_mm = Finite(apt?.FluteHeight_mm ?? cutter?.FluteHeight_mm),
            ExposedHeight_mm = Finite(mt?.ExposedCutterHeight_mm),
            NoseZ_mm = Finite(sil?.NoseZ_mm),
            GaugeZ_mm = Finite(sil?.GaugeZ_mm),
            Flute = SilhouettePartDto(sil?.Flute),
            Shank = SilhouettePartDto(sil?.Shank),
            Holder = SilhouettePartDto(sil?.Holder),
            Failure = failure,
        };
    }

    /// <summary>A panel outline as {Z,R} millimetre points; null-safe.</summary>
    private static object? SilhouettePartDto(MillingToolSilhouettePart? part)
        => part is null
            ? null
            : new { Outline = part.Outline.Select(zr => new { Z = zr.Z, R = zr.R }).ToArray(),
                   part.IsEnvelope };

    /// <summary>
    /// Turns NaN and infinities into null so that they serialize as JSON null. For example, NaN
    /// gives null, 12.5 gives 12.5 and null stays null.
    /// </summary>
    private static double? Finite(double? value)
        => value is { } d && double.IsFinite(d) ? d : null;

    /// <summary>Folds an angle into [0°, 180°).</summary>
    private static double FoldHalfTurn(double angle_deg)
    {
        // The remainder keeps the sign of the dividend, so -30 gives -30, which the next line
        // turns into 150. Likewise 190 gives 10, and 540 gives 0.
        double reduced = angle_deg % 180.0;
        // A tiny negative remainder such as -1e-20 plus 180 rounds to exactly 180.0, which the
        // next line folds to 0.
        if (reduced < 0) reduced += 180.0;
        // Also turns the -0.0 that -180 % 180 produces into 0.0. NaN passes through unchanged, but
        // SetObservation rejects non-finite input before it gets here.
        return reduced >= 180.0 || reduced == 0 ? 0.0 : reduced;
    }

    // ========== Set Actions ==========

    [HttpPut("{id}/note")]
    public ActionResult SetNote(int id, [FromBody] string value)
    {
        // The body is a raw JSON string and goes onto the tool unchecked. An exception from the
        // setter is logged and its message returned with status 500.
        try
        {
            var tool = GetMillingTool(id);
            if (tool is null) return NotFound(ApiError.ToolNotFound(id));
            tool.Note = value;
            return Ok();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to set note for tool {Id}", id);
            return StatusCode(500, ex.Message);
        }
    }

    [HttpPut("{id}/exposed-height")]
    public ActionResult SetExposedHeight(int id, [FromBody] double value)
    {
        // The value is applied with no range check here, so any limit comes from the tool's own
        // setter.
        try
        {
            var tool = GetMillingTool(id);
            if (tool is null) return NotFound(ApiError.ToolNotFound(id));
            tool.ExposedCutterHeight_mm = value;
            return Ok();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to set exposed height for tool {Id}", id);
            return StatusCode(500, ex.Message);
        }
    }

    [HttpPut("{id}/setup-angle")]
    public ActionResult SetSetupAngle(int id, [FromBody] double value)
    {
        // Stores the angle as sent, with no folding. Only the holder zero azimuth in
        // SetObservation is folded.
        try
        {
            var tool = GetMillingTool(id);
            if (tool is null) return NotFound(ApiError.ToolNotFound(id));
            tool.SetupAngle_deg = value;
            return Ok();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to set setup angle for tool {Id}", id);
            return StatusCode(500, ex.Message);
        }
    }

    /// <summary>
    /// Set the preserved distance (mm) between flute and spindle nose for a tool.
    /// </summary>
    [HttpPut("{id}/preserved-distance")]
    public ActionResult SetPreservedDistance(int id, [FromBody] double value)
    {
        try
        {
            var tool = GetMillingTool(id);
            if (tool is null) return NotFound(ApiError.ToolNotFound(id));
            tool.PreservedDistanceBetweenFluteAndSpindleNose_mm = value;
            // Both values are read back after the assignment, so the response shows what the tool
            // holds now, including the exposed height.
            return Ok(new { tool.PreservedDistanceBetweenFluteAndSpindleNose_mm, tool.ExposedCutterHeight_mm });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to set preserved distance for tool {Id}", id);
            return StatusCode(500, ex.Message);
        }
    }

    // ========== Function Actions ==========

    [HttpPost("Initialize")]
    [AllowWhilePlayerLocked]
    public ActionResult Initialize([FromQuery] string? sessionKey = null, [FromQuery] int? selectedToolId = null)
    {
        try
        {
            var projService = LocalProjectService;
            var project = projService?.MachiningProject;
            // The project is captured once here and compared again below. A swap between the two
            // reads cancels the request.
            if (project is null) return NotFound(ApiError.NoProjectLoaded());
            // A project without a tool house gets a new, empty one, which is assigned to the
            // project before the session registers it.
            var toolHouse = project.MachiningToolHouse ??= new MachiningToolHouse();
            // Without a session key, a fresh GUID string is used. For "abc" the keys become
            // "abc-ToolHouse", "abc-Tool", "abc-Cutter" and "abc-Holder".
            sessionKey ??= Guid.NewGuid().ToString();
            string toolHouseKey = sessionKey + "-ToolHouse";
            // Drop the request if the project was swapped meanwhile.
            if (!ReferenceEquals(projService!.MachiningProject, project))
                return NotFound(ApiError.NoProjectLoaded());
            // Registers the project's live tool house object under the session, not a copy.
            IndexService[toolHouseKey] = toolHouse;
            string toolKey = sessionKey + "-Tool";
            string cutterKey = sessionKey + "-Cutter";
            string holderKey = sessionKey + "-Holder";
            MillingTool? selectedTool = null;
            // A missing id, an id not in the pool or a non-milling entry all leave selectedTool
            // null.
            if (selectedToolId is int targetToolId
                && toolHouse.TryGetValue(targetToolId, out var targetObj))
            {
                selectedTool = targetObj as MillingTool;
            }
            if (selectedTool is not null)
            {
                IndexService[toolKey] = selectedTool;
                // A null cutter or holder removes its key instead of leaving it pointing at a
                // previously selected tool's part.
                if (selectedTool.Cutter is not null)
                    IndexService[cutterKey] = selectedTool.Cutter;
                else
                    IndexService.TryRemove(cutterKey, out _);

                if (selectedTool.Holder is not null)
                    IndexService[holderKey] = selectedTool.Holder;
                else
                    IndexService.TryRemove(holderKey, out _);
            }
            else
            {
                // Without a selection, all three per-tool keys of this session are cleared, so
                // stale entries from an earlier selection do not survive.
                IndexService.TryRemove(toolKey, out _);
                IndexService.TryRemove(cutterKey, out _);
                IndexService.TryRemove(holderKey, out _);
            }

            // SelectedToolId echoes the request even when no tool matched. HasSelectedTool tells
            // the client whether one did.
            return Ok(new
            {
                SessionKey = sessionKey,
                ToolHouseKey = toolHouseKey,
                ToolKey = toolKey,
                CutterKey = cutterKey,
                HolderKey = holderKey,
                SelectedToolId = selectedToolId,
                HasSelectedTool = selectedTool is not null,
                HasSelectedCutter = selectedTool?.Cutter is not null,
                HasSelectedHolder = selectedTool?.Holder is not null,
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to initialize tool house");
            return StatusCode(500, ex.Message);
        }
    }

    [HttpPost("Update")]
    public ActionResult Update([FromQuery] string toolHouseKey)
    {
        // Runs outside any try block, so an exception here reaches the framework's handling
        // instead of becoming this controller's 500 response.
        var projService = LocalProjectService;
        var project = projService?.MachiningProject;
        if (project is null) return NotFound(ApiError.NoProjectLoaded());
        if (string.IsNullOrEmpty(toolHouseKey))
            return BadRequest("toolHouseKey is required");

        if (!IndexService.TryGetValue(toolHouseKey, out var obj))
            return NotFound($"Key '{toolHouseKey}' not found");
        // A key that exists but holds another type gives 409 and names the type that was found.
        if (obj is not MachiningToolHouse toolHouse)
            return Conflict($"Key '{toolHouseKey}' is not a MachiningToolHouse (got {obj?.GetType()?.Name})");

        // If the project changed, drop this update rather than projecting a
        // session built against the previous project.
        if (!ReferenceEquals(projService!.MachiningProject, project))
            return NotFound(ApiError.NoProjectLoaded());
        // Installs the session's tool house object as the project's own and then notifies
        // listeners. The reference check just above keeps the installed object tied to the project
        // read at the start.
        project.MachiningToolHouse = toolHouse;
        projService.NotifyToolHouseChanged();
        return Ok();
    }

    [HttpPost("SelectTool")]
    [AllowWhilePlayerLocked]
    public ActionResult SelectTool([FromQuery] string sessionKey, [FromQuery] int toolId)
    {
        if (string.IsNullOrEmpty(sessionKey))
            return BadRequest("sessionKey is required");

        // The tool is looked up in the current project's tool house, not in the tool house
        // registered under the session.
        var tool = GetMillingTool(toolId);
        if (tool is null) return NotFound(ApiError.ToolNotFound(toolId));

        // Uses the same suffixes as Initialize but leaves the session's tool house key untouched.
        string toolKey = sessionKey + "-Tool";
        string cutterKey = sessionKey + "-Cutter";
        string holderKey = sessionKey + "-Holder";

        // Point the session's tool, cutter and holder keys at the selected tool's members.
        IndexService[toolKey] = tool;
        // A null cutter or holder removes its key, as Initialize does, so it never refers to the
        // previous tool's part.
        if (tool.Cutter is not null) IndexService[cutterKey] = tool.Cutter;
        else IndexService.TryRemove(cutterKey, out _);
        if (tool.Holder is not null) IndexService[holderKey] = tool.Holder;
        else IndexService.TryRemove(holderKey, out _);

        return Ok(new
        {
            SelectedToolId = toolId,
            HasCutter = tool.Cutter is not null,
            CutterType = tool.Cutter?.GetType().Name,
            HasHolder = tool.Holder is not null,
            HolderType = tool.Holder?.GetType().Name,
            tool.Note,
            tool.AbstractNote,
            tool.ExposedCutterHeight_mm,
            tool.PreservedDistanceBetweenFluteAndSpindleNose_mm,
            tool.SetupAngle_deg,
        });
    }

    /// <summary>
    /// Create a new tool with a stick milling cutter and register it.
    /// Returns the new tool ID.
    /// </summary>
    [HttpPost("CreateTool")]
    public ActionResult CreateTool()
    {
        try
        {
            if (ToolHouse is null) return NotFound("No tool house available");
            // The tool house chooses the new key, and the response returns it.
            var kv = ToolHouse.CreateStickMillingTool();
            Logger.LogInformation("Created new tool ID={Id}", kv.Key);
            return Ok(new { ToolId = kv.Key });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to create tool");
            return StatusCode(500, ex.Message);
        }
    }

    /// <summary>
    /// Duplicate an existing tool and register the copy under a fresh
    /// (unoccupied) ID. Returns the new tool ID.
    /// </summary>
    [HttpPost("DuplicateTool")]
    public ActionResult DuplicateTool([FromQuery] int toolId)
    {
        try
        {
            if (ToolHouse is null) return NotFound("No tool house available");
            if (!ToolHouse.TryGetValue(toolId, out var src)) return NotFound(ApiError.ToolNotFound(toolId));

            // The cast throws when the entry does not implement IDuplicate, which lands in the
            // catch as a 500. A result that is not an IMachiningTool also gives 500.
            var copy = ((IDuplicate)src).Duplicate() as IMachiningTool;
            if (copy is null) return StatusCode(500, "Duplicate returned null");

            // Pick the smallest unoccupied key above both the source id and the existing max.
            int existingMax = ToolHouse.Keys.Any() ? ToolHouse.Keys.Max() : 0;
            // The candidate is above both the source id and every key in the pool. With keys {1,
            // 3, 7} and toolId 3, the candidate is max(4, 8), which is 8. With keys {1, 3} it is
            // 4.
            int candidate = Math.Max(toolId + 1, existingMax + 1);
            while (ToolHouse.ContainsKey(candidate)) candidate++;

            ToolHouse.Add(candidate, copy);
            LocalProjectService?.NotifyToolHouseChanged();
            Logger.LogInformation("Duplicated tool {Source} -> {New}", toolId, candidate);
            return Ok(new { ToolId = candidate });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to duplicate tool {Id}", toolId);
            // Unlike the other actions, the error text passes through Roots.ScrubAbsolutePaths
            // before it is returned.
            return StatusCode(500, Roots.ScrubAbsolutePaths(ex.Message));
        }
    }

    /// <summary>
    /// Delete a tool from the pool (by ID).
    /// </summary>
    [HttpDelete("DeleteTool")]
    public ActionResult DeleteTool([FromQuery] int toolId)
    {
        try
        {
            if (ToolHouse is null) return NotFound("No tool house available");
            // An absent id gives 404, so removal and notification happen only for a tool that
            // exists.
            if (!ToolHouse.ContainsKey(toolId)) return NotFound(ApiError.ToolNotFound(toolId));

            ToolHouse.Remove(toolId);
            LocalProjectService?.NotifyToolHouseChanged();
            Logger.LogInformation("Deleted tool {Id}", toolId);
            return Ok();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to delete tool {Id}", toolId);
            return StatusCode(500, ex.Message);
        }
    }

    /// <summary>
    /// Rename (re-key) a tool's ID. Fails with 409 if the target ID is
    /// already taken.
    /// </summary>
    [HttpPost("RenameTool")]
    public ActionResult RenameTool([FromQuery] int toolId, [FromQuery] int newId)
    {
        try
        {
            if (ToolHouse is null) return NotFound("No tool house available");
            if (!ToolHouse.TryGetValue(toolId, out var mt)) return NotFound(ApiError.ToolNotFound(toolId));
            // Renaming a tool to its own id succeeds without a change and without notifying.
            if (newId == toolId) return Ok();
            // The conflict check comes before the removal, so a refused rename leaves the pool
            // exactly as it was.
            if (ToolHouse.ContainsKey(newId))
                return Conflict($"Tool ID={newId} already exists");

            // The same tool instance moves to the new key. Only its id changes.
            ToolHouse.Remove(toolId);
            ToolHouse[newId] = mt;
            LocalProjectService?.NotifyToolHouseChanged();
            Logger.LogInformation("Renamed tool {Old} -> {New}", toolId, newId);
            return Ok();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to rename tool {Old}->{New}", toolId, newId);
            return StatusCode(500, ex.Message);
        }
    }

    [HttpPost("SetHolderType")]
    public ActionResult SetHolderType([FromQuery] int toolId,
        [FromQuery] string holderType, [FromQuery] string? sessionKey = null)
    {
        try
        {
            var mt = GetMillingTool(toolId);
            if (mt is null) return NotFound(ApiError.ToolNotFound(toolId));

            // A null type counts as "none". Input is trimmed and lower-cased, so "
            // CylindroidHolder " matches the cylindroid case.
            switch ((holderType ?? "none").Trim().ToLowerInvariant())
            {
                case "none":
                case "":
                    mt.Holder = null;
                    mt.HolderFile = null;
                    break;
                case "cylindroid":
                case "cylindroidholder":
                    // When the tool already has a holder of the requested type, that holder and
                    // its HolderFile are kept. Only a real type change replaces the holder and
                    // clears the file.
                    if (mt.Holder is not CylindroidHolder)
                    {
                        mt.Holder = new CylindroidHolder();
                        mt.HolderFile = null;
                    }
                    break;
                case "freeform":
                case "freeformholder":
                    if (mt.Holder is not FreeformHolder)
                    {
                        mt.Holder = new FreeformHolder();
                        mt.HolderFile = null;
                    }
                    break;
                default:
                    // An unknown type is rejected before any field is touched.
                    return BadRequest("Unsupported holder type: " + holderType);
            }

            // The session's holder key is refreshed only when a session key is given. Otherwise
            // the index is left untouched.
            if (!string.IsNullOrEmpty(sessionKey))
            {
                string holderKey = sessionKey + "-Holder";
                if (mt.Holder is not null)
                {
                    IndexService[holderKey] = mt.Holder;
                }
                else
                {
                    IndexService.TryRemove(holderKey, out _);
                }
            }

            return Ok(new
            {
                HolderType = mt.Holder?.GetType().Name ?? "None",
                AbstractNote = ((IAbstractNote?)mt.Holder)?.AbstractNote,
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to set holder type for tool {Id}", toolId);
            return StatusCode(500, ex.Message);
        }
    }

    [HttpGet("GetHolder")]
    public ActionResult GetHolder([FromQuery] int toolId)
    {
        try
        {
            var mt = GetMillingTool(toolId);
            if (mt is null) return NotFound(ApiError.ToolNotFound(toolId));

            return Ok(new
            {
                HolderType = mt.Holder?.GetType().Name ?? "None",
                AbstractNote = ((IAbstractNote?)mt.Holder)?.AbstractNote,
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to get holder for tool {Id}", toolId);
            return StatusCode(500, ex.Message);
        }
    }

    /// <summary>
    /// Read a tool's observation configuration.
    /// </summary>
    [HttpGet("{id}/observation")]
    public ActionResult GetObservation(int id)
    {
        try
        {
            var mt = GetMillingTool(id);
            if (mt is null) return NotFound(ApiError.ToolNotFound(id));

            DateTime? zeroDate = null;
            // A date is reported only alongside a finite azimuth.
            if (double.IsFinite(mt.HolderZeroAzimuth_deg) && mt.HolderZeroAzimuthDate is { } d)
            {
                // A local time is converted to UTC. An unspecified or UTC value is only relabelled
                // as UTC, so its clock value is kept unchanged.
                zeroDate = (d.Kind == DateTimeKind.Local ? d.ToUniversalTime()
                    : DateTime.SpecifyKind(d, DateTimeKind.Utc));
            }

            return Ok(new
            {
                Reference = mt.ObservationAnchorReference.ToString(),
                RelativeHeight_mm = mt.RelativeHeightFromObservationAnchor_mm,
                CutterChannels = Enum.GetNames<MillingToolAnchorReference>(),
                HolderChannels = HolderChannels.Where(c => mt.ObservationChannels.HasFlag(c.flag)).Select(c => c.name).ToArray(),
                AllHolderChannels = HolderChannels.Select(c => c.name).ToArray(),
                MzChannelLead_ms = Finite(mt.MzChannelLead_ms),
                SmartHolderId = mt.SmartHolderId,
                HolderZeroAzimuth_deg = Finite(mt.HolderZeroAzimuth_deg),
                HolderZeroAzimuthDate = zeroDate,
                HolderZeroAzimuthStand = double.IsFinite(mt.HolderZeroAzimuth_deg) ? mt.HolderZeroAzimuthStand ?? "" : "",
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to get observation for tool {Id}", id);
            return StatusCode(500, ex.Message);
        }
    }

    /// <summary>
    /// Write a tool's observation configuration. Every field is optional.
    /// </summary>
    [HttpPut("{id}/observation")]
    public ActionResult SetObservation(int id, [FromBody] ObservationDto dto)
    {
        try
        {
            var tool = GetMillingTool(id);
            if (tool is null) return NotFound(ApiError.ToolNotFound(id));

            // A null Channels list leaves the tool's channels alone, while an empty list sets them
            // to None. For example, ["mz", "MX"] gives HolderMz | HolderMx.
            SampleFlag? flags = null;
            if (dto.Channels is not null)
            {
                var combined = SampleFlag.None;
                foreach (var name in dto.Channels)
                {
                    int ci = Array.FindIndex(HolderChannels,
                        c => string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase));
                    // Every rejection in this method happens before the first write, at the
                    // Reference assignment, so a 400 leaves the tool unchanged.
                    if (ci < 0) return BadRequest("Invalid channel: " + name);
                    combined |= HolderChannels[ci].flag;
                }
                flags = combined;
            }

            if (dto.MzChannelLead_ms is { } mzLead && !double.IsFinite(mzLead))
                return BadRequest(FormattableString.Invariant($"MzChannelLead_ms must be a finite number of milliseconds; got {mzLead}."));
            if (dto.RelativeHeight_mm is { } rel && !double.IsFinite(rel))
                return BadRequest(FormattableString.Invariant($"RelativeHeight_mm must be a finite number of millimetres; got {rel}."));
            if (dto.HolderZeroAzimuth_deg is { } zeroAz && !double.IsFinite(zeroAz))
                return BadRequest(FormattableString.Invariant($"HolderZeroAzimuth_deg must be a finite number of degrees; got {zeroAz}."));
            // A request may either set the zero azimuth or clear it, but not both at once.
            if (dto.HolderZeroAzimuth_deg is not null && dto.ClearHolderZeroAzimuth == true)
                return BadRequest("HolderZeroAzimuth_deg and ClearHolderZeroAzimuth were both given: give a place, or clear it.");
            if (!string.IsNullOrEmpty(dto.Reference))
            {
                if (!Enum.TryParse<MillingToolAnchorReference>(dto.Reference, ignoreCase: true, out var parsed))
                    return BadRequest("Invalid reference: " + dto.Reference);
                tool.ObservationAnchorReference = parsed;
            }
            if (dto.RelativeHeight_mm is not null)
                tool.RelativeHeightFromObservationAnchor_mm = dto.RelativeHeight_mm.Value;
            if (flags is not null) tool.ObservationChannels = flags.Value;
            if (dto.MzChannelLead_ms is not null)
                tool.MzChannelLead_ms = dto.MzChannelLead_ms.Value;
            if (dto.SmartHolderId is not null)
                tool.SmartHolderId = dto.SmartHolderId;

            // Clearing stores NaN, which GetObservation reports as a null azimuth, a null date and
            // an empty stand.
            if (dto.ClearHolderZeroAzimuth == true)
            {
                tool.HolderZeroAzimuth_deg = double.NaN;
                tool.HolderZeroAzimuthDate = null;
                tool.HolderZeroAzimuthStand = "";
            }
            else if (dto.HolderZeroAzimuth_deg is { } requestedHolderZero)
            {
                // The requested angle is folded first. For example, 190 becomes 10, and if the
                // tool already holds 10, its date and stand are kept. Any other value resets them.
                double foldedHolderZero = FoldHalfTurn(requestedHolderZero);
                if (!foldedHolderZero.Equals(tool.HolderZeroAzimuth_deg))
                {
                    tool.HolderZeroAzimuth_deg = foldedHolderZero;
                    tool.HolderZeroAzimuthDate = null;
                    tool.HolderZeroAzimuthStand = "";
                }
            }

            // Runs after every write, so values derived from the old observation settings are not
            // reused.
            tool.ClearCache();
            Logger.LogDebug("Set observation for tool {Id}: ref={Ref} relH={Rel} channels={Channels} mzLead={MzLead} holder={HolderId} zero={Zero} zeroDate={ZeroDate} zeroStand={ZeroStand}",
                id, tool.ObservationAnchorReference, tool.RelativeHeightFromObservationAnchor_mm,
                tool.ObservationChannels, tool.MzChannelLead_ms, tool.SmartHolderId,
                tool.HolderZeroAzimuth_deg, tool.HolderZeroAzimuthDate, tool.HolderZeroAzimuthStand);
            return Ok();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to set observation for tool {Id}", id);
            return StatusCode(500, ex.Message);
        }
    }

    /// <summary>
    /// Maps channel names to holder flags. The order here sets the order of names in
    /// GetObservation, and SetObservation matches the names case-insensitively.
    /// </summary>
    private static readonly (string name, SampleFlag flag)[] HolderChannels =
    {
        ("Mx", SampleFlag.HolderMx),
        ("My", SampleFlag.HolderMy),
        ("Mz", SampleFlag.HolderMz),
    };

    /// <summary>
    /// Clear cached geometry on a tool and its holder.
    /// </summary>
    [HttpPost("ClearToolCache")]
    public ActionResult ClearToolCache([FromQuery] int toolId)
    {
        try
        {
            var mt = GetMillingTool(toolId);
            if (mt is null) return NotFound(ApiError.ToolNotFound(toolId));

            // The holder's cache is cleared only when the holder implements IClearCache. A missing
            // holder or another holder type is skipped.
            mt.ClearCache();
            (mt.Holder as IClearCache)?.ClearCache();

            return Ok();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to clear tool cache {Id}", toolId);
            return StatusCode(500, ex.Message);
        }
    }
}
