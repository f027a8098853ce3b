/*
 * Drives the rendering hub over SignalR and the REST endpoints for STL preview, STL and cube-tree
 * file sources, geometry objects, transformers and the key index. Objects are created by "New"
 * routes that return a string key, which later calls pass back as a query parameter; NewAsync
 * reads that key. AsciiStl and BinaryStl write triangle lists in the two STL encodings, and
 * BinaryVertices reads the vertex floats back so a saved file can be compared. Waits on hub
 * messages and on the server removing state are capped by Wait.
 */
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
    /// <summary>
    /// Upper bound for each wait on a hub message or on a server-side removal.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    /// <summary>
    /// POSTs to a creating route and returns the JSON string it answers with, which is the new
    /// object's key.
    /// </summary>
    private async Task<string> NewAsync(string route) => (await web.PostAsync(route)).GetString()!;

    /// <summary>
    /// Each triangle is nine numbers, three vertices of x, y and z; the normal is always written as
    /// 0 0 1. Invariant formatting keeps decimal points as dots.
    /// </summary>
    private static string AsciiStl(params double[][] tris)
    {
        var text = new StringBuilder("solid t\n");
        foreach (var t in tris)
            text.Append(FormattableString.Invariant(
                $"facet normal 0 0 1\nouter loop\nvertex {t[0]} {t[1]} {t[2]}\nvertex {t[3]} {t[4]} {t[5]}\nvertex {t[6]} {t[7]} {t[8]}\nendloop\nendfacet\n"));
        return text.Append("endsolid t\n").ToString();
    }

    /// <summary>
    /// Binary STL layout: an 80-byte zeroed header, a uint32 triangle count, then per triangle a
    /// zeroed 12-byte normal, nine float32 values and a uint16 attribute, 50 bytes each.
    /// BinaryWriter writes these little-endian.
    /// </summary>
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

    /// <summary>
    /// Reads the count at offset 80 and skips each triangle's normal, so value k of triangle i is
    /// at 84 + 50i + 12 + 4k; triangle 0's first vertex starts at 96.
    /// </summary>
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
        // Continuations run asynchronously so the awaiting test code does not run inside the hub's
        // message callback.
        var initialized = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The unbounded channel keeps every frame in arrival order for the reads below.
        var frames = System.Threading.Channels.Channel.CreateUnbounded<(string Format, byte[] Data, int W, int H, long Id)>();
        hub.On<string>("CanvasInitialized", id => initialized.TrySetResult(id));
        hub.On<string, byte[], int, int, long>("ImageUpdateV2", (format, data, w, h, id) => frames.Writer.TryWrite((format, data, w, h, id)));

        // A 40 by 30 canvas with the "jpeg,ack" options; the first frame must be a JPEG of that
        // size, starting with the FF D8 marker.
        await hub.InvokeAsync("InitializeCanvasV2", 40, 30, "jpeg,ack");
        Assert.False(string.IsNullOrEmpty(await initialized.Task.WaitAsync(Wait)));
        var first = await frames.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        Assert.Equal(("jpeg", 40, 30), (first.Format, first.W, first.H));
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, first.Data[..2]);

        // Acknowledged, the next frame may follow: a rotation changes the view and so the frame.
        await hub.InvokeAsync("AckFrame", first.Id);
        await hub.InvokeAsync("Rotate", 15.0, 5.0);
        var second = await frames.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        // Frame ids increase, so the frame after the rotation has a larger id than the first.
        Assert.True(second.Id > first.Id);

        // The snapshot is a BMP: "BM" signature, width at offset 18, and 54 header bytes plus 4
        // bytes per pixel, 54 + 8*4*4 = 182 bytes with no row padding.
        var bmp = await hub.InvokeAsync<byte[]>("Snapshot", 8, 4);
        Assert.Equal("BM", Encoding.ASCII.GetString(bmp, 0, 2));
        Assert.Equal(8, BitConverter.ToInt32(bmp, 18));
        Assert.Equal(54 + 8 * 4 * 4, bmp.Length);
    }

    [Fact]
    public async Task GzipCanvas_SendsBackgroundPixelsAfterAResize()
    {
        await using var hub = await web.CanvasAsync();
        var frames = System.Threading.Channels.Channel.CreateUnbounded<(byte[] Data, int Length, int W, int H)>();
        // This canvas sends "ImageUpdate" messages: gzip-compressed pixels, the uncompressed
        // length, width and height.
        hub.On<byte[], int, int, int>("ImageUpdate", (data, length, w, h) => frames.Writer.TryWrite((data, length, w, h)));

        // Frames of the earlier size may still be queued, so frames are read until one is 6 wide.
        await hub.InvokeAsync("HandleResize", 6, 5);
        (byte[] Data, int Length, int W, int H) frame;
        do frame = await frames.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        while (frame.W != 6);
        // After decompressing, every 4-byte RGBA group must be 26, 26, 128, 255, which is 0.1, 0.1
        // and 0.5 of 255 rounded up from 25.5 and 127.5.
        using var gzip = new GZipStream(new MemoryStream(frame.Data), CompressionMode.Decompress);
        using var pixels = new MemoryStream();
        gzip.CopyTo(pixels);
        // 6 by 5 pixels at 4 bytes each is 120 bytes before compression.
        Assert.Equal(6 * 5 * 4, frame.Length);
        // The stand-in renderer's frame is the service's background colour (0.1, 0.1, 0.5), as opaque RGBA.
        Assert.All(pixels.ToArray().Chunk(4), p => Assert.Equal(new byte[] { 26, 26, 128, 255 }, p));
    }

    [Fact]
    public async Task StlPreview_ShowsAsciiAndBinaryFilesAndSavesAnAppliedTranslation()
    {
        var project = await web.NewProjectAsync("preview");
        Directory.CreateDirectory(Path.Combine(project, "Geom"));
        // a.stl is ASCII with two triangles, the second reaching z = 3; b.stl is binary with one
        // triangle at (1,1,1), (4,1,1), (1,5,1).
        File.WriteAllText(Path.Combine(project, "Geom", "a.stl"), AsciiStl([0, 0, 0, 1, 0, 0, 0, 2, 0], [0, 0, 0, 0, 2, 0, 0, 0, 3]));
        var binaryFile = Path.Combine(project, "Geom", "b.stl");
        File.WriteAllBytes(binaryFile, BinaryStl([1, 1, 1, 4, 1, 1, 1, 5, 1]));
        await using var hub = await web.CanvasAsync();
        // The hub connection id is the canvas id that every preview route addresses.
        var id = hub.ConnectionId!;

        var ascii = await web.PostAsync($"/api/stl-preview/show/{id}", new { rootName = "ProjectDirectory", relFile = "Geom/a.stl" });
        Assert.Equal(2, ascii.GetProperty("triangleCount").GetInt32());
        var box = ascii.GetProperty("box3d");
        // Box maxima come from the vertices: z = 3 from the second triangle and y = 2 from both.
        Assert.Equal(3, box.GetProperty("max").GetProperty("z").GetDouble());
        Assert.Equal(2, box.GetProperty("max").GetProperty("y").GetDouble());

        // Switching the coordinate display on before showing b.stl makes its response report
        // showCoordinate.
        await web.PostAsync($"/api/stl-preview/set-coordinate/{id}", true);
        var binary = await web.PostAsync($"/api/stl-preview/show/{id}", new { rootName = "ProjectDirectory", relFile = "Geom/b.stl" });
        Assert.Equal(1, binary.GetProperty("triangleCount").GetInt32());
        Assert.Equal(4, binary.GetProperty("box3d").GetProperty("max").GetProperty("x").GetDouble());
        Assert.True(binary.GetProperty("showCoordinate").GetBoolean());

        // The preview's transform is an indexed GeneralTransform: its translation is edited, applied and saved.
        var transformKey = binary.GetProperty("transformKey").GetString();
        // The translation part of the preview's transform is indexed under a key of its own, so
        // the StaticTranslation route can change it.
        var translationKey = await NewAsync($"/api/GeneralTransform/IndexTranslation?generalTransformKey={transformKey}");
        await web.PostAsync($"/api/StaticTranslation/UpdateTrans?staticTranslationKey={translationKey}&x=10&y=0&z=-1");
        await web.PostAsync($"/api/stl-preview/apply-transform/{id}");
        await web.PostAsync($"/api/stl-preview/save/{id}");
        // Applying (10, 0, -1) and saving rewrites b.stl: (1,1,1) becomes (11,1,0), (4,1,1)
        // becomes (14,1,0) and (1,5,1) becomes (11,5,0).
        Assert.Equal(new float[] { 11, 1, 0, 14, 1, 0, 11, 5, 0 }, BinaryVertices(File.ReadAllBytes(binaryFile)));

        await web.PostAsync($"/api/stl-preview/clear/{id}");
        // After clear there is no preview on the canvas, so applying a transform gives 404.
        var afterClear = await web.Client.PostAsync($"/api/stl-preview/apply-transform/{id}", null);
        Assert.Equal(HttpStatusCode.NotFound, afterClear.StatusCode);

        // A disconnect removes the canvas's engine and releases its preview slot with it.
        var shown = await web.PostAsync($"/api/stl-preview/show/{id}", new { rootName = "ProjectDirectory", relFile = "Geom/a.stl" });
        // The new preview's transform key is used to watch for its removal after the connection
        // stops.
        var slotKey = shown.GetProperty("transformKey").GetString();
        await hub.StopAsync();
        var deadline = DateTime.UtcNow + Wait;
        // Removal follows the disconnect without being awaited here, so the index is polled every
        // 50 ms until the key is gone or Wait runs out.
        while ((await web.Client.GetAsync($"/api/Index/GetType?key={slotKey}")).IsSuccessStatusCode && DateTime.UtcNow < deadline)
            await Task.Delay(50);
        Assert.Equal(HttpStatusCode.NotFound, (await web.Client.GetAsync($"/api/Index/GetType?key={slotKey}")).StatusCode);
        var gone = await web.Client.PostAsJsonAsync($"/api/stl-preview/show/{id}", new { rootName = "ProjectDirectory", relFile = "Geom/a.stl" });
        // With the canvas's engine gone, its id no longer finds a canvas.
        Assert.Equal(HttpStatusCode.NotFound, gone.StatusCode);
    }

    [Fact]
    public async Task StlPreview_RefusesWithoutACanvasAndAFileOutsideTheRoot()
    {
        await web.NewProjectAsync("previewrefusal");
        // "none" is not a connection id, so there is no canvas and the answer is 404.
        var noCanvas = await web.Client.PostAsJsonAsync("/api/stl-preview/show/none", new { rootName = "ProjectDirectory", relFile = "a.stl" });
        Assert.Equal(HttpStatusCode.NotFound, noCanvas.StatusCode);

        await using var hub = await web.CanvasAsync();
        var id = hub.ConnectionId!;
        // A path climbing out of the project is a bad request, while a missing file inside it is
        // 404.
        var escape = await web.Client.PostAsJsonAsync($"/api/stl-preview/show/{id}", new { rootName = "ProjectDirectory", relFile = "../../../x.stl" });
        Assert.Equal(HttpStatusCode.BadRequest, escape.StatusCode);
        var missing = await web.Client.PostAsJsonAsync($"/api/stl-preview/show/{id}", new { rootName = "ProjectDirectory", relFile = "Geom/none.stl" });
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task StlFile_TakesASourceInTheProjectAndReportsItsMesh()
    {
        var project = await web.NewProjectAsync("stlfile");
        File.WriteAllText(Path.Combine(project, "part.stl"), AsciiStl([0, 0, 0, 5, 0, 0, 0, 6, 7]));
        // A new StlFile takes its source by root name and relative path; its response, info and
        // stored source all name part.stl.
        var key = await NewAsync("/api/StlFile/New");

        var source = await web.PostAsync("/api/StlFile/UpdateSource", new { stlFileKey = key, rootName = "ProjectDirectory", relFile = "part.stl" });
        Assert.Equal("part.stl", source.GetProperty("file").GetString());
        var info = await web.GetJsonAsync($"/api/StlFile/GetInfo?stlFileKey={key}");
        Assert.Equal(1, info.GetProperty("triangleCount").GetInt32());
        // The single triangle's vertex (0, 6, 7) gives a z maximum of 7.
        Assert.Equal(7, info.GetProperty("geometry").GetProperty("max").GetProperty("z").GetDouble());
        Assert.Equal("part.stl", (await web.GetJsonAsync($"/api/StlFile/Get?stlFileKey={key}")).GetProperty("sourceFile").GetString());
    }

    [Fact]
    public async Task StlFile_WhoseFileIsGoneReportsTheReasonAndABadFileKeepsTheOldSource()
    {
        var project = await web.NewProjectAsync("stlgone");
        File.WriteAllText(Path.Combine(project, "bad.stl"), "solid x\nvertex 1 2\nendsolid x\n");
        // The base directory is escaped so the full path survives as one query value; the named
        // file does not exist.
        var key = await NewAsync($"/api/StlFile/NewWithPath?sourceFile=gone.stl&baseDirectory={Uri.EscapeDataString(project)}");

        var info = await web.GetJsonAsync($"/api/StlFile/GetInfo?stlFileKey={key}");
        // With its file gone the object has no mesh and reports StlReleasedFileGone, and the
        // detail must not reveal the Admin directory path.
        Assert.False(info.GetProperty("hasMesh").GetBoolean());
        Assert.Equal("StlReleasedFileGone", info.GetProperty("loadFailure").GetProperty("reason").GetString());
        Assert.DoesNotContain(web.AdminDirectory, info.GetProperty("loadFailure").GetProperty("detail").GetString());

        // bad.stl has a vertex with two numbers, so loading fails with StlFileLoadFailed and the
        // source stays gone.stl.
        var bad = await web.Client.PostAsJsonAsync("/api/StlFile/UpdateSource", new { stlFileKey = key, rootName = "ProjectDirectory", relFile = "bad.stl" });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Equal("StlFileLoadFailed", (await bad.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("messageId").GetString());
        Assert.Equal("gone.stl", (await web.GetJsonAsync($"/api/StlFile/Get?stlFileKey={key}")).GetProperty("sourceFile").GetString());
    }

    [Fact]
    public async Task CubeTreeFile_FromOutsideTheProjectIsCopiedIntoItsGeomFolder()
    {
        var project = await web.NewProjectAsync("cubetree");
        // The Shared folder is in the Admin root but outside the project.
        var shared = Directory.CreateDirectory(Path.Combine(web.AdminDirectory, "Shared")).FullName;
        File.WriteAllText(Path.Combine(shared, "part.cbtr"), "cube tree one");
        var key = await NewAsync("/api/CubeTreeFile/New");

        // A source outside the project is copied into its Geom folder, and the object then refers
        // to it by its project-relative path.
        var copied = await web.PostAsync("/api/CubeTreeFile/UpdateSource", new { cubeTreeFileKey = key, rootName = "AdminDirectory", relFile = "Shared/part.cbtr" });
        Assert.Equal("Geom/part.cbtr", copied.GetProperty("path").GetString());
        Assert.Equal("cube tree one", File.ReadAllText(Path.Combine(project, "Geom", "part.cbtr")));
        Assert.Equal("Geom/part.cbtr", (await web.GetJsonAsync($"/api/CubeTreeFile/Get?cubeTreeFileKey={key}")).GetProperty("sourceFile").GetString());
    }

    [Fact]
    public async Task CubeTreeFile_CopyKeepsAnIdenticalCopyAndNamesADifferentOneAnew()
    {
        var project = await web.NewProjectAsync("cubetreecopies");
        var shared = Directory.CreateDirectory(Path.Combine(web.AdminDirectory, "Shared2")).FullName;
        File.WriteAllText(Path.Combine(shared, "part.cbtr"), "same");
        Directory.CreateDirectory(Path.Combine(project, "Geom"));
        // Geom already holds a file of the same name and the same content.
        File.WriteAllText(Path.Combine(project, "Geom", "part.cbtr"), "same");
        var key = await NewAsync("/api/CubeTreeFile/New");
        var request = new { cubeTreeFileKey = key, rootName = "AdminDirectory", relFile = "Shared2/part.cbtr" };

        // Identical content lets the existing Geom/part.cbtr be used again.
        Assert.Equal("Geom/part.cbtr", (await web.PostAsync("/api/CubeTreeFile/UpdateSource", request)).GetProperty("path").GetString());
        File.WriteAllText(Path.Combine(shared, "part.cbtr"), "changed");
        // Once the shared file's content differs, the copy gets the name part_1 and the first copy
        // is left as it was.
        Assert.Equal("Geom/part_1.cbtr", (await web.PostAsync("/api/CubeTreeFile/UpdateSource", request)).GetProperty("path").GetString());
        Assert.Equal("same", File.ReadAllText(Path.Combine(project, "Geom", "part.cbtr")));

        // A source already inside the project keeps its own path, and a path climbing out of the
        // project is refused.
        var inProject = await web.PostAsync("/api/CubeTreeFile/UpdateSource", new { cubeTreeFileKey = key, rootName = "ProjectDirectory", relFile = "Geom/part.cbtr" });
        Assert.Equal("Geom/part.cbtr", inProject.GetProperty("path").GetString());
        var escape = await web.Client.PostAsJsonAsync("/api/CubeTreeFile/UpdateSource", new { cubeTreeFileKey = key, rootName = "ProjectDirectory", relFile = "../../../x.cbtr" });
        Assert.Equal(HttpStatusCode.BadRequest, escape.StatusCode);
    }

    [Fact]
    public async Task SimpleGeometry_IsCreatedReadAndUpdated()
    {
        var box = await NewAsync("/api/Box3d/NewWithValue?minX=0&minY=0&minZ=0&maxX=1&maxY=2&maxZ=3");
        // Centre (10,0,0) with dimension 4 on each axis gives min x = 10 - 2 = 8 and max z = 0 + 2
        // = 2.
        await web.PostAsync($"/api/Box3d/UpdateByCenterDimension?box3dKey={box}&centerX=10&centerY=0&centerZ=0&dimX=4&dimY=4&dimZ=4");
        var boxDto = (await web.GetJsonAsync($"/api/Box3d/Get?box3dKey={box}")).GetProperty("box");
        Assert.Equal(8, boxDto.GetProperty("min").GetProperty("x").GetDouble());
        Assert.Equal(2, boxDto.GetProperty("max").GetProperty("z").GetDouble());

        var cylindroid = await NewAsync("/api/Cylindroid/New");
        // A new Cylindroid has three z-and-radius pairs.
        Assert.Equal(3, (await web.GetJsonAsync($"/api/Cylindroid/GetPairCount?cylindroidKey={cylindroid}")).GetInt32());
        // A radius of -5 reads back as 0.
        await web.PostAsync($"/api/Cylindroid/UpdatePairAt?cylindroidKey={cylindroid}&index=1&z=40&r=-5");
        var pair = await web.GetJsonAsync($"/api/Cylindroid/GetPairAt?cylindroidKey={cylindroid}&index=1");
        Assert.Equal((40.0, 0.0), (pair.GetProperty("z").GetDouble(), pair.GetProperty("r").GetDouble()));

        var cylinder = await NewAsync("/api/ExtendedCylinder/New?fullLength=80");
        await web.PostAsync($"/api/ExtendedCylinder/UpdateFullLength?extendedCylinderKey={cylinder}&fullLength=120");
        Assert.Equal(120, (await web.GetJsonAsync($"/api/ExtendedCylinder/GetFullLength?extendedCylinderKey={cylinder}")).GetDouble());

        var combination = await NewAsync("/api/GeomCombination/New");
        // AddItem returns the key of the added item.
        var item = await NewAsync($"/api/GeomCombination/AddItem?geomCombinationKey={combination}&geometryType=Box3d");
        await web.PostAsync($"/api/GeomCombination/AddItem?geomCombinationKey={combination}&geometryType=Cylindroid");
        Assert.Equal("Box3d", (await web.GetJsonAsync($"/api/GeomCombination/GetItemTypeAt?geomCombinationKey={combination}&index=0")).GetString());
        // After a StaticTranslation is set on item 0, the key AddItem returned reports the type
        // TransformationGeom, and the combination still has two items.
        await web.PostAsync($"/api/GeomCombination/SetItemTransformAt?geomCombinationKey={combination}&index=0&transformerType=StaticTranslation");
        Assert.Equal("TransformationGeom", (await web.GetJsonAsync($"/api/Index/GetType?key={item}")).GetString());
        Assert.Equal(2, (await web.GetJsonAsync($"/api/GeomCombination/GetCount?geomCombinationKey={combination}")).GetInt32());

        var placed = await NewAsync("/api/TransformationGeom/New");
        // Geometry and transformer are created from type names, and Get reports both.
        await web.PostAsync($"/api/TransformationGeom/CreateGeom?transformationGeomKey={placed}&geometryType=Cylindroid");
        await web.PostAsync($"/api/TransformationGeom/CreateTransformer?transformationGeomKey={placed}&transformerType=DynamicRotation");
        var placedDto = await web.GetJsonAsync($"/api/TransformationGeom/Get?transformationGeomKey={placed}");
        Assert.Equal("Cylindroid", placedDto.GetProperty("geomType").GetString());
        Assert.Equal("DynamicRotation", placedDto.GetProperty("transformerType").GetString());
    }

    [Fact]
    public async Task GeometryEdits_RefuseWhatTheShapeCannotTake()
    {
        var cylindroid = await NewAsync("/api/Cylindroid/New");
        // With three pairs at the start, one removal leaves two and a second removal is refused.
        await web.PostAsync($"/api/Cylindroid/RemovePairAt?cylindroidKey={cylindroid}&index=0");
        var tooFew = await web.Client.PostAsync($"/api/Cylindroid/RemovePairAt?cylindroidKey={cylindroid}&index=0", null);
        Assert.Equal(HttpStatusCode.BadRequest, tooFew.StatusCode);

        var cylinder = await NewAsync("/api/ExtendedCylinder/New");
        // A negative full length is refused.
        var belowStart = await web.Client.PostAsync($"/api/ExtendedCylinder/UpdateFullLength?extendedCylinderKey={cylinder}&fullLength=-1", null);
        Assert.Equal(HttpStatusCode.BadRequest, belowStart.StatusCode);

        var placed = await NewAsync("/api/TransformationGeom/New");
        // With no geometry created, setting a transform is a conflict; an unknown transformer name
        // is a bad request.
        var nothingToPlace = await web.Client.PostAsync($"/api/TransformationGeom/SetGeomTransform?transformationGeomKey={placed}&transformerType=StaticRotation", null);
        Assert.Equal(HttpStatusCode.Conflict, nothingToPlace.StatusCode);
        var unknown = await web.Client.PostAsync($"/api/TransformationGeom/SetGeomTransform?transformationGeomKey={placed}&transformerType=Warp", null);
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);

        // A Cylindroid key given as a Box3d key is a conflict over its kind, and an unknown key is
        // 404.
        var wrongKind = await web.Client.GetAsync($"/api/Box3d/Get?box3dKey={cylindroid}");
        Assert.Equal(HttpStatusCode.Conflict, wrongKind.StatusCode);
        var none = await web.Client.GetAsync("/api/Box3d/Get?box3dKey=nothing-here");
        Assert.Equal(HttpStatusCode.NotFound, none.StatusCode);
    }

    [Fact]
    public async Task Transformers_AreCreatedReadAndUpdated()
    {
        var translation = await NewAsync("/api/StaticTranslation/NewWithValue?x=1&y=2&z=3");
        await web.PostAsync($"/api/StaticTranslation/UpdateTrans?staticTranslationKey={translation}&x=4&y=5&z=6");
        Assert.Equal(6, (await web.GetJsonAsync($"/api/StaticTranslation/Get?staticTranslationKey={translation}")).GetProperty("z").GetDouble());

        var rotation = await NewAsync("/api/StaticRotation/NewWithValue?axisX=0&axisY=0&axisZ=2&angleDeg=30");
        // NormalizeAxis turns the axis (0, 0, 2) into (0, 0, 1), and the angle reads back as the
        // updated 45.
        await web.PostAsync($"/api/StaticRotation/NormalizeAxis?staticRotationKey={rotation}");
        await web.PostAsync($"/api/StaticRotation/UpdateAngle?staticRotationKey={rotation}&angle_deg=45");
        var rotationDto = await web.GetJsonAsync($"/api/StaticRotation/Get?staticRotationKey={rotation}");
        Assert.Equal((45.0, 1.0), (rotationDto.GetProperty("angle_deg").GetDouble(), rotationDto.GetProperty("axis").GetProperty("z").GetDouble()));

        var dynamicTranslation = await NewAsync("/api/DynamicTranslation/NewWithValue?axisX=1&axisY=0&axisZ=0&step=2");
        await web.PostAsync($"/api/DynamicTranslation/UpdateStep?dynamicTranslationKey={dynamicTranslation}&step=7.5");
        Assert.Equal(7.5, (await web.GetJsonAsync($"/api/DynamicTranslation/Get?dynamicTranslationKey={dynamicTranslation}")).GetProperty("step").GetDouble());

        var dynamicRotation = await NewAsync("/api/DynamicRotation/NewWithValue?angleDeg=10&pivotX=5");
        // Changing the pivot to (1, 2, 3) leaves the 10 degree angle in place.
        await web.PostAsync($"/api/DynamicRotation/UpdatePivot?dynamicRotationKey={dynamicRotation}&x=1&y=2&z=3");
        var dynamicRotationDto = await web.GetJsonAsync($"/api/DynamicRotation/Get?dynamicRotationKey={dynamicRotation}");
        Assert.Equal((10.0, 2.0), (dynamicRotationDto.GetProperty("angle_deg").GetDouble(), dynamicRotationDto.GetProperty("pivot").GetProperty("y").GetDouble()));

        // Built from the rotation and translation keys with scale 2, then rescaled to 3; its
        // translation x reads 4, the value the translation held after its update.
        var general = await NewAsync($"/api/GeneralTransform/NewWithKey?scale=2&staticRotationKey={rotation}&staticTranslationKey={translation}");
        await web.PostAsync($"/api/GeneralTransform/UpdateScale?generalTransformKey={general}&scale=3");
        var generalDto = await web.GetJsonAsync($"/api/GeneralTransform/Get?generalTransformKey={general}");
        Assert.Equal((3.0, 4.0), (generalDto.GetProperty("scale").GetDouble(), generalDto.GetProperty("translation").GetProperty("x").GetDouble()));

        var freeform = await NewAsync("/api/StaticFreeform/New");
        // Sixteen values: a scale of 2 on the three axes with 1 at index 3. Its inverse begins
        // 0.5, 0, 0, -0.5, because x' = 2x + 1 gives x = 0.5x' - 0.5.
        var matrix = new double[] { 2, 0, 0, 1, 0, 2, 0, 0, 0, 0, 2, 0, 0, 0, 0, 1 };
        await web.PostAsync($"/api/StaticFreeform/Update?staticFreeformKey={freeform}", matrix);
        Assert.Equal(matrix, (await web.GetJsonAsync($"/api/StaticFreeform/Get?staticFreeformKey={freeform}")).GetProperty("mat").EnumerateArray().Select(v => v.GetDouble()));
        var inverse = await web.PostAsync($"/api/StaticFreeform/InvertMat?staticFreeformKey={freeform}");
        Assert.Equal(new double[] { 0.5, 0, 0, -0.5 }, inverse.EnumerateArray().Take(4).Select(v => v.GetDouble()));

        var none = await NewAsync("/api/NoTransform/New");
        // A NoTransform reports its kind as "NoTransform".
        Assert.Equal("NoTransform", (await web.GetJsonAsync($"/api/NoTransform/Get?noTransformKey={none}")).GetProperty("kind").GetString());
    }

    [Fact]
    public async Task GeneralTransform_KeepsCopiesOfTheGivenPartsAndAFreeformRefusesAShortMatrixAndASingularInverse()
    {
        // The transform is built from a translation with x = 1.
        var translation = await NewAsync("/api/StaticTranslation/NewWithValue?x=1");
        var general = await NewAsync($"/api/GeneralTransform/NewWithKey?staticTranslationKey={translation}");
        await web.PostAsync($"/api/StaticTranslation/UpdateTrans?staticTranslationKey={translation}&x=9&y=0&z=0");
        // Its indexed translation still reads x = 1 after the given translation changed to 9, so
        // it holds a copy, not the given object.
        var part = await NewAsync($"/api/GeneralTransform/IndexTranslation?generalTransformKey={general}");
        Assert.Equal(1, (await web.GetJsonAsync($"/api/StaticTranslation/Get?staticTranslationKey={part}")).GetProperty("x").GetDouble());

        var freeform = await NewAsync("/api/StaticFreeform/New");
        // Three values are refused; a matrix needs sixteen.
        var shortMatrix = await web.Client.PostAsJsonAsync($"/api/StaticFreeform/Update?staticFreeformKey={freeform}", new double[] { 1, 2, 3 });
        Assert.Equal(HttpStatusCode.BadRequest, shortMatrix.StatusCode);
        // Zero at index 10 leaves a zero row, so the matrix has no inverse and InvertMat answers
        // 400 with a plain-text message.
        await web.PostAsync($"/api/StaticFreeform/Update?staticFreeformKey={freeform}", new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1 });
        var singular = await web.Client.PostAsync($"/api/StaticFreeform/InvertMat?staticFreeformKey={freeform}", null);
        Assert.Equal(HttpStatusCode.BadRequest, singular.StatusCode);
        Assert.Equal("Matrix is not invertible", await singular.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Index_ReadsTypesAliasesAndRemovesAKeyThatACleanupRegistrationHolds()
    {
        var box = await NewAsync("/api/Box3d/NewWithValue?maxX=7");
        await using var cleanup = await web.ConnectAsync("/cleanupHub");
        // The box key is registered with the cleanup hub, with no second value.
        await cleanup.InvokeAsync("Add", box, (string?)null);

        Assert.Equal("Box3d", (await web.GetJsonAsync($"/api/Index/GetType?key={box}")).GetString());
        Assert.Equal(7, (await web.GetJsonAsync($"/api/Index/Get?key={box}")).GetProperty("box").GetProperty("max").GetProperty("x").GetDouble());
        var alias = "alias-" + box;
        // Alias answers with the alias key; making the same alias again is a conflict.
        Assert.Equal(alias, (await web.PostAsync($"/api/Index/Alias?sourceKey={box}&aliasKey={alias}")).GetString());
        var again = await web.Client.PostAsync($"/api/Index/Alias?sourceKey={box}&aliasKey={alias}", null);
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);

        // Removing the box key works although the cleanup registration holds it; the key is then
        // 404 while the alias still resolves to the Box3d.
        await web.PostAsync($"/api/Index/Remove?key={box}");
        Assert.Equal(HttpStatusCode.NotFound, (await web.Client.GetAsync($"/api/Index/GetType?key={box}")).StatusCode);
        Assert.Equal("Box3d", (await web.GetJsonAsync($"/api/Index/GetType?key={alias}")).GetString());
    }
}
