/*
 * Hands the project's fixture out by key and applies a keyed fixture back to the project.
 * Initialize stores the current Fixture in the shared IndexService under "<sessionKey>-Fixture"
 * and returns both keys. UpdateFixture looks a key up, requires the stored object to be a Fixture,
 * passes it to SetFixture and returns the messages that call collected. It works with any key
 * holding a Fixture, such as the one Initialize returns.
 */
using Hi.Common.Messages;
using Hi.MachiningProcs;
using Hi.NcMech.Fixtures;
using SyleMex_webservice.Common;
using SyleMex_webservice.Execution;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace SyleMex_webservice.Mech;

[ApiController]
[Route("api/[Controller]")]
[HeldToProjectGeneration]
public class FixtureController : ControllerBase
{
    private IndexService IndexService { get; }
    private IProjectService ProjectService { get; }
    private LocalProjectService? LocalProjectService => ProjectService?.GetLocalProjectService();
    private Fixture? Fixture => LocalProjectService?.Fixture;

    public FixtureController(IndexService indexService, IProjectService projectService)
    {
        this.IndexService = indexService;
        this.ProjectService = projectService;
    }

    // ==========================================================
    // 取得系
    // ==========================================================

    /// <returns>Key</returns>
    [HttpPost("[action]")]
    public async Task<ActionResult<object>> Initialize(string? sessionKey = null)
    {
        if (Fixture == null)
            return NotFound(ApiError.NoFixture());

        // With no session key a new GUID string G is used, giving fixtureKey G + "-Fixture"; a
        // supplied key is kept, so repeated calls with it assign to the same fixtureKey.
        sessionKey ??= Guid.NewGuid().ToString();
        var fixtureKey = sessionKey + "-Fixture";
        this.IndexService[fixtureKey] = Fixture;

        return Ok(new
        {
            sessionKey,
            fixtureKey,
        });
    }

    // ==========================================================
    // 更新系
    // ==========================================================

    [HttpPost("[action]")]
    public async Task<ActionResult> UpdateFixture(string fixtureKey)
    {
        if (this.LocalProjectService?.MachiningProject == null)
            return NotFound(ApiError.NoProjectLoaded());

        if (LocalProjectService.SetupEquipment == null)
            return NotFound("No machining equipment available");

        if (string.IsNullOrEmpty(fixtureKey))
            return BadRequest("fixtureKey is required");

        // A missing key gives 404 while a key holding something other than a Fixture gives 409;
        // obj?. keeps the message valid when null was stored.
        if (!this.IndexService.TryGetValue(fixtureKey, out var obj))
            return NotFound($"Key '{fixtureKey}' not found");
        if (obj is not Fixture fixture)
            return Conflict($"Key '{fixtureKey}' is not a Fixture (got {obj?.GetType().Name})");

        var messages = new MessageCollector();
        // Details from SetFixture come back only through the collector, mapped to DTOs; the
        // endpoint returns 200 whatever the messages contain.
        this.LocalProjectService.SetFixture(fixture, messages);

        return Ok(new
        {
            messages = SessionSinkDtoMapper.ToShellDtos(messages),
        });
    }
}
