using Hi.Common.Messages;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.MachiningProcs;
using Hi.Physics;
using SyleMex_webservice.Common;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace SyleMex_webservice.Mech;

/// <summary>
/// Background conditions on the project's <see cref="SetupEquipment"/> — the background temperature and the
/// attached <see cref="CoolantHeatCondition"/>. Value writes forward the setup environment to execution.
/// </summary>
[ApiController]
[Route("api/mech/background-coolant")]
[HeldToProjectGeneration]
public class BackgroundCoolantController : ControllerBase
{
    public const string FileExtension = ".CoolantHeatCondition";

    private IProjectService ProjectService { get; }
    private NamedRootResolver Roots { get; }

    /// <summary>
    /// Re-evaluated on every access. Null when there is no project service or no local project.
    /// </summary>
    private LocalProjectService LocalProjectService => ProjectService?.GetLocalProjectService();
    private SetupEquipment MachiningEquipment => LocalProjectService?.SetupEquipment;
    private ILogger<BackgroundCoolantController> Logger { get; }

    public BackgroundCoolantController(IProjectService projectService, NamedRootResolver roots,
        ILogger<BackgroundCoolantController> logger)
    {
        ProjectService = projectService;
        Roots = roots;
        Logger = logger;
    }

    /// <summary>The background temperature and the attached coolant condition (all empty when nothing is attached).</summary>
    [HttpGet]
    public IActionResult Get()
    {
        var setup = MachiningEquipment;
        // Without equipment, every field keeps its default: false, zero or null.
        if (setup is null)
            return Ok(new BackgroundCoolantDto());

        var coolant = setup.CoolantHeatCondition;
        return Ok(new BackgroundCoolantDto
        {
            HasEquipment = true,
            BackgroundTemperature_C = setup.AmbientTemperature_C,
            HasCoolant = coolant is not null,
            CoolantTemperature_C = coolant?.CoolantTemperature_C ?? 0,
            CoolantConvectionCoefficient_Wdm2K = coolant?.CoolantConvectionCoefficient_Wdm2K ?? 0,
            MistFloodConvectionRatio = coolant?.MistFloodConvectionRatio ?? 0,
            OffConvectionCoefficient_Wdm2K = coolant?.OffConvectionCoefficient_Wdm2K ?? 0,
            CoolantName = coolant?.Name ?? "",
            CoolantNote = coolant?.Note ?? "",
            // the tracked file reference; empty when no file is tracked
            CoolantHeatConditionFile = setup.CoolantHeatConditionFile ?? "",
            // a tracked file without an attached condition is reported as a warning, not a failure
            CoolantMissing = coolant is null && !string.IsNullOrEmpty(setup.CoolantHeatConditionFile)
        });
    }

