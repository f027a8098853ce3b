using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace HiNC.Tests;

/// <summary>After a play: the strip chart and step properties (api/execution), step colour trees and step variables.</summary>
[Collection(WebServiceCollection.Name)]
public class StepChartTests(WebServiceFixture web)
{
    /// <summary>Feed rates of the NC program's feed moves, one a line.</summary>
    private static readonly double[] Feeds = [300, 600, 900];

    private async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(HttpMethod method, string route, object? body = null)
    {
        using var request = new HttpRequestMessage(method, route) { Content = body == null ? null : JsonContent.Create(body) };
        var response = await web.Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement);
    }

    private async Task<JsonElement> OkAsync(HttpMethod method, string route, object? body = null)
    {
        var (status, json) = await SendAsync(method, route, body);
        Assert.True(status is HttpStatusCode.OK or HttpStatusCode.Created, $"{method} {route}: {(int)status} {json}");
        return json;
    }

    /// <summary>A new project whose mission plays a small NC file, played to its end through api/Execution.</summary>
    private async Task PlayAsync(string name)
    {
        await OkAsync(HttpMethod.Post, "/api/Project/new", new { relativePath = $"Projects/{name}/{name}.hincproj" });
        File.WriteAllText(Path.Combine(web.AdminDirectory, "Projects", name, "part.nc"),
            $"G90 G0 X0 Y0 Z5\nG1 Z0 F{Feeds[0]}\nG1 X10 F{Feeds[1]}\nG1 X20 F{Feeds[2]}\nM30\n");
        await OkAsync(HttpMethod.Post, "/api/Mission/player-command", new { commandType = "list" });
        var nc = (await OkAsync(HttpMethod.Post, "/api/Mission/list-command/entries", new { commandType = "ncfile" })).GetProperty("entryPath").GetString();
        await OkAsync(HttpMethod.Put, $"/api/Mission/commands/{nc}/fields/ncFile/pick", new { rootName = "ProjectDirectory", rel = "part.nc" });
        await OkAsync(HttpMethod.Put, $"/api/Mission/commands/{nc}/fields/ncKind", "Nc");

        await OkAsync(HttpMethod.Post, "/api/Execution/start");
        string? status = null;
        for (int i = 0; i < 200 && status != "Finished"; i++)
        {
            await Task.Delay(50);
            status = (await web.GetJsonAsync("/api/Execution/status")).GetProperty("executionStatus").GetString();
        }
        Assert.Equal("Finished", status);
    }

    /// <summary>The numbers of a JSON array; the service writes NaN as the string "NaN".</summary>
    private static double[] Numbers(JsonElement array)
        => array.EnumerateArray().Select(v => v.ValueKind == JsonValueKind.String ? double.Parse(v.GetString()!, CultureInfo.InvariantCulture) : v.GetDouble()).ToArray();

    /// <summary>A colour tree on the feed rate: Slow below 700 mm/min, Fast otherwise.</summary>
    private static object FeedTree(string key, string termKey = "Feedrate_mmdmin") => new
    {
        key,
        name = "Feed class",
        nodes = new object[]
        {
            new { kind = "leaf", name = "Slow", hue = 240.0, when = new { join = "all", terms = new[] { new { key = termKey, op = "less", threshold = 700.0 } } } },
            new { kind = "leaf", name = "Fast", hue = 0.0 },
        },
    };

    [Fact]
    public async Task StripChart_GivesTheMinAndMaxOfTheFeedRatePerBucket()
    {
        await PlayAsync("chart");
        await OkAsync(HttpMethod.Post, "/api/execution/inspecting-key", new { inspectingKey = "Feedrate_mmdmin" });

        var chart = await OkAsync(HttpMethod.Get, "/api/execution/strip-chart?aspect=Individual&xValueCategory=IndexByStep&widthHint=2&inspectingKey=Feedrate_mmdmin");
        Assert.True(chart.GetProperty("bucketed").GetBoolean());
        Assert.False(chart.GetProperty("pending").GetBoolean());
        var item = chart.GetProperty("items").EnumerateArray().Single();
        Assert.Equal("Feedrate_mmdmin", item.GetProperty("key").GetString());
        // Steps 0 (the rapid) and 1 share the first bucket; the feed moves at 600 and 900 fall into their own.
        Assert.Equal(Feeds, Numbers(item.GetProperty("min")));
        var max = Numbers(item.GetProperty("max"));
        Assert.True(max[0] > Feeds[2], "the rapid's rate tops the first bucket");
        Assert.Equal(Feeds[1..], max[1..]);
        Assert.Equal([1, 2, 3], Numbers(item.GetProperty("minStep")));
    }

    [Fact]
    public async Task CycleLinesOfThePhysics_AreEmptyWithoutThePhysicsLicence()
    {
        await PlayAsync("physics");
        foreach (var route in new[] { "cycle-line/force", "cycle-line/sim-spindle-moment" })
        {
            var line = await OkAsync(HttpMethod.Get, "/api/execution/" + route);
            Assert.False(line.GetProperty("ready").GetBoolean());
            Assert.All(Numbers(line.GetProperty("valueX")), v => Assert.True(double.IsNaN(v)));
        }
    }

    [Fact]
    public async Task FeedRate_ShowsItsUnitAndIsPickedInTheColorGuide_AndATreeOnAGoneKeyLeavesItUnread()
    {
        await PlayAsync("feedUnit");
        var feed = (await web.GetJsonAsync("/api/execution/step-properties")).GetProperty("properties").EnumerateArray()
            .Single(p => p.GetProperty("key").GetString() == "Feedrate_mmdmin");
        Assert.Equal(("Feedrate_mmdmin", "mm/min"), (feed.GetProperty("unit").GetString(), feed.GetProperty("unitLabel").GetString()));
        var guide = await web.PostAsync("/api/execution/color-guide", new { selectedKey = "Feedrate_mmdmin", floor = 300.0, ceiling = 900.0 });
        Assert.Equal("Feedrate_mmdmin", guide.GetProperty("selectedKey").GetString());
        Assert.Equal(("mm/min", 900.0), (guide.GetProperty("rangeColorRule").GetProperty("unit").GetString(), guide.GetProperty("rangeColorRule").GetProperty("ceiling").GetDouble()));

        var preview = await web.PostAsync("/api/execution/step-color-trees/preview", new { tree = FeedTree("Gone", "NoSuchKey"), stepIndex = 1 });
        Assert.Equal("NaN", preview.GetProperty("step").GetProperty("values")[0].GetProperty("value").ToString());
    }

    [Fact]
    public async Task ColorTreeOnTheFeedRate_IsPutCheckedPreviewedAndDeleted()
    {
        await PlayAsync("tree");
        var put = await OkAsync(HttpMethod.Put, "/api/execution/step-color-trees/FeedClass", FeedTree("FeedClass"));
        Assert.Equal("registered", put.GetProperty("tree").GetProperty("state").GetString());
        var leafIds = put.GetProperty("tree").GetProperty("leaves").EnumerateArray().Select(l => l.GetProperty("id").GetInt32()).ToArray();
        Assert.Equal(2, leafIds.Distinct().Count());

        var check = await OkAsync(HttpMethod.Post, "/api/execution/step-color-trees/check", FeedTree("FeedClass"));
        Assert.Empty(check.GetProperty("problems").EnumerateArray());
        Assert.Equal(["Feedrate_mmdmin"], check.GetProperty("referencedKeys").EnumerateArray().Select(k => k.GetString()));

        // The rapid (10000) and the 900 move are Fast; the 300 and 600 moves are Slow.
        var preview = await OkAsync(HttpMethod.Post, "/api/execution/step-color-trees/preview", new { key = "FeedClass", stepIndex = 2 });
        var leaves = preview.GetProperty("scan").GetProperty("leaves").EnumerateArray().ToDictionary(l => l.GetProperty("name").GetString()!);
        Assert.Equal(2, leaves["Slow"].GetProperty("scanCount").GetInt32());
        Assert.Equal(1, leaves["Slow"].GetProperty("firstStepIndex").GetInt32());
        Assert.Equal(2, leaves["Fast"].GetProperty("scanCount").GetInt32());
        Assert.Equal(0, leaves["Fast"].GetProperty("firstStepIndex").GetInt32());
        Assert.Equal("Slow", preview.GetProperty("step").GetProperty("leafName").GetString());

        // The tree is kept with the project.
        await OkAsync(HttpMethod.Post, "/api/Project/save");
        await OkAsync(HttpMethod.Post, "/api/Project/reload");
        var reloaded = await OkAsync(HttpMethod.Get, "/api/execution/step-color-trees/FeedClass");
        Assert.Equal(leafIds, reloaded.GetProperty("tree").GetProperty("leaves").EnumerateArray().Select(l => l.GetProperty("id").GetInt32()));

        await OkAsync(HttpMethod.Delete, "/api/execution/step-color-trees/FeedClass");
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Get, "/api/execution/step-color-trees/FeedClass")).Status);
    }

    [Fact]
    public async Task ColorTree_IsRefusedWithATermWithoutThresholdOrARepeatedId()
    {
        await OkAsync(HttpMethod.Post, "/api/Project/new", new { relativePath = "Projects/refusedTree/refusedTree.hincproj" });
        var noThreshold = await SendAsync(HttpMethod.Put, "/api/execution/step-color-trees/T", new
        {
            nodes = new[] { new { kind = "leaf", when = new { terms = new[] { new { key = "Feedrate_mmdmin", op = "greater" } } } } },
        });
        Assert.Equal(HttpStatusCode.BadRequest, noThreshold.Status);
        Assert.Equal("nodes[0].when.terms[0]", noThreshold.Body.GetProperty("args").GetProperty("path").GetString());

        var repeated = await SendAsync(HttpMethod.Put, "/api/execution/step-color-trees/T", new
        {
            nodes = new[] { new { kind = "leaf", id = 3 }, new { kind = "leaf", id = 3 } },
        });
        Assert.Equal(HttpStatusCode.BadRequest, repeated.Status);
        Assert.Equal("StepColorTreeIdRepeated", repeated.Body.GetProperty("error").GetString());
        Assert.Equal("nodes[1]", repeated.Body.GetProperty("args").GetProperty("path").GetString());
    }

    [Fact]
    public async Task StepVariable_CompilesPreviewsTheDoubledFeedAndShowsInStepProperties()
    {
        await PlayAsync("variable");
        const string body = "step.Feedrate_mmdmin * 2";
        var check = await OkAsync(HttpMethod.Post, "/api/execution/step-variables/compile-check", new { body });
        Assert.True(check.GetProperty("compiles").GetBoolean());
        var preview = await OkAsync(HttpMethod.Post, "/api/execution/step-variables/preview", new { body, stepIndex = 2 });
        Assert.Equal(2 * Feeds[1], preview.GetProperty("value").GetDouble());

        var put = await OkAsync(HttpMethod.Put, "/api/execution/step-variables/DoubleFeed", new { name = "Double feed", body, format = "F1" });
        Assert.Equal("compiled", put.GetProperty("value").GetProperty("state").GetString());
        var properties = await OkAsync(HttpMethod.Get, "/api/execution/step-properties");
        var property = properties.GetProperty("properties").EnumerateArray().Single(p => p.GetProperty("key").GetString() == "DoubleFeed");
        Assert.Equal("Double feed", property.GetProperty("name").GetString());
        Assert.Equal("projectVariable", property.GetProperty("source").GetString());

        await OkAsync(HttpMethod.Post, "/api/execution/inspecting-key", new { inspectingKey = "DoubleFeed" });
        var chart = await OkAsync(HttpMethod.Get, "/api/execution/strip-chart?aspect=Individual&xValueCategory=IndexByStep&inspectingKey=DoubleFeed");
        Assert.Equal(Feeds.Select(f => 2 * f), Numbers(chart.GetProperty("items")[0].GetProperty("min"))[1..]);

        // The variable is kept with the project.
        await OkAsync(HttpMethod.Post, "/api/Project/save");
        await OkAsync(HttpMethod.Post, "/api/Project/reload");
        var reloaded = await OkAsync(HttpMethod.Get, "/api/execution/step-properties");
        Assert.Contains(reloaded.GetProperty("properties").EnumerateArray(), p => p.GetProperty("key").GetString() == "DoubleFeed");
    }

    [Fact]
    public async Task StepVariableFormulaWithAnError_IsRefusedAtItsPlace()
    {
        await OkAsync(HttpMethod.Post, "/api/Project/new", new { relativePath = "Projects/badFormula/badFormula.hincproj" });
        var refused = await SendAsync(HttpMethod.Put, "/api/execution/step-variables/Bad", new { body = "step.Feedrate_mmdmin\n  * step.NoSuchQuantity" });
        Assert.Equal(HttpStatusCode.BadRequest, refused.Status);
        Assert.Equal("StepVariableCompileFailed", refused.Body.GetProperty("errorId").GetString());
        var error = refused.Body.GetProperty("errors").EnumerateArray().Single();
        Assert.Equal("CS1061", error.GetProperty("id").GetString());
        Assert.Equal(2, error.GetProperty("line").GetInt32());
        Assert.Equal(10, error.GetProperty("column").GetInt32());
        Assert.Equal(0, (await OkAsync(HttpMethod.Get, "/api/execution/step-variables")).GetProperty("storyFields").GetArrayLength());
    }

    [Fact]
    public async Task RenamingAStepVariable_RewritesTheColorTreesThatReadIt()
    {
        await OkAsync(HttpMethod.Post, "/api/Project/new", new { relativePath = "Projects/rename/rename.hincproj" });
        await OkAsync(HttpMethod.Put, "/api/execution/step-variables/DoubleFeed", new { body = "step.Feedrate_mmdmin * 2" });
        await OkAsync(HttpMethod.Put, "/api/execution/step-color-trees/ByDouble", FeedTree("ByDouble", "DoubleFeed"));

        var renamed = await OkAsync(HttpMethod.Put, "/api/execution/step-variables/DoubleFeed", new { key = "TwiceFeed", body = "step.Feedrate_mmdmin * 2" });
        Assert.Equal("DoubleFeed", renamed.GetProperty("oldKey").GetString());
        var tree = (await OkAsync(HttpMethod.Get, "/api/execution/step-color-trees/ByDouble")).GetProperty("tree");
        Assert.Equal(["TwiceFeed"], tree.GetProperty("referencedKeys").EnumerateArray().Select(k => k.GetString()));
        Assert.Equal("registered", tree.GetProperty("state").GetString());
    }
}

