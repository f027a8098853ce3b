/*
 * Serves REST endpoints that read and edit the spindle capability held by the current project's
 * setup equipment. That equipment is looked up again through the project service on every access.
 * Read endpoints flatten the capability into DTOs. Scalar setters and contour edits go through
 * helpers that fetch the capability, apply the change, usually forward the setup environment, and
 * turn exceptions into HTTP 200 responses with success=false. Contour speeds are rpm on the wire
 * and rev/s in storage, a factor of 60. A new capability can come from posted XML, a root-relative
 * file, a reload of the configured file, or an object that Initialize placed in the index store
 * and Update installs under the same key.
 */
using Hi.Common;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.Milling;
using Hi.MachiningProcs;
using SyleMex_webservice.Common;
using Microsoft.AspNetCore.Mvc;
using System.Xml.Linq;

namespace SyleMex_webservice.Mech
{
    /// <summary>
    /// REST API for spindle-capability editing — the native
    /// <c>Hi.Milling.SpindleCapability</c> owned by the loaded project's
    /// <c>SetupEquipment</c>.
    ///
    /// Contours: this controller always serves contours sorted by their
    /// <c>workableDuration_min</c> key, with points reported in rpm.
    /// </summary>
    [ApiController]
    [Route("api/mech/spindle-capability")]
    [HeldToProjectGeneration]
    public class SpindleCapabilityController : ControllerBase
    {
        /// <summary>
        /// Keyed object store shared across requests: Initialize writes a capability under
        /// sessionKey + "-SpindleCapability", and Update reads it back by that full key.
        /// </summary>
        private IndexService IndexService { get; }
        private IProjectService ProjectService { get; }
        private NamedRootResolver Roots { get; }
        /// <summary>
        /// Evaluated on every access rather than cached, so each request sees whichever local
        /// project is current. A null here turns MachiningEquipment and Capability into null as
        /// well.
        /// </summary>
        private LocalProjectService LocalProjectService => ProjectService?.GetLocalProjectService();
        /// <summary>
        /// Null when there is no local project; every endpoint that changes state checks this, or
        /// Capability, before touching anything.
        /// </summary>
        private SetupEquipment MachiningEquipment => LocalProjectService?.SetupEquipment;
        private ILogger<SpindleCapabilityController> Logger { get; }

        /// <summary>
        /// All dependencies come from dependency injection; the controller keeps no per-request
        /// state of its own beyond these references.
        /// </summary>
        public SpindleCapabilityController(
            IndexService indexService,
            IProjectService projectService,
            NamedRootResolver roots,
            ILogger<SpindleCapabilityController> logger)
        {
            // Touch Hi.Milling so its type initializer runs, which registers
            // the "SpindleCapability" XML deserializer with XFactory.
            Hi.Milling.SpindleCapability.Reg((XFactory)null);

            IndexService = indexService;
            ProjectService = projectService;
            Roots = roots;
            Logger = logger;
        }

        /// <summary>
        /// Null both when no equipment exists and when the equipment has no capability loaded.
        /// Every read and write helper starts by testing for this.
        /// </summary>
        private Hi.Milling.SpindleCapability Capability => MachiningEquipment?.SpindleCapability;

        // ------------------------------------------------------------------ DTOs

        public sealed class SpindleCapabilityDto
        {
            /// <summary>
            /// False when nothing is loaded. ToDto then fills only SpindleCapabilityFile and
            /// Missing, and the other members keep their initializer defaults.
            /// </summary>
            public bool HasCapability { get; init; }
            public string Name { get; init; } = "";
            public string Note { get; init; } = "";
            public double EnergyEfficiency { get; init; }
            /// <summary>
            /// Defaults to true, so a summary with no capability still reports true here; ToDto
            /// copies the real value only when a capability exists.
            /// </summary>
            public bool HeatModelReadsContoursAsShaftOutput { get; init; } = true;
            public double WorkingTemperatureUpperBoundary_C { get; init; }
            /// <summary>
            /// Nullable members pass a null from the capability straight through to the client.
            /// </summary>
            public double? SpindleRunUpDuration_s { get; init; }
            public double? GearShiftSpindleSpeed_rpm { get; init; }
            public double DryRunFrictionPowerCoefficient_mWdrpm { get; init; }
            public double DryRunWindagePowerCoefficient_pWdrpm3 { get; init; }
            /// <summary>
            /// Configured file reference as stored on the equipment, with null reported as the
            /// empty string.
            /// </summary>
            public string SpindleCapabilityFile { get; init; } = "";
            /// <summary>True when a file path is configured but no capability is loaded.</summary>
            public bool Missing { get; init; }
            /// <summary>Workable-duration keys (sorted) of the power contour dictionary.</summary>
            public IReadOnlyList<double> PowerContourKeys_min { get; init; } = Array.Empty<double>();
            /// <summary>Workable-duration keys (sorted) of the torque contour dictionary.</summary>
            public IReadOnlyList<double> TorqueContourKeys_min { get; init; } = Array.Empty<double>();
        }

