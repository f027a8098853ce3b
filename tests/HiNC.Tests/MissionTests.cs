/*
 * Works the mission editor, script compile checks and script completion over HTTP through the
 * shared fixture. Each test starts a list mission in a new project with NewListMissionAsync and
 * adds entries by kind with AddMissionEntryAsync. It then puts the value that call returns into
 * route paths to edit fields, script text, order, nesting and enabled state. Results are read back
 * from reply bodies, from the fields route, or from the list's entries, sometimes after a save and
 * load. Refusals come either as success false together with the field's unchanged value, or as an
 * HTTP status, as with a stale content hash.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using static HiNC.Tests.WebServiceFixture;

namespace HiNC.Tests;

/// <summary>The mission editor (api/Mission), the script compile check and script completion, as a user works them.</summary>
[Collection(WebServiceCollection.Name)]
public class MissionTests(WebServiceFixture web)
{
    /// <summary>
    /// Reads the list command's entries in list order. Only direct children appear, which is why an
    /// entry moved into a nested list drops out of this array.
    /// </summary>
    private async Task<JsonElement[]> EntriesAsync() =>
        (await web.GetJsonAsync("/api/Mission/list-command/entries")).GetProperty("entries").EnumerateArray().ToArray();

    [Fact]
    public async Task ListMission_IsBuiltEditedMovedDuplicatedDisabledAndSurvivesSaveAndLoad()
    {
        // The returned folder is the project folder. part.nc is written there so that picking it
        // under ProjectDirectory finds it.
        var folder = await web.NewListMissionAsync("mission");
        File.WriteAllText(Path.Combine(folder, "part.nc"), "G90 G0 X0 Y0 Z10\nG1 X10 F500\nM30\n");
        var catalog = await web.GetJsonAsync("/api/Mission/command-catalog");
        // The catalog names the command kinds that can be added, and both kinds used below must be
        // among them.
        var kinds = catalog.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("kind").GetString()).ToList();
        Assert.Contains("ncfile", kinds);
        Assert.Contains("script", kinds);

        var nc = await web.AddMissionEntryAsync("ncfile");
        var script = await web.AddMissionEntryAsync("script");
        // The pick takes a root and a relative path, and the field's value becomes the relative
        // path.
        AssertSuccess(await web.PutAsync($"/api/Mission/commands/{nc}/fields/ncFile/pick", new { rootName = "ProjectDirectory", rel = "part.nc" }));
        // A bare JSON string sets the ncKind value. "Nc" is accepted here, while the next test
        // shows "Gcode" refused.
        AssertSuccess(await web.PutAsync($"/api/Mission/commands/{nc}/fields/ncKind", "Nc"));
        AssertSuccess(await web.PutAsync($"/api/Mission/commands/{script}/script", new { scriptText = "Print(StepCount);", title = "count" }));
        var fields = (await web.GetJsonAsync($"/api/Mission/commands/{nc}/fields")).GetProperty("fields").EnumerateArray()
            .ToDictionary(f => f.GetProperty("key").GetString()!);
        Assert.Equal("part.nc", fields["ncFile"].GetProperty("value").GetString());
        Assert.Equal("Nc", fields["ncKind"].GetProperty("value").GetString());

        // The order is nc, script; moving the script up gives script, nc.
        AssertSuccess(await web.PostAsync($"/api/Mission/list-command/entries/{script}/move", new { direction = "up" }));
        // Duplicating entry 0, the script, gives script, script, nc. Both copies keep the text and
        // the title "count".
        AssertSuccess(await web.PostAsync("/api/Mission/list-command/entries/0/duplicate"));
        // Disables entry 1, the second script, which is the only entry expected to read false
        // after the load.
        AssertSuccess(await web.PutAsync("/api/Mission/commands/1/enabled", false));

        await web.PostAsync("/api/Project/save");
        // Loading the saved project file replaces the mission in memory, so the checks below read
        // what was written to disk.
        await web.PostAsync("/api/Project/load", new { relativePath = "Projects/mission/mission.hincproj" });

        var entries = await EntriesAsync();
        Assert.Equal(["script", "script", "ncfile"], entries.Select(e => e.GetProperty("commandType").GetString()));
        Assert.Equal([true, false, true], entries.Select(e => e.GetProperty("isEnabled").GetBoolean()));
        Assert.All(entries[..2], e => Assert.Equal("Print(StepCount);", e.GetProperty("command").GetProperty("scriptText").GetString()));
        Assert.Equal("count", entries[1].GetProperty("title").GetString());
        // The ncFile field's value is stored on the command as filePath.
        Assert.Equal("part.nc", entries[2].GetProperty("command").GetProperty("filePath").GetString());
        Assert.Equal("Nc", entries[2].GetProperty("command").GetProperty("ncKind").GetString());
    }

    [Fact]
    public async Task Edits_AreRefusedForUnknownFieldsForeignValuesEscapingPicksStaleScriptsAndListsMovedIntoThemselves()
    {
        await web.NewListMissionAsync("refusals");
        var nc = await web.AddMissionEntryAsync("ncfile");
        var script = await web.AddMissionEntryAsync("script");
        var list = await web.AddMissionEntryAsync("list");

        // A field name the command does not have is refused with success false.
        var unknown = await web.PutAsync($"/api/Mission/commands/{nc}/fields/noSuchField", "x");
        Assert.False(unknown.GetProperty("success").GetBoolean());
        // "Gcode" is not a value ncKind accepts. The reply still carries the field, and its value
        // is still Unspecified, as on a new ncfile entry.
        var foreign = await web.PutAsync($"/api/Mission/commands/{nc}/fields/ncKind", "Gcode");
        Assert.False(foreign.GetProperty("success").GetBoolean());
        Assert.Equal("Unspecified", foreign.GetProperty("field").GetProperty("value").GetString());
        // A relative path that leaves the root is refused, and the field stays empty.
        var escaping = await web.PutAsync($"/api/Mission/commands/{nc}/fields/ncFile/pick", new { rootName = "ProjectDirectory", rel = "../../outside.nc" });
        Assert.False(escaping.GetProperty("success").GetBoolean());
        Assert.Equal("", escaping.GetProperty("field").GetProperty("value").GetString());

        // Each script write returns a content hash of the stored text.
        var hash = (await web.PutAsync($"/api/Mission/commands/{script}/script", new { scriptText = "1" })).GetProperty("contentHash").GetString();
        // Writing with expectedContentHash equal to the current hash succeeds and moves the hash
        // on to that of "2".
        AssertSuccess(await web.PutAsync($"/api/Mission/commands/{script}/script", new { scriptText = "2", expectedContentHash = hash }));
        // Sending the old hash again after the text has changed gives 409. The body carries the
        // current text "2", which the write of "3" would have replaced.
        var stale = await web.Client.PutAsJsonAsync($"/api/Mission/commands/{script}/script", new { scriptText = "3", expectedContentHash = hash });
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        Assert.Equal("2", (await stale.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("scriptText").GetString());

        // A list added under the list entry gets the path "{list}.0": the parent's path, a dot,
        // and the child's index.
        Assert.Equal($"{list}.0", (await web.PostAsync($"/api/Mission/list-command/entries/{list}", new { commandType = "list" })).GetProperty("entryPath").GetString());
        // Moving the list into its own child is refused.
        var intoItself = await web.PostAsync($"/api/Mission/list-command/entries/{list}/reparent", new { targetParentPath = $"{list}.0" });
        Assert.False(intoItself.GetProperty("success").GetBoolean());
        // Moving nc into the list removes it from the top level, which leaves script and list.
        AssertSuccess(await web.PostAsync($"/api/Mission/list-command/entries/{nc}/reparent", new { targetParentPath = list }));
        Assert.Equal(["script", "list"], (await EntriesAsync()).Select(e => e.GetProperty("commandType").GetString()));
    }

    [Fact]
    public async Task ResourceFile_IsCopiedIntoTheProjectWhenPickedAndNcFilesAreDescribedAndPreviewed()
    {
        var folder = await web.NewListMissionAsync("resource");
        // Writes a CSV into Resource/CuttingParameter under the admin directory so that it can be
        // picked from ResourceDir.
        var resource = Directory.CreateDirectory(Path.Combine(web.AdminDirectory, "Resource", "CuttingParameter")).FullName;
        File.WriteAllText(Path.Combine(resource, "para.csv"), "a,b\n1,2\n");
        var estimation = await web.AddMissionEntryAsync("setupangleestimation");

        // Picking from ResourceDir copies the file into the project folder under the same relative
        // path and stores that path as the field value; the content check confirms the copy.
        var picked = await web.PutAsync($"/api/Mission/commands/{estimation}/fields/knownParaRelFile/pick", new { rootName = "ResourceDir", rel = "CuttingParameter/para.csv" });
        AssertSuccess(picked);
        Assert.Equal("CuttingParameter/para.csv", picked.GetProperty("field").GetProperty("value").GetString());
        Assert.Equal("a,b\n1,2\n", File.ReadAllText(Path.Combine(folder, "CuttingParameter", "para.csv")));

        File.WriteAllText(Path.Combine(folder, "part.nc"), "G0 X0\nG1 X1 F100\nG1 X2\nM30\n");
        var info = await web.PostAsync("/api/Mission/ncfile-info", new { filePath = "part.nc" });
        // The four text lines end with a newline, and the count is 4, so the final newline does
        // not add an empty line.
        Assert.Equal(4, info.GetProperty("fileInfo").GetProperty("lineCount").GetInt32());
        var preview = await web.PostAsync("/api/Mission/preview-ncfile", new { filePath = "part.nc", maxLines = 2 });
        // With maxLines 2 the preview gives the first two lines, then an empty line and a note of
        // how many are left: 4 - 2 = 2.
        Assert.Equal("G0 X0\nG1 X1 F100\n\n... (2 more lines)", preview.GetProperty("content").GetString());
    }

    [Fact]
    public async Task CompileCheck_ReportsAnErrorAtItsLineAndPassesAScriptOfTheShellsMembers()
    {
        await web.NewListMissionAsync("compile");
        var good = await web.AddMissionEntryAsync("script");
        var bad = await web.AddMissionEntryAsync("script");
        AssertSuccess(await web.PutAsync($"/api/Mission/commands/{good}/script", new { scriptText = "Print(StepCount);" }));
        // The second line assigns a string to an int, which the C# compiler reports as CS0029.
        AssertSuccess(await web.PutAsync($"/api/Mission/commands/{bad}/script", new { scriptText = "var a = 1;\nint b = \"text\";" }));

        var badCheck = await web.PostAsync($"/api/Mission/commands/{bad}/compile-check");
        Assert.False(badCheck.GetProperty("compiles").GetBoolean());
        // The first diagnostic is that error. Its line is counted from 1, so the second line of
        // the script is reported as 2.
        var error = badCheck.GetProperty("diagnostics")[0];
        Assert.Equal("CS0029", error.GetProperty("id").GetString());
        Assert.Equal(2, error.GetProperty("line").GetInt32());

        // Print and StepCount resolve, so the shell's members are in scope for script text.
        Assert.True((await web.PostAsync($"/api/Mission/commands/{good}/compile-check")).GetProperty("compiles").GetBoolean());
        var mission = await web.PostAsync("/api/Mission/compile-check");
        Assert.False(mission.GetProperty("allCompile").GetBoolean());
        // The mission-wide check lists the scripts in entry order: good (no errors), then bad
        // (errors).
        Assert.Equal([false, true], mission.GetProperty("scripts").EnumerateArray().Select(s => s.GetProperty("hasErrors").GetBoolean()));

        // Disabling the bad entry removes it from the mission-wide check, so allCompile becomes
        // true.
        AssertSuccess(await web.PutAsync($"/api/Mission/commands/{bad}/enabled", false));
        Assert.True((await web.PostAsync("/api/Mission/compile-check")).GetProperty("allCompile").GetBoolean());
    }

    [Fact]
    public async Task Completion_AfterSes_OffersTheShellsMembers()
    {
        // Position 3 is the end of "Ses", where completion is asked for.
        var body = await web.PostAsync("/api/script/completions", new { scriptText = "Ses", position = 3 });
        var labels = body.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("label").GetString()).ToList();
        // StepCount and Print do not start with "Ses", yet they are offered, so the list is not
        // limited to names with that prefix.
        Assert.Contains("SessionShell", labels);
        Assert.Contains("StepCount", labels);
        Assert.Contains("Print", labels);

        // The context "nc" is refused with 400.
        var refused = await web.Client.PostAsJsonAsync("/api/script/completions", new { scriptText = "", context = "nc" });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }
}
