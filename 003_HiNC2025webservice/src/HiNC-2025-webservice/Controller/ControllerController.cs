/*
 * Exposes HTTP endpoints that read and edit the loaded machining project's hard NC environment and
 * the flags on its machining-act runner config. These cover feedrate, tooling time, stroke limits,
 * rotary speeds, CNC brand, the ISO and Heidenhain coordinate tables and the milling tool offset
 * table. Each handler reads `ProjectService.MachiningProject` afresh, so it acts on whatever
 * project is loaded when the request arrives, and answers 404 when the project or its `NcEnv` is
 * missing. Stroke limits are written both to `HardNcEnv` and to the soft-NC stroke-limit
 * dependency, and reads prefer the soft-NC values. `Initialize` and `Update` pass an NC
 * environment through `IndexService` under a generated key. The align and revert endpoints
 * round-trip the fixture's branch transformer as XML, and `InitializeDisplay` hands the execution
 * displayee to a client's render engine.
 */
using Hi.Disp;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Generic;
using Hi.Geom;
using Hi.NcMech.Fixtures;
using System.Collections.Generic;
using SyleMex_webservice.Common;
using SyleMex_webservice.Disp;
using SyleMex_webservice.Execution;
using Hi.Machining;
using Hi.Machining.MachiningActs;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.Machining.NcMachiningEquipments.Cncs;
using Hi.MachiningProcs;
using Hi.Mech.Topo;
using Hi.Numerical;
using Hi.Common.XmlUtils;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Text.Json;
using System;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Geom;
using Hi.Numerical;
using Hi.MachiningProcs;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace SyleMex_webservice.Controller
{
    /// <summary>
    /// HTTP API for reading and editing the loaded project's machine state
    /// (chiefly <see cref="HardNcEnv"/>) and its machining-act settings.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [HeldToProjectGeneration]
    public class ControllerController : ControllerBase
    {
        /// <summary>
        /// Source of the current machining project; handlers dereference it without a null check,
        /// so it must be injected non-null.
        /// </summary>
        private IProjectService ProjectService { get; }
        /// <summary>
        /// Evaluated on every access rather than cached, so it follows project reloads; yields null
        /// when the project service yields no local service, which most callers absorb with `?.`.
        /// </summary>
        private LocalProjectService? LocalProjectService => ProjectService?.GetLocalProjectService();
        /// <summary>
        /// Supplies the execution displayee used by the ISO selection endpoint and by display
        /// initialization.
        /// </summary>
        private ProjectDisplayeeService ProjectDisplayeeService { get; }
        /// <summary>
        /// Resolves display engines by client connection ID for `InitializeDisplay`.
        /// </summary>
        private RenderingService RenderingService { get; }
        /// <summary>
        /// Keyed object store: `Initialize` writes the NC environment under a fresh key and
        /// `Update` looks a key up and type-checks what it finds.
        /// </summary>
        private IndexService IndexService { get; }
        private ILogger<ControllerController> Logger { get; }

        /// <summary>
        /// Return the first stroke-limit configuration among the soft-NC runner's
        /// effective dependencies, or null when there is none.
        /// </summary>
        private IStrokeLimitConfig? SoftNcStrokeConfig =>
            LocalProjectService?.SoftNcRunner?.GetEffectiveNcDependencyList()?.OfType<IStrokeLimitConfig>().FirstOrDefault();

        /// <summary>
        /// Writes negative/positive limit pairs for each axis name into the soft-NC stroke config;
        /// `limits` must hold two values per axis, ordered [neg0, pos0, neg1, pos1, ...]. Both
        /// stroke-limit PUT handlers call it after updating `HardNcEnv`, so the two stores stay in
        /// step.
        /// </summary>
        private void SetSoftNcStrokeLimits(string[] axes, double[] limits)
        {
            // Read the property once: each access walks the effective dependency list again, and
            // one local keeps every write of the loop on the same config object.
            IStrokeLimitConfig? config = SoftNcStrokeConfig;
            // With no stroke-limit dependency the soft-NC side is skipped silently; the caller has
            // already written `HardNcEnv`, so the request still succeeds.
            if (config == null) return;
            // For axes {X, Y, Z} and limits [-500, 500, -300, 300, -400, 0], the loop gives X
            // -500/500, Y -300/300 and Z -400/0.
            for (int i = 0; i < axes.Length; i++)
            {
                // Index `i * 2` is the negative limit and `i * 2 + 1` the positive limit of axis
                // `i`, matching the flattened [min, max] order of the GET endpoints.
                config.SetNegativeLimit(axes[i], limits[i * 2]);
                config.SetPositiveLimit(axes[i], limits[i * 2 + 1]);
            }
        }

        /// <summary>
        /// Describe the expected number of values for a malformed-request <c>400</c> body.
        /// </summary>
        private static string ExpectedValuesMessage(int count, string shape, double[]? received)
            => $"Expected {count} values {shape}; got {(received == null ? "none" : received.Length.ToString())}."; // basic-latin-allowed

        /// <summary>
        /// Receives its collaborators by dependency injection; no request state is kept on the
        /// controller itself.
        /// </summary>
        public ControllerController(
            IProjectService projectService,
            ProjectDisplayeeService projectDisplayeeService,
            RenderingService renderingService,
            IndexService indexService,
            ILogger<ControllerController> logger)
        {
            // Stored without validation.
            ProjectService = projectService;
            ProjectDisplayeeService = projectDisplayeeService;
            RenderingService = renderingService;
            IndexService = indexService;
            Logger = logger;
        }

        /// <summary>Initialize the controller: register the current NC environment under a new key.</summary>
        [HttpPost("initialize")]
        public ActionResult<ControllerInitResponse> Initialize()
        {
            // Recurring pattern: any exception inside the handler is logged with its stack and
            // answered as 500 carrying only the exception message.
            try
            {
                var project = ProjectService.MachiningProject;
                // A null project and a project without `NcEnv` both land here, since `?.` turns a
                // missing project into a null `NcEnv`.
                if (project?.NcEnv == null)
                {
                    return NotFound(ApiError.NoNcEnvConfiguration());
                }

                // The "N" format writes the GUID as 32 hex digits without hyphens, so keys look
                // like the fixed prefix followed by those digits, and each call yields a distinct
                // key.
                var generatedKey = $"controller.ncenv.{Guid.NewGuid():N}"; // basic-latin-allowed
                // Every call adds a new entry; nothing in this controller removes keys from the
                // index.
                IndexService[generatedKey] = project.NcEnv;

                // The brand goes out as its underlying integer, the same form that `GetCncBrand`
                // and `Update` return.
                return Ok(new ControllerInitResponse
                {
                    NcEnvKey = generatedKey,
                    CncBrand = (int)project.NcEnv.CncBrand
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to initialize controller");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>
        /// Adopt the <see cref="HardNcEnv"/> held by the <see cref="IndexService"/>
        /// under the given key as the project's NC environment. A missing key fails
        /// with <c>404</c>, a key holding another type with <c>409</c>.
        /// </summary>
        [HttpPost("update")]
        public ActionResult<int> Update([FromQuery] string ncEnvKey)
        {
            // This handler has no try/catch, so exceptions here reach the framework's own handling
            // rather than the 500-with-message path used elsewhere.
            var project = ProjectService.MachiningProject;
            if (project == null)
            {
                return NotFound(ApiError.NoProjectLoaded());
            }
            // The project check comes first, so a missing project answers 404 even when the key is
            // also empty.
            if (string.IsNullOrEmpty(ncEnvKey))
            {
                return BadRequest("ncEnvKey is required");
            }
            // A key the index does not hold answers 404, distinct from the 409 for a key holding
            // the wrong type.
            if (!IndexService.TryGetValue(ncEnvKey, out var obj))
            {
                return NotFound($"Key '{ncEnvKey}' not found");
            }
            // A stored null also fails this pattern; `obj?.GetType()?.Name` then yields null,
            // which interpolates as an empty type name.
            if (obj is not HardNcEnv hardNcEnv)
            {
                return Conflict($"Key '{ncEnvKey}' is not a HardNcEnv (got {obj?.GetType()?.Name})");
            }

            // Later endpoints read from the adopted object; the soft-NC stroke-limit dependency is
            // not touched by this swap.
            project.NcEnv = hardNcEnv;
            return Ok((int)hardNcEnv.CncBrand);
        }

        /// <summary>Get the current CNC brand setting.</summary>
        [HttpGet("cnc-brand")]
        public ActionResult<int> GetCncBrand()
        {
            try
            {
                var project = ProjectService.MachiningProject;
                if (project?.NcEnv == null)
                {
                    return NotFound(ApiError.NoNcEnvConfiguration());
                }
                // Cast to int so the JSON body is the numeric brand value.
                return Ok((int)project.NcEnv.CncBrand);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to get CNC brand");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Get the current rapid feedrate in mm/min.</summary>
        [HttpGet("rapid-feedrate")]
        public ActionResult<double> GetRapidFeedrate()
        {
            try
            {
                var project = ProjectService.MachiningProject;
                if (project?.NcEnv == null)
                {
                    return NotFound(ApiError.NoNcEnvConfiguration());
                }
                // Returned in mm/min as stored; `UpdateRapidFeedrate` writes the same field with
                // no unit conversion.
                return Ok(project.NcEnv.RapidFeedrate_mmdmin);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to get rapid feedrate");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Get the current tooling time in seconds.</summary>
        [HttpGet("tooling-time")]
        public ActionResult<double> GetToolingTime()
        {
            try
            {
                var project = ProjectService.MachiningProject;
                if (project?.NcEnv == null)
                {
                    return NotFound(ApiError.NoNcEnvConfiguration());
                }
                // `TotalSeconds` includes fractions: a tooling time of 1.5 minutes is returned as
                // 90.
                return Ok(project.NcEnv.ToolingTime.TotalSeconds);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to get tooling time");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>
        /// Get the current XYZ stroke limits in mm, flattened <c>[minX, maxX, minY, maxY,
        /// minZ, maxZ]</c>. Each value comes from the soft-NC stroke-limit dependency when
        /// it provides one, otherwise from <see cref="HardNcEnv.StrokeLimitXyz_mm"/>.
        /// </summary>
        [HttpGet("stroke-limit-xyz")]
        public ActionResult<double[]> GetStrokeLimitXyz()
        {
            try
            {
                var project = ProjectService.MachiningProject;
                if (project?.NcEnv == null)
                {
                    return NotFound(ApiError.NoNcEnvConfiguration());
                }
                // Fallback source when the soft-NC dependency supplies no value; `Min` holds the
                // lower limits and `Max` the upper ones.
                var limitTable = project.NcEnv.StrokeLimitXyz_mm;
                // Captured once so all six reads below consult the same config object.
                var strokeConfig = SoftNcStrokeConfig;
                // The fallback applies value by value: if the config returns a limit for X but
                // null for Z, X comes from the config and Z from `limitTable`.
                return Ok(new[]
                {
                    strokeConfig?.GetNegativeLimit("X") ?? limitTable.Min.X,
                    strokeConfig?.GetPositiveLimit("X") ?? limitTable.Max.X,
                    strokeConfig?.GetNegativeLimit("Y") ?? limitTable.Min.Y,
                    strokeConfig?.GetPositiveLimit("Y") ?? limitTable.Max.Y,
                    strokeConfig?.GetNegativeLimit("Z") ?? limitTable.Min.Z,
                    strokeConfig?.GetPositiveLimit("Z") ?? limitTable.Max.Z,
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to get XYZ stroke limits");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>
        /// Get the current ABC stroke limits in degrees, flattened <c>[minA, maxA, minB,
        /// maxB, minC, maxC]</c>. Each value comes from the soft-NC stroke-limit dependency
        /// when it provides one, otherwise from the radian-stored
        /// <see cref="HardNcEnv.StrokeLimitAbc_rad"/> converted to degrees.
        /// </summary>
        [HttpGet("stroke-limit-abc")]
        public ActionResult<double[]> GetStrokeLimitAbc()
        {
            try
            {
                var project = ProjectService.MachiningProject;
                if (project?.NcEnv == null)
                {
                    return NotFound(ApiError.NoNcEnvConfiguration());
                }
                // Stored in radians; only the fallback values are converted below.
                var limitTable = project.NcEnv.StrokeLimitAbc_rad;
                var strokeConfig = SoftNcStrokeConfig;
                // Soft-NC values are returned without conversion because `UpdateStrokeLimitAbc`
                // stores degrees there; a hard-NC fallback of π/2 rad is returned as 90.
                return Ok(new[]
                {
                    strokeConfig?.GetNegativeLimit("A") ?? MathUtil.ToDeg(limitTable.Min.X),
                    strokeConfig?.GetPositiveLimit("A") ?? MathUtil.ToDeg(limitTable.Max.X),
                    strokeConfig?.GetNegativeLimit("B") ?? MathUtil.ToDeg(limitTable.Min.Y),
                    strokeConfig?.GetPositiveLimit("B") ?? MathUtil.ToDeg(limitTable.Max.Y),
                    strokeConfig?.GetNegativeLimit("C") ?? MathUtil.ToDeg(limitTable.Min.Z),
                    strokeConfig?.GetPositiveLimit("C") ?? MathUtil.ToDeg(limitTable.Max.Z),
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to get ABC stroke limits");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>
        /// Get the max rotary speeds for A, B, C axes in rpm. Converted from the
        /// <c>rad/s</c> stored on <see cref="HardNcEnv"/>.
        /// </summary>
        [HttpGet("max-rotary-speed-abc")]
        public ActionResult<double[]> GetMaxRotarySpeedAbc()
        {
            try
            {
                var project = ProjectService.MachiningProject;
                if (project?.NcEnv == null)
                {
                    return NotFound(ApiError.NoNcEnvConfiguration());
                }
                // The X, Y and Z components of this vector carry the A, B and C axis speeds
                // respectively.
                var speeds = project.NcEnv.MaxRotarySpeedABC_radds;
                // Output order is A, B, C; a stored 2π rad/s (about 6.283) comes back as 60 rpm.
                return Ok(new[]
                {
                    MathUtil.Convert_radds_To_rpm(speeds.X),
                    MathUtil.Convert_radds_To_rpm(speeds.Y),
                    MathUtil.Convert_radds_To_rpm(speeds.Z),
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to get max rotary speeds");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Get the shortest rotary path setting.</summary>
        [HttpGet("shortest-rotary")]
        public ActionResult<bool> GetShortestRotary()
        {
            try
            {
                var project = ProjectService.MachiningProject;
                if (project?.NcEnv == null)
                {
                    return NotFound(ApiError.NoNcEnvConfiguration());
                }
                // Read straight from `HardNcEnv` with no conversion.
                return Ok(project.NcEnv.EnableShortestRotary);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to get shortest rotary setting");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Get whether ideal machining-act offsets depend on the tool house.</summary>
        [HttpGet("ideal-offset-dependent")]
        public ActionResult<bool> GetIdealOffsetDependent()
        {
            try
            {
                var project = ProjectService.MachiningProject;
                // The value lives on the runner config, yet this endpoint and its PUT also require
                // `NcEnv`, so they answer 404 for a loaded project without one, unlike the
                // deflection, stroke-check and truncation endpoints.
                if (project?.NcEnv == null)
                {
                    return NotFound(ApiError.NoNcEnvConfiguration());
                }
                return Ok(project.MachiningActRunnerConfig.IsIdealOffsetDependentOnToolHouse);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to get ideal offset dependent setting");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Update whether ideal machining-act offsets depend on the tool house.</summary>
        [HttpPut("ideal-offset-dependent")]
        public async Task<ActionResult> UpdateIdealOffsetDependent([FromBody] bool value)
        {
            try
            {
                var project = ProjectService.MachiningProject;
                if (project?.NcEnv == null)
                {
                    return NotFound(ApiError.NoNcEnvConfiguration());
                }
                // Written into the project's runner config, so it affects later machining-act runs
                // that read this config.
                project.MachiningActRunnerConfig.IsIdealOffsetDependentOnToolHouse = value;
                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to update ideal offset dependent setting");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Get whether deflection-based tool-path transformation is enabled.</summary>
        [HttpGet("deflection-transformation")]
        public ActionResult<bool> GetDeflectionTransformation()
        {
            try
            {
                var project = ProjectService.MachiningProject;
                // Only the project is required here; `NcEnv` may be absent.
                if (project == null)
                {
                    return NotFound(ApiError.NoProjectLoaded());
                }
                // Read from the runner config, not from `HardNcEnv`.
                return Ok(project.MachiningActRunnerConfig.EnableDeflectionTransformation);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to get deflection transformation setting");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Update whether deflection-based tool-path transformation is enabled.</summary>
        [HttpPut("deflection-transformation")]
        public ActionResult UpdateDeflectionTransformation([FromBody] bool value)
        {
            try
            {
                var project = ProjectService.MachiningProject;
                if (project == null)
                {
                    return NotFound(ApiError.NoProjectLoaded());
                }
                // Stored as given; a JSON body that is not a boolean fails model binding before
                // this method runs.
                project.MachiningActRunnerConfig.EnableDeflectionTransformation = value;
                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to update deflection transformation setting");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>
        /// Get whether stroke-limit checking is enabled for machining acts. The flag lives
        /// on the project's <see cref="MachiningActRunnerConfig"/>.
        /// </summary>
        [HttpGet("stroke-limit-check")]
        public ActionResult<bool> GetStrokeLimitCheck()
        {
            try
            {
                var project = ProjectService.MachiningProject;
                if (project == null)
                {
                    return NotFound(ApiError.NoProjectLoaded());
                }
                // Read from the runner config; this flag is separate from the stroke limits
                // themselves, which live on `HardNcEnv` and the soft-NC dependency.
                return Ok(project.MachiningActRunnerConfig.EnableStrokeLimitCheck);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to get stroke limit check setting");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Update whether stroke-limit checking is enabled for machining acts.</summary>
        [HttpPut("stroke-limit-check")]
        public ActionResult UpdateStrokeLimitCheck([FromBody] bool value)
        {
            try
            {
                var project = ProjectService.MachiningProject;
                if (project == null)
                {
                    return NotFound(ApiError.NoProjectLoaded());
                }
                // Only toggles the check; the limit values are left as they are.
                project.MachiningActRunnerConfig.EnableStrokeLimitCheck = value;
                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to update stroke limit check setting");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>
        /// Get whether chip/stock truncation is enabled during machining acts. The flag
        /// lives on the project's <see cref="MachiningActRunnerConfig"/>.
        /// </summary>
        [HttpGet("chip-stock-truncation")]
        public ActionResult<bool> GetChipStockTruncation()
        {
            try
            {
                var project = ProjectService.MachiningProject;
                if (project == null)
                {
                    return NotFound(ApiError.NoProjectLoaded());
                }
                // Same runner-config pattern as the other flags: project required, `NcEnv` not.
                return Ok(project.MachiningActRunnerConfig.EnableChipStockTruncation);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to get chip stock truncation setting");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Update whether chip/stock truncation is enabled during machining acts.</summary>
        [HttpPut("chip-stock-truncation")]
        public ActionResult UpdateChipStockTruncation([FromBody] bool value)
        {
            try
            {
                var project = ProjectService.MachiningProject;
                if (project == null)
                {
                    return NotFound(ApiError.NoProjectLoaded());
                }
                // Stored directly with no further side effects in this controller.
                project.MachiningActRunnerConfig.EnableChipStockTruncation = value;
                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to update chip stock truncation setting");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>
        /// Get whether spindle-slowdown feedback is enabled during machining acts. The
        /// flag lives on the project's <see cref="MachiningActRunnerConfig"/>.
        /// </summary>
        [HttpGet("spindle-slowdown-feedback")]
        public ActionResult<bool> GetSpindleSlowdownFeedback()
        {
            try
            {
                var project = ProjectService.MachiningProject;
                if (project == null)
                {
                    return NotFound(ApiError.NoProjectLoaded());
                }
                // Read from the runner config, like the other machining-act flags.
                return Ok(project.MachiningActRunnerConfig.EnableSpindleSlowdownFeedback);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to get spindle slowdown feedback setting");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Update whether spindle-slowdown feedback is enabled during machining acts.</summary>
        [HttpPut("spindle-slowdown-feedback")]
        public ActionResult UpdateSpindleSlowdownFeedback([FromBody] bool value)
        {
            try
            {
                var project = ProjectService.MachiningProject;
                if (project == null)
                {
                    return NotFound(ApiError.NoProjectLoaded());
                }
                // Stored directly; no other setting is adjusted alongside it.
                project.MachiningActRunnerConfig.EnableSpindleSlowdownFeedback = value;
                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to update spindle slowdown feedback setting");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>
        /// Get the rapid-cut volume threshold (mm³) held by the project's
        /// <see cref="MachiningActRunnerConfig"/>.
        /// </summary>
        [HttpGet("rapid-cut-volume-threshold")]
        public ActionResult<double> GetRapidCutVolumeThreshold()
        {
            try
            {
                var project = ProjectService.MachiningProject;
                if (project == null)
                {
                    return NotFound(ApiError.NoProjectLoaded());
                }
                // Returned in mm³ as stored.
                return Ok(project.MachiningActRunnerConfig.RapidCutVolumeThreshold_mm3);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to get rapid-cut volume threshold");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Update the rapid-cut volume threshold (mm³).</summary>
        [HttpPut("rapid-cut-volume-threshold")]
        public ActionResult UpdateRapidCutVolumeThreshold([FromBody] double value)
        {
            try
            {
                var project = ProjectService.MachiningProject;
                if (project == null)
                {
                    return NotFound(ApiError.NoProjectLoaded());
                }
                // `double.IsFinite` rejects NaN and both infinities; the sign test rejects
                // negatives. So -1 and NaN answer 400, while 0 and 2.5 are stored.
                if (!double.IsFinite(value) || value < 0)
                {
                    return BadRequest($"The rapid-cut volume threshold must be a finite number of 0 or more (mm³); got {value}."); // basic-latin-allowed
                }
                // Reached only with a finite, non-negative value.
                project.MachiningActRunnerConfig.RapidCutVolumeThreshold_mm3 = value;
                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to update rapid-cut volume threshold");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>
        /// Get the radius offset basis held by the project's
        /// <see cref="MachiningActRunnerConfig"/>, as its enum name.
        /// </summary>
        [HttpGet("radius-offset-basis")]
        public ActionResult<string> GetRadiusOffsetBasis()
        {
            try
            {
                var project = ProjectService.MachiningProject;
                // `NcEnv` is required even though the basis is held on the runner config.
                if (project?.NcEnv == null)
                {
                    return NotFound(ApiError.NoNcEnvConfiguration());
                }
                // `ToString` gives the member name, the same form the PUT endpoint parses back.
                return Ok(project.MachiningActRunnerConfig.RadiusOffsetBasis.ToString());
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to get radius offset basis");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Update the radius offset basis from its enum name (case-insensitive).</summary>
        [HttpPut("radius-offset-basis")]
        public ActionResult UpdateRadiusOffsetBasis([FromBody] string value)
        {
            try
            {
                var project = ProjectService.MachiningProject;
                if (project?.NcEnv == null)
                {
                    return NotFound(ApiError.NoNcEnvConfiguration());
                }
                // The value is trimmed and matched ignoring case, so " diameter " and "DIAMETER"
                // resolve alike if such a member exists; a null body gives a null string, which
                // fails the parse. `Enum.TryParse` also accepts numeric strings.
                if (!Enum.TryParse<RadiusOffsetBasis>(value?.Trim(), ignoreCase: true, out var parsed))
                {
                    // An unknown name is answered with 200 and a body whose `success` is false,
                    // not with 400, so clients must inspect the body; the message lists every
                    // valid member name.
                    return Ok(new
                    {
                        success = false,
                        message = $"Unknown radius basis '{value}'; expected one of: {string.Join(", ", Enum.GetNames(typeof(RadiusOffsetBasis)))}"
                    });
                }
                // Also used by `SetIdealOffsetFromToolhouse` when it rebuilds the ideal offsets.
                project.MachiningActRunnerConfig.RadiusOffsetBasis = parsed;
                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to update radius offset basis");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Get the ISO coordinate table.</summary>
        [HttpGet("iso-coordinate-table")]
        public ActionResult<List<IsoCoordinateTableEntry>> GetIsoCoordinateTable()
        {
            try
            {
                var project = ProjectService.MachiningProject;
                var ncEnv = project?.NcEnv;

                // A null project, a null `NcEnv` and a null table all answer the same 404 here.
                if (ncEnv?.IsoCoordinateTable == null)
                {
                    return NotFound("No ISO coordinate table found");
                }

                // Each key/vector pair becomes one DTO, in the table's enumeration order; the keys
                // are strings and are passed through unchanged.
                var result = ncEnv.IsoCoordinateTable.Select(kvp => new IsoCoordinateTableEntry
                {
                    Index = kvp.Key,
                    X = kvp.Value.X,
                    Y = kvp.Value.Y,
                    Z = kvp.Value.Z
                }).ToList();

                return Ok(result);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to get ISO coordinate table");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Update a single entry in the ISO coordinate table.</summary>
        [HttpPut("iso-coordinate-table/{index}")]
        public ActionResult UpdateIsoCoordinateEntry(string index, [FromBody] IsoCoordinateTableEntry entry)
        {
            try
            {
                var project = ProjectService.MachiningProject;
                var ncEnv = project?.NcEnv;

                if (ncEnv?.IsoCoordinateTable == null)
                {
                    return NotFound("No ISO coordinate table found");
                }

                // Only existing keys can be edited; this endpoint never adds an entry, and an
                // unknown key answers 400 rather than 404.
                if (!ncEnv.IsoCoordinateTable.ContainsKey(index))
                {
                    return BadRequest("Invalid index");
                }

                // A null body makes `entry.X` throw inside the try, which surfaces as 500 rather
                // than 400.
                ncEnv.IsoCoordinateTable[index] = new vec3d_t(entry.X, entry.Y, entry.Z);

                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to update ISO coordinate entry");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Set an ISO coordinate entry to the current program zero position.</summary>
        [HttpPost("iso-coordinate-table/{index}/set-to-program-zero")]
        public ActionResult SetIsoCoordinateToProgramZero(string index)
        {
            try
            {
                var project = ProjectService.MachiningProject;
                var ncEnv = project?.NcEnv;

                if (ncEnv?.IsoCoordinateTable == null)
                {
                    return NotFound("No ISO coordinate table found");
                }

                if (!ncEnv.IsoCoordinateTable.ContainsKey(index))
                {
                    return BadRequest("Invalid index");
                }

                // Obtained through the local project service; a null service is treated like
                // missing equipment.
                var machiningEquipment = LocalProjectService?.MachiningEquipment;
                // The out value is used only when the call succeeds, because the short-circuit
                // `||` returns 400 first.
                if (machiningEquipment == null ||
                    !Hi.Machining.MachiningEquipmentUtils.MachiningEquipmentUtil
                        .TryGetMachinePositionAtProgramZero(machiningEquipment, out var machinePosAtProgramZero))
                {
                    return BadRequest("Could not get machine position at program zero");
                }

                // The machine position at program zero becomes the offset for this key,
                // overwriting any previous value.
                ncEnv.IsoCoordinateTable[index] = machinePosAtProgramZero;

                // Echoes the stored vector so the client can update its row without a second GET.
                return Ok(new IsoCoordinateTableEntry
                {
                    Index = index,
                    X = machinePosAtProgramZero.X,
                    Y = machinePosAtProgramZero.Y,
                    Z = machinePosAtProgramZero.Z
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to set ISO coordinate to program zero");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Set an ISO coordinate entry to the machine origin (zero).</summary>
        [HttpPost("iso-coordinate-table/{index}/set-to-machine-zero")]
        public ActionResult SetIsoCoordinateToMachineZero(string index)
        {
            try
            {
                var project = ProjectService.MachiningProject;
                var ncEnv = project?.NcEnv;

                if (ncEnv?.IsoCoordinateTable == null)
                {
                    return NotFound("No ISO coordinate table found");
                }

                if (!ncEnv.IsoCoordinateTable.ContainsKey(index))
                {
                    return BadRequest("Invalid index");
                }

                // Resets the offset so this work coordinate coincides with the machine origin.
                ncEnv.IsoCoordinateTable[index] = vec3d_t.Zero;

                return Ok(new IsoCoordinateTableEntry
                {
                    Index = index,
                    X = 0,
                    Y = 0,
                    Z = 0
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to set ISO coordinate to machine zero");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>
        /// Align the workpiece program zero to the given ISO coordinate entry through
        /// <c>MachiningEquipmentUtil.TryAlignWorkpieceProgramZeroToIso</c>. Returns the
        /// assigned program zero position and the serialized transformer of the
        /// fixture's geometry-anchor-to-table-mount branch before and after the
        /// alignment, so the client can revert it.
        /// </summary>
        [HttpPost("iso-coordinate-table/{index}/align-workpiece-program-zero")]
        public ActionResult<AlignWorkpieceProgramZeroResponse> AlignWorkpieceProgramZeroToIso(string index)
        {
            try
            {
                // The same table and key checks as the other ISO endpoints come first, so an
                // unknown key fails before the setup equipment is touched.
                var ncEnv = ProjectService.MachiningProject?.NcEnv;
                if (ncEnv?.IsoCoordinateTable == null)
                {
                    return NotFound("No ISO coordinate table found");
                }
                if (!ncEnv.IsoCoordinateTable.ContainsKey(index))
                {
                    return BadRequest("Invalid index");
                }

                // Both are needed: the setup equipment for the alignment and the fixture for
                // capturing its branch transformer.
                var setupEquipment = LocalProjectService?.SetupEquipment;
                var fixture = LocalProjectService?.Fixture;
                if (setupEquipment == null || fixture == null)
                {
                    return BadRequest("Workpiece, Fixture, or Xyzabc machine tool missing");
                }

                // Captured before the alignment so the client can revert it.
                var previousTransformerXml = Branch.Get(fixture.GeomAnchor, fixture.TableMount)
                    ?.Transformer?.MakeXmlSource(null, null, false)?.ToString();

                // The key is known to exist from the check above, so this indexer read returns the
                // offset to align to.
                var isoCoordinateOffset = ncEnv.IsoCoordinateTable[index];
                // Collects the helper's diagnostic messages so a failure can report them.
                var messages = new List<IMessage>();
                if (!MachiningEquipmentUtil.TryAlignWorkpieceProgramZeroToIso(
                        setupEquipment,
                        isoCoordinateOffset,
                        out var assignedZeroPositionInMc,
                        new ActionProgress<IMessage>(messages.Add)))
                {
                    // Messages are joined with single spaces; when the helper failed without
                    // reporting any, a generic text names the likely missing parts.
                    return BadRequest(messages.Count > 0
                        ? string.Join(" ", messages.Select(m => m.GetNotification()))
                        : "Workpiece, Fixture, or Xyzabc machine tool missing");
                }

                // Notify the edit so dependent caches and the display are refreshed.
                var resetMessageCollector = new MessageCollector();
                // Runs only after a successful alignment; the collector gathers the notifications
                // that are returned to the client.
                LocalProjectService?.NotifySetupEquipmentEdited(resetMessageCollector);

                // Read after the alignment so the response carries both states; either may be null
                // when the fixture has no direct anchor-to-mount branch.
                var currentTransformerXml = Branch.Get(fixture.GeomAnchor, fixture.TableMount)
                    ?.Transformer?.MakeXmlSource(null, null, false)?.ToString();

                // `PreviousTransformerXml` is what a client sends back to the revert endpoint.
                return Ok(new AlignWorkpieceProgramZeroResponse
                {
                    AssignedX = assignedZeroPositionInMc.X,
                    AssignedY = assignedZeroPositionInMc.Y,
                    AssignedZ = assignedZeroPositionInMc.Z,
                    PreviousTransformerXml = previousTransformerXml,
                    CurrentTransformerXml = currentTransformerXml,
                    Messages = SessionSinkDtoMapper.ToShellDtos(resetMessageCollector)
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to align workpiece program zero to ISO");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>
        /// Revert an alignment made by <c>POST .../align-workpiece-program-zero</c>: the
        /// given serialized transformer is restored onto the fixture's
        /// geometry-anchor-to-table-mount branch.
        /// </summary>
        [HttpPost("iso-coordinate-table/revert-align-workpiece-program-zero")]
        public ActionResult RevertAlignWorkpieceProgramZeroToIso([FromBody] RevertAlignWorkpieceProgramZeroRequest request)
        {
            try
            {
                // A null body and an empty XML string are rejected alike before any project state
                // is read.
                if (request == null || string.IsNullOrEmpty(request.TransformerXml))
                {
                    return BadRequest("transformerXml is required");
                }

                // Only the fixture is needed; the setup equipment is reached solely through the
                // edit notification below.
                var fixture = LocalProjectService?.Fixture;
                if (fixture == null)
                {
                    return BadRequest(ApiError.NoFixture());
                }

                // Parsed in its own try so malformed XML answers 400 with the parser's message
                // instead of reaching the outer 500 path.
                XElement transformerXml;
                try
                {
                    transformerXml = XElement.Parse(request.TransformerXml);
                }
                catch (Exception parseEx)
                {
                    return BadRequest($"Invalid transformerXml: {parseEx.Message}");
                }

                // Deserialization problems are sent to the logger rather than returned to the
                // client.
                IProgress<object> xferErrors = ActionProgress<object>.FromLogger(Logger);
                // Builds the transformer object from its XML; a null result means the XML did not
                // yield an `ITransformer`.
                var restoredTransformer = XFactory.Gen<ITransformer>(transformerXml, null, xferErrors, true);
                if (restoredTransformer == null)
                {
                    return BadRequest("transformerXml did not resolve to an ITransformer");
                }

                // Looked up after parsing, so bad XML is reported before topology problems.
                var branch = Branch.Get(fixture.GeomAnchor, fixture.TableMount);
                if (branch == null)
                {
                    // Unlike the align endpoint, which only records a null XML in that case,
                    // revert needs the branch to exist and answers 409 without it.
                    return Conflict("The fixture has no branch straight from its geometry anchor to its table mount; edit its topology instead.");
                }
                // Replaces the branch's transformer with the restored one, reversing the change
                // the align endpoint made.
                branch.Transformer = restoredTransformer;

                // Notify the edit so dependent caches and the display are refreshed.
                var fixtureRedrawMarks = new MessageCollector();
                // Same edit notification as after alignment, so the restored placement is
                // reflected in dependent state.
                LocalProjectService?.NotifySetupEquipmentEdited(fixtureRedrawMarks);

                // The notifications are returned under `fixtureRedrawMessages`.
                return Ok(new
                {
                    fixtureRedrawMessages = SessionSinkDtoMapper.ToShellDtos(fixtureRedrawMarks)
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to revert align-workpiece-program-zero");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>
        /// Update the ISO coordinate entry selected on the execution display.
        /// </summary>
        [HttpPut("iso-coordinate-selection")]
        public ActionResult UpdateIsoCoordinateSelection(
            [FromBody] IsoCoordinateSelectionRequest request)
        {
            try
            {
                // Either the execution displayee or its ISO entry displayee may be absent.
                var isoDisplayee = ProjectDisplayeeService.ExecutionDisplayee?.IsoCoordinateEntryDisplayee;
                if (isoDisplayee != null)
                {
                    // Only the display's selected ID changes; the ISO table itself is not
                    // modified.
                    isoDisplayee.IsoCoordinateId = request.SelectedId;
                }
                // Answers 200 even when there is no displayee to update, so success does not
                // confirm that a selection was applied.
                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to update ISO coordinate selection");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Get the Heidenhain datum preset table.</summary>
        [HttpGet("heidenhain-datum-preset-table")]
        public ActionResult<List<DatumTableEntry>> GetHeidenhainDatumPresetTable()
        {
            try
            {
                var project = ProjectService.MachiningProject;
                var ncEnv = project?.NcEnv;

                if (ncEnv?.HeidenhainDatumPresetTable == null)
                {
                    return NotFound("No Heidenhain datum preset table found");
                }

                // Same projection as the ISO table, but the keys here are integers.
                var result = ncEnv.HeidenhainDatumPresetTable.Select(kvp => new DatumTableEntry
                {
                    Index = kvp.Key,
                    X = kvp.Value.X,
                    Y = kvp.Value.Y,
                    Z = kvp.Value.Z
                }).ToList();

                return Ok(result);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to get Heidenhain datum preset table");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Update a single entry in the Heidenhain datum preset table.</summary>
        [HttpPut("heidenhain-datum-preset-table/{index}")]
        public ActionResult UpdateHeidenhainDatumPresetEntry(int index, [FromBody] DatumTableEntry entry)
        {
            try
            {
                var project = ProjectService.MachiningProject;
                var ncEnv = project?.NcEnv;

                if (ncEnv?.HeidenhainDatumPresetTable == null)
                {
                    return NotFound("No Heidenhain datum preset table found");
                }

                // Unlike the ISO endpoints there is no key check; the index goes straight to the
                // table's indexer, and a null body throws and yields 500.
                ncEnv.HeidenhainDatumPresetTable[index] = new vec3d_t(entry.X, entry.Y, entry.Z);

                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to update Heidenhain datum preset entry");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Reset a Heidenhain datum preset entry to the zero vector.</summary>
        [HttpPost("heidenhain-datum-preset-table/{index}/reset")]
        public ActionResult ResetHeidenhainDatumPresetEntry(int index)
        {
            try
            {
                var ncEnv = ProjectService.MachiningProject?.NcEnv;

                if (ncEnv?.HeidenhainDatumPresetTable == null)
                {
                    return NotFound("No Heidenhain datum preset table found");
                }

                // Also written without a key check, so the outcome for an index the table lacks
                // depends on the table's indexer.
                ncEnv.HeidenhainDatumPresetTable[index] = vec3d_t.Zero;

                // Echoes the zeroed entry in the same DTO shape that the GET returns.
                return Ok(new DatumTableEntry { Index = index, X = 0, Y = 0, Z = 0 });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to reset Heidenhain datum preset entry");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Get the Heidenhain datum shift table.</summary>
        [HttpGet("heidenhain-datum-shift-table")]
        public ActionResult<List<DatumTableEntry>> GetHeidenhainDatumShiftTable()
        {
            try
            {
                var project = ProjectService.MachiningProject;
                var ncEnv = project?.NcEnv;

                if (ncEnv?.HeidenhainDatumShiftTable == null)
                {
                    return NotFound("No Heidenhain datum shift table found");
                }

                // Projected like the preset table, one DTO per integer key.
                var result = ncEnv.HeidenhainDatumShiftTable.Select(kvp => new DatumTableEntry
                {
                    Index = kvp.Key,
                    X = kvp.Value.X,
                    Y = kvp.Value.Y,
                    Z = kvp.Value.Z
                }).ToList();

                return Ok(result);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to get Heidenhain datum shift table");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Update a single entry in the Heidenhain datum shift table.</summary>
        [HttpPut("heidenhain-datum-shift-table/{index}")]
        public ActionResult UpdateHeidenhainDatumShiftEntry(int index, [FromBody] DatumTableEntry entry)
        {
            try
            {
                var project = ProjectService.MachiningProject;
                var ncEnv = project?.NcEnv;

                if (ncEnv?.HeidenhainDatumShiftTable == null)
                {
                    return NotFound("No Heidenhain datum shift table found");
                }

                // Written without an existence check, like the preset table update.
                ncEnv.HeidenhainDatumShiftTable[index] = new vec3d_t(entry.X, entry.Y, entry.Z);

                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to update Heidenhain datum shift entry");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Reset a Heidenhain datum shift entry to the zero vector.</summary>
        [HttpPost("heidenhain-datum-shift-table/{index}/reset")]
        public ActionResult ResetHeidenhainDatumShiftEntry(int index)
        {
            try
            {
                var ncEnv = ProjectService.MachiningProject?.NcEnv;

                if (ncEnv?.HeidenhainDatumShiftTable == null)
                {
                    return NotFound("No Heidenhain datum shift table found");
                }

                // Zeroes the shift for this index; the preset table is untouched.
                ncEnv.HeidenhainDatumShiftTable[index] = vec3d_t.Zero;

                // Echoes the reset entry so the client can refresh its row.
                return Ok(new DatumTableEntry { Index = index, X = 0, Y = 0, Z = 0 });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to reset Heidenhain datum shift entry");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Get the milling tool offset table (tool-number keyed).</summary>
        [HttpGet("milling-tool-offset-table")]
        public ActionResult<MillingToolOffsetTable> GetMillingToolOffsetTable()
        {
            try
            {
                var project = ProjectService.MachiningProject;
                var ncEnv = project?.NcEnv;

                if (ncEnv?.MillingToolOffsetTable == null)
                {
                    return NotFound("No milling tool offset table found");
                }

                // The table object itself is serialized, so the JSON shape is whatever its public
                // members produce.
                return Ok(ncEnv.MillingToolOffsetTable);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to get milling tool offset table");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Replace the milling tool offset table wholesale.</summary>
        [HttpPut("milling-tool-offset-table")]
        public ActionResult UpdateMillingToolOffsetTable([FromBody] MillingToolOffsetTable offsetTable)
        {
            try
            {
                var project = ProjectService.MachiningProject;
                var ncEnv = project?.NcEnv;

                if (ncEnv == null)
                {
                    return NotFound(ApiError.NoNcEnv());
                }

                // The bound body replaces the whole table; a null body is stored as is, after
                // which the other offset-table endpoints answer 404.
                ncEnv.MillingToolOffsetTable = offsetTable;
                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to update milling tool offset table");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Update a single entry in the milling tool offset table.</summary>
        [HttpPut("milling-tool-offset-table/{toolId:int}")]
        public ActionResult UpdateMillingToolOffsetRow(int toolId, [FromBody] MillingToolOffsetTableRow row)
        {
            try
            {
                var ncEnv = ProjectService.MachiningProject?.NcEnv;
                var offsetTable = ncEnv?.MillingToolOffsetTable;

                if (offsetTable == null)
                {
                    return NotFound("No milling tool offset table found");
                }
                // The table check comes first, so a missing table answers 404 even when the row is
                // also missing.
                if (row == null)
                {
                    return BadRequest("Row is required");
                }

                // Writes the row under `toolId`; no existence check is made, so this endpoint can
                // also place a row under a new tool number.
                offsetTable[toolId] = row;

                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to update milling tool offset row");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Append a new tool offset row at the next available key.</summary>
        [HttpPost("milling-tool-offset-table")]
        public ActionResult<int> AddMillingToolOffsetRow()
        {
            try
            {
                var ncEnv = ProjectService.MachiningProject?.NcEnv;
                var offsetTable = ncEnv?.MillingToolOffsetTable;

                if (offsetTable == null)
                {
                    return NotFound("No milling tool offset table found");
                }

                // The new ID is one past the largest key, not the first gap: keys {1, 2, 7} give
                // 8, and an empty table gives 1.
                var newToolId = offsetTable.Keys.Count == 0 ? 1 : offsetTable.Keys.Max() + 1;
                // Starts from a default row, which the client then fills through the per-row PUT.
                offsetTable[newToolId] = new MillingToolOffsetTableRow();

                return Ok(newToolId);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to add milling tool offset row");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Remove a tool's offset row by tool number.</summary>
        [HttpDelete("milling-tool-offset-table/{toolId:int}")]
        public ActionResult DeleteMillingToolOffsetRow(int toolId)
        {
            try
            {
                var ncEnv = ProjectService.MachiningProject?.NcEnv;
                var offsetTable = ncEnv?.MillingToolOffsetTable;

                if (offsetTable == null)
                {
                    return NotFound("No milling tool offset table found");
                }

                // `Remove` reports whether the key was present, so an unknown tool number answers
                // 404.
                if (!offsetTable.Remove(toolId))
                {
                    return NotFound($"Tool id {toolId} not found in offset table");
                }

                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to delete milling tool offset row");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Rename a tool's key, preserving its row.</summary>
        [HttpPost("milling-tool-offset-table/{toolId:int}/rename")]
        public ActionResult RenameMillingToolOffsetRow(int toolId, [FromBody] int newToolId)
        {
            try
            {
                var project = ProjectService.MachiningProject;
                var offsetTable = project?.NcEnv?.MillingToolOffsetTable;

                if (offsetTable == null)
                {
                    return NotFound("No milling tool offset table found");
                }
                // The row is read before anything is removed, so a failed check leaves the table
                // unchanged.
                if (!offsetTable.TryGetValue(toolId, out var row))
                {
                    return NotFound($"Tool id {toolId} not found in offset table");
                }
                // Renaming a tool to its own number also hits this check and answers 400.
                if (offsetTable.ContainsKey(newToolId))
                {
                    return BadRequest($"Tool id {newToolId} already exists");
                }

                // Remove then insert: the same row object moves under the new key, and the old key
                // disappears.
                offsetTable.Remove(toolId);
                offsetTable[newToolId] = row;

                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to rename milling tool offset row");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Update the ideal offset table based on the current tool house.</summary>
        [HttpPost("set-ideal-offset-from-toolhouse")]
        public ActionResult SetIdealOffsetFromToolhouse()
        {
            try
            {
                var project = ProjectService.MachiningProject;
                var ncEnv = project?.NcEnv;

                // Dereferences the local service without `?.`; if it is null the exception lands
                // in the catch and answers 500.
                var machiningToolHouse = LocalProjectService.MachiningToolHouse;

                // A missing project, `NcEnv`, offset table or tool house all answer the same 404.
                if (ncEnv?.MillingToolOffsetTable == null || machiningToolHouse == null)
                {
                    return NotFound("Required configuration not found");
                }

                // Fills the table's ideal offsets from the tool house, using the runner config's
                // radius basis, or the enum's default value when no config is available.
                ncEnv.MillingToolOffsetTable.UpdateIdealMillingToolOffsetTableByToolHouse(
                    machiningToolHouse,
                    project?.MachiningActRunnerConfig?.RadiusOffsetBasis ?? default(RadiusOffsetBasis));

                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to set ideal offset from toolhouse");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Update the CNC brand setting.</summary>
        [HttpPut("cnc-brand")]
        public ActionResult UpdateCncBrand([FromBody] CncBrand brand)
        {
            try
            {
                var project = ProjectService.MachiningProject;
                var ncEnv = project?.NcEnv;

                if (ncEnv == null)
                {
                    return NotFound(ApiError.NoNcEnv());
                }

                // Changes only the brand field; the other NC settings and tables keep their
                // values.
                ncEnv.CncBrand = brand;

                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to update CNC brand");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>
        /// Get the Heidenhain master-axis char (one of A, B, C) held by
        /// <see cref="HardNcEnv.HeidenhainMasterAxisChar"/>.
        /// </summary>
        [HttpGet("heidenhain-master-axis-char")]
        public ActionResult<string> GetHeidenhainMasterAxisChar()
        {
            try
            {
                var ncEnv = ProjectService.MachiningProject?.NcEnv;
                if (ncEnv == null)
                {
                    return NotFound(ApiError.NoNcEnv());
                }
                // The stored char is returned as a one-character string.
                return Ok(ncEnv.HeidenhainMasterAxisChar.ToString());
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to get Heidenhain master-axis char");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Update the Heidenhain master-axis single char (one of A, B, C).</summary>
        [HttpPut("heidenhain-master-axis-char")]
        public ActionResult UpdateHeidenhainMasterAxisChar([FromBody] string value)
        {
            try
            {
                var ncEnv = ProjectService.MachiningProject?.NcEnv;
                if (ncEnv == null)
                {
                    return NotFound(ApiError.NoNcEnv());
                }
                // A null or empty body answers 400 before any character is read.
                if (string.IsNullOrEmpty(value))
                {
                    return BadRequest("Master-axis char required"); // basic-latin-allowed
                }
                // Only the first character counts and is upper-cased: "b" and "bx" both store 'B',
                // while "xB" is rejected.
                var normalized = char.ToUpperInvariant(value[0]);
                if (normalized != 'A' && normalized != 'B' && normalized != 'C')
                {
                    return BadRequest("Master-axis char must be one of A, B, or C"); // basic-latin-allowed
                }
                ncEnv.HeidenhainMasterAxisChar = normalized;
                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to update Heidenhain master-axis char");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Update the rapid feedrate in mm/min.</summary>
        [HttpPut("rapid-feedrate")]
        public ActionResult UpdateRapidFeedrate([FromBody] double value)
        {
            try
            {
                var project = ProjectService.MachiningProject;
                var ncEnv = project?.NcEnv;

                if (ncEnv == null)
                {
                    return NotFound(ApiError.NoNcEnv());
                }

                // Stored as given, without the range check used for the rapid-cut threshold.
                ncEnv.RapidFeedrate_mmdmin = value;

                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to update rapid feedrate");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Update the tooling time in seconds.</summary>
        [HttpPut("tooling-time")]
        public ActionResult UpdateToolingTime([FromBody] double seconds)
        {
            try
            {
                var project = ProjectService.MachiningProject;
                var ncEnv = project?.NcEnv;

                if (ncEnv == null)
                {
                    return NotFound(ApiError.NoNcEnv());
                }

                // Seconds become a `TimeSpan`: 90 stores one and a half minutes. Values that
                // `FromSeconds` cannot represent, such as NaN, throw and answer 500.
                ncEnv.ToolingTime = TimeSpan.FromSeconds(seconds);

                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to update tooling time");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Update the XYZ stroke limits in mm from the flattened <c>[minX, maxX, minY, maxY, minZ, maxZ]</c> array.</summary>
        [HttpPut("stroke-limit-xyz")]
        public ActionResult UpdateStrokeLimitXyz([FromBody] double[] limits)
        {
            try
            {
                var project = ProjectService.MachiningProject;
                var ncEnv = project?.NcEnv;

                if (ncEnv == null)
                {
                    return NotFound(ApiError.NoNcEnv());
                }

                // Validate before writing — without this, a missing or malformed
                // body throws IndexOutOfRangeException below, which the catch
                // converts to a misleading 500.
                if (limits == null || limits.Length != 6)
                {
                    // With a four-value body the message reads "Expected 6 values [minX, ...] in
                    // mm; got 4."; with no body it ends "got none."
                    return BadRequest(ExpectedValuesMessage(6, "[minX, maxX, minY, maxY, minZ, maxZ] in mm", limits));
                }

                // Reorders the flattened pairs into corner form: the three minima first, then the
                // three maxima. So [-500, 500, -300, 300, -400, 0] becomes min (-500, -300, -400)
                // and max (500, 300, 0).
                ncEnv.StrokeLimitXyz_mm = new box3d_t(
                    limits[0], limits[2], limits[4],
                    limits[1], limits[3], limits[5]);

                // The soft-NC dependency receives the same millimetre values, pair by pair.
                SetSoftNcStrokeLimits(new[] { "X", "Y", "Z" }, limits);

                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to update XYZ stroke limits");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Update the ABC stroke limits (in <b>degrees</b>) from the flattened <c>[minA, maxA, minB, maxB, minC, maxC]</c> array.</summary>
        [HttpPut("stroke-limit-abc")]
        public ActionResult UpdateStrokeLimitAbc([FromBody] double[] limits)
        {
            try
            {
                var project = ProjectService.MachiningProject;
                var ncEnv = project?.NcEnv;

                if (ncEnv == null)
                {
                    return NotFound(ApiError.NoNcEnv());
                }

                // Validate before writing — see UpdateStrokeLimitXyz.
                if (limits == null || limits.Length != 6)
                {
                    return BadRequest(ExpectedValuesMessage(6, "[minA, maxA, minB, maxB, minC, maxC] in degrees", limits));
                }

                // `HardNcEnv` stores radians, so each degree value is converted: 90 becomes π/2 ≈
                // 1.5708.
                ncEnv.StrokeLimitAbc_rad = new box3d_t(
                    MathUtil.ToRad(limits[0]), MathUtil.ToRad(limits[2]), MathUtil.ToRad(limits[4]),
                    MathUtil.ToRad(limits[1]), MathUtil.ToRad(limits[3]), MathUtil.ToRad(limits[5]));

                // The soft-NC dependency gets the unconverted degree values, which is why
                // `GetStrokeLimitAbc` returns its values without conversion.
                SetSoftNcStrokeLimits(new[] { "A", "B", "C" }, limits);

                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to update ABC stroke limits");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>
        /// Update the max rotary speeds for A, B, C axes from rpm. Converted to the
        /// <c>rad/s</c> stored on <see cref="HardNcEnv"/>. Three values, A then B then C.
        /// </summary>
        [HttpPut("max-rotary-speed-abc")]
        public ActionResult UpdateMaxRotarySpeedAbc([FromBody] double[] speeds)
        {
            try
            {
                var project = ProjectService.MachiningProject;
                var ncEnv = project?.NcEnv;

                if (ncEnv == null)
                {
                    return NotFound(ApiError.NoNcEnv());
                }

                // Validate before writing — see UpdateStrokeLimitXyz.
                if (speeds == null || speeds.Length != 3)
                {
                    return BadRequest(ExpectedValuesMessage(3, "[speedA, speedB, speedC] in rpm", speeds));
                }

                // Body order A, B, C maps onto the vector's X, Y, Z; 60 rpm is stored as 2π ≈
                // 6.283 rad/s.
                ncEnv.MaxRotarySpeedABC_radds = new vec3d_t(
                    MathUtil.Convert_rpm_To_radds(speeds[0]),
                    MathUtil.Convert_rpm_To_radds(speeds[1]),
                    MathUtil.Convert_rpm_To_radds(speeds[2]));

                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to update max rotary speeds");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>Update the shortest rotary path setting.</summary>
        [HttpPut("shortest-rotary")]
        public ActionResult UpdateShortestRotary([FromBody] bool value)
        {
            try
            {
                var project = ProjectService.MachiningProject;
                var ncEnv = project?.NcEnv;

                if (ncEnv == null)
                {
                    return NotFound(ApiError.NoNcEnv());
                }

                // Stored directly on `HardNcEnv`.
                ncEnv.EnableShortestRotary = value;

                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to update shortest rotary setting");
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>
        /// Attach the execution displayee to the display engine of a controller
        /// viewer client so it renders the live session state.
        /// </summary>
        [HttpPost("initialize-display/{connectionId}")]
        public ActionResult InitializeDisplay(string connectionId)
        {
            try
            {
                // The connection ID selects one viewer client's engine; an unknown ID answers 404
                // and changes nothing.
                var engine = RenderingService.GetEngine(connectionId);
                if (engine == null)
                {
                    return NotFound("Display engine not found");
                }
                // After this assignment the engine draws the shared execution displayee, whose ISO
                // selection `UpdateIsoCoordinateSelection` edits.
                engine.Displayee = ProjectDisplayeeService.ExecutionDisplayee;

                // The engine now owns the displayee; release the adopted
                // displayees so they are not disposed twice.
                RenderingService.ReleaseAdoptedDisplayees(connectionId);

                // Logged at debug level only after the displayee has been attached and released.
                Logger.LogDebug($"Initializing display for controller viewer with connection ID: {connectionId}"); // basic-latin-allowed
                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to initialize display");
                return StatusCode(500, ex.Message);
            }
        }
    }
}
