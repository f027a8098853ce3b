/*
 * Serves the preference endpoints under api/Preference, reading and writing the UserConfig held by
 * the injected UserService and calling SaveUserConfig after each change. The step-present-key
 * endpoints take candidate keys from the access dictionary of StepInfoPresentKeys. The GET
 * localizes their names through PresentCatalogService and sorts them into a fixed set of
 * categories. Saved selections are filtered against the candidates, the saved step-variable list
 * and the physics flag. The other endpoints clamp the graphic cache size to its limits, gate the
 * physics-options flag by license, report license caps, accept only listed language codes, and
 * patch the execution div configuration one field at a time. On an exception the step-present
 * endpoints return BadRequest, while the others return 200 with success false.
 */
using Microsoft.AspNetCore.Mvc;

namespace SyleMex_webservice.Environments
{
    /// <summary>
    /// <para>Handles preference/settings endpoints: graphic cache bounds, physics-option flag,
    /// step-present display keys, license caps, language,
    /// and the execution-id-line-based-div configuration.</para>
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class PreferenceController : ControllerBase
    {
        private readonly Hi.MachiningProcs.IProjectService _projectService;
        private UserService AppService { get; }
        /// <summary>
        /// Re-read from AppService on every access, so a change to UserService.UserConfig is seen
        /// immediately. If AppService is null this yields null, and any endpoint that reads a field
        /// from it throws into its own catch block.
        /// </summary>
        private UserConfig AppConfig => AppService?.UserConfig;
        private readonly ILogger<PreferenceController> _logger;
        private readonly PresentCatalogService _presentCatalogService;

        public PreferenceController(
            Hi.MachiningProcs.IProjectService projectService,
            UserService appService,
            PresentCatalogService presentCatalogService,
            ILogger<PreferenceController> logger)
        {
            _projectService = projectService;
            AppService = appService;
            _presentCatalogService = presentCatalogService;
            _logger = logger;
        }

        // =========================================================================
        // StepInfo present-key preference, persisted in the user config.
        // =========================================================================

        /// <summary>
        /// <para>Category of a present key. Order = display order.</para>
        /// </summary>
        private static class StepPresentCategory
        {
            /// <summary>
            /// These string values are sent to the client as category keys, and they are also the
            /// keys of the buckets dictionary built in GetStepPresentKeys.
            /// </summary>
            public const string FileCmdFlagTimeSystem = "fileCmdFlagTimeSystem";
            public const string ToolFeedrateSpindle = "toolFeedrateSpindle";
            public const string CoordinateMove = "coordinateMove";
            public const string CuttingGeometryChip = "cuttingGeometryChip";
            public const string MechanicsPowerEnergy = "mechanicsPowerEnergy";
            public const string TemperatureWear = "temperatureWear";
            public const string EngineeringView = "engineeringView";
            public const string Custom = "custom";

            /// <summary>
            /// Fixes the category order in the GET response, and supplies the only keys that
            /// buckets contains. ResolveStepPresentCategory must return one of these, or
            /// buckets[category] throws KeyNotFoundException.
            /// </summary>
            public static readonly (string Key, string Label)[] All =
            {
                (FileCmdFlagTimeSystem, "File / Command / Flag / Time / System"),
                (ToolFeedrateSpindle, "Tool / Feedrate / Spindle Speed"),
                (CoordinateMove, "Coordinate / Move"),
                (CuttingGeometryChip, "Cutting Geometry / Chip / Bias / Roughness"),
                (MechanicsPowerEnergy, "Mechanics / Power / Energy"),
                (TemperatureWear, "Temperature / Wear"),
                (EngineeringView, "Engineering View"),
                (Custom, "Custom"),
            };
        }

        /// <summary>A single candidate present key, with its display name and unit label.</summary>
        public class StepPresentKeyInfo
        {
            public string Key { get; set; }
            public string Name { get; set; }
            public string ShortName { get; set; }
            /// <summary>
            /// Either the enum name of the present's unit, or the literal "None" when the key has
            /// no present descriptor.
            /// </summary>
            public string Unit { get; set; }
            /// <summary>
            /// Text from SelectedStepInfoService.UnitLabel for the unit; it stays empty when there
            /// is no descriptor.
            /// </summary>
            public string UnitLabel { get; set; }
        }

        /// <summary>
        /// <para>Lists every active StepInfo present key grouped by category, together with
        /// the saved displayed keys that still apply.</para>
        /// </summary>
        [HttpGet("step-present-keys")]
        public IActionResult GetStepPresentKeys()
        {
            try
            {
                _logger.LogDebug("Getting step present keys");
                // The keys of this dictionary are the active candidate keys; each value may carry
                // a Present descriptor with name, short name and unit.
                var accessDict = Common.StepInfoPresentKeys.GetAccessDictionary(
                    AppService,
                    _projectService?.GetLocalProjectService());
                // The saved step-variable keys, compared ordinally and therefore case-sensitively.
                // A displayed key survives the filter below if it is a candidate or appears in
                // this set.
                var knownStepVariables = new HashSet<string>(
                    AppConfig.DisplayedStepVariableKeyList ?? new List<string>(),
                    StringComparer.Ordinal);

                // One empty list per category, so every category appears in the response even when
                // no key falls into it.
                var buckets = StepPresentCategory.All.ToDictionary(
                    category => category.Key,
                    _ => new List<StepPresentKeyInfo>());

                var lang = _presentCatalogService.ResolveLanguage(Request);
                var enablePhysics = AppService.EnablePhysics;
                var projectService = _projectService?.GetLocalProjectService();
                foreach (var key in accessDict.Keys)
                {
                    // With physics disabled, physics keys are left out of the candidate lists
                    // entirely.
                    if (!enablePhysics && Common.StepPhysicsKeys.IsPhysics(key))
                        continue;

                    var info = new StepPresentKeyInfo
                    {
                        Key = key,
                        Name = key,
                        ShortName = key,
                        Unit = "None",
                        UnitLabel = "",
                    };
                    // Keys without a present descriptor keep Unit "None" instead of being dropped.
                    if (accessDict.TryGetValue(key, out var access) && access?.Present != null)
                    {
                        // Falls back from the present's name to the raw key, and for the short
                        // name to the resolved name, so neither ends up null.
                        info.Name = access.Present.Name ?? key;
                        info.ShortName = access.Present.ShortName ?? info.Name;
                        info.Unit = access.Present.Unit.ToString();
                        info.UnitLabel = Execution.SelectedStepInfoService.UnitLabel(access.Present.Unit);
                    }
                    // The catalog service receives the key, the current text and the resolved
                    // language, and its result replaces the text. The same happens for the short
                    // name on the next line.
                    info.Name = _presentCatalogService.ResolveName(key, info.Name, lang);
                    info.ShortName = _presentCatalogService.ResolveShortName(key, info.ShortName, lang);

                    // Step color tree keys go to the engineering view category.
                    var category = projectService?.IsStepColorTreeKey(key) == true
                        ? StepPresentCategory.EngineeringView
                        : ResolveStepPresentCategory(key);
                    buckets[category].Add(info);
                }

                // Keeps the saved order and does not modify the stored list. For example, with
                // physics disabled, a saved list of ["FileNo","Temp","Gone"], where Temp is a
                // physics key and Gone is neither a candidate nor a known step variable, yields
                // ["FileNo"].
                var applicableDisplayedKeys = (AppConfig.DisplayedStepPresentKeyList ?? new List<string>()).FindAll(
                        key => (enablePhysics || !Common.StepPhysicsKeys.IsPhysics(key))
                               && (accessDict.ContainsKey(key) || knownStepVariables.Contains(key)));
                return Ok(new
                {
                    success = true,
                    categories = StepPresentCategory.All.Select(category => new
                    {
                        key = category.Key,
                        label = category.Label,
                        keys = buckets[category.Key],
                    }),
                    displayedKeys = applicableDisplayedKeys,
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting step present keys");
                // Any failure, including a null AppConfig, is reported as 400 with the exception
                // message.
                return BadRequest(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Uses exact ordinal string matches, checked in order, and the first match wins. Explicit
        /// names come before the physics key sets, so a key that matches an earlier test never
        /// reaches a physics category. Null and unrecognized keys fall into Custom.
        /// </summary>
        private static string ResolveStepPresentCategory(string key)
        {
            if (key == null) return StepPresentCategory.Custom;

            if (key == "StepIndex" || key == "FileNo" || key == "LineNo"
                || key == "FilePath" || key == "LineText" || key == "FlagsText"
                || key == "EndTimecode" || key == "StepDuration")
                return StepPresentCategory.FileCmdFlagTimeSystem;

            if (key == "ToolId" || key == "SpindleSpeed_rpm" || key == "Feedrate_mmdmin"
                || key == "ActualTipFeedrate_mmdmin" || key == "IsRapid" || key == "IsRapidCut"
                || key == "FeedPerTooth_mm" || key == "FeedPerCycle_mm" || key == "ToothArcDuration_s"
                || key == "SpindleCyclePeriod_s" || key == "CuttingSpeed_mmds" || key == "BeginSpindleAngle_deg")
                return StepPresentCategory.ToolFeedrateSpindle;

            // Any key beginning with "MC." counts as a coordinate key; for example, "MC.X"
            // resolves to CoordinateMove.
            if (key == "Cl" || key.StartsWith("MC.")
                || key == "MoveOnProgramCoordinate" || key == "MovingLength_mm")
                return StepPresentCategory.CoordinateMove;

            if (Common.StepPhysicsKeys.CuttingGeometry.Contains(key) || Common.StepPhysicsKeys.CuttingPhysics.Contains(key))
                return StepPresentCategory.CuttingGeometryChip;

            if (Common.StepPhysicsKeys.MechanicsPowerEnergy.Contains(key))
                return StepPresentCategory.MechanicsPowerEnergy;

            if (Common.StepPhysicsKeys.TemperatureWear.Contains(key))
                return StepPresentCategory.TemperatureWear;

            return StepPresentCategory.Custom;
        }

        public class UpdateStepPresentKeysRequest
        {
            /// <summary>
            /// A null list is rejected with 400; an empty list clears the selection.
            /// </summary>
            public List<string> DisplayedKeys { get; set; }
        }

        /// <summary>
        /// <para>Replaces the displayed present keys wholesale. Keys that are neither active
        /// candidates nor known step variables are dropped; duplicates are removed. Saved
        /// immediately.</para>
        /// </summary>
        [HttpPost("step-present-keys")]
        public IActionResult UpdateStepPresentKeys(
            [FromBody] UpdateStepPresentKeysRequest request)
        {
            try
            {
                if (request?.DisplayedKeys == null)
                    return BadRequest(new { success = false, message = "displayedKeys is required" });

                // This overload also returns stepVariables, the candidate keys that are step
                // variables, which is used below to rebuild the saved step-variable list.
                var candidates = Common.StepInfoPresentKeys.GetAccessDictionary(
                    AppService,
                    _projectService?.GetLocalProjectService(),
                    out var stepVariables);
                // The ??= stores a new empty list in the config when it is null. This makes the
                // Clear/AddRange further down write into the config's own list instance.
                var displayedOriginal = AppConfig.DisplayedStepPresentKeyList
                    ??= new List<string>();
                var knownStepVariables = new HashSet<string>(
                    AppConfig.DisplayedStepVariableKeyList ?? new List<string>(),
                    StringComparer.Ordinal);

                var validKeys = new HashSet<string>(StringComparer.Ordinal);
                var displayedKeys = new List<string>(request.DisplayedKeys.Count);
                // Drops null, empty and unknown keys, and removes duplicates while keeping the
                // first occurrence. For example, ["A","","A","B"] with A and B valid gives
                // ["A","B"].
                foreach (var key in request.DisplayedKeys)
                {
                    if (string.IsNullOrEmpty(key)
                        || (!candidates.ContainsKey(key) && !knownStepVariables.Contains(key)))
                    {
                        continue;
                    }
                    if (validKeys.Add(key))
                        displayedKeys.Add(key);
                }
                // While physics are disabled every physics key is hidden by the cards; keep the
                // saved states so enabling physics later restores them
                if (!AppService.EnablePhysics)
                {
                    // Puts each saved physics key that the request omitted back at its old index,
                    // capped at the list end. Example: original ["FileNo","Temp","LineNo"],
                    // request ["LineNo","FileNo"]. At i=1, Temp is inserted at Min(1,2)=1, giving
                    // ["LineNo","Temp","FileNo"].
                    for (var i = 0; i < displayedOriginal.Count; i++)
                    {
                        var originalKey = displayedOriginal[i];
                        if (Common.StepPhysicsKeys.IsPhysics(originalKey)
                            && !validKeys.Contains(originalKey))
                        {
                            displayedKeys.Insert(Math.Min(i, displayedKeys.Count), originalKey);
                            validKeys.Add(originalKey);
                        }
                    }
                }

                // Clearing and refilling the existing list, instead of assigning a new one, keeps
                // the instance already referenced by the config.
                displayedOriginal.Clear();
                displayedOriginal.AddRange(displayedKeys);
                // A candidate key is kept as a step variable only if stepVariables contains it; a
                // non-candidate key is kept only if it was already a known step variable.
                // knownStepVariables was built before this assignment, so it reflects the previous
                // list.
                AppConfig.DisplayedStepVariableKeyList = displayedKeys.FindAll(key =>
                    candidates.ContainsKey(key) ? stepVariables.Contains(key) : knownStepVariables.Contains(key));
                AppService.SaveUserConfig();
                _logger.LogInformation("Step-present displayed keys updated ({Count}).", displayedKeys.Count);
                return Ok(new
                {
                    success = true,
                    displayedKeys = displayedKeys.FindAll(key => AppService.EnablePhysics || !Common.StepPhysicsKeys.IsPhysics(key)),
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating step present keys");
                return BadRequest(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Clears the displayed present keys and the displayed step variables.
        /// </summary>
        [HttpDelete("step-present-keys")]
        public IActionResult ResetStepPresentKeys()
        {
            try
            {
                // As in the update, ??= ensures a list instance exists; it is then emptied in
                // place and returned as the empty displayedKeys.
                var displayedOriginal = AppConfig.DisplayedStepPresentKeyList
                    ??= new List<string>();
                displayedOriginal.Clear();
                // Replaced with a fresh list instead of being cleared, so the old step-variable
                // list is dropped entirely.
                AppConfig.DisplayedStepVariableKeyList = new List<string>();
                AppService.SaveUserConfig();
                return Ok(new { success = true, displayedKeys = displayedOriginal });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error resetting step present keys");
                return BadRequest(new { success = false, message = ex.Message });
            }
        }

        // ─── Graphic Cache ───

        [HttpGet("graphic-cache")]
        public IActionResult GetGraphicCacheSettings()
        {
            try
            {
                return Ok(new
                {
                    success = true,
                    lowerLimit = AppConfig.GraphicCacheLowerLimitMb,
                    upperLimit = AppConfig.GraphicCacheUpperLimitMb,
                    value = AppConfig.GraphicCacheMb,
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting graphic cache settings");
                // Unlike the step-present endpoints, errors here come back as 200 with success
                // false and the message.
                return Ok(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Every field is optional; a null field leaves the stored setting unchanged.
        /// </summary>
        public class GraphicCacheUpdateDto
        {
            public double? LowerLimit { get; set; }
            public double? UpperLimit { get; set; }
            public long? Value { get; set; }
        }

        [HttpPost("graphic-cache")]
        public IActionResult UpdateGraphicCacheSettings([FromBody] GraphicCacheUpdateDto dto)
        {
            try
            {
                // Limits are applied before the clamp below, so a new value is checked against the
                // new limits. A missing body makes dto null, which throws into the catch block.
                if (dto.LowerLimit.HasValue)
                    AppConfig.GraphicCacheLowerLimitMb = dto.LowerLimit.Value;

                if (dto.UpperLimit.HasValue)
                    AppConfig.GraphicCacheUpperLimitMb = dto.UpperLimit.Value;

                // Without a new value, the current value is re-clamped against the possibly
                // changed limits. Example: limits 256.5 and 2048.7. A value of 100 becomes
                // Ceiling(256.5)=257, and 5000 becomes Floor(2048.7)=2048. The lower bound is
                // tested first, so it wins if the limits cross.
                var newValue = dto.Value ?? AppConfig.GraphicCacheMb;
                // Clamp within [lower, upper] (ceil/floor to whole MB)
                if (newValue < AppConfig.GraphicCacheLowerLimitMb)
                    newValue = (long)Math.Ceiling(AppConfig.GraphicCacheLowerLimitMb);
                else if (newValue > AppConfig.GraphicCacheUpperLimitMb)
                    newValue = (long)Math.Floor(AppConfig.GraphicCacheUpperLimitMb);
                if (newValue != AppConfig.GraphicCacheMb)
                    AppConfig.GraphicCacheMb = newValue;
                // The config is saved even when neither the value nor the limits changed.
                AppService.SaveUserConfig();
                return Ok(new
                {
                    success = true,
                    lowerLimit = AppConfig.GraphicCacheLowerLimitMb,
                    upperLimit = AppConfig.GraphicCacheUpperLimitMb,
                    value = AppConfig.GraphicCacheMb,
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating graphic cache settings");
                return Ok(new { success = false, message = ex.Message });
            }
        }

        // ─── Show Physics Options ───

        [HttpGet("show-physics-options")]
        public IActionResult GetShowPhysicsOptions()
        {
            try
            {
                return Ok(new
                {
                    success = true,
                    // Stored value AND license: never show controls the user cannot use
                    value = AppConfig.ShowPhysicsOptions && AppService.IsPhysicsLicensed,
                    isLicensed = AppService.IsPhysicsLicensed,
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting show physics options");
                return Ok(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// A JSON body that omits "value" binds Value to false.
        /// </summary>
        public class BoolValueDto
        {
            public bool Value { get; set; }
        }

        [HttpPost("show-physics-options")]
        public IActionResult UpdateShowPhysicsOptions([FromBody] BoolValueDto dto)
        {
            try
            {
                // Only this null check returns 400; other failures return 200 with success false.
                if (dto == null) return BadRequest(new { success = false, message = "Missing request body" });

                // Never let an unlicensed user switch physics options ON
                var value = dto.Value && AppService.IsPhysicsLicensed;
                // The stored flag is already gated by the license here, and the GET gates it again
                // against the current license.
                AppConfig.ShowPhysicsOptions = value;
                AppService.SaveUserConfig();
                return Ok(new
                {
                    success = true,
                    value = AppConfig.ShowPhysicsOptions,
                    isLicensed = AppService.IsPhysicsLicensed,
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating show physics options");
                return Ok(new { success = false, message = ex.Message });
            }
        }

        // ─── License caps (for Preference → Caps tab) ───

        [HttpGet("license-caps")]
        public IActionResult GetLicenseCaps()
        {
            try
            {
                // Every field except feedbackWeekQuotaLatched is read from static Hi.Licenses
                // members at request time. feedbackWeekQuotaLatched is false whenever any link in
                // the project/config chain is null.
                return Ok(new
                {
                    success = true,
                    resolutionCapRatio = Hi.Licenses.LicenseCaps.ResolutionCapRatio,
                    stepCap = Hi.Licenses.LicenseCaps.StepCap,
                    stepsTaken = Hi.Licenses.LicenseCaps.StepsTaken,
                    hasResolutionCap = Hi.Licenses.LicenseCaps.HasResolutionCap,
                    hasStepCap = Hi.Licenses.LicenseCaps.HasStepCap,
                    leaseStepsLeft = Hi.Licenses.LicenseCaps.LeaseStepsLeft,
                    feedbackModeInPlan = Hi.Licenses.LeaseSource.FeedbackModeInPlan,
                    feedbackStepsLeft = Hi.Licenses.LeaseSource.FeedbackStepsLeft,
                    feedbackWeekQuotaLatched = _projectService?.MachiningProject?.MachiningActRunnerConfig?.FeedbackWeekQuotaLatched == true,
                    isLoggedIn = Hi.Licenses.License.IsLoggedIn(Hi.Licenses.AuthFeature.Step),
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting license caps");
                return Ok(new { success = false, message = ex.Message });
            }
        }

        // ─── Language ───

        private static readonly string[] SupportedLanguageCodes = new[] { "en", "zh-Hans", "zh-Hant", "vi", "ja" };

        [HttpGet("language")]
        public IActionResult GetLanguage()
        {
            try
            {
                // An unset language is reported as "en", but nothing is written back to the
                // config.
                return Ok(new { success = true, languageCode = AppConfig.LanguageCode ?? "en", supported = SupportedLanguageCodes });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting language");
                return Ok(new { success = false, message = ex.Message });
            }
        }

        public class LanguageUpdateDto
        {
            public string LanguageCode { get; set; }
        }

        [HttpPost("language")]
        public IActionResult UpdateLanguage([FromBody] LanguageUpdateDto dto)
        {
            try
            {
                if (dto == null || string.IsNullOrWhiteSpace(dto.LanguageCode))
                    return BadRequest(new { success = false, message = "Language code is required" });
                if (Array.IndexOf(SupportedLanguageCodes, dto.LanguageCode) < 0)
                    return BadRequest(new { success = false, message = "Unsupported language code: " + dto.LanguageCode });

                // Stored as received, which the check above guarantees is one of the supported
                // codes.
                AppConfig.LanguageCode = dto.LanguageCode;
                AppService.SaveUserConfig();
                return Ok(new { success = true, languageCode = AppConfig.LanguageCode, supported = SupportedLanguageCodes });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating language");
                return Ok(new { success = false, message = ex.Message });
            }
        }

        // ─── Execution Id-Line-Based Div Configuration ───

        [HttpGet("execution-div-config")]
        public IActionResult GetExecutionDivConfig()
        {
            try
            {
                // The GET also creates a default ExecutionDivConfig and attaches it to the config
                // when none exists. It is saved only by a later SaveUserConfig call.
                var cfg = AppConfig.ExecutionDivConfig ?? (AppConfig.ExecutionDivConfig = new ExecutionDivConfig());
                return Ok(new { success = true, config = MapExecutionDivConfig(cfg) });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting execution-div-config");
                return Ok(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// This is a partial update: each null field leaves the stored flag unchanged, so
        /// {"enableStepDiv":true} touches one flag only.
        /// </summary>
        public class ExecutionDivConfigDto
        {
            public bool? ForceCycleLineDiv { get; set; }
            public bool? SimSpindleMomentCycleLineDiv { get; set; }
            public bool? SensorSpindleMomentCycleLineDiv { get; set; }
            public bool? DynamometerForceCycleLineDiv { get; set; }
            public bool? EnableStepDiv { get; set; }
            public bool? SessionInfo { get; set; }
            public bool? EnableDetailDiv0 { get; set; }
        }

        [HttpPost("execution-div-config")]
        public IActionResult UpdateExecutionDivConfig([FromBody] ExecutionDivConfigDto dto)
        {
            try
            {
                if (dto == null) return BadRequest(new { success = false, message = "Missing request body" });

                // Lazily creates the config in the same way as the GET, so a POST works on a fresh
                // config.
                var cfg = AppConfig.ExecutionDivConfig ?? (AppConfig.ExecutionDivConfig = new ExecutionDivConfig());
                if (dto.ForceCycleLineDiv.HasValue)
                    cfg.ForceCycleLineDiv = dto.ForceCycleLineDiv.Value;
                if (dto.SimSpindleMomentCycleLineDiv.HasValue)
                    cfg.SimSpindleMomentCycleLineDiv = dto.SimSpindleMomentCycleLineDiv.Value;
                if (dto.SensorSpindleMomentCycleLineDiv.HasValue)
                    cfg.SensorSpindleMomentCycleLineDiv = dto.SensorSpindleMomentCycleLineDiv.Value;
                if (dto.DynamometerForceCycleLineDiv.HasValue)
                    cfg.DynamometerForceCycleLineDiv = dto.DynamometerForceCycleLineDiv.Value;
                if (dto.EnableStepDiv.HasValue)
                    cfg.EnableStepDiv = dto.EnableStepDiv.Value;
                if (dto.SessionInfo.HasValue)
                    cfg.SessionInfo = dto.SessionInfo.Value;
                if (dto.EnableDetailDiv0.HasValue)
                    cfg.EnableDetailDiv0 = dto.EnableDetailDiv0.Value;

                AppService.SaveUserConfig();
                return Ok(new { success = true, config = MapExecutionDivConfig(cfg) });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating execution-div-config");
                return Ok(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Shared by the GET and the POST so both return the same camelCase shape.
        /// </summary>
        private static object MapExecutionDivConfig(ExecutionDivConfig cfg) => new
        {
            forceCycleLineDiv = cfg.ForceCycleLineDiv,
            simSpindleMomentCycleLineDiv = cfg.SimSpindleMomentCycleLineDiv,
            sensorSpindleMomentCycleLineDiv = cfg.SensorSpindleMomentCycleLineDiv,
            dynamometerForceCycleLineDiv = cfg.DynamometerForceCycleLineDiv,
            enableStepDiv = cfg.EnableStepDiv,
            sessionInfo = cfg.SessionInfo,
            enableDetailDiv0 = cfg.EnableDetailDiv0,
        };
    }
}
