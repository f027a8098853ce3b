using Hi.Geom;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.MachiningProcs;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Fanuc;
using Hi.NcParsers.Dependencys.Generic;
using Hi.NcParsers.Dependencys.Heidenhain;
using Hi.NcParsers.Dependencys.Siemens;
using Hi.NcParsers.Dependencys.Syntec;
using Hi.NcParsers.Keywords.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using SyleMex_webservice.Common;

namespace SyleMex_webservice.Mech
{
    /// <summary>
    /// Read/write access to the project's <b>SoftNcRunner</b> and to the
    /// controller-brand <b>dependency tables</b> it reads at run time —
    /// stroke limits, rapid feedrates, home and tool-change positions,
    /// controller parameters, M-code declarations, work coordinates,
    /// tool offsets, datums, frames and variables.
    ///
    /// <para>Changes are made on the LIVE runner instance obtained from
    /// <see cref="LocalProjectService.SoftNcRunner"/>; the effective
    /// dependency list is obtained FRESH per request, so a brand switch
    /// is always reflected. A table the active runner does not carry is
    /// reported as unavailable, never created.</para>
    /// </summary>
    [ApiController]
    [Route("api/mech/soft-nc-runner")]
    [HeldToProjectGeneration]
    public class SoftNcRunnerController : ControllerBase
    {
        /// <summary>Maximum number of entries of one Siemens indexing position table.</summary>
        private const int IndexingTableCapacity = 60;

        private IndexService IndexService { get; }
        private IProjectService ProjectService { get; }

        /// <summary>
        /// The local project service; null when this host is not the param server.
        /// </summary>
        private LocalProjectService? LocalProjectService => ProjectService?.GetLocalProjectService();

        private Microsoft.Extensions.Logging.ILogger<SoftNcRunnerController> Logger { get; }

        public SoftNcRunnerController(IndexService indexService,
            IProjectService projectService,
            Microsoft.Extensions.Logging.ILogger<SoftNcRunnerController> logger)
        {
            // MVC builds a new controller for each request, so this registration runs on every
            // request.
            Hi.NcParsers.SoftNcRunner.Reg();
            IndexService = indexService;
            ProjectService = projectService;
            Logger = logger;
        }

        /// <summary>The active project's runner suit, null when no project is loaded.</summary>
        private NcRunnerSuit? Suit => LocalProjectService?.MachiningProject?.NcRunnerSuit;

        /// <summary>
        /// The LIVE runner instance held by the local project service.
        /// Null when no project is loaded.
        /// </summary>
        private SoftNcRunner? Runner => LocalProjectService?.SoftNcRunner;

        /// <summary>
        /// Whether the machining session is currently running NC lines
        /// (playing or paused); the runner may not be switched then.
        /// </summary>
        private bool IsRunning => LocalProjectService?.MachiningSession?.IsRunningNcLines ?? false;

        /// <summary>The effective dependency list, obtained FRESH from the live runner.</summary>
        private List<INcDependency> Effective => Runner?.GetEffectiveNcDependencyList() ?? new List<INcDependency>();

        /// <summary>First effective dependency of type <typeparamref name="T"/>, or null.</summary>
        private T? Dep<T>() where T : class => Effective.OfType<T>().FirstOrDefault();

        /// <summary>Active controller brand, "" when unknown.</summary>
        private string Brand => Dep<CncBrandDependency>()?.Brand ?? "";

        private List<AxisDto> Axes()
        {
            // With no axis configuration every per-axis GET returns empty rows, and every per-axis
            // write is refused as having no axes.
            var cfg = Dep<IMachineAxisConfig>();
            if (cfg == null) return new List<AxisDto>();
            return cfg.AxisNames
                .Select(a => new AxisDto { Name = a, IsRotary = cfg.IsRotaryAxis(a) })
                .ToList();
        }

        private SoftNcRunnerDto ToDto()
        {
            bool hasProject = LocalProjectService?.MachiningProject != null;
            var runner = Runner;
            // Without a runner, only HasProject is set and every capability flag stays false.
            if (runner == null)
                return new SoftNcRunnerDto { HasProject = hasProject };

            var deps = Effective;
            // This is the first brand parameter table in the effective list. The capability flags
            // below, and the native prefix, are all decided by its concrete type.
            var table = deps.OfType<ControllerParameterTableBase>().FirstOrDefault();
            var coordinates = deps.OfType<IIsoCoordinateConfig>().FirstOrDefault();
            return new SoftNcRunnerDto
            {
                HasProject = hasProject,
                HasRunner = true,
                Brand = Brand,
                RunnerFile = Suit?.SoftNcRunnerFile ?? "",
                Axes = Axes(),
                WorkCoordinateKind = coordinates switch
                {
                    FanucParameterTable => "fanuc",
                    SyntecParameterTable => "syntec",
                    SiemensFrameTable => "siemens",
                    HeidenhainDatumTable => "heidenhain",
                    null => "none",
                    _ => "generic"
                },
                HasBlockSkip = deps.OfType<IBlockSkipConfig>().Any(),
                HasSubprogramFolders = deps.OfType<SubProgramFolderConfig>().Any(),
                HasRetainedVariables = deps.OfType<RetainedCommonVariableTable>().Any(),
                HasDatums = deps.OfType<HeidenhainDatumTable>().Any(),
                HasFrames = deps.OfType<SiemensFrameTable>().Any(),
                HasSiemensToolOffsets = deps.OfType<SiemensToolOffsetTable>().Any(),
                HasRParameters = deps.OfType<SiemensRParameterTable>().Any(),
                HasIndexingTables = table is SiemensMachineDataTable,
                HasCutterComp = table is FanucParameterTable || table is SyntecParameterTable,
                HasToolAxisDirection = table is HeidenhainParameterTable,
                HasIterationGuards = deps.Any(d =>
                    d is FanucGotoIterationDependency || d is SiemensGotoIterationDependency ||
                    d is HeidenhainGotoIterationDependency),
                HasNativeTable = table != null,
                NativeIdPrefix = table switch
                {
                    FanucParameterTable => "#",
                    SyntecParameterTable => "Pr",
                    SiemensMachineDataTable => "MD",
                    HeidenhainParameterTable => "MP",
                    _ => ""
                },
                HasCannedCycle = deps.OfType<ICannedCycleConfig>().Any()
            };
        }

        /// <summary>Returns the SoftNcRunner-related information for the UI.</summary>
        [HttpGet]
        public IActionResult Get() => Ok(ToDto());

        /// <summary>Obtains the live runner and registers it under a SoftNcRunner key.</summary>
        [HttpPost("initialize")]
        public IActionResult Initialize(string? sessionKey = null)
        {
            if (LocalProjectService?.MachiningProject == null)
                return Ok(new { success = true, hasProject = false, softNcRunnerKey = "", brand = "", runnerFile = "" });

            // A missing session key gets a fresh GUID, so each such call registers under a new
            // key.
            if (sessionKey == null)
                sessionKey = Guid.NewGuid().ToString();

            // For example, sessionKey "abc" gives key "abc-SoftNcRunner". Update looks the runner
            // up by exactly this string.
            var softNcRunnerKey = $"{sessionKey}-SoftNcRunner";
            var runner = Runner;
            // With no live runner, a fresh detached SoftNcRunner is registered instead, so the key
            // always resolves. Reusing a sessionKey overwrites the previous entry under that key.
            IndexService[softNcRunnerKey] = runner ?? new SoftNcRunner();

            return Ok(new
            {
                success = true,
                // false when there is no live runner: the registered runner
                // is then a detached fallback.
                hasProject = runner != null,
                softNcRunnerKey,
                brand = Brand,
                runnerFile = Suit?.SoftNcRunnerFile ?? ""
            });
        }

        /// <summary>
        /// Installs the registered runner as the live runner of the local
        /// project service.
        /// </summary>
        [HttpPost("update")]
        public IActionResult Update(string softNcRunnerKey)
        {
            if (LocalProjectService?.MachiningProject == null)
                return NotFound(ApiError.NoProjectLoaded());

            if (string.IsNullOrEmpty(softNcRunnerKey))
                return BadRequest("softNcRunnerKey is required");

            // Checked before the key lookup, so a running program blocks the switch whatever the
            // key holds.
            if (IsRunning)
                return Conflict("Cannot switch the NC runner while an NC program is playing or paused; stop it, or let it finish first.");

            if (!IndexService.TryGetValue(softNcRunnerKey, out var obj))
                return NotFound($"Key '{softNcRunnerKey}' not found");

            // The index can hold objects of any type under a key, so the type is checked before
            // the runner is installed.
            if (obj is not SoftNcRunner runner)
                return Conflict($"Key '{softNcRunnerKey}' is not a SoftNcRunner (got {obj?.GetType()?.Name})");

            LocalProjectService.SoftNcRunner = runner;
            // Runs after the new runner is live, for the same reason as in SwitchBrand: per-case
            // tables the installed runner no longer reports are dropped.
            SweepOrphanPerCaseTables();
            return Ok(new { success = true, brand = Brand });
        }

