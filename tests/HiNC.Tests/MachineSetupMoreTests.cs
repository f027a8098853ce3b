/*
 * Drives the shared web service over HTTP as a user would edit a project's machine setup. Each
 * test creates its own named project through the collection fixture, so tests that share one
 * service do not see each other's data. It changes the workpiece, coolant, spindle, CL runner or
 * CSV runner through their routes, then saves and reloads the project and reads the values back to
 * show they were kept. Refused requests are checked in one of two ways: by HTTP status (400 for a
 * bad value or an escaping path, 404 for an unknown key, 409 for the wrong state) or by a false
 * success flag in the answer. Any file a test needs is written straight into its project folder
 * and named by rootName ProjectDirectory plus a path relative to it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using static HiNC.Tests.WebServiceFixture;

namespace HiNC.Tests;

/// <summary>The rest of a project's machine setup as a user edits it: the workpiece, the coolant, the spindle and the CL/CSV runners.</summary>
[Collection(WebServiceCollection.Name)]
public class MachineSetupMoreTests(WebServiceFixture web)
{
    /// <summary>
    /// Posts through the raw client and returns only the status code, for the refusal checks that
    /// expect 4xx codes; a null body is sent as an empty JSON object.
    /// </summary>
    private async Task<HttpStatusCode> StatusOfPostAsync(string route, object? body = null)
        => (await web.Client.PostAsJsonAsync(route, body ?? new { })).StatusCode;

    [Fact]
    public async Task Workpiece_BoxIsSetMeshedTransformedAndKeptWithItsIdealGeometryAndResolution()
    {
        await web.NewProjectAsync("workpiece");
        // A new project starts with no raw geometry.
        Assert.False((await web.PostAsync("/api/Workpiece/Initialize")).GetProperty("hasRawGeom").GetBoolean());
        // Key and kind go in the query string, and the answer repeats the key.
        Assert.Equal("raw", (await web.PostAsync("/api/Workpiece/CreateRawGeometry?geometryKey=raw&geometryType=Box3d")).GetProperty("geometryKey").GetString());
        // The resolution is sent as a bare JSON number, not as an object.
        Assert.Equal(0.5, (await web.PutAsync("/api/Workpiece/init-resolution", 0.5)).GetProperty("initResolution").GetDouble());

        var build = await web.PostAsync("/api/Workpiece/meshed-geom/build");
        // The whole answer is the failure message, so a mesh that was not built shows why.
        Assert.True(build.GetProperty("meshBuilt").GetBoolean(), build.ToString());
        Assert.Equal(12, build.GetProperty("report").GetProperty("triangleCount").GetInt32());
        Assert.Equal(50, build.GetProperty("report").GetProperty("sizeZ_mm").GetDouble());

        // Wrapping the raw box in a StaticTranslation transform must leave the meshed geometry
        // reported as not built.
        await web.PostAsync("/api/Workpiece/SetRawGeometryTransform?geometryKey=raw&transformerType=StaticTranslation");
        Assert.False((await web.GetJsonAsync("/api/Workpiece/meshed-geom")).GetProperty("built").GetBoolean());
        await web.PostAsync("/api/Workpiece/CreateIdealGeometry?geometryKey=ideal&geometryType=Cylindroid");
        await web.SaveAndReloadAsync();

        var status = await web.GetJsonAsync("/api/Workpiece/Status");
        // After the reload, the raw kind reads TransformationGeom, the transform wrapper, rather
        // than the box inside it.
        Assert.Equal("TransformationGeom", status.GetProperty("rawGeomType").GetString());
        Assert.Equal("Cylindroid", status.GetProperty("idealGeomType").GetString());
        Assert.Equal(0.5, status.GetProperty("initResolution").GetDouble());
        // Rebuilding after the reload checks that the transformed geometry still meshes, now with
        // a 100 mm width in its report.
        var rebuilt = await web.PostAsync("/api/Workpiece/meshed-geom/build");
        Assert.Equal(100, rebuilt.GetProperty("report").GetProperty("sizeX_mm").GetDouble());
    }

    [Fact]
    public async Task Workpiece_MaterialAndCuttingParameterFilesAreLoadedCheckedKeptAndUntracked()
    {
        await web.NewProjectAsync("material");
        // Material and cutting parameter are plain XML files in the project folder; the material
        // file gives only a name, a note and a density.
        await File.WriteAllTextAsync(Path.Combine(web.ProjectFolder("material"), "al.xml"),
            "<WorkpieceMaterial><Name>Al6061</Name><Note>plate</Note><Density_kg_m3>2700</Density_kg_m3></WorkpieceMaterial>");
        await File.WriteAllTextAsync(Path.Combine(web.ProjectFolder("material"), "para.xml"),
            "<CuttingPara><Name>Al roughing</Name><Note>fitted</Note><Coefficient Name=\"Ktc\" Value=\"800\" /></CuttingPara>");

        var material = await web.PostAsync("/api/Workpiece/workpiece-material/load", new { rootName = "ProjectDirectory", relFile = "al.xml" });
        AssertSuccess(material);
        Assert.Equal("al.xml", material.GetProperty("relFile").GetString());
        // The answer's shell list must carry the MaterialThermalConstant--NotGiven message for
        // this material.
        Assert.Contains(material.GetProperty("shell").EnumerateArray(), m => m.GetProperty("id").GetString() == "MaterialThermalConstant--NotGiven");
        AssertSuccess(await web.PostAsync("/api/Workpiece/cutting-parameter/load", new { rootName = "ProjectDirectory", relFile = "para.xml" }));
        await web.SaveAndReloadAsync();

        var status = await web.GetJsonAsync("/api/Workpiece/Status");
        Assert.Equal("Al6061", status.GetProperty("workpieceMaterialName").GetString());
        Assert.Equal("al.xml", status.GetProperty("workpieceMaterialFile").GetString());
        Assert.Equal("Al roughing", status.GetProperty("cuttingParaName").GetString());
        Assert.Equal("para.xml", status.GetProperty("cuttingParaFile").GetString());

        // Untracking keeps the loaded material, so its name is still Al6061, but drops the file
        // link, which then reads back as JSON null.
        var untracked = await web.PostAsync("/api/Workpiece/workpiece-material/untrack");
        Assert.Equal("Al6061", untracked.GetProperty("materialName").GetString());
        Assert.Equal(JsonValueKind.Null, (await web.GetJsonAsync("/api/Workpiece/Status")).GetProperty("workpieceMaterialFile").ValueKind);
    }

    [Fact]
    public async Task Workpiece_DiffRadiusIsKeptAndTheResolutionCapIsNoneUnderTheRefusingLicence()
    {
        await web.NewProjectAsync("diff");
        // The answer returns the stored radius, which is read again after the reload at the end of
        // the test.
        Assert.Equal(0.25, (await web.PostAsync("/api/Workpiece/diff-settings", new { diffVisualRadius = 0.25 })).GetProperty("diffVisualRadius").GetDouble());
        await web.PostAsync("/api/Workpiece/CreateRawGeometry?geometryKey=capped&geometryType=Box3d");
        var cap = await web.GetJsonAsync("/api/Workpiece/resolution-cap");
        // The test expects no cap: capped is false and the maximum grid size is null.
        Assert.False(cap.GetProperty("capped").GetBoolean());
        Assert.Equal(JsonValueKind.Null, cap.GetProperty("maxGridMinor_mm").ValueKind);
        // With only raw geometry, the 100 mm reference width comes from the raw geometry's bounds;
        // once a mesh is built, the source switches to meshedGeom.
        Assert.Equal(100, cap.GetProperty("referenceWidth_mm").GetDouble());
        Assert.Equal("rawGeomBounds", cap.GetProperty("referenceSource").GetString());
        await web.PostAsync("/api/Workpiece/meshed-geom/build");
        Assert.Equal("meshedGeom", (await web.GetJsonAsync("/api/Workpiece/resolution-cap")).GetProperty("referenceSource").GetString());
        await web.SaveAndReloadAsync();

        Assert.Equal(0.25, (await web.GetJsonAsync("/api/Workpiece/diff-settings")).GetProperty("diffVisualRadius").GetDouble());
    }

    [Fact]
    public async Task Workpiece_BadValuesUnknownKindsMissingGeometryAndFilesAreRefused()
    {
        await web.NewProjectAsync("workpiece-refused");
        // Each line is a separate refusal: zero resolution, negative radius, the unknown kind
        // Sphere, an unknown key (404), and a transform on a key this project never created (409).
        Assert.Equal(HttpStatusCode.BadRequest, (await web.Client.PutAsJsonAsync("/api/Workpiece/init-resolution", 0.0)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, await StatusOfPostAsync("/api/Workpiece/diff-settings", new { diffVisualRadius = -1 }));
        Assert.Equal(HttpStatusCode.BadRequest, await StatusOfPostAsync("/api/Workpiece/CreateRawGeometry?geometryType=Sphere"));
        Assert.Equal(HttpStatusCode.NotFound, await StatusOfPostAsync("/api/Workpiece/UpdateRawGeometry?geometryKey=nothing"));
        Assert.Equal(HttpStatusCode.Conflict, await StatusOfPostAsync("/api/Workpiece/SetRawGeometryTransform?geometryKey=raw&transformerType=StaticTranslation"));

        // Building with no raw geometry still answers with a body, and its meshBuilt is false.
        var empty = await web.PostAsync("/api/Workpiece/meshed-geom/build");
        Assert.False(empty.GetProperty("meshBuilt").GetBoolean());
        await web.PostAsync("/api/Workpiece/CreateRawGeometry?geometryKey=tree&geometryType=CubeTreeFile");
        // A CubeTreeFile geometry falls under the MeshedGeometry category; with no file behind it,
        // the build fails with the MeshedGeom--NoMesh message.
        Assert.Equal("MeshedGeometry", (await web.GetJsonAsync("/api/Workpiece/Status")).GetProperty("rawGeomCategory").GetString());
        var tree = await web.PostAsync("/api/Workpiece/meshed-geom/build");
        Assert.False(tree.GetProperty("meshBuilt").GetBoolean());
        Assert.Contains(tree.GetProperty("shell").EnumerateArray(), m => m.GetProperty("id").GetString() == "MeshedGeom--NoMesh");

        // A missing file is answered with success false, while a path that climbs out of the
        // project with ../.. is refused with 400.
        Assert.False((await web.PostAsync("/api/Workpiece/workpiece-material/load", new { rootName = "ProjectDirectory", relFile = "none.xml" })).GetProperty("success").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, await StatusOfPostAsync("/api/Workpiece/cutting-parameter/load", new { rootName = "ProjectDirectory", relFile = "../../escape.xml" }));
    }

    [Fact]
    public async Task Coolant_FileIsLoadedItsValuesChangedSavedAsTrackedKeptAndUntracked()
    {
        await web.NewProjectAsync("coolant");
        // Coolant files carry the .CoolantHeatCondition extension, and the load names it in full.
        await File.WriteAllTextAsync(Path.Combine(web.ProjectFolder("coolant"), "flood.CoolantHeatCondition"),
            "<CoolantHeatCondition><Name>Flood</Name><Note>emulsion</Note><CoolantTemperature_C>22</CoolantTemperature_C></CoolantHeatCondition>");
        var loaded = await web.PostAsync("/api/mech/background-coolant/load", new { rootName = "ProjectDirectory", relFile = "flood.CoolantHeatCondition" });
        AssertSuccess(loaded);
        Assert.Equal("Flood", loaded.GetProperty("name").GetString());

        // Each coolant value is PUT as an object with a single value member on its own route.
        AssertSuccess(await web.PutAsync("/api/mech/background-coolant/background-temperature-c", new { value = 24.5 }));
        AssertSuccess(await web.PutAsync("/api/mech/background-coolant/coolant-temperature-c", new { value = 18 }));
        AssertSuccess(await web.PutAsync("/api/mech/background-coolant/coolant-convection-coefficient-wdm2k", new { value = 60 }));
        AssertSuccess(await web.PutAsync("/api/mech/background-coolant/mist-flood-convection-ratio", new { value = 0.4 }));
        AssertSuccess(await web.PutAsync("/api/mech/background-coolant/off-convection-coefficient-wdm2k", new { value = 0.2 }));
        // The save-as name is given without an extension; the answer and the file on disk are
        // cold.CoolantHeatCondition, and the file holds the edited coolant temperature of 18.
        var saved = await web.PostAsync("/api/mech/background-coolant/save-as", new { rootName = "ProjectDirectory", relFile = "cold" });
        Assert.Equal("cold.CoolantHeatCondition", saved.GetProperty("file").GetString());
        Assert.Contains("<CoolantTemperature_C>18</CoolantTemperature_C>", await File.ReadAllTextAsync(Path.Combine(web.ProjectFolder("coolant"), "cold.CoolantHeatCondition")));
        await web.SaveAndReloadAsync();

        var coolant = await web.GetJsonAsync("/api/mech/background-coolant");
        Assert.Equal(24.5, coolant.GetProperty("backgroundTemperature_C").GetDouble());
        Assert.Equal(18, coolant.GetProperty("coolantTemperature_C").GetDouble());
        Assert.Equal(60, coolant.GetProperty("coolantConvectionCoefficient_Wdm2K").GetDouble());
        Assert.Equal(0.4, coolant.GetProperty("mistFloodConvectionRatio").GetDouble());
        Assert.Equal(0.2, coolant.GetProperty("offConvectionCoefficient_Wdm2K").GetDouble());
        // After the reload, the tracked file is the one saved as, not the flood file first loaded.
        Assert.Equal("cold.CoolantHeatCondition", coolant.GetProperty("coolantHeatConditionFile").GetString());

        // Save-as does not rename the coolant, so untracking still answers Flood; the file link
        // then reads back as an empty string rather than null.
        Assert.Equal("Flood", (await web.PostAsync("/api/mech/background-coolant/untrack")).GetProperty("name").GetString());
        Assert.Equal("", (await web.GetJsonAsync("/api/mech/background-coolant")).GetProperty("coolantHeatConditionFile").GetString());
    }

    [Fact]
    public async Task Coolant_IsMadeByAValueWriteAndMissingOrEscapingFilesAreRefused()
    {
        await web.NewProjectAsync("coolant-refused");
        // Save-as with no coolant fails, but writing a single value creates one, as hasCoolant
        // then shows.
        Assert.False((await web.PostAsync("/api/mech/background-coolant/save-as", new { rootName = "ProjectDirectory", relFile = "none" })).GetProperty("success").GetBoolean());
        AssertSuccess(await web.PutAsync("/api/mech/background-coolant/coolant-temperature-c", new { value = 15 }));
        Assert.True((await web.GetJsonAsync("/api/mech/background-coolant")).GetProperty("hasCoolant").GetBoolean());
        Assert.False((await web.PostAsync("/api/mech/background-coolant/load", new { rootName = "ProjectDirectory", relFile = "none.CoolantHeatCondition" })).GetProperty("success").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, await StatusOfPostAsync("/api/mech/background-coolant/load", new { rootName = "ProjectDirectory", relFile = "../../x.CoolantHeatCondition" }));
    }

    [Fact]
    public async Task Spindle_IsInstalledItsContoursAndScalarsEditedWrittenAsXmlReloadedFromItsFileAndKept()
    {
        await web.NewProjectAsync("spindle");
        // Initialize answers with a session key, and update installs the spindle under that key.
        var key = (await web.PostAsync("/api/mech/spindle-capability/initialize")).GetProperty("sessionKey").GetString();
        AssertSuccess(await web.PostAsync($"/api/mech/spindle-capability/update?spindleKey={key}"));
        AssertSuccess(await web.PostAsync("/api/mech/spindle-capability/power-contours", new { workableDuration_min = 30, points = new[] { new { spindleSpeed_rpm = 6000.0, y = 11.0 }, new { spindleSpeed_rpm = 3000.0, y = 7.5 } } }));
        AssertSuccess(await web.PostAsync("/api/mech/spindle-capability/torque-contours", new { workableDuration_min = 30, points = new[] { new { spindleSpeed_rpm = 1200, y = 40 } } }));
        // This replaces the points of the 30-minute power contour; they are sent as 9000 then 3000
        // but read back sorted as 3000, 9000.
        AssertSuccess(await web.PutAsync("/api/mech/spindle-capability/power-contours/30/points", new { points = new[] { new { spindleSpeed_rpm = 9000, y = 12 }, new { spindleSpeed_rpm = 3000, y = 8 } } }));
        // Renaming the torque contour's key to inf makes its duration read back as Infinity.
        AssertSuccess(await web.PutAsync("/api/mech/spindle-capability/torque-contours/30/key", new { newKey = "inf" }));
        AssertSuccess(await web.PutAsync("/api/mech/spindle-capability/name", new { value = "HSK 15kW" }));
        AssertSuccess(await web.PutAsync("/api/mech/spindle-capability/gear-shift-spindle-speed-rpm", new { value = 4500 }));

        var xml = (await web.GetJsonAsync("/api/mech/spindle-capability/xml")).GetProperty("xml").GetString()!;
        // The XML is edited as text, so the replacement depends on the exact element text
        // <EnergyEfficiency>0.85<; loading the file then tracks spindle.xml.
        await File.WriteAllTextAsync(Path.Combine(web.ProjectFolder("spindle"), "spindle.xml"), xml.Replace("<EnergyEfficiency>0.85<", "<EnergyEfficiency>0.9<"));
        var fromFile = await web.PostAsync("/api/mech/spindle-capability/load-file", new { rootName = "ProjectDirectory", relFile = "spindle.xml" });
        Assert.Equal("spindle.xml", fromFile.GetProperty("file").GetString());
        // Setting 0.5 and then reloading from the tracked file restores the file's 0.9, the value
        // checked after the save and reload.
        AssertSuccess(await web.PutAsync("/api/mech/spindle-capability/energy-efficiency", new { value = 0.5 }));
        AssertSuccess(await web.PostAsync("/api/mech/spindle-capability/reload"));
        await web.SaveAndReloadAsync();

        var summary = await web.GetJsonAsync("/api/mech/spindle-capability");
        Assert.Equal("HSK 15kW", summary.GetProperty("name").GetString());
        Assert.Equal(0.9, summary.GetProperty("energyEfficiency").GetDouble());
        Assert.Equal(4500, summary.GetProperty("gearShiftSpindleSpeed_rpm").GetDouble());
        Assert.Equal("spindle.xml", summary.GetProperty("spindleCapabilityFile").GetString());
        var power = (await web.GetJsonAsync("/api/mech/spindle-capability/power-contours")).EnumerateArray().Single();
        Assert.Equal([3000.0, 9000.0], power.GetProperty("points").EnumerateArray().Select(p => p.GetProperty("spindleSpeed_rpm").GetDouble()));
        var torque = (await web.GetJsonAsync("/api/mech/spindle-capability/torque-contours")).EnumerateArray().Single();
        Assert.Equal("Infinity", torque.GetProperty("workableDuration_min").ToString());
    }

    [Fact]
    public async Task Spindle_EditsWithoutACapabilityWrongKeysAndClashingRenamesAreRefused()
    {
        await web.NewProjectAsync("spindle-refused");
        // An edit before any spindle exists answers success false, an unknown key is 404, and the
        // key of a workpiece is 409.
        Assert.False((await web.PutAsync("/api/mech/spindle-capability/energy-efficiency", new { value = 0.5 })).GetProperty("success").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, await StatusOfPostAsync("/api/mech/spindle-capability/update?spindleKey=nothing"));
        var blank = (await web.PostAsync("/api/Workpiece/Initialize?sessionKey=s")).GetProperty("workpieceKey").GetString();
        Assert.Equal(HttpStatusCode.Conflict, await StatusOfPostAsync($"/api/mech/spindle-capability/update?spindleKey={blank}"));
        // An empty XML text is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, await StatusOfPostAsync("/api/mech/spindle-capability/load", new { xmlText = "" }));

        AssertSuccess(await web.PostAsync("/api/mech/spindle-capability/load", new { xmlText = "<SpindleCapability><Name>loaded</Name></SpindleCapability>" }));
        await web.PostAsync("/api/mech/spindle-capability/power-contours", new { workableDuration_min = 10, points = Array.Empty<object>() });
        await web.PostAsync("/api/mech/spindle-capability/power-contours", new { workableDuration_min = 20, points = Array.Empty<object>() });
        // Renaming contour 10 to 20 clashes with the existing 20 and fails, as does replacing the
        // points of contour 99, which does not exist.
        Assert.False((await web.PutAsync("/api/mech/spindle-capability/power-contours/10/key", new { newKey = "20" })).GetProperty("success").GetBoolean());
        Assert.False((await web.PutAsync("/api/mech/spindle-capability/power-contours/99/points", new { points = Array.Empty<object>() })).GetProperty("success").GetBoolean());
        await web.SendAsync(HttpMethod.Delete, "/api/mech/spindle-capability/power-contours/10");
        await web.SendAsync(HttpMethod.Delete, "/api/mech/spindle-capability/power-contours/20");
        Assert.Equal([20.0], (await web.GetJsonAsync("/api/mech/spindle-capability")).GetProperty("powerContourKeys_min").EnumerateArray().Select(k => k.GetDouble()));
        // The capability was loaded from text with no file behind it, so reload fails.
        Assert.False((await web.PostAsync("/api/mech/spindle-capability/reload")).GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task ClRunner_ConfigIsEditedAndKeptAndAClMillingDeviceCountsAsUsingClFiles()
    {
        await web.NewProjectAsync("cl-runner");
        var before = await web.GetJsonAsync("/api/mech/cl-runner");
        // A new project has a CL runner config attached, but it does not count as used until a
        // ClMillingDevice machine tool is created.
        Assert.True(before.GetProperty("configAttached").GetBoolean());
        Assert.False(before.GetProperty("represented").GetBoolean());

        // The excluded words are trimmed and blank ones dropped, so " PPRINT ", "", "TLAXIS" reads
        // back as PPRINT, TLAXIS.
        AssertSuccess(await web.PutAsync("/api/mech/cl-runner/config", new { rapidFeedrate_mmdmin = 8000, rotaryRapidFeedrate_degdmin = 1800, preferToolHouse = false, excludedWords = new[] { " PPRINT ", "", "TLAXIS" } }));
        AssertSuccess(await web.PostAsync("/api/mech/machine-tool/create", new { typeName = "ClMillingDevice" }));
        await web.SaveAndReloadAsync();

        var cl = await web.GetJsonAsync("/api/mech/cl-runner");
        Assert.True(cl.GetProperty("represented").GetBoolean());
        Assert.Equal(8000, cl.GetProperty("rapidFeedrate_mmdmin").GetDouble());
        Assert.Equal(1800, cl.GetProperty("rotaryRapidFeedrate_degdmin").GetDouble());
        Assert.False(cl.GetProperty("preferToolHouse").GetBoolean());
        Assert.Equal(["PPRINT", "TLAXIS"], cl.GetProperty("excludedWords").EnumerateArray().Select(w => w.GetString()));
    }

    [Fact]
    public async Task ClRunner_NonPositiveRatesAreRefusedAndLeaveTheConfig()
    {
        await web.NewProjectAsync("cl-runner-refused");
        // A zero rapid rate and a negative rotary rate are each answered with success false.
        var refused = await web.PutAsync("/api/mech/cl-runner/config", new { rapidFeedrate_mmdmin = 0 });
        Assert.False(refused.GetProperty("success").GetBoolean());
        Assert.False((await web.PutAsync("/api/mech/cl-runner/config", new { rotaryRapidFeedrate_degdmin = -5 })).GetProperty("success").GetBoolean());
        // The rapid rate still reads 10000, the value the new project started with, so neither
        // refused write changed it.
        Assert.Equal(10000, (await web.GetJsonAsync("/api/mech/cl-runner")).GetProperty("rapidFeedrate_mmdmin").GetDouble());
    }

    [Fact]
    public async Task CsvRunner_TagsAreEditedAndKeptAndACsvFileOfTheMissionCountsAsUsingCsv()
    {
        await web.NewProjectAsync("csv-runner");
        // A CSV file with a header row and one data row is made in the project folder for the
        // mission to point at.
        await File.WriteAllTextAsync(Path.Combine(web.ProjectFolder("csv-runner"), "run.csv"), "MC.X,MC.Y\n0,0\n");
        AssertSuccess(await web.PostAsync("/api/Mission/player-command", new { commandType = "list" }));
        var nc = (await web.PostAsync("/api/Mission/list-command/entries", new { commandType = "ncfile" })).GetProperty("entryPath").GetString();
        Assert.False((await web.GetJsonAsync("/api/mech/csv-runner")).GetProperty("represented").GetBoolean());
        // Only once the list command's ncfile entry picks run.csv does the CSV runner count as
        // used.
        AssertSuccess(await web.PutAsync($"/api/Mission/commands/{nc}/fields/ncFile/pick", new { rootName = "ProjectDirectory", rel = "run.csv" }));

        AssertSuccess(await web.PutAsync("/api/mech/csv-runner/config", new { machineCoordinatePrefix = "M_", feedrateTag_mmdmin = "F" }));
        await web.SaveAndReloadAsync();

        var csv = await web.GetJsonAsync("/api/mech/csv-runner");
        Assert.True(csv.GetProperty("represented").GetBoolean());
        Assert.Equal("M_", csv.GetProperty("machineCoordinatePrefix").GetString());
        Assert.Equal("F", csv.GetProperty("feedrateTag_mmdmin").GetString());
        // toolIdTag was not sent in the config write and keeps ToolId, so the write changes only
        // the members given.
        Assert.Equal("ToolId", csv.GetProperty("toolIdTag").GetString());
    }
}
