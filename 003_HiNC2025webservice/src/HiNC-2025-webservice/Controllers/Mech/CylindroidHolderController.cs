/*
 * Serves HTTP POST actions that read and edit the cylindroid holder on a milling tool from the
 * local project's tool house. Every action first resolves the tool through GetMillingTool,
 * answering 404 when it is absent. It then requires the tool's Holder to be a CylindroidHolder,
 * answering 400 otherwise, before touching it. Get can also publish the holder's Cylindroid into
 * the shared IndexService under a key built from a session key, so later requests can reach that
 * object by key. Geometry and resolution edits are followed by ClearCache, and any exception is
 * logged and returned as a 500 with its message.
 */
using Hi.Geom.Resolution;
using Hi.Machining;
using Hi.MachiningProcs;
using Hi.Milling.MillingTools;
using Hi.NcMech.Holders;
using SyleMex_webservice.Common;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace SyleMex_webservice.Mech;

/// <summary>
/// API Controller
/// </summary>
[ApiController]
[Route("api/[controller]")]
[HeldToProjectGeneration]
[RefuseWhilePlayerLocked(PlayerLockedEdit.ToolHouse)]
public class CylindroidHolderController : ControllerBase
{
    /// <summary>
    /// Asset index
    /// </summary>
    private IndexService IndexService { get; }

    /// <summary>
    /// Project service
    /// </summary>
    private IProjectService ProjectService { get; }

    /// <summary>
    /// ローカルのプロジェクトサービスです。
    /// </summary>
    private LocalProjectService? LocalProjectService => ProjectService?.GetLocalProjectService();

    /// <summary>
    /// 工具 House
    /// </summary>
    private MachiningToolHouse? ToolHouse => LocalProjectService?.MachiningToolHouse;

    /// <summary>
    /// Logger
    /// </summary>
    private ILogger<CylindroidHolderController> Logger { get; }

    /// <summary>
    /// LocalProjectService and ToolHouse are expression-bodied, so they are re-derived from
    /// ProjectService on every access and follow the current local project rather than the one
    /// present at construction.
    /// </summary>
    public CylindroidHolderController(
        IndexService indexService,
        IProjectService projectService,
        ILogger<CylindroidHolderController> logger)
    {
        this.IndexService = indexService;
        this.ProjectService = projectService;
        this.Logger = logger;
    }

    /// <summary>
    /// Gets the milling tool or null if not found or wrong type
    /// </summary>
    private MillingTool? GetMillingTool(int id)
    {
        // The null-conditional chain makes ToolHouse null when ProjectService, its local project
        // service or that service's tool house is missing; callers report all of these as 404.
        if (this.ToolHouse == null)
            return null;

        if (!this.ToolHouse.TryGetValue(id, out var tool))
            return null;

        // A tool that exists but is not a MillingTool also comes back null, so callers cannot tell
        // it from an unknown id and report both as tool not found.
        return tool as MillingTool;
    }