        /// <summary>One contour: a duration key and its limiting-factor-over-speed points.</summary>
        public sealed class ContourDto
        {
            /// <summary>
            /// Dictionary key of the contour, copied unchanged from storage.
            /// </summary>
            public double WorkableDuration_min { get; init; }
            public IReadOnlyList<PointDto> Points { get; init; } = Array.Empty<PointDto>();
        }

        public sealed class PointDto
        {
            /// <summary>
            /// Stored grid x multiplied by 60, so a stored 100 rev/s is reported as 6000 rpm.
            /// </summary>
            public double SpindleSpeed_rpm { get; init; }
            /// <summary>
            /// Passed through unchanged in both directions; its unit follows whichever dictionary
            /// the contour belongs to.
            /// </summary>
            public double Y { get; init; }
        }

        /// <summary>
        /// Single-value request bodies shared by the PUT setters. The nullable variant lets a
        /// client clear an optional value by sending null.
        /// </summary>
        public sealed class DoubleValueDto { public double Value { get; set; } }
        public sealed class BoolValueDto { public bool Value { get; set; } }
        public sealed class OptionalDoubleValueDto { public double? Value { get; set; } }
        public sealed class StringValueDto { public string Value { get; set; } = ""; }

        /// <summary>
        /// WorkableDuration_min becomes the dictionary key as it stands. Points arrive in rpm and
        /// are converted by ToStoredPoints.
        /// </summary>
        public sealed class AddContourDto
        {
            public double WorkableDuration_min { get; set; }
            public List<PointDto> Points { get; set; } = new();
        }

        /// <summary>
        /// Replacement point list for an existing contour. An empty list stores an empty contour
        /// rather than deleting it.
        /// </summary>
        public sealed class UpdatePointsDto
        {
            public List<PointDto> Points { get; set; } = new();
        }

        /// <summary>Body for the dictionary-key rename endpoints: the contour's current map key (route) → this new one.</summary>
        public sealed class UpdateKeyDto
        {
            /// <summary>
            /// Parsed with the same number parser as the route key, so both sides of a rename are
            /// compared as doubles.
            /// </summary>
            public string NewKey { get; set; } = "";
        }

        /// <summary>
        /// Body for loading from XML text. BaseDirectory, when given, must pass a read-access check
        /// and is handed to the capability constructor; otherwise the project directory is used.
        /// </summary>
        public sealed class LoadRequest
        {
            public string XmlText { get; set; } = "";
            public string BaseDirectory { get; set; } = "";
            /// <summary>Project-relative path the capability should be referenced by in the saved XML; empty keeps the configured setupEquipment/spindleCapabilityFile.</summary>
            public string RelFile { get; set; } = "";
        }

        /// <summary>Capability file to load, given by a named root and a root-relative path.</summary>
        public sealed class FileLoadRequest
        {
            /// <summary>Named path root (ProjectRoot / LibraryRoot / …); empty = project root.</summary>
            public string RootName { get; set; } = "";
            /// <summary>File, root-relative.</summary>
            public string RelFile { get; set; } = "";
        }

        // -------------------------------------------------------------- Mapping

        private static SpindleCapabilityDto ToDto(SetupEquipment equipment)
        {
            // The null-conditional access lets ToDto accept a null equipment and still return a
            // valid "no capability" summary.
            Hi.Milling.SpindleCapability cap = equipment?.SpindleCapability;
            if (cap is null)
            {
                // Missing flags a configured but unloaded file. With file "caps/a.xml" and no
                // capability the result is HasCapability=false and Missing=true; with an empty
                // file both are false.
                return new SpindleCapabilityDto
                {
                    HasCapability = false,
                    SpindleCapabilityFile = equipment?.SpindleCapabilityFile ?? "",
                    Missing = !string.IsNullOrEmpty(equipment?.SpindleCapabilityFile),
                };
            }
            // Key lists are sorted ascending so clients can present them in a stable order,
            // independent of dictionary enumeration order.
            return new SpindleCapabilityDto
            {
                HasCapability = true,
                Name = cap.Name ?? "",
                Note = cap.Note ?? "",
                EnergyEfficiency = cap.EnergyEfficiency,
                HeatModelReadsContoursAsShaftOutput = cap.HeatModelReadsContoursAsShaftOutput,
                WorkingTemperatureUpperBoundary_C = cap.WorkingTemperatureUpperBoundary_C,
                SpindleRunUpDuration_s = cap.SpindleRunUpDuration_s,
                GearShiftSpindleSpeed_rpm = cap.GearShiftSpindleSpeed_rpm,
                DryRunFrictionPowerCoefficient_mWdrpm = cap.DryRunFrictionPowerCoefficient_mWdrpm,
                DryRunWindagePowerCoefficient_pWdrpm3 = cap.DryRunWindagePowerCoefficient_pWdrpm3,
                SpindleCapabilityFile = equipment.SpindleCapabilityFile ?? "",
                PowerContourKeys_min = cap.WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW.Keys.OrderBy(k => k).ToList(),
                TorqueContourKeys_min = cap.WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm.Keys.OrderBy(k => k).ToList(),
            };
        }

