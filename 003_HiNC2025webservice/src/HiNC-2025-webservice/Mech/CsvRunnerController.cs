/*
 * Exposes and edits the column tags the CSV NC runner reads files by. Each request resolves the
 * project, its CSV runner suit's SoftNcRunner and the first CsvRunnerConfig in that runner's
 * effective dependency list anew through computed getters. GET returns the tags with flags showing
 * which links exist. PUT copies every non-null tag from the body onto the config and reports
 * failures as success=false in a 200 response.
 */
using Hi.Machining.MachiningEquipmentUtils;
using Hi.MachiningProcs;
using Hi.NcParsers.Dependencys;
using Hi.Numerical.CsvParsers;
using SyleMex_webservice.Common;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace SyleMex_webservice.Mech;

/// <summary>
/// The CSV runner's value configuration — the column tags a CSV NC file is read by (<see cref="CsvRunnerConfig"/>).
/// </summary>
[ApiController]
[Route("api/mech/csv-runner")]
[HeldToProjectGeneration]
public class CsvRunnerController : ControllerBase
{
    private IProjectService ProjectService { get; }
    private LocalProjectService LocalProjectService => ProjectService?.GetLocalProjectService();
    private ILogger<CsvRunnerController> Logger { get; }

    public CsvRunnerController(IProjectService projectService, ILogger<CsvRunnerController> logger)
    {
        ProjectService = projectService;
        Logger = logger;
    }

    private MachiningProject Project => LocalProjectService?.MachiningProject;

    private Hi.NcParsers.SoftNcRunner Runner => Project?.CsvRunnerSuit?.SoftNcRunner;

    /// <summary>
    /// Null when the project, the CSV runner suit, the runner or a CsvRunnerConfig in its effective
    /// dependency list is missing. Only the first matching config is used.
    /// </summary>
    private CsvRunnerConfig Config => (Runner?.GetEffectiveNcDependencyList() ?? new List<INcDependency>())
        .OfType<CsvRunnerConfig>().FirstOrDefault();

    /// <summary>Whether there is a project and a CSV file runner, plus the column tags' current values.</summary>
    [HttpGet]
    public IActionResult Get()
    {
        var cfg = Config;
        // A missing config and an unset tag both come back as empty strings, so configAttached is
        // the only sign that no config exists.
        return Ok(new
        {
            project = Project is not null,
            runner = Runner is not null,
            // whether the project's NC resources use CSV files
            represented = NcSuitUsage.References(LocalProjectService, Hi.SessionCommands.NcKind.Csv),
            configAttached = cfg is not null,
            machineCoordinatePrefix = cfg?.MachineCoordinatePrefix ?? "",
            cutterLocationPrefix = cfg?.CutterLocationPrefix ?? "",
            toolIdTag = cfg?.ToolIdTag ?? "",
            spindleSpeedTag_rpm = cfg?.SpindleSpeedTag_rpm ?? "",
            spindleDirectionTag = cfg?.SpindleDirectionTag ?? "",
            feedrateTag_mmdmin = cfg?.FeedrateTag_mmdmin ?? "",
            durationTag = cfg?.DurationTag ?? "",
            actualTimeTag = cfg?.ActualTimeTag ?? "",
            coolantTag = cfg?.CoolantTag ?? "",
            lineBeginCsScriptTag = cfg?.LineBeginCsScriptTag ?? "",
            lineEndCsScriptTag = cfg?.LineEndCsScriptTag ?? ""
        });
    }

    /// <summary>Writes the CSV runner config's column tags as provided (null leaves a tag unchanged).</summary>
    [HttpPut("config")]
    public IActionResult SetConfig([FromBody] CsvConfigDto dto)
    {
        // This check sits before the try block, so a missing config returns its own message
        // without logging.
        var cfg = Config;
        if (cfg is null)
            return Ok(new { success = false, message = "No CsvRunnerConfig on the CSV runner" });
        try
        {
            // Only null skips a tag. An empty or whitespace string is written as given, untrimmed
            // and unchecked, so {toolIdTag: "", coolantTag: null} clears the tool-id tag and keeps
            // the coolant tag. A null body skips every tag and still reports success.
            if (dto?.MachineCoordinatePrefix is not null) cfg.MachineCoordinatePrefix = dto.MachineCoordinatePrefix;
            if (dto?.CutterLocationPrefix is not null) cfg.CutterLocationPrefix = dto.CutterLocationPrefix;
            if (dto?.ToolIdTag is not null) cfg.ToolIdTag = dto.ToolIdTag;
            if (dto?.SpindleSpeedTag_rpm is not null) cfg.SpindleSpeedTag_rpm = dto.SpindleSpeedTag_rpm;
            if (dto?.SpindleDirectionTag is not null) cfg.SpindleDirectionTag = dto.SpindleDirectionTag;
            if (dto?.FeedrateTag_mmdmin is not null) cfg.FeedrateTag_mmdmin = dto.FeedrateTag_mmdmin;
            if (dto?.DurationTag is not null) cfg.DurationTag = dto.DurationTag;
            if (dto?.ActualTimeTag is not null) cfg.ActualTimeTag = dto.ActualTimeTag;
            if (dto?.CoolantTag is not null) cfg.CoolantTag = dto.CoolantTag;
            if (dto?.LineBeginCsScriptTag is not null) cfg.LineBeginCsScriptTag = dto.LineBeginCsScriptTag;
            if (dto?.LineEndCsScriptTag is not null) cfg.LineEndCsScriptTag = dto.LineEndCsScriptTag;
            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            // Any exception from a setter lands here and returns success false in a 200 response.
            // Tags assigned before it stay set.
            Logger.LogError(ex, "Error updating the CSV runner config");
            return Ok(new { success = false, message = ex.Message });
        }
    }

    /// <summary>
    /// Every property is optional, and null means leave that tag as it is. ClConfigDto uses
    /// nullable value types for the same purpose.
    /// </summary>
    public sealed class CsvConfigDto
    {
        public string MachineCoordinatePrefix { get; set; }
        public string CutterLocationPrefix { get; set; }
        public string ToolIdTag { get; set; }
        public string SpindleSpeedTag_rpm { get; set; }
        public string SpindleDirectionTag { get; set; }
        public string FeedrateTag_mmdmin { get; set; }
        public string DurationTag { get; set; }
        public string ActualTimeTag { get; set; }
        public string CoolantTag { get; set; }
        public string LineBeginCsScriptTag { get; set; }
        public string LineEndCsScriptTag { get; set; }
    }
}
