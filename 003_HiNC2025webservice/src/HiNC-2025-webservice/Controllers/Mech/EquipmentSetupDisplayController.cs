/*
 * Drives, over HTTP, the equipment-setup view shown on one rendering connection. InitializeDisplay
 * builds an EquipmentSetupDisplayee wired to the local project and the user's display config, then
 * installs it on that connection's engine. The option endpoints find it again through GetDisplayee
 * and answer 404 until initialization has happened. Each option setter passes a property-assigning
 * lambda to SetRenderingMode or SetBoolFlag, which validate input, write into the displayee's
 * Config and save the user config. The controller-coordinate-id pair bypasses the displayee,
 * reading or writing the user config directly without a connection, and failures here return 400
 * rather than 500.
 */
using Hi.Disp;
using Hi.Common.Messages;
using Hi.MachiningProcs;
using SyleMex_webservice.Disp;
using SyleMex_webservice.Environments;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Hi.NcMech.Solids;

namespace SyleMex_webservice.Mech;

/// <summary>
/// SetupEquipment 表示の制御
/// </summary>
[ApiController]
[Route("api/mech/equipment-setup-display")]
public class EquipmentSetupDisplayController : ControllerBase
{
  private ILogger<EquipmentSetupDisplayController> Logger { get; }
  private IProjectService ProjectService { get; }
  /// <summary>
  /// Recomputed from ProjectService on each access, so it reflects the currently loaded project.
  /// </summary>
  private LocalProjectService? LocalProjectService => ProjectService?.GetLocalProjectService();
  private RenderingService RenderingService { get; }
  /// <summary>
  /// Named AppService but typed UserService; it supplies the user config, its saving and the
  /// physics switch.
  /// </summary>
  private UserService AppService { get; }

  public EquipmentSetupDisplayController(
      IProjectService projectService,
      RenderingService renderingService,
      UserService appService,
      ILogger<EquipmentSetupDisplayController> logger)
  {
    ProjectService = projectService;
    RenderingService = renderingService;
    AppService = appService;
    Logger = logger;
  }

  /// <summary>接続 ID から SetupEquipmentDisplayee を取得する。</summary>
  private EquipmentSetupDisplayee? GetDisplayee(string renderingConnectionId)
  {
    // A missing engine and an engine showing some other displayee type both give null, which every
    // caller reports as not initialized.
    var engine = RenderingService.GetEngine(renderingConnectionId);
    return engine?.Displayee as EquipmentSetupDisplayee;
  }

  /// <summary>
  /// EquipmentSetupDisplayee を初期化し、Displayee に登録する。
  /// </summary>
  [HttpPost("initialize/{renderingConnectionId}")]
  public IActionResult InitializeDisplay(string renderingConnectionId)
  {
    // Checked outside the try block, so an empty id returns 400 without logging.
    if (string.IsNullOrEmpty(renderingConnectionId))
      return BadRequest("Connection ID is required");

    try
    {
      // Initialization is refused when the local project service is absent or has no
      // SetupEquipment, although the displayee receives the project service itself rather than the
      // equipment.
      if (LocalProjectService?.SetupEquipment == null)
        return NotFound("No machining equipment available");

      var engine = RenderingService.GetEngine(renderingConnectionId);
      if (engine == null)
        return NotFound("Display engine not found (rendering connection not established)");

      // Displayee progress is routed to this controller's logger; EnablePhysics is a lambda, so
      // AppService.EnablePhysics is read each time it is invoked instead of being fixed at
      // initialization.
      var displayee = new EquipmentSetupDisplayee(
          ActionProgress<object>.FromLogger(Logger))
      {
        LocalProjectService = LocalProjectService,
        Config = AppService.UserConfig.EquipmentSetupDisplayeeConfig,
        EnablePhysics = () => AppService.EnablePhysics,
      };

      // Assigning replaces whatever displayee the engine held, so a repeated initialize swaps in a
      // freshly built instance.
      engine.Displayee = displayee;
      // The view is reset to isometric on every initialization, including repeated ones.
      engine.SetViewToIsometricView();

      return Ok(new
      {
        success = true,
        message = "Equipment setup display initialized",
        renderingConnectionId = renderingConnectionId,
      });
    }
    catch (Exception ex)
    {
      Logger.LogError(ex, "Failed to initialize equipment setup display");
      return BadRequest($"Failed to initialize display: {ex.Message}");
    }
  }

