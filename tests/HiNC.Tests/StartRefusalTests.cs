/*
 * Checks how the web service starts under two admin directory settings. With no admin directory it
 * still starts and reports no projects home. With an admin directory that contains the working
 * folder, it starts and raises a notice while the gate is off, but refuses to start with the gate
 * on.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace HiNC.Tests;

/// <summary>The web service's start with no Admin directory, and with one that takes in the folder it runs in.</summary>
public class StartRefusalTests
{
    [Fact]
    public async Task NoAdminDirectory_StillStartsWithNoProjectsHome()
    {
        var work = Directory.CreateTempSubdirectory("hinc-noadmin-").FullName;
        using var service = await ServiceProcess.StartWebServiceAsync(work);
        Assert.Contains("Projects home: none", service.Output);
        var status = await service.Client.GetFromJsonAsync<JsonElement>("/api/Project/status");
        Assert.False(status.GetProperty("hasProject").GetBoolean());
        // adminDir must be present and null; GetProperty throws if the field is missing.
        Assert.Equal(JsonValueKind.Null, status.GetProperty("adminDir").ValueKind);
    }

    [Fact]
    public async Task AdminDirectoryHoldingTheWorkingFolder_IsANoticeWithTheGateOffAndRefusesTheStartWithTheGateOn()
    {
        var admin = Directory.CreateTempSubdirectory("hinc-holds-").FullName;
        var work = Directory.CreateDirectory(Path.Combine(admin, "work")).FullName;

        using (var service = await ServiceProcess.StartWebServiceAsync(work, "--ProxyConfig:AdminDirectory=" + admin))
        {
            var notices = await service.Client.GetFromJsonAsync<JsonElement>("/api/host/notices");
            Assert.Contains(notices.GetProperty("notices").EnumerateArray(), n => n.GetProperty("code").GetString() == "PathRootHoldsSettingsFolder");
        }

        // Start is used instead of StartWebServiceAsync because that helper asserts the running
        // line, which a refused start never writes.
        using var refused = ServiceProcess.Start(ServiceProcess.WebService, work, "--urls", $"http://127.0.0.1:{ServiceProcess.FreePort()}",
            "--ProxyConfig:AdminDirectory=" + admin, "--Auth:Enabled=true");
        // The token ends the wait after 60 s by throwing, so a service that does not exit fails
        // the test instead of hanging it.
        await refused.Process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
        Assert.Equal(78, refused.Process.ExitCode);
        Assert.Contains("HiNC does not start", refused.Output);
    }
}
