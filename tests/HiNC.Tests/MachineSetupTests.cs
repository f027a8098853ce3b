/*
 * Drives the machine setup of a project over HTTP through the shared WebServiceFixture, and each
 * test first creates its own named project. Each test makes an edit, reads the JSON reply or the
 * matching list route, and often calls SaveAndReloadAsync before checking again, which shows the
 * edit was stored and not only held in memory. The Row helper picks one row out of a list reply's
 * "items" array. Refusals show up in two ways, so each check reads whichever one its route uses:
 * an HTTP status read through the raw Client, or a false "success" flag in an ordinary reply.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using static HiNC.Tests.WebServiceFixture;

namespace HiNC.Tests;

/// <summary>The machine setup of a project (machine tool, fixture, workpiece, coolant, spindle, NC controller), as a user edits it.</summary>
[Collection(WebServiceCollection.Name)]
public class MachineSetupTests(WebServiceFixture web)
{
    /// <summary>
    /// Returns the one row of list.items whose `key` property, turned into text by ToString, equals
    /// `value`. Single throws when no row or more than one row matches, so a lost or duplicated row
    /// fails the test. Because the comparison uses ToString, a number such as toolId 3 matches the
    /// string "3".
    /// </summary>
    private static JsonElement Row(JsonElement list, string key, string value)
        => list.GetProperty("items").EnumerateArray().Single(r => r.GetProperty(key).ToString() == value);

    [Fact]
    public async Task ControllerBrand_IsSwitchedCarryingWorkCoordinatesAndItsTablesAreEditedAndKept()
    {
        await web.NewProjectAsync("softnc");
        // A new project's runner reports Fanuc, so the later switch to Siemens is a real change of
        // brand.
        Assert.Equal("Fanuc", (await web.GetJsonAsync("/api/mech/soft-nc-runner")).GetProperty("brand").GetString());
        // G55 gets values that are easy to recognise (x 10.5, y -2, z 300), so they can be
        // followed through the brand switch and the reload.
        AssertSuccess(await web.PutAsync("/api/mech/soft-nc-runner/work-coordinates/G55", new { x = 10.5, y = -2, z = 300 }));

        // copyWorkCoordinates true carries the existing work coordinates over to the new brand;
        // the check below finds z 300 still on G55.
        AssertSuccess(await web.PostAsync("/api/mech/soft-nc-runner/brand", new { brand = "Siemens", copyWorkCoordinates = true }));
        var runner = await web.GetJsonAsync("/api/mech/soft-nc-runner");
        Assert.Equal("Siemens", runner.GetProperty("brand").GetString());
        // The work-coordinate kind follows the brand and comes back in lower case.
        Assert.Equal("siemens", runner.GetProperty("workCoordinateKind").GetString());
        Assert.Equal(300, Row(await web.GetJsonAsync("/api/mech/soft-nc-runner/work-coordinates"), "id", "G55").GetProperty("z").GetDouble());

        // Tool 3's offsets and the X limit are written after the switch, so the checks after
        // reload cover the tables of the new brand.
        AssertSuccess(await web.PutAsync("/api/mech/soft-nc-runner/tool-offsets/3", new { idealHeight_mm = 120.25, axialWear_mm = 0.01, idealRadius_mm = 5, radialWear_mm = 0 }));
        AssertSuccess(await web.PutAsync("/api/mech/soft-nc-runner/machine-limits/x", new { positive = 500.0 }));
        await web.SaveAndReloadAsync();

        Assert.Equal("Siemens", (await web.GetJsonAsync("/api/mech/soft-nc-runner")).GetProperty("brand").GetString());
        Assert.Equal(10.5, Row(await web.GetJsonAsync("/api/mech/soft-nc-runner/work-coordinates"), "id", "G55").GetProperty("x").GetDouble());
        Assert.Equal(120.25, Row(await web.GetJsonAsync("/api/mech/soft-nc-runner/tool-offsets"), "toolId", "3").GetProperty("idealHeight_mm").GetDouble());
        // The limit was written to axis "x" but the row is found under "X", so the route accepts
        // lower case and reports the axis in upper case.
        Assert.Equal(500, Row(await web.GetJsonAsync("/api/mech/soft-nc-runner/machine-limits"), "axis", "X").GetProperty("positive").GetDouble());
    }

    [Fact]
    public async Task ControllerBrand_UnknownIsRefusedAndWithoutCarryingTheCoordinatesStartFresh()
    {
        await web.NewProjectAsync("softnc-fresh");
        // Okuma is not an accepted brand. The route answers with a 400 status, so the raw client
        // is used to read that status.
        var unknown = await web.Client.PostAsJsonAsync("/api/mech/soft-nc-runner/brand", new { brand = "Okuma" });
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);

        AssertSuccess(await web.PutAsync("/api/mech/soft-nc-runner/work-coordinates/G54", new { x = 1, y = 2, z = 3 }));
        // With copyWorkCoordinates false, the G54 values 1, 2, 3 do not carry over, and G54 reads
        // x 0 under Syntec.
        AssertSuccess(await web.PostAsync("/api/mech/soft-nc-runner/brand", new { brand = "Syntec", copyWorkCoordinates = false }));
        Assert.Equal(0, Row(await web.GetJsonAsync("/api/mech/soft-nc-runner/work-coordinates"), "id", "G54").GetProperty("x").GetDouble());

        // Q is not an axis. This route reports the refusal as success false in the body, not as an
        // HTTP error.
        var axis = await web.PutAsync("/api/mech/soft-nc-runner/home-positions/Q", new { value = 1 });
        Assert.False(axis.GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task MachineTool_IsCreatedWrittenAsXmlLoadedFromTheProjectAndKept()
    {
        await web.NewProjectAsync("machine");
        AssertSuccess(await web.PostAsync("/api/mech/machine-tool/create", new { typeName = "ClMillingDevice" }));
        // The xml route is posted with no body, and its reply is read as plain text whose root
        // element is the machine type.
        var xml = await (await web.Client.PostAsync("/api/mech/machine-tool/xml", null)).Content.ReadAsStringAsync();
        Assert.StartsWith("<ClMillingDevice", xml);
        // Writes the exported XML into the project folder with the empty Name filled in. A later
        // name of "Mill A" therefore shows the tool was read from the file. The Replace only has
        // an effect if the export contains Name="".
        await File.WriteAllTextAsync(Path.Combine(web.ProjectFolder("machine"), "mill.xml"), xml.Replace("Name=\"\"", "Name=\"Mill A\""));

        // rootName chooses the base folder and relFile is a path relative to it.
        var loaded = await web.PostAsync("/api/mech/machine-tool/load", new { rootName = "ProjectDirectory", relFile = "mill.xml" });
        AssertSuccess(loaded);
        Assert.Equal("Mill A", loaded.GetProperty("name").GetString());
        await web.SaveAndReloadAsync();

        var tool = await web.GetJsonAsync("/api/mech/machine-tool");
        Assert.Equal("ClMillingDevice", tool.GetProperty("typeName").GetString());
        Assert.Equal("Mill A", tool.GetProperty("name").GetString());
        // relFile survives the reload, so the project keeps which file the machine tool came from.
        Assert.Equal("mill.xml", tool.GetProperty("relFile").GetString());
    }

    [Fact]
    public async Task MachineTool_ThePresetSeededInTheResourceFolderLoads()
    {
        await web.NewProjectAsync("machine-preset");
        // The same load route reads from ResourceDir instead of the project folder. The typeName
        // that comes back is the type of the loaded machine, not the name of the file.
        var loaded = await web.PostAsync("/api/mech/machine-tool/load", new { rootName = "ResourceDir", relFile = "MachineTool/ThreeAxisXyz.xml" });
        AssertSuccess(loaded);
        Assert.Equal("GeneralXyzabcMachineTool", loaded.GetProperty("typeName").GetString());
        Assert.True((await web.GetJsonAsync("/api/mech/machine-tool")).GetProperty("hasMachineTool").GetBoolean());
    }

    [Fact]
    public async Task MachineTool_UnknownTypeAndMissingFileAreRefused()
    {
        await web.NewProjectAsync("machine-refused");
        // Lathe is not a known machine type, so create answers 400.
        var unknown = await web.Client.PostAsJsonAsync("/api/mech/machine-tool/create", new { typeName = "Lathe" });
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        // A file that does not exist is reported as success false in a normal reply.
        var missing = await web.PostAsync("/api/mech/machine-tool/load", new { rootName = "ProjectDirectory", relFile = "none.xml" });
        Assert.False(missing.GetProperty("success").GetBoolean());
        // A relative path that climbs out of the root with ../ gets a 400 status instead, which is
        // a different answer from the one for a missing file.
        var outside = await web.Client.PostAsJsonAsync("/api/mech/machine-tool/load", new { rootName = "ProjectDirectory", relFile = "../../escape.xml" });
        Assert.Equal(HttpStatusCode.BadRequest, outside.StatusCode);
        // None of the three refused calls leaves a machine tool behind.
        Assert.False((await web.GetJsonAsync("/api/mech/machine-tool")).GetProperty("hasMachineTool").GetBoolean());
    }

    [Fact]
    public async Task Fixture_IsIndexedAndInstalledOnTheSetup_AndAKeyOfAnotherKindIsRefused()
    {
        await web.NewProjectAsync("fixture");
        // Initialize returns the key under which the new fixture is indexed.
        var key = (await web.PostAsync("/api/Fixture/Initialize")).GetProperty("fixtureKey").GetString();
        // The index maps that key back to its type name.
        Assert.Equal("Fixture", (await web.GetJsonAsync($"/api/Index/GetType?key={key}")).GetString());
        Assert.Equal(JsonValueKind.Array, (await web.PostAsync($"/api/Fixture/UpdateFixture?fixtureKey={key}")).GetProperty("messages").ValueKind);
        var wrong = await web.Client.PostAsync("/api/Fixture/UpdateFixture?fixtureKey=nothing", null);
        // A key that is not indexed at all gives 404.
        Assert.Equal(HttpStatusCode.NotFound, wrong.StatusCode);
        // Creates a Box3d raw geometry under the key "raw", so there is a key that exists but
        // holds a different kind of object.
        await web.PostAsync("/api/Workpiece/CreateRawGeometry?geometryKey=raw&geometryType=Box3d");
        var box = await web.Client.PostAsync("/api/Fixture/UpdateFixture?fixtureKey=raw", null);
        // A known key of the wrong kind gives 409, not 404, and the body names the type actually
        // found.
        Assert.Equal(HttpStatusCode.Conflict, box.StatusCode);
        Assert.Contains("is not a Fixture (got Box3d)", await box.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task IsoTable_IsEditedAndTheProgramZeroAlignedToItSetFromItRevertedAndKept()
    {
        await web.NewProjectAsync("iso");
        // Alignment needs a machine tool; the next test shows the refusal when there is none.
        AssertSuccess(await web.PostAsync("/api/mech/machine-tool/create", new { typeName = "ClMillingDevice" }));
        await web.PutAsync("/api/Controller/iso-coordinate-table/G54", new { index = "G54", x = 100, y = 50, z = -20 });
        // The ISO table reply is a bare array, not wrapped in "items", so Row cannot be used and
        // the G54 entry is searched directly.
        var g54 = (await web.GetJsonAsync("/api/Controller/iso-coordinate-table")).EnumerateArray().Single(e => e.GetProperty("index").GetString() == "G54");
        Assert.Equal(50, g54.GetProperty("y").GetDouble());

        // Aligning the program zero to G54 assigns G54's offsets, so assignedX is 100. The reply
        // also keeps previousTransformerXml, which is used below to undo the alignment.
        var aligned = await web.PostAsync("/api/Controller/iso-coordinate-table/G54/align-workpiece-program-zero");
        Assert.Equal(100, aligned.GetProperty("assignedX").GetDouble());
        // After the alignment, setting G55 to the program zero yields G54's z of -20, because the
        // program zero now sits at G54.
        var zero = await web.PostAsync("/api/Controller/iso-coordinate-table/G55/set-to-program-zero");
        Assert.Equal(-20, zero.GetProperty("z").GetDouble());
        // The runner's own work-coordinate table offers the same operation, and G56 there gets x
        // 100.
        AssertSuccess(await web.PostAsync("/api/mech/soft-nc-runner/work-coordinates/G56/set-to-program-zero"));
        Assert.Equal(100, Row(await web.GetJsonAsync("/api/mech/soft-nc-runner/work-coordinates"), "id", "G56").GetProperty("x").GetDouble());
        await web.SaveAndReloadAsync();

        // G57 still yields z -20 after the reload, so the alignment was saved with the project.
        Assert.Equal(-20, (await web.PostAsync("/api/Controller/iso-coordinate-table/G57/set-to-program-zero")).GetProperty("z").GetDouble());
        // Reverting with the stored previous transformer XML restores the earlier program zero,
        // after which G58 yields x 0.
        await web.PostAsync("/api/Controller/iso-coordinate-table/revert-align-workpiece-program-zero",
            new { transformerXml = aligned.GetProperty("previousTransformerXml").GetString() });
        Assert.Equal(0, (await web.PostAsync("/api/Controller/iso-coordinate-table/G58/set-to-program-zero")).GetProperty("x").GetDouble());
    }

    [Fact]
    public async Task IsoTable_UnknownIdAndAlignmentWithoutAMachineToolAreRefused()
    {
        await web.NewProjectAsync("iso-refused");
        // G99 is not an id in the table, so the write is refused with 400.
        var unknown = await web.Client.PutAsJsonAsync("/api/Controller/iso-coordinate-table/G99", new { index = "G99", x = 1 });
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        // In a project without a machine tool, both alignment and set-to-program-zero answer 400.
        var align = await web.Client.PostAsync("/api/Controller/iso-coordinate-table/G54/align-workpiece-program-zero", null);
        Assert.Equal(HttpStatusCode.BadRequest, align.StatusCode);
        var zero = await web.Client.PostAsync("/api/Controller/iso-coordinate-table/G54/set-to-program-zero", null);
        Assert.Equal(HttpStatusCode.BadRequest, zero.StatusCode);
    }
}
