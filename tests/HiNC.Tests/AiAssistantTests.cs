/*
 * Drives the AI assistant's HTTP endpoints and its SignalR chat hub on the shared web service,
 * with the settings pointed at a separate provider process that the Provider fixture starts once
 * for the class. Settings() builds the JSON body that each settings request sends. Each test that
 * saves settings removes them again in a finally block. That matters because the first test
 * asserts that nothing is configured when it starts, and the refusal test's key-less connection
 * test needs no saved key. The chat test checks that the hub is reachable only while settings are
 * saved.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using SyleMex_webservice.Ai;
using Xunit;

namespace HiNC.Tests;

/// <summary>The AI assistant against the provider stand-in (stubs/AiEndpoint): its settings and status, its
/// connection test, and a chat turn that calls the API. Each test that saves settings deletes them again: the web
/// service is the process's one.</summary>
[Collection(WebServiceCollection.Name)]
public class AiAssistantTests(WebServiceFixture web, AiAssistantTests.Provider provider) : IClassFixture<AiAssistantTests.Provider>
{
    private const string Key = "stand-in-key-0123";

    /// <summary>
    /// Serialized as the JSON body of the settings and test requests. Passing key: null sends a
    /// null key, which the test route fills from the saved settings. A null endpoint falls back to
    /// the provider's address.
    /// </summary>
    private object Settings(string? key = Key, string? endpoint = null) =>
        new { protocol = "OpenAI", endpoint = endpoint ?? provider.Endpoint, model = "stand-in", key };

    [Fact]
    public async Task Settings_SavedByAnAdmin_AreShownWithoutTheKey_StoredProtected_AndPassTheTest()
    {
        // Holds only if no earlier test left settings behind; every test that saves them deletes
        // them in finally.
        Assert.False((await web.GetJsonAsync("/api/ai/status")).GetProperty("configured").GetBoolean());
        try
        {
            var saved = await web.Client.PutAsJsonAsync("/api/ai/settings", Settings());
            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
            var view = await web.GetJsonAsync("/api/ai/settings");
            Assert.Equal("settings", view.GetProperty("source").GetString());
            Assert.Equal(provider.Endpoint, view.GetProperty("endpoint").GetString());
            Assert.True(view.GetProperty("keySet").GetBoolean());
            // Here the hint is the last four characters of Key, which ends in 0123.
            Assert.Equal("0123", view.GetProperty("keyHint").GetString());
            // The whole raw JSON of the view is searched, so the key must not appear in any
            // property.
            Assert.DoesNotContain(Key, view.GetRawText());
            // Off Windows the key is kept by Data Protection, never as it was typed.
            Assert.DoesNotContain(Key, File.ReadAllText(Path.Combine(web.RunDirectory, "work", AiSettingsStore.FileName)));

            var status = await web.GetJsonAsync("/api/ai/status");
            Assert.True(status.GetProperty("usable").GetBoolean());
            Assert.Equal("AiHandsNoSandboxHost", status.GetProperty("hands").GetString());

            // The saved key is used when the test names none.
            var test = await web.Client.PostAsJsonAsync("/api/ai/test", Settings(key: null));
            Assert.Equal(HttpStatusCode.OK, test.StatusCode);
            Assert.True((await test.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("ok").GetBoolean());
        }
        finally
        {
            // The delete is asserted too, so a failed delete fails the test instead of leaking
            // settings into later tests.
            Assert.Equal(HttpStatusCode.OK, (await web.Client.DeleteAsync("/api/ai/settings")).StatusCode);
        }
        // With the saved settings removed, the view reports its source as none.
        Assert.Equal("none", (await web.GetJsonAsync("/api/ai/settings")).GetProperty("source").GetString());
    }

    [Fact]
    public async Task Chat_AskingForARoute_StreamsTheCallWithItsRealAnswerAndATextMadeFromIt_OnlyWhileSettingsAreSaved()
    {
        // Without saved settings the hub route answers 404, so connecting throws and the message
        // carries the status.
        var refused = await Record.ExceptionAsync(() => web.ConnectAsync("/aiChatHub"));
        Assert.Contains("404", refused?.Message);
        // Fetched directly first, so the tool call's output can be compared with the same notices
        // text.
        var notices = await web.Client.GetStringAsync("/api/host/notices");
        try
        {
            Assert.Equal(HttpStatusCode.OK, (await web.Client.PutAsJsonAsync("/api/ai/settings", Settings())).StatusCode);
            await using var hub = await web.ConnectAsync("/aiChatHub");
            var events = new List<JsonElement>();
            // Collects every streamed event until the server completes the stream.
            await foreach (var e in hub.StreamAsync<JsonElement>("Ask", Ask("What does GET api/host/notices say?")))
                events.Add(e);

            // The reply opens with the tool call, its start and then its end, before any text.
            Assert.Equal(["toolStart", "toolEnd"], events.Take(2).Select(e => e.GetProperty("type").GetString()));
            Assert.Equal("AiToolCallApi", events[0].GetProperty("code").GetString());
            Assert.Equal("api/host/notices", events[0].GetProperty("args").GetProperty("path").GetString());
            Assert.True(events[1].GetProperty("ok").GetBoolean());
            Assert.Contains(notices, events[1].GetProperty("output").GetString());
            // The answer text is spread over several text events, so they are joined before
            // checking.
            var text = string.Concat(events.Where(e => e.GetProperty("type").GetString() == "text").Select(e => e.GetProperty("text").GetString()));
            Assert.Contains("GET api/host/notices", text);
            Assert.Contains("ProjectsHomeNotTaken", text);
            // The last event of the stream is done.
            Assert.Equal("done", events[^1].GetProperty("type").GetString());
        }
        finally
        {
            await web.Client.DeleteAsync("/api/ai/settings");
        }
        // Once the settings are deleted, the hub is refused again.
        refused = await Record.ExceptionAsync(() => web.ConnectAsync("/aiChatHub"));
        Assert.Contains("404", refused?.Message);
    }

    [Fact]
    public async Task Refusals_AnswerOkFalseWithTheirCode_AndAFailedTestSaysWhatFailed()
    {
        // Checks the HTTP status, ok false and the code, then returns the body for further checks.
        async Task<JsonElement> Refused(HttpResponseMessage response, HttpStatusCode status, string code)
        {
            Assert.Equal(status, response.StatusCode);
            var body = await response.Content.ReadFromJsonAsync<JsonElement>();
            Assert.False(body.GetProperty("ok").GetBoolean());
            Assert.Equal(code, body.GetProperty("code").GetString());
            return body;
        }

        // Only the scheme is wrong here; the service answers 400.
        await Refused(await web.Client.PutAsJsonAsync("/api/ai/settings", Settings(endpoint: "ftp://127.0.0.1/v1")),
            HttpStatusCode.BadRequest, "AiEndpointInvalid");
        // No settings are saved at this point, so a test without a key has no saved key for this
        // endpoint.
        await Refused(await web.Client.PostAsJsonAsync("/api/ai/test", Settings(key: null)),
            HttpStatusCode.BadRequest, "AiKeyNotForEndpoint");
        // A port just found free has nothing listening on it, so the connection fails and the
        // service answers 502.
        await Refused(await web.Client.PostAsJsonAsync("/api/ai/test", Settings(endpoint: $"http://127.0.0.1:{ServiceProcess.FreePort()}/v1")),
            HttpStatusCode.BadGateway, "AiProviderUnreachable");
        // The provider answers 404 on an unknown path; the service passes it on as 502 with the
        // provider's status in args.
        var notFound = await Refused(await web.Client.PostAsJsonAsync("/api/ai/test", Settings(endpoint: provider.Endpoint + "/nowhere")),
            HttpStatusCode.BadGateway, "AiProviderError");
        Assert.Equal(404, notFound.GetProperty("args").GetProperty("status").GetInt32());
    }

    /// <summary>
    /// Each request gets a new conversation id: a Guid in N format, which is 32 hex digits without
    /// dashes.
    /// </summary>
    private static AiAskRequest Ask(string text) => new()
    {
        ConversationId = "c-" + Guid.NewGuid().ToString("N"),
        Messages = [new AiChatMessage { Role = "user", Text = text }],
    };

    /// <summary>The provider stand-in, started as its own process on a free port of 127.0.0.1.</summary>
    public sealed class Provider : IAsyncLifetime
    {
        /// <summary>
        /// Stays null until InitializeAsync starts the process; DisposeAsync skips it while null.
        /// </summary>
        private ServiceProcess? _process;

        /// <summary>The endpoint to name in the settings.</summary>
        public string Endpoint { get; private set; } = "";

        /// <summary>
        /// Runs once before the class's tests. The process listens on the bare host and port, while
        /// the endpoint the settings name adds /v1.
        /// </summary>
        public async Task InitializeAsync()
        {
            var port = ServiceProcess.FreePort();
            Endpoint = $"http://127.0.0.1:{port}/v1";
            _process = ServiceProcess.Start(ServiceProcess.BuiltAssembly("stubs/AiEndpoint", "AiEndpoint"), Path.GetTempPath(),
                "--urls", $"http://127.0.0.1:{port}");
            // Waits up to 60 seconds for the listening line; if it never comes, the assert message
            // is the process's output so far.
            Assert.True(await _process.WaitForAsync("Now listening on", TimeSpan.FromSeconds(60)), _process.Output);
        }

        public Task DisposeAsync()
        {
            _process?.Dispose();
            return Task.CompletedTask;
        }
    }
}
