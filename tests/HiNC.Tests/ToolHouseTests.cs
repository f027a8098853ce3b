/*
 * Works the tool house routes of the shared web service the way a user would. Each test opens its
 * own project with one new tool through NewProjectWithToolAsync, which posts Initialize before
 * CreateTool. The tests cover the tool pool, the cutter's shaper profile, fluting, general and
 * material settings, the cylindroid and freeform holder kinds, and the tool view bound to a
 * SignalR canvas. Several tests save and load the project file to show that settings persist.
 * Requests expected to fail go through web.Client directly, so their status code and body can be
 * read.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace HiNC.Tests;

/// <summary>The tool house as a user works it: tools, their cutters and holders, and the tool view.</summary>
[Collection(WebServiceCollection.Name)]
public class ToolHouseTests(WebServiceFixture web)
{
    /// <summary>Opens a new project of its own with a started tool house and one new tool; returns the tool id.</summary>
    private async Task<int> NewProjectWithToolAsync(string name)
    {
        await web.NewProjectAsync(name);
        await web.PostAsync("/api/ToolHouse/Initialize");
        // The new tool's id is read from the toolId field of the CreateTool reply.
        return (await web.PostAsync("/api/ToolHouse/CreateTool")).GetProperty("toolId").GetInt32();
    }

    private async Task<JsonElement> CutterOfAsync(int id)
        => (await web.GetJsonAsync($"/api/ToolHouse/{id}")).GetProperty("cutter");

    [Fact]
    public async Task ToolPool_ToolsAreCreatedDuplicatedRenamedDeletedAndSavedWithTheProject()
    {
        int id = await NewProjectWithToolAsync("pool");
        // The note is set before duplicating, so the copy's note shows that the duplicate carries
        // it.
        await web.PutAsync($"/api/ToolHouse/{id}/note", "roughing");
        int copy = (await web.PostAsync($"/api/ToolHouse/DuplicateTool?toolId={id}")).GetProperty("toolId").GetInt32();
        Assert.NotEqual(id, copy);
        // The copy is renamed to 7 so that the later conflict, list and delete steps can name it.
        await web.PostAsync($"/api/ToolHouse/RenameTool?toolId={copy}&newId=7");
        // Renaming 7 onto the original's id is refused with 409 Conflict, and the list below still
        // holds both tools.
        var taken = await web.Client.PostAsync($"/api/ToolHouse/RenameTool?toolId=7&newId={id}", null);
        Assert.Equal(HttpStatusCode.Conflict, taken.StatusCode);

        var list = (await web.GetJsonAsync("/api/ToolHouse")).EnumerateArray().ToList();
        // The list is ordered with the original first, then tool 7.
        Assert.Equal(new[] { id, 7 }, list.Select(t => t.GetProperty("id").GetInt32()));
        Assert.All(list, t => Assert.Equal("roughing", t.GetProperty("note").GetString()));

        // DeleteTool takes the id as a query parameter on a DELETE, and afterwards the tool's own
        // route gives 404.
        var deleted = await web.Client.DeleteAsync("/api/ToolHouse/DeleteTool?toolId=7");
        Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await web.Client.GetAsync("/api/ToolHouse/7")).StatusCode);

        await web.PostAsync("/api/Project/save");
        await web.PostAsync("/api/Project/load", new { relativePath = "Projects/pool/pool.hincproj" });
        var reloaded = await web.GetJsonAsync($"/api/ToolHouse/{id}");
        Assert.Equal("roughing", reloaded.GetProperty("note").GetString());
        // A single tool after the reload shows that the deletion was saved along with the note.
        Assert.Single((await web.GetJsonAsync("/api/ToolHouse")).EnumerateArray());
    }

    [Fact]
    public async Task Cutter_ShaperProfileAndFlutingReadBackAndSurviveTheProjectFile()
    {
        int id = await NewProjectWithToolAsync("cutter");
        var profiled = await web.PutAsync($"/api/Cutter/{id}/shaper-profile", new { aptType = "ball", diameter_mm = 8, fluteHeight_mm = 20 });
        // For a ball of diameter 8 the effective cutting diameter is also 8, compared to 6
        // decimals.
        Assert.Equal(8, profiled.GetProperty("effectiveCuttingDiameter_mm").GetDouble(), 6);
        await web.PutAsync($"/api/Cutter/{id}/fluting", new { type = "uniform", trackNum = 3, sideContour = new { type = "ConstHelix", helix_deg = 35 } });

        await web.PostAsync("/api/Project/save");
        await web.PostAsync("/api/Project/load", new { relativePath = "Projects/cutter/cutter.hincproj" });
        var cutter = await CutterOfAsync(id);
        // Values read back in the service's own naming: aptType ball as BallApt, trackNum as
        // fluteNum, and the helix under baselineOneContour.
        Assert.Equal("BallApt", cutter.GetProperty("shaperProfile").GetProperty("aptType").GetString());
        Assert.Equal(20, cutter.GetProperty("shaperProfile").GetProperty("fluteHeight_mm").GetDouble());
        var fluting = cutter.GetProperty("fluting");
        Assert.Equal(3, fluting.GetProperty("fluteNum").GetInt32());
        Assert.Equal(35, fluting.GetProperty("baselineOneContour").GetProperty("sideContour").GetProperty("helix_deg").GetDouble());

        var silhouette = (await web.GetJsonAsync("/api/ToolHouse/silhouettes")).EnumerateArray().Single();
        Assert.Equal(8, silhouette.GetProperty("diameter_mm").GetDouble());
        // The flute outline's largest r is 4, half the 8 mm diameter, so outline points are given
        // as radii.
        Assert.Equal(4, silhouette.GetProperty("flute").GetProperty("outline").EnumerateArray().Max(p => p.GetProperty("r").GetDouble()), 6);
    }

    [Fact]
    public async Task Cutter_RefusesADisagreeingTaperAnUnknownAptAndAMassItCannotEstimate()
    {
        int id = await NewProjectWithToolAsync("refusals");
        var taper = await web.Client.PutAsJsonAsync($"/api/Cutter/{id}/shaper-profile", new { aptType = "taper", diameter_mm = 10, alpha_deg = 30, rz_mm = 9 });
        Assert.Equal(HttpStatusCode.BadRequest, taper.StatusCode);
        // These taper values disagree with one another, and the refusal body says so in the text
        // does not agree.
        Assert.Contains("does not agree", await taper.Content.ReadAsStringAsync());
        var unknown = await web.Client.PutAsJsonAsync($"/api/Cutter/{id}/shaper-profile", new { aptType = "spoon", diameter_mm = 10 });
        // An aptType name the service does not know is also refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);

        // The new cutter has no material: there is no volume estimate to hold as a custom mass.
        var custom = await web.Client.PutAsJsonAsync($"/api/Cutter/{id}/general", new { shankMassAssignmentMode = "Custom" });
        Assert.Equal(HttpStatusCode.BadRequest, custom.StatusCode);
        Assert.Contains("estimate cannot be read", await custom.Content.ReadAsStringAsync());
        // Sending shankMass_g directly succeeds and switches the mode to Custom, which the
        // mode-only request could not do without an estimate.
        await web.PutAsync($"/api/Cutter/{id}/general", new { shankMass_g = 42.5 });
        var general = (await CutterOfAsync(id)).GetProperty("general");
        Assert.Equal("Custom", general.GetProperty("shankMassAssignmentMode").GetString());
        Assert.Equal(42.5, general.GetProperty("shankMass_g").GetDouble());
    }

    [Fact]
    public async Task FluteMaterial_LoadsFromANamedRootWithItsThermalWarningsAndAnEscapingPathIsRefused()
    {
        int id = await NewProjectWithToolAsync("material");
        var folder = web.ProjectFolder("material");
        // The material file gives a name, a density and a thermal conductivity, but no specific
        // heat.
        File.WriteAllText(Path.Combine(folder, "carbide.CutterMaterial"),
            "<CutterMaterial><Name>K20 carbide</Name><Density_kg_m3>14500</Density_kg_m3><ThermalConductivity_W_mK>80</ThermalConductivity_W_mK></CutterMaterial>");

        // The file is found by a named root plus a path relative to that root.
        var loaded = await web.PostAsync($"/api/Cutter/{id}/flute-material/load", new { rootName = "ProjectDirectory", relFile = "carbide.CutterMaterial" });
        Assert.Equal("K20 carbide", loaded.GetProperty("fluteMaterial").GetProperty("name").GetString());
        // Loading a flute material also sets the shank material to it.
        Assert.Equal("K20 carbide", loaded.GetProperty("shankMaterial").GetProperty("name").GetString());
        var messages = loaded.GetProperty("messages").EnumerateArray().Select(m => m.ToString()).ToList();
        // The messages warn about the missing SpecificHeat_J_kgK and the missing wear curve, but
        // the load still goes through.
        Assert.Contains(messages, m => m.Contains("SpecificHeat_J_kgK"));
        Assert.Contains(messages, m => m.Contains("wear curve"));
        // Once a density is known, the shank mass is positive.
        Assert.True(loaded.GetProperty("general").GetProperty("shankMass_g").GetDouble() > 0);

        // A path that climbs out of the root is a 400, while a path inside the root that names no
        // file is a 404.
        var escaping = await web.Client.PostAsJsonAsync($"/api/Cutter/{id}/flute-material/load", new { rootName = "ProjectDirectory", relFile = "../../../outside.CutterMaterial" });
        Assert.Equal(HttpStatusCode.BadRequest, escaping.StatusCode);
        var missing = await web.Client.PostAsJsonAsync($"/api/Cutter/{id}/flute-material/load", new { rootName = "ProjectDirectory", relFile = "none.CutterMaterial" });
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task Holders_ACylindroidAndAFreeformHolderAreSetNamedAndShowInTheSilhouette()
    {
        int id = await NewProjectWithToolAsync("holder");
        var set = await web.PostAsync($"/api/ToolHouse/SetHolderType?toolId={id}&holderType=cylindroid");
        // The query value cylindroid comes back as the type name CylindroidHolder.
        Assert.Equal("CylindroidHolder", set.GetProperty("holderType").GetString());
        await web.PostAsync($"/api/CylindroidHolder/SetName?toolId={id}&name=HSK63");
        var holder = await web.PostAsync($"/api/CylindroidHolder/Get?toolId={id}&sessionKey=s1");
        Assert.Equal("HSK63", holder.GetProperty("name").GetString());
        // The sessionKey s1 becomes the prefix of the returned cylindroid key.
        Assert.Equal("s1-HolderCylindroid", holder.GetProperty("cylindroidKey").GetString());
        var silhouette = (await web.GetJsonAsync("/api/ToolHouse/silhouettes")).EnumerateArray().Single();
        Assert.Equal("CylindroidHolder", silhouette.GetProperty("holderType").GetString());
        // In the silhouette, the gauge Z lies above the exposed height.
        Assert.True(silhouette.GetProperty("gaugeZ_mm").GetDouble() > silhouette.GetProperty("exposedHeight_mm").GetDouble());

        var wrongKind = await web.Client.PostAsync($"/api/FreeformHolder/Get?toolId={id}", null);
        // FreeformHolder routes refuse a tool whose holder is cylindroid.
        Assert.Equal(HttpStatusCode.BadRequest, wrongKind.StatusCode);
        await web.PostAsync($"/api/ToolHouse/SetHolderType?toolId={id}&holderType=freeform");
        var created = await web.Client.PostAsync($"/api/FreeformHolder/CreateGeometry?toolId={id}&geometryKey=g1&geometryType=Box3d", null);
        // CreateGeometry answers with the geometry key as plain text.
        Assert.Equal("g1", await created.Content.ReadAsStringAsync());
        var freeform = await web.PostAsync($"/api/FreeformHolder/Get?toolId={id}");
        Assert.Equal("Box3d", freeform.GetProperty("geomKind").GetString());
        // GetHolder reports the new holder type after the switch to freeform.
        Assert.Equal("FreeformHolder", (await web.GetJsonAsync($"/api/ToolHouse/GetHolder?toolId={id}")).GetProperty("holderType").GetString());
    }

    [Fact]
    public async Task ToolView_OpensOnACanvasAndTakesTheSelectedToolAndItsFlags()
    {
        int id = await NewProjectWithToolAsync("view");
        var noCanvas = await web.Client.PostAsync("/api/mech/tool-house-display/initialize/nobody", null);
        // A connection id with no open canvas gives 404.
        Assert.Equal(HttpStatusCode.NotFound, noCanvas.StatusCode);

        // The hub connection's id is the canvas id the display routes take, and await using closes
        // the connection when the test ends.
        await using var hub = await web.CanvasAsync();
        string cid = hub.ConnectionId!;

        var view = await web.PostAsync($"/api/mech/tool-house-display/initialize/{cid}");
        Assert.True(view.GetProperty("showCutter").GetBoolean());
        Assert.Equal("CYLINDERS", view.GetProperty("cutterShapeMode").GetString());
        // select-tool reports applied as true for a new selection and false when the same tool is
        // already selected.
        Assert.True((await web.PostAsync($"/api/mech/tool-house-display/select-tool/{cid}", id)).GetProperty("applied").GetBoolean());
        Assert.False((await web.PostAsync($"/api/mech/tool-house-display/select-tool/{cid}", id)).GetProperty("applied").GetBoolean());
        await web.PostAsync($"/api/mech/tool-house-display/show-holder/{cid}", false);
        await web.PostAsync($"/api/mech/tool-house-display/holder-rendering-mode/{cid}", "Wire");
        // Wire is accepted as a holder rendering mode, but Sketch is refused with 400 as a cutter
        // shape mode.
        var badMode = await web.Client.PostAsJsonAsync($"/api/mech/tool-house-display/cutter-shape-mode/{cid}", "Sketch");
        Assert.Equal(HttpStatusCode.BadRequest, badMode.StatusCode);
    }
}
