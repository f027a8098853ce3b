using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace HiNC.Tests;

/// <summary>The web service's start with no Admin directory, and with one that takes in the folder it runs in.</summary>
public class StartRefusalTests
{
    private static string Service => ServiceProcess.BuiltAssembly("003_HiNC2025webservice", "SyleMex_webservice");

    [Fact]
    public async Task NoAdminDirectory_StillStartsWithNoProjectsHome()
    {
        var work = Directory.CreateTempSubdirectory("hinc-noadmin-").FullName;
        var port = ServiceProcess.FreePort();
        using var service = ServiceProcess.Start(Service, work, "--urls", $"http://127.0.0.1:{port}");
        Assert.True(await service.WaitForAsync(" is running (", TimeSpan.FromSeconds(60)), service.Output);
        Assert.Contains("Projects home: none", service.Output);
        using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        var status = await client.GetFromJsonAsync<JsonElement>("/api/Project/status");
        Assert.False(status.GetProperty("hasProject").GetBoolean());
        Assert.Equal(JsonValueKind.Null, status.GetProperty("adminDir").ValueKind);
    }

    [Fact]
    public async Task AdminDirectoryHoldingTheWorkingFolder_IsANoticeWithTheGateOffAndRefusesTheStartWithTheGateOn()
    {
        var admin = Directory.CreateTempSubdirectory("hinc-holds-").FullName;
        var work = Directory.CreateDirectory(Path.Combine(admin, "work")).FullName;

        var port = ServiceProcess.FreePort();
        using (var service = ServiceProcess.Start(Service, work, "--urls", $"http://127.0.0.1:{port}", "--ProxyConfig:AdminDirectory=" + admin))
        {
            Assert.True(await service.WaitForAsync(" is running (", TimeSpan.FromSeconds(60)), service.Output);
            using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            var notices = await client.GetFromJsonAsync<JsonElement>("/api/host/notices");
            Assert.Contains(notices.GetProperty("notices").EnumerateArray(), n => n.GetProperty("code").GetString() == "PathRootHoldsSettingsFolder");
        }

        using var refused = ServiceProcess.Start(Service, work, "--urls", $"http://127.0.0.1:{ServiceProcess.FreePort()}",
            "--ProxyConfig:AdminDirectory=" + admin, "--Auth:Enabled=true");
        await refused.Process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
        Assert.Equal(78, refused.Process.ExitCode);
        Assert.Contains("HiNC does not start", refused.Output);
    }
}
