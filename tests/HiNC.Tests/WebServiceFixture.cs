using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace HiNC.Tests;

/// <summary>
/// The web service as the program builds it (<c>SyleMex_webservice.Program.BuildApp</c>, once per process: it sets
/// process-wide policies), listening on 127.0.0.1 with a fresh Admin directory, in a working folder of its own.
/// </summary>
public sealed class WebServiceFixture : IAsyncLifetime
{
    /// <summary>The run's own folder: the Admin directory and the working folder stand in it.</summary>
    public string RunDirectory { get; } = Path.Combine(Path.GetTempPath(), "hinc-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>The Admin directory of the run.</summary>
    public string AdminDirectory => Path.Combine(RunDirectory, "admin");

    /// <summary>The address the service listens on.</summary>
    public Uri BaseAddress { get; private set; } = null!;

    /// <summary>A client of the service.</summary>
    public HttpClient Client { get; private set; } = null!;

    /// <summary>The running application.</summary>
    public WebApplication App { get; private set; } = null!;

    /// <inheritdoc/>
    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(AdminDirectory);
        var work = Directory.CreateDirectory(Path.Combine(RunDirectory, "work")).FullName;
        Directory.SetCurrentDirectory(work);
        App = SyleMex_webservice.Program.BuildApp([
            "--urls", "http://127.0.0.1:0",
            "--ProxyConfig:AdminDirectory=" + AdminDirectory,
            // A projects home outside the Admin directory is not taken: the start holds a notice for it.
            "--ProxyConfig:ProjectsHome=" + Path.Combine(RunDirectory, "elsewhere"),
        ]);
        await App.StartAsync();
        var address = App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        BaseAddress = new Uri(address);
        Client = new HttpClient { BaseAddress = BaseAddress };
    }

    /// <summary>A started SignalR connection to a hub of the service.</summary>
    public async Task<HubConnection> ConnectAsync(string hubPath)
    {
        var connection = new HubConnectionBuilder().WithUrl(new Uri(BaseAddress, hubPath)).Build();
        await connection.StartAsync();
        return connection;
    }

    /// <summary>GETs a route and reads its JSON body.</summary>
    public async Task<JsonElement> GetJsonAsync(string route)
    {
        var response = await Client.GetAsync(route);
        Assert.True(response.IsSuccessStatusCode, $"GET {route}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>Sends a request with a JSON body, asserts a success status and reads the JSON answer (default when empty).</summary>
    public async Task<JsonElement> SendAsync(HttpMethod method, string route, object? body = null)
    {
        var request = new HttpRequestMessage(method, route);
        if (body != null)
            request.Content = JsonContent.Create(body);
        var response = await Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{method} {route}: {(int)response.StatusCode} {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>POSTs a JSON body (an empty object when none), asserting success.</summary>
    public Task<JsonElement> PostAsync(string route, object? body = null) => SendAsync(HttpMethod.Post, route, body ?? new { });

    /// <summary>PUTs a JSON body, asserting success.</summary>
    public Task<JsonElement> PutAsync(string route, object body) => SendAsync(HttpMethod.Put, route, body);

    /// <summary>Creates and opens the project Projects/NAME/NAME.hincproj.</summary>
    public Task<JsonElement> NewProjectAsync(string name) => PostAsync("/api/Project/new", new { relativePath = $"Projects/{name}/{name}.hincproj" });

    /// <inheritdoc/>
    public async Task DisposeAsync()
    {
        Client?.Dispose();
        if (App != null)
        {
            await App.StopAsync();
            await App.DisposeAsync();
        }
    }
}

/// <summary>The tests that share the one web service of the process.</summary>
[CollectionDefinition(Name)]
public sealed class WebServiceCollection : ICollectionFixture<WebServiceFixture>
{
    /// <summary>The collection's name.</summary>
    public const string Name = "web service";
}
