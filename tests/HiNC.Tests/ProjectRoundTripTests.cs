/*
 * Builds a project through many API edits, then saves, closes and loads it, and checks that every
 * edit is still there. SaveCloseAndLoadAsync performs the save, close and load in that order for a
 * project named by the test. For the controller environment, the test stores the raw JSON it read
 * back before saving and compares it after loading, so it checks that values are kept without
 * fixing their exact format. Entities are found again after loading by owner and name rather than
 * by the GUIDs read earlier. A last part switches the controller brand to Heidenhain and makes a
 * second round trip for datum shifts.
 */
using System.Text.Json;
using Xunit;

namespace HiNC.Tests;

/// <summary>A project saved, closed and loaded back keeps what the API edited in it.</summary>
[Collection(WebServiceCollection.Name)]
public class ProjectRoundTripTests(WebServiceFixture web)
{
    /// <summary>
    /// Base route of the equipment topology API, used for the graph and for anchor, assembly and
    /// role edits.
    /// </summary>
    private const string Topo = "/api/mech/equipment-topology";

    /// <summary>
    /// Save must come before close, or the edits would not be in the file that load reads. The load
    /// path follows the pattern Projects/{name}/{name}.hincproj.
    /// </summary>
    private async Task SaveCloseAndLoadAsync(string name)
    {
        await web.PostAsync("/api/Project/save");
        await web.PostAsync("/api/Project/close");
        await web.PostAsync("/api/Project/load", new { relativePath = $"Projects/{name}/{name}.hincproj" });
    }

    /// <summary>
    /// Finds the guid of the single entry in the named graph list with the given owner and name. It
    /// throws if no entry matches or if several do.
    /// </summary>
    private static string GuidOf(JsonElement graph, string list, string owner, string name)
        => graph.GetProperty(list).EnumerateArray().Single(e => e.GetProperty("owner").GetString() == owner && e.GetProperty("name").GetString() == name)
            .GetProperty("guid").GetString()!;

