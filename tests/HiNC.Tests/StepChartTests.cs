/*
 * Plays a four-move NC program in a fresh project of the shared web service and checks what the
 * execution routes build from that play. Covered are the bucketed feed-rate strip chart, the cycle
 * lines, units and colour guide, step colour trees, compiled step variables, and time data mapped
 * onto steps. Each test starts with PlayAsync or NewProjectAsync under its own project name. The
 * values in Feeds are what the expected chart minima, tree counts and variable previews are worked
 * out from. Trees and variables are read again after SaveAndReloadAsync to show they are kept with
 * the project.
 */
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

    /// <summary>A new project whose mission plays a small NC file, played to its end through api/Execution.</summary>
    private async Task PlayAsync(string name)
    {
        // The G0 line becomes step 0, and the three G1 lines become steps 1, 2 and 3 at Feeds[0],
        // Feeds[1] and Feeds[2]; the tests index steps this way, so stepIndex 2 is the 600 mm/min
        // move.
        await web.NewPlayProjectAsync(name, $"G90 G0 X0 Y0 Z5\nG1 Z0 F{Feeds[0]}\nG1 X10 F{Feeds[1]}\nG1 X20 F{Feeds[2]}\nM30\n");
        await web.PlayToTheEndAsync();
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
        await web.PostAsync("/api/execution/inspecting-key", new { inspectingKey = "Feedrate_mmdmin" });

        // With widthHint=2 the chart comes back bucketed, and min has three entries for four
        // steps, so the steps fall into three buckets.
        var chart = await web.GetJsonAsync("/api/execution/strip-chart?aspect=Individual&xValueCategory=IndexByStep&widthHint=2&inspectingKey=Feedrate_mmdmin");
        Assert.True(chart.GetProperty("bucketed").GetBoolean());
        Assert.False(chart.GetProperty("pending").GetBoolean());
        var item = chart.GetProperty("items").EnumerateArray().Single();
        Assert.Equal("Feedrate_mmdmin", item.GetProperty("key").GetString());
        // Steps 0 (the rapid) and 1 share the first bucket; the feed moves at 600 and 900 fall into their own.
        Assert.Equal(Feeds, Numbers(item.GetProperty("min")));
        var max = Numbers(item.GetProperty("max"));
        // The G0 line has no F word, so only a lower bound is asserted for the rapid's rate.
        Assert.True(max[0] > Feeds[2], "the rapid's rate tops the first bucket");
        // Buckets 1 and 2 hold one step each, so their max equals their min.
        Assert.Equal(Feeds[1..], max[1..]);
        // minStep names the step each bucket's minimum came from: for bucket 0 that is step 1, not
        // the rapid at step 0.
        Assert.Equal([1, 2, 3], Numbers(item.GetProperty("minStep")));
    }

    [Fact]
    public async Task CycleLinesOfThePhysics_AreEmptyWithoutThePhysicsLicence()
    {
        await PlayAsync("physics");
        foreach (var route in new[] { "cycle-line/force", "cycle-line/sim-spindle-moment" })
        {
            // Without the physics licence these lines are not ready, and their valueX entries
            // arrive as the string NaN, which Numbers parses back to double.NaN.
            var line = await web.GetJsonAsync("/api/execution/" + route);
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
        // The unit field holds the key's own name, while unitLabel carries the readable mm/min.
        Assert.Equal(("Feedrate_mmdmin", "mm/min"), (feed.GetProperty("unit").GetString(), feed.GetProperty("unitLabel").GetString()));
        // The guide echoes the selected key and builds a range rule from the posted floor and
        // ceiling, tagged with the key's unit.
        var guide = await web.PostAsync("/api/execution/color-guide", new { selectedKey = "Feedrate_mmdmin", floor = 300.0, ceiling = 900.0 });
        Assert.Equal("Feedrate_mmdmin", guide.GetProperty("selectedKey").GetString());
        Assert.Equal(("mm/min", 900.0), (guide.GetProperty("rangeColorRule").GetProperty("unit").GetString(), guide.GetProperty("rangeColorRule").GetProperty("ceiling").GetDouble()));

        // The tree is sent inline under a key no PUT registered, and its only term reads
        // NoSuchKey; at step 1 that term's value comes back as NaN rather than as an error.
        var preview = await web.PostAsync("/api/execution/step-color-trees/preview", new { tree = FeedTree("Gone", "NoSuchKey"), stepIndex = 1 });
        Assert.Equal("NaN", preview.GetProperty("step").GetProperty("values")[0].GetProperty("value").ToString());
    }

    [Fact]
    public async Task ColorTreeOnTheFeedRate_IsPutCheckedPreviewedAndDeleted()
    {
        await PlayAsync("tree");
        // FeedTree gives no leaf ids, so the ids read here are the ones the service assigned on
        // PUT.
        var put = await web.PutAsync("/api/execution/step-color-trees/FeedClass", FeedTree("FeedClass"));
        Assert.Equal("registered", put.GetProperty("tree").GetProperty("state").GetString());
        var leafIds = put.GetProperty("tree").GetProperty("leaves").EnumerateArray().Select(l => l.GetProperty("id").GetInt32()).ToArray();
        Assert.Equal(2, leafIds.Distinct().Count());

        // The check route takes a tree body and returns its problems and the keys its terms read;
        // with the default termKey, Feedrate_mmdmin is the only key.
        var check = await web.PostAsync("/api/execution/step-color-trees/check", FeedTree("FeedClass"));
        Assert.Empty(check.GetProperty("problems").EnumerateArray());
        Assert.Equal(["Feedrate_mmdmin"], check.GetProperty("referencedKeys").EnumerateArray().Select(k => k.GetString()));

        // The rapid (10000) and the 900 move are Fast; the 300 and 600 moves are Slow.
        var preview = await web.PostAsync("/api/execution/step-color-trees/preview", new { key = "FeedClass", stepIndex = 2 });
        // The scan covers the whole play: Slow counts steps 1 and 2 and first matches at step 1,
        // and Fast counts steps 0 and 3 and first matches at step 0; the step part reports
        // stepIndex 2, the 600 mm/min move, as Slow.
        var leaves = preview.GetProperty("scan").GetProperty("leaves").EnumerateArray().ToDictionary(l => l.GetProperty("name").GetString()!);
        Assert.Equal(2, leaves["Slow"].GetProperty("scanCount").GetInt32());
        Assert.Equal(1, leaves["Slow"].GetProperty("firstStepIndex").GetInt32());
        Assert.Equal(2, leaves["Fast"].GetProperty("scanCount").GetInt32());
        Assert.Equal(0, leaves["Fast"].GetProperty("firstStepIndex").GetInt32());
        Assert.Equal("Slow", preview.GetProperty("step").GetProperty("leafName").GetString());

        // The tree is kept with the project.
        await web.SaveAndReloadAsync();
        var reloaded = await web.GetJsonAsync("/api/execution/step-color-trees/FeedClass");
        // The reloaded leaf ids must equal the ones assigned on PUT, so saving does not renumber
        // them.
        Assert.Equal(leafIds, reloaded.GetProperty("tree").GetProperty("leaves").EnumerateArray().Select(l => l.GetProperty("id").GetInt32()));

        await web.SendAsync(HttpMethod.Delete, "/api/execution/step-color-trees/FeedClass");
        // The raw client is used here so the 404 status can be read after the DELETE.
        Assert.Equal(HttpStatusCode.NotFound, (await web.Client.GetAsync("/api/execution/step-color-trees/FeedClass")).StatusCode);
    }

    [Fact]
    public async Task ColorTree_IsRefusedWithATermWithoutThresholdOrARepeatedId()
    {
        // No play is needed, because both refusals come from the tree body alone.
        await web.NewProjectAsync("refusedTree");
        var noThreshold = await web.Client.PutAsJsonAsync("/api/execution/step-color-trees/T", new
        {
            nodes = new[] { new { kind = "leaf", when = new { terms = new[] { new { key = "Feedrate_mmdmin", op = "greater" } } } } },
        });
        // The term has an op but no threshold, and args.path points at that term by its indices.
        Assert.Equal(HttpStatusCode.BadRequest, noThreshold.StatusCode);
        var noThresholdBody = await noThreshold.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("nodes[0].when.terms[0]", noThresholdBody.GetProperty("args").GetProperty("path").GetString());

        var repeated = await web.Client.PutAsJsonAsync("/api/execution/step-color-trees/T", new
        {
            nodes = new[] { new { kind = "leaf", id = 3 }, new { kind = "leaf", id = 3 } },
        });
        Assert.Equal(HttpStatusCode.BadRequest, repeated.StatusCode);
        var repeatedBody = await repeated.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("StepColorTreeIdRepeated", repeatedBody.GetProperty("error").GetString());
        // Both leaves carry id 3, and the error names the second one, nodes[1], as the repeat.
        Assert.Equal("nodes[1]", repeatedBody.GetProperty("args").GetProperty("path").GetString());
    }

    [Fact]
    public async Task StepVariable_CompilesPreviewsTheDoubledFeedAndShowsInStepProperties()
    {
        await PlayAsync("variable");
        const string body = "step.Feedrate_mmdmin * 2";
        // The body is an expression over step; it is compile-checked before any preview.
        var check = await web.PostAsync("/api/execution/step-variables/compile-check", new { body });
        Assert.True(check.GetProperty("compiles").GetBoolean());
        var preview = await web.PostAsync("/api/execution/step-variables/preview", new { body, stepIndex = 2 });
        // Preview evaluates the body at step 2, the 600 mm/min move: 2 × 600 = 1200.
        Assert.Equal(2 * Feeds[1], preview.GetProperty("value").GetDouble());

        var put = await web.PutAsync("/api/execution/step-variables/DoubleFeed", new { name = "Double feed", body, format = "F1" });
        // After the PUT the variable reads as compiled and shows among the step properties with
        // source projectVariable, next to the built-in keys.
        Assert.Equal("compiled", put.GetProperty("value").GetProperty("state").GetString());
        var properties = await web.GetJsonAsync("/api/execution/step-properties");
        var property = properties.GetProperty("properties").EnumerateArray().Single(p => p.GetProperty("key").GetString() == "DoubleFeed");
        Assert.Equal("Double feed", property.GetProperty("name").GetString());
        Assert.Equal("projectVariable", property.GetProperty("source").GetString());

        await web.PostAsync("/api/execution/inspecting-key", new { inspectingKey = "DoubleFeed" });
        var chart = await web.GetJsonAsync("/api/execution/strip-chart?aspect=Individual&xValueCategory=IndexByStep&inspectingKey=DoubleFeed");
        // With no widthHint, min has four entries, one per step; dropping index 0, the rapid,
        // leaves 600, 1200 and 1800.
        Assert.Equal(Feeds.Select(f => 2 * f), Numbers(chart.GetProperty("items")[0].GetProperty("min"))[1..]);

        // The variable is kept with the project.
        await web.SaveAndReloadAsync();
        var reloaded = await web.GetJsonAsync("/api/execution/step-properties");
        Assert.Contains(reloaded.GetProperty("properties").EnumerateArray(), p => p.GetProperty("key").GetString() == "DoubleFeed");
    }

    [Fact]
    public async Task StepVariableFormulaWithAnError_IsRefusedAtItsPlace()
    {
        await web.NewProjectAsync("badFormula");
        // The body spans two lines, and the second line reads a member that step does not have.
        var refused = await web.Client.PutAsJsonAsync("/api/execution/step-variables/Bad", new { body = "step.Feedrate_mmdmin\n  * step.NoSuchQuantity" });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        var refusedBody = await refused.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("StepVariableCompileFailed", refusedBody.GetProperty("errorId").GetString());
        var error = refusedBody.GetProperty("errors").EnumerateArray().Single();
        Assert.Equal("CS1061", error.GetProperty("id").GetString());
        Assert.Equal(2, error.GetProperty("line").GetInt32());
        Assert.Equal(10, error.GetProperty("column").GetInt32());
        // storyFields is empty, so the refused variable was not stored.
        Assert.Equal(0, (await web.GetJsonAsync("/api/execution/step-variables")).GetProperty("storyFields").GetArrayLength());
    }

    [Fact]
    public async Task RenamingAStepVariable_RewritesTheColorTreesThatReadIt()
    {
        await web.NewProjectAsync("rename");
        await web.PutAsync("/api/execution/step-variables/DoubleFeed", new { body = "step.Feedrate_mmdmin * 2" });
        await web.PutAsync("/api/execution/step-color-trees/ByDouble", FeedTree("ByDouble", "DoubleFeed"));

        // A PUT on the old key with a different key in the body renames the variable, and the
        // response returns the old key.
        var renamed = await web.PutAsync("/api/execution/step-variables/DoubleFeed", new { key = "TwiceFeed", body = "step.Feedrate_mmdmin * 2" });
        Assert.Equal("DoubleFeed", renamed.GetProperty("oldKey").GetString());
        var tree = (await web.GetJsonAsync("/api/execution/step-color-trees/ByDouble")).GetProperty("tree");
        // The tree's term now reads TwiceFeed and the tree stays registered, so the rename rewrote
        // the reference instead of breaking it.
        Assert.Equal(["TwiceFeed"], tree.GetProperty("referencedKeys").EnumerateArray().Select(k => k.GetString()));
        Assert.Equal("registered", tree.GetProperty("state").GetString());
    }

    [Fact]
    public async Task TimeDataAddedToAPlayedSession_GivesTheSensorLinesOfTheStepsItCovers_AndAPathOutsideTheRootsIsRefused()
    {
        // Step 1 (5 mm at 300 mm/min) runs from 0.03 s to 1.03 s, step 2 (10 mm at 600 mm/min) from 1.03 s to 2.03 s.
        await PlayAsync("timeData");
        // There are two samples: 0.5 s falls inside step 1 and 1.5 s inside step 2.
        const string csv = "Time_s,Force_N.X,Force_N.Y,Force_N.Z,Moment_Nm.X,Moment_Nm.Y,Moment_Nm.Z\n0.5,10,20,30,1,2,3\n1.5,11,21,31,4,5,6\n";
        File.WriteAllText(Path.Combine(web.ProjectFolder("timeData"), "shots.csv"), csv);
        // The file is named relative to the project folder, and the response counts two shots, one
        // for each data row.
        Assert.Equal(2, (await web.PostAsync("/api/engine/session-shell/time-mapping/add-file", "shots.csv")).GetProperty("shots").GetInt32());
        await web.PostAsync("/api/execution/cl-strip/select-step", new { stepIndex = 1 });
        var moment = await web.GetJsonAsync("/api/execution/cycle-line/sensor-spindle-moment");
        // With step 1 selected only the 0.5 s row is kept, giving Moment_Nm.X = 1 here and
        // Force_N.Z = 30 as the only force value below.
        Assert.Equal((0.5, 1.0), (moment.GetProperty("timeSecond")[0].GetDouble(), moment.GetProperty("valueX")[0].GetDouble()));
        var force = await web.GetJsonAsync("/api/execution/cycle-line/dynamometer-force");
        Assert.Equal([30.0], force.GetProperty("valueZ").EnumerateArray().Select(v => v.GetDouble()));

        await web.PostAsync("/api/engine/session-shell/time-mapping/clear");
        // Once the mapping is cleared, the force line is no longer ready.
        Assert.False((await web.GetJsonAsync("/api/execution/cycle-line/dynamometer-force")).GetProperty("ready").GetBoolean());

        // The same CSV is written under the run directory and posted as an absolute path; both
        // engine routes refuse it with the code PathOutsideRoots.
        var outside = Path.Combine(web.RunDirectory, "shots.csv");
        File.WriteAllText(outside, csv);
        foreach (var route in new[] { "session-shell/time-mapping/add-file", "setup/load-fixture" })
        {
            var refused = await web.Client.PostAsJsonAsync("/api/engine/" + route, outside);
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Equal("PathOutsideRoots", (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
        }
    }
}
