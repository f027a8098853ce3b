using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Hi.Common;
using Hi.HiNcKits.Cloud;
using Hi.Licenses;
using Hi.MachiningProcs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SyleMex.AppUpdate;
using SyleMex.HostSettings;
using SyleMex_webservice.Environments;
using SyleMex_webservice.Mech;
using SyleMex_webservice.Mech.Topology;

namespace SyleMex.Cloud;

/// <summary>A cloud sign-in: the operator's login and password, the take-over and remember flags, and the
/// consents (the terms version shown and the analytics opt-in).</summary>
public sealed class CloudLoginRequest
{
    public string? Login { get; set; }
    public string? Password { get; set; }
    public bool TakeOver { get; set; }
    public bool Remember { get; set; }
    public string? TermsVersion { get; set; }

    public bool? AnalyticsOptIn { get; set; }
}

/// <summary>Just the consents: the terms version shown and the analytics opt-in.</summary>
public sealed class CloudConsentRequest
{
    public string? TermsVersion { get; set; }

    public bool? AnalyticsOptIn { get; set; }
}

/// <summary>The restart into the cloud sign-in page.</summary>
public static class CloudRestart
{
    /// <summary>A cloud restart is pending: the host is stopping to be started again.</summary>
    public static bool Pending { get; private set; }

    /// <summary>Marks the restart as pending and stops the host after the given delay.</summary>
    public static void StopForRestart(IHostApplicationLifetime lifetime, TimeSpan delay)
    {
        ArgumentNullException.ThrowIfNull(lifetime);
        // Pending is set before the stop is scheduled, so the ApplicationStopping callback in
        // AttachHost reads this stop as a restart and passes true to Shutdown.
        Pending = true;
        _ = Task.Delay(delay).ContinueWith(_ => lifetime.StopApplication(), TaskScheduler.Default);
    }

    /// <summary>Starts a new HiNC that shows the cloud sign-in page.</summary>
    public static void Restart()
    {
        try
        {
            int? pid = AppInstall.StartAgain([.. AppInstall.LaunchArgs, "--cloud-restart"]);
            Console.WriteLine($" HiNC restarts (PID {pid}) and shows the cloud sign-in page.");
        }
        catch (Exception ex)
        {
            AppInstall.WriteServiceLineWithoutHost(
                LogLevel.Error,
                $"HiNC could not restart itself to its cloud sign-in page ({ex.GetType().Name}: {ex.Message}); start it again by hand.");
        }
    }
}

/// <summary>
/// The pre-host bootstrap of the cloud client: decides the licence source (the
/// HiNC:LicenseSource setting, the configured cloud servers, the hi-key and the channel) and,
/// when the cloud source is chosen, starts the cloud lease client.
/// </summary>
[SupportedOSPlatform("windows")]
public static class CloudStartup
{
    public const string CloudChannel = "win-cloud";

    public const string DefaultChannel = "win";

    public const string SettingsSection = "Cloud";

    /// <summary>
    /// Starts on the null logger: bootstrap lines are dropped until StartConsoleLoggers or
    /// AttachHost gives it a real inner logger.
    /// </summary>
    private static readonly ForwardingLogger log = new ForwardingLogger(Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance);

    private static ILoggerFactory? consoleLoggers;

    private static PosixSignalRegistration? consoleCloseGuard;

    /// <summary>
    /// Filled by ParseSetting and kept, so the setting problem is logged again once the host's
    /// logging is in place.
    /// </summary>
    private static string? settingProblem;

