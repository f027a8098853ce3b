/*
 * Plays missions from start to end through the shared fixture, using a project built from the Part
 * program, sometimes with the Busy script or a script that does not compile. Runs are started,
 * paused, stepped and reset through api/Execution. The tests then read the CL strip, the NC
 * program view, the selected step's values, the run's messages and the canvas routes. Status is
 * followed by polling with WaitForStatusAsync and by SignalR hubs, where ReceiveAsync is given an
 * event name and a hub call and returns the payload of that event. Part yields five steps, and the
 * counts, indexes and segment bounds checked below follow from it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;
using static HiNC.Tests.WebServiceFixture;

namespace HiNC.Tests;

/// <summary>Playing a mission (api/Execution, the CL strip, the NC program view, the run's messages and hubs), as a user works it.</summary>
[Collection(WebServiceCollection.Name)]
public class PlayTests(WebServiceFixture web)
{
    /// <summary>Five motion lines (steps 0 to 4), a word the engine cannot read on line 2, and the program end.</summary>
    private const string Part = "G90 G0 X0 Y0 Z10\nG1 Z0 F600\nG1 X20 #5\nG1 Y10\nG0 Z10\nM30\n";

    /// <summary>A script that keeps the play busy for a second before the NC file runs.</summary>
    private const string Busy = "var end = DateTime.UtcNow.AddSeconds(1); while (DateTime.UtcNow < end) { }";

    /// <summary>A new project played to its end.</summary>
    private async Task PlayedProjectAsync(string name)
    {
        // The project gets Part and no script, so the play consists of the NC file alone.
        await web.NewPlayProjectAsync(name, Part);
        // Waits until the play has run to its end before the caller reads anything.
        await web.PlayToTheEndAsync();
    }

    [Fact]
    public async Task Start_PlaysTheMissionToTheEnd_StatusGoesRunningThenFinishedOnTheRouteAndTheHub()
    {
        await web.NewPlayProjectAsync("play", Part, Busy);
        // The hub is connected before the start, so the status changes pushed during the run are
        // collected.
        await using var hub = await web.ConnectAsync("/executionStatusHub");
        var pushed = new List<string>();
        // The handler runs outside the test's own flow, so every write to and read of the list
        // takes the same lock.
        hub.On<JsonElement>("ExecutionStatusUpdated", s => { lock (pushed) pushed.Add(s.GetProperty("executionStatus").GetString()!); });
        // GetExecutionStatus is answered with an ExecutionStatusUpdated push, which reads Ready
        // before any start.
        Assert.Equal("Ready", (await ReceiveAsync(hub, "ExecutionStatusUpdated", () => hub.InvokeAsync("GetExecutionStatus")))
            .GetProperty("executionStatus").GetString());

        var start = await web.PostAsync("/api/Execution/start");
        Assert.True(start.GetProperty("success").GetBoolean());
        // resumed false marks a fresh start, not the continuation of a pause.
        Assert.False(start.GetProperty("resumed").GetBoolean());
        // The Busy script keeps the play running for a second, so the status still reads Running
        // right after the start.
        Assert.Equal("Running", await web.StatusAsync());
        await web.WaitForStatusAsync("Finished");
        // The strip holds five poses, one per motion line of Part. The M30 line adds none.
        Assert.Equal(5, (await web.GetJsonAsync("/api/execution/cl-strip/range")).GetProperty("stripPosesCount").GetInt32());
        // Pushes can arrive later than the route reports the status, so this waits up to 100 × 50
        // ms = 5 s for Finished to appear.
        for (var i = 0; i < 100 && !pushed.Contains("Finished"); i++)
            await Task.Delay(50);
        lock (pushed)
        {
            Assert.Contains("Running", pushed);
            // Finished must have been pushed after Running. If not, the failure message lists the
            // whole pushed sequence.
            Assert.True(pushed.IndexOf("Finished") > pushed.IndexOf("Running"), string.Join(",", pushed));
        }
        var project = await web.GetJsonAsync("/api/Execution/project-status");
        Assert.True(project.GetProperty("hasProject").GetBoolean());
        // The project path is relative, as Projects/<name>/<name>.hincproj.
        Assert.Equal("Projects/play/play.hincproj", project.GetProperty("projectPath").GetString());
    }

    [Fact]
    public async Task PauseRunStepAndReset_HoldTheRunAtAStepGoOnByOneAndClearThePlay()
    {
        await web.NewPlayProjectAsync("pause", Part, Busy);
        AssertSuccess(await web.PostAsync("/api/Execution/start"));
        // The pause is sent while the Busy script is still running. Once the status is Paused, the
        // strip holds one step.
        await web.PostAsync("/api/Execution/pause");
        await web.WaitForStatusAsync("Paused");
        Assert.Equal(1, (await web.GetJsonAsync("/api/execution/cl-strip/range")).GetProperty("stripPosesCount").GetInt32());

        // run-step plays one more step and pauses again, so the count goes from 1 to 2.
        await web.PostAsync("/api/Execution/run-step");
        await web.WaitForStatusAsync("Paused");
        Assert.Equal(2, (await web.GetJsonAsync("/api/execution/cl-strip/range")).GetProperty("stripPosesCount").GetInt32());

        // Reset returns the status to Ready, empties the strip and drops the session.
        await web.PostAsync("/api/Execution/reset");
        Assert.Equal("Ready", await web.StatusAsync());
        Assert.Equal(0, (await web.GetJsonAsync("/api/execution/cl-strip/range")).GetProperty("stripPosesCount").GetInt32());
        Assert.False((await web.GetJsonAsync("/api/Execution/status")).GetProperty("hasSession").GetBoolean());
    }

    [Fact]
    public async Task Start_IsRefusedWithAScriptThatDoesNotCompile_AndAFinishedPlayWantsAReset()
    {
        // The script assigns a string to an int and does not compile.
        await web.NewPlayProjectAsync("refusals", Part, "int a = \"text\";");
        // The start is refused with the code script_compile_error, and the status stays Ready, so
        // nothing ran.
        var blocked = await web.PostAsync("/api/Execution/start");
        Assert.False(blocked.GetProperty("success").GetBoolean());
        Assert.Equal("script_compile_error", blocked.GetProperty("code").GetString());
        Assert.Equal("Ready", await web.StatusAsync());

        // The ignoreScriptErrors=true query lets the start go ahead despite the compile error.
        Assert.True((await web.PostAsync("/api/Execution/start?ignoreScriptErrors=true")).GetProperty("success").GetBoolean());
        await web.WaitForStatusAsync("Finished");
        // After Finished, run-step answers 409 with the code Start--Finished; stepping is not
        // possible until the play is reset.
        var again = await web.Client.PostAsync("/api/Execution/run-step", null);
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
        Assert.Equal("Start--Finished", (await again.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
    }

    [Fact]
    public async Task StartAfterAFinishedPlay_PlaysTheMissionAgainAtTheRapidRate_AndResetAndALoadEmptyTheShellMessages()
    {
        await web.NewPlayProjectAsync("again", Part);
        // The rapid feedrate is set to 5000 mm/min with a bare number and saved before the play
        // starts.
        await web.PutAsync("/api/Controller/rapid-feedrate", 5000);
        await web.PostAsync("/api/Project/save");
        await web.PostAsync("/api/Execution/start");
        await web.WaitForStatusAsync("Finished");
        // A second start on a finished play is not ignored; the mission plays again.
        Assert.False((await web.PostAsync("/api/Execution/start")).GetProperty("ignored").GetBoolean());
        await web.WaitForStatusAsync("Finished");
        // The strip now holds ten poses, five from each play, so the second play adds to the strip
        // instead of replacing it.
        Assert.Equal(10, (await web.GetJsonAsync("/api/execution/cl-strip/range")).GetProperty("stripPosesCount").GetInt32());
        // Step 0 is the G0 of 10 mm: 10 mm at 5000 mm/min.
        await web.PostAsync("/api/execution/inspecting-key", new { inspectingKey = "StepDuration" });
        // Charts each step on its own, indexed by step, for the chosen key; min[0] of items[0] is
        // read as step 0's duration.
        var chart = await web.GetJsonAsync("/api/execution/strip-chart?aspect=Individual&xValueCategory=IndexByStep&inspectingKey=StepDuration");
        // 10 mm / 5000 mm/min = 0.002 min = 0.12 s, so the duration is given in seconds and is
        // compared to 9 decimal places.
        Assert.Equal(0.12, chart.GetProperty("items")[0].GetProperty("min")[0].GetDouble(), 9);

        // A local helper that returns the shell section of the messages reply as raw JSON text.
        async Task<string> ShellAsync() => (await web.GetJsonAsync("/api/Execution/messages?kinds=shell")).GetProperty("shell").ToString();
        Assert.Contains("Play--Finished", await ShellAsync());
        // Reset clears the shell messages that the finished play left.
        await web.PostAsync("/api/Execution/reset");
        Assert.DoesNotContain("Play--Finished", await ShellAsync());
        await using var hub = await web.ConnectAsync("/shellMessageHub");
        // The shell hub's snapshot after the reset agrees with the route.
        Assert.DoesNotContain("Play--Finished", (await ReceiveAsync(hub, "MessagesUpdate", () => hub.InvokeAsync("GetMessages", 1000))).ToString());

        await web.PostAsync("/api/Execution/start");
        await web.WaitForStatusAsync("Finished");
        // Loading the project also clears the shell messages, which a new play had just written.
        await web.PostAsync("/api/Project/load", new { relativePath = "Projects/again/again.hincproj" });
        Assert.DoesNotContain("Play--Finished", await ShellAsync());
    }

    [Fact]
    public async Task Messages_TheRouteAndTheHubsShowTheRunsMessagesAndTheNcDiagnostic()
    {
        // The checks below read the messages of one complete play of Part.
        await PlayedProjectAsync("messages");
        var run = await web.GetJsonAsync("/api/Execution/messages?kinds=shell,nc");
        Assert.True(run.GetProperty("success").GetBoolean());
        // kinds chooses which sections the reply holds; the shell section holds Play--Finished.
        Assert.Contains(run.GetProperty("shell").GetProperty("messages").EnumerateArray(), m => m.ToString().Contains("Play--Finished"));
        var nc = run.GetProperty("nc").GetProperty("messages").EnumerateArray().ToList();
        // Exactly one NC diagnostic is reported, and it concerns the #5 word.
        Assert.Single(nc);
        Assert.Contains("#5", nc[0].ToString());
        // With sentenceMin=3 the diagnostic's sentence falls outside the filter, so nothing
        // matches.
        var outOfRange = await web.GetJsonAsync("/api/Execution/messages?kinds=nc&sentenceMin=3");
        Assert.Equal(0, outOfRange.GetProperty("nc").GetProperty("matched").GetInt32());
        // log is not an accepted kind, so the reply reports success false.
        Assert.False((await web.GetJsonAsync("/api/Execution/messages?kinds=log")).GetProperty("success").GetBoolean());
        // A poll since an index gets the oldest messages after it first, tail of them: the first play's before the second's.
        await web.PostAsync("/api/Execution/start");
        await web.WaitForStatusAsync("Finished");
        // sinceIndex -1 comes before the first message, so even with tail=1 and two plays'
        // messages the one returned has index 0.
        var since = await web.GetJsonAsync("/api/Execution/messages?kinds=shell&sinceIndex=-1&tail=1");
        Assert.Equal(0, since.GetProperty("shell").GetProperty("messages")[0].GetProperty("index").GetInt32());

        await using var ncHub = await web.ConnectAsync("/ncDiagnosticHub");
        // GetMessages takes a count and is answered with a MessagesUpdate push that includes the
        // #5 diagnostic.
        var pushed = await ReceiveAsync(ncHub, "MessagesUpdate", () => ncHub.InvokeAsync("GetMessages", 100));
        Assert.Contains("#5", pushed.ToString());
        await using var shellHub = await web.ConnectAsync("/shellMessageHub");
        pushed = await ReceiveAsync(shellHub, "MessagesUpdate", () => shellHub.InvokeAsync("GetMessages", 1000));
        Assert.Contains("Play--Finished", pushed.ToString());
        // After a plain play, last-train-result reports success false.
        Assert.False((await web.GetJsonAsync("/api/Execution/last-train-result")).GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task ClStrip_HoldsOneStepPerMotionLine_ItsWindowAndSelectionMoveAndTheHubSnapshotsThem()
    {
        await PlayedProjectAsync("strip");
        var range = await web.GetJsonAsync("/api/execution/cl-strip/range");
        // absDispEnd is 5 for five steps, which makes the end of a range exclusive.
        Assert.Equal(5, range.GetProperty("absDispEnd").GetInt32());

        // The window 1..4, end exclusive, shows 4 − 1 = 3 steps.
        var shown = await web.PostAsync("/api/execution/cl-strip/disp-range", new { dispBegin = 1, dispEnd = 4 });
        Assert.Equal(3, shown.GetProperty("absDispEnd").GetInt32() - shown.GetProperty("dispBegin").GetInt32());
        // The first half of the shown window 1..4, measured by step index, comes back as 1..3.
        var zoomed = await web.PostAsync("/api/execution/cl-strip/zoom-range", new { x0Percentage = 0, x1Percentage = 0.5, xValueCategory = "IndexByStep" });
        Assert.Equal((1, 3), (zoomed.GetProperty("dispBegin").GetInt32(), zoomed.GetProperty("absDispEnd").GetInt32()));
        // Steps 1 to 3 are the feed moves between the two rapid moves.
        var segment = await web.PostAsync("/api/execution/cl-strip/select-feature-segment", new { stepIndex = 2, boundary = 0 });
        // The segment covers steps 1 to 3, with segmentEnd exclusive at 4. Its end line is G1 Y10,
        // the block of step 3.
        Assert.Equal((1, 4), (segment.GetProperty("segmentBegin").GetInt32(), segment.GetProperty("segmentEnd").GetInt32()));
        Assert.Equal("G1 Y10", segment.GetProperty("segmentEndLine").GetProperty("blockText").GetString());
        // Step 0 is a rapid move and belongs to no feature segment, so the reply gives the error
        // NoSegment.
        var rapid = await web.PostAsync("/api/execution/cl-strip/select-feature-segment", new { stepIndex = 0, boundary = 0 });
        Assert.Equal("NoSegment", rapid.GetProperty("error").GetString());

        Assert.Equal(2, (await web.PostAsync("/api/execution/cl-strip/select-step", new { stepIndex = 2 })).GetProperty("selectedIndex").GetInt32());
        await using var hub = await web.ConnectAsync("/clStripHub");
        // GetSnapshot is answered with a DispRangeChanged push that carries the selection made
        // just before.
        var snapshot = await ReceiveAsync(hub, "DispRangeChanged", () => hub.InvokeAsync("GetSnapshot"));
        Assert.Equal(2, snapshot.GetProperty("selectedStep").GetInt32());
    }

    [Fact]
    public async Task NcProgramView_GivesTheSelectedStepsSentenceAndTheStepsOfItsLine()
    {
        await PlayedProjectAsync("program");
        var files = (await web.GetJsonAsync("/api/NcProgram/files")).GetProperty("files").EnumerateArray().ToList();
        // Part was run once, so there is one file with a single invocation; its fileIndex
        // addresses the file in the calls below.
        var invocation = Assert.Single(Assert.Single(files).GetProperty("invocations").EnumerateArray());
        var fileIndex = invocation.GetProperty("fileIndex").GetInt32();

        await web.PostAsync("/api/execution/cl-strip/select-step", new { stepIndex = 2 });
        var sentence = await web.GetJsonAsync("/api/NcProgram/sentence-of-step?stepIndex=2");
        Assert.Equal("G1 X20 #5", sentence.GetProperty("blockText").GetString());
        Assert.Equal(3, sentence.GetProperty("fileLine").GetInt32());
        var sn = sentence.GetProperty("sentenceIndex").GetInt32();
        var steps = await web.GetJsonAsync($"/api/NcProgram/steps-of-sentence?sentenceIndex={sn}");
        // That sentence yields only step 2: beginStep 2 and endStep 3, with the end exclusive.
        Assert.Equal((2, 3), (steps.GetProperty("beginStep").GetInt32(), steps.GetProperty("endStep").GetInt32()));

        var piece = await web.GetJsonAsync($"/api/NcProgram/syntax-piece?fileIndex={fileIndex}&lineIndex=2");
        Assert.Equal((2, 3), (piece.GetProperty("startStep").GetInt32(), piece.GetProperty("endStep").GetInt32()));
        Assert.Equal((0, 1), (piece.GetProperty("passIndex").GetInt32(), piece.GetProperty("totalPasses").GetInt32()));
        Assert.Equal(20, piece.GetProperty("programXyz").GetProperty("x").GetDouble());
        var marks = (await web.GetJsonAsync($"/api/NcProgram/line-marks?fileIndex={fileIndex}")).GetProperty("marks").EnumerateArray().ToList();
        // Each of the six lines, 0 to 5, carries a mark, the M30 line included.
        Assert.Equal([0, 1, 2, 3, 4, 5], marks.Select(m => m.GetProperty("lineIndex").GetInt32()));
        // offset 2 and count 1 read the single line at index 2, counted from 0.
        var lines = await web.PostAsync("/api/NcProgram/file-lines?path=part.nc&offset=2&count=1");
        Assert.Equal("G1 X20 #5", Assert.Single(lines.GetProperty("lines").EnumerateArray()).GetString());
        // Step 9 lies beyond the five steps, so the reply has no data.
        Assert.False((await web.GetJsonAsync("/api/NcProgram/sentence-of-step?stepIndex=9")).GetProperty("hasData").GetBoolean());
    }

    [Fact]
    public async Task SelectedStepInfo_ShowsTheSelectedStepsValues_AndTheCanvasShowsTheStrip()
    {
        await PlayedProjectAsync("info");
        // Right after the play the selected-step info has no data; it is provided once a step is
        // selected below.
        Assert.False((await web.GetJsonAsync("/api/Execution/selected-step-info")).GetProperty("hasData").GetBoolean());
        // displayedKeys chooses which values come back in presents.
        await web.PostAsync("/api/Preference/step-present-keys", new { displayedKeys = new[] { "LineNo", "Feedrate_mmdmin" } });
        await web.PostAsync("/api/execution/cl-strip/select-step", new { stepIndex = 1 });
        var info = await web.GetJsonAsync("/api/Execution/selected-step-info");
        Assert.True(info.GetProperty("hasData").GetBoolean(), info.ToString());
        var values = info.GetProperty("presents").EnumerateArray().ToDictionary(p => p.GetProperty("key").GetString()!, p => p.GetProperty("value").GetString());
        // Step 1 comes from the second line, G1 Z0 F600, so LineNo is 2 and the feedrate text
        // contains 600.
        Assert.Equal("2", values["LineNo"]);
        Assert.Contains("600", values["Feedrate_mmdmin"]);
        // This play reports no tool-breakage marks.
        Assert.Empty((await web.GetJsonAsync("/api/Execution/tool-breakage-probability")).GetProperty("marks").EnumerateArray());

        // CanvasAsync opens a hub connection, and its ConnectionId names that canvas in the routes
        // that follow.
        await using var hub = await web.CanvasAsync();
        var cid = hub.ConnectionId!;
        Assert.True((await web.PostAsync($"/api/Execution/initialize/{cid}")).GetProperty("success").GetBoolean());
        Assert.True((await web.PostAsync($"/api/Execution/fit-view/{cid}")).GetProperty("success").GetBoolean());
        var volume = await web.PostAsync($"/api/Execution/step-volume/{cid}");
        // The step volume is shown for step 1, the step selected above.
        Assert.Equal(1, volume.GetProperty("displayedStepIndex").GetInt32());
        Assert.False(volume.GetProperty("hasSubstraction").GetBoolean());
        var status = await web.GetJsonAsync($"/api/Execution/status/{cid}");
        // The status of this canvas connection reports the engine as available.
        Assert.True(status.GetProperty("engineAvailable").GetBoolean());
    }
}