  /// <summary>
  /// 描画オプションの現在値をすべて返す。
  /// </summary>
  [HttpGet("options/{renderingConnectionId}")]
  public IActionResult GetOptions(string renderingConnectionId)
  {
    try
    {
      var displayee = GetDisplayee(renderingConnectionId);
      if (displayee is null)
        return NotFound("Equipment setup displayee not initialized");

      // Rendering modes go out as enum names, the same spelling SetRenderingMode echoes back;
      // every value, controllerCoordinateId included, comes from the displayee's Config, whereas
      // GetControllerCoordinateId reads the user config.
      var cfg = displayee.Config;
      return Ok(new
      {
        fixtureRenderingMode = cfg.FixtureRenderingMode.ToString(),
        rawGeomRenderingMode = cfg.RawGeomRenderingMode.ToString(),
        idealGeomRenderingMode = cfg.IdealGeomRenderingMode.ToString(),
        showMachine = cfg.ShowMachine,
        showTool = cfg.ShowTool,
        showFixtureGeomAnchor = cfg.ShowFixtureGeomAnchor,
        showWorkpieceMount = cfg.ShowWorkpieceMount,
        showTableMount = cfg.ShowTableMount,
        showWorkpieceGeomAnchor = cfg.ShowWorkpieceGeomAnchor,
        showProgramZeroAnchor = cfg.ShowProgramZeroAnchor,
        showMeshedGeom = cfg.ShowMeshedGeom,
        showDimensionBar = cfg.ShowDimensionBar,
        showControllerCoordinate = cfg.ShowControllerCoordinate,
        controllerCoordinateId = cfg.ControllerCoordinateId,
        showRoleAnchors = cfg.ShowRoleAnchors,
      });
    }
    catch (Exception ex)
    {
      Logger.LogError(ex, "GetOptions failed");
      return BadRequest(ex.Message);
    }
  }

  /// <summary>治具レンダリングモードを設定する。</summary>
  [HttpPost("fixture-rendering-mode/{renderingConnectionId}")]
  public IActionResult SetFixtureRenderingMode(string renderingConnectionId, [FromBody] string mode)
    => SetRenderingMode(renderingConnectionId, mode, (d, m) => d.Config.FixtureRenderingMode = m);

  /// <summary>生ジオメトリのレンダリングモードを設定する。</summary>
  [HttpPost("raw-geom-rendering-mode/{renderingConnectionId}")]
  public IActionResult SetRawGeomRenderingMode(string renderingConnectionId, [FromBody] string mode)
    => SetRenderingMode(renderingConnectionId, mode, (d, m) => d.Config.RawGeomRenderingMode = m);

  /// <summary>理想ジオメトリのレンダリングモードを設定する。</summary>
  [HttpPost("ideal-geom-rendering-mode/{renderingConnectionId}")]
  public IActionResult SetIdealGeomRenderingMode(string renderingConnectionId, [FromBody] string mode)
    => SetRenderingMode(renderingConnectionId, mode, (d, m) => d.Config.IdealGeomRenderingMode = m);

  /// <summary>機械本体の表示 ON/OFF を設定する。</summary>
  [HttpPost("show-machine/{renderingConnectionId}")]
  public IActionResult SetShowMachine(string renderingConnectionId, [FromBody] bool value)
    => SetBoolFlag(renderingConnectionId, value, (d, v) => d.Config.ShowMachine = v);

  /// <summary>ツールの表示 ON/OFF を設定する。</summary>
  [HttpPost("show-tool/{renderingConnectionId}")]
  public IActionResult SetShowTool(string renderingConnectionId, [FromBody] bool value)
    => SetBoolFlag(renderingConnectionId, value, (d, v) => d.Config.ShowTool = v);

  /// <summary>寸法バーの表示 ON/OFF を設定する。</summary>
  [HttpPost("show-dimension-bar/{renderingConnectionId}")]
  public IActionResult SetShowDimensionBar(string renderingConnectionId, [FromBody] bool value)
    => SetBoolFlag(renderingConnectionId, value, (d, v) => d.Config.ShowDimensionBar = v);

  /// <summary>治具ジオメトリアンカーの表示 ON/OFF を設定する。</summary>
  [HttpPost("show-fixture-geom-anchor/{renderingConnectionId}")]
  public IActionResult SetShowFixtureGeomAnchor(string renderingConnectionId, [FromBody] bool value)
    => SetBoolFlag(renderingConnectionId, value, (d, v) => d.Config.ShowFixtureGeomAnchor = v);

  /// <summary>ワーク治具マウントの表示 ON/OFF を設定する。</summary>
  [HttpPost("show-workpiece-mount/{renderingConnectionId}")]
  public IActionResult SetShowWorkpieceMount(string renderingConnectionId, [FromBody] bool value)
    => SetBoolFlag(renderingConnectionId, value, (d, v) => d.Config.ShowWorkpieceMount = v);

  /// <summary>テーブル治具マウントの表示 ON/OFF を設定する。</summary>
  [HttpPost("show-table-mount/{renderingConnectionId}")]
  public IActionResult SetShowTableMount(string renderingConnectionId, [FromBody] bool value)
    => SetBoolFlag(renderingConnectionId, value, (d, v) => d.Config.ShowTableMount = v);

  /// <summary>ワーク表現アンカーの表示 ON/OFF を設定する。</summary>
  [HttpPost("show-workpiece-geom-anchor/{renderingConnectionId}")]
  public IActionResult SetShowWorkpieceGeomAnchor(string renderingConnectionId, [FromBody] bool value)
    => SetBoolFlag(renderingConnectionId, value, (d, v) => d.Config.ShowWorkpieceGeomAnchor = v);