    /// <summary>
    /// Gets cylindroid holder data for a tool
    /// </summary>
    [HttpPost("[action]")]
    [AllowWhilePlayerLocked]
    public ActionResult Get(
        [FromQuery] int toolId,
        [FromQuery] string? sessionKey = null)
    {
        try
        {
            var tool = GetMillingTool(toolId);
            if (tool == null)
                return NotFound(ApiError.ToolNotFound(toolId));

            // A null Holder fails this pattern too, so a tool with no holder gets the same 400 as
            // one with another holder type.
            if (tool.Holder is not CylindroidHolder holder)
                return BadRequest($"Tool {toolId} holder is not a CylindroidHolder");

            string? cylindroidKey = null;
            // Without a session key nothing is stored and cylindroidKey is null in the response;
            // with sessionKey "s1" the cylindroid is stored under "s1-HolderCylindroid", and a
            // later call with the same session key assigns to that same key.
            if (!string.IsNullOrEmpty(sessionKey))
            {
                cylindroidKey = $"{sessionKey}-HolderCylindroid";
                this.IndexService[cylindroidKey] = holder.Cylindroid;
            }

            // When the holder has no PolarResolution2d, both fields are sent as 0;
            // SetPolarResolution never stores 0 because it requires both values above zero.
            var res = holder.PolarResolution2d;

            return Ok(new
            {
                holder.Name,
                holder.Note,
                holder.AbstractNote,
                cylindroidKey,
                PolarResolution2d = new
                {
                    LinearResolution_mm = res?.LinearResolution_mm ?? 0,
                    AngleResolution_deg = res?.AngleResolution_deg ?? 0
                }
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to get cylindroid holder for tool {Id}", toolId);
            return StatusCode(500, ex.Message);
        }
    }

    /// <summary>
    /// Re-runs UpdateByCylindroid() and clears cache
    /// </summary>
    [HttpPost("[action]")]
    public ActionResult UpdateGeometryContent([FromQuery] int toolId)
    {
        try
        {
            var tool = GetMillingTool(toolId);
            if (tool == null)
                return NotFound(ApiError.ToolNotFound(toolId));

            if (tool.Holder is not CylindroidHolder holder)
                return BadRequest($"Tool {toolId} holder is not a CylindroidHolder");

            // The holder is rebuilt from its cylindroid and then its cache is cleared;
            // AbstractNote is read after both calls, so the reply describes the updated holder.
            holder.UpdateByCylindroid();
            holder.ClearCache();

            return Ok(new { holder.AbstractNote });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to resync cylindroid holder for tool {Id}", toolId);
            return StatusCode(500, ex.Message);
        }
    }

    /// <summary>
    /// Sets the holder name
    /// </summary>
    [HttpPost("[action]")]
    public ActionResult SetName(
        [FromQuery] int toolId,
        [FromQuery] string? name = null)
    {
        try
        {
            var tool = GetMillingTool(toolId);
            if (tool == null)
                return NotFound(ApiError.ToolNotFound(toolId));

            if (tool.Holder is not CylindroidHolder holder)
                return BadRequest($"Tool {toolId} holder is not a CylindroidHolder");

            // An omitted name arrives as null and is assigned as is; unlike the resolution change,
            // renaming does not clear the cache.
            holder.Name = name;
            return Ok();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to set cylindroid holder name for tool {Id}", toolId);
            return StatusCode(500, ex.Message);
        }
    }

    /// <summary>
    /// Sets the holder note
    /// </summary>
    [HttpPost("[action]")]
    public ActionResult SetNote(
        [FromQuery] int toolId,
        [FromQuery] string? note = null)
    {
        try
        {
            var tool = GetMillingTool(toolId);
            if (tool == null)
                return NotFound(ApiError.ToolNotFound(toolId));

            if (tool.Holder is not CylindroidHolder holder)
                return BadRequest($"Tool {toolId} holder is not a CylindroidHolder");

            // Same rules as SetName: a missing note stores null and no cache is cleared.
            holder.Note = note;
            return Ok();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to set cylindroid holder note for tool {Id}", toolId);
            return StatusCode(500, ex.Message);
        }
    }

    /// <summary>
    /// Sets the polar resolution
    /// </summary>
    [HttpPost("[action]")]
    public ActionResult SetPolarResolution(
        [FromQuery] int toolId,
        [FromQuery] double linear,
        [FromQuery] double angleDeg)
    {
        try
        {
            var tool = GetMillingTool(toolId);
            if (tool == null)
                return NotFound(ApiError.ToolNotFound(toolId));

            if (tool.Holder is not CylindroidHolder holder)
                return BadRequest($"Tool {toolId} holder is not a CylindroidHolder");

            // Range checks run only after the tool and holder checks, so an unknown tool gives 404
            // even when linear is 0; linear 0.5 with angleDeg 0 fails on the second check.
            if (linear <= 0)
                return BadRequest("Linear resolution must be greater than 0");

            if (angleDeg <= 0)
                return BadRequest("Angle resolution must be greater than 0");

            // The holder's resolution object is replaced as a whole rather than edited in place.
            holder.PolarResolution2d = new PolarResolution2d
            {
                LinearResolution_mm = linear,
                AngleResolution_deg = angleDeg
            };
            holder.ClearCache();
            return Ok();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to set cylindroid holder resolution for tool {Id}", toolId);
            return StatusCode(500, ex.Message);
        }
    }
}