        /// <summary>
        /// Switches the controller brand on the live project by installing a
        /// new runner of the wanted brand; optionally carries the
        /// work-coordinate offsets across the switch.
        /// </summary>
        [HttpPost("brand")]
        public IActionResult SwitchBrand([FromBody] BrandSwitchDto dto)
        {
            var localService = LocalProjectService;
            if (localService?.MachiningProject == null)
                return NotFound(ApiError.NoProjectLoaded());

            if (IsRunning)
                return Conflict("Cannot switch the controller brand while an NC program is playing or paused; stop it, or let it finish first.");

            // Brand names match case-sensitively, so "fanuc" is rejected. A null body gives a null
            // brand and returns here, which is why dto! below cannot be null.
            SoftNcRunner? runner = dto?.Brand switch
            {
                "Fanuc" => SoftNcRunner.FanucNcRunner,
                "Siemens" => SoftNcRunner.SiemensNcRunner,
                "Heidenhain" => SoftNcRunner.HeidenhainNcRunner,
                "Syntec" => SoftNcRunner.SyntecNcRunner,
                "Mazak" => SoftNcRunner.MazakNcRunner,
                _ => null
            };
            if (runner == null)
                return BadRequest($"Unknown brand '{dto?.Brand}'");

            // The catch does not restore the previous runner. A failure while copying offsets or
            // sweeping leaves the new brand installed and reports success false with HTTP 200.
            try
            {
                // Capture the outgoing offsets before the swap, then land each
                // on the new runner's provider that declares its id — but never
                // on a provider the old runner already shared.
                var outgoing = WorkCoordinateProviders;
                var copied = dto!.CopyWorkCoordinates ? CaptureWorkCoordinates(outgoing)
                    : new List<(string id, vec3d_t xyz)>();

                // From here on Effective and WorkCoordinateProviders read the new runner. That is
                // why the outgoing list and the copied offsets are taken above this line, and why
                // the target lookup below is taken after it.
                localService.SoftNcRunner = runner;
                if (copied.Count > 0)
                {
                    var incoming = WorkCoordinateProviders;
                    foreach (var (carriedId, carriedXyz) in copied)
                    {
                        var carriedTarget = incoming.FirstOrDefault(p => p.CoordinateIds.Contains(carriedId));
                        // The old provider list was captured before the swap, and this compares by
                        // reference because an interface has no overloaded ==. A provider instance
                        // that both runners share still holds the offset, so it is skipped rather
                        // than written twice.
                        if (carriedTarget != null && !outgoing.Any(o => o == carriedTarget))
                            carriedTarget.SetCoordinateOffset(carriedId, carriedXyz);
                    }
                }

                // This must run after the swap, since the keep set is built from the runner
                // installed at that moment. Swept before the swap, it would keep the old brand's
                // per-case tables and drop the new one's.
                SweepOrphanPerCaseTables();
                return Ok(new { success = true, brand = Brand });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error switching controller brand");
                return Ok(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Drops the per-case dependencies that are no longer part of the
        /// live runner's effective dependency list.
        /// </summary>
        private void SweepOrphanPerCaseTables()
        {
            var suit = Suit;
            // This is a no-op when no project suit, per-case list or live runner exists, so
            // nothing is removed when there is nothing to compare against.
            if (suit?.PerCaseNcDependencyList == null || Runner == null) return;
            // The keep set compares by instance identity. A per-case dependency that is equal by
            // value, but is not the same object the runner returns, is removed; an overridden
            // Equals cannot keep it.
            var keep = new HashSet<INcDependency>(Runner.GetEffectiveNcDependencyList() ?? new List<INcDependency>(),
                ReferenceEqualityComparer.Instance);
            suit.PerCaseNcDependencyList.RemoveAll(d => !keep.Contains(d));
        }

        #region Stroke limits (hard limits per machine axis)

        /// <summary>Every machine axis with its hard limits (null when unset).</summary>
        [HttpGet("machine-limits")]
        public IActionResult GetMachineLimits()
        {
            var cfg = Dep<IStrokeLimitConfig>();
            var rows = Axes().Select(a => new StrokeLimitRowDto
            {
                Axis = a.Name,
                IsRotary = a.IsRotary,
                Positive = cfg?.GetPositiveLimit(a.Name),
                Negative = cfg?.GetNegativeLimit(a.Name)
            }).ToList();
            // Rows are still listed when no limit configuration exists, with both ends null, so
            // the UI can show the axes as unavailable.
            return Ok(new { available = cfg != null, items = rows });
        }

        /// <summary>Writes hard limits of one listed machine axis — only provided ends.</summary>
        [HttpPut("machine-limits/{axis}")]
        public IActionResult SetMachineLimit(string axis, [FromBody] StrokeLimitUpdateDto dto) =>
            WithListedAxis<IStrokeLimitConfig>(axis, _ => Axes(), (cfg, name) =>
            {
                // A null end, or a null body, leaves that limit unchanged; only ends that carry a
                // value are written.
                if (dto?.Positive is double p) cfg.SetPositiveLimit(name, p);
                if (dto?.Negative is double n) cfg.SetNegativeLimit(name, n);
            });

        #endregion

        #region Rapid feedrates (per machine axis, linear / rotary)

        /// <summary>Machine axes with their rapid-feedrate rates.</summary>
        [HttpGet("rapid-feedrates")]
        public IActionResult GetRapidFeedrates()
        {
            var cfg = Dep<IRapidFeedrateConfig>();
            var rows = Axes().Select(a => new RapidRowDto
            {
                Axis = a.Name,
                IsRotary = a.IsRotary,
                Rate = a.IsRotary
                    ? cfg?.GetRotaryAxisRapidRate_degdmin(a.Name) ?? 0 // °/min
                    : cfg?.GetLinearAxisRapidRate_mmdmin(a.Name) ?? 0 // mm/min
            }).ToList();
            return Ok(new { available = cfg != null, items = rows });
        }

        /// <summary>Writes a rapid-feedrate rate of one listed machine axis (by its kind).</summary>
        [HttpPut("rapid-feedrates/{axis}")]
        public IActionResult SetRapidFeedrate(string axis, [FromBody] DoubleValueDto dto) =>
            WithListedAxis<IRapidFeedrateConfig>(axis, _ => Axes(), (cfg, name) =>
            {
                var machine = Dep<IMachineAxisConfig>();
                // Without an IMachineAxisConfig every axis is treated as linear, so the value is
                // stored as mm/min.
                if (machine != null && machine.IsRotaryAxis(name))
                    cfg.SetRotaryAxisRapidRate_degdmin(name, dto.Value);
                else
                    cfg.SetLinearAxisRapidRate_mmdmin(name, dto.Value);
            });

        #endregion

        #region Home positions

        /// <summary>Machine axes with their home positions (null when unset).</summary>
        [HttpGet("home-positions")]
        public IActionResult GetHomePositions()
        {
            var cfg = Dep<IHomeMcConfig>();
            var rows = Axes().Select(a => new HomeRowDto
            {
                Axis = a.Name,
                IsRotary = a.IsRotary,
                Position = cfg?.GetHomePosition(a.Name)
            }).ToList();
            return Ok(new { available = cfg != null, items = rows });
        }

        /// <summary>Writes the home position of one listed machine axis.</summary>
        [HttpPut("home-positions/{axis}")]
        public IActionResult SetHomePosition(string axis, [FromBody] DoubleValueDto dto) =>
            WithListedAxis<IHomeMcConfig>(axis, _ => Axes(), (cfg, name) => cfg.SetHomePosition(name, dto.Value));

        #endregion

        #region Tool change — tooling time + tool-change positions

        /// <summary>
        /// The machine axes; when the machine declares none, the axes the
        /// tooling configuration file holds positions for.
        /// </summary>
        private List<AxisDto> ToolChangeAxes(IToolingMcConfig cfg)
        {
            var axes = Axes();
            // Axes taken from the tooling file are all flagged linear, because that file gives no
            // rotary information.
            if (axes.Count == 0 && cfg is ToolingMcConfig file)
                axes = file.AxisPositions.Keys.Select(a => new AxisDto { Name = a, IsRotary = false }).ToList();
            return axes;
        }

        /// <summary>
        /// The tool-change duration and the tool-change position (or no-move
        /// "stay" marker) of each listed machine axis.
        /// </summary>
        [HttpGet("tool-change")]
        public IActionResult GetToolChange()
        {
            var cfg = Dep<IToolingMcConfig>();
            // cfg may be null here. ToolChangeAxes then falls back to Axes(), because a null never
            // matches the ToolingMcConfig pattern, and each row gets a null Value.
            var rows = ToolChangeAxes(cfg!).Select(a =>
            {
                var v = cfg?.GetToolingPosition(a.Name);
                // An unset axis gives null and is not "stay"; only a stored NaN counts as the
                // no-move marker, and it is reported with a null Value.
                var stay = v.HasValue && double.IsNaN(v.Value);
                return new ToolChangeRowDto { Axis = a.Name, IsRotary = a.IsRotary, Value = stay ? null : v, Stay = stay };
            }).ToList();
            return Ok(new { available = cfg != null, seconds = cfg?.ToolingTime.TotalSeconds ?? 0, items = rows });
        }

        /// <summary>Writes the tool-change duration.</summary>
        [HttpPut("tool-change/tooling-time")]
        public IActionResult SetToolingTime([FromBody] DoubleValueDto dto) =>
            WithDep<IToolingMcConfig>(cfg => cfg.ToolingTime = TimeSpan.FromSeconds(dto.Value));

        /// <summary>Writes the tool-change position, or its no-move ("stay") marker, of one listed machine axis.</summary>
        [HttpPut("tool-change/{axis}")]
        public IActionResult SetToolChangePosition(string axis, [FromBody] ToolChangeUpdateDto dto) =>
            WithListedAxis<IToolingMcConfig>(axis, ToolChangeAxes, (cfg, name) =>
            {
                // Stay wins over any Value in the same body. If neither is given, nothing is
                // written and the call still reports success.
                if (dto.Stay)
                    cfg.SetToolingPosition(name, double.NaN);
                else if (dto.Value is double value)
                    cfg.SetToolingPosition(name, value);
            });

        #endregion

        #region Controller parameters — spindle limit, cutter compensation, iteration guards

        /// <summary>
        /// The brand controller-parameter values: the spindle limit, cutter
        /// compensation type, Heidenhain tool-axis direction and the GOTO /
        /// WHILE-DO iteration caps. A value the active runner does not carry
        /// is null.
        /// </summary>
        [HttpGet("controller-params")]
        public IActionResult GetControllerParams()
        {
            var deps = Effective;
            var cfgTable = deps.OfType<ControllerParameterTableBase>().FirstOrDefault();
            // Only the four brand tables carry a spindle limit; any other parameter table reports
            // null, while available is still true.
            double? spindle = cfgTable switch
            {
                FanucParameterTable f => (double?)f.MaxSpindleSpeed_rpm,
                SyntecParameterTable sy => (double?)sy.MaxSpindleSpeed_rpm,
                SiemensMachineDataTable sm => (double?)sm.MaxSpindleSpeed_rpm,
                HeidenhainParameterTable h => (double?)h.MaxSpindleSpeed_rpm,
                _ => null
            };
            int? cutterComp = cfgTable switch
            {
                FanucParameterTable f => (int?)f.CutterCompType,
                SyntecParameterTable sy => (int?)sy.CutterCompType,
                _ => null
            };
            int? toolAxisDirection = cfgTable is HeidenhainParameterTable hpar
                ? (int?)hpar.ToolAxisDirection
                : null;
            // The `is var` pattern always matches, so the null test alone decides. The first brand
            // present wins, in the order Fanuc, Siemens, Heidenhain, the same order as
            // SetGotoMaxIterations.
            int? gotoMax = deps.OfType<FanucGotoIterationDependency>().FirstOrDefault() is var fg && fg != null ? (int?)fg.MaxIterationsPerTarget
                : deps.OfType<SiemensGotoIterationDependency>().FirstOrDefault() is var sg && sg != null ? (int?)sg.MaxIterationsPerLabel
                : deps.OfType<HeidenhainGotoIterationDependency>().FirstOrDefault() is var hg && hg != null ? (int?)hg.MaxIterationsPerLabel
                : null;
            // Only Fanuc WHILE-DO and Siemens LOOP carry this cap; any other runner reports null.
            int? whileDoMax = deps.OfType<FanucWhileDoIterationDependency>().FirstOrDefault() is var fw && fw != null ? (int?)fw.MaxIterationsPerLoopId
                : deps.OfType<SiemensLoopIterationDependency>().FirstOrDefault() is var sl && sl != null ? (int?)sl.MaxIterationsPerLoop
                : null;
            return Ok(new
            {
                available = cfgTable != null,
                maxSpindleSpeed = spindle,
                cutterCompType = cutterComp,
                toolAxisDirection,
                gotoMaxIterations = gotoMax,
                whileDoMaxIterations = whileDoMax
            });
        }

        /// <summary>Writes the maximum spindle speed on the brand controller-parameter table.</summary>
        [HttpPut("controller-params/max-spindle-speed")]
        public IActionResult SetMaxSpindleSpeed([FromBody] DoubleValueDto dto) =>
            WithDep<ControllerParameterTableBase>(table =>
            {
                switch (table)
                {
                    case FanucParameterTable f: f.MaxSpindleSpeed_rpm = dto.Value; break;
                    case SyntecParameterTable sy: sy.MaxSpindleSpeed_rpm = dto.Value; break;
                    case SiemensMachineDataTable sm: sm.MaxSpindleSpeed_rpm = dto.Value; break;
                    case HeidenhainParameterTable h: h.MaxSpindleSpeed_rpm = dto.Value; break;
                    default: throw new InvalidOperationException("No max-spindle-speed parameter on this brand table");
                }
            });

        /// <summary>Writes the cutter-compensation type on the brand controller-parameter table (Fanuc / Syntec).</summary>
        [HttpPut("controller-params/cutter-comp-type")]
        public IActionResult SetCutterCompType([FromBody] IntValueDto dto) =>
            WithDep<ControllerParameterTableBase>(table =>
            {
                switch (table)
                {
                    // The integer is cast straight to CutterCompensationType as its underlying
                    // value.
                    case FanucParameterTable f: f.CutterCompType = (CutterCompensationType)dto.Value; break;
                    case SyntecParameterTable sy: sy.CutterCompType = (CutterCompensationType)dto.Value; break;
                    default: throw new InvalidOperationException("No cutter-comp parameter on this brand table");
                }
            });

        /// <summary>Writes ToolAxisDirection on the Heidenhain parameter table.</summary>
        [HttpPut("controller-params/tool-axis-direction")]
        public IActionResult SetToolAxisDirection([FromBody] IntValueDto dto) =>
            WithDep<HeidenhainParameterTable>(table => table.ToolAxisDirection = dto.Value);

        /// <summary>
        /// Writes the GOTO iteration cap on whichever brand's iteration
        /// dependency the active list carries (Fanuc, then Siemens, then Heidenhain).
        /// </summary>
        [HttpPut("controller-params/goto-max-iterations")]
        public IActionResult SetGotoMaxIterations([FromBody] IntValueDto dto)
        {
            if (Dep<FanucGotoIterationDependency>() != null)
                return WithDep<FanucGotoIterationDependency>(f => f.MaxIterationsPerTarget = dto.Value);
            if (Dep<SiemensGotoIterationDependency>() != null)
                return WithDep<SiemensGotoIterationDependency>(s => s.MaxIterationsPerLabel = dto.Value);
            // When no GOTO dependency of any brand is present, the error names
            // HeidenhainGotoIterationDependency, because that is the last fallback.
            return WithDep<HeidenhainGotoIterationDependency>(h => h.MaxIterationsPerLabel = dto.Value);
        }

        /// <summary>Writes the WHILE-DO iteration cap (Fanuc WHILE-DO; Siemens LOOP).</summary>
        [HttpPut("controller-params/while-do-max-iterations")]
        public IActionResult SetWhileDoMaxIterations([FromBody] IntValueDto dto)
        {
            // With neither dependency present, the error names SiemensLoopIterationDependency,
            // because the Siemens branch is tried first.
            if (Dep<FanucWhileDoIterationDependency>() == null)
                return WithDep<SiemensLoopIterationDependency>(s => s.MaxIterationsPerLoop = dto.Value);
            return WithDep<FanucWhileDoIterationDependency>(f => f.MaxIterationsPerLoopId = dto.Value);
        }

        #endregion

        #region Declared M-codes

        /// <summary>
        /// The <see cref="ControllerParameterTableBase.ToolWordTriggersChange"/>
        /// flag and the declared M-codes with their effects, sorted by code.
        /// </summary>
        [HttpGet("m-codes")]
        public IActionResult GetMCodeDeclarations()
        {
            var table = Dep<ControllerParameterTableBase>();
            if (table == null) return Ok(new { available = false });
            return Ok(new
            {
                available = true,
                toolWordTriggersChange = table.ToolWordTriggersChange,
                items = table.MCodeDeclarations
                    .OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(kvp => new
                    {
                        mCode = kvp.Key,
                        toolChange = kvp.Value.IsToolChange,
                        spindleDirection = kvp.Value.SpindleDirection?.ToString(),
                        coolantMode = kvp.Value.CoolantMode,
                        note = kvp.Value.UnmodeledNote
                    })
                    .ToList()
            });
        }

        /// <summary>
        /// Declares an M-code with its effect: tool change, spindle direction,
        /// coolant mode and an optional note.
        /// </summary>
        [HttpPut("m-codes/{code}")]
        public IActionResult DeclareMCode(string code, [FromBody] MCodeDeclarationDto dto)
        {
            // Body values are checked before the table is looked up, so bad input is reported even
            // when the runner has no parameter table.
            if (string.IsNullOrWhiteSpace(code))
                return Ok(new { success = false, error = "M-code must not be empty" });
            Hi.Numerical.SpindleDirection? direction = null;
            if (!string.IsNullOrWhiteSpace(dto.SpindleDirection))
            {
                if (!Enum.TryParse<Hi.Numerical.SpindleDirection>(dto.SpindleDirection, ignoreCase: true, out var parsed))
                    return Ok(new { success = false, error = $"Unknown spindle direction '{dto.SpindleDirection}' (CW / CCW / STOP)" });
                direction = parsed;
            }
            string? coolant = null;
            if (!string.IsNullOrWhiteSpace(dto.CoolantMode))
            {
                // An unknown coolant word normalizes to null and is refused. A blank word means no
                // coolant effect.
                coolant = MCodeEffects.NormalizeCoolantMode(dto.CoolantMode);
                if (coolant == null)
                    return Ok(new { success = false, error = $"Unknown coolant mode '{dto.CoolantMode}' (Mist / Flood / Off)" });
            }
            // The code is stored trimmed, and a blank note is stored as null.
            return WithDep<ControllerParameterTableBase>(table => table.DeclareMCode(code.Trim(),
                new MCodeEffects
                {
                    IsToolChange = dto.ToolChange,
                    SpindleDirection = direction,
                    CoolantMode = coolant,
                    UnmodeledNote = string.IsNullOrWhiteSpace(dto.Note) ? null : dto.Note.Trim()
                }));
        }

        /// <summary>Removes a word's declaration.</summary>
        [HttpDelete("m-codes/{code}")]
        public IActionResult RemoveMCodeDeclaration(string code) =>
            WithDep<ControllerParameterTableBase>(table => table.RemoveMCodeDeclaration(code));

        /// <summary>
        /// Writes <see cref="ControllerParameterTableBase.ToolWordTriggersChange"/>:
        /// whether the tool word executes the tool change.
        /// </summary>
        [HttpPut("m-codes/tool-word-trigger")]
        public IActionResult SetToolWordTrigger([FromBody] BoolValueDto dto) =>
            WithDep<ControllerParameterTableBase>(table => table.ToolWordTriggersChange = dto.Value);

        #endregion

        #region Canned cycle — peck retraction distance

        /// <summary>
        /// The peck-retraction distance of the canned-cycle configuration and
        /// which kind of configuration carries it.
        /// </summary>
        [HttpGet("canned-cycle")]
        public IActionResult GetCannedCycle()
        {
            var cfg = Dep<ICannedCycleConfig>();
            // Reads back through the interface property in mm; it reports 0 when no canned-cycle
            // configuration exists.
            double readback = cfg != null ? cfg.PeckRetractionDistance_mm : 0;
            string brand = cfg switch
            {
                FanucParameterTable => "fanuc",
                SyntecParameterTable => "syntec",
                FallbackConfig => "fallback",
                null => "none",
                _ => "other"
            };
            return Ok(new { available = cfg != null, readback, brand });
        }

        /// <summary>
        /// Writes the peck-retraction distance (parameter 4002 on the Fanuc
        /// and Syntec tables, scaled by 1000 on Syntec).
        /// </summary>
        [HttpPut("canned-cycle/peck-retraction")]
        public IActionResult SetPeckRetraction([FromBody] DoubleValueDto dto) =>
            WithDep<ICannedCycleConfig>(cfg =>
            {
                switch (cfg)
                {
                    case FanucParameterTable f: f.SystemParams[4002] = dto.Value; break;
                    // Syntec stores this parameter scaled by 1000, so 0.5 mm is written as 500,
                    // while Fanuc gets the mm value unchanged. FallbackConfig is written through
                    // its mm property.
                    case SyntecParameterTable sy: sy.SystemParams[4002] = dto.Value * 1000; break;
                    case FallbackConfig g: g.PeckRetractionDistance_mm = dto.Value; break;
                    default:
                        throw new InvalidOperationException(
                            $"Unsupported canned-cycle config {cfg.GetType().Name}");
                }
            });

        #endregion

        #region Block skip (layer 1-9)

        /// <summary>The enabled block-skip layers.</summary>
        [HttpGet("block-skip")]
        public IActionResult GetBlockSkip()
        {
            var cfg = Dep<IBlockSkipConfig>();
            // Only layers 1 to 9 are probed, matching the range SetBlockSkip writes.
            var layers = cfg == null ? new List<int>() : Enumerable.Range(1, 9).Where(cfg.IsLayerEnabled).ToList();
            return Ok(new { available = cfg != null, enabledLayers = layers });
        }

        /// <summary>Writes the block-skip layers — the enabled set, all others off.</summary>
        [HttpPut("block-skip")]
        public IActionResult SetBlockSkip([FromBody] BlockSkipDto dto) =>
            WithDep<IBlockSkipConfig>(cfg =>
            {
                var enabled = new HashSet<int>(dto?.EnabledLayers ?? new List<int>());
                // All nine layers are written on every call, so any layer missing from the body is
                // switched off. Numbers outside 1..9 are ignored, and a null body turns every
                // layer off.
                for (int layer = 1; layer <= 9; layer++)
                    cfg.SetLayerEnabled(layer, enabled.Contains(layer));
            });

        #endregion

        #region Subprogram folders

        /// <summary>The internal/external subprogram folder names.</summary>
        [HttpGet("subprogram-folders")]
        public IActionResult GetSubprogramFolders()
        {
            var cfg = Dep<SubProgramFolderConfig>();
            return Ok(new { available = cfg != null, internalFolder = cfg?.InternalFolder ?? "", externalFolder = cfg?.ExternalFolder ?? "" });
        }

        /// <summary>Writes the subprogram folders; an empty string clears a folder.</summary>
        [HttpPut("subprogram-folders")]
        public IActionResult SetSubprogramFolders([FromBody] SubprogramFoldersDto dto) =>
            WithDep<SubProgramFolderConfig>(cfg =>
            {
                // A blank or whitespace-only name is stored as null, and the GET reports a null
                // folder as "".
                cfg.InternalFolder = string.IsNullOrWhiteSpace(dto?.InternalFolder) ? null : dto.InternalFolder;
                cfg.ExternalFolder = string.IsNullOrWhiteSpace(dto?.ExternalFolder) ? null : dto.ExternalFolder;
            });

        #endregion

        #region Controller native parameters

        /// <summary>
        /// The native parameter table of the brand controller: system
        /// parameters, per-axis parameters and per-axis integer parameters,
        /// each with its description and whether it is only a storage key.
        /// </summary>
        [HttpGet("native-params")]
        public IActionResult GetNativeParams()
        {
            var table = Dep<ControllerParameterTableBase>();
            if (table == null) return Ok(new { available = false });
            var mazak = Brand == "Mazak";

            // && binds tighter than ||, so this reads IsStorageKeyOnly(id) || (mazak && the
            // address has no description). An entry without a label is never reported as
            // storage-only.
            bool IsStorageOnly(int id, string? label) =>
                label != null && (table.IsStorageKeyOnly(id) || mazak && IsoCoordinateAddressMap.DescribeAddress(id) == null);

            return Ok(new
            {
                available = true,
                nativeIdPrefix = ToDto().NativeIdPrefix,
                systemParams = table.SystemParams
                    .OrderBy(kvp => kvp.Key)
                    .Select(kvp =>
                    {
                        var label = table.DescribeSystemParam(kvp.Key);
                        return new { id = kvp.Key, value = kvp.Value, label, storageOnly = IsStorageOnly(kvp.Key, label) };
                    })
                    .ToList(),
                axisParams = table.AxisParams
                    .OrderBy(kvp => kvp.Key)
                    .Select(kvp =>
                    {
                        var label = table.DescribeAxisParam(kvp.Key);
                        return new { id = kvp.Key, values = kvp.Value, label, storageOnly = IsStorageOnly(kvp.Key, label) };
                    })
                    .ToList(),
                intAxisParams = table.IntAxisParams
                    .OrderBy(kvp => kvp.Key)
                    .Select(kvp =>
                    {
                        var label = table.DescribeIntAxisParam(kvp.Key);
                        return new { id = kvp.Key, values = kvp.Value, label, storageOnly = IsStorageOnly(kvp.Key, label) };
                    })
                    .ToList()
            });
        }

        /// <summary>Writes a native system parameter.</summary>
        [HttpPut("native-params/system/{id:int}")]
        public IActionResult SetNativeSystemParam(int id, [FromBody] DoubleValueDto dto) =>
            WithDep<ControllerParameterTableBase>(table => table.SystemParams[id] = dto.Value);

        /// <summary>Removes a native system parameter.</summary>
        [HttpDelete("native-params/system/{id:int}")]
        public IActionResult RemoveNativeSystemParam(int id) =>
            WithDep<ControllerParameterTableBase>(table => table.SystemParams.Remove(id));

        /// <summary>Writes the value of a native per-axis parameter for one axis.</summary>
        [HttpPut("native-params/axis/{id:int}/{axis}")]
        public IActionResult SetNativeAxisParam(int id, string axis, [FromBody] DoubleValueDto dto) =>
            WithDep<ControllerParameterTableBase>(table => table.AxisParam(id)[axis] = dto.Value);

        /// <summary>Removes a native per-axis parameter.</summary>
        [HttpDelete("native-params/axis/{id:int}")]
        public IActionResult RemoveNativeAxisParam(int id) =>
            WithDep<ControllerParameterTableBase>(table => table.AxisParams.Remove(id));

        /// <summary>Writes the value of a native per-axis integer parameter for one axis.</summary>
        [HttpPut("native-params/int-axis/{id:int}/{axis}")]
        public IActionResult SetNativeIntAxisParam(int id, string axis, [FromBody] IntValueDto dto) =>
            WithDep<ControllerParameterTableBase>(table => table.IntAxisParam(id)[axis] = dto.Value);

        /// <summary>Removes a native per-axis integer parameter.</summary>
        [HttpDelete("native-params/int-axis/{id:int}")]
        public IActionResult RemoveNativeIntAxisParam(int id) =>
            WithDep<ControllerParameterTableBase>(table => table.IntAxisParams.Remove(id));

        #endregion

        #region Indexing positions (Siemens)

        /// <summary>
        /// The two Siemens indexing position tables and, per axis, its
        /// MD30500 table assignment.
        /// </summary>
        [HttpGet("indexing-positions")]
        public IActionResult GetIndexingPositions()
        {
            var table = Dep<SiemensMachineDataTable>();
            if (table == null) return Ok(new { available = false });
            IMachineAxisConfig axisCfg = table;
            // Only axes that have an MD30500 entry appear in the axes list. With no 30500 row at
            // all the list is empty, even though both tables are still returned.
            var assignments = table.IntAxisParams.TryGetValue(30500, out var found) ? found : new Dictionary<string, int>();
            return Ok(new
            {
                available = true,
                table1 = table.IndexAxPosTab1,
                table2 = table.IndexAxPosTab2,
                axes = assignments
                    .OrderBy(kvp => kvp.Key)
                    .Select(kvp => new IndexingAxisRowDto
                    {
                        Axis = kvp.Key,
                        IsRotary = axisCfg.IsRotaryAxis(kvp.Key),
                        IsModularRotary = axisCfg.IsModularRotary(kvp.Key),
                        Assignment = kvp.Value
                    })
                    .ToList()
            });
        }

        /// <summary>Replaces the positions of indexing table 1 or 2.</summary>
        [HttpPut("indexing-positions/{tab:int}")]
        public IActionResult SetIndexingPositions(int tab, [FromBody] IndexingTableUpdateDto dto) =>
            WithDep<SiemensMachineDataTable>(table =>
            {
                // The table number is checked inside WithDep, so a bad tab is reported as success
                // false with HTTP 200, not as a 400.
                if (tab is not (1 or 2))
                    throw new InvalidOperationException($"Indexing table number must be 1 (MD10910) or 2 (MD10930), got {tab}");
                var positions = dto?.Positions ?? new List<double>();
                if (positions.Count > IndexingTableCapacity)
                    throw new InvalidOperationException(
                        $"An indexing position table holds at most {IndexingTableCapacity} entries " +
                        $"(got {positions.Count}); finer stations need the equidistant " +
                        "definition (MD30500 = 3 with MD30501-MD30503)");
                for (int i = 0; i < positions.Count; i++)
                {
                    if (!double.IsFinite(positions[i]))
                        throw new InvalidOperationException($"Position {i + 1} is not a finite number");
                    // Equal neighbours are refused as well. For example, [0, 90, 90] fails at
                    // position 3 because 90 does not exceed 90.
                    if (i > 0 && positions[i] <= positions[i - 1])
                        throw new InvalidOperationException(
                            $"Positions must be strictly ascending: position {i + 1} " +
                            $"({positions[i]}) does not exceed position {i} ({positions[i - 1]})");
                }
                IMachineAxisConfig axisCfg = table;
                // An empty table, or one with no MD30500 entries, skips the wrap check entirely.
                // An empty list still replaces the table, which clears it.
                if (positions.Count > 0 && table.IntAxisParams.TryGetValue(30500, out var assignments))
                {
                    // Only the first modular rotary axis assigned to this table (MD30500 value
                    // equal to tab) is used for the 0-360 check. Linear or non-modular axes on the
                    // same table impose no range.
                    var wrappingAxis = assignments
                        .Where(kvp => kvp.Value == tab && axisCfg.IsModularRotary(kvp.Key))
                        .Select(kvp => kvp.Key)
                        .FirstOrDefault();
                    // Positions are already checked as strictly ascending, so testing the first
                    // and last bounds the whole table. For example, [0, 120, 240] passes, while
                    // [0, 180, 360] fails on 360 and [-10, 90] fails on -10.
                    if (wrappingAxis != null && (positions[0] < 0 || positions[positions.Count - 1] >= 360))
                        throw new InvalidOperationException(
                            $"Axis {wrappingAxis} wraps 0-360 deg, so every position in this table must satisfy 0 <= position < 360");
                }
                // Every check above throws before this point, so a rejected body leaves both
                // indexing tables unchanged.
                if (tab == 1)
                    table.IndexAxPosTab1 = positions;
                else
                    table.IndexAxPosTab2 = positions;
            });

        #endregion

        #region Work coordinates

        /// <summary>Every work-coordinate provider of the effective dependency list.</summary>
        private List<IIsoCoordinateConfig> WorkCoordinateProviders => Effective.OfType<IIsoCoordinateConfig>().ToList();

        /// <summary>The provider declaring <paramref name="id"/>, else the first provider.</summary>
        private static IIsoCoordinateConfig? ProviderOf(List<IIsoCoordinateConfig> providers, string id) =>
            providers.FirstOrDefault(p => p.CoordinateIds.Contains(id)) ?? providers.FirstOrDefault();

        /// <summary>
        /// The offsets of every coordinate id the providers hold (first
        /// provider wins per id), in G54-series order.
        /// </summary>
        private static List<(string id, vec3d_t xyz)> CaptureWorkCoordinates(List<IIsoCoordinateConfig> providers)
        {
            // First provider wins per id: if two providers both declare an id, only the earlier
            // one's offset is captured.
            var seen = new HashSet<string>();
            var captured = new List<(string id, vec3d_t xyz)>();
            vec3d_t xyz = default;
            foreach (var provider in providers)
            {
                foreach (var id in provider.CoordinateIds)
                {
                    // Adding the id to seen happens before TryGetCoordinateOffset. An id the first
                    // declaring provider cannot read is still marked seen and is not looked up on
                    // later providers. The xyz variable is reused as the ref target, and each
                    // tuple stores its own copy.
                    if (seen.Add(id) && provider.TryGetCoordinateOffset(id, ref xyz))
                        captured.Add((id, xyz));
                }
            }
            // Ids sort by their index in the G54 series; ids outside it all share the key Length
            // and sort last. OrderBy is stable, so those keep the provider-then-declaration order
            // of capture.
            return captured.OrderBy(r => WorkCoordinateOrder(r.id)).ToList();
        }

        private IActionResult WithWorkCoordinateProvider(string id, Action<IIsoCoordinateConfig> mutate)
        {
            // If no provider declares the id, the write goes to the first provider rather than
            // failing; only an empty provider list is refused.
            var provider = ProviderOf(WorkCoordinateProviders, id);
            if (provider == null)
                return Ok(new { success = false, error = "No IIsoCoordinateConfig on the active runner" });
            try
            {
                mutate(provider);
                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error mutating work coordinate {Id}", id);
                return Ok(new { success = false, error = ex.Message });
            }
        }

        /// <summary>The work-coordinate offsets of the active runner.</summary>
        [HttpGet("work-coordinates")]
        public IActionResult GetWorkCoordinates()
        {
            var providers = WorkCoordinateProviders;
            var rows = CaptureWorkCoordinates(providers)
                .Select(r => new WorkCoordinateRowDto { Id = r.id, X = r.xyz.x, Y = r.xyz.y, Z = r.xyz.z })
                .ToList();
            return Ok(new { available = providers.Count > 0, items = rows });
        }

        /// <summary>Writes the offset of one work coordinate.</summary>
        [HttpPut("work-coordinates/{id}")]
        public IActionResult SetWorkCoordinate(string id, [FromBody] OffsetDto dto) =>
            WithWorkCoordinateProvider(id, cfg => cfg.SetCoordinateOffset(id, new vec3d_t(dto.X, dto.Y, dto.Z)));

        /// <summary>Sets a work coordinate to the machine position at program zero.</summary>
        [HttpPost("work-coordinates/{id}/set-to-program-zero")]
        public IActionResult SetWorkCoordinateToProgramZero(string id)
        {
            vec3d_t xyz = default;
            var equipment = LocalProjectService?.MachiningEquipment;
            // A failed lookup returns before any provider is touched, so the offset is left
            // unchanged.
            if (equipment == null || !MachiningEquipmentUtil.TryGetMachinePositionAtProgramZero(equipment, out xyz))
                return Ok(new { success = false, error = "Could not get the machine position at program zero" });
            return WithWorkCoordinateProvider(id, cfg => cfg.SetCoordinateOffset(id, xyz));
        }

        /// <summary>Resets a work coordinate to machine zero.</summary>
        [HttpPost("work-coordinates/{id}/set-to-machine-zero")]
        public IActionResult SetWorkCoordinateToMachineZero(string id) =>
            WithWorkCoordinateProvider(id, cfg => cfg.SetCoordinateOffset(id, vec3d_t.Zero));

        #endregion

        #region Tool offsets

        private ToolOffsetTable? ToolOffsets => Dep<ToolOffsetTable>();

        /// <summary>The tool-offset rows and the project's offset settings.</summary>
        [HttpGet("tool-offsets")]
        public IActionResult GetToolOffsets()
        {
            var table = ToolOffsets;
            var rows = table?.Offsets
                .OrderBy(kvp => kvp.Key)
                .Select(kvp => new ToolOffsetRowDto
                {
                    ToolId = kvp.Key,
                    IdealHeight_mm = kvp.Value.IdealHeight_mm,
                    AxialWear_mm = kvp.Value.AxialWear_mm,
                    IdealRadius_mm = kvp.Value.IdealRadius_mm,
                    RadialWear_mm = kvp.Value.RadialWear_mm
                })
                .ToList() ?? new List<ToolOffsetRowDto>();
            var config = LocalProjectService?.MachiningProject?.MachiningActRunnerConfig;
            return Ok(new
            {
                available = table != null,
                isIdealOffsetDependentOnToolHouse = config?.IsIdealOffsetDependentOnToolHouse ?? false,
                radiusOffsetBasis = (config?.RadiusOffsetBasis ?? default(RadiusOffsetBasis)).ToString(),
                items = rows
            });
        }

        /// <summary>Writes whether the ideal offsets depend on the tool house.</summary>
        [HttpPut("tool-offsets/dependent")]
        public IActionResult SetToolOffsetsDependent([FromBody] BoolValueDto dto)
        {
            var config = LocalProjectService?.MachiningProject?.MachiningActRunnerConfig;
            if (config == null)
                return Ok(ApiError.NoProjectLoaded());
            // A null body writes false.
            config.IsIdealOffsetDependentOnToolHouse = dto?.Value ?? false;
            return Ok(new { success = true });
        }

        /// <summary>Writes the radius-offset basis.</summary>
        [HttpPut("tool-offsets/radius-basis")]
        public IActionResult SetToolOffsetsRadiusBasis([FromBody] StringValueDto dto)
        {
            var config = LocalProjectService?.MachiningProject?.MachiningActRunnerConfig;
            if (config == null)
                return Ok(ApiError.NoProjectLoaded());
            // Matched case-insensitively after trimming. The error lists every accepted enum name.
            if (!Enum.TryParse<RadiusOffsetBasis>(dto?.Value?.Trim(), true, out var basis))
                return Ok(new
                {
                    success = false,
                    error = $"Unknown radius basis '{dto?.Value}'; expected one of: {string.Join(", ", Enum.GetNames(typeof(RadiusOffsetBasis)))}"
                });
            config.RadiusOffsetBasis = basis;
            return Ok(new { success = true });
        }

        /// <summary>Writes one tool-offset row.</summary>
        [HttpPut("tool-offsets/{toolId:int}")]
        public IActionResult SetToolOffsetRow(int toolId, [FromBody] ToolOffsetRowDto dto) =>
            WithDep<ToolOffsetTable>(table =>
                table.SetToolOffset(toolId, dto.IdealHeight_mm, dto.AxialWear_mm, dto.IdealRadius_mm, dto.RadialWear_mm));

        /// <summary>Adds an empty tool-offset row under the next free tool id.</summary>
        [HttpPost("tool-offsets")]
        public IActionResult AddToolOffsetRow()
        {
            var table = ToolOffsets;
            if (table == null)
                return Ok(new { success = false, error = "No tool-offset table on the active runner" });
            // The new id is the current maximum plus one, so gaps are never filled. For example,
            // ids {1, 2, 7} give 8, and an empty table gives 1.
            int toolId = table.Offsets.Count == 0 ? 1 : table.Offsets.Keys.Max() + 1;
            table.Offsets[toolId] = new ToolOffsetRow();
            return Ok(new { success = true, toolId });
        }

        /// <summary>Removes one tool-offset row.</summary>
        [HttpDelete("tool-offsets/{toolId:int}")]
        public IActionResult RemoveToolOffsetRow(int toolId) =>
            WithDep<ToolOffsetTable>(table =>
            {
                if (!table.Offsets.Remove(toolId))
                    throw new InvalidOperationException($"Tool id {toolId} not found");
            });

        /// <summary>Moves one tool-offset row to another tool id.</summary>
        [HttpPost("tool-offsets/{toolId:int}/rename")]
        public IActionResult RenameToolOffsetRow(int toolId, [FromBody] IntValueDto dto) =>
            WithDep<ToolOffsetTable>(table =>
            {
                if (!table.Offsets.TryGetValue(toolId, out var row))
                    throw new InvalidOperationException($"Tool id {toolId} not found");
                // This also refuses renaming a row to its own id, since that id is present.
                if (table.Offsets.ContainsKey(dto.Value))
                    throw new InvalidOperationException($"Tool id {dto.Value} already exists");
                // Both checks run before removal, so a refused rename leaves the row under its old
                // id.
                table.Offsets.Remove(toolId);
                table.Offsets[dto.Value] = row;
            });

        /// <summary>Updates the ideal offsets from the project's tool house.</summary>
        [HttpPost("tool-offsets/refresh-from-toolhouse")]
        public IActionResult RefreshToolOffsetsFromToolHouse() =>
            WithDep<ToolOffsetTable>(table =>
            {
                var toolHouse = LocalProjectService?.MachiningToolHouse
                    ?? throw new InvalidOperationException("No tool house available");
                // With no runner configuration, the enum's default basis is used.
                var basis = LocalProjectService?.MachiningProject?.MachiningActRunnerConfig?.RadiusOffsetBasis ?? default;
                table.UpdateIdealByToolHouse(toolHouse, basis);
            });

        #endregion

        #region Siemens tool offsets ($TC_DP) and tool names

        /// <summary>The Siemens tool-edge rows, ordered by tool and edge.</summary>
        [HttpGet("siemens-tool-offsets")]
        public IActionResult GetSiemensToolOffsets()
        {
            var table = Dep<SiemensToolOffsetTable>();
            var rows = table?.Edges
                .OrderBy(kvp => kvp.Key.Item1)
                .ThenBy(kvp => kvp.Key.Item2)
                .Select(kvp => new SiemensToolOffsetRowDto
                {
                    Tool = kvp.Key.Item1,
                    Edge = kvp.Key.Item2,
                    Length1_mm = kvp.Value.Length1_mm,
                    Length2_mm = kvp.Value.Length2_mm,
                    Length3_mm = kvp.Value.Length3_mm,
                    Radius_mm = kvp.Value.Radius_mm,
                    WearLength1_mm = kvp.Value.WearLength1_mm,
                    WearLength2_mm = kvp.Value.WearLength2_mm,
                    WearLength3_mm = kvp.Value.WearLength3_mm,
                    WearRadius_mm = kvp.Value.WearRadius_mm,
                    VerbatimDpFieldCount = kvp.Value.VerbatimDpFields.Count
                })
                .ToList() ?? new List<SiemensToolOffsetRowDto>();
            return Ok(new { available = table != null, items = rows });
        }

        /// <summary>Writes one Siemens tool-edge row, creating it when missing.</summary>
        [HttpPut("siemens-tool-offsets/{tool:int}/{edge:int}")]
        public IActionResult SetSiemensToolOffsetRow(int tool, int edge, [FromBody] SiemensToolOffsetRowDto dto)
        {
            // This is called before WithDep resolves the table, so the lookup sees the suit after
            // wiring. It runs even when no Siemens table turns out to be present.
            Suit?.WireNcDependencyProxies();
            return WithDep<SiemensToolOffsetTable>(table =>
            {
                // A missing (tool, edge) row is created empty, and then all eight length and wear
                // fields are overwritten from the body. VerbatimDpFields on an existing row are
                // left as they were.
                if (!table.Edges.TryGetValue((tool, edge), out var row))
                    table.Edges[(tool, edge)] = row = new SiemensToolEdgeOffset();
                row.Length1_mm = dto.Length1_mm;
                row.Length2_mm = dto.Length2_mm;
                row.Length3_mm = dto.Length3_mm;
                row.Radius_mm = dto.Radius_mm;
                row.WearLength1_mm = dto.WearLength1_mm;
                row.WearLength2_mm = dto.WearLength2_mm;
                row.WearLength3_mm = dto.WearLength3_mm;
                row.WearRadius_mm = dto.WearRadius_mm;
            });
        }

        /// <summary>
        /// Adds an empty tool-edge row: on the given tool (else the next free
        /// tool number) under its next free edge number.
        /// </summary>
        [HttpPost("siemens-tool-offsets")]
        public IActionResult AddSiemensToolOffsetRow([FromBody] SiemensToolOffsetAddDto dto)
        {
            Suit?.WireNcDependencyProxies();
            var table = Dep<SiemensToolOffsetTable>();
            if (table == null)
                return Ok(new { success = false, error = "No Siemens tool-offset table on the active runner" });
            // A null body or a null Tool picks the largest tool number plus one, or 1 on an empty
            // table. For example, with edges (1,1), (1,2) and (3,1), a null tool gives (4,1) and
            // Tool = 1 gives (1,3).
            int tool = dto?.Tool ?? (table.Edges.Count != 0 ? table.Edges.Keys.Max(k => k.Item1) + 1 : 1);
            var toolEdges = table.Edges.Keys.Where(k => k.Item1 == tool).ToList();
            // The edge is the largest edge already on that tool plus one, so gaps left by removed
            // edges are not reused.
            int edge = toolEdges.Count == 0 ? 1 : toolEdges.Max(k => k.Item2) + 1;
            table.Edges[(tool, edge)] = new SiemensToolEdgeOffset();
            return Ok(new { success = true, tool, edge });
        }

        /// <summary>Removes one Siemens tool-edge row.</summary>
        [HttpDelete("siemens-tool-offsets/{tool:int}/{edge:int}")]
        public IActionResult RemoveSiemensToolOffsetRow(int tool, int edge) =>
            WithDep<SiemensToolOffsetTable>(table =>
            {
                if (!table.Edges.Remove((tool, edge)))
                    throw new InvalidOperationException($"No $TC_DP row for (T{tool}, D{edge})");
            });

        /// <summary>The tool-name bindings, ordered by name.</summary>
        [HttpGet("tool-names")]
        public IActionResult GetToolNames()
        {
            var table = Dep<SiemensToolOffsetTable>();
            var rows = table?.ToolNames
                .OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kvp => new ToolNameRowDto { Name = kvp.Key, ToolId = kvp.Value })
                .ToList() ?? new List<ToolNameRowDto>();
            return Ok(new { available = table != null, items = rows });
        }

        /// <summary>Binds a tool name to a tool id.</summary>
        [HttpPut("tool-names/{name}")]
        public IActionResult SetToolName(string name, [FromBody] IntValueDto dto)
        {
            Suit?.WireNcDependencyProxies();
            return WithDep<SiemensToolOffsetTable>(table =>
            {
                if (string.IsNullOrWhiteSpace(name))
                    throw new InvalidOperationException("Tool name must not be empty");
                // An existing binding under the same name is replaced without error.
                table.ToolNames[name] = dto.Value;
            });
        }

        /// <summary>Removes a tool-name binding.</summary>
        [HttpDelete("tool-names/{name}")]
        public IActionResult RemoveToolName(string name) =>
            WithDep<SiemensToolOffsetTable>(table =>
            {
                if (!table.ToolNames.Remove(name))
                    throw new InvalidOperationException($"Tool name '{name}' not found");
            });

        #endregion

        #region Heidenhain datums

        private static List<DatumRowDto> ToDatumRows(Dictionary<int, vec3d_t> table) =>
            table.OrderBy(kvp => kvp.Key)
                .Select(kvp => new DatumRowDto { Index = kvp.Key, X = kvp.Value.x, Y = kvp.Value.y, Z = kvp.Value.z })
                .ToList();

        /// <summary>The Heidenhain datum preset and datum shift tables.</summary>
        [HttpGet("datums")]
        public IActionResult GetDatums()
        {
            var table = Dep<HeidenhainDatumTable>();
            if (table == null) return Ok(new { available = false });
            return Ok(new
            {
                available = true,
                presets = ToDatumRows(table.DatumPresetTable),
                shifts = ToDatumRows(table.DatumShiftTable)
            });
        }

        /// <summary>Writes one datum row of the "preset" or "shift" table.</summary>
        [HttpPut("datums/{table}/{index:int}")]
        public IActionResult SetDatum(string table, int index, [FromBody] OffsetDto dto) =>
            WithDatumTable(table, (datums, isPreset) =>
            {
                var xyz = new vec3d_t(dto.X, dto.Y, dto.Z);
                if (isPreset)
                    datums.SetDatumPreset(index, xyz);
                else
                    datums.SetDatumShift(index, xyz);
            });

        /// <summary>Resets one datum row of the "preset" or "shift" table to zero.</summary>
        [HttpPost("datums/{table}/{index:int}/reset")]
        public IActionResult ResetDatum(string table, int index) =>
            WithDatumTable(table, (datums, isPreset) =>
            {
                if (isPreset)
                    datums.SetDatumPreset(index, vec3d_t.Zero);
                else
                    datums.SetDatumShift(index, vec3d_t.Zero);
            });

        private IActionResult WithDatumTable(string table, Action<HeidenhainDatumTable, bool> mutate)
        {
            // The table name is matched case-insensitively and checked before WithDep, so an
            // unknown name is a 400 even when the runner has no datum table.
            bool isPreset = string.Equals(table, "preset", StringComparison.OrdinalIgnoreCase);
            if (!isPreset && !string.Equals(table, "shift", StringComparison.OrdinalIgnoreCase))
                return BadRequest($"Unknown datum table '{table}' (expected 'preset' or 'shift')");
            return WithDep<HeidenhainDatumTable>(datums => mutate(datums, isPreset));
        }

        #endregion

        #region Siemens frames

        /// <summary>The Siemens frame offsets.</summary>
        [HttpGet("frames")]
        public IActionResult GetFrames()
        {
            var table = Dep<SiemensFrameTable>();
            if (table == null) return Ok(new { available = false });
            // Frames are returned in the dictionary's enumeration order and are not sorted, unlike
            // the other tables.
            var rows = table.Frames
                .Select(kvp => new WorkCoordinateRowDto { Id = kvp.Key, X = kvp.Value.x, Y = kvp.Value.y, Z = kvp.Value.z })
                .ToList();
            return Ok(new { available = true, items = rows });
        }

        /// <summary>Writes one Siemens frame offset.</summary>
        [HttpPut("frames/{id}")]
        public IActionResult SetFrame(string id, [FromBody] OffsetDto dto) =>
            WithDep<SiemensFrameTable>(table => table.Frames[id] = new vec3d_t(dto.X, dto.Y, dto.Z));

        #endregion

        #region Retained variables and R parameters

        /// <summary>The retained common variables.</summary>
        [HttpGet("retained-variables")]
        public IActionResult GetRetainedVariables()
        {
            var table = Dep<RetainedCommonVariableTable>();
            if (table == null) return Ok(new { available = false });
            var rows = table.Variables
                .OrderBy(kvp => kvp.Key)
                .Select(kvp => new RetainedVariableRowDto { Id = kvp.Key, Value = kvp.Value })
                .ToList();
            return Ok(new { available = true, items = rows });
        }

        /// <summary>Writes a retained common variable (#500 - #999).</summary>
        [HttpPut("retained-variables/{id:int}")]
        public IActionResult SetRetainedVariable(int id, [FromBody] RetainedVariableUpdateDto dto) =>
            WithDep<RetainedCommonVariableTable>(table =>
            {
                // The range is inclusive at both ends, #500 to #999. A null value is passed
                // through to SetVariable unchanged.
                if (id < 500 || id > 999)
                    throw new InvalidOperationException($"#{id} is outside the retained range #500-#999");
                table.SetVariable(id, dto?.Value);
            });

        /// <summary>Removes a retained common variable.</summary>
        [HttpDelete("retained-variables/{id:int}")]
        public IActionResult RemoveRetainedVariable(int id) =>
            WithDep<RetainedCommonVariableTable>(table => table.Variables.Remove(id));

        /// <summary>The Siemens R parameters.</summary>
        [HttpGet("r-parameters")]
        public IActionResult GetRParameters()
        {
            var table = Dep<SiemensRParameterTable>();
            if (table == null) return Ok(new { available = false });
            var rows = table.Variables
                .OrderBy(kvp => kvp.Key)
                .Select(kvp => new RParameterRowDto { Id = kvp.Key, Value = kvp.Value })
                .ToList();
            return Ok(new { available = true, items = rows });
        }

        /// <summary>Writes a Siemens R parameter (R0 - R999).</summary>
        [HttpPut("r-parameters/{id:int}")]
        public IActionResult SetRParameter(int id, [FromBody] RetainedVariableUpdateDto dto) =>
            WithDep<SiemensRParameterTable>(table =>
            {
                // The range is inclusive, R0 to R999; a null value is passed through unchanged.
                if (id < 0 || id > 999)
                    throw new InvalidOperationException($"R{id} is outside the R-parameter range R0-R999");
                table.SetVariable(id, dto?.Value);
            });

        /// <summary>Removes a Siemens R parameter.</summary>
        [HttpDelete("r-parameters/{id:int}")]
        public IActionResult RemoveRParameter(int id) =>
            WithDep<SiemensRParameterTable>(table => table.Variables.Remove(id));

        #endregion

        #region Helpers

        /// <summary>
        /// Applies <paramref name="mutate"/> to the first effective dependency
        /// of type <typeparamref name="T"/>; reports a missing dependency or a
        /// failure as an unsuccessful result.
        /// </summary>
        private IActionResult WithDep<T>(Action<T> mutate) where T : class
        {
            // A missing dependency and a thrown exception both come back as HTTP 200 with success
            // false. Callers must read the success flag, not the status code.
            var dep = Dep<T>();
            if (dep == null)
                return Ok(new { success = false, error = $"No {typeof(T).Name} on the active runner" });
            try
            {
                mutate(dep);
                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error mutating {Dependency}", typeof(T).Name);
                return Ok(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Like <see cref="WithDep{T}"/>, for one axis that must be among the
        /// axes <paramref name="listed"/> yields for the dependency.
        /// </summary>
        private IActionResult WithListedAxis<T>(string axis, Func<T, IEnumerable<AxisDto>> listed, Action<T, string> mutate) where T : class
        {
            var dep = Dep<T>();
            if (dep == null)
                return Ok(new { success = false, error = $"No {typeof(T).Name} on the active runner" });
            // The axis must come from the list for this dependency. For the tool change that list
            // can be the tooling file's axes when the machine declares none.
            var names = listed(dep).Select(a => a.Name).ToList();
            var name = ResolveListedAxis(axis, names, out var refusal);
            if (name == null)
                return Ok(new { success = false, error = refusal, axes = names });
            try
            {
                mutate(dep, name);
                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error mutating {Dependency} on axis {Axis}", typeof(T).Name, name);
                return Ok(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// The listed axis matching <paramref name="axis"/> exactly, else the
        /// single one matching it ignoring case; null with a refusal message otherwise.
        /// </summary>
        private static string? ResolveListedAxis(string axis, IReadOnlyList<string> listed, out string? refusal)
        {
            // An exact match wins even when other axes differ only by case. Otherwise exactly one
            // case-insensitive match is accepted. For example, with axes "Ab" and "aB", the
            // request "ab" matches both and is refused.
            refusal = null;
            if (listed.Contains(axis))
                return axis;
            var matches = listed.Where(a => string.Equals(a, axis, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 1)
                return matches[0];
            var known = listed.Count == 0 ? "it has no axes yet" : "its axes are " + string.Join(", ", listed);
            refusal = matches.Count == 0
                ? $"No axis '{axis}' on this machine; {known}."
                : $"No axis '{axis}' on this machine: several axes ({string.Join(", ", matches)}) " +
                  $"match it only ignoring letter case, so none is taken; {known}.";
            return null;
        }

        /// <summary>
        /// Sort key of a coordinate id: its index in
        /// <see cref="IsoKeywords.G54Series"/>, ids outside the series last.
        /// </summary>
        internal static int WorkCoordinateOrder(string id)
        {
            // Matched case-insensitively. For example, an id at index 2 of the series gets key 2,
            // and an id outside the series gets G54Series.Length, which sorts after every series
            // id.
            var index = Array.FindIndex(IsoKeywords.G54Series,
                s => s.Equals(id, StringComparison.OrdinalIgnoreCase));
            return index < 0 ? IsoKeywords.G54Series.Length : index;
        }

        #endregion

        #region DTOs

        /// <summary>
        /// A machine axis for the per-axis controls: its name and whether the
        /// machine's axis configuration flags it a rotary axis.
        /// </summary>
        public sealed class AxisDto
        {
            public string Name { get; init; } = "";
            public bool IsRotary { get; init; }
        }

        public sealed class SoftNcRunnerDto
        {
            public bool HasProject { get; init; }
            public bool HasRunner { get; init; }
            public string Brand { get; init; } = "";
            public string RunnerFile { get; init; } = "";
            public IReadOnlyList<AxisDto> Axes { get; init; } = Array.Empty<AxisDto>();
            public bool HasBlockSkip { get; init; }
            public bool HasSubprogramFolders { get; init; }
            public bool HasRetainedVariables { get; init; }
            public bool HasDatums { get; init; }
            public bool HasFrames { get; init; }
            public bool HasSiemensToolOffsets { get; init; }
            public bool HasRParameters { get; init; }
            public bool HasIndexingTables { get; init; }

            /// <summary>
            /// Which kind of work-coordinate provider the runner carries:
            /// "fanuc", "syntec", "siemens", "heidenhain", "generic" for
            /// another provider, or "none" when there is no provider.
            /// </summary>
            public string WorkCoordinateKind { get; init; } = "none";

            /// <summary>
            /// Native parameter id prefix of the brand table: "#", "Pr",
            /// "MD", "MP", or "" when there is none.
            /// </summary>
            public string NativeIdPrefix { get; init; } = "";
            public bool HasCutterComp { get; init; }
            public bool HasToolAxisDirection { get; init; }
            public bool HasIterationGuards { get; init; }
            public bool HasNativeTable { get; init; }
            public bool HasCannedCycle { get; init; }
        }

        /// <summary>Boolean value body.</summary>
        public sealed class BoolValueDto { public bool Value { get; set; } }

        /// <summary>String value body (e.g. radius-offset basis).</summary>
        public sealed class StringValueDto { public string? Value { get; set; } }

        /// <summary>Offset triple.</summary>
        public sealed class OffsetDto
        {
            public double X { get; set; }
            public double Y { get; set; }
            public double Z { get; set; }
        }

        /// <summary>Siemens tool-edge ($TC_DP) row.</summary>
        public sealed class SiemensToolOffsetRowDto
        {
            public int Tool { get; set; }
            public int Edge { get; set; }
            public double Length1_mm { get; set; }
            public double Length2_mm { get; set; }
            public double Length3_mm { get; set; }
            public double Radius_mm { get; set; }
            public double WearLength1_mm { get; set; }
            public double WearLength2_mm { get; set; }
            public double WearLength3_mm { get; set; }
            public double WearRadius_mm { get; set; }

            /// <summary>Number of verbatim $TC_DP fields the row carries.</summary>
            public int VerbatimDpFieldCount { get; set; }
        }

        /// <summary>Siemens tool-edge add body; a null tool takes the next free tool number.</summary>
        public sealed class SiemensToolOffsetAddDto { public int? Tool { get; set; } }

        /// <summary>A tool name ↔ tool-id row.</summary>
        public sealed class ToolNameRowDto
        {
            public string Name { get; init; } = "";
            public int ToolId { get; init; }
        }

        /// <summary>One Heidenhain datum row: its index and offset.</summary>
        public sealed class DatumRowDto
        {
            public int Index { get; init; }
            public double X { get; init; }
            public double Y { get; init; }
            public double Z { get; init; }
        }

        /// <summary>One retained-variable row: address → held value (null = unset).</summary>
        public sealed class RetainedVariableRowDto
        {
            public int Id { get; set; }
            public double? Value { get; set; }
        }

        /// <summary>Retained-variable update body.</summary>
        public sealed class RetainedVariableUpdateDto { public double? Value { get; set; } }

        /// <summary>One Siemens R-parameter row: R address → held value (null = unset).</summary>
        public sealed class RParameterRowDto
        {
            public int Id { get; set; }
            public double? Value { get; set; }
        }

        /// <summary>Double value body (e.g. max spindle speed).</summary>
        public sealed class DoubleValueDto { public double Value { get; set; } }

        /// <summary>Integer value body (e.g. cutter-comp type, ToolAxisDirection).</summary>
        public sealed class IntValueDto { public int Value { get; set; } }

        /// <summary>Controller-brand switch body; see <see cref="SwitchBrand"/>.</summary>
        public sealed class BrandSwitchDto
        {
            public string Brand { get; set; } = "";

            /// <summary>Whether to carry the work-coordinate offsets across the switch.</summary>
            public bool CopyWorkCoordinates { get; set; }
        }

        /// <summary>Stroke-limit row: hard limits of one machine axis, null when unset.</summary>
        public sealed class StrokeLimitRowDto
        {
            public string Axis { get; init; } = "";
            public bool IsRotary { get; init; }
            public double? Positive { get; init; }
            public double? Negative { get; init; }
        }

        /// <summary>Stroke-limit update — only provided ends are written.</summary>
        public sealed class StrokeLimitUpdateDto
        {
            public double? Positive { get; set; }
            public double? Negative { get; set; }
        }

        /// <summary>Rapid-feedrate row (linear mm/min or rotary deg/min by the axis kind).</summary>
        public sealed class RapidRowDto
        {
            public string Axis { get; init; } = "";
            public bool IsRotary { get; init; }
            public double Rate { get; init; }
        }

        /// <summary>Home-position row.</summary>
        public sealed class HomeRowDto
        {
            public string Axis { get; init; } = "";
            public bool IsRotary { get; init; }
            public double? Position { get; init; }
        }

        /// <summary>Tool-change row: tool-change position or the no-move ("stay") flag.</summary>
        public sealed class ToolChangeRowDto
        {
            public string Axis { get; init; } = "";
            public bool IsRotary { get; init; }
            public double? Value { get; init; }
            public bool Stay { get; init; }
        }

        /// <summary>
        /// Tool-change position update for one axis. Either a coordinate or
        /// <c>Stay</c> (the no-move marker, stored as <c>double.NaN</c>).
        /// </summary>
        public sealed class ToolChangeUpdateDto
        {
            public double? Value { get; set; }
            public bool Stay { get; set; }
        }

        /// <summary>M-code declaration body.</summary>
        public sealed class MCodeDeclarationDto
        {
            public bool ToolChange { get; set; }

            /// <summary>CW / CCW / STOP, or null for none.</summary>
            public string? SpindleDirection { get; set; }

            /// <summary>Mist / Flood / Off, or null for none.</summary>
            public string? CoolantMode { get; set; }

            /// <summary>Free-text note of the declaration.</summary>
            public string? Note { get; set; }
        }

        /// <summary>Block-skip layers: enabled layer numbers (1 .. 9).</summary>
        public sealed class BlockSkipDto
        {
            public List<int> EnabledLayers { get; set; } = new List<int>();
        }

        /// <summary>Subprogram-folder configuration; empty clears a folder name.</summary>
        public sealed class SubprogramFoldersDto
        {
            public string InternalFolder { get; set; } = "";
            public string ExternalFolder { get; set; } = "";
        }

        /// <summary>Indexing row of one axis: its kind and MD30500 table assignment.</summary>
        public sealed class IndexingAxisRowDto
        {
            public string Axis { get; init; } = "";
            public bool IsRotary { get; init; }
            public bool IsModularRotary { get; init; }

            /// <summary>Assigned indexing table (MD30500).</summary>
            public int Assignment { get; init; }
        }

        /// <summary>Indexing-position table body: the ascending positions of one table (replace semantics).</summary>
        public sealed class IndexingTableUpdateDto { public List<double> Positions { get; set; } = new List<double>(); }

        /// <summary>One work-coordinate (or frame) row: its id and offset.</summary>
        public sealed class WorkCoordinateRowDto
        {
            public string Id { get; init; } = "";
            public double X { get; init; }
            public double Y { get; init; }
            public double Z { get; init; }
        }

        /// <summary>
        /// One tool-offset row of the <see cref="ToolOffsetTable"/>: the
        /// ideal offsets and the wear, in mm.
        /// </summary>
        public sealed class ToolOffsetRowDto
        {
            public int ToolId { get; set; }
            public double IdealHeight_mm { get; set; }
            public double AxialWear_mm { get; set; }
            public double IdealRadius_mm { get; set; }
            public double RadialWear_mm { get; set; }
        }

        #endregion
    }
}