        /// <summary>
        /// Converts a contour dictionary into DTOs sorted by key, scaling each point's x by 60 into
        /// rpm.
        /// </summary>
        private static List<ContourDto> ToContourList(Dictionary<double, List<vec2d_t>> dict)
        {
            // A null dictionary yields an empty list instead of throwing.
            if (dict is null) return new List<ContourDto>();
            return dict
                .OrderBy(kvp => kvp.Key)
                .Select(kvp => new ContourDto
                {
                    WorkableDuration_min = kvp.Key,
                    Points = kvp.Value
                        // Stored grid x is rev/s; the table/chart here show rpm.
                        .Select(v => new PointDto { SpindleSpeed_rpm = v.x * 60, Y = v.y })
                        .ToList(),
                })
                .ToList();
        }

        // ---------------------------------------------------------- Controls

        /// <summary>Current capability summary; returns key lists for both contour dictionaries.</summary>
        [HttpGet]
        public IActionResult Get() => Ok(ToDto(MachiningEquipment));

        /// <summary>All power-consumption-versus-spindle-speed contours.</summary>
        [HttpGet("power-contours")]
        public IActionResult GetPowerContours()
        {
            // With nothing loaded, this returns an empty array with 200 rather than the
            // success=false shape used by the mutating endpoints.
            Hi.Milling.SpindleCapability cap = Capability;
            if (cap is null) return Ok(Array.Empty<ContourDto>());
            return Ok(ToContourList(cap.WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW));
        }

        /// <summary>All torque-versus-spindle-speed contours.</summary>
        [HttpGet("torque-contours")]
        public IActionResult GetTorqueContours()
        {
            // Same pattern as the power contours, reading the torque dictionary instead.
            Hi.Milling.SpindleCapability cap = Capability;
            if (cap is null) return Ok(Array.Empty<ContourDto>());
            return Ok(ToContourList(cap.WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm));
        }

        /// <summary>Rename the capability; the setup environment is not forwarded.</summary>
        [HttpPut("name")]
        public IActionResult SetName([FromBody] StringValueDto dto) =>
            WithCapability(cap => { cap.Name = dto?.Value ?? ""; }, false);

        /// <summary>Edit the capability note; the setup environment is not forwarded.</summary>
        [HttpPut("note")]
        public IActionResult SetNote([FromBody] StringValueDto dto) =>
            WithCapability(cap => { cap.Note = dto?.Value ?? ""; }, false);

        /// <summary>
        /// Unlike name and note, this setter and the numeric ones below use the default
        /// forward=true, so each change is forwarded to execution.
        /// </summary>
        [HttpPut("energy-efficiency")]
        public IActionResult SetEnergyEfficiency([FromBody] DoubleValueDto dto) =>
            WithCapability(cap => { cap.EnergyEfficiency = dto.Value; });

        /// <summary>Whether contour Y values count toward thermal produce/absorb (shaft output).</summary>
        [HttpPut("heat-model-reads-contours-as-shaft-output")]
        public IActionResult SetHeatModelReadsContoursAsShaftOutput([FromBody] BoolValueDto dto) =>
            WithCapability(cap => { cap.HeatModelReadsContoursAsShaftOutput = dto.Value; });

        /// <summary>
        /// Stores the value as sent; no range check is applied here.
        /// </summary>
        [HttpPut("working-temperature-upper-boundary-c")]
        public IActionResult SetWorkingTempUpperBoundary([FromBody] DoubleValueDto dto) =>
            WithCapability(cap => { cap.WorkingTemperatureUpperBoundary_C = dto.Value; });

