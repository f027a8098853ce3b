using System.Net;
using System.Security.Principal;
using SyleMex.AppUpdate;
using SyleMex_webservice.Common;
using Hi.Common.PathUtils;
using Hi.HiNcKits;
using SyleMex_webservice.Ai;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SyleMex.AiHands;

///<summary>The AI's hands: an AppContainer sandbox, bound to the Admin directory, in which a helper runs the AI's commands.
///The host prepares the container while AI is on, grants it the Admin directory and the tool folders, keeps the shared
///manifest journal, checks the administrator's one-time setup and takes the container back when AI is off.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class AiHandsHost : IAgentHands, IHostedService, IDisposable
{
    /// <summary>The HiNC:AiHandsAssumeAdminSetupForTest option's name: a test option only.</summary>
    public const string AssumeAdminSetupForTestKey = "HiNC:AiHandsAssumeAdminSetupForTest";

    /// <summary>The HiNC:AiHandsCmdShellForTest option's name: a test option only; the helper is told to run commands in cmd.</summary>
    public const string CmdShellForTestKey = "HiNC:AiHandsCmdShellForTest";

    /// <summary>The helper's file name, in <see cref="AiHandsHostOptions.HelperFolder"/>.</summary>
    public const string HelperExeName = "HiNC-AiHands.exe";

    /// <summary>How long to wait between looks while another process takes the profile back.</summary>
    public static readonly TimeSpan RemovalPoll = TimeSpan.FromSeconds(2);

    private readonly AiHandsHostOptions options;
    private readonly Microsoft.Extensions.Logging.ILogger logger;
    private readonly AiSettingsProvider? settings;
    private readonly Microsoft.AspNetCore.Hosting.Server.IServer? server;
    private readonly IHostApplicationLifetime? lifetime;
    private readonly AiHandsManifestStore store;

    // ---- what the reconciling works on ----
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Raised by every ReconcileAsync call; compared with handledGeneration to know whether a call
    /// is still pending.
    /// </summary>
    private int generation;
    private bool desiredOn;
    private bool? runningOn;
    private CancellationTokenSource? runCancel;
    private int handledGeneration = -1;

    // ---- what the request threads share ----
    private readonly object state = new();
    private readonly TaskCompletionSource started = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly HashSet<HandsTurn> liveTurns = [];
    private readonly List<string> toolFolders = []; // extra folders the container is given read and execute on
    private string? sid, containerFolder;
    /// <summary>
    /// The hands start as off until the first reconcile.
    /// </summary>
    private AgentHandsAvailability availability = new("AiHandsAiOff", null, []);
    private Uri? hincUrl;
    private bool? adminSetupDone;
    private bool adminSetupFaked;
    private bool proxyCredentialsSaid;

    /// <summary>The address the container reaches HiNC with -- <c>null</c> takes the server's own address.</summary>
    public Uri? HincUrl { get { lock (state) return this.hincUrl; } set { lock (state) this.hincUrl = value; } }

    /// <summary>The folder git is in, passed on to the commands' environment.</summary>
    public string? GitCmdDirectory { get; set; }

    /// <summary>Whether the check of <see cref="AdminSetupDone"/> is faked for tests; <see langword="false"/> except while a test runs.</summary>
    public bool AdminSetupFakedForTest { get { lock (state) return adminSetupFaked; } set { lock (state) adminSetupFaked = value; } }

    /// <summary>Registers the host into the builder: itself as a singleton, as the <see cref="IAgentHands"/> and as a hosted service.</summary>
    public static void Register(WebApplicationBuilder builder)
    {
        builder.Services.AddSingleton<AiHandsHost>(sp =>
        {
            var cfg = sp.GetRequiredService<IConfiguration>();
            var env = sp.GetRequiredService<IWebHostEnvironment>();
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<AiHandsHost>>();

            var assumeRaw = cfg[AssumeAdminSetupForTestKey];
            // A value that does not parse leaves assume false, so only a value parsed as true
            // turns the test option on.
            var assumeOk = bool.TryParse(assumeRaw, out var assume);
            if (assume) logger.LogWarning("{Key} is set: the AI's hands count the administrator's one-time setup as done -- do not take it for a product setting.", AssumeAdminSetupForTestKey);
            else if (!assumeOk && !string.IsNullOrWhiteSpace(assumeRaw)) logger.LogError("{Key}={Value} is not true or false and is NOT taken.", AssumeAdminSetupForTestKey, assumeRaw);
            var shellraw = cfg[CmdShellForTestKey];
            // Parsed like the option above, so cmdShell is false unless the value parses as true.
            var shellok = bool.TryParse(shellraw, out var cmdShell);
            if (cmdShell) logger.LogWarning("{Key} is set: the AI's hands run commands in cmd although PowerShell 7 may be installed -- do not take it for a product setting.", CmdShellForTestKey);
            else if (!shellok && !string.IsNullOrWhiteSpace(shellraw)) logger.LogError("{Key}={Value} is not true or false and is NOT taken.", CmdShellForTestKey, shellraw);

            var manifestFolder = AiHandsManifestStore.DefaultFolder;
            // The containers stay away from HiNC's own places and from the hands' own places.
            var places = PathRootsStartup.ProtectedPlaces(env.ContentRootPath)
                .Concat(AdminLocationCheck.HandsPlaces(AppInstall.OperatorSettingsFile, manifestFolder))
                .ToList();
            // InstanceKeyOf upper-cases the key and trims a trailing separator. For example,
            // "C:\HiNC\" or "c:\hinc" with "Production" both give "C:\HINC|PRODUCTION".
            var o = new AiHandsHostOptions
            {
                AdminDirectory = sp.GetRequiredService<ProxyConfig>().AdminDirectory,
                PathPolicy = sp.GetRequiredService<PathPolicy>(),
                ProtectedPlaces = places,
                HelperFolder = Path.Combine(AppContext.BaseDirectory, "AiHands"),
                ManifestFolder = manifestFolder,
                InstanceKey = InstanceKeyOf(AppContext.BaseDirectory, env.EnvironmentName),
                AssumeAdminSetup = assume,
                CmdShell = cmdShell,
            };
            return new AiHandsHost(o, logger, sp.GetRequiredService<AiSettingsProvider>(), sp.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>(), sp.GetRequiredService<IHostApplicationLifetime>());
        });
        // Both registrations resolve the same singleton, so the hosted service and IAgentHands
        // share one state.
        builder.Services.AddSingleton<IAgentHands>(sp => sp.GetRequiredService<AiHandsHost>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<AiHandsHost>());
        AiHandsSetup.Register(builder);
    }

    /// <summary>The key that tells one installation and environment from another in the manifest.</summary>
    public static string InstanceKeyOf(string programFolder, string environmentName) =>
        (Path.TrimEndingDirectorySeparator(programFolder ?? "") + "|" + environmentName).ToUpperInvariant();

    /// <summary>Without a server (tests), the listening address is handed in by the caller.</summary>
    public AiHandsHost(AiHandsHostOptions options, Microsoft.Extensions.Logging.ILogger<AiHandsHost> logger, AiSettingsProvider? settings = null,
        Microsoft.AspNetCore.Hosting.Server.IServer? server = null, IHostApplicationLifetime? lifetime = null)
    {
        this.options = options;
        this.logger = logger;
        this.settings = settings;
        this.server = server;
        this.lifetime = lifetime;
        store = new AiHandsManifestStore(options.ManifestFolder);
        // Without a server no application start is awaited, so the setup check reads HincUrl at
        // once instead of waiting two minutes.
        if (server is null) started.TrySetResult(); // tests hand the listening address themselves
    }

    /// <summary>The availability's current value.</summary>
    public AgentHandsAvailability Availability { get { lock (state) return availability; } }
    /// <summary>Raised, off the lock, each time the value changes.</summary>
    public event Action<AgentHandsAvailability>? AvailabilityChanged;

    /// <summary>The container's SID -- null while it is not prepared.</summary>
    public string? ContainerSid { get { lock (state) return sid; } }

    /// <summary>The Admin directory the container is given.</summary>
    public string AdminDirectory => options.AdminDirectory;

    /// <summary>The folder of the manifest journal.</summary>
    public string ManifestFolder => options.ManifestFolder;

    /// <summary>The places the container is kept away from.</summary>
    public IReadOnlyList<PathRootsStartup.ProtectedPlace> ProtectedPlaces => options.ProtectedPlaces;

    /// <summary>Whether the administrator's one-time setup has been done -- null, while it has not been checked this run.</summary>
    public bool? AdminSetupDone { get { lock (state) return adminSetupDone; } }

    /// <summary>The container profile's name for the Admin directory, or null when no Admin directory is set.</summary>
    public string? ProfileName => !string.IsNullOrWhiteSpace(options.AdminDirectory)
        ? AppContainerProfile.NameFor(options.AdminDirectory!)
        : null;

    /// <summary>Subscribes to the AI settings and reconciles the hands with them; the listening address is read once the application has started.</summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Subscribed before the first reconcile, so a change in between is not lost; the
        // generation count merges the two.
        if (settings != null) settings.Changed += OnSettingsChanged;

        lifetime?.ApplicationStarted.Register(() =>
        {
            // An address set by the caller is kept.
            if (HincUrl is null) HincUrl = ListeningAddress(server);
            started.TrySetResult();
        });

        // Not awaited; failures are logged and shown through the availability.
        if (settings != null) ReconcileAsync(settings.Current.IsConfigured);
        return Task.CompletedTask;
    }

    private void OnSettingsChanged(AiSettingsSnapshot snapshot) => ReconcileAsync(snapshot.IsConfigured);

    /// <summary>Unsubscribes, stops the reconciling and drops this process's claims from the manifest.</summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        if (settings != null) settings.Changed -= OnSettingsChanged;
        // Cancels a running reconcile and any wait on the gate.
        stopping.Cancel();
        try
        {
            // Only this process's claims go. The instance stays an owner, so stopping alone never
            // makes its profile unheld.
            store.Update(m =>
            {
                foreach (var p in m.Profiles)
                    p.Claims.RemoveAll(c => c.Pid == Environment.ProcessId);
                // The value returned is not used.
                return 0;
            }, true, false, TimeSpan.FromSeconds(2));
        }
        catch (Exception ex)
        {
            // DropDeadClaims removes the claim once this process has exited.
            logger.LogWarning("AI hands: this process's claim in {File} could not be taken out ({Message}); the next start drops it.", store.FilePath, ex.Message);
        }
        return Task.CompletedTask;
    }

    // ---- reconciling ----

    /// <summary>Sets the desired state and runs one ordered preparing or taking back, one at a time.</summary>
    public async Task ReconcileAsync(bool aiOn)
    {
        lock (state)
        {
            desiredOn = aiOn;
            generation++;
            // Only a run heading the other way is cancelled; a run already heading toward the new
            // state is left to finish.
            if (runningOn is { } running && running != aiOn) runCancel?.Cancel();
        }
        // Yielding hands control back to the caller at once, so StartAsync and the settings event
        // never wait on the gate or on preparing.
        await Task.Yield();
        try
        {
            // When stopping is cancelled the gate was never taken, so this return must not reach
            // the finally that releases it.
            await gate.WaitAsync(stopping.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        bool desired = false;
        CancellationTokenSource? turnCancel = null;
        try
        {
            try
            {
                int turn;
                lock (state)
                {
                    turn = generation;
                    desired = desiredOn;
                }

                // Several calls can queue on the gate while one runs. The first to get in takes
                // the latest generation, and the rest find it already handled and leave, so a
                // burst of changes ends in one run for the last desired state.
                if (turn == handledGeneration) return; // nothing left to do
                handledGeneration = turn;

                // A repeat of "on" builds nothing again once the container is in use. A failed or
                // unfit state still falls through and is tried again.
                if (desired && IsPrepared()) return;

                turnCancel = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
                lock (state)
                {
                    runCancel = turnCancel;
                    runningOn = desired;
                }

                if (desired) await PrepareAsync(turnCancel.Token);
                else TurnOff(turnCancel.Token);
            }
            catch (OperationCanceledException) when (turnCancel?.IsCancellationRequested ?? false)
            {
                // Only a cancel of this run lands here. A cancelled preparing leaves the hands off
                // rather than half-built, and a cancelled taking back leaves the availability as
                // it was.
                if (desired) SetAvailability(new AgentHandsAvailability("AiHandsAiOff", null, []));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "AI hands: could not be {What}.", desired ? "prepared" : "taken back");
                SetAvailability(desired
                    ? new AgentHandsAvailability("AiHandsFailed", ex.Message, [])
                    : new AgentHandsAvailability("AiHandsAiOff", $"Taking the hands back failed: {ex.Message}", []));
            }
        }
        finally
        {
            // Cleared under the lock before the source is disposed, so a later ReconcileAsync
            // never cancels a disposed source.
            lock (state) { runCancel = null; runningOn = null; }
            turnCancel?.Dispose();
            gate.Release();
        }
    }

    // ---- preparing the container ----

    /// <summary>Whether the container is prepared and in use.</summary>
    private bool IsPrepared()
    {
        // Failed or unfit states count as not prepared, so the next reconcile with AI on tries
        // again.
        lock (state) return sid != null
            && availability.Code is "AiHandsAvailable" or "AiHandsAdminSetupNeeded";
    }

    /// <summary>Checks the administrator's one-time setup again; <see langword="false"/> when the container is not prepared.</summary>
    public async Task<bool> RecheckAdminSetupAsync()
    {
        // Takes the gate so a recheck never runs during preparing or taking back.
        await gate.WaitAsync(stopping.Token);
        try
        {
            string? currentSid;
            lock (state) currentSid = sid;
            if (currentSid is null) return false;
            // The ungranted items are carried over from the current availability.
            await CheckAdminSetupAsync(currentSid, Availability.UngrantedSubtrees, stopping.Token);
            return true;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Notes that the administrator's one-time setup was run, and drops the last recorded check of it from the manifest.</summary>
    public void NoteAdminSetupRun(bool done)
    {
        // The flag is set even when no Admin directory is set and there is no record to drop.
        lock (state) adminSetupDone = done;
        var af = options.AdminDirectory;
        if (string.IsNullOrWhiteSpace(af)) return;
        var name = AppContainerProfile.NameFor(af);
        try
        {
            store.Update(m => m.AdminSetups.RemoveAll(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)), true, false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TimeoutException)
        {
            logger.LogWarning("AI hands: the last check of the administrator's setup in {File} could not be dropped ({Message}).", store.FilePath, ex.Message);
        }
    }

    /// <summary>Prepares the container: takes back the profiles no longer used, checks the Admin directory's location, claims the profile in the manifest, creates or opens it, grants it the tool folders and the Admin directory and checks the administrator's one-time setup.</summary>
    private async Task PrepareAsync(CancellationToken cancellationToken)
    {
        var af = options.AdminDirectory;
        var me = ManifestClaim.OfThisProcess(options.InstanceKey);
        var name = string.IsNullOrWhiteSpace(af) ? null : AppContainerProfile.NameFor(af!);

        // Profiles this instance used before, such as those for another Admin directory, are
        // released first, even when no Admin directory is set below.
        TakeBackOthers(name, me, cancellationToken);

        if (string.IsNullOrWhiteSpace(af))
        {
            logger.LogWarning("AI hands: not built -- no Admin directory is set (ProxyConfig:AdminDirectory).");
            SetAvailability(new AgentHandsAvailability("AiHandsLocationUnfit", "No Admin directory is set (ProxyConfig:AdminDirectory).", []));
            return;
        }

        var bad = AdminLocationCheck.Check(options.PathPolicy, options.ProtectedPlaces);
        if (bad.Count > 0)
        {
            foreach (var p in bad)
                logger.LogWarning("[AiHands-Location--{Code}] {Message}", p.Code, p.Message);
            SetAvailability(new AgentHandsAvailability(
                "AiHandsLocationUnfit", string.Join(" ", bad.Select(p => $"[{p.Code}] {p.Root}" + (p.Place == null ? "." : $" holds {p.Place}."))), []));
            return;
        }

        if (!Directory.Exists(af))
        {
            logger.LogWarning("AI hands: not built -- the Admin directory {Admin} is not there.", af);
            // Unlike an unfit location, a missing directory is reported as a failure.
            SetAvailability(new AgentHandsAvailability("AiHandsFailed", $@"The Admin directory {af} is not there.", []));
            return;
        }

        var helperExe = Path.Combine(options.HelperFolder, HelperExeName);
        if (!File.Exists(helperExe))
        {
            logger.LogWarning("AI hands: not built -- the helper {Exe} is not there.", helperExe);
            SetAvailability(new AgentHandsAvailability("AiHandsFailed", $@"The hands' helper {helperExe} is not there.", []));
            return;
        }

        // Shown only after the checks above pass, while the claim and grants take place.
        SetAvailability(new AgentHandsAvailability("AiHandsPreparing", null, []));
        var profileSid = AppContainerProfile.DeriveSid(name!);

        // Claim the profile in the manifest; wait while another live process is taking it back.
        bool alreadyGranted;
        while (true)
        {
            var (wait, granted) = store.Update(m =>
            {
                DropDeadClaims(m);
                var e = m.Profile(name);
                // Another live process is removing this profile, so the manifest is left as it is
                // and the loop waits. A removal marked by this process, or by one that has exited,
                // is cleared below and the claim goes ahead.
                if (e?.RemovingBy is { } r && !r.Is(me) && r.IsAlive()) return (true, false);
                if (e == null)
                {
                    e = new ManifestProfile { Name = name!, Sid = profileSid, Admin = af!, State = "granting" };
                    m.Profiles.Add(e);
                }
                e.RemovingBy = null; e.RemovalProblem = null;
                // The grant counts as done only when it finished for this same Admin directory.
                // Otherwise the state goes back to "granting", so an interrupted grant, or one for
                // a moved directory, is redone in full.
                var isGranted = e.State == "granted" && string.Equals(e.Admin, af, StringComparison.OrdinalIgnoreCase);
                if (!isGranted) e.State = "granting";
                e.Sid = profileSid; e.Admin = af!;
                if (!e.Owners.Contains(options.InstanceKey)) e.Owners.Add(options.InstanceKey);
                // The own claim is removed before it is added, so a process that prepares again
                // holds one claim, not several.
                e.Claims.RemoveAll(c => c.Pid == me.Pid);
                e.Claims.Add(me);
                return (false, isGranted);
            }, true, true);
            if (!wait)
            {
                alreadyGranted = granted;
                break;
            }
            SetAvailability(new AgentHandsAvailability("AiHandsPreparing", "Another HiNC is taking this Admin directory's sandbox back; waiting for it.", []));
            // The wait takes the run's token, so turning AI off meanwhile ends the preparing.
            await Task.Delay(RemovalPoll, cancellationToken);
        }
        WarnOfNestedAdmins(name!, af!);

        var openedSid = AppContainerProfile.CreateOrOpen(name!, af!, out bool registered);
        // The SID derived from the name is what the manifest recorded; a profile answering with
        // another SID gets no grant and the run fails.
        if (openedSid != profileSid)
            throw new InvalidOperationException($"The profile {name} has the SID {openedSid}, not the {profileSid} derived from its name.");
        var folder = AppContainerProfile.FolderPath(profileSid);
        logger.LogInformation("AI hands: profile {Name} ({Sid}) {How} for the Admin directory {Admin}.", name, profileSid, registered ? "registered" : "reused", af);

        // The helper folder is granted first, since every turn runs the helper from it.
        GrantToolFolderCore(name!, profileSid, options.HelperFolder, cancellationToken);
        string[] folders;
        // Copied under the lock, since GrantToolFolder adds to the list.
        lock (state) folders = toolFolders.ToArray();
        foreach (var toolFolder in folders) GrantToolFolderCore(name!, profileSid, toolFolder, cancellationToken);

        // alreadyGranted tells GrantTree whether the manifest holds a finished grant of this same
        // Admin directory.
        var report = AclTools.GrantTree(af!, profileSid, "(OI)(CI)M", alreadyGranted, cancellationToken);
        // A hard-linked file carries one entry under all its names, so granting it here would
        // reach it outside the Admin directory too. The run stops with the manifest still at
        // "granting" and no SID set.
        if (report.Refused)
        {
            logger.LogWarning("AI hands: not built -- {Count} file(s) in the Admin directory {Admin} are also named outside it (hard links), and giving the Admin directory would give those too: {List}. Break the links (git repack -a -d in the repository, or clone it again with --no-hardlinks) and restart HiNC.",
                report.SharedOutside.Count, af, string.Join("; ", report.SharedOutside.Take(20)) + (report.SharedOutside.Count > 20 ? "; ..." : ""));
            SetAvailability(new AgentHandsAvailability("AiHandsSharedFilesOutside",
                $"{report.SharedOutside.Count} file(s) also named outside the Admin directory, e.g. {string.Join("; ", report.SharedOutside.Take(5))}", []));
            return;
        }
        // IsUnder both ways means the unreached path is the Admin directory itself. Items below it
        // that could not be given are only reported and listed in the availability.
        if (report.Unreached.Any(u => AclTools.IsUnder(u, af!) && AclTools.IsUnder(af!, u)))
        {
            logger.LogWarning("AI hands: not built -- the container could not be given the Admin directory {Admin} itself{Icacls}.", af, report.Top is null ? "" : ": " + report.Top.Output);
            SetAvailability(new AgentHandsAvailability("AiHandsFailed", $@"The container could not be given the Admin directory {af}.", []));
            return;
        }
        logger.LogInformation("AI hands: the container was given the Admin directory {Admin} in {Seconds:0.0} s ({How}; {Folders} folders, {Files} files walked, {Fixed} given explicitly, {Links} links not followed); {Count} item(s) could not be given{List}",
            af, report.Elapsed.TotalSeconds, report.Top is null ? "its entry was there already" : "icacls on the top folder, inherited below",
            report.Folders, report.Files, report.FixedExplicitly, report.Links, report.Unreached.Count,
            report.Unreached.Count == 0 ? "." : ": " + string.Join("; ", report.Unreached.Take(20)) + (report.Unreached.Count > 20 ? "; ..." : ""));

        // "granted" is written only after GrantTree, so a run cut short leaves "granting" and the
        // next run redoes the grant.
        store.Update(m =>
        {
            var e = m.Profile(name);
            if (e != null)
            {
                e.State = "granted"; e.GrantedUtc = DateTime.UtcNow;
                e.GrantSeconds = Math.Round(report.Elapsed.TotalSeconds, 1);
                e.Ungranted = [.. report.Unreached];
            }
            return 0;
        }, true, true);
        // The SID is set only now, so LaunchFor and IsSandboxConnection never see a container
        // whose grant is not yet recorded.
        lock (state) { sid = profileSid; containerFolder = folder; }
        await CheckAdminSetupAsync(profileSid, report.Unreached, cancellationToken);
    }

    /// <summary>Drops this instance's ownership and this process's claims from every profile but <paramref name="keep"/>, and takes back the profiles no one holds any longer.</summary>
    private void TakeBackOthers(string? keep, ManifestClaim me, CancellationToken cancellationToken)
    {
        var unheld = store.Update(m =>
        {
            DropDeadClaims(m);
            foreach (var e in m.Profiles.Where(p => !p.Name.Equals(keep ?? "", StringComparison.OrdinalIgnoreCase)))
            {
                e.Owners.RemoveAll(o => o == options.InstanceKey);
                e.Claims.RemoveAll(c => c.Pid == me.Pid);
            }
            return m.Profiles.Where(p => !p.Name.Equals(keep ?? "", StringComparison.OrdinalIgnoreCase)
                && p.Owners.Count == 0 && p.Claims.Count == 0
                && (p.RemovingBy == null || !p.RemovingBy.IsAlive()))
                .Select(p => p.Name).ToList();
        }, true, false);
        // Each profile is taken back after the manifest update returns. TakeBack may still find a
        // profile used again and leave it alone.
        foreach (var name in unheld) TakeBack(name, me, cancellationToken);
    }

    /// <summary>Warns when the Admin directory and another profile's Admin directory lie one inside the other.</summary>
    private void WarnOfNestedAdmins(string name, string admin)
    {
        var others = store.Read().Profiles.Where(p => !p.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(p.Admin)).ToList();
        foreach (var e in others)
        {
            if (AclTools.IsUnder(admin, e.Admin) || AclTools.IsUnder(e.Admin, admin))
                logger.LogWarning("AI hands: the Admin directory {Admin} and {Other} (another HiNC's) lie one inside the other: the outer one's container reaches the inner Admin directory too.", admin, e.Admin);
        }
    }

    /// <summary>Checks the administrator's one-time setup: every folder above the Admin directory carries the container's entry, and HiNC's address is reached from the container.</summary>
    private async Task CheckAdminSetupAsync(string profileSid, IReadOnlyList<string> ungranted, CancellationToken cancellationToken)
    {
        var admin = options.AdminDirectory;
        var sidObject = new SecurityIdentifier(profileSid);
        var ancestors = AppContainerProfile.Ancestors(admin!);
        // A null answer counts as no entry.
        var withAce = ancestors.Where(a => AclTools.Mentions(new DirectoryInfo(a), sidObject, true).GetValueOrDefault()).ToList();

        var loopback = await LoopbackReachableAsync(cancellationToken);

        // Done only when every folder above carries the entry and the loopback connection works.
        // For example, 3 of 4 folders with the entry is not done, even when the address is
        // reached.
        var setupDone = withAce.Count == ancestors.Count && loopback;
        var faked = AdminSetupFakedForTest;
        var done = setupDone || faked;

        lock (state) adminSetupDone = done;
        store.Update(m =>
        {
            var name = AppContainerProfile.NameFor(admin!);
            m.AdminSetups.RemoveAll(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // A check that found nothing is not recorded; the earlier record is removed above
            // either way.
            if (withAce.Count > 0 || loopback)
                m.AdminSetups.Add(new ManifestAdminSetup
                {
                    Name = name, Sid = profileSid, Admin = admin!, AncestorsWithAce = withAce,
                    LoopbackReachable = loopback, CheckedUtc = DateTime.UtcNow
                });
            return 0;
        }, true, true);
        logger.LogInformation("AI hands: the administrator's one-time setup for {Admin} is {State}: {With} of {All} folders above it carry the container's entry, HiNC's address {Url} is {Reach} from the container.",
            admin, setupDone ? "done" : faked ? "counted as done (a faked run, test only)" : "not done", withAce.Count, ancestors.Count,
            HincUrl?.ToString() ?? "(not listening yet)", loopback ? "reached" : "not reached");

        // AssumeAdminSetup makes the hands available but leaves AdminSetupDone as checked, while
        // the faked run sets AdminSetupDone too.
        if (done || options.AssumeAdminSetup)
            SetAvailability(new AgentHandsAvailability("AiHandsAvailable",
                setupDone ? null : faked ? "HiNC:AiHandsAdminSetupLaunchForTest faked the setup." : $"{AssumeAdminSetupForTestKey} is set.", [.. ungranted]));
        else
        {
            SetAvailability(new AgentHandsAvailability("AiHandsAdminSetupNeeded", $"{withAce.Count} of {ancestors.Count} folders above the Admin directory carry the container's entry; HiNC's address is {(loopback ? "" : "not ")}reached from the container.", [.. ungranted]));
        }
    }

    /// <summary>Whether the container reaches HiNC's listening address; waits up to two minutes for the server to start.</summary>
    private async Task<bool> LoopbackReachableAsync(CancellationToken cancellationToken)
    {
        // Waits for the application to start, or up to two minutes; without a server this
        // completes at once. A cancelled delay completes WhenAny without throwing, and the address
        // is then read as it stands.
        await Task.WhenAny(started.Task, Task.Delay(TimeSpan.FromMinutes(2), cancellationToken));
        var url = HincUrl;
        if (url == null) return false;
        try
        {
            // With internet off, only the loopback path to HiNC is tried.
            using var turn = StartHelper("admin-setup-check", null, internet: false);
            var failure = await turn.ConnectAsync(url.Host, url.Port, options.LoopbackTimeout, cancellationToken);
            return failure == null;
        }
        catch (Exception ex) when ((ex is AgentHandsException or OperationCanceledException) && !cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning("AI hands: the container's connection to {Url} could not be tried ({Message}).", url, ex.Message);
            return false;
        }
    }

    /// <summary>Stops the live turns, forgets the container and takes back the profiles no one holds any longer.</summary>
    private void TurnOff(CancellationToken cancellationToken)
    {
        // Live turns stop and the SID is cleared before the manifest is touched, so LaunchFor
        // refuses while the container is being taken back.
        StopLiveTurns();
        lock (state) { sid = null; containerFolder = null; }
        SetAvailability(new AgentHandsAvailability("AiHandsAiOff", null, []));

        var me = ManifestClaim.OfThisProcess(options.InstanceKey);
        var taken = store.Update(m =>
        {
            DropDeadClaims(m);
            foreach (var e in m.Profiles)
            {
                e.Owners.RemoveAll(o => o == options.InstanceKey);
                e.Claims.RemoveAll(c => c.Pid == me.Pid);
            }
            // A profile is taken back only when no instance owns it, no live process claims it and
            // no live process is already removing it.
            return m.Profiles.Where(p => p.Owners.Count == 0 && p.Claims.Count == 0 && (p.RemovingBy == null || !p.RemovingBy.IsAlive())).Select(p => p.Name).ToList();
        }, true, false);
        foreach (var name in taken) TakeBack(name, me, cancellationToken);
    }

    /// <summary>Takes one profile back: its grants and the profile itself.</summary>
    private void TakeBack(string name, ManifestClaim me, CancellationToken cancellationToken)
    {
        // Read first, because the log needs the Admin directory and tool folders that the removal
        // takes out of the manifest.
        var before = store.Read().Profile(name);
        var report = AiHandsRemoval.TakeBack(store, name, me, cancellationToken);
        if (report == null)
        {
            logger.LogInformation("AI hands: profile {Name} is left alone (used again, or another process is taking it back).", name);
            return;
        }
        if (report.Complete)
        {
            logger.LogInformation("AI hands: profile {Name} taken back from {Admin} and {Tools} tool folder(s) in {Seconds:0.0} s; profile deleted (0x{Result:X8}).",
                name, before?.Admin, before?.ToolFolders.Count ?? 0, report.Elapsed.TotalSeconds, report.DeleteResult);
            return;
        }
        logger.LogWarning("AI hands: profile {Name} ({Sid}) was not taken back in full from {Admin}: {Problem} It stays in {File} and is tried again.",
            name, before?.Sid, before?.Admin, report.Problem, store.FilePath);
    }

    private void StopLiveTurns()
    {
        HandsTurn[] turns;
        // Copied first, because each disposed turn's end callback removes it from liveTurns, which
        // would change the set while it is walked.
        lock (liveTurns) turns = liveTurns.ToArray();
        foreach (var turn in turns) turn.Dispose();
    }

    private static void DropDeadClaims(AiHandsManifest m)
    {
        foreach (var p in m.Profiles)
            p.Claims.RemoveAll(c => !c.IsAlive());
    }

    /// <summary>Gives the container read and execute on a tool folder, now and whenever it is prepared again.</summary>
    public void GrantToolFolder(string folder)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        // Checked before the gate, so a folder in a protected place is neither recorded nor
        // granted.
        var bad = AdminLocationCheck.CheckToolFolder(full, options.ProtectedPlaces);
        if (bad.Count > 0)
            throw new InvalidOperationException($"The tool folder {full} lies where no container may reach: " + string.Join(" ", bad.Select(p => p.Message)));
        gate.Wait(stopping.Token);
        try
        {
            string? currentSid;
            lock (state)
            {
                currentSid = sid;
                // Kept even when the container is not prepared, so the next PrepareAsync grants it
                // before the exception below reaches the caller.
                if (!toolFolders.Contains(full, StringComparer.OrdinalIgnoreCase)) toolFolders.Add(full);
            }
            if (currentSid == null)
                throw new InvalidOperationException("The AI hands are not prepared; the folder is given when they are.");
            GrantToolFolderCore(AppContainerProfile.NameFor(options.AdminDirectory), currentSid, full, stopping.Token);
        }
        finally
        {
            gate.Release();
        }
    }

    private void GrantToolFolderCore(string name, string profileSid, string folder, CancellationToken cancellationToken)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        // The folder is written to the profile's entry before the grant, so a taking back finds
        // every folder it was given. Without an entry nothing is granted.
        var recorded = store.Update(m =>
        {
            var e = m.Profile(name);
            if (e == null) return false;
            if (!e.ToolFolders.Contains(full, StringComparer.OrdinalIgnoreCase)) e.ToolFolders.Add(full);
            return true;
        }, true, true);
        if (!recorded) return;

        if (!Directory.Exists(full))
        {
            logger.LogWarning("AI hands: the tool folder {Folder} is not there.", full);
            return;
        }
        var report = AclTools.GrantTree(full, profileSid, "(OI)(CI)RX", true, cancellationToken);
        // Refused hard links and unreached items are only logged here; a tool folder never stops
        // the preparing.
        if (report.Refused || report.Unreached.Count > 0)
            logger.LogWarning("AI hands: the container could not be given read and execute on {Count} item(s) of {Folder}: {List}",
                Math.Max(report.Unreached.Count, report.SharedOutside.Count), full, string.Join("; ", report.Unreached.Concat(report.SharedOutside).Take(10)));
    }

    // ---- the tool gateway's back side ----

    /// <summary>How the helper is launched in the prepared container for one turn.</summary>
    public HandsLaunch LaunchFor(IReadOnlyDictionary<string, string>? environment, bool internet)
    {
        string? currentSid, currentFolder;
        lock (state) { currentSid = sid; currentFolder = containerFolder; }
        if (currentSid == null) throw new InvalidOperationException("The AI hands are not prepared.");
        // The warning is given once for the life of the host.
        if (!proxyCredentialsSaid)
        {
            if (HandsEnvironment.HostProxyHasCredentials(Environment.GetEnvironmentVariable))
            {
                proxyCredentialsSaid = true;
                logger.LogWarning("AI hands: HiNC's proxy setting holds a user name or password; the AI's commands get the proxy's address without them.");
            }
        }
        var env = HandsEnvironment.Build(Environment.GetEnvironmentVariable, currentFolder!, GitCmdDirectory, HandsEnvironment.ReadSystemProxy(), environment);
        HandsEnvironment.MakeFolders(env);
        return new HandsLaunch
        {
            ExePath = Path.Combine(options.HelperFolder, HelperExeName),
            Arguments = options.CmdShell ? "--cmd-shell" : "",
            WorkingDirectory = options.AdminDirectory,
            Environment = env,
            AppContainerSid = currentSid,
            InternetClient = internet,
        };
    }

    /// <summary>Starts the helper for one turn and keeps it among the live turns until it ends.</summary>
    private HandsTurn StartHelper(string turnId, IReadOnlyDictionary<string, string>? environment, bool internet)
    {
        // The end callback removes the turn from the live turns, so StopLiveTurns only reaches
        // turns still running.
        var turn = HandsTurn.Start(LaunchFor(environment, internet), turnId, logger, t => { lock (liveTurns) liveTurns.Remove(t); });
        lock (liveTurns) liveTurns.Add(turn);
        return turn;
    }

    // ---- IAgentHands ----

    /// <summary>Whether a connection comes from the container.</summary>
    public bool IsSandboxConnection(IPAddress remoteAddress, int remotePort, IPAddress localAddress, int localPort) =>
        SandboxConnection.IsFromSandbox(remoteAddress, remotePort, localAddress, localPort, ContainerSid);

    /// <summary>Opens one AI turn in the container; throws when the hands are not available.</summary>
    public IAgentHandsTurn StartTurn(string turnId, IReadOnlyDictionary<string, string>? environment, bool internet)
    {
        var a = Availability;
        if (!a.IsAvailable) throw new InvalidOperationException($"The AI hands are not available ({a.Code}).");
        return StartHelper(turnId, environment, internet);
    }

    // ---- local: the availability and the listening address ----

    /// <summary>Sets the availability, logs it and raises <see cref="AvailabilityChanged"/> when it changed.</summary>
    private void SetAvailability(AgentHandsAvailability next)
    {
        lock (state)
        {
            // Compared by value, so a repeated state raises no event and writes no log line.
            if (availability == next
                || (availability.Code == next.Code && availability.Detail == next.Detail
                    && availability.UngrantedSubtrees.SequenceEqual(next.UngrantedSubtrees))) return;
            availability = next;
        }
        logger.LogInformation("AI hands: {Code}{Detail}{Ungranted}", next.Code, next.Detail == null ? "" : " -- " + next.Detail,
            next.UngrantedSubtrees.Count == 0 ? "" : $" ({next.UngrantedSubtrees.Count} item(s) in the Admin directory the container could not be given)");
        // A failing handler is only logged, so it cannot break the reconciling that set the state.
        try { AvailabilityChanged?.Invoke(next); }
        catch (Exception ex) { logger.LogError(ex, "AI hands: a handler of AvailabilityChanged failed."); }
    }

    /// <summary>The server's listening address.</summary>
    public static Uri? ListeningAddress(Microsoft.AspNetCore.Hosting.Server.IServer? server) =>
        ApiToolExecutor.ListeningAddress(server);

    /// <summary>Stops the reconciling and the live turns.</summary>
    public void Dispose() { stopping.Cancel(); StopLiveTurns(); }
}
