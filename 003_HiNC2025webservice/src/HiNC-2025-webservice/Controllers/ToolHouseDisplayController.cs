/*
 * Exposes POST endpoints that set up and adjust a server-side milling tool editor displayee
 * attached to the rendering engine of one rendering connection. InitializeDisplay must run first:
 * it reuses or creates the displayee, attaches it to the engine and registers it with
 * RenderingService. Every other endpoint finds the displayee through TryGetDisplayee and returns
 * 404 until that has happened. Tool selection resolves a tool from the local project's tool house
 * and swaps the displayee's getter, while the flag and mode endpoints share validation, lookup and
 * error handling through SetDisplayeeFlag.
 */
using System;
using Hi.Disp;
using Hi.Milling.Cutters;
using Hi.Milling.MillingTools;
using Hi.MachiningProcs;
using Hi.NcMech.Solids;
using SyleMex_webservice.Disp;
using SyleMex_webservice.Environments;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace SyleMex_webservice.Mech
{
	/// <summary>
	/// Headless tool-house display endpoints.
	/// Drives a server-side <see cref="MillingToolEditorDisplayee"/> for the tool selected
	/// from the project's tool house.
	/// </summary>
	[ApiController]
	[Route("api/mech/tool-house-display")]
	public class ToolHouseDisplayController : ControllerBase
	{
		private ILogger<ToolHouseDisplayController> Logger { get; }
		private IProjectService ProjectService { get; }
		/// <summary>
		/// Re-evaluated on every access; it yields null when ProjectService is null or returns no
		/// local service.
		/// </summary>
		private LocalProjectService? LocalProjectService => ProjectService?.GetLocalProjectService();

		private RenderingService RenderingService { get; }
		private IHubContext<RenderingHub> HubContext { get; }
		private UserService AppService { get; }

		public ToolHouseDisplayController(
			IProjectService projectService,
			RenderingService renderingService,
			IHubContext<RenderingHub> hubContext,
			UserService appService,
			ILogger<ToolHouseDisplayController> logger)
		{
			ProjectService = projectService;
			RenderingService = renderingService;
			HubContext = hubContext;
			AppService = appService;
			Logger = logger;
		}

		[HttpPost("initialize/{renderingConnectionId}")]
		public IActionResult InitializeDisplay(string renderingConnectionId)
		{
			if (string.IsNullOrEmpty(renderingConnectionId))
			{
				return BadRequest("Connection ID is required");
			}
			try
			{
				var engine = RenderingService.GetEngine(renderingConnectionId);
				if (engine is null)
					return NotFound("Display engine not found (rendering connection not established)");

				// An existing displayee of the right type is kept, so a repeated initialize keeps
				// its tool getter and holder settings, though the two Show flags below are reset
				// to true.
				var displayee = engine.Displayee as MillingToolEditorDisplayee
					?? new MillingToolEditorDisplayee();

				displayee.ShowCutter = true;
				displayee.ShowHolder = true;
				// Without physics the cutter is forced to cylinder shapes; with physics the
				// current shape mode is left unchanged.
				if (!AppService.EnablePhysics)
					displayee.MillingCutterEditorDisplayee.ShapeMode = MillingCutterEditorDisplayee.ShapeModeEnum.CYLINDERS;

				// Assigns only when a new displayee was created above.
				if (!ReferenceEquals(engine.Displayee, displayee))
					engine.Displayee = displayee;

				RenderingService.AdoptDisplayee(renderingConnectionId, displayee);
				engine.SetViewToIsometricView();
				// Echoes the resulting state so the client can sync its controls with what the
				// server will render.
				return Ok(new
				{
					success = true,
					showCutter = displayee.ShowCutter,
					showHolder = displayee.ShowHolder,
					cutterShapeMode = displayee.MillingCutterEditorDisplayee.ShapeMode.ToString(),
					holderRenderingMode = displayee.HolderEditorDisplayee.RenderingMode.ToString(),
					holderShowGeomAnchor = displayee.HolderEditorDisplayee.ShowGeomAnchor,
					holderShowSpindleMount = displayee.HolderEditorDisplayee.ShowSpindleMount,
					holderShowCutterMount = displayee.HolderEditorDisplayee.ShowCutterMount,
					enablePhysics = AppService.EnablePhysics,
				});
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "Failed to initialize tool-house display");
				// Every exception becomes a 400 carrying the exception message rather than a 500.
				return BadRequest($"Failed to initialize display: {ex.Message}");
			}
		}

		[HttpPost("select-tool/{renderingConnectionId}")]
		public IActionResult SetSelectedTool(string renderingConnectionId, [FromBody] int toolId)
		{
			if (string.IsNullOrEmpty(renderingConnectionId))
			{
				return BadRequest("Connection ID is required");
			}
			try
			{
				if (!TryGetDisplayee(renderingConnectionId, out var displayee, out var error))
					return error!;

				var toolHouse = LocalProjectService?.MachiningToolHouse;
				MillingTool? millingTool = null;
				// A toolId of zero or below, an id missing from the tool house, a missing tool
				// house, or an entry that is not a MillingTool all leave millingTool null. For
				// example, toolId 0 selects no tool.
				if (toolId > 0 && toolHouse is not null && toolHouse.TryGetValue(toolId, out var t))
					millingTool = t as MillingTool;

				// Returns applied=false without touching the view when a getter is already set and
				// MillingTool is the same instance. When no getter is set yet, even a null tool is
				// applied.
				if (displayee!.MillingToolGetter != null && ReferenceEquals(displayee.MillingTool, millingTool))
					return Ok(new { success = true, toolId, applied = false });

				// The lambda captures this resolved instance, so replacing the entry in the tool
				// house later does not change what is shown until the tool is selected again.
				displayee.MillingToolGetter = () => millingTool;
				// Clears the cache after the getter changes so the next render works from the
				// newly selected tool.
				displayee.ClearCache();
				// The null-conditional skips the view reset when the engine has gone away since
				// the lookup.
				RenderingService.GetEngine(renderingConnectionId)?.SetViewToHomeView();

				return Ok(new { success = true, toolId, applied = true });
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "Failed to select tool {Id} for display", toolId);
				return BadRequest($"Failed to select tool: {ex.Message}");
			}
		}

		[HttpPost("clear-cache/{renderingConnectionId}")]
		public IActionResult ClearCache(string renderingConnectionId, [FromQuery] bool home = false)
		{
			if (string.IsNullOrEmpty(renderingConnectionId))
			{
				return BadRequest("Connection ID is required");
			}
			try
			{
				if (!TryGetDisplayee(renderingConnectionId, out var displayee, out var error))
					return error!;
				displayee!.ClearCache();
				if (home)
				{
					RenderingService.GetEngine(renderingConnectionId)?.SetViewToHomeView();
				}
				return Ok(new { success = true });
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "Failed to clear tool-house display cache");
				return BadRequest($"Failed to clear cache: {ex.Message}");
			}
		}

		[HttpPost("show-cutter/{renderingConnectionId}")]
		public IActionResult SetShowCutter(string renderingConnectionId, [FromBody] bool value)
		{
			return SetDisplayeeFlag(renderingConnectionId, d => d.ShowCutter = value);
		}

		[HttpPost("show-holder/{renderingConnectionId}")]
		public IActionResult SetShowHolder(string renderingConnectionId, [FromBody] bool value)
		{
			return SetDisplayeeFlag(renderingConnectionId, d => d.ShowHolder = value);
		}

		[HttpPost("show-geom-anchor/{renderingConnectionId}")]
		public IActionResult SetShowGeomAnchor(string renderingConnectionId, [FromBody] bool value)
		{
			return SetDisplayeeFlag(renderingConnectionId, d => d.HolderEditorDisplayee.ShowGeomAnchor = value);
		}

		[HttpPost("show-spindle-mount/{renderingConnectionId}")]
		public IActionResult SetShowSpindleMount(string renderingConnectionId, [FromBody] bool value)
		{
			return SetDisplayeeFlag(renderingConnectionId, d => d.HolderEditorDisplayee.ShowSpindleMount = value);
		}

		[HttpPost("show-cutter-mount/{renderingConnectionId}")]
		public IActionResult SetShowCutterMount(string renderingConnectionId, [FromBody] bool value)
		{
			return SetDisplayeeFlag(renderingConnectionId, d => d.HolderEditorDisplayee.ShowCutterMount = value);
		}

		[HttpPost("holder-rendering-mode/{renderingConnectionId}")]
		public IActionResult SetHolderRenderingMode(string renderingConnectionId, [FromBody] string mode)
		{
			// The mode is checked before the connection, so a bad mode yields 400 even for an
			// unknown connection.
			if (string.IsNullOrEmpty(mode))
				return BadRequest("Rendering mode is required");
			// Parsing ignores case; Enum.TryParse also accepts numeric strings.
			if (!Enum.TryParse<Solid.RenderingModeEnum>(mode, ignoreCase: true, out var rm))
				return BadRequest($"Invalid rendering mode: {mode}");
			return SetDisplayeeFlag(renderingConnectionId, d => d.HolderEditorDisplayee.RenderingMode = rm);
		}

		[HttpPost("cutter-shape-mode/{renderingConnectionId}")]
		public IActionResult SetCutterShapeMode(string renderingConnectionId, [FromBody] string mode)
		{
			if (string.IsNullOrEmpty(mode))
				return BadRequest("Shape mode is required");
			if (!Enum.TryParse<MillingCutterEditorDisplayee.ShapeModeEnum>(mode, ignoreCase: true, out var sm))
				return BadRequest($"Invalid cutter shape mode: {mode}");
			return SetDisplayeeFlag(renderingConnectionId, d => d.MillingCutterEditorDisplayee.ShapeMode = sm);
		}

		/// <summary>
		/// Shared path for the flag and mode setters: it validates the id, looks up the displayee
		/// and runs the given setter.
		/// </summary>
		private IActionResult SetDisplayeeFlag(
			string renderingConnectionId,
			Action<MillingToolEditorDisplayee> apply)
		{
			if (string.IsNullOrEmpty(renderingConnectionId))
				return BadRequest("Connection ID is required");
			try
			{
				if (!TryGetDisplayee(renderingConnectionId, out var displayee, out var error))
					return error!;
				// Runs inside the try, so an exception thrown by a setter becomes a 400.
				apply(displayee!);
				return Ok(new { success = true });
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "Failed to update tool-house display flag");
				return BadRequest($"Failed to update flag: {ex.Message}");
			}
		}

		/// <summary>
		/// Fails both when no engine exists for the id and when the engine holds a displayee of
		/// another type, which is the case before InitializeDisplay has run.
		/// </summary>
		private bool TryGetDisplayee(
			string renderingConnectionId,
			out MillingToolEditorDisplayee? displayee,
			out IActionResult? error)
		{
			// Both out parameters must be assigned on every path, including the failure path.
			displayee = null;
			error = null;
			var engine = RenderingService.GetEngine(renderingConnectionId);
			if (engine?.Displayee is not MillingToolEditorDisplayee d)
			{
				error = NotFound("Display engine not found or not initialized");
				return false;
			}
			displayee = d;
			return true;
		}
	}
}