        /// <summary>Spin-up duration [s]; may be null.</summary>
        [HttpPut("spindle-run-up-duration-s")]
        public IActionResult SetSpindleRunUpDuration_s([FromBody] OptionalDoubleValueDto dto) =>
            WithCapability(cap => { cap.SpindleRunUpDuration_s = dto.Value; });

        /// <summary>Gear-shifting spindle speed [rpm]; may be null.</summary>
        [HttpPut("gear-shift-spindle-speed-rpm")]
        public IActionResult SetGearShiftSpindleSpeed_rpm([FromBody] OptionalDoubleValueDto dto) =>
            WithCapability(cap => { cap.GearShiftSpindleSpeed_rpm = dto.Value; });

        /// <summary>
        /// Forwards after the change through WithCapability's default.
        /// </summary>
        [HttpPut("dry-run-friction-power-coefficient-mwdrpm")]
        public IActionResult SetDryRunFriction([FromBody] DoubleValueDto dto) =>
            WithCapability(cap => { cap.DryRunFrictionPowerCoefficient_mWdrpm = dto.Value; });

        /// <summary>
        /// Same shape as the friction setter, applied to the windage coefficient.
        /// </summary>
        [HttpPut("dry-run-windage-power-coefficient-pwdrpm3")]
        public IActionResult SetDryRunWindage([FromBody] DoubleValueDto dto) =>
            WithCapability(cap => { cap.DryRunWindagePowerCoefficient_pWdrpm3 = dto.Value; });

        /// <summary>
        /// Add (or replace, if the key already exists) a power contour under the
        /// given workable duration with the supplied points.
        /// </summary>
        [HttpPost("power-contours")]
        public IActionResult AddPowerContour([FromBody] AddContourDto dto) =>
            AddContour(dto, cap => cap.WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW);

        /// <summary>
        /// The route key is text and is parsed to a double inside RemoveContour before the lookup.
        /// </summary>
        [HttpDelete("power-contours/{key}")]
        public IActionResult RemovePowerContour(string key) =>
            RemoveContour(key, cap => cap.WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW);

        /// <summary>Add (or replace) a torque contour under the given workable duration.</summary>
        [HttpPost("torque-contours")]
        public IActionResult AddTorqueContour([FromBody] AddContourDto dto) =>
            AddContour(dto, cap => cap.WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm);

        /// <summary>
        /// Shares RemoveContour with the power variant, including its one-contour floor.
        /// </summary>
        [HttpDelete("torque-contours/{key}")]
        public IActionResult RemoveTorqueContour(string key) =>
            RemoveContour(key, cap => cap.WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm);

        /// <summary>Replace all points of the power contour at the given workable-duration key.</summary>
        [HttpPut("power-contours/{key}/points")]
        public IActionResult UpdatePowerContourPoints(string key, [FromBody] UpdatePointsDto dto) =>
            UpdateContourPoints(key, dto, cap => cap.WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW);

        /// <summary>Replace all points of the torque contour at the given workable-duration key.</summary>
        [HttpPut("torque-contours/{key}/points")]
        public IActionResult UpdateTorqueContourPoints(string key, [FromBody] UpdatePointsDto dto) =>
            UpdateContourPoints(key, dto, cap => cap.WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm);

        /// <summary>Rename the power contour's map key (workable duration [min]).</summary>
        [HttpPut("power-contours/{key}/key")]
        public IActionResult UpdatePowerContourKey(string key, [FromBody] UpdateKeyDto dto) =>
            UpdateContourKey(key, dto, cap => cap.WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW);

        /// <summary>Rename the torque contour's map key (workable duration [min]).</summary>
        [HttpPut("torque-contours/{key}/key")]
        public IActionResult UpdateTorqueContourKey(string key, [FromBody] UpdateKeyDto dto) =>
            UpdateContourKey(key, dto, cap => cap.WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm);

        // --------------------------------------------------------------- Helpers

        /// <summary>Routes carry the dictionary key as text.</summary>
        private static double ParseKey(string raw) => ApiNumberText.ParseDouble(raw);

        /// <summary>
        /// Panel rows are (spindle speed [rpm], limiting factor); the stored points
        /// use grid x = spindle speed / 60 [rev/s] and are sorted ascending by x.
        /// </summary>
        private static List<vec2d_t> ToStoredPoints(IEnumerable<PointDto> points) =>
            (points ?? Array.Empty<PointDto>())
            .Select(p => new vec2d_t(p.SpindleSpeed_rpm / 60d, p.Y))
            .OrderBy(v => v.x)
            .ToList();