    [Fact]
    public async Task ProjectSavedClosedAndLoaded_KeepsWhatTheApiEdited()
    {
        const string Name = "roundtrip";
        // The returned folder is used later to check that the picked STL was copied into the
        // project.
        var folder = await web.NewProjectAsync(Name);

        // 1. The Siemens controller's per-case tables.
        await web.PostAsync("/api/mech/soft-nc-runner/brand", new { brand = "Siemens" });
        // Sets r-parameter 7 to 2.5, tool 3 edge 1 offsets, and tool name ROUGH for tool 3. After
        // loading, each table must hold exactly one entry.
        await web.PutAsync("/api/mech/soft-nc-runner/r-parameters/7", new { value = 2.5 });
        await web.PutAsync("/api/mech/soft-nc-runner/siemens-tool-offsets/3/1", new { length1_mm = 120.5, radius_mm = 4 });
        await web.PutAsync("/api/mech/soft-nc-runner/tool-names/ROUGH", new { value = 3 });

        // 2. The NC environment.
        (string Route, object Value)[] environment = [("max-rotary-speed-abc", new[] { 10.0, 20, 30 }), ("shortest-rotary", true),
            ("deflection-transformation", true), ("stroke-limit-check", false), ("chip-stock-truncation", true),
            ("spindle-slowdown-feedback", true), ("rapid-cut-volume-threshold", 12.5)];
        // Holds the raw JSON read right after each PUT, in the same order as environment, for
        // comparison after the load.
        var environmentRead = new List<string>();
        foreach (var (route, value) in environment)
        {
            // The value is sent as the JSON body: an array, a bool or a number, depending on the
            // route.
            await web.PutAsync($"/api/Controller/{route}", value);
            environmentRead.Add((await web.GetJsonAsync($"/api/Controller/{route}")).GetRawText());
        }
        // The body is the JSON string "A". After loading, the answer is read as plain text and
        // must be exactly A.
        await web.PutAsync("/api/Controller/heidenhain-master-axis-char", "A");
        await web.PutAsync("/api/Controller/milling-tool-offset-table/4", new { idealHeight_mm = 80, axialWear_mm = 0.02, idealRadius_mm = 5, radialWear_mm = 0.01 });
        // z is x plus 2 in both datum rows: (1, 11, 13) and (2, 21, 23). The read-back loop relies
        // on this.
        await web.PutAsync("/api/Controller/heidenhain-datum-preset-table/1", new { index = 1, x = 11, y = 12, z = 13 });
        await web.PutAsync("/api/Controller/heidenhain-datum-shift-table/2", new { index = 2, x = 21, y = 22, z = 23 });

        // 3. The machine tool, the preset of the resource folder (its assembly's name, an anchor's solid and colour, an
        // error term) and the fixture (a new anchor, and on FixtureGeom the geometry of 7.: an STL picked from outside the project).
        await web.PostAsync("/api/mech/machine-tool/load", new { rootName = "ResourceDir", relFile = "MachineTool/ThreeAxisXyz.xml" });
        // The graph is read once, before the renames and new anchors. Its guids are used only for
        // edits made before the load.
        var graph = await web.GetJsonAsync($"{Topo}/graph");
        // Takes the assembly guid of the one mechanism owned by machine-tool.
        var machineAsmb = graph.GetProperty("mechanisms").EnumerateArray().Single(m => m.GetProperty("owner").GetString() == "machine-tool").GetProperty("asmbGuid").GetString();
        await web.PostAsync($"{Topo}/machine-tool/asmb/{machineAsmb}/rename", new { name = "Mill" });
        var tableGuid = GuidOf(graph, "anchors", "machine-tool", "Table");
        await web.PostAsync($"{Topo}/machine-tool/anchor/{tableGuid}/enable-geom");
        // %23 is an escaped #, so the colour stored is #ff8000, which is checked after loading.
        await web.PostAsync($"{Topo}/machine-tool/anchor/{tableGuid}/rgb?rgb=%23ff8000");
        // Adds an error term on role AxisX. After loading, it appears as the branch AxisXerr with
        // isErrorTerm true.
        await web.PostAsync($"{Topo}/roles/machine-tool/AxisX/error-term");
        await web.PostAsync($"{Topo}/fixture/anchor/new?name=Clamp");
        await web.PostAsync($"{Topo}/workpiece/anchor/new?name=Probe");
        // With WorkpieceRoot renamed and Probe added, the workpiece anchors are expected after
        // loading in the order WpBase, ProgramZero, Probe.
        await web.PostAsync($"{Topo}/workpiece/anchor/{GuidOf(graph, "anchors", "workpiece", "WorkpieceRoot")}/rename", new { name = "WpBase" });
        var fixtureGeom = GuidOf(graph, "anchors", "fixture", "FixtureGeom");
        await web.PostAsync($"{Topo}/fixture/anchor/{fixtureGeom}/enable-geom");
        // create-geom answers with the registry key of the new StlFile object, which UpdateSource
        // then uses.
        var stlKey = (await web.PostAsync($"{Topo}/fixture/anchor/{fixtureGeom}/create-geom?geometryType=StlFile")).GetProperty("value").GetString();
        var shared = Directory.CreateDirectory(Path.Combine(web.AdminDirectory, "SharedStl")).FullName;
        // A single-facet ASCII STL whose highest vertex has z 7, which the mesh check after
        // loading reads as max z.
        File.WriteAllText(Path.Combine(shared, "part.stl"), "solid p\nfacet normal 0 0 1\nouter loop\nvertex 0 0 0\nvertex 5 0 0\nvertex 0 6 7\nendloop\nendfacet\nendsolid p\n");
        // The file is picked from the admin folder, outside the project. The answer Geom/part.stl
        // is the project-relative path of the copy, and that copy is checked under folder/Geom
        // after loading.
        var picked = await web.PostAsync("/api/StlFile/UpdateSource", new { stlFileKey = stlKey, rootName = "AdminDirectory", relFile = "SharedStl/part.stl" });
        Assert.Equal("Geom/part.stl", picked.GetProperty("file").GetString());

        // 4. A cutter's upper beam of an extended cylinder; 5. a freeform holder's transformers.
        await web.PostAsync("/api/ToolHouse/Initialize");
        int tool = (await web.PostAsync("/api/ToolHouse/CreateTool")).GetProperty("toolId").GetInt32();
        // The new upper beam must be created with no messages.
        var beam = await web.PostAsync($"/api/Cutter/{tool}/upper-beam/create?kind=ExtendedCylinder");
        Assert.Empty(beam.GetProperty("messages").EnumerateArray());
        await web.PostAsync($"/api/ToolHouse/SetHolderType?toolId={tool}&holderType=freeform");
        // Creates StaticTranslations rt-Spindle with z 40 and rt-Cutter with z -12, and assigns
        // each to the freeform holder through UpdateGeomToSpindleTransformer or
        // UpdateGeomToCutterTransformer.
        foreach (var (side, z) in new[] { ("Spindle", 40), ("Cutter", -12) })
        {
            Assert.True((await web.Client.PostAsync($"/api/StaticTranslation/NewWithValue?key=rt-{side}&z={z}", null)).IsSuccessStatusCode);
            await web.PostAsync($"/api/FreeformHolder/UpdateGeomTo{side}Transformer?toolId={tool}&transformerKey=rt-{side}");
        }

        // 6. The charts' settings.
        await web.PutAsync("/api/execution/step-variables/DoubleFeed", new { body = "step.Feedrate_mmdmin * 2" });
        await web.PostAsync("/api/execution/color-guide", new { selectedKey = "DoubleFeed", floor = 100, ceiling = 900, ratioRgbFunc = "Grayscale" });
        await web.PostAsync("/api/execution/inspecting-key", new { inspectingKey = "DoubleFeed" });
        await web.PostAsync("/api/execution/strip-chart-item-config", new { inspectingKey = "DoubleFeed", vRangeMode = "Fixed", vRangeMin = 0, vRangeMax = 2000 });

        await SaveCloseAndLoadAsync(Name);

        // Single proves that exactly one r-parameter exists after the load, namely id 7 with value
        // 2.5.
        var parameter = (await web.GetJsonAsync("/api/mech/soft-nc-runner/r-parameters")).GetProperty("items").EnumerateArray().Single();
        Assert.Equal((7, 2.5), (parameter.GetProperty("id").GetInt32(), parameter.GetProperty("value").GetDouble()));
        var edge = (await web.GetJsonAsync("/api/mech/soft-nc-runner/siemens-tool-offsets")).GetProperty("items").EnumerateArray().Single();
        Assert.Equal((3, 1, 120.5, 4), (edge.GetProperty("tool").GetInt32(), edge.GetProperty("edge").GetInt32(), edge.GetProperty("length1_mm").GetDouble(), edge.GetProperty("radius_mm").GetDouble()));
        var toolName = (await web.GetJsonAsync("/api/mech/soft-nc-runner/tool-names")).GetProperty("items").EnumerateArray().Single();
        Assert.Equal(("ROUGH", 3), (toolName.GetProperty("name").GetString(), toolName.GetProperty("toolId").GetInt32()));

        // Each value read after loading must match, as raw JSON text, the one read before saving.
        for (int i = 0; i < environment.Length; i++)
            Assert.Equal(environmentRead[i], (await web.GetJsonAsync($"/api/Controller/{environment[i].Route}")).GetRawText());
        Assert.Equal("A", await web.Client.GetStringAsync("/api/Controller/heidenhain-master-axis-char"));
        Assert.Equal(0.02, (await web.GetJsonAsync("/api/Controller/milling-tool-offset-table")).GetProperty("4").GetProperty("axialWear_mm").GetDouble());
        foreach (var (table, index, x) in new[] { ("preset", 1, 11), ("shift", 2, 21) })
        {
            // Each datum table holds a single row, and its z must equal its x plus 2.
            var datum = (await web.GetJsonAsync($"/api/Controller/heidenhain-datum-{table}-table")).EnumerateArray().Single();
            Assert.Equal((index, x, x + 2), (datum.GetProperty("index").GetInt32(), datum.GetProperty("x").GetDouble(), datum.GetProperty("z").GetDouble()));
        }

        graph = await web.GetJsonAsync($"{Topo}/graph");
        Assert.Contains(graph.GetProperty("asmbs").EnumerateArray(), a => a.GetProperty("owner").GetString() == "machine-tool" && a.GetProperty("name").GetString() == "Mill");
        tableGuid = GuidOf(graph, "anchors", "machine-tool", "Table");
        Assert.Equal("#ff8000", (await web.GetJsonAsync($"{Topo}/machine-tool/anchor/{tableGuid}/rgb")).GetProperty("rgb").GetString());
        Assert.True(graph.GetProperty("branches").EnumerateArray().Single(b => b.GetProperty("name").GetString() == "AxisXerr").GetProperty("isErrorTerm").GetBoolean());
        Assert.Contains(graph.GetProperty("anchors").EnumerateArray(), a => a.GetProperty("owner").GetString() == "fixture" && a.GetProperty("name").GetString() == "Clamp");
        Assert.Equal(["WpBase", "ProgramZero", "Probe"], graph.GetProperty("anchors").EnumerateArray()
            .Where(a => a.GetProperty("owner").GetString() == "workpiece").Select(a => a.GetProperty("name").GetString()));
        fixtureGeom = GuidOf(graph, "anchors", "fixture", "FixtureGeom");
        Assert.Equal("StlFile", await web.Client.GetStringAsync($"{Topo}/fixture/anchor/{fixtureGeom}/geom-type"));
        Assert.True(File.Exists(Path.Combine(folder, "Geom", "part.stl")));
        // The geometry cache is refreshed before the mesh is read, through the key built from the
        // fixture anchor's guid.
        await web.PostAsync($"{Topo}/fixture/anchor/{fixtureGeom}/refresh-geom-cache");
        var mesh = await web.GetJsonAsync($"/api/StlFile/GetInfo?stlFileKey=equipment-topology.fixture.anchor.{fixtureGeom}.geom");
        Assert.Equal(7, mesh.GetProperty("geometry").GetProperty("max").GetProperty("z").GetDouble());

        // Opens the beam under session key rt, which names the cylinder object
        // rt-{tool}-UpperBeam.
        beam = await web.PostAsync($"/api/Cutter/{tool}/upper-beam?sessionKey=rt");
        Assert.Equal("ExtendedCylinder", beam.GetProperty("upperBeamKind").GetString());
        Assert.Empty(beam.GetProperty("messages").EnumerateArray());
        var cylinder = await web.GetJsonAsync($"/api/ExtendedCylinder/Get?extendedCylinderKey=rt-{tool}-UpperBeam");
        // The test sets neither value, so this compares against what the beam was given when it
        // was created, kept through save and load.
        Assert.Equal((50, 30), (cylinder.GetProperty("fullLength").GetDouble(), cylinder.GetProperty("beginZ").GetDouble()));
        // Opening the holder under session key h exposes its transformers as h-HolderGeomToSpindle
        // and h-HolderGeomToCutter.
        await web.PostAsync($"/api/FreeformHolder/Get?toolId={tool}&sessionKey=h");
        Assert.Equal(40, (await web.GetJsonAsync("/api/StaticTranslation/Get?staticTranslationKey=h-HolderGeomToSpindle")).GetProperty("z").GetDouble());
        Assert.Equal(-12, (await web.GetJsonAsync("/api/StaticTranslation/Get?staticTranslationKey=h-HolderGeomToCutter")).GetProperty("z").GetDouble());

        var guide = await web.GetJsonAsync("/api/execution/color-guide");
        Assert.Equal("DoubleFeed", guide.GetProperty("selectedKey").GetString());
        var rule = guide.GetProperty("rangeColorRule");
        Assert.Equal((100, 900, "Grayscale"), (rule.GetProperty("floor").GetDouble(), rule.GetProperty("ceiling").GetDouble(), rule.GetProperty("ratioRgbFunc").GetString()));
        var item = await web.GetJsonAsync("/api/execution/strip-chart-item-config");
        Assert.Equal(("DoubleFeed", "Fixed", 2000), (item.GetProperty("key").GetString(), item.GetProperty("vRangeMode").GetString(), item.GetProperty("vRangeMax").GetDouble()));

        // 1. The Heidenhain controller's datum shifts.
        await web.PostAsync("/api/mech/soft-nc-runner/brand", new { brand = "Heidenhain" });
        await web.PutAsync("/api/mech/soft-nc-runner/datums/shift/2", new { x = 1.5, y = -2, z = 3 });
        await SaveCloseAndLoadAsync(Name);
        var shift = (await web.GetJsonAsync("/api/mech/soft-nc-runner/datums")).GetProperty("shifts").EnumerateArray().Single();
        Assert.Equal((2, 1.5, -2, 3), (shift.GetProperty("index").GetInt32(), shift.GetProperty("x").GetDouble(), shift.GetProperty("y").GetDouble(), shift.GetProperty("z").GetDouble()));
    }
}
