/*
 * Exercises the file explorer endpoints over named roots, mostly the Admin directory, where each
 * test writes NC files into a folder of its own. NcLine gives the exact text of any generated
 * line, so reads and patches can be checked line by line. Line patches carry the file length and
 * each touched line's old text, and tests show a mismatch turns into a conflict. Copy naming,
 * rename, delete, the running step cache, paths leaving a root, symbolic links and read-only files
 * are covered, and AssertRefusedAsync checks each refusal's status, success flag and error code.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Xunit;

namespace HiNC.Tests;

/// <summary>
/// The file explorer under the named roots: the open project's folder, and the AdminDirectory root, where each test
/// works in a folder of its own.
/// </summary>
[Collection(WebServiceCollection.Name)]
public class FileExplorerTests(WebServiceFixture web)
{
    /// <summary>
    /// Query fragment that names the root each request resolves relativePath against.
    /// </summary>
    private const string Root = "rootName=AdminDirectory";

    /// <summary>
    /// Line i has block number (i+1)*10, X = i and Y = 2i, so i = 2 gives "N30 G01 X2.000 Y4.000
    /// F500".
    /// </summary>
    private static string NcLine(int i) => $"N{(i + 1) * 10} G01 X{i}.000 Y{i * 2}.000 F500";

    /// <summary>A folder of the test's own under the Admin directory, with an NC file of <paramref name="lines"/> lines in it.</summary>
    private string WriteNc(string folder, string name, int lines)
    {
        // CreateDirectory also succeeds when the folder exists, so two files can be written into
        // one folder.
        var dir = Directory.CreateDirectory(Path.Combine(web.AdminDirectory, folder)).FullName;
        var text = new StringBuilder();
        for (int i = 0; i < lines; i++)
            text.Append(NcLine(i)).Append("\r\n");
        File.WriteAllText(Path.Combine(dir, name), text.ToString());
        // Forward slashes, because the result is passed straight on as relativePath.
        return $"{folder}/{name}";
    }

    /// <summary>
    /// firstLine is zero-based: a window starting at 10 returns NcLine(10) first.
    /// </summary>
    private Task<JsonElement> ReadLinesAsync(string file, long first, int count)
        => web.GetJsonAsync($"/api/file-explorer/lines?{Root}&relativePath={file}&firstLine={first}&count={count}");

    /// <summary>The refusal's status and code.</summary>
    private static async Task AssertRefusedAsync(HttpResponseMessage response, HttpStatusCode status, string code)
    {
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        // The body goes into the failure message so an unexpected status shows what the service
        // answered.
        Assert.True(status == response.StatusCode, $"{(int)response.StatusCode} {body}");
        Assert.False(body.GetProperty("success").GetBoolean());
        Assert.Equal(code, body.GetProperty("code").GetString());
    }

    [Fact]
    public async Task ProjectFolder_IsListed()
    {
        var project = await web.NewProjectAsync("fx-list");
        // The project named fx-list is written under Admin/Projects/fx-list, which the
        // ProjectDirectory root then lists.
        var file = WriteNc("Projects/fx-list", "part.nc", 3);
        Directory.CreateDirectory(Path.Combine(project, "sub"));

        var folder = await web.GetJsonAsync("/api/file-explorer/list?rootName=ProjectDirectory");
        var entries = folder.GetProperty("entries").EnumerateArray().ToList();
        // The folder comes first, then the files in name order; the .gitignore and .hincproj files
        // are listed alongside part.nc.
        Assert.Equal(["sub", ".gitignore", "fx-list.hincproj", "part.nc"], entries.Select(e => e.GetProperty("name").GetString()));
        // The reported length of part.nc equals its size on disk.
        Assert.Equal(new FileInfo(Path.Combine(web.AdminDirectory, file)).Length, entries[3].GetProperty("length").GetInt64());
    }

    [Fact]
    public async Task LongNcFile_GivesAWindowOfItsLines()
    {
        var file = WriteNc("fx-window", "long.nc", 5000);

        var window = await ReadLinesAsync(file, 10, 11);
        Assert.Equal(10, window.GetProperty("firstLine").GetInt64());
        Assert.Equal(Enumerable.Range(10, 11).Select(NcLine), window.GetProperty("lines").EnumerateArray().Select(l => l.GetString()));
        // lineCount is the whole file's count of 5000, not the 11 lines returned.
        Assert.Equal(5000, window.GetProperty("lineCount").GetInt64());
        Assert.False(window.GetProperty("isBinary").GetBoolean());
    }

    [Fact]
    public async Task LinePatch_ReplacesALineAndInsertsAnother()
    {
        var file = WriteNc("fx-patch", "part.nc", 30);
        // Reading all 30 lines supplies the exact old texts and fileLength that the patch must
        // send.
        var before = await ReadLinesAsync(file, 0, 30);
        var lines = before.GetProperty("lines").EnumerateArray().Select(l => l.GetString()).ToList();

        var response = await web.Client.PostAsJsonAsync("/api/file-explorer/lines", new
        {
            rootName = "AdminDirectory",
            relativePath = file,
            expectedLength = before.GetProperty("fileLength").GetInt64(),
            edits = new[] { new { line = 5, text = "N60 G00 Z50.", oldText = lines[5] } },
            inserts = new[] { new { after = 9, texts = new[] { "M01" }, oldText = lines[9] } },
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        var after = await ReadLinesAsync(file, 4, 8);
        Assert.Equal([lines[4], "N60 G00 Z50.", lines[6], lines[7], lines[8], lines[9], "M01", lines[10]],
            after.GetProperty("lines").EnumerateArray().Select(l => l.GetString()));
        Assert.Equal(31, after.GetProperty("lineCount").GetInt64());
        Assert.Contains("N60 G00 Z50.\r\n", File.ReadAllText(Path.Combine(web.AdminDirectory, file)));
    }

    [Fact]
    public async Task LinePatchOnALineChangedSinceItWasRead_IsAConflict()
    {
        var file = WriteNc("fx-stale", "part.nc", 5);
        // The length is current, so only the mismatched oldText can cause the conflict.
        var length = new FileInfo(Path.Combine(web.AdminDirectory, file)).Length;

        var response = await web.Client.PostAsJsonAsync("/api/file-explorer/lines", new
        {
            rootName = "AdminDirectory",
            relativePath = file,
            expectedLength = length,
            edits = new[] { new { line = 2, text = "M30", oldText = "N30 what the client saw" } },
        });
        Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
        Assert.Equal(NcLine(2), (await ReadLinesAsync(file, 2, 1)).GetProperty("lines")[0].GetString());
    }

    [Fact]
    public async Task FileCopiedTwice_GetsTheNextCopyName()
    {
        var file = WriteNc("fx-copy", "part.nc", 4);

        // Each copy goes beside the original with a two-digit counter: the first gets 00 and the
        // second 01.
        var first = await (await web.Client.PostAsJsonAsync("/api/file-explorer/copy", new { rootName = "AdminDirectory", relativePath = file }))
            .Content.ReadFromJsonAsync<JsonElement>();
        var second = await (await web.Client.PostAsJsonAsync("/api/file-explorer/copy", new { rootName = "AdminDirectory", relativePath = file }))
            .Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal("fx-copy/part-Copy-00.nc", first.GetProperty("relativePath").GetString());
        Assert.Equal("fx-copy/part-Copy-01.nc", second.GetProperty("relativePath").GetString());
        Assert.Equal(File.ReadAllText(Path.Combine(web.AdminDirectory, file)),
            File.ReadAllText(Path.Combine(web.AdminDirectory, "fx-copy", "part-Copy-01.nc")));
    }

    [Fact]
    public async Task CopyWithEveryCopyNameTaken_IsRefused()
    {
        var file = WriteNc("fx-copies-full", "part.nc", 1);
        // Takes all twenty names from part-Copy-00 to part-Copy-19, so the copy is expected to be
        // refused.
        for (int i = 0; i < 20; i++)
            File.WriteAllText(Path.Combine(web.AdminDirectory, "fx-copies-full", $"part-Copy-{i:00}.nc"), "");

        await AssertRefusedAsync(await web.Client.PostAsJsonAsync("/api/file-explorer/copy", new { rootName = "AdminDirectory", relativePath = file }),
            HttpStatusCode.Conflict, "FileExplorerCopyNamesTaken");
    }

    [Fact]
    public async Task File_IsRenamedAndDeleted()
    {
        var file = WriteNc("fx-rename", "part.nc", 2);

        // A rename keeps the file in its folder and returns its new relative path.
        var renamed = await web.Client.PostAsJsonAsync("/api/file-explorer/rename", new { rootName = "AdminDirectory", relativePath = file, newName = "op10.nc" });
        Assert.Equal("fx-rename/op10.nc", (await renamed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("relativePath").GetString());
        Assert.True(File.Exists(Path.Combine(web.AdminDirectory, "fx-rename", "op10.nc")));

        var deleted = await web.Client.DeleteAsync($"/api/file-explorer/entry?{Root}&relativePath=fx-rename/op10.nc");
        Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
        var listed = await web.GetJsonAsync($"/api/file-explorer/list?{Root}&relativePath=fx-rename");
        // part.nc was the folder's only file, so after its rename and deletion the listing is
        // empty.
        Assert.Empty(listed.GetProperty("entries").EnumerateArray());
    }

    [Fact]
    public async Task RenameToABadOrTakenName_IsRefused()
    {
        var file = WriteNc("fx-rename-bad", "part.nc", 2);
        WriteNc("fx-rename-bad", "taken.nc", 1);

        // A name containing ".." is refused as invalid, and a name held by another file is a
        // conflict; the file's content stays as written afterwards.
        await AssertRefusedAsync(await web.Client.PostAsJsonAsync("/api/file-explorer/rename",
            new { rootName = "AdminDirectory", relativePath = file, newName = "../up.nc" }), HttpStatusCode.BadRequest, "FileExplorerInvalidName");
        await AssertRefusedAsync(await web.Client.PostAsJsonAsync("/api/file-explorer/rename",
            new { rootName = "AdminDirectory", relativePath = file, newName = "taken.nc" }), HttpStatusCode.Conflict, "FileExplorerPathTaken");
        Assert.Equal(NcLine(0) + "\r\n" + NcLine(1) + "\r\n", File.ReadAllText(Path.Combine(web.AdminDirectory, file)));
    }

    [Fact]
    public async Task RunningStepCache_IsNotRenamedOrDeleted()
    {
        // The step cache database is created empty so it exists on disk; its relative path from
        // the Admin directory uses forward slashes like every other relativePath.
        var cache = Hi.HiNcKits.LocalApp.LocalAppConfig.CacheDbPath!;
        Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
        File.WriteAllText(cache, "");
        var cacheFile = Path.GetRelativePath(web.AdminDirectory, cache).Replace('\\', '/');
        var cacheFolder = Path.GetDirectoryName(cacheFile)!;

        // Renaming the cache file and deleting its folder are both refused, and the file remains.
        await AssertRefusedAsync(await web.Client.PostAsJsonAsync("/api/file-explorer/rename",
            new { rootName = "AdminDirectory", relativePath = cacheFile, newName = "old.db" }), HttpStatusCode.Conflict, "FileExplorerStepCacheInUse");
        await AssertRefusedAsync(await web.Client.DeleteAsync($"/api/file-explorer/entry?{Root}&relativePath={cacheFolder}"),
            HttpStatusCode.Conflict, "FileExplorerStepCacheInUse");
        Assert.True(File.Exists(cache));
    }

    [Fact]
    public async Task PathOutsideTheRoots_IsRefused()
    {
        File.WriteAllText(Path.Combine(web.RunDirectory, "outside.nc"), "N10 M30\n");

        // The ".." path is refused as outside the root, and an unknown root name as unavailable.
        var response = await web.Client.GetAsync($"/api/file-explorer/lines?{Root}&relativePath=../outside.nc");
        await AssertRefusedAsync(response, HttpStatusCode.BadRequest, "FileExplorerPathOutsideRoot");
        await AssertRefusedAsync(await web.Client.GetAsync("/api/file-explorer/list?rootName=Nowhere"),
            HttpStatusCode.BadRequest, "FileExplorerRootUnavailable");
    }

    [Fact]
    public async Task Links_AreRefused()
    {
        var file = WriteNc("fx-links", "part.nc", 2);
        var outside = Path.Combine(web.RunDirectory, "linked-outside.nc");
        File.WriteAllText(outside, "N10 M30\n");
        // out.nc links to a file outside the roots and in.nc links to a file inside the Admin
        // directory.
        File.CreateSymbolicLink(Path.Combine(web.AdminDirectory, "fx-links", "out.nc"), outside);
        File.CreateSymbolicLink(Path.Combine(web.AdminDirectory, "fx-links", "in.nc"), Path.Combine(web.AdminDirectory, file));

        await AssertRefusedAsync(await web.Client.GetAsync($"/api/file-explorer/lines?{Root}&relativePath=fx-links/out.nc"),
            HttpStatusCode.BadRequest, "PathLinkLeavesRoots");
        // A patch through in.nc is refused because the path is a link, even though its target lies
        // inside the root.
        var length = new FileInfo(Path.Combine(web.AdminDirectory, file)).Length;
        await AssertRefusedAsync(await web.Client.PostAsJsonAsync("/api/file-explorer/lines", new
        {
            rootName = "AdminDirectory",
            relativePath = "fx-links/in.nc",
            expectedLength = length,
            edits = new[] { new { line = 0, text = "M30" } },
        }), HttpStatusCode.BadRequest, "FileExplorerFileIsLink");
    }

    [Fact]
    public async Task ReadOnlyFile_IsNotPatched()
    {
        var file = WriteNc("fx-readonly", "part.nc", 2);
        var full = Path.Combine(web.AdminDirectory, file);
        // With the read-only attribute set, a patch is refused and the first line is still the
        // original.
        File.SetAttributes(full, FileAttributes.ReadOnly);

        await AssertRefusedAsync(await web.Client.PostAsJsonAsync("/api/file-explorer/lines", new
        {
            rootName = "AdminDirectory",
            relativePath = file,
            expectedLength = new FileInfo(full).Length,
            edits = new[] { new { line = 0, text = "M30" } },
        }), HttpStatusCode.BadRequest, "FileExplorerFileReadOnly");
        Assert.StartsWith(NcLine(0), File.ReadAllText(full));
    }
}