        /// <summary>
        /// Uses the dictionary indexer, so an existing key has its points overwritten instead of
        /// raising a duplicate error. A null point list stores an empty contour.
        /// </summary>
        private IActionResult AddContour(
            AddContourDto dto,
            Func<Hi.Milling.SpindleCapability, Dictionary<double, List<vec2d_t>>> pick) =>
            WithCapability(cap =>
            {
                // pick selects the power or the torque dictionary, which lets one helper serve
                // both endpoint families.
                var dict = pick(cap);
                // ToStoredPoints divides rpm by 60 and sorts by x, so clients may send rows in any
                // order.
                dict[dto.WorkableDuration_min] = ToStoredPoints(dto?.Points);
            });

        /// <summary>
        /// Deletes one contour by parsed key through WithCapability, so the change is forwarded
        /// afterwards.
        /// </summary>
        private IActionResult RemoveContour(
            string key,
            Func<Hi.Milling.SpindleCapability, Dictionary<double, List<vec2d_t>>> pick) =>
            WithCapability(cap =>
            {
                var dict = pick(cap);
                // Returns before the key is parsed, so the response is still success:true even
                // though nothing was removed. A key that is not present also ends in success:true,
                // because Remove simply returns false.
                if (dict.Count <= 1) return; // keep at least one contour
                double k = ParseKey(key);
                dict.Remove(k);
            });

