/*
 * Drives the equipment topology editor and the setup view of a running web service over HTTP,
 * starting each test from a fresh project loaded with the six-anchor, five-branch machine tool
 * below. Each test reads the graph, changes it through the owner-scoped routes and reads it again
 * to see the change. Anchors and branches are always found by the GUIDs the service hands out,
 * looked up first by name or by end anchor. Every test makes its own project, because all tests
 * share one service and each new project replaces the open one, so no test depends on another's
 * state.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace HiNC.Tests;

/// <summary>The equipment topology editor (api/mech/equipment-topology) and the setup view (api/mech/equipment-setup-display).</summary>
[Collection(WebServiceCollection.Name)]
public class TopologyTests(WebServiceFixture web)
{
    /// <summary>
    /// Routes for the editor are owner-scoped, as in {Topo}/machine-tool/…; role and error-term
    /// routes put the owner after "roles".
    /// </summary>
    private const string Topo = "/api/mech/equipment-topology";

    /// <summary>
    /// A small machine tool's file: Base → X (AxisX) → Table (TableMount), and Base → Z (AxisZ) → Head (Spindle) → ToolMount.
    /// </summary>
    private const string Machine = """
        <GeneralXyzabcMachineTool>
          <Anchors>
            <Anchor Name="Base" /><Anchor Name="X" /><Anchor Name="Table" /><Anchor Name="Z" /><Anchor Name="Head" /><Anchor Name="ToolMount" />
          </Anchors>
          <Branches>
            <Branch From="0" To="1" Name="AxisX"><DynamicTranslation><Axis>1,0,0</Axis><Step>0</Step></DynamicTranslation></Branch>
            <Branch From="1" To="2" />
            <Branch From="0" To="3" Name="AxisZ"><DynamicTranslation><Axis>0,0,1</Axis><Step>0</Step></DynamicTranslation></Branch>
            <Branch From="3" To="4" Name="Spindle"><DynamicRotation><Axis>0,0,1</Axis><Angle_deg>0</Angle_deg><Pivot>0,0,0</Pivot></DynamicRotation></Branch>
            <Branch From="4" To="5" />
          </Branches>
          <Roles TableMount="2" ToolMount="5" AxisX="0" AxisZ="2" Spindle="3" />
        </GeneralXyzabcMachineTool>
        """;

    /// <summary>A new project whose setup carries the machine tool of <see cref="Machine"/>, loaded from its file in the project folder.</summary>
    private async Task NewProjectWithMachineAsync()
    {
        // Eight hex digits of a new GUID keep project names apart across tests that share the one
        // service.
        var name = "topo" + Guid.NewGuid().ToString("N")[..8];
        // The file must be in the project folder before the load call below, which resolves
        // relFile against that folder.
        File.WriteAllText(Path.Combine(await web.NewProjectAsync(name), "machine.xml"), Machine);
        await web.PostAsync("/api/mech/machine-tool/load", new { rootName = "ProjectDirectory", relFile = "machine.xml" });
    }

    /// <summary>
    /// A JsonElement is a snapshot, so the graph is fetched again after every change that a test
    /// wants to observe.
    /// </summary>
    private async Task<JsonElement> GraphAsync() => await web.GetJsonAsync($"{Topo}/graph");

    /// <summary>
    /// Casting to JsonElement? makes FirstOrDefault yield null when no item has the GUID, so
    /// callers can Assert.Null on a deleted item.
    /// </summary>
    private static JsonElement? Find(JsonElement graph, string list, string guid) =>
        graph.GetProperty(list).EnumerateArray().Cast<JsonElement?>()
            .FirstOrDefault(item => item!.Value.GetProperty("guid").GetString() == guid);

    /// <summary>
    /// First throws when no item has the name, which fails the test at the lookup rather than at a
    /// later assertion.
    /// </summary>
    private static string GuidByName(JsonElement graph, string list, string name) =>
        graph.GetProperty(list).EnumerateArray().First(item => item.GetProperty("name").GetString() == name)
            .GetProperty("guid").GetString()!;

    [Fact]
    public async Task MachineToolGraph_ShowsAnchorsAndBranchesAddedRenamedAndDeleted()
    {
        await NewProjectWithMachineAsync();
        var graph = await GraphAsync();
        // Exactly one mechanism may be owned by "machine-tool", and it must be editable for the
        // routes below to apply.
        var mechanism = graph.GetProperty("mechanisms").EnumerateArray().Single(m => m.GetProperty("owner").GetString() == "machine-tool");
        Assert.True(mechanism.GetProperty("editable").GetBoolean());
        var baseGuid = GuidByName(graph, "anchors", "Base");
        Assert.Equal(baseGuid, graph.GetProperty("rootAnchorId").GetString());
        var axisX = graph.GetProperty("branches").EnumerateArray().Single(b => b.GetProperty("name").GetString() == "AxisX");
        // Roles="0" for AxisX points at branch 0 of the file, which is the branch named AxisX, so
        // its only role is AxisX.
        Assert.Equal(["AxisX"], axisX.GetProperty("roles").EnumerateArray().Select(r => r.GetString()));

        // Creating routes answer with the new item under "value"; the anchor starts unattached.
        var anchor = (await web.PostAsync($"{Topo}/machine-tool/anchor/new?name=Probe")).GetProperty("value");
        var anchorGuid = anchor.GetProperty("guid").GetString()!;
        // Fletch is the branch's start anchor and arrow its end, so this branch runs Base → Probe.
        var branch = (await web.PostAsync($"{Topo}/machine-tool/branch",
            new { fletchAnchorGuid = baseGuid, arrowAnchorGuid = anchorGuid })).GetProperty("value");
        var branchGuid = branch.GetProperty("guid").GetString()!;
        await web.PostAsync($"{Topo}/machine-tool/anchor/{anchorGuid}/rename", new { name = "Touch" });
        await web.PostAsync($"{Topo}/machine-tool/branch/{branchGuid}/rename", new { name = "ToTouch" });

        graph = await GraphAsync();
        Assert.Equal("Touch", Find(graph, "anchors", anchorGuid)!.Value.GetProperty("name").GetString());
        var added = Find(graph, "branches", branchGuid)!.Value;
        Assert.Equal("ToTouch", added.GetProperty("name").GetString());
        Assert.Equal(baseGuid, added.GetProperty("fletchAnchorGuid").GetString());
        Assert.Equal(anchorGuid, added.GetProperty("arrowAnchorGuid").GetString());
        Assert.Equal("machine-tool", added.GetProperty("owner").GetString());

        // SendAsync asserts a success status, so the delete must succeed before the graph is
        // checked.
        await web.SendAsync(HttpMethod.Delete, $"{Topo}/machine-tool/branch/{branchGuid}");
        Assert.Null(Find(await GraphAsync(), "branches", branchGuid));
        // The new anchor is made from Touch before Touch is deleted, to show what survives that
        // deletion.
        var extended = (await web.PostAsync($"{Topo}/machine-tool/anchor/extend-from/{anchorGuid}")).GetProperty("value");
        var deleted = await web.SendAsync(HttpMethod.Delete, $"{Topo}/machine-tool/anchor/{anchorGuid}");
        Assert.True(deleted.GetProperty("value").GetProperty("success").GetBoolean());
        graph = await GraphAsync();
        Assert.Null(Find(graph, "anchors", anchorGuid));
        Assert.NotNull(Find(graph, "anchors", extended.GetProperty("guid").GetString()!));
        // No remaining branch may start or end at the deleted anchor, even though the anchor
        // extended from it remains.
        Assert.DoesNotContain(graph.GetProperty("branches").EnumerateArray(),
            b => b.GetProperty("fletchAnchorGuid").GetString() == anchorGuid || b.GetProperty("arrowAnchorGuid").GetString() == anchorGuid);
    }

    [Fact]
    public async Task RoleBoundAndErrorTermAdded_ShowInRolesAndGraph_AndTheErrorTermIsRemovedAgain()
    {
        await NewProjectWithMachineAsync();
        var graph = await GraphAsync();
        var xGuid = GuidByName(graph, "anchors", "X");
        var axisXGuid = GuidByName(graph, "branches", "AxisX");

        // Binding TableMount to X moves it off Table; the answer lists every role of the owner
        // with its boundGuid.
        var bound = (await web.PostAsync($"{Topo}/roles/machine-tool/TableMount", new { guid = xGuid })).GetProperty("value");
        var tableMount = bound.GetProperty("roles").EnumerateArray().Single(r => r.GetProperty("key").GetString() == "TableMount");
        Assert.Equal(xGuid, tableMount.GetProperty("boundGuid").GetString());

        // The error-term name is the role name plus "err", e.g. AxisX gives "AxisXerr"; the answer
        // carries both the error-term branch and the branch that now holds the role.
        var added = (await web.PostAsync($"{Topo}/roles/machine-tool/AxisX/error-term")).GetProperty("value");
        Assert.Equal("AxisXerr", added.GetProperty("errorTerm").GetProperty("name").GetString());
        Assert.True(added.GetProperty("errorTerm").GetProperty("isErrorTerm").GetBoolean());
        var prefixGuid = added.GetProperty("branch").GetProperty("guid").GetString()!;
        graph = await GraphAsync();
        var errorTerm = Find(graph, "branches", added.GetProperty("errorTerm").GetProperty("guid").GetString()!)!.Value;
        Assert.True(errorTerm.GetProperty("isErrorTerm").GetBoolean());
        Assert.Equal(["AxisX"], Find(graph, "branches", prefixGuid)!.Value.GetProperty("roles").EnumerateArray().Select(r => r.GetString()));
        // Adding the error term replaces the original AxisX branch, so its GUID is no longer in
        // the graph.
        Assert.Null(Find(graph, "branches", axisXGuid));
        var roles = await web.GetJsonAsync($"{Topo}/roles/machine-tool");
        var axisX = roles.GetProperty("roles").EnumerateArray().Single(r => r.GetProperty("key").GetString() == "AxisX");
        Assert.Equal(errorTerm.GetProperty("guid").GetString(), axisX.GetProperty("errorTermBranchGuid").GetString());

        // Removing the error term joins the two branches into one with a new GUID, answered under
        // "value".
        var joined = (await web.SendAsync(HttpMethod.Delete, $"{Topo}/roles/machine-tool/AxisX/error-term")).GetProperty("value");
        graph = await GraphAsync();
        Assert.DoesNotContain(graph.GetProperty("branches").EnumerateArray(), b => b.GetProperty("isErrorTerm").GetBoolean());
        // The joined branch spans the same ends as the original AxisX, Base → X, and takes back
        // the AxisX role.
        Assert.Equal(GuidByName(graph, "anchors", "Base"), joined.GetProperty("fletchAnchorGuid").GetString());
        Assert.Equal(xGuid, joined.GetProperty("arrowAnchorGuid").GetString());
        Assert.Equal(["AxisX"], Find(graph, "branches", joined.GetProperty("guid").GetString()!)!.Value
            .GetProperty("roles").EnumerateArray().Select(r => r.GetString()));
    }

    [Fact]
    public async Task AnchorGeometryAndColour_ShowInTheGraphAndReadBack()
    {
        await NewProjectWithMachineAsync();
        var headGuid = GuidByName(await GraphAsync(), "anchors", "Head");
        // Head has no geometry in the file, so it starts without one.
        Assert.False((await web.GetJsonAsync($"{Topo}/machine-tool/anchor/{headGuid}/has-geom")).GetBoolean());

        await web.PostAsync($"{Topo}/machine-tool/anchor/{headGuid}/enable-geom");
        // %23 is the URL encoding of '#', so the colour sent is #ff8000.
        await web.PostAsync($"{Topo}/machine-tool/anchor/{headGuid}/rgb?rgb=%23ff8000");
        Assert.True((await web.GetJsonAsync($"{Topo}/machine-tool/anchor/{headGuid}/has-geom")).GetBoolean());
        Assert.Equal("#ff8000", (await web.GetJsonAsync($"{Topo}/machine-tool/anchor/{headGuid}/rgb")).GetProperty("rgb").GetString());
        Assert.True(Find(await GraphAsync(), "anchors", headGuid)!.Value.GetProperty("hasSolid").GetBoolean());

        // The key comes back as plain text, which SendAsync turns into a JSON string.
        var geomKey = (await web.PostAsync($"{Topo}/machine-tool/anchor/{headGuid}/create-geom?geometryType=StlFile")).GetProperty("value").GetString();
        Assert.False(string.IsNullOrEmpty(geomKey));
        await web.PostAsync($"{Topo}/machine-tool/anchor/{headGuid}/set-geom-transform?transformerType=StaticTranslation");
        // Read with GetStringAsync because the type name is plain text.
        Assert.Equal("TransformationGeom", await web.Client.GetStringAsync($"{Topo}/machine-tool/anchor/{headGuid}/geom-type"));
    }

    [Fact]
    public async Task BranchTransformerIndexedAndMoved_AndTheErrorTermSwitch()
    {
        await NewProjectWithMachineAsync();
        var graph = await GraphAsync();
        // The branch into Table has no name in the file, so it is found by its arrow anchor
        // instead.
        var toTable = graph.GetProperty("branches").EnumerateArray().Single(b =>
            b.GetProperty("arrowAnchorGuid").GetString() == GuidByName(graph, "anchors", "Table")).GetProperty("guid").GetString();
        var spindle = GuidByName(graph, "branches", "Spindle");

        // The raw client is used to read both the plain-text key and the status code.
        var key = await web.Client.PostAsync($"{Topo}/machine-tool/branch/{toTable}/index-transformer", null);
        var tableKey = await key.Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.OK, key.StatusCode);
        var spindleKey = await (await web.Client.PostAsync($"{Topo}/machine-tool/branch/{spindle}/index-transformer", null)).Content.ReadAsStringAsync();
        // One transformer goes on one branch only.
        await web.SendAsync(HttpMethod.Post, $"{Topo}/machine-tool/branch/{toTable}/update-transformer?transformerKey={spindleKey}", null, HttpStatusCode.Conflict);
        // The refusal holds in both directions: the table's key cannot go on the spindle either.
        await web.SendAsync(HttpMethod.Post, $"{Topo}/machine-tool/branch/{spindle}/update-transformer?transformerKey={tableKey}", null, HttpStatusCode.Conflict);
        // The table branch has no transformer in the file, and neither indexing nor the refused
        // update gave it one.
        Assert.Equal("NoTransform", Find(await GraphAsync(), "branches", toTable!)!.Value.GetProperty("transformerType").GetString());

        // A new project starts with error terms switched off.
        Assert.False((await web.GetJsonAsync($"{Topo}/error-terms")).GetBoolean());
        // The body is a bare JSON true; the answer echoes the new state under "enabled".
        var set = await web.SendAsync(HttpMethod.Put, $"{Topo}/error-terms", true);
        Assert.True(set.GetProperty("enabled").GetBoolean());
        Assert.True((await GraphAsync()).GetProperty("errorTermsEnabled").GetBoolean());
    }

    [Fact]
    public async Task Refusals_UnknownAnchorOwnerAndRole_RoleRulesAndErrorTermRules()
    {
        await NewProjectWithMachineAsync();
        var graph = await GraphAsync();
        // A fresh GUID matches no anchor or branch of the project.
        var unknown = Guid.NewGuid();
        var notFound = await web.SendAsync(HttpMethod.Post, $"{Topo}/machine-tool/anchor/{unknown}/rename", new { name = "x" }, HttpStatusCode.NotFound);
        Assert.Equal("AnchorNotFound", notFound.GetProperty("error").GetString());
        // Unknown anchors at both ends give the same 404 as an unknown anchor in a rename.
        await web.SendAsync(HttpMethod.Post, $"{Topo}/machine-tool/branch", new { fletchAnchorGuid = unknown.ToString(), arrowAnchorGuid = unknown.ToString() }, HttpStatusCode.NotFound);
        // Only "machine-tool" is a known owner here, so "lathe" is refused before any anchor is
        // made.
        Assert.Equal("UnknownOwner", (await web.SendAsync(HttpMethod.Post, $"{Topo}/lathe/anchor/new", null, HttpStatusCode.BadRequest)).GetProperty("error").GetString());
        // An unknown role name gives 404 whatever guid is sent.
        await web.SendAsync(HttpMethod.Post, $"{Topo}/roles/machine-tool/AxisQ", new { guid = "" }, HttpStatusCode.NotFound);

        // A linear axis takes a translation: the spindle's rotation is refused, and one element plays one role.
        var spindle = GuidByName(graph, "branches", "Spindle");
        await web.SendAsync(HttpMethod.Post, $"{Topo}/roles/machine-tool/AxisY", new { guid = spindle }, HttpStatusCode.Conflict);
        await web.SendAsync(HttpMethod.Post, $"{Topo}/roles/machine-tool/AxisA", new { guid = spindle }, HttpStatusCode.Conflict);

        // An error term: one per role, none between the spindle and the tool mount, none on an unbound role.
        await web.PostAsync($"{Topo}/roles/machine-tool/AxisZ/error-term");
        // AxisZ already has the error term added just above, so a second one is refused.
        await web.SendAsync(HttpMethod.Post, $"{Topo}/roles/machine-tool/AxisZ/error-term", null, HttpStatusCode.Conflict);
        // AxisY is not bound in the file, so it cannot take an error term.
        await web.SendAsync(HttpMethod.Post, $"{Topo}/roles/machine-tool/AxisY/error-term", null, HttpStatusCode.Conflict);
        // AxisX has no error term in this test, so there is nothing to remove.
        await web.SendAsync(HttpMethod.Delete, $"{Topo}/roles/machine-tool/AxisX/error-term", null, HttpStatusCode.Conflict);
        // The graph read at the start still holds this branch, since adding the AxisZ error term
        // splits only AxisZ, not Head → ToolMount.
        var toTool = graph.GetProperty("branches").EnumerateArray().Single(b =>
            b.GetProperty("arrowAnchorGuid").GetString() == GuidByName(graph, "anchors", "ToolMount")).GetProperty("guid").GetString();
        // Marking the Head → ToolMount branch as an error term is refused because it lies between
        // the spindle and the tool mount.
        await web.SendAsync(HttpMethod.Post, $"{Topo}/machine-tool/branch/{toTool}/error-term", new { value = true }, HttpStatusCode.Conflict);
    }

    [Fact]
    public async Task SetupView_IsInitializedOnACanvas_AndItsOptionsAreSet()
    {
        await NewProjectWithMachineAsync();
        const string Display = "/api/mech/equipment-setup-display";
        // No setup view exists for the id "nobody", so its options are not found.
        await web.SendAsync(HttpMethod.Get, $"{Display}/options/nobody", null, HttpStatusCode.NotFound);

        // await using disposes the connection, and with it the canvas, at the end of the test.
        await using var hub = await web.CanvasAsync();
        var cid = hub.ConnectionId!;
        // The setup view is bound to the canvas of this connection; the option routes below need
        // it.
        await web.PostAsync($"{Display}/initialize/{cid}");

        // The body is a bare JSON true, and the mode below a bare JSON string.
        await web.PostAsync($"{Display}/show-machine/{cid}", true);
        await web.PostAsync($"{Display}/fixture-rendering-mode/{cid}", "Wire");
        // "Sideways" is not a rendering mode, so the request is refused and the options keep their
        // values.
        await web.SendAsync(HttpMethod.Post, $"{Display}/ideal-geom-rendering-mode/{cid}", "Sideways", HttpStatusCode.BadRequest);
        var options = await web.GetJsonAsync($"{Display}/options/{cid}");
        Assert.True(options.GetProperty("showMachine").GetBoolean());
        Assert.Equal("Wire", options.GetProperty("fixtureRenderingMode").GetString());

        // The coordinate id route takes no canvas id, yet the value shows up in this canvas's
        // options.
        await web.PostAsync($"{Display}/controller-coordinate-id", "G55");
        Assert.Equal("G55", (await web.GetJsonAsync($"{Display}/controller-coordinate-id")).GetProperty("id").GetString());
        Assert.Equal("G55", (await web.GetJsonAsync($"{Display}/options/{cid}")).GetProperty("controllerCoordinateId").GetString());
    }
}
