/*
 * Checks what the shared web service serves once started: its API descriptions, index page and
 * problem bodies for unknown routes, the notice left by the refused projects home, the guard on
 * cross-site calls, and its SignalR hubs. Each test uses the fixture's client or hub helper
 * against the live service.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace HiNC.Tests;

/// <summary>The web service's start: its pages, its API description, its notices, its guards and its hubs.</summary>
[Collection(WebServiceCollection.Name)]
public class WebServiceStartTests(WebServiceFixture web)
{
    [Fact]
    public async Task Start_ServesTheApiDescriptionsTheIndexPageAndProblemBodies()
    {
        // The API description answers at the v3.1 route and must list the notices route.
        var swagger = await web.GetJsonAsync("/swagger/v3.1/swagger.json");
        Assert.Equal("HiNC Web API", swagger.GetProperty("info").GetProperty("title").GetString());
        Assert.True(swagger.GetProperty("paths").TryGetProperty("/api/host/notices", out _));
        Assert.True((await web.GetJsonAsync("/openapi/v1.json")).TryGetProperty("paths", out _));
        Assert.Contains("swagger-ui", await web.Client.GetStringAsync("/swagger/index.html"));

        var index = await web.Client.GetAsync("/");
        Assert.Contains("HiNC 2025", await index.Content.ReadAsStringAsync());

        // An unknown API route answers 404 with a problem-details body.
        var missing = await web.Client.GetAsync("/api/NoSuchRoute/here");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Equal("application/problem+json", missing.Content.Headers.ContentType?.MediaType);
    }

    [Fact]
    public async Task HostNotices_NameTheProjectsHomeThatWasNotTaken()
    {
        var body = await web.GetJsonAsync("/api/host/notices");
        var codes = body.GetProperty("notices").EnumerateArray().Select(n => n.GetProperty("code").GetString()).ToList();
        // The fixture passes a projects home outside the Admin directory, which the service
        // refuses with this notice.
        Assert.Contains("ProjectsHomeNotTaken", codes);
        // The projects home falls back to Projects under the Admin directory, and is made.
        Assert.True(Directory.Exists(Path.Combine(web.AdminDirectory, "Projects")));
    }

    [Fact]
    public async Task CrossSiteRequestGuard_RefusesAnotherSitesCallWhileTheGateIsOff()
    {
        // A Sec-Fetch-Site of cross-site is refused with 403, while same-origin passes.
        using var crossSite = new HttpRequestMessage(HttpMethod.Get, "/api/host/notices");
        crossSite.Headers.Add("Sec-Fetch-Site", "cross-site");
        Assert.Equal(HttpStatusCode.Forbidden, (await web.Client.SendAsync(crossSite)).StatusCode);

        using var ownPage = new HttpRequestMessage(HttpMethod.Get, "/api/host/notices");
        ownPage.Headers.Add("Sec-Fetch-Site", "same-origin");
        Assert.Equal(HttpStatusCode.OK, (await web.Client.SendAsync(ownPage)).StatusCode);
    }

    [Fact]
    public async Task EveryHub_AcceptsAConnection_AndTheAiHubIsNotServedWithoutSettings()
    {
        string[] hubs = ["/renderingHub", "/shellMessageHub", "/ncDiagnosticHub", "/stepDiagnosticHub",
            "/ncManipulationDiagnosticHub", "/executionStatusHub", "/clStripHub", "/cleanupHub"];
        foreach (var hub in hubs)
        {
            // Record.ExceptionAsync keeps a failed connection as a value, so the assertion message
            // can name the hub.
            var connection = await Record.ExceptionAsync(async () => await (await web.ConnectAsync(hub)).DisposeAsync());
            Assert.True(connection == null, $"{hub}: {connection?.Message}");
        }
        // The fixture gives no AI chat settings, so connecting fails with a 404 in the message.
        var ai = await Record.ExceptionAsync(() => web.ConnectAsync("/aiChatHub"));
        Assert.Contains("404", ai?.Message);
    }
}