        /// <summary>
        /// Written out instead of using WithCapability so that a missing key can produce its own
        /// error rather than silently adding a new contour.
        /// </summary>
        private IActionResult UpdateContourPoints(
            string key,
            UpdatePointsDto dto,
            Func<Hi.Milling.SpindleCapability, Dictionary<double, List<vec2d_t>>> pick)
        {
            Hi.Milling.SpindleCapability cap = Capability;
            if (cap is null) return Ok(new { success = false, error = "No spindle capability loaded" });
            try
            {
                var dict = pick(cap);
                double k = ParseKey(key);
                // Matching uses exact double equality on the parsed key, so "30" finds a stored
                // 30.0, while a value off by rounding does not.
                if (!dict.ContainsKey(k))
                    return Ok(new { success = false, error = $"Contour key {key} not found" });
                // Replaces the whole list. Points are converted and re-sorted exactly as in
                // AddContour.
                dict[k] = ToStoredPoints(dto?.Points);
                // Forwarding happens only after a successful replacement; the early error returns
                // leave the environment untouched.
                LocalProjectService?.ForwardSetupEnvironmentToExecution();
                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error updating contour points");
                return Ok(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Moves a contour's points to a new key, keeping the dictionary free of collisions and
        /// leaving other contours untouched.
        /// </summary>
        private IActionResult UpdateContourKey(
            string key,
            UpdateKeyDto dto,
            Func<Hi.Milling.SpindleCapability, Dictionary<double, List<vec2d_t>>> pick)
        {
            Hi.Milling.SpindleCapability cap = Capability;
            if (cap is null) return Ok(new { success = false, error = "No spindle capability loaded" });
            try
            {
                var dict = pick(cap);
                double oldKey = ParseKey(key);
                // A missing body is treated as empty text and handed to the same parser; any parse
                // exception lands in the catch below.
                double newKey = ParseKey(dto?.NewKey ?? "");
                if (!dict.TryGetValue(oldKey, out var points))
                    return Ok(new { success = false, error = $"Contour key {key} not found" });
                // Renaming a key to itself returns success without changing the dictionary, so it
                // is never reported as "already exists".
                if (oldKey == newKey || (double.IsPositiveInfinity(oldKey) && double.IsPositiveInfinity(newKey)))
                    return Ok(new { success = true }); // no actual rename
                // Refuses to overwrite another contour's points. The request fails and the
                // dictionary stays unchanged.
                if (dict.ContainsKey(newKey))
                    return Ok(new { success = false, error = $"Contour key {newKey} already exists" });
                // The old entry is removed first and the same points list is re-inserted under the
                // new key, so the points themselves are not rebuilt.
                dict.Remove(oldKey);
                dict[newKey] = points;
                LocalProjectService?.ForwardSetupEnvironmentToExecution();
                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error updating contour key");
                return Ok(new { success = false, error = ex.Message });
            }
        }

        // --------------------------------------------------------- File / XML / Misc

        /// <summary>Serialized capability XML (for download/copy).</summary>
        [HttpGet("xml")]
        public IActionResult GetXml()
        {
            // Returns the XML as a string inside the standard success shape instead of as a file
            // response.
            Hi.Milling.SpindleCapability cap = Capability;
            if (cap is null) return Ok(new { success = false, error = "No spindle capability loaded" });
            try
            {
                string projectDir = LocalProjectService?.ProjectDirectory ?? "";
                // The project directory, or the empty string when there is none, is passed as the
                // base. The last argument is true exactly when Roots reports that side files
                // cannot be emitted for that directory.
                XElement el = cap.MakeXmlSource(projectDir, null, !Roots.CanEmitSideFiles(projectDir, null));
                return Ok(new { success = true, xml = el.ToString() });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error generating spindle capability XML");
                return Ok(new { success = false, error = ex.Message });
            }
        }

        /// <summary>Load a capability from an in-memory XML payload.</summary>
        [HttpPost("load")]
        public IActionResult Load([FromBody] LoadRequest request, [FromQuery] string ifProjectDirectory = null)
        {
            // A non-null result from Roots ends the request with that result before any other
            // check runs.
            if (Roots.MovedFromStatedFolder(ifProjectDirectory) is { } loadMoved) return loadMoved.ToResult();
            Hi.Machining.MachiningEquipmentUtils.SetupEquipment equipment = MachiningEquipment;
            if (equipment is null)
                return Ok(new { success = false, error = "No machining equipment" });
            // A blank XML payload is rejected with 400, while missing equipment is reported with
            // 200 and success=false.
            if (string.IsNullOrWhiteSpace(request?.XmlText))
                return BadRequest(new { success = false, error = "xmlText is required" });
            try
            {
                // Malformed XML throws here and is reported through the catch as success=false
                // carrying the parser's message.
                XElement el = XElement.Parse(request.XmlText);
                // An explicit base directory must pass a read-access check before the capability
                // constructor is allowed to use it.
                if (!string.IsNullOrWhiteSpace(request.BaseDirectory) && !Roots.TryHoldRawPath(request.BaseDirectory, null, PathAccess.Read, out _, out object baseDirRefusal)) return BadRequest(baseDirRefusal);
                string baseDir = string.IsNullOrWhiteSpace(request.BaseDirectory)
                    ? LocalProjectService?.ProjectDirectory ?? ""
                    : request.BaseDirectory;
                // The capability is built before the RelFile check. If RelFile is refused, the new
                // object is dropped and the equipment keeps its previous capability and file.
                var cap = new Hi.Milling.SpindleCapability(el, baseDir);
                if (!string.IsNullOrWhiteSpace(request.RelFile) && !Roots.TryHoldRawPath(LocalProjectService?.ProjectDirectory, request.RelFile, PathAccess.Read, out _, out object refusal)) return BadRequest(refusal);
                // The capability is always replaced. The file reference changes only when RelFile
                // is given; otherwise the earlier reference remains.
                equipment.SpindleCapability = cap;
                if (!string.IsNullOrWhiteSpace(request.RelFile))
                    equipment.SpindleCapabilityFile = request.RelFile;
                LocalProjectService?.ForwardSetupEnvironmentToExecution();
                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error loading spindle capability");
                return Ok(new { success = false, error = ex.Message });
            }
        }

        /// <summary>Load a capability from a path relative to a named root.</summary>
        [HttpPost("load-file")]
        public IActionResult LoadFile([FromBody] FileLoadRequest request, [FromQuery] string ifProjectDirectory = null)
        {
            // The moved-folder check runs only when a RelFile is present; an empty RelFile falls
            // through to the 400 below.
            if (!string.IsNullOrWhiteSpace(request?.RelFile) && Roots.MovedFrom(request.RootName, ifProjectDirectory) is { } loadFileMoved) return loadFileMoved.ToResult();
            Hi.Machining.MachiningEquipmentUtils.SetupEquipment equipment = MachiningEquipment;
            if (equipment is null)
                return Ok(new { success = false, error = "No machining equipment" });
            if (request == null || string.IsNullOrWhiteSpace(request.RelFile))
                return BadRequest(new { success = false, error = "relFile is required" });
            // When root resolution fails, a moved-folder result takes precedence; otherwise the
            // root error is returned as 400.
            if (!Roots.TryResolveRoot(request.RootName, ifProjectDirectory, out string root, out string rootError, out var moved)) return moved?.ToResult() ?? BadRequest(new { success = false, error = rootError });
            try
            {
                // Backslashes become forward slashes before combining, so "caps\s1.xml" becomes
                // "caps/s1.xml".
                string relPath = request.RelFile.Replace('\\', '/');
                // GetFullPath collapses ".." segments, so the under-root check below sees the real
                // target and not the raw text.
                string path = Path.GetFullPath(Path.Combine(root, relPath));
                if (!Roots.TryHoldFileUnderRoot(root, path, PathAccess.Read, out PathRefusal loadRefusal))
                    return BadRequest(Roots.PathRefusalBody(loadRefusal, relPath,
                        new { success = false, error = "Path escapes the chosen root" }));
                // A missing file is reported with 200 and success=false, not with 404.
                if (!System.IO.File.Exists(path))
                    return Ok(new { success = false, error = "File not found: " + relPath });
                var el = XElement.Load(path);
                // The file's own folder becomes the base directory, so relative references inside
                // the XML resolve next to the file. The root is used if GetDirectoryName returns
                // null.
                string dir = Path.GetDirectoryName(path) ?? root;
                var cap = new Hi.Milling.SpindleCapability(el, dir);
                // Keep the file reference (path relative to the project directory).
                string storedRef = ProjectFileRef.StoreForProject(cap, path, Roots.ProjectDirectoryFor(request.RootName, root), Roots);
                // Capability and reference are set together, so the configured file matches the
                // loaded object.
                equipment.SpindleCapability = cap;
                equipment.SpindleCapabilityFile = storedRef;
                LocalProjectService?.ForwardSetupEnvironmentToExecution();
                // Echoes the loaded name and the stored reference so the client can display what
                // was installed.
                return Ok(new { success = true, name = equipment.SpindleCapability.Name, file = equipment.SpindleCapabilityFile });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error loading spindle capability from file");
                return Ok(new { success = false, error = ex.Message });
            }
        }

        /// <summary>Reload from the previously configured spindleCapabilityFile (path resolved against the project directory on the server).</summary>
        [HttpPost("reload")]
        public IActionResult ReLoad()
        {
            // Reloads from the configured reference, with paths resolved against the project
            // directory.
            Hi.Machining.MachiningEquipmentUtils.SetupEquipment equipment = MachiningEquipment;
            string projectDir = LocalProjectService?.ProjectDirectory;
            string file = equipment?.SpindleCapabilityFile;
            // Any missing piece of equipment, project directory or reference produces one combined
            // error.
            if (equipment is null || string.IsNullOrWhiteSpace(projectDir) || string.IsNullOrWhiteSpace(file))
                return Ok(new { success = false, error = "No previous capability file to reload" });
            try
            {
                // reloadPath is the resolved path that Roots returns, and it is used for both the
                // existence check and the load.
                if (!Roots.TryHoldRawPath(projectDir, file, PathAccess.Read, out var reloadPath, out object reloadRefusal)) return BadRequest(reloadRefusal);
                if (!System.IO.File.Exists(reloadPath))
                {
                    // The message is built from the configured text, joined to the project
                    // directory when it is relative, rather than from reloadPath.
                    string resolved = Path.IsPathRooted(file) ? file : Path.Combine(projectDir, file);
                    return Ok(new { success = false, error = "File not found: " + resolved });
                }
                var el = XElement.Load(reloadPath);
                // Uses the project directory as base, unlike LoadFile, which uses the file's
                // folder. The file reference stays unchanged.
                equipment.SpindleCapability = new Hi.Milling.SpindleCapability(el, projectDir);
                LocalProjectService?.ForwardSetupEnvironmentToExecution();
                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error reloading spindle capability");
                return Ok(new { success = false, error = ex.Message });
            }
        }

        /// <summary>Point the setup at a capability file (path relative to the project directory).</summary>
        [HttpPut("capability-file")]
        public IActionResult SetCapabilityFile([FromBody] StringValueDto dto)
        {
            // Changes only the reference. Nothing is loaded and nothing is forwarded, so the
            // current capability stays in place until a reload.
            Hi.Machining.MachiningEquipmentUtils.SetupEquipment equipment = MachiningEquipment;
            if (equipment is null)
                return Ok(new { success = false, error = "No machining equipment" });
            // An empty value skips the path check and clears the reference below.
            if (!string.IsNullOrWhiteSpace(dto?.Value) && !Roots.TryHoldRawPath(LocalProjectService?.ProjectDirectory, dto.Value, PathAccess.Read, out _, out object capFileRefusal)) return BadRequest(capFileRefusal);
            equipment.SpindleCapabilityFile = dto?.Value ?? "";
            return Ok(new { success = true });
        }

        // ------------------------------------ stream-back (panel KnownObjects)

        /// <summary>Snapshot of the current capability into the index store under sessionKey + "-SpindleCapability". Installed capability or a blank one when none is configured.</summary>
        [HttpPost("initialize")]
        public IActionResult Initialize(string sessionKey = null)
        {
            // Places a capability in the index store so a panel can edit it, then hands back the
            // full key.
            Hi.Machining.MachiningEquipmentUtils.SetupEquipment equipment = MachiningEquipment;
            if (equipment is null)
            {
                // With no equipment, nothing is stored and success is still true; exists=false and
                // an empty key tell the client there is nothing to edit.
                return Ok(new
                {
                    success = true,
                    exists = false,
                    sessionKey = "",
                    name = "",
                    note = "",
                    file = "",
                });
            }

            // With no session key given, a fresh GUID is generated, so separate calls do not share
            // a slot.
            sessionKey ??= Guid.NewGuid().ToString();
            // The returned sessionKey is this full key, suffix included, which is the value Update
            // expects as spindleKey.
            string key = sessionKey + "-SpindleCapability";
            Hi.Milling.SpindleCapability installed = equipment.SpindleCapability;
            if (installed is not null)
            {
                IndexService[key] = installed;
            }
            else
            {
                // A blank capability gives the panel an object to edit even when none is
                // installed; exists=false in the response marks this case.
                IndexService[key] = new Hi.Milling.SpindleCapability();
            }

            return Ok(new
            {
                success = true,
                exists = installed is not null,
                sessionKey = key,
                name = installed?.Name ?? "",
                note = installed?.Note ?? "",
                file = equipment.SpindleCapabilityFile ?? "",
            });
        }

        /// <summary>Install the object stored under spindleKey as the project's setup capability. Returns the relative spindle-capability file reference set into SetupEquipment.</summary>
        [HttpPost("update")]
        public IActionResult Update(string spindleKey, string filePath = null, string baseDirectory = null, [FromQuery] string ifProjectDirectory = null)
        {
            // Installs the object stored under spindleKey, optionally re-pointing the file
            // reference.
            if (Roots.MovedFromStatedFolder(ifProjectDirectory) is { } updateMoved) return updateMoved.ToResult();
            Hi.Machining.MachiningEquipmentUtils.SetupEquipment equipment = MachiningEquipment;
            if (equipment is null)
                return NotFound("No machining equipment available");
            if (string.IsNullOrEmpty(spindleKey))
                return BadRequest("spindleKey is required");
            // Errors before the try use distinct status codes: 404 for a missing key and, just
            // below, 409 for a stored object of another type.
            if (!IndexService.TryGetValue(spindleKey, out object stored))
                return NotFound($"Key '{spindleKey}' not found");
            if (stored is not Hi.Milling.SpindleCapability cap)
                return Conflict($"Key '{spindleKey}' is not a SpindleCapability (got {stored?.GetType()?.Name})");
            try
            {
                // Starts from the current reference, which is kept unless filePath is supplied.
                string file = equipment.SpindleCapabilityFile;
                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    // filePath is checked relative to baseDirectory, which may be null. The
                    // resolved absolute path is then stored as a project-relative reference.
                    if (!Roots.TryHoldRawPath(baseDirectory, filePath, PathAccess.Read, out var filePathAbs, out object filePathRefusal))
                        return BadRequest(filePathRefusal);
                    // Keep the path relative to the project directory.
                    file = ProjectFileRef.StoreForProject(cap, filePathAbs, LocalProjectService?.ProjectDirectory, Roots);
                }
                // Installs the stored object and the chosen reference together, then forwards the
                // setup environment.
                equipment.SpindleCapability = cap;
                equipment.SpindleCapabilityFile = file;
                LocalProjectService?.ForwardSetupEnvironmentToExecution();
                return Ok(new { success = true, file = equipment.SpindleCapabilityFile ?? "" });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error installing spindle capability from key {SpindleKey}", spindleKey);
                // Unlike the other endpoints, failures during installation are returned as 400
                // rather than as 200 with success=false.
                return BadRequest(new { success = false, error = ex.Message });
            }
        }

        /// <summary>Applies a mutation to the capability and, when asked, forwards the setup environment; standard API result shape.</summary>
        private IActionResult WithCapability(Action<Hi.Milling.SpindleCapability> mutate, bool forward = true)
        {
            // With no capability, mutate is never called and the request ends with success=false.
            Hi.Milling.SpindleCapability cap = Capability;
            if (cap is null) return Ok(new { success = false, error = "No spindle capability loaded" });
            try
            {
                // Every exception thrown by mutate is logged and reported as 200 with
                // success=false; no status code signals the error.
                mutate(cap);
                // Name and note pass false, so only those edits skip forwarding to execution.
                if (forward)
                    LocalProjectService?.ForwardSetupEnvironmentToExecution();
                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error mutating spindle capability");
                return Ok(new { success = false, error = ex.Message });
            }
        }

    }
}