/// <summary>
/// The engine's own routes (api/engine/…) on the web service run as its own process, as an operator starts it: MVC
/// finds the SDK's controllers through the program's dependencies, which a test host does not carry.
/// </summary>
public class EngineRouteTests
{
    [Fact]
    public async Task TimeDataAddedToAPlayedSession_GivesTheSensorLinesOfTheStepsItCovers_AndAPathOutsideTheRootsIsRefused()
    {
        var run = Directory.CreateTempSubdirectory("hinc-engine-").FullName;
        var project = Directory.CreateDirectory(Path.Combine(run, "admin", "Projects", "timeData")).FullName;
        var port = ServiceProcess.FreePort();
        using var service = ServiceProcess.Start(ServiceProcess.BuiltAssembly("003_HiNC2025webservice", "SyleMex_webservice"),
            Directory.CreateDirectory(Path.Combine(run, "work")).FullName,
            "--urls", $"http://127.0.0.1:{port}", "--ProxyConfig:AdminDirectory=" + Path.Combine(run, "admin"));
        Assert.True(await service.WaitForAsync(" is running (", TimeSpan.FromSeconds(60)), service.Output);
        using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };

        // Step 1 (5 mm at 300 mm/min) runs from 0.03 s to 1.03 s, step 2 (10 mm at 600 mm/min) from 1.03 s to 2.03 s.
        (await client.PostAsJsonAsync("/api/Project/new", new { relativePath = "Projects/timeData/timeData.hincproj" })).EnsureSuccessStatusCode();
        File.WriteAllText(Path.Combine(project, "part.nc"), "G90 G0 X0 Y0 Z5\nG1 Z0 F300\nG1 X10 F600\nM30\n");
        (await client.PostAsJsonAsync("/api/Mission/player-command", new { commandType = "list" })).EnsureSuccessStatusCode();
        var entry = await (await client.PostAsJsonAsync("/api/Mission/list-command/entries", new { commandType = "ncfile" })).Content.ReadFromJsonAsync<JsonElement>();
        (await client.PutAsJsonAsync($"/api/Mission/commands/{entry.GetProperty("entryPath").GetString()}/fields/ncFile/pick",
            new { rootName = "ProjectDirectory", rel = "part.nc" })).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync("/api/Execution/start", new { })).EnsureSuccessStatusCode();
        for (var i = 0; i < 200 && (await client.GetFromJsonAsync<JsonElement>("/api/Execution/status")).GetProperty("executionStatus").GetString() != "Finished"; i++)
            await Task.Delay(50);

        const string csv = "Time_s,Force_N.X,Force_N.Y,Force_N.Z,Moment_Nm.X,Moment_Nm.Y,Moment_Nm.Z\n0.5,10,20,30,1,2,3\n1.5,11,21,31,4,5,6\n";
        File.WriteAllText(Path.Combine(project, "shots.csv"), csv);
        var added = await client.PostAsJsonAsync("/api/engine/session-shell/time-mapping/add-file", "shots.csv");
        Assert.Equal(2, (await added.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("shots").GetInt32());
        (await client.PostAsJsonAsync("/api/execution/cl-strip/select-step", new { stepIndex = 1 })).EnsureSuccessStatusCode();
        var moment = await client.GetFromJsonAsync<JsonElement>("/api/execution/cycle-line/sensor-spindle-moment");
        Assert.Equal((0.5, 1.0), (moment.GetProperty("timeSecond")[0].GetDouble(), moment.GetProperty("valueX")[0].GetDouble()));
        var force = await client.GetFromJsonAsync<JsonElement>("/api/execution/cycle-line/dynamometer-force");
        Assert.Equal([30.0], force.GetProperty("valueZ").EnumerateArray().Select(v => v.GetDouble()));

        (await client.PostAsJsonAsync("/api/engine/session-shell/time-mapping/clear", new { })).EnsureSuccessStatusCode();
        force = await client.GetFromJsonAsync<JsonElement>("/api/execution/cycle-line/dynamometer-force");
        Assert.False(force.GetProperty("ready").GetBoolean());

        var outside = Path.Combine(run, "shots.csv");
        File.WriteAllText(outside, csv);
        foreach (var route in new[] { "session-shell/time-mapping/add-file", "setup/load-fixture" })
        {
            var refused = await client.PostAsJsonAsync("/api/engine/" + route, outside);
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Equal("PathOutsideRoots", (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
        }
        Assert.True(await service.InterruptAsync(TimeSpan.FromSeconds(30)), service.Output);
    }
}
