/*
 * Exposes and edits the CL file runner's configuration over HTTP. Every request looks up the
 * project, its CL runner suit's SoftNcRunner and the first ClsfRunnerConfig in that runner's
 * effective dependency list anew, because the properties are computed getters. GET reports which
 * of those links exist alongside the config values. PUT writes only the fields a request supplies
 * and reports failures as success=false in a 200 response.
 */
using Hi.Machining.MachiningEquipmentUtils;
using Hi.MachiningProcs;
using Hi.NcParsers.Dependencys;
using Hi.Numerical.ClsfParsers;
using SyleMex_webservice.Common;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace SyleMex_webservice.Mech;

/// <summary>
/// The CL file runner's value configuration — the fast-traverse / rotary-catchup feedrates and the excluded CL
/// words (<see cref="ClsfRunnerConfig"/>).
/// </summary>
[ApiController]
[Route("api/mech/cl-runner")]
[HeldToProjectGeneration]
public class ClRunnerController : ControllerBase
{
    private IProjectService ProjectService { get; }
    private LocalProjectService LocalProjectService => ProjectService?.GetLocalProjectService();
    private ILogger<ClRunnerController> Logger { get; }

    public ClRunnerController(IProjectService projectService, ILogger<ClRunnerController> logger)
    {
        ProjectService = projectService;
        Logger = logger;
    }

    private MachiningProject Project => LocalProjectService?.MachiningProject;

    private Hi.NcParsers.SoftNcRunner Runner => Project?.ClsfRunnerSuit?.SoftNcRunner;

    /// <summary>
    /// Null when there is no project, no runner suit or runner, or no ClsfRunnerConfig in the
    /// effective dependency list. The empty fallback list lets a missing runner end in
    /// FirstOrDefault's null instead of an exception. Only the first matching config is read and
    /// written.
    /// </summary>
    private ClsfRunnerConfig Config => (Runner?.GetEffectiveNcDependencyList() ?? new List<INcDependency>())
        .OfType<ClsfRunnerConfig>().FirstOrDefault();

    /// <summary>Whether there is a project and a CL file runner, plus the runner config's current values.</summary>
    [HttpGet]
    public IActionResult Get()
    {
        var cfg = Config;
        // When the config is absent, each value falls back: 0 for the feedrates, true for
        // prefer-tool and an empty list for the words. Only configAttached tells a real zero apart
        // from no config.
        return Ok(new
        {
            project = Project is not null,
            runner = Runner is not null,
            // whether the project's NC resources use CL files
            represented = NcSuitUsage.References(LocalProjectService, Hi.SessionCommands.NcKind.Cl),
            configAttached = cfg is not null,
            rapidFeedrate_mmdmin = cfg?.RapidFeedrate_mmdmin ?? 0,
            rotaryRapidFeedrate_degdmin = cfg?.RotaryRapidFeedrate_degdmin ?? 0,
            preferToolHouse = cfg?.PreferToolHouse ?? true,
            // the output-excluded CL words (see ClsfRunnerConfig.ExcludedWords)
            excludedWords = cfg?.ExcludedWords ?? new List<string>()
        });
    }

    /// <summary>Writes the runner config's feedrates, prefer-tool flag and/or excluded words as provided.</summary>
    [HttpPut("config")]
    public IActionResult SetConfig([FromBody] ClConfigDto dto)
    {
        var cfg = Config;
        if (cfg is null)
            return Ok(new { success = false, message = "No ClsfRunnerConfig on the CL runner" });
        try
        {
            // A null field, or a null body, leaves that setting unchanged, and a request with no
            // body still returns success. The checks run in field order, so a rotary value of 0
            // sent with a valid rapid value stores the rapid value and then reports failure.
            if (dto?.RapidFeedrate_mmdmin is { } rapid)
            {
                if (rapid <= 0)
                    throw new InvalidOperationException("Rapid feedrate must be positive");
                cfg.RapidFeedrate_mmdmin = rapid;
            }

            if (dto?.RotaryRapidFeedrate_degdmin is { } rotary)
            {
                if (rotary <= 0)
                    throw new InvalidOperationException("Rotary rapid feedrate must be positive");
                cfg.RotaryRapidFeedrate_degdmin = rotary;
            }

            if (dto?.PreferToolHouse is { } prefer)
                cfg.PreferToolHouse = prefer;

            // Blank entries are dropped and the rest are trimmed, so [" X ", "", "  "] is stored
            // as ["X"]. An empty list clears the words.
            if (dto?.ExcludedWords is { } excludedWords)
                cfg.ExcludedWords =
                    excludedWords.Where(w => !string.IsNullOrWhiteSpace(w)).Select(w => w.Trim()).ToList();
            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            // Validation failures also arrive here, so every error reaches the client as a 200
            // response with success false.
            Logger.LogError(ex, "Error updating the CL runner config");
            return Ok(new { success = false, message = ex.Message });
        }
    }

    public sealed class ClConfigDto
    {
        public double? RapidFeedrate_mmdmin { get; set; }
        public double? RotaryRapidFeedrate_degdmin { get; set; }
        public bool? PreferToolHouse { get; set; }
        /// <summary>The output-excluded CL words.</summary>
        public List<string> ExcludedWords { get; set; }
    }
}
