using System.Security.Principal;
using SyleMex_webservice.Ai;

namespace SyleMex.AiHands;

/// <summary>
/// The desktop AI Hands' own side of <see cref="IAgentHandsSetup"/>: the AI's git -- where it is, its install, and the grant of the right to the containers to read it --
/// and the administrator's one-time setup of the container or its removal. Registered as a singleton and as a hosted service, so the git is looked for when the service starts.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class AiHandsSetup
    : IAgentHandsSetup, Microsoft.Extensions.Hosting.IHostedService
{
    private readonly AiHandsHost host;
    private readonly AdminSetupLauncher launcher;
    private readonly GitSearch search;
    private readonly string minGitFolder;
    private readonly Func<MinGitInstaller> newInstaller;
    private readonly AiHandsManifestStore store;
    private readonly Microsoft.Extensions.Logging.ILogger logger;
    /// <summary>"administrator" or "standard" from <c>HiNC:AiHandsWindowsUserForTest</c>, for the Windows-user tests; null otherwise.</summary>
    private readonly string? userKindForTest;
    /// <summary>The faked launch's answer from <c>HiNC:AiHandsAdminSetupLaunchForTest</c> (<see cref="AdminSetupLauncher.LaunchForTestValues"/>); null otherwise.</summary>
    private readonly string? launchForTest;
    private readonly object sync = new();
    private Task<AgentGitInstallResult>? gitRun;
    private (bool Remove, Task<AgentAdminSetupResult>? Task) adminRun;

    public AiHandsSetup(
        AiHandsHost host, AdminSetupLauncher launcher, GitSearch search, Func<MinGitInstaller> newInstaller,
        Microsoft.Extensions.Logging.ILogger logger, string? userKindForTest = null, string? launchForTest = null)
    {
        this.host = host;
        this.launcher = launcher;
        this.search = search;
        this.minGitFolder = search.MinGitFolder;
        this.newInstaller = newInstaller;
        this.logger = logger;
        this.userKindForTest = userKindForTest;
        this.launchForTest = launchForTest;
        this.store = new AiHandsManifestStore(host.ManifestFolder);
        // The default is set here so that an object initializer can still replace it, because init
        // setters run after the constructor.
        WhyNotUsable = found => WhyNotUsableByDefault(host, found);
    }

    /// <summary>Why a found git may not be put to work, or null when it may. <see cref="WhyNotUsableByDefault"/> unless replaced.</summary>
    public Func<GitFound, string?> WhyNotUsable { init; get; }

    public static void Register(WebApplicationBuilder builder)
    {
        builder.Services.AddSingleton<AiHandsSetup>(sp =>
        {
            var cfg = sp.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>();
            var log = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<AiHandsSetup>>();
            var host = sp.GetRequiredService<AiHandsHost>();
            var forTest = cfg["HiNC:AiHandsWindowsUserForTest"];
            var userKindForTest =
                forTest is "administrator" or "standard" ? forTest : null;
            if (userKindForTest is not null)
                log.LogWarning(
                    "{Key}={Value} is set: the AI Assistant Settings take the user for that kind of Windows user -- do not take it for a product setting.",
                    "HiNC:AiHandsWindowsUserForTest", forTest);
            else if (!string.IsNullOrWhiteSpace(forTest))
                log.LogError("{Key}={Value} is not administrator or standard and is NOT taken.",
                    "HiNC:AiHandsWindowsUserForTest", forTest);
            var only = cfg["HiNC:AiHandsOnlyHincGitForTest"];
            // Anything missing or unparseable is false; bool.TryParse accepts any letter case.
            var onlyHincGit = bool.TryParse(only, out var onlyHincGitFlag) ? onlyHincGitFlag : false;
            if (onlyHincGit)
                log.LogWarning(
                    "{Key} is set: the AI's git is looked for in HiNC's MinGit folder alone, not among this computer's -- do not take it for a product setting.",
                    "HiNC:AiHandsOnlyHincGitForTest");
            else if (bool.TryParse(only, out _) is false && !string.IsNullOrWhiteSpace(only))
                log.LogError("{Key}={Value} is not true or false and is NOT taken.",
                    "HiNC:AiHandsOnlyHincGitForTest", only);
            var launchForTest = cfg["HiNC:AiHandsAdminSetupLaunchForTest"];
            var fakingLaunch = AdminSetupLauncher.LaunchForTestValues.Contains(launchForTest);
            if (fakingLaunch)
                log.LogWarning(
                    "{Key}={Value} is set: the administrator's one-time setup and its removal start nothing elevated, and every run ends so -- do not take it for a product setting.",
                    "HiNC:AiHandsAdminSetupLaunchForTest", launchForTest);
            else if (!string.IsNullOrWhiteSpace(launchForTest))
                log.LogError("{Key}={Value} is not done, cancelled or failed and is NOT taken.",
                    "HiNC:AiHandsAdminSetupLaunchForTest", launchForTest);
            var folder = GitLocator.MinGitFolderOf(SyleMex.AppUpdate.AppInstall.Locator?.RootAppDir, AppContext.BaseDirectory);
            var program = AdminSetupLauncher.ProgramOf(Environment.ProcessPath, AppContext.BaseDirectory);
            var launcher = !fakingLaunch
                ? new AdminSetupLauncher(program, host.AdminDirectory)
                : new AdminSetupLauncher(program, host.AdminDirectory) { Launch = AdminSetupLauncher.FakeLaunch(launchForTest!) };
            return new AiHandsSetup(
                host, launcher,
                new GitSearch { MinGitFolder = folder, OnlyHinc = onlyHincGit },
                () => new MinGitInstaller(folder, log), log,
                userKindForTest, fakingLaunch ? launchForTest : null);
        });
        // Both registrations resolve the one AiHandsSetup singleton, so the interface, the hosted
        // service and the setup share one lock, one cached git state and one run of each kind.
        builder.Services.AddSingleton<IAgentHandsSetup>(sp => sp.GetRequiredService<AiHandsSetup>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<AiHandsSetup>());
    }

    /// <summary>Looks for the AI's git the moment the service starts, off the start's path, so the start does not wait on it.</summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Fire and forget: the exception is caught inside, so a failed search is logged and leaves
        // the start and the task unobserved-exception free.
        _ = Task.Run(() =>
        {
            try { Detect(); }
            catch (Exception ex) { logger.LogError(ex, "AI's git: looking for it at the start failed."); }
        });
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public AgentGitState Git
    {
        // Until the first search has ended, the state reads as not installed, pointing at HiNC's
        // own git.exe path.
        get { lock (sync) return git ?? new AgentGitState(false, GitLocator.GitExeOf(minGitFolder), null, null); }
    }

    private AgentGitState? git;

    public AgentHandsSetupState State => new(
        host.AdminSetupDone ?? RecordedAdminSetup(),
        AdminSetupLauncher.CurrentUserKind(userKindForTest),
        launcher.CommandLine(false), launcher.CommandLine(true), Git);

    /// <summary>The admin_setups entry for the host's Admin directory: done where loopback is reachable and every ancestor carries the ACE; null where it is not
    /// recorded or cannot be read.</summary>
    private bool? RecordedAdminSetup()
    {
        var admin = host.AdminDirectory;
        if (string.IsNullOrWhiteSpace(admin)) return null;
        try
        {
            var name = AppContainerProfile.NameFor(admin);
            var entry = store.Read().AdminSetups.FirstOrDefault(
                s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            return entry is null ? null
                : entry.LoopbackReachable && entry.AncestorsWithAce.Count
                    == AppContainerProfile.Ancestors(admin).Count;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TimeoutException) { return null; }
    }

    public Task<AgentAdminSetupResult> RunAdminSetupAsync(bool remove, CancellationToken cancellationToken)
    {
        lock (sync)
        {
            // One elevated launch at a time, and a second request for what the first is doing is that one.
            if (adminRun.Task is { IsCompleted: false } && adminRun.Remove == remove)
                return adminRun.Task.WaitAsync(cancellationToken);
            // Otherwise the new run waits for the one before it.
            var before = adminRun.Task;
            // Task.Run with an async delegate returns the inner task unwrapped, so adminRun holds
            // the whole run and not just its first await.
            var task = Task.Run(() => RunAdminCoreAsync(before, remove));
            adminRun = (remove, task);
            return task.WaitAsync(cancellationToken);
        }
    }

    /// <summary>The launch, after anything already started has ended, then the re-check; a cancelled run changes nothing.</summary>
    private async Task<AgentAdminSetupResult> RunAdminCoreAsync(Task? before, bool remove)
    {
        // The continuation swallows the earlier run's fault or cancellation, so this run waits for
        // it to end but never inherits its outcome.
        if (before is not null && !before.IsCompleted)
            await before.ContinueWith(_ => { }, TaskScheduler.Default);
        // CancellationToken.None: once queued, the elevated launch is never cancelled by a caller.
        var result = await launcher.RunAsync(remove, CancellationToken.None);
        logger.LogInformation("AI hands: the administrator's one-time {What} ended: {Outcome}{Exit}{Reason}",
            remove ? "removal" : "setup", result.Outcome,
            result.ExitCode is { } code ? $" (exit {code})" : "",
            result.Reason is null ? "" : " -- " + result.Reason);
        // A cancelled launch returns before the faked flag and the re-check, so host state stays
        // as it was.
        if (result.Outcome is "cancelled") return result;
        // A faked launch stands in for the setup, or its removal, in the re-check below.
        if (launchForTest is not null && result.Outcome is "done")
            host.AdminSetupFakedForTest = !remove;
        try
        {
            // Where the re-check changed nothing, a run that ended done (or with exit code 1) is noted.
            if (!await host.RecheckAdminSetupAsync() && (result.Outcome == "done" || result.ExitCode == AdminSetupScript.StepFailed))
                host.NoteAdminSetupRun(result.Outcome == "done" && !remove);
        }
        catch (OperationCanceledException) { }
        return result;
    }

    /// <summary>Looks for the AI's git again, off the caller's path, same as <see cref="StartAsync"/>.</summary>
    public Task<AgentGitState> RedetectGitAsync(CancellationToken cancellationToken)
        => Task.Run(Detect).WaitAsync(cancellationToken);

    public Task<bool> RecheckAdminSetupAsync(CancellationToken cancellationToken)
    {
        // Outside the admin-setup-needed state nothing is rechecked and the answer is false.
        if (host.Availability.Code != "AiHandsAdminSetupNeeded") return Task.FromResult(false);
        return host.RecheckAdminSetupAsync().WaitAsync(cancellationToken);
    }

    /// <summary>Walks <see cref="GitLocator.Found"/>'s finds to the first <see cref="WhyNotUsable"/> calls usable, and grants it where the containers do not read it yet.
    /// Every git.exe passed over is logged with the reason; none at all is <see cref="GitLocator.NotFound"/>.</summary>
    private AgentGitState Detect()
    {
        var problems = new List<string>();
        GitFound? best = null;
        // The first find that passes WhyNotUsable wins, so the order of GitLocator.Found's finds
        // decides which git is used.
        foreach (var found in GitLocator.Found(search, problems))
        {
            var reason = WhyNotUsable(found);
            if (reason is null) { best = found; break; }
            problems.Add($"{found.State.Path} ({found.State.Kind}) is passed over: {reason}");
        }
        // With no usable find, the state comes from NotFound, whose Installed is expected false.
        best ??= GitLocator.NotFound(search);
        foreach (var problem in problems)
            logger.LogWarning("AI's git: {Problem}", problem);
        var state = best.State;
        lock (sync) git = state;
        if (!state.Installed)
        {
            // Cleared so the host never hands the AI a folder from an earlier search.
            host.GitCmdDirectory = null;
            logger.LogInformation("AI's git: none found on this computer{Where}.",
                search.OnlyHinc ? " (HiNC's MinGit folder alone looked at)" : "");
            return state;
        }
        host.GitCmdDirectory = best.CmdFolder;
        // HiNC's own MinGit skips the ACL check and is always granted, even when it is found
        // again.
        var readable = state.Kind != "hinc" && ContainersRead(best.ToolRoot);
        logger.LogInformation("AI's git: {Exe} ({Version}, {Kind}){How}.",
            state.Path, state.Version, state.Kind,
            readable ? "; every app container reads it already" : "; given to the container");
        if (readable) return state;
        // A refused grant is only logged; the found git stays the detected state.
        try { host.GrantToolFolder(best.ToolRoot); }
        catch (InvalidOperationException ex) { logger.LogInformation("AI's git {Folder}: {Message}", best.ToolRoot, ex.Message); }
        catch (OperationCanceledException) { }
        return state;
    }

    /// <summary>Whether a container may use this found git: null where it may, else why not. HiNC's own MinGit and a git the containers already read are used
    /// at once; any other must lie where a container may be given a folder, and this Windows user must be able to change its permissions.</summary>
    public static string? WhyNotUsableByDefault(AiHandsHost host, GitFound found)
    {
        // HiNC's MinGit and a folder ALL APPLICATION PACKAGES already reads need no grant, so no
        // location or permission check applies.
        if (found.State.Kind == "hinc" || ContainersRead(found.ToolRoot)) return null;
        var problems = AdminLocationCheck.CheckToolFolder(found.ToolRoot, host.ProtectedPlaces);
        if (problems.Count > 0)
            return $"its folder {found.ToolRoot} lies where no container may be given a folder ({string.Join(" ", problems.Select(p => p.Message))})";
        if (!CanChangePermissions(found.ToolRoot))
            return $"app containers cannot read {found.ToolRoot}, and this Windows user cannot change its permissions to give it (an administrator installed it outside Program Files)";
        return null;
    }

    /// <summary>Whether this Windows user may change the folder's permissions: whether the folder opens for WRITE_DAC.</summary>
    public static bool CanChangePermissions(string folder)
    {
        // Only WRITE_DAC is asked for, and sharing everything keeps other open handles from making
        // it fail; failure yields an invalid handle, not an exception.
        using var handle = CreateFileW(folder, 0x40000 /* WRITE_DAC */,
            7 /* shared read/write/delete */, 0, 3 /* OPEN_EXISTING */,
            0x2000000 /* FILE_FLAG_BACKUP_SEMANTICS, to open a folder */, 0);
        return !handle.IsInvalid;
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    /// <summary>Whether ALL APPLICATION PACKAGES already has the right to the folder.</summary>
    private static bool ContainersRead(string folder)
        => AclTools.Mentions(new DirectoryInfo(folder), new SecurityIdentifier("S-1-15-2-1"), true) == true;

    /// <summary>The AI's git's install into HiNC's MinGit folder, running or ended until the next install; concurrent requests await the same one.
    /// Success records the install in the manifest's gits.</summary>
    public Task<AgentGitInstallResult> InstallGitAsync(CancellationToken cancellationToken)
    {
        Task<AgentGitInstallResult> run;
        lock (sync)
        {
            // A completed run, failed or not, is replaced on the next call; a running one is
            // shared.
            if (gitRun is null || gitRun.IsCompleted) gitRun = Task.Run(InstallCoreAsync);
            run = gitRun;
        }
        return run.WaitAsync(cancellationToken);
    }

    private async Task<AgentGitInstallResult> InstallCoreAsync()
    {
        // CancellationToken.None: a caller giving up does not abort the install that others may
        // await.
        var report = await newInstaller().InstallAsync(CancellationToken.None);
        // Searched again even when the install failed, so every result carries the current state.
        var found = Detect();
        if (!report.Ok) return new AgentGitInstallResult(report.Failure, report.Reason!, found);
        if (!found.Installed)
            return new AgentGitInstallResult("other", $"{found.Path} was put in place but does not answer git --version.", found);
        try
        {
            store.Update(m =>
            {
                // Remove then add keeps one entry per MinGit folder, matched case-insensitively.
                m.Gits.RemoveAll(g => string.Equals(g.Folder, minGitFolder, StringComparison.OrdinalIgnoreCase));
                m.Gits.Add(new ManifestGit
                {
                    Folder = minGitFolder, Version = found.Kind == "hinc" ? found.Version : null, Tag = report.Tag,
                    Asset = report.Asset, Sha256 = report.Sha256,
                    InstalledUtc = DateTime.UtcNow, Seconds = Math.Round(report.Elapsed.TotalSeconds, 1)
                });
                return 0;
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TimeoutException)
        {
            // A manifest that cannot be written leaves the install reported as succeeded.
            logger.LogWarning("AI's git: installed, but {File} could not be written ({Message}).", store.FilePath, ex.Message);
        }
        return new AgentGitInstallResult(null, null, found);
    }
}
