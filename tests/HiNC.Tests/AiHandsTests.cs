/*
 * Starts the built AI Hands helper program with dotnet and talks to it over standard input and
 * output, one JSON request line answered by one JSON response line. A second test checks the
 * uninstall step that rewrites a manifest's container profiles. Each test gets its own temporary
 * folder, which serves as the helper's working folder and as the manifest store's home, and
 * Dispose removes it. ReadLineAsync bounds every read, so a helper that stops answering fails the
 * test instead of hanging it.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using SyleMex.AiHands;
using Xunit;

namespace HiNC.Tests;

/// <summary>AI Hands as far as they run off Windows: the helper program answering its protocol, and the manifest's
/// marking before an uninstall.</summary>
public sealed class AiHandsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("hinc-aihands-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task HelperAnswersReadWriteAndShell()
    {
        File.WriteAllText(Path.Combine(folder, "lines.txt"), "one\ntwo\nthree\n");
        using var helper = StartHelper(folder);
        try
        {
            // UTF-8 without a byte order mark, so the first request line starts directly with its
            // JSON; each request ends in a single \n.
            var input = new StreamWriter(helper.StandardInput.BaseStream, new UTF8Encoding(false)) { NewLine = "\n" };
            // Before any request, the helper's first line says it is ready and gives its process
            // id.
            var ready = JsonSerializer.Deserialize(await ReadLineAsync(helper), HandsProtocolJson.Default.HandsReady)!;
            Assert.True(ready.Ready);
            Assert.Equal(helper.Id, ready.Pid);

            // Writes one request line, flushes it and reads one line back; the matching Id ties
            // the response to this request.
            async Task<HandsResponse> AskAsync(HandsRequest request)
            {
                await input.WriteLineAsync(JsonSerializer.Serialize(request, HandsProtocolJson.Default.HandsRequest));
                await input.FlushAsync();
                var response = JsonSerializer.Deserialize(await ReadLineAsync(helper), HandsProtocolJson.Default.HandsResponse)!;
                Assert.Equal(request.Id, response.Id);
                return response;
            }

            // Skipping one line and keeping one gives "two\n"; "three" is left unread, so the
            // result is marked truncated.
            var read = await AskAsync(new HandsRequest { Id = 1, Op = "read", Path = "lines.txt", SkipLines = 1, MaxLines = 1 });
            Assert.True(read.Ok, read.Error);
            Assert.Equal("two\n", read.Content);
            Assert.True(read.Truncated);

            // The relative path is resolved against the working folder, and the made subfolder is
            // created for it; the non-ASCII text checks that UTF-8 survives the round trip.
            var write = await AskAsync(new HandsRequest { Id = 2, Op = "write", Path = "made/note.txt", Content = "Grüße\n" });
            Assert.True(write.Ok, write.Error);
            Assert.Equal("Grüße\n", File.ReadAllText(Path.Combine(folder, "made", "note.txt"), Encoding.UTF8));

            // The response names the shell it used, which must match the one the ready line
            // announced; Trim drops echo's line ending.
            var shell = await AskAsync(new HandsRequest { Id = 3, Op = "shell", Command = "echo hands", TimeoutMs = 30000 });
            Assert.True(shell.Ok, shell.Error);
            Assert.Equal(ready.Shell, shell.Shell);
            Assert.Equal(0, shell.ExitCode);
            Assert.Equal("hands", shell.Stdout!.Trim());
            Assert.False(shell.TimedOut);

            input.Close(); // the end of its input ends the helper
            Assert.True(helper.WaitForExit(10000));
            Assert.Equal(0, helper.ExitCode);
        }
        finally
        {
            // Kills a helper that is still running after a failed assertion, so no process is left
            // behind.
            if (!helper.HasExited) helper.Kill();
        }
    }

#pragma warning disable CA1416 // The manifest's marking is file work on any system; only the cleanup's start needs
                               // Windows, and with no helper in the folder it is not reached.
    [Fact]
    public void UninstallMarksTheProfilesNoOtherInstallationOwns()
    {
        // Owners are keyed as the program folder plus |Production in upper case; mine is this
        // installation and other is a second one.
        var program = Path.Combine(folder, "HiNC", "current");
        var mine = (program + "|Production").ToUpperInvariant();
        var other = (Path.Combine(folder, "Other", "current") + "|Production").ToUpperInvariant();
        var store = new AiHandsManifestStore(Path.Combine(folder, "record"));
        store.Update(m =>
        {
            // Three cases: a profile only this installation owns, one shared with another
            // installation, and one with no owners.
            m.Profiles.Add(new ManifestProfile { Name = "HiNC.AiHands.mine", State = "granted", Owners = [mine] });
            m.Profiles.Add(new ManifestProfile { Name = "HiNC.AiHands.shared", State = "granted", Owners = [mine, other] });
            m.Profiles.Add(new ManifestProfile { Name = "HiNC.AiHands.left", State = "granted" });
            return 0;
        });

        var log = new List<string>();
        // No helper exists under program/AiHands, so the cleanup cannot start and only the
        // manifest changes.
        AiHandsRemoval.OnBeforeUninstall(Path.Combine(program, "AiHands"), program, store, log.Add);

        var profiles = store.Read().Profiles.ToDictionary(p => p.Name);
        // Owned only by this installation, so it is marked for cleanup and loses its owner.
        Assert.Equal("pendingCleanup", profiles["HiNC.AiHands.mine"].State);
        Assert.Empty(profiles["HiNC.AiHands.mine"].Owners);
        // Still owned by the other installation, so it stays granted and loses only this owner.
        Assert.Equal("granted", profiles["HiNC.AiHands.shared"].State);
        Assert.Equal(new[] { other }, profiles["HiNC.AiHands.shared"].Owners);
        // A profile with no owners is marked too, which makes the two profiles counted in the log.
        Assert.Equal("pendingCleanup", profiles["HiNC.AiHands.left"].State);
        Assert.Contains(log, line => line.Contains("2 container profile(s) marked for cleanup"));
        Assert.Contains(log, line => line.Contains("could not be started") && line.Contains("is not there"));
    }
#pragma warning restore CA1416

    /// <summary>The built helper, started with dotnet in <paramref name="workingFolder"/>, as the host starts it in the
    /// Admin directory.</summary>
    private static Process StartHelper(string workingFolder)
    {
        var dll = ServiceProcess.BuiltAssembly("002_Plugins/HiNC-AiHands", "HiNC-AiHands");
        Assert.True(File.Exists(dll), dll + " is not built.");
        // DOTNET_HOST_PATH, when set, names the dotnet host to run; otherwise dotnet is looked up
        // on PATH.
        var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = workingFolder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            UseShellExecute = false,
        };
        // ArgumentList passes the path as a single argument, spaces included.
        info.ArgumentList.Add(dll);
        return Process.Start(info)!;
    }

    /// <summary>
    /// WaitAsync throws a TimeoutException after 30 seconds. A null line means the helper closed
    /// its output, so its error text goes into the exception.
    /// </summary>
    private static async Task<string> ReadLineAsync(Process helper) =>
        await helper.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30))
        ?? throw new EndOfStreamException("The helper ended: " + helper.StandardError.ReadToEnd());
}