    /// <summary>(Re)materializes a coolant condition from a file under a named root, replacing the attached one.</summary>
    [HttpPost("load")]
    public IActionResult LoadCoolantFile([FromBody] FileRequest request, [FromQuery] string? ifProjectDirectory = null)
    {
        // The moved-root check runs before the equipment lookup, so a moved root is reported even
        // when no equipment is present. A blank RelFile skips it and falls through to the "relFile
        // is required" result.
        if (MovedBeforeLookup(request, ifProjectDirectory) is { } moved)
            return moved;
        var setup = MachiningEquipment;
        if (setup is null)
            return Ok(new { success = false, message = "No machining equipment" });
        if (!TryResolveFile(request, ifProjectDirectory, mustExist: true, out var absolute, out var projectDir,
                out var error))
            return error;

        try
        {
            var progress = ActionProgress<object>.FromLogger(Logger);
            var cond = Hi.Common.XmlUtils.XFactory.GenByFile<CoolantHeatCondition>(
                Path.GetDirectoryName(absolute), Path.GetFileName(absolute), progress);
            if (cond is null)
                return Ok(new { success = false, message = "Failed to materialize CoolantHeatCondition from file" });

            // The stored reference is computed before anything on the setup is assigned, so a
            // throw here leaves both the attached condition and its file reference as they were.
            var stored = ProjectFileRef.StoreForProject(cond, absolute, projectDir, Roots);
            setup.CoolantHeatCondition = cond;
            setup.CoolantHeatConditionFile = stored;
            // Forward only after both the condition and its reference are set, so execution
            // receives the newly loaded condition.
            LocalProjectService?.ForwardSetupEnvironmentToExecution();
            return Ok(new { success = true, name = cond.Name, note = cond.Note, file = setup.CoolantHeatConditionFile });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "LoadCoolantFile failed");
            // Failures come back as 200 with success false, not as HTTP errors, so clients check
            // the success flag.
            return Ok(new { success = false, message = ex.Message });
        }
    }

    /// <summary>Saves the current coolant condition to a file under a named root and tracks it.</summary>
    [HttpPost("save-as")]
    public IActionResult SaveAsCoolantFile([FromBody] FileRequest request, [FromQuery] string? ifProjectDirectory = null)
    {
        if (MovedBeforeLookup(request, ifProjectDirectory) is { } moved)
            return moved;
        var setup = MachiningEquipment;
        var cond = setup?.CoolantHeatCondition;
        if (cond is null)
            return Ok(new { success = false, message = "No coolant condition to save" });

        // The extension is appended before resolving, so the held and written path carries it; for
        // example "mist" becomes "mist.CoolantHeatCondition", while "mist.coolantheatcondition" is
        // kept as is because the comparison ignores case.
        if (!string.IsNullOrWhiteSpace(request?.RelFile) &&
            !request.RelFile.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase))
            request.RelFile += FileExtension;

        if (!TryResolveFile(request, ifProjectDirectory, mustExist: false, out var absolute, out var projectDir,
                out var error))
            return error;

        try
        {
            // PreferredFileName is set before the write. It is the target file name with the
            // default marker stripped and the extension removed, so "mist.CoolantHeatCondition"
            // gives "mist".
            cond.PreferredFileName =
                Path.GetFileNameWithoutExtension(Hi.Common.ResourceDefaultMarker.StripFileName(Path.GetFileName(absolute)));
            Hi.Common.XmlUtils.XmlUtil.MakeXmlSourceToFile(cond, absolute);

            var stored = ProjectFileRef.StoreForProject(cond, absolute, projectDir, Roots);
            // Only the file reference changes here, so nothing is forwarded to execution.
            setup.CoolantHeatConditionFile = stored;
            return Ok(new { success = true, name = cond.Name, note = cond.Note, file = setup.CoolantHeatConditionFile });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "SaveAsCoolantFile failed");
            return Ok(new { success = false, message = ex.Message });
        }
    }

    /// <summary>Detaches the coolant condition's file reference. The inline copy is unchanged.</summary>
    [HttpPost("untrack")]
    public IActionResult UntrackCoolantFile()
    {
        var setup = MachiningEquipment;
        if (setup is null)
            return Ok(new { success = false, message = "No machining equipment" });
        // Only the reference is cleared. The attached condition stays and execution is not
        // re-forwarded.
        setup.CoolantHeatConditionFile = null;
        var cond = setup.CoolantHeatCondition;
        return Ok(new { success = true, name = cond?.Name ?? "", note = cond?.Note ?? "", file = string.Empty });
    }

    /// <summary>Sets the background temperature.</summary>
    [HttpPut("background-temperature-c")]
    public IActionResult SetAmbientTemperature_C([FromBody] DoubleValueDto dto)
    {
        var setup = MachiningEquipment;
        if (setup is null)
            return Ok(new { success = false, message = "No machining equipment" });
        try
        {
            setup.AmbientTemperature_C = dto.Value;
            LocalProjectService?.ForwardSetupEnvironmentToExecution();
            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error updating AmbientTemperature_C");
            return Ok(new { success = false, message = ex.Message });
        }
    }

    /// <summary>Sets the attached coolant's temperature.</summary>
    [HttpPut("coolant-temperature-c")]
    public IActionResult SetCoolantTemperature_C([FromBody] DoubleValueDto dto) =>
        WithCoolant(coolant => coolant.CoolantTemperature_C = dto.Value);

    /// <summary>Sets the attached coolant's convection coefficient.</summary>
    [HttpPut("coolant-convection-coefficient-wdm2k")]
    public IActionResult SetCoolantConvectionCoefficient_Wdm2K([FromBody] DoubleValueDto dto) =>
        WithCoolant(coolant => coolant.CoolantConvectionCoefficient_Wdm2K = dto.Value);

    /// <summary>Sets the attached coolant's mist-and-flood convection coefficient multiplier.</summary>
    [HttpPut("mist-flood-convection-ratio")]
    public IActionResult SetMistFloodConvectionRatio([FromBody] DoubleValueDto dto) =>
        WithCoolant(coolant => coolant.MistFloodConvectionRatio = dto.Value);

    /// <summary>Sets the attached coolant's off-state (still-air) convection coefficient.</summary>
    [HttpPut("off-convection-coefficient-wdm2k")]
    public IActionResult SetOffConvectionCoefficient_Wdm2K([FromBody] DoubleValueDto dto) =>
        WithCoolant(coolant => coolant.OffConvectionCoefficient_Wdm2K = dto.Value);

    /// <summary>Moved-root result for a <see cref="FileRequest.RelFile"/> stored under a root the binding has moved off.</summary>
    private IActionResult? MovedBeforeLookup(FileRequest request, string? ifProjectDirectory)
    {
        if (string.IsNullOrWhiteSpace(request?.RelFile))
            return null;
        var moved = Roots.MovedFrom(request.RootName, ifProjectDirectory);
        return moved is null ? null : moved.ToResult();
    }

    /// <summary>Resolves a file request to an absolute path under the chosen named root, holding it (no parent traversal).</summary>
    private bool TryResolveFile(FileRequest request, string? ifProjectDirectory, bool mustExist, out string absolute,
        out string projectDir, out IActionResult error)
    {
        // The out values must be assigned before any return, including the early failures.
        absolute = null;
        projectDir = null;
        error = null;
        if (string.IsNullOrWhiteSpace(request?.RelFile))
        {
            error = BadRequest(new { success = false, message = "relFile is required" });
            return false;
        }

        if (!Roots.TryResolveRoot(request.RootName, ifProjectDirectory, out var absRoot, out var whyNot,
                out var moved))
        {
            // A root the binding has moved off answers with its moved result rather than a plain
            // bad request.
            error = moved is not null ? moved.ToResult() : BadRequest(new { success = false, message = whyNot });
            return false;
        }

        projectDir = Roots.ProjectDirectoryFor(request.RootName, absRoot);

        // Backslashes become forward slashes so a Windows-style relative path combines the same
        // way on any platform. Error messages echo this normalized form.
        var relFile = request.RelFile.Replace('\\', '/');
        try
        {
            // A rooted relFile makes Path.Combine discard absRoot, and GetFullPath collapses ".."
            // segments, so only the hold check below decides whether the final target stays under
            // the chosen root.
            absolute = Path.GetFullPath(Path.Combine(absRoot, relFile));
        }
        catch (Exception ex)
        {
            error = BadRequest(new { success = false, message = "Invalid path: " + ex.Message });
            return false;
        }
        // Refuse a path that escapes the chosen root. A save may target a not-yet-existing file.
        if (!Roots.TryHoldUnderRoot(absRoot, absolute,
                mustExist ? Hi.Common.PathUtils.PathAccess.Read : Hi.Common.PathUtils.PathAccess.Write, out var refusal))
        {
            error = BadRequest(Roots.PathRefusalBody(refusal, relFile,
                new { success = false, message = "Path escapes the chosen root" }));
            return false;
        }

        // A missing file is a 200 with success false, unlike the 400 results above. Only loads
        // require the file to exist.
        if (mustExist && !System.IO.File.Exists(absolute))
        {
            error = Ok(new { success = false, message = "File not found: " + relFile });
            return false;
        }

        return true;
    }

    /// <summary>Applies a mutation to the machining equipment's coolant condition, creating it on demand.</summary>
    private IActionResult WithCoolant(Action<CoolantHeatCondition> mutate)
    {
        var setup = MachiningEquipment;
        if (setup is null)
            return Ok(new { success = false, message = "No machining equipment" });
        try
        {
            // The first value write on a setup without coolant attaches a fresh default condition,
            // so the other coolant values keep their defaults.
            setup.CoolantHeatCondition ??= new CoolantHeatCondition();
            mutate(setup.CoolantHeatCondition);
            LocalProjectService?.ForwardSetupEnvironmentToExecution();
            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error updating CoolantHeatCondition");
            return Ok(new { success = false, message = ex.Message });
        }
    }

    /// <summary>The current background temperature and attached coolant condition.</summary>
    public sealed class BackgroundCoolantDto
    {
        /// <summary>False when no machining equipment is present.</summary>
        public bool HasEquipment { get; init; }
        public double BackgroundTemperature_C { get; init; }
        public bool HasCoolant { get; init; }
        public double CoolantTemperature_C { get; init; }
        public double CoolantConvectionCoefficient_Wdm2K { get; init; }
        public double MistFloodConvectionRatio { get; init; }
        public double OffConvectionCoefficient_Wdm2K { get; init; }
        public string CoolantName { get; init; }
        public string CoolantNote { get; init; }
        /// <summary>Reference of the tracked coolant condition file, or empty when none is tracked.</summary>
        public string CoolantHeatConditionFile { get; init; }
        /// <summary>True when a coolant condition file is tracked but no condition is attached — a warning, not a failure.</summary>
        public bool CoolantMissing { get; init; }
    }

    public sealed class DoubleValueDto { public double Value { get; set; } }

    /// <summary>A coolant condition file under a named root — <see cref="RelFile"/> is relative to the chosen root's directory.</summary>
    public sealed class FileRequest
    {
        /// <summary>Name of the chosen root.</summary>
        public string RootName { get; set; }
        public string RelFile { get; set; }
    }
}