    static CloudStartup()
    {
        string? channel = typeof(CloudStartup).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "ProductChannel")?.Value;
        // An assembly without a non-empty ProductChannel metadata entry runs as the "win" channel.
        Channel = string.IsNullOrEmpty(channel) ? DefaultChannel : channel;
    }

    public static string Channel
    {
        get;
    }

    public static CloudConfig? Config
    {
        get;
        private set;
    }

    public static LicenseSourceDecision? Decision
    {
        get;
        private set;
    }

    /// <summary>True once the cloud lease client is the licence source.</summary>
    public static bool IsCloud => Config != null;

    public static ILogger Logger => log;

    /// <summary>
    /// Decides the licence source, prepares the cloud lease client when the cloud source is
    /// chosen, and reports the decision. Returns false when HiNC must not start (exit code in
    /// <see cref="Environment.ExitCode"/>).
    /// </summary>
    public static bool Begin(string[] args)
    {
        IConfiguration early = AppInstall.ReadHostSettings(args, out string environmentName);
        CloudConfig? config = null;
        // The cloud settings are bound only when Cloud:Servers exists; otherwise config stays
        // null.
        if (early.GetSection("Cloud:Servers").Exists())
        {
            config = new CloudConfig();
            early.GetSection(SettingsSection).Bind(config);
        }
        string? sourceSetting = early["HiNC:LicenseSource"];
        LicenseSourceSetting setting = LicenseSourceChoice.ParseSetting(sourceSetting, ref settingProblem);
        // The console logger is started early only when a cloud source is possible; the second
        // call after the decision returns at once if it already exists.
        if (config != null || !string.IsNullOrWhiteSpace(sourceSetting) || Channel == CloudChannel)
            StartConsoleLoggers();

        LicenseSourceDecision decision = LicenseSourceChoice.Decide(
            setting,
            sourceSetting,
            config?.OrderedServers().Count > 0,
            LicenseSourceChoice.HiKeyPresent(AppContext.BaseDirectory),
            Channel == CloudChannel,
            AppInstall.RestartedByCloud,
            ProbeSentinel);

        Decision = decision;
        if (decision.Source != LicenseSourceKind.None)
            StartConsoleLoggers();
        if (settingProblem != null)
            log.LogError("{Problem}", settingProblem);
        log.LogInformation("Licence source: {Reason}.", decision.Reason);
        if (decision.Warning is { } warning)
            log.LogWarning("{Warning}", warning);

        if (decision.Source == LicenseSourceKind.None)
        {
            if (SentinelStartGate.Pass(early, environmentName))
                return true;
            // Exit code 77 marks a start refused by the Sentinel gate; the caller reads it from
            // Environment.ExitCode.
            Environment.ExitCode = 77;
            ReleaseConsoleLoggers();
            return false;
        }
        if (decision.Source == LicenseSourceKind.Unavailable)
        {
            log.LogError(
                "No licence server is configured ({Section}:Servers; the settings file to edit is {File}): HiNC cannot sign in.",
                SettingsSection,
                AppInstall.OperatorSettingsFile);
            // An explicit Cloud setting with no servers gets its own error page slug.
            string slug = setting == LicenseSourceSetting.Cloud ? "cloud-no-servers" : "no-servers";
            CloudLoginHost.RunError(args, slug, decision.Reason, log);
            ReleaseConsoleLoggers();
            return false;
        }

        // Config is set only after the None and Unavailable paths have returned, so IsCloud is
        // false whenever the Sentinel gate or the error page decided the start.
        Config = config;
        AppInstall.OnCloudLease = true;
        CppLogUtil.SetLogFunc(msg => log.LogInformation("{Message}", msg));

        CloudStartResult result;
        try
        {
            // Blocks the bootstrap thread until the client has started; GetResult rethrows the
            // client's own exception, not an AggregateException.
            result = CloudLeaseClient.StartAsync(
                    config!, log, null, null, AppInstall.HandedOverByCloud)
                .GetAwaiter()
                .GetResult();
        }
        catch (Exception ex)
        {
            log.LogCritical(ex, "The cloud lease client could not start: {Message}", ex.Message);
            CloudLoginHost.RunError(args, "start-failed", $"the cloud licence client could not start: {ex.Message}", log);
            ReleaseConsoleLoggers();
            return false;
        }

        GuardConsoleClose();
        log.LogInformation(
            "Cloud lease at start: {State} ({Role}); {Decision}.",
            result.State,
            result.IsHolder ? "holder" : "secondary",
            result.HasLease ? "HiNC starts" : "the sign-in page is served");
        if (result.HasLease)
            return true;

        // When Run returns true, HiNC goes on to start, and the close guard and console loggers
        // stay for AttachHost to end.
        bool reverted = CloudLoginHost.Run(result, args, log);
        if (!reverted)
        {
            EndConsoleCloseGuard();
            ReleaseConsoleLoggers();
        }
        return reverted;
    }

    private static void GuardConsoleClose()
    {
        // Any earlier registration is disposed first, so at most one close handler is active.
        consoleCloseGuard?.Dispose();
        // Registered between the lease client's start and AttachHost: closing the console in that
        // window ends the lease client as a non-restart.
        consoleCloseGuard = PosixSignalRegistration.Create(PosixSignal.SIGHUP, context =>
        {
            context.Cancel = true;
            log.LogInformation("The console window is closing before HiNC has started: the cloud lease client ends.");
            CloudLeaseClient.Current?.Shutdown(false);
        });
    }

    private static void EndConsoleCloseGuard()
    {
        consoleCloseGuard?.Dispose();
        consoleCloseGuard = null;
    }

    /// <summary>
    /// Probes the Sentinel key; a probe that fails counts as refused.
    /// </summary>
    private static SentinelProbeResult ProbeSentinel()
    {
        try
        {
            return LicenseSourceChoice.ProbeSentinel();
        }
        catch (Exception ex)
        {
            log.LogError(ex, "The Sentinel probe failed ({Message}): it counts as refused.", ex.Message);
            // A thrown probe gives the same result as a key that refused.
            return new SentinelProbeResult(false, -1, -1);
        }
    }

    /// <summary>
    /// Called once the host exists: moves the bootstrap log to the host's logging, binds the cloud lease
    /// client to the host's lifetime and the project's cutter prefetch, and logs the channel and the
    /// licence source in effect.
    /// </summary>
    public static void AttachHost(WebApplication app)
    {
        ArgumentNullException.ThrowIfNull(app);
        // The inner logger is swapped to the host's before the console factory is released, so no
        // bootstrap log line goes to a disposed factory.
        log.Inner = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Hi.HiNcKits.Cloud");
        ReleaseConsoleLoggers();
        if (IsCloud)
        {
            app.Lifetime.ApplicationStopping.Register(() =>
            {
                // Any of the three restart kinds makes this stop count as a restart for the lease
                // client.
                bool restarting = CloudRestart.Pending || SettingsRestart.Pending || IsUpdateApplying(app);
                CloudLeaseClient.Current?.Shutdown(restarting);
            });
        }

        // From here the host's lifetime handles stopping, so the console close guard is no longer
        // needed.
        EndConsoleCloseGuard();

        if (IsCloud && CloudLeaseClient.Current is { } lease)
        {
            var projects = app.Services.GetRequiredService<LocalProjectService>();
            // The shapes are read from the current project at each prefetch, not captured once.
            lease.ShapesToPrefetch = () => AptCutterShapes.Of(projects.MachiningProject);
            // Uses Current rather than the captured lease, so the handler is a no-op once no
            // client exists.
            projects.MachiningProjectChanged += (_, _) => CloudLeaseClient.Current?.PrefetchNow();
            lease.PrefetchNow();
        }

        string key = LicenseSourceChoice.HiKeyPresent(AppContext.BaseDirectory) ? "present" : "absent";
        // A tier of null shows as "?".
        string cloud = IsCloud && CloudLeaseClient.Current is { } shown ? $"cloud lease (tier {shown.Info.Tier ?? "?"})" : "Sentinel";
        string src = Decision?.Reason ?? "not decided";

        app.Logger.LogInformation("HiNC channel {Channel}: hi-key {HiKey}, licence source {Source} ({Reason})", Channel, key, cloud, src);
        if (settingProblem != null)
            app.Logger.LogError("{Problem}", settingProblem);
        if (Decision?.Warning is { } warning)
            app.Logger.LogWarning("{Warning}", warning);
    }

    /// <summary>
    /// Deletes the cloud identity (the device key and the data directory). Returns the exit code.
    /// </summary>
    public static int ResetIdentity()
    {
        Console.WriteLine($" HiNC cloud identity reset: the device key HiNC-Cloud-Device and {CloudLeaseClient.DefaultDataDirectory}");
        return CloudIdentityReset.Run(CloudLeaseClient.DefaultDataDirectory, "HiNC-Cloud-Device", Console.Out);
    }

    public static CloudLicenseStatus Status(string? licenseUpdateUrl)
    {
        CloudLeaseInfo? info = IsCloud ? CloudLeaseClient.Current?.Info : null;
        return new CloudLicenseStatus
        {
            Cloud = IsCloud,
            Channel = Channel,
            Version = AppUpdateService.CurrentVersion.ToString(),
            Info = info,
            UpdateNeeded = info?.LastError == "this HiNC is too old for the licence server's key: update HiNC",
            Sentinel = IsCloud ? null : ReadSentinelKey(),
            LicenseUpdateUrl = licenseUpdateUrl,
        };
    }

    private static SentinelKeyInfo? ReadSentinelKey()
    {
        try
        {
            return SentinelKeyInfo.Read();
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "The Sentinel key could not be read for the licence dialog: {Message}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// A logger for the bootstrap before the host: writes to the console.
    /// </summary>
    private static void StartConsoleLoggers()
    {
        // Idempotent: only the first call creates the console factory.
        if (consoleLoggers != null)
            return;
        consoleLoggers = Microsoft.Extensions.Logging.LoggerFactory.Create(builder => builder.AddConsole());
        log.Inner = consoleLoggers.CreateLogger("Hi.HiNcKits.Cloud");
    }

    private static void ReleaseConsoleLoggers()
    {
        // The field is cleared before disposing, so a later StartConsoleLoggers builds a new
        // factory instead of reusing the disposed one.
        ILoggerFactory? loggers = consoleLoggers;
        consoleLoggers = null;
        loggers?.Dispose();
    }

    /// <summary>True while the apply service installs files and replaces this process.</summary>
    private static bool IsUpdateApplying(WebApplication app)
    {
        try
        {
            // Any failure to read the update status counts as not applying.
            return app.Services.GetService<AppUpdateService>()?.GetStatus().Phase == AppUpdatePhase.Applying;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>Logs through one inner logger, swappable: the client exists (and may log its bootstrap choice)
/// before the host and its log providers do, so the inner logger is provisional until the host is
/// running.</summary>
public sealed class ForwardingLogger : ILogger
{
    /// <summary>
    /// Volatile, so a swap made on the bootstrap thread is seen by loggers on other threads.
    /// </summary>
    private volatile ILogger inner;

    public ForwardingLogger(ILogger first)
    {
        inner = first ?? throw new ArgumentNullException(nameof(first));
    }

    public ILogger Inner
    {
        get => inner;
        set => inner = value ?? throw new ArgumentNullException(nameof(value));
    }

    public IDisposable? BeginScope<TState>(TState state)
        where TState : notnull => inner.BeginScope(state);

    public bool IsEnabled(LogLevel logLevel) => inner.IsEnabled(logLevel);

    public void Log<TState>(
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter) => inner.Log(logLevel, eventId, state, exception, formatter);
}

/// <summary>
/// The start gate of the Sentinel licence source: passes the start check the needed parts and, on an
/// interactive desktop, asks and informs the operator with native message boxes.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SentinelStartGate
{
    private const int StdOutputHandle = -11;
    private const uint FileTypeDisk = 0x0001, FileTypePipe = 0x0003;
    private const uint MbOk = 0x0, MbYesNo = 0x4, MbIconWarning = 0x30, MbSetForeground = 0x10000, MbTopmost = 0x40000;
    private const int IdYes = 6;

    [DllImport("kernel32.dll")]
    private static extern nint GetStdHandle(int which);

    [DllImport("kernel32.dll")]
    private static extern uint GetFileType(nint handle);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(nint owner, string text, string caption, uint type);

    public static bool Pass(IConfiguration configuration, string environmentName)
    {
        return SentinelRefusalNotice.PassAtStart(new SentinelStartParts
        {
            Installed = AppInstall.IsInstalled,
            Desktop = Environment.UserInteractive,
            OutputCaptured = OutputCaptured(),
            Probe = LicenseSourceChoice.ProbeSentinel,
            ReadRuntime = () => SentinelRefusalNotice.ReadRuntimeState(SentinelRefusalNotice.LicenseManagerPath),
            Culture = CultureInfo.CurrentUICulture,
            UpdatePageUrl = CloudLicenseController.UpdatePageOf(configuration),
            Report = (level, text) =>
            {
                Console.WriteLine(text);
                AppInstall.WriteServiceLog(configuration, environmentName, level, text);
            },
            Ask = Ask,
            OpenPage = OpenPage,
        });
    }

    /// <summary>True when the standard output goes to a file or a pipe rather than a console.</summary>
    private static bool OutputCaptured()
    {
        uint type = GetFileType(GetStdHandle(StdOutputHandle));
        // Disk and pipe file types mean the output is redirected; a console reports neither, so
        // the dialogs are shown only on a real console.
        return type == FileTypeDisk || type == FileTypePipe;
    }

    public static void ShowStartRefused(string message)
    {
        // No dialog for a service, a non-installed copy or redirected output; the message then
        // reaches only the console and the log.
        if (!AppInstall.IsInstalled || !Environment.UserInteractive || OutputCaptured())
            return;
        try
        {
            _ = MessageBox(nint.Zero, message, "HiNC", MbOk | MbIconWarning | MbSetForeground | MbTopmost);
        }
        catch (Exception) { }
    }

    /// <summary>Shows the notice as a topmost warning dialog, with Yes/No when it has a page to open;
    /// true when the operator answers Yes.</summary>
    private static bool Ask(SentinelRefusalNotice notice)
    {
        uint flags = MbYesNo | MbIconWarning | MbSetForeground | MbTopmost;
        if (notice.PageUrl is null)
            flags &= ~MbYesNo;
        try
        {
            return MessageBox(nint.Zero, notice.Message, notice.Title, flags) == IdYes;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static void OpenPage(string url)
    {
        try
        {
            // Shell execute is needed for a URL to open in the default browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"The browser could not be opened ({ex.Message}): open {url} by hand.");
        }
    }
}

/// <summary>
/// Counts one use of the mapped feature after a metered API action finished successfully (a 2xx
/// result; for the SoftNC brand switch also a result not reporting success=false).
/// </summary>
public sealed class UsageActionFilter : IAsyncActionFilter
{
    /// <summary>Metered actions: (controller short name, action name) → the feature name counted.</summary>
    private static Dictionary<(string Controller, string Action), string> Build()
    {
        var map = new Dictionary<(string, string), string>();

        void Map(Type controller, string feature, params string[] actions)
        {
            string controllerName = ControllerName(controller);
            foreach (string action in actions)
                map[(controllerName, action)] = feature;
        }

        Map(typeof(ToolHouseController), "tool.create", nameof(ToolHouseController.CreateTool), nameof(ToolHouseController.DuplicateTool));
        Map(typeof(EquipmentTopologyController), "equipment.edit",
            nameof(EquipmentTopologyController.SetErrorTermsEnabled),
            nameof(EquipmentTopologyController.BindRole),
            nameof(EquipmentTopologyController.AddRoleErrorTerm),
            nameof(EquipmentTopologyController.RemoveRoleErrorTerm),
            nameof(EquipmentTopologyController.RenameAsmb),
            nameof(EquipmentTopologyController.NewAnchor),
            nameof(EquipmentTopologyController.ExtendFrom),
            nameof(EquipmentTopologyController.RenameAnchor),
            nameof(EquipmentTopologyController.DeleteAnchor),
            nameof(EquipmentTopologyController.CreateBranch),
            nameof(EquipmentTopologyController.RenameBranch),
            nameof(EquipmentTopologyController.SetBranchErrorTerm),
            nameof(EquipmentTopologyController.DeleteBranch),
            nameof(EquipmentTopologyController.EnableGeom),
            nameof(EquipmentTopologyController.DisableGeom),
            nameof(EquipmentTopologyController.CreateAnchorGeom),
            nameof(EquipmentTopologyController.SetAnchorGeomTransform),
            nameof(EquipmentTopologyController.SetAnchorRgb));
        Map(typeof(SoftNcRunnerController), "softnc.brand", nameof(SoftNcRunnerController.SwitchBrand));
        Map(typeof(ProjectController), "project.new", nameof(ProjectController.NewProject));
        Map(typeof(ProjectController), "project.load", nameof(ProjectController.LoadProject));

        return map;
    }

    private static string ControllerName(Type controller)
    {
        string name = controller.Name;
        // "ToolHouseController" becomes "ToolHouse", the same short form as
        // ControllerActionDescriptor.ControllerName, so the map keys match.
        return name.EndsWith("Controller", StringComparison.Ordinal)
            ? name[..^"Controller".Length] : name;
    }

    private static readonly Dictionary<(string Controller, string Action), string> features = Build();

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        ArgumentNullException.ThrowIfNull(next);

        // The action runs first; a cancelled action or an unhandled exception counts nothing.
        ActionExecutedContext executed = await next();
        if (executed.Canceled || (executed.Exception is not null && !executed.ExceptionHandled))
            return;

        if (executed.ActionDescriptor is not ControllerActionDescriptor { ControllerName: var controller, ActionName: var action })
            return;

        if (!features.TryGetValue((controller, action), out var feature))
            return;

        // A result that carries no status code counts as 200; a 204 is counted, while a 302 or 400
        // is not.
        int status = (executed.Result as Microsoft.AspNetCore.Mvc.Infrastructure.IStatusCodeActionResult)?.StatusCode ?? StatusCodes.Status200OK;
        if (status < StatusCodes.Status200OK || status > 299)
            return;

        // The brand switch may refuse with a 200, so its body is also checked.
        if (feature == "softnc.brand" && !Succeeded(executed.Result))
            return;

        UsageMeter.Count(feature);
    }

    /// <summary>Results of the one filtered action that can report a refusal with HTTP 200 (the SoftNC brand
    /// switch returns success=false): such a result records nothing.</summary>
    private static bool Succeeded(Microsoft.AspNetCore.Mvc.IActionResult result)
    {
        object? value = (result as Microsoft.AspNetCore.Mvc.ObjectResult)?.Value;
        // A result with no value, or not an ObjectResult, counts as success.
        if (value is null)
            return true;
        // The lookup is by the exact, case-sensitive name "success"; a value with no such
        // property, or a non-bool one, counts as success, so only a bool false refuses.
        object? success = value.GetType().GetProperty("success")?.GetValue(value);
        return success is not bool flag || flag;
    }
}
