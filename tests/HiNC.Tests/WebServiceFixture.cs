using System.Net;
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
        // The Admin directory exists before BuildApp is handed its path.
        Directory.CreateDirectory(AdminDirectory);
        var work = Directory.CreateDirectory(Path.Combine(RunDirectory, "work")).FullName;
        // The current directory is process-wide, so the one fixture of the collection sets it once
        // for every test.
        Directory.SetCurrentDirectory(work);
        // Port 0 lets the system pick a free port; the real address is read once the service has
        // started.
        App = SyleMex_webservice.Program.BuildApp([
            "--urls", "http://127.0.0.1:0",
            // The program's own name, as when it runs on its own: MVC then finds the SDK's controllers through its dependencies.
            "--applicationName=SyleMex_webservice",
            "--ProxyConfig:AdminDirectory=" + AdminDirectory,
            // A projects home outside the Admin directory is not taken: the start holds a notice for it.
            "--ProxyConfig:ProjectsHome=" + Path.Combine(RunDirectory, "elsewhere"),
        ]);
        await App.StartAsync();
        // Only the started server knows the port it bound.
        var address = App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        BaseAddress = new Uri(address);
        Client = new HttpClient { BaseAddress = BaseAddress };
    }

    /// <summary>The folder of the project Projects/NAME.</summary>
    public string ProjectFolder(string name) => Path.Combine(AdminDirectory, "Projects", name);

    /// <summary>GETs a route, asserting success, and reads its answer as <see cref="SendAsync"/> does.</summary>
    public Task<JsonElement> GetJsonAsync(string route) => SendAsync(HttpMethod.Get, route);

    /// <summary>
    /// Sends a request with a JSON body, asserts a success status (or <paramref name="expected"/>) and reads the answer:
    /// JSON as it is, a plain-text answer (a key, a type name) as a JSON string, default when empty.
    /// </summary>
    public async Task<JsonElement> SendAsync(HttpMethod method, string route, object? body = null, HttpStatusCode? expected = null)
    {
        var request = new HttpRequestMessage(method, route);
        // With no body, the request carries no content at all. PostAsync sends {} instead.
        if (body != null)
            request.Content = JsonContent.Create(body);
        var response = await Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // On failure the message carries the method, route, status and answer text.
        Assert.True(expected == null ? response.IsSuccessStatusCode : response.StatusCode == expected, $"{method} {route}: {(int)response.StatusCode} {text}");
        if (text.Length == 0)
            return default;
        // Clone keeps the element usable apart from its JsonDocument. Text that is not JSON is
        // wrapped as a JSON string so callers read it with GetString.
        return response.Content.Headers.ContentType?.MediaType?.Contains("json") == true
            ? JsonDocument.Parse(text).RootElement.Clone()
            : JsonSerializer.SerializeToElement(text);
    }

    /// <summary>POSTs a JSON body (an empty object when none), asserting success.</summary>
    public Task<JsonElement> PostAsync(string route, object? body = null) => SendAsync(HttpMethod.Post, route, body ?? new { });

    /// <summary>PUTs a JSON body, asserting success.</summary>
    public Task<JsonElement> PutAsync(string route, object body) => SendAsync(HttpMethod.Put, route, body);

    /// <summary>Asserts that an answer says <c>success: true</c>.</summary>
    public static void AssertSuccess(JsonElement answer) => Assert.True(answer.GetProperty("success").GetBoolean(), answer.ToString());

    /// <summary>Creates and opens the project Projects/NAME/NAME.hincproj; its folder.</summary>
    public async Task<string> NewProjectAsync(string name)
    {
        await PostAsync("/api/Project/new", new { relativePath = $"Projects/{name}/{name}.hincproj" });
        return ProjectFolder(name);
    }

    /// <summary>Saves the open project and reloads it from its file.</summary>
    public async Task SaveAndReloadAsync()
    {
        await PostAsync("/api/Project/save");
        await PostAsync("/api/Project/reload");
    }

    /// <summary>Adds an entry of <paramref name="kind"/> to the open project's list mission; its path.</summary>
    public async Task<string> AddMissionEntryAsync(string kind)
        => (await PostAsync("/api/Mission/list-command/entries", new { commandType = kind })).GetProperty("entryPath").GetString()!;

    /// <summary>A new project with an empty list mission; its folder.</summary>
    public async Task<string> NewListMissionAsync(string name)
    {
        var folder = await NewProjectAsync(name);
        AssertSuccess(await PostAsync("/api/Mission/player-command", new { commandType = "list" }));
        return folder;
    }

    /// <summary>
    /// A new project whose list mission runs the scripts given, then part.nc holding <paramref name="nc"/>, picked
    /// from the project folder.
    /// </summary>
    public async Task NewPlayProjectAsync(string name, string nc, params string[] scripts)
    {
        File.WriteAllText(Path.Combine(await NewListMissionAsync(name), "part.nc"), nc);
        foreach (var script in scripts)
            await PutAsync($"/api/Mission/commands/{await AddMissionEntryAsync("script")}/script", new { scriptText = script });
        await PutAsync($"/api/Mission/commands/{await AddMissionEntryAsync("ncfile")}/fields/ncFile/pick", new { rootName = "ProjectDirectory", rel = "part.nc" });
    }

    /// <summary>The play's status (Ready, Running, Paused, Finished…).</summary>
    public async Task<string> StatusAsync() => (await GetJsonAsync("/api/Execution/status")).GetProperty("executionStatus").GetString()!;

    /// <summary>Waits until the play's status is <paramref name="status"/>, asserting it comes within 15 s.</summary>
    public async Task WaitForStatusAsync(string status)
    {
        // 300 polls 50 ms apart make about 15 s. The final assert reports the last status seen.
        for (var i = 0; i < 300 && await StatusAsync() != status; i++)
            await Task.Delay(50);
        Assert.Equal(status, await StatusAsync());
    }

    /// <summary>Starts the open project's play and waits for its end.</summary>
    public async Task PlayToTheEndAsync()
    {
        AssertSuccess(await PostAsync("/api/Execution/start"));
        await WaitForStatusAsync("Finished");
    }

    /// <summary>A started SignalR connection to a hub of the service.</summary>
    public async Task<HubConnection> ConnectAsync(string hubPath)
    {
        var connection = new HubConnectionBuilder().WithUrl(new Uri(BaseAddress, hubPath)).Build();
        await connection.StartAsync();
        return connection;
    }

    /// <summary>What a hub sends as <paramref name="method"/> after <paramref name="invoke"/>, within 10 s.</summary>
    public static async Task<JsonElement> ReceiveAsync(HubConnection hub, string method, Func<Task> invoke)
    {
        // Continuations run asynchronously so the test does not resume on the hub's receive
        // callback.
        var received = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is in place before invoking, so an answer sent early is not lost. Later
        // sends are ignored, and the handler is removed when this returns.
        using var subscription = hub.On<JsonElement>(method, e => received.TrySetResult(e));
        await invoke();
        // Throws TimeoutException after 10 s.
        return await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>A connection to the rendering hub whose canvas (32×16) is initialized: the canvas id is its <c>ConnectionId</c>.</summary>
    public async Task<HubConnection> CanvasAsync()
    {
        var hub = await ConnectAsync("/renderingHub");
        await ReceiveAsync(hub, "CanvasInitialized", () => hub.InvokeAsync("InitializeCanvas", 32, 16));
        return hub;
    }

    /// <inheritdoc/>
    public async Task DisposeAsync()
    {
        // InitializeAsync may have failed before Client or App was set.
        Client?.Dispose();
        if (App != null)
        {
            // The service is stopped before it is disposed.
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
