using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace HiNC.Tests;

/// <summary>The 3D canvas, STL preview, geometry objects and transformers, as a user drives them.</summary>
[Collection(WebServiceCollection.Name)]
public class GeometryTests(WebServiceFixture web)
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    private async Task<JsonElement> PostAsync(string route, object? body = null)
        => await BodyAsync("POST " + route, await web.Client.PostAsJsonAsync(route, body ?? new { }));

    private async Task<JsonElement> GetAsync(string route) => await BodyAsync("GET " + route, await web.Client.GetAsync(route));

    /// <summary>The answer's body: JSON as it is, a plain-text answer (a key, a type name) as a JSON string.</summary>
    private static async Task<JsonElement> BodyAsync(string request, HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{request}: {(int)response.StatusCode} {text}");
        if (text.Length == 0)
            return default;
        return response.Content.Headers.ContentType?.MediaType == "application/json"
            ? JsonDocument.Parse(text).RootElement.Clone()
            : JsonSerializer.SerializeToElement(text);
    }

    private async Task<string> NewAsync(string route) => (await PostAsync(route)).GetString()!;

    private async Task<string> NewProjectAsync(string name)
    {
        await PostAsync("/api/Project/new", new { relativePath = $"Projects/{name}/{name}.hincproj" });
        return Path.Combine(web.AdminDirectory, "Projects", name);
    }

    /// <summary>A canvas started with the gzip frames; gives the connection and its id.</summary>
    private async Task<(HubConnection Hub, string Id)> CanvasAsync()
    {
        var hub = await web.ConnectAsync("/renderingHub");
        var initialized = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        hub.On<string>("CanvasInitialized", id => initialized.TrySetResult(id));
        await hub.InvokeAsync("InitializeCanvas", 32, 16);
        return (hub, await initialized.Task.WaitAsync(Wait));
    }

    private static string AsciiStl(params double[][] tris)
    {
        var text = new StringBuilder("solid t\n");
        foreach (var t in tris)
            text.Append(FormattableString.Invariant(
                $"facet normal 0 0 1\nouter loop\nvertex {t[0]} {t[1]} {t[2]}\nvertex {t[3]} {t[4]} {t[5]}\nvertex {t[6]} {t[7]} {t[8]}\nendloop\nendfacet\n"));
        return text.Append("endsolid t\n").ToString();
    }

    private static byte[] BinaryStl(params double[][] tris)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(new byte[80]);
        writer.Write((uint)tris.Length);
        foreach (var t in tris)
        {
            writer.Write(new byte[12]);
            foreach (var v in t)
                writer.Write((float)v);
            writer.Write((ushort)0);
        }
        writer.Flush();
        return stream.ToArray();
    }

    private static float[] BinaryVertices(byte[] stl)
    {
        int count = BitConverter.ToInt32(stl, 80);
        var values = new List<float>();
        for (int i = 0; i < count; i++)
            for (int k = 0; k < 9; k++)
                values.Add(BitConverter.ToSingle(stl, 84 + i * 50 + 12 + k * 4));
        return values.ToArray();
    }

    [Fact]
    public async Task Canvas_IsInitializedSendsFramesFollowsInputAndSnapshotsABmp()
    {
        await using var hub = await web.ConnectAsync("/renderingHub");
        var initialized = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var frames = System.Threading.Channels.Channel.CreateUnbounded<(string Format, byte[] Data, int W, int H, long Id)>();
        hub.On<string>("CanvasInitialized", id => initialized.TrySetResult(id));
        hub.On<string, byte[], int, int, long>("ImageUpdateV2", (format, data, w, h, id) => frames.Writer.TryWrite((format, data, w, h, id)));

        await hub.InvokeAsync("InitializeCanvasV2", 40, 30, "jpeg,ack");
        Assert.False(string.IsNullOrEmpty(await initialized.Task.WaitAsync(Wait)));
        var first = await frames.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        Assert.Equal(("jpeg", 40, 30), (first.Format, first.W, first.H));
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, first.Data[..2]);

        // Acknowledged, the next frame may follow: a rotation changes the view and so the frame.
        await hub.InvokeAsync("AckFrame", first.Id);
        await hub.InvokeAsync("Rotate", 15.0, 5.0);
        var second = await frames.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        Assert.True(second.Id > first.Id);

        var bmp = await hub.InvokeAsync<byte[]>("Snapshot", 8, 4);
        Assert.Equal("BM", Encoding.ASCII.GetString(bmp, 0, 2));
        Assert.Equal(8, BitConverter.ToInt32(bmp, 18));
        Assert.Equal(54 + 8 * 4 * 4, bmp.Length);
    }

    [Fact]
    public async Task GzipCanvas_SendsBackgroundPixelsAfterAResize()
    {
        var (hub, _) = await CanvasAsync();
        await using var _hub = hub;
        var frames = System.Threading.Channels.Channel.CreateUnbounded<(byte[] Data, int Length, int W, int H)>();
        hub.On<byte[], int, int, int>("ImageUpdate", (data, length, w, h) => frames.Writer.TryWrite((data, length, w, h)));

        await hub.InvokeAsync("HandleResize", 6, 5);
        (byte[] Data, int Length, int W, int H) frame;
        do frame = await frames.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        while (frame.W != 6);
        using var gzip = new GZipStream(new MemoryStream(frame.Data), CompressionMode.Decompress);
        using var pixels = new MemoryStream();
        gzip.CopyTo(pixels);
        Assert.Equal(6 * 5 * 4, frame.Length);
        // The stand-in renderer's frame is the service's background colour (0.1, 0.1, 0.5), as opaque RGBA.
        Assert.All(pixels.ToArray().Chunk(4), p => Assert.Equal(new byte[] { 26, 26, 128, 255 }, p));
    }

    [Fact]
    public async Task StlPreview_ShowsAsciiAndBinaryFilesAndSavesAnAppliedTranslation()
    {
        var project = await NewProjectAsync("preview");
        Directory.CreateDirectory(Path.Combine(project, "Geom"));
        File.WriteAllText(Path.Combine(project, "Geom", "a.stl"), AsciiStl([0, 0, 0, 1, 0, 0, 0, 2, 0], [0, 0, 0, 0, 2, 0, 0, 0, 3]));
        var binaryFile = Path.Combine(project, "Geom", "b.stl");
        File.WriteAllBytes(binaryFile, BinaryStl([1, 1, 1, 4, 1, 1, 1, 5, 1]));
        var (hub, id) = await CanvasAsync();
        await using var _hub = hub;

        var ascii = await PostAsync($"/api/stl-preview/show/{id}", new { rootName = "ProjectDirectory", relFile = "Geom/a.stl" });
        Assert.Equal(2, ascii.GetProperty("triangleCount").GetInt32());
        var box = ascii.GetProperty("box3d");
        Assert.Equal(3, box.GetProperty("max").GetProperty("z").GetDouble());
        Assert.Equal(2, box.GetProperty("max").GetProperty("y").GetDouble());

        await PostAsync($"/api/stl-preview/set-coordinate/{id}", true);
        var binary = await PostAsync($"/api/stl-preview/show/{id}", new { rootName = "ProjectDirectory", relFile = "Geom/b.stl" });
        Assert.Equal(1, binary.GetProperty("triangleCount").GetInt32());
        Assert.Equal(4, binary.GetProperty("box3d").GetProperty("max").GetProperty("x").GetDouble());
        Assert.True(binary.GetProperty("showCoordinate").GetBoolean());

        // The preview's transform is an indexed GeneralTransform: its translation is edited, applied and saved.
        var transformKey = binary.GetProperty("transformKey").GetString();
        var translationKey = await NewAsync($"/api/GeneralTransform/IndexTranslation?generalTransformKey={transformKey}");
        await PostAsync($"/api/StaticTranslation/UpdateTrans?staticTranslationKey={translationKey}&x=10&y=0&z=-1");
        await PostAsync($"/api/stl-preview/apply-transform/{id}");
        await PostAsync($"/api/stl-preview/save/{id}");
        Assert.Equal(new float[] { 11, 1, 0, 14, 1, 0, 11, 5, 0 }, BinaryVertices(File.ReadAllBytes(binaryFile)));

        await PostAsync($"/api/stl-preview/clear/{id}");
        var afterClear = await web.Client.PostAsync($"/api/stl-preview/apply-transform/{id}", null);
        Assert.Equal(HttpStatusCode.NotFound, afterClear.StatusCode);

        // A disconnect removes the canvas's engine and releases its preview slot with it.
        var shown = await PostAsync($"/api/stl-preview/show/{id}", new { rootName = "ProjectDirectory", relFile = "Geom/a.stl" });
        var slotKey = shown.GetProperty("transformKey").GetString();
        await hub.StopAsync();
        var deadline = DateTime.UtcNow + Wait;
        while ((await web.Client.GetAsync($"/api/Index/GetType?key={slotKey}")).IsSuccessStatusCode && DateTime.UtcNow < deadline)
            await Task.Delay(50);
        Assert.Equal(HttpStatusCode.NotFound, (await web.Client.GetAsync($"/api/Index/GetType?key={slotKey}")).StatusCode);
        var gone = await web.Client.PostAsJsonAsync($"/api/stl-preview/show/{id}", new { rootName = "ProjectDirectory", relFile = "Geom/a.stl" });
        Assert.Equal(HttpStatusCode.NotFound, gone.StatusCode);
    }

    [Fact]
    public async Task StlPreview_RefusesWithoutACanvasAndAFileOutsideTheRoot()
    {
        await NewProjectAsync("previewrefusal");
        var noCanvas = await web.Client.PostAsJsonAsync("/api/stl-preview/show/none", new { rootName = "ProjectDirectory", relFile = "a.stl" });
        Assert.Equal(HttpStatusCode.NotFound, noCanvas.StatusCode);

        var (hub, id) = await CanvasAsync();
        await using var _hub = hub;
        var escape = await web.Client.PostAsJsonAsync($"/api/stl-preview/show/{id}", new { rootName = "ProjectDirectory", relFile = "../../../x.stl" });
        Assert.Equal(HttpStatusCode.BadRequest, escape.StatusCode);
        var missing = await web.Client.PostAsJsonAsync($"/api/stl-preview/show/{id}", new { rootName = "ProjectDirectory", relFile = "Geom/none.stl" });
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task StlFile_TakesASourceInTheProjectAndReportsItsMesh()
    {
        var project = await NewProjectAsync("stlfile");
        File.WriteAllText(Path.Combine(project, "part.stl"), AsciiStl([0, 0, 0, 5, 0, 0, 0, 6, 7]));
        var key = await NewAsync("/api/StlFile/New");

        var source = await PostAsync("/api/StlFile/UpdateSource", new { stlFileKey = key, rootName = "ProjectDirectory", relFile = "part.stl" });
        Assert.Equal("part.stl", source.GetProperty("file").GetString());
        var info = await GetAsync($"/api/StlFile/GetInfo?stlFileKey={key}");
        Assert.Equal(1, info.GetProperty("triangleCount").GetInt32());
        Assert.Equal(7, info.GetProperty("geometry").GetProperty("max").GetProperty("z").GetDouble());
        Assert.Equal("part.stl", (await GetAsync($"/api/StlFile/Get?stlFileKey={key}")).GetProperty("sourceFile").GetString());
    }

    [Fact]
    public async Task StlFile_WhoseFileIsGoneReportsTheReasonAndABadFileKeepsTheOldSource()
    {
        var project = await NewProjectAsync("stlgone");
        File.WriteAllText(Path.Combine(project, "bad.stl"), "solid x\nvertex 1 2\nendsolid x\n");
        var key = await NewAsync($"/api/StlFile/NewWithPath?sourceFile=gone.stl&baseDirectory={Uri.EscapeDataString(project)}");

        var info = await GetAsync($"/api/StlFile/GetInfo?stlFileKey={key}");
        Assert.False(info.GetProperty("hasMesh").GetBoolean());
        Assert.Equal("StlReleasedFileGone", info.GetProperty("loadFailure").GetProperty("reason").GetString());
        Assert.DoesNotContain(web.AdminDirectory, info.GetProperty("loadFailure").GetProperty("detail").GetString());

        var bad = await web.Client.PostAsJsonAsync("/api/StlFile/UpdateSource", new { stlFileKey = key, rootName = "ProjectDirectory", relFile = "bad.stl" });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Equal("StlFileLoadFailed", (await bad.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("messageId").GetString());
        Assert.Equal("gone.stl", (await GetAsync($"/api/StlFile/Get?stlFileKey={key}")).GetProperty("sourceFile").GetString());
    }

    [Fact]
    public async Task CubeTreeFile_FromOutsideTheProjectIsCopiedIntoItsGeomFolder()
    {
        var project = await NewProjectAsync("cubetree");
        var shared = Directory.CreateDirectory(Path.Combine(web.AdminDirectory, "Shared")).FullName;
        File.WriteAllText(Path.Combine(shared, "part.cbtr"), "cube tree one");
        var key = await NewAsync("/api/CubeTreeFile/New");

        var copied = await PostAsync("/api/CubeTreeFile/UpdateSource", new { cubeTreeFileKey = key, rootName = "AdminDirectory", relFile = "Shared/part.cbtr" });
        Assert.Equal("Geom/part.cbtr", copied.GetProperty("path").GetString());
        Assert.Equal("cube tree one", File.ReadAllText(Path.Combine(project, "Geom", "part.cbtr")));
        Assert.Equal("Geom/part.cbtr", (await GetAsync($"/api/CubeTreeFile/Get?cubeTreeFileKey={key}")).GetProperty("sourceFile").GetString());
    }

    [Fact]
    public async Task CubeTreeFile_CopyKeepsAnIdenticalCopyAndNamesADifferentOneAnew()
    {
        var project = await NewProjectAsync("cubetreecopies");
        var shared = Directory.CreateDirectory(Path.Combine(web.AdminDirectory, "Shared2")).FullName;
        File.WriteAllText(Path.Combine(shared, "part.cbtr"), "same");
        Directory.CreateDirectory(Path.Combine(project, "Geom"));
        File.WriteAllText(Path.Combine(project, "Geom", "part.cbtr"), "same");
        var key = await NewAsync("/api/CubeTreeFile/New");
        var request = new { cubeTreeFileKey = key, rootName = "AdminDirectory", relFile = "Shared2/part.cbtr" };

        Assert.Equal("Geom/part.cbtr", (await PostAsync("/api/CubeTreeFile/UpdateSource", request)).GetProperty("path").GetString());
        File.WriteAllText(Path.Combine(shared, "part.cbtr"), "changed");
        Assert.Equal("Geom/part_1.cbtr", (await PostAsync("/api/CubeTreeFile/UpdateSource", request)).GetProperty("path").GetString());
        Assert.Equal("same", File.ReadAllText(Path.Combine(project, "Geom", "part.cbtr")));

        var inProject = await PostAsync("/api/CubeTreeFile/UpdateSource", new { cubeTreeFileKey = key, rootName = "ProjectDirectory", relFile = "Geom/part.cbtr" });
        Assert.Equal("Geom/part.cbtr", inProject.GetProperty("path").GetString());
        var escape = await web.Client.PostAsJsonAsync("/api/CubeTreeFile/UpdateSource", new { cubeTreeFileKey = key, rootName = "ProjectDirectory", relFile = "../../../x.cbtr" });
        Assert.Equal(HttpStatusCode.BadRequest, escape.StatusCode);
    }

    [Fact]
    public async Task SimpleGeometry_IsCreatedReadAndUpdated()
    {
        var box = await NewAsync("/api/Box3d/NewWithValue?minX=0&minY=0&minZ=0&maxX=1&maxY=2&maxZ=3");
        await PostAsync($"/api/Box3d/UpdateByCenterDimension?box3dKey={box}&centerX=10&centerY=0&centerZ=0&dimX=4&dimY=4&dimZ=4");
        var boxDto = (await GetAsync($"/api/Box3d/Get?box3dKey={box}")).GetProperty("box");
        Assert.Equal(8, boxDto.GetProperty("min").GetProperty("x").GetDouble());
        Assert.Equal(2, boxDto.GetProperty("max").GetProperty("z").GetDouble());

        var cylindroid = await NewAsync("/api/Cylindroid/New");
        Assert.Equal(3, (await GetAsync($"/api/Cylindroid/GetPairCount?cylindroidKey={cylindroid}")).GetInt32());
        await PostAsync($"/api/Cylindroid/UpdatePairAt?cylindroidKey={cylindroid}&index=1&z=40&r=-5");
        var pair = await GetAsync($"/api/Cylindroid/GetPairAt?cylindroidKey={cylindroid}&index=1");
        Assert.Equal((40.0, 0.0), (pair.GetProperty("z").GetDouble(), pair.GetProperty("r").GetDouble()));

        var cylinder = await NewAsync("/api/ExtendedCylinder/New?fullLength=80");
        await PostAsync($"/api/ExtendedCylinder/UpdateFullLength?extendedCylinderKey={cylinder}&fullLength=120");
        Assert.Equal(120, (await GetAsync($"/api/ExtendedCylinder/GetFullLength?extendedCylinderKey={cylinder}")).GetDouble());

        var combination = await NewAsync("/api/GeomCombination/New");
        var item = await NewAsync($"/api/GeomCombination/AddItem?geomCombinationKey={combination}&geometryType=Box3d");
        await PostAsync($"/api/GeomCombination/AddItem?geomCombinationKey={combination}&geometryType=Cylindroid");
        Assert.Equal("Box3d", (await GetAsync($"/api/GeomCombination/GetItemTypeAt?geomCombinationKey={combination}&index=0")).GetString());
        await PostAsync($"/api/GeomCombination/SetItemTransformAt?geomCombinationKey={combination}&index=0&transformerType=StaticTranslation");
        Assert.Equal("TransformationGeom", (await GetAsync($"/api/Index/GetType?key={item}")).GetString());
        Assert.Equal(2, (await GetAsync($"/api/GeomCombination/GetCount?geomCombinationKey={combination}")).GetInt32());

        var placed = await NewAsync("/api/TransformationGeom/New");
        await PostAsync($"/api/TransformationGeom/CreateGeom?transformationGeomKey={placed}&geometryType=Cylindroid");
        await PostAsync($"/api/TransformationGeom/CreateTransformer?transformationGeomKey={placed}&transformerType=DynamicRotation");
        var placedDto = await GetAsync($"/api/TransformationGeom/Get?transformationGeomKey={placed}");
        Assert.Equal("Cylindroid", placedDto.GetProperty("geomType").GetString());
        Assert.Equal("DynamicRotation", placedDto.GetProperty("transformerType").GetString());
    }

    [Fact]
    public async Task GeometryEdits_RefuseWhatTheShapeCannotTake()
    {
        var cylindroid = await NewAsync("/api/Cylindroid/New");
        await PostAsync($"/api/Cylindroid/RemovePairAt?cylindroidKey={cylindroid}&index=0");
        var tooFew = await web.Client.PostAsync($"/api/Cylindroid/RemovePairAt?cylindroidKey={cylindroid}&index=0", null);
        Assert.Equal(HttpStatusCode.BadRequest, tooFew.StatusCode);

        var cylinder = await NewAsync("/api/ExtendedCylinder/New");
        var belowStart = await web.Client.PostAsync($"/api/ExtendedCylinder/UpdateFullLength?extendedCylinderKey={cylinder}&fullLength=-1", null);
        Assert.Equal(HttpStatusCode.BadRequest, belowStart.StatusCode);

        var placed = await NewAsync("/api/TransformationGeom/New");
        var nothingToPlace = await web.Client.PostAsync($"/api/TransformationGeom/SetGeomTransform?transformationGeomKey={placed}&transformerType=StaticRotation", null);
        Assert.Equal(HttpStatusCode.Conflict, nothingToPlace.StatusCode);
        var unknown = await web.Client.PostAsync($"/api/TransformationGeom/SetGeomTransform?transformationGeomKey={placed}&transformerType=Warp", null);
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);

        var wrongKind = await web.Client.GetAsync($"/api/Box3d/Get?box3dKey={cylindroid}");
        Assert.Equal(HttpStatusCode.Conflict, wrongKind.StatusCode);
        var none = await web.Client.GetAsync("/api/Box3d/Get?box3dKey=nothing-here");
        Assert.Equal(HttpStatusCode.NotFound, none.StatusCode);
    }

    [Fact]
    public async Task Transformers_AreCreatedReadAndUpdated()
    {
        var translation = await NewAsync("/api/StaticTranslation/NewWithValue?x=1&y=2&z=3");
        await PostAsync($"/api/StaticTranslation/UpdateTrans?staticTranslationKey={translation}&x=4&y=5&z=6");
        Assert.Equal(6, (await GetAsync($"/api/StaticTranslation/Get?staticTranslationKey={translation}")).GetProperty("z").GetDouble());

        var rotation = await NewAsync("/api/StaticRotation/NewWithValue?axisX=0&axisY=0&axisZ=2&angleDeg=30");
        await PostAsync($"/api/StaticRotation/NormalizeAxis?staticRotationKey={rotation}");
        await PostAsync($"/api/StaticRotation/UpdateAngle?staticRotationKey={rotation}&angle_deg=45");
        var rotationDto = await GetAsync($"/api/StaticRotation/Get?staticRotationKey={rotation}");
        Assert.Equal((45.0, 1.0), (rotationDto.GetProperty("angle_deg").GetDouble(), rotationDto.GetProperty("axis").GetProperty("z").GetDouble()));

        var dynamicTranslation = await NewAsync("/api/DynamicTranslation/NewWithValue?axisX=1&axisY=0&axisZ=0&step=2");
        await PostAsync($"/api/DynamicTranslation/UpdateStep?dynamicTranslationKey={dynamicTranslation}&step=7.5");
        Assert.Equal(7.5, (await GetAsync($"/api/DynamicTranslation/Get?dynamicTranslationKey={dynamicTranslation}")).GetProperty("step").GetDouble());

        var dynamicRotation = await NewAsync("/api/DynamicRotation/NewWithValue?angleDeg=10&pivotX=5");
        await PostAsync($"/api/DynamicRotation/UpdatePivot?dynamicRotationKey={dynamicRotation}&x=1&y=2&z=3");
        var dynamicRotationDto = await GetAsync($"/api/DynamicRotation/Get?dynamicRotationKey={dynamicRotation}");
        Assert.Equal((10.0, 2.0), (dynamicRotationDto.GetProperty("angle_deg").GetDouble(), dynamicRotationDto.GetProperty("pivot").GetProperty("y").GetDouble()));

        var general = await NewAsync($"/api/GeneralTransform/NewWithKey?scale=2&staticRotationKey={rotation}&staticTranslationKey={translation}");
        await PostAsync($"/api/GeneralTransform/UpdateScale?generalTransformKey={general}&scale=3");
        var generalDto = await GetAsync($"/api/GeneralTransform/Get?generalTransformKey={general}");
        Assert.Equal((3.0, 4.0), (generalDto.GetProperty("scale").GetDouble(), generalDto.GetProperty("translation").GetProperty("x").GetDouble()));

        var freeform = await NewAsync("/api/StaticFreeform/New");
        var matrix = new double[] { 2, 0, 0, 1, 0, 2, 0, 0, 0, 0, 2, 0, 0, 0, 0, 1 };
        await PostAsync($"/api/StaticFreeform/Update?staticFreeformKey={freeform}", matrix);
        Assert.Equal(matrix, (await GetAsync($"/api/StaticFreeform/Get?staticFreeformKey={freeform}")).GetProperty("mat").EnumerateArray().Select(v => v.GetDouble()));
        var inverse = await PostAsync($"/api/StaticFreeform/InvertMat?staticFreeformKey={freeform}");
        Assert.Equal(new double[] { 0.5, 0, 0, -0.5 }, inverse.EnumerateArray().Take(4).Select(v => v.GetDouble()));

        var none = await NewAsync("/api/NoTransform/New");
        Assert.Equal("NoTransform", (await GetAsync($"/api/NoTransform/Get?noTransformKey={none}")).GetProperty("kind").GetString());
    }

    [Fact]
    public async Task GeneralTransform_KeepsCopiesOfTheGivenPartsAndAFreeformRefusesAShortMatrixAndASingularInverse()
    {
        var translation = await NewAsync("/api/StaticTranslation/NewWithValue?x=1");
        var general = await NewAsync($"/api/GeneralTransform/NewWithKey?staticTranslationKey={translation}");
        await PostAsync($"/api/StaticTranslation/UpdateTrans?staticTranslationKey={translation}&x=9&y=0&z=0");
        var part = await NewAsync($"/api/GeneralTransform/IndexTranslation?generalTransformKey={general}");
        Assert.Equal(1, (await GetAsync($"/api/StaticTranslation/Get?staticTranslationKey={part}")).GetProperty("x").GetDouble());

        var freeform = await NewAsync("/api/StaticFreeform/New");
        var shortMatrix = await web.Client.PostAsJsonAsync($"/api/StaticFreeform/Update?staticFreeformKey={freeform}", new double[] { 1, 2, 3 });
        Assert.Equal(HttpStatusCode.BadRequest, shortMatrix.StatusCode);
        await PostAsync($"/api/StaticFreeform/Update?staticFreeformKey={freeform}", new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1 });
        var singular = await web.Client.PostAsync($"/api/StaticFreeform/InvertMat?staticFreeformKey={freeform}", null);
        Assert.Equal(HttpStatusCode.BadRequest, singular.StatusCode);
        Assert.Equal("Matrix is not invertible", await singular.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Index_ReadsTypesAliasesAndRemovesAKeyThatACleanupRegistrationHolds()
    {
        var box = await NewAsync("/api/Box3d/NewWithValue?maxX=7");
        await using var cleanup = await web.ConnectAsync("/cleanupHub");
        await cleanup.InvokeAsync("Add", box, (string?)null);

        Assert.Equal("Box3d", (await GetAsync($"/api/Index/GetType?key={box}")).GetString());
        Assert.Equal(7, (await GetAsync($"/api/Index/Get?key={box}")).GetProperty("box").GetProperty("max").GetProperty("x").GetDouble());
        var alias = "alias-" + box;
        Assert.Equal(alias, (await PostAsync($"/api/Index/Alias?sourceKey={box}&aliasKey={alias}")).GetString());
        var again = await web.Client.PostAsync($"/api/Index/Alias?sourceKey={box}&aliasKey={alias}", null);
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);

        await PostAsync($"/api/Index/Remove?key={box}");
        Assert.Equal(HttpStatusCode.NotFound, (await web.Client.GetAsync($"/api/Index/GetType?key={box}")).StatusCode);
        Assert.Equal("Box3d", (await GetAsync($"/api/Index/GetType?key={alias}")).GetString());
    }
}
