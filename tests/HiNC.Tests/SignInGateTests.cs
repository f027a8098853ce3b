/*
 * Runs the web service as a separate process with the sign-in gate on, then drives one HttpClient
 * through a refused request, a wrong password, a login with no password, a good login and a
 * logout. It finishes by stopping the service with SIGINT. The same client is used throughout, so
 * the cookie from the good login is what lets the notices request through, and logout must come
 * before the final refusal.
 */
using System.Net;
using System.Net.Http.Json;
using Xunit;

namespace HiNC.Tests;

/// <summary>The web service started as its own process with the sign-in gate on, then stopped with Ctrl+C.</summary>
public class SignInGateTests
{
    [Fact]
    public async Task GateOn_RefusesUnsignedRequestsLetsASignedInUserThroughAndCtrlCStopsTheService()
    {
        // The admin directory and the working folder are siblings in one temp folder, so the
        // working folder is not inside the admin directory, which StartRefusalTests shows refuses
        // a start with the gate on.
        var run = Directory.CreateTempSubdirectory("hinc-gate-").FullName;
        var admin = Directory.CreateDirectory(Path.Combine(run, "admin")).FullName;
        var work = Directory.CreateDirectory(Path.Combine(run, "work")).FullName;
        // Users are indexed configuration keys: user 0 has a password and the admin flag, user 1
        // has a username and nothing else.
        using var service = await ServiceProcess.StartWebServiceAsync(work, "--ProxyConfig:AdminDirectory=" + admin,
            "--Auth:Enabled=true", "--Auth:Users:0:Username=operator", "--Auth:Users:0:Password=secret", "--Auth:Users:0:Admin=true",
            "--Auth:Users:1:Username=viewer");
        // The client keeps the sign-in cookie.
        var client = service.Client;
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/host/notices")).StatusCode);
        var status = await client.GetFromJsonAsync<System.Text.Json.JsonElement>("/api/auth/status");
        Assert.True(status.GetProperty("enabled").GetBoolean());
        Assert.False(status.GetProperty("authenticated").GetBoolean());

        var wrong = await client.PostAsJsonAsync("/api/auth/login", new { username = "operator", password = "guess" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        // A user configured with no password is not signed in by a login that leaves the password out.
        var noPassword = await client.PostAsJsonAsync("/api/auth/login", new { username = "viewer" });
        Assert.Equal(HttpStatusCode.Unauthorized, noPassword.StatusCode);
        var login = await client.PostAsJsonAsync("/api/auth/login", new { username = "operator", password = "secret" });
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/host/notices")).StatusCode);

        await client.PostAsync("/api/auth/logout", null);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/host/notices")).StatusCode);

        // If the process has not ended within 30 s, InterruptAsync returns false and the captured
        // output becomes the failure message; the service must also have written its shutdown
        // line.
        Assert.True(await service.InterruptAsync(TimeSpan.FromSeconds(30)), service.Output);
        Assert.Contains("Local app ended.", service.Output);
    }
}