  /// <summary>プログラム原点アンカーの表示 ON/OFF を設定する。</summary>
  [HttpPost("show-program-zero-anchor/{renderingConnectionId}")]
  public IActionResult SetShowProgramZeroAnchor(string renderingConnectionId, [FromBody] bool value)
    => SetBoolFlag(renderingConnectionId, value, (d, v) => d.Config.ShowProgramZeroAnchor = v);

  /// <summary>メッシュ化ジオメトリの表示 ON/OFF を設定する。</summary>
  [HttpPost("show-meshed-geom/{renderingConnectionId}")]
  public IActionResult SetShowMeshedGeom(string renderingConnectionId, [FromBody] bool value)
    => SetBoolFlag(renderingConnectionId, value, (d, v) => d.Config.ShowMeshedGeom = v);

  /// <summary>軸オブジェクトアンカーの表示 ON/OFF を設定する。</summary>
  [HttpPost("show-controller-coordinate/{renderingConnectionId}")]
  public IActionResult SetShowControllerCoordinate(string renderingConnectionId, [FromBody] bool value)
    => SetBoolFlag(renderingConnectionId, value, (d, v) => d.Config.ShowControllerCoordinate = v);

  /// <summary>ロールアンカーの表示 ON/OFF を設定する。</summary>
  [HttpPost("show-role-anchors/{renderingConnectionId}")]
  public IActionResult SetShowRoleAnchors(string renderingConnectionId, [FromBody] bool value)
    => SetBoolFlag(renderingConnectionId, value, (d, v) => d.Config.ShowRoleAnchors = v);

  /// <summary>表示する軸オブジェクトの識別子を設定する。</summary>
  [HttpPost("controller-coordinate-id")]
  public IActionResult SetControllerCoordinateId([FromBody] string id)
  {
    // Whitespace-only ids are rejected here, a stricter test than the empty-only check
    // SetRenderingMode applies to its mode string.
    if (string.IsNullOrWhiteSpace(id))
      return BadRequest("Coordinate id is required");

    // No rendering connection is involved: the id is written to the user config whether or not any
    // display has been initialized.
    this.AppService.UserConfig.EquipmentSetupDisplayeeConfig.ControllerCoordinateId = id;
    this.AppService.LooseSaveUserConfig();
    return Ok(new { success = true, id });
  }

  /// <summary>現在の軸オブジェクト識別子を返す。</summary>
  [HttpGet("controller-coordinate-id")]
  public IActionResult GetControllerCoordinateId()
  {
    // Reads the value straight from the user config, the same place SetControllerCoordinateId
    // writes it.
    return Ok(new { id = this.AppService.UserConfig.EquipmentSetupDisplayeeConfig.ControllerCoordinateId });
  }

  // -------------------- ヘルパー --------------------
  private IActionResult SetRenderingMode(
      string renderingConnectionId,
      string mode,
      Action<EquipmentSetupDisplayee, Solid.RenderingModeEnum> assign)
  {
    // Both checks run before the try block and return 400 without logging; the connection id is
    // checked first.
    if (string.IsNullOrEmpty(renderingConnectionId))
      return BadRequest("Connection ID is required");
    if (string.IsNullOrEmpty(mode))
      return BadRequest("Rendering mode is required");

    try
    {
      var displayee = GetDisplayee(renderingConnectionId);
      if (displayee is null)
        return NotFound("Equipment setup displayee not initialized");

      // Parsing ignores case, so a lowercase mode name is accepted, and the reply echoes
      // parsed.ToString() in the enum's own spelling.
      if (!Enum.TryParse<Solid.RenderingModeEnum>(mode, true, out var parsed))
        return BadRequest($"Invalid rendering mode: {mode}");

      // The config is saved only after the assignment succeeds; any early return leaves both the
      // displayee and the saved config untouched.
      assign(displayee, parsed);
      this.AppService.LooseSaveUserConfig();
      return Ok(new { success = true, mode = parsed.ToString() });
    }
    catch (Exception ex)
    {
      Logger.LogError(ex, "Set rendering mode failed");
      return BadRequest(ex.Message);
    }
  }

  /// <summary>
  /// Same flow as SetRenderingMode without parsing: a bool body cannot be invalid, so only the
  /// connection id and the displayee's existence are checked before assign runs and the config is
  /// saved.
  /// </summary>
  private IActionResult SetBoolFlag(
      string renderingConnectionId,
      bool value,
      Action<EquipmentSetupDisplayee, bool> assign)
  {
    if (string.IsNullOrEmpty(renderingConnectionId))
      return BadRequest("Connection ID is required");

    try
    {
      var displayee = GetDisplayee(renderingConnectionId);
      if (displayee is null)
        return NotFound("Equipment setup displayee not initialized");

      assign(displayee, value);
      this.AppService.LooseSaveUserConfig();
      return Ok(new { success = true });
    }
    catch (Exception ex)
    {
      Logger.LogError(ex, "Set bool flag failed");
      return BadRequest(ex.Message);
    }
  }
}
