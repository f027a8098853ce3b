/*
 * Runs the built desktop host as a separate process for each test and checks it over HTTP and
 * through its console output. Each test calls HostRun.StartAsync. That creates a temporary run
 * folder with data and admin subfolders and writes a commented local settings file into the data
 * folder naming the admin folder. It then starts the host on a free loopback port with the data
 * folder on its command line and waits for the host's running line. The test uses the run's
 * HttpClient and the captured output. Disposing the run closes the client, disposes the process
 * and deletes the run folder.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace HiNC.Tests;

/// <summary>The desktop host HiNC-2025 run as an operator starts it: <c>dotnet HiNC-2025.dll</c> with a data
/// directory of its own (<c>--data-directory</c>) whose local settings file names a fresh Admin directory.</summary>
public class HostTests
{
    /// <summary>
    /// StartAsync writes the local settings file with a leading // line, so reading it back needs
    /// comments skipped; trailing commas are accepted as well.
    /// </summary>
    private static readonly JsonDocumentOptions CommentedJson = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    [Fact]
    public async Task Host_StartsServesTheWebServiceAndStopsOnCtrlC()
    {
        using var host = await HostRun.StartAsync();

        var notices = await host.Client.GetFromJsonAsync<JsonElement>("/api/host/notices");
        Assert.True(notices.GetProperty("success").GetBoolean());
        // The operator's settings file is the data directory's local one, and the data directory is the working one.
        Assert.Contains("Settings file:     " + host.LocalSettings, host.Service.Output);
        Assert.Contains("Data and logs:     " + host.Data, host.Service.Output);

        // The captured output is the assertion message, so a host that does not stop within 30
        // seconds shows what it printed; exit code 0 is then required.
        Assert.True(await host.Service.InterruptAsync(TimeSpan.FromSeconds(30)), host.Service.Output);
        Assert.Equal(0, host.Service.Process.ExitCode);
    }

    [Fact]
    public async Task AdminDirectory_IsReadAndSavedToTheLocalSettingsFile()
    {
        using var host = await HostRun.StartAsync();

        var state = await host.Client.GetFromJsonAsync<JsonElement>("/api/admin-directory");
        // Before any save, the reported directory is the admin folder StartAsync wrote, it is
        // editable, and the settings file named back is the one inside the data directory.
        Assert.Equal(host.Admin, state.GetProperty("directory").GetString());
        Assert.True(state.GetProperty("editable").GetBoolean());
        Assert.Equal(host.LocalSettings, state.GetProperty("settingsFile").GetString());

        // This folder does not exist yet; the PUT must answer 200 with the same path as
        // savedDirectory and must have created the folder.
        var fresh = Path.Combine(host.Folder, "new-admin");
        var saved = await host.Client.PutAsJsonAsync("/api/admin-directory", new { directory = fresh });
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        Assert.Equal(fresh, (await saved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("savedDirectory").GetString());
        Assert.True(Directory.Exists(fresh));
        // The saved value is checked in the file itself, under ProxyConfig:AdminDirectory, the
        // same key StartAsync wrote.
        using (var file = JsonDocument.Parse(File.ReadAllText(host.LocalSettings), CommentedJson))
            Assert.Equal(fresh, file.RootElement.GetProperty("ProxyConfig").GetProperty("AdminDirectory").GetString());
    }

    [Fact]
    public async Task AdminDirectory_NamedOnTheCommandLine_TakesPrecedenceOverTheLocalSettingsFileAndIsNotEditable()
    {
        // A GUID-named path outside the run folder, so it differs between runs; this test never
        // creates or deletes it.
        var elsewhere = Path.Combine(Path.GetTempPath(), "hinc-launch-admin-" + Guid.NewGuid().ToString("N"));
        // Null keeps the settings file to the admin directory alone; the extra argument uses the
        // colon key syntax to set the same ProxyConfig:AdminDirectory from the command line.
        using var host = await HostRun.StartAsync(null, "--ProxyConfig:AdminDirectory=" + elsewhere);

        var state = await host.Client.GetFromJsonAsync<JsonElement>("/api/admin-directory");
        Assert.Equal(elsewhere, state.GetProperty("directory").GetString());
        Assert.Equal("AdminDirectorySetByLaunch", state.GetProperty("readOnlyReason").GetString());
        // With the directory fixed by the launch, any attempt to change it must be answered 409.
        var refused = await host.Client.PutAsJsonAsync("/api/admin-directory", new { directory = Path.Combine(host.Folder, "other") });
        Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
    }

    [Fact]
    public async Task CloudLicense_AnswersThatThisStationIsNotACloudStation()
    {
        using var host = await HostRun.StartAsync();

        var status = await host.Client.GetFromJsonAsync<JsonElement>("/api/cloud-license/status");
        Assert.False(status.GetProperty("cloud").GetBoolean());

        // Deactivation is expected to be refused with 409 and refusal NotCloud even when force is
        // set.
        var deactivate = await host.Client.PostAsJsonAsync("/api/cloud-license/deactivate", new { force = true });
        Assert.Equal(HttpStatusCode.Conflict, deactivate.StatusCode);
        Assert.Equal("NotCloud", (await deactivate.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("refusal").GetString());
    }

    [Fact]
    public async Task AppUpdate_FindsTheNewerVersionALocalUpdateServerOffers()
    {
        // This temporary folder serves as the local update server and holds its versions table;
        // the finally block deletes it whether the test passes or fails.
        var updates = Directory.CreateTempSubdirectory("hinc-updates-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(updates, "hinc-versions.json"), """
                // The versions table of this machine's update server.
                {
                  "versions": [
                    { "version": "999.1.0", "status": "Preview" },
                    { "version": "999.0.0", "status": "Stable", "date": "2099-01-01", "note": "the next one" }
                  ]
                }
                """);
            // Two servers are added as further members of the settings object: missing, at
            // priority 0, points to a path that does not exist, and local, at priority 1, points
            // to the folder; Serialize turns each path into a quoted, escaped JSON string.
            var servers = "\"Update\": { \"Servers\": { " +
                "\"missing\": { \"Url\": " + JsonSerializer.Serialize(Path.Combine(updates, "none")) + ", \"Priority\": 0 }, " +
                "\"local\": { \"Url\": " + JsonSerializer.Serialize(updates) + ", \"Priority\": 1 } } }";
            using var host = await HostRun.StartAsync(servers);

            // The stable track offers 999.0.0, found on the second server once the first gave way.
            Assert.True(await host.Service.WaitForAsync("HiNC 999.0.0 is offered by the update server local", TimeSpan.FromSeconds(30)),
                host.Service.Output);
            // The missing server must also be named in the output, which shows it was tried.
            Assert.Contains("The update server missing", host.Service.Output);
        }
        finally
        {
            Directory.Delete(updates, recursive: true);
        }
    }

    /// <summary>A started host in a run folder of its own: its data directory, Admin directory and client.</summary>
    private sealed class HostRun : IDisposable
    {
        /// <summary>The built host.</summary>
        public static string Assembly { get; } = ServiceProcess.BuiltAssembly("001_HiNC", "HiNC-2025");

        /// <summary>
        /// Both subfolders are created before the settings file is written, so the data folder can
        /// hold that file and the admin folder it names already exists.
        /// </summary>
        private HostRun(string folder)
        {
            Folder = folder;
            Data = Directory.CreateDirectory(Path.Combine(folder, "data")).FullName;
            Admin = Directory.CreateDirectory(Path.Combine(folder, "admin")).FullName;
        }

        public string Folder { get; }
        public string Data { get; }
        public string Admin { get; }
        public string LocalSettings => Path.Combine(Data, "appsettings.local.json");
        /// <summary>
        /// Service and Client are set by StartAsync just after construction; null! only satisfies
        /// the nullable checks, and Dispose uses ?. for a run that did not get that far.
        /// </summary>
        public ServiceProcess Service { get; private set; } = null!;
        public HttpClient Client { get; private set; } = null!;

        /// <summary>Writes the local settings file (the Admin directory, and <paramref name="moreSettings"/> as more
        /// members of its object), starts the host on a free port with <paramref name="args"/> added to its command
        /// line and waits until it listens.</summary>
        public static async Task<HostRun> StartAsync(string? moreSettings = null, params string[] args)
        {
            var run = new HostRun(Directory.CreateTempSubdirectory("hinc-host-").FullName);
            // The file is one JSON object after a // line; moreSettings follows a comma, so it
            // must be a list of members such as "Update": { ... }, not a whole object.
            File.WriteAllText(run.LocalSettings,
                "// The run's local settings.\n{\n  \"ProxyConfig\": { \"AdminDirectory\": " + JsonSerializer.Serialize(run.Admin) + " }" +
                (moreSettings is null ? "" : ",\n  " + moreSettings) + "\n}\n");
            var port = ServiceProcess.FreePort();
            run.Service = ServiceProcess.Start(Assembly, run.Folder,
                ["--urls", $"http://127.0.0.1:{port}", "--data-directory", run.Data, .. args]);
            run.Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            // The output fragment " is running (" marks the host as listening; if it does not
            // appear within 60 seconds, the output is read before Dispose ends the process and
            // deletes the folder, and the test then fails with it.
            if (!await run.Service.WaitForAsync(" is running (", TimeSpan.FromSeconds(60)))
            {
                var output = run.Service.Output;
                run.Dispose();
                Assert.Fail("The host did not start:\n" + output);
            }
            return run;
        }

        public void Dispose()
        {
            Client?.Dispose();
            Service?.Dispose();
            try
            {
                // Deleting the folder can throw IOException while the ended process still holds a
                // file; that case is caught so disposal does not fail the test.
                Directory.Delete(Folder, recursive: true);
            }
            catch (IOException)
            {
                // A file the ended process still held: the temporary folder stays.
            }
        }
    }
}
