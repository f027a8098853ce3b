/*
 * Drives the project lifecycle through the shared web service: creating, saving, closing, loading,
 * reloading and saving under a new name. It also checks that a path outside the admin directory
 * and a missing file are refused, and that a locked project file makes save answer Conflict.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace HiNC.Tests;

/// <summary>The project lifecycle, as a user drives it through api/Project.</summary>
[Collection(WebServiceCollection.Name)]
public class ProjectTests(WebServiceFixture web)
{
    [Fact]
    public async Task Project_IsCreatedSavedClosedLoadedReloadedAndSavedUnderAnotherName()
    {
        var created = await web.PostAsync("/api/Project/new", new { relativePath = "Projects/demo/demo.hincproj" });
        var file = Path.Combine(web.ProjectFolder("demo"), "demo.hincproj");
        Assert.True(File.Exists(file));
        Assert.True(File.Exists(Path.Combine(web.ProjectFolder("demo"), ".gitignore")));
        var status = await web.GetJsonAsync("/api/Project/status");
        Assert.True(status.GetProperty("hasProject").GetBoolean());
        // The generation from new must equal the one status reports. A later load must give a
        // larger one.
        Assert.Equal(created.GetProperty("projectGeneration").GetInt64(), status.GetProperty("projectGeneration").GetInt64());

        await web.PostAsync("/api/Project/save");
        await web.PostAsync("/api/Project/close");
        Assert.False((await web.GetJsonAsync("/api/Project/status")).GetProperty("hasProject").GetBoolean());

        var loaded = await web.PostAsync("/api/Project/load", new { relativePath = "Projects/demo/demo.hincproj" });
        Assert.True(loaded.GetProperty("projectGeneration").GetInt64() > created.GetProperty("projectGeneration").GetInt64());
        // Loading answers with at least one message.
        Assert.NotEmpty(loaded.GetProperty("messages").EnumerateArray());
        await web.PostAsync("/api/Project/reload");

        await web.PostAsync("/api/Project/saveas", new { relativePath = "Projects/copy/copy.hincproj" });
        Assert.True(File.Exists(Path.Combine(web.ProjectFolder("copy"), "copy.hincproj")));
        Assert.True(File.Exists(Path.Combine(web.ProjectFolder("copy"), ".gitignore")));
        // Backslashes are turned into slashes so the suffix check holds for both kinds of path
        // separator.
        Assert.EndsWith("copy/copy.hincproj", (await web.GetJsonAsync("/api/Project/status")).GetProperty("relativeProjectPath").GetString()!.Replace('\\', '/'));
    }

    [Fact]
    public async Task ProjectOutsideTheAdminDirectory_IsRefusedAndAMissingOneIsNotLoaded()
    {
        // The leading .. points outside the admin directory, so the request is refused with code
        // PathOutsideRoots.
        var outside = await web.Client.PostAsJsonAsync("/api/Project/new", new { relativePath = "../escape/escape.hincproj" });
        Assert.Equal(HttpStatusCode.BadRequest, outside.StatusCode);
        Assert.Equal("PathOutsideRoots", (await outside.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());

        var missing = await web.Client.PostAsJsonAsync("/api/Project/load", new { relativePath = "Projects/none/none.hincproj" });
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
    }

    [Fact]
    public async Task ProjectFileHeldByAnotherProgram_AnswersConflict()
    {
        var folder = await web.NewProjectAsync("held");
        // FileShare.None keeps every other handle off the file, so save answers 409. Once the
        // stream is disposed, the same save must succeed.
        using (new FileStream(Path.Combine(folder, "held.hincproj"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Equal(HttpStatusCode.Conflict, (await web.Client.PostAsJsonAsync("/api/Project/save", new { })).StatusCode);
        await web.PostAsync("/api/Project/save");
    }
}
