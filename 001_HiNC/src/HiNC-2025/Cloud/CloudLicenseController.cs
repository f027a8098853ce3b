using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Hi.HiNcKits.Cloud;
using Hi.Licenses;
using SyleMex.AppUpdate;
using SyleMex_webservice.Execution;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SyleMex.Cloud;

/// <summary>
/// The local API of the cloud licence: the state the startup page renders from, the usage report, the usage
/// statistics switch, and deactivating or signing out this computer. On a Sentinel station these answers are
/// "not cloud".
/// </summary>
[ApiController]
[Route("api/cloud-license")]
[SupportedOSPlatform("windows")]
public class CloudLicenseController : ControllerBase
{
    /// <summary>
    /// The configuration key of the licence update page, an absolute http(s) address the licence dialog links to.
    /// </summary>
    public const string LicenseUpdatePageSetting = "License:UpdatePageUrl";

    private readonly IServiceProvider services;
    private readonly IHostApplicationLifetime lifetime;
    private readonly IConfiguration configuration;
    private readonly ILogger<CloudLicenseController> logger;

    /// <summary>Set once the invalid update page setting has been warned of.</summary>
    private static int warnedOfUpdatePage;

    public CloudLicenseController(
        IServiceProvider services,
        IHostApplicationLifetime lifetime,
        IConfiguration configuration,
        ILogger<CloudLicenseController> logger)
    {
        this.services = services;
        this.lifetime = lifetime;
        this.configuration = configuration;
        this.logger = logger;
    }

    /// <summary>GET api/cloud-license/status: this station's licence state, for the startup page and its dialog.</summary>
    [HttpGet("status")]
    public CloudLicenseStatus GetStatus() => CloudStartup.Status(LicenseUpdatePage());

    /// <summary>The configured licence update page if it is an absolute http(s) address, else null.</summary>
    public static string? UpdatePageOf(IConfiguration? configuration)
    {
        string? value = configuration?[LicenseUpdatePageSetting]?.Trim();
        // && binds tighter than ||, so any scheme other than http or https is refused. A relative
        // "/page" fails TryCreate. The trimmed text is returned, not the Uri.
        if (string.IsNullOrEmpty(value) || !Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            return null;
        return value;
    }

    /// <summary>The licence update page; an unusable setting is warned of once.</summary>
    private string? LicenseUpdatePage()
    {
        string? page = UpdatePageOf(configuration);
        if (page is not null)
            return page;

        // The raw value is read again to tell a missing setting, which stays silent, from an
        // unusable one, which is warned of.
        string? value = configuration[LicenseUpdatePageSetting]?.Trim();
        // Exchange returns the old value, so only the first caller in the process logs. It never
        // resets, even if the setting changes later.
        if (!string.IsNullOrEmpty(value) && Interlocked.Exchange(ref warnedOfUpdatePage, 1) == 0)
        {
            logger.LogWarning(
                "{Setting} '{Value}' is not an http(s) address: the licence dialog offers no update page",
                LicenseUpdatePageSetting, value);
        }
        return null;
    }

    /// <summary>
    /// GET api/cloud-license/usage/last-report: the last usage report sent, the number of queued reports, and
    /// the usage counted since. A Sentinel station answers only that it is not cloud.
    /// </summary>
    [HttpGet("usage/last-report")]
    public CloudUsageReportStatus GetUsageLastReport()
    {
        // The other fields keep their defaults.
        if (!CloudStartup.IsCloud)
            return new CloudUsageReportStatus { Cloud = false };

        // Current may be null even on a cloud station. Then LastSent is null and QueuedReports is
        // 0, while Pending is still read.
        CloudLeaseClient? client = CloudLeaseClient.Current;
        return new CloudUsageReportStatus
        {
            Cloud = true,
            LastSent = client?.LastUsageSent,
            QueuedReports = client?.Info.QueuedReports ?? 0,
            Pending = UsageMeter.Snapshot(),
        };
    }

    /// <summary>
    /// PUT api/cloud-license/analytics: switches the usage statistics on or off from the startup page; the
    /// answer is the licence state.
    /// </summary>
    [HttpPut("analytics")]
    public ActionResult<CloudLicenseStatus> SetAnalytics([FromBody] CloudAnalyticsRequest? request)
    {
        // The pattern also binds client, and a null Current counts as not cloud.
        if (!CloudStartup.IsCloud || CloudLeaseClient.Current is not CloudLeaseClient client)
            return Refused(CloudLicenseRefusal.NotCloud);
        // A missing body or a missing optIn both give 400.
        if (request?.OptIn is not bool optIn)
            return BadRequest(new { ok = false, message = "optIn is required" });

        client.SetAnalyticsOptIn(optIn);
        logger.LogInformation(
            "The usage statistics switch is {State}: the meter follows it now, the licence server with the next sync.",
            optIn ? "on" : "off");
        return GetStatus();
    }

    /// <summary>
    /// POST api/cloud-license/deactivate: asks the server to release this computer's seat, then restarts HiNC
    /// to its sign-in page. Refused while a run is in progress or other stations run from this installation,
    /// unless forced.
    /// </summary>
    [HttpPost("deactivate")]
    public async Task<ActionResult> Deactivate([FromBody] CloudDeactivateRequest? request)
    {
        if (!CloudStartup.IsCloud || CloudLeaseClient.Current is not CloudLeaseClient client)
            return Refused(CloudLicenseRefusal.NotCloud);

        // Only Force true skips these; a null or false Force applies both checks.
        if (request?.Force != true && IsSessionBusy())
            return Refused(CloudLicenseRefusal.SessionBusy);
        if (request?.Force != true && AppUpdateService.OtherStations().Count > 0)
            return Refused(CloudLicenseRefusal.OtherStationsRunning);

        // CancellationToken.None lets the release finish even if the caller disconnects. The
        // restart follows whether or not the server released the seat.
        bool released = await client.DeactivateAsync(CancellationToken.None);
        logger.LogInformation(
            "Signed out of the cloud licence (released on the server: {Released}); HiNC restarts to its sign-in page.",
            released);

        CloudRestart.StopForRestart(lifetime, RestartDelay);
        return Accepted(new { released });
    }

    /// <summary>
    /// POST api/cloud-license/sign-out: signs this computer out so the account can be used on another one, then
    /// stops HiNC. Only the station that holds the licence may do this; refused while a run is in progress
    /// (unless forced) or while other stations run from this installation.
    /// </summary>
    [HttpPost("sign-out")]
    public async Task<ActionResult> SignOut([FromBody] CloudSignOutRequest? request)
    {
        if (!CloudStartup.IsCloud || CloudLeaseClient.Current is not CloudLeaseClient client)
            return Refused(CloudLicenseRefusal.NotCloud);
        // The holder test comes before the busy test, so a non-holder is refused even when forced.
        if (!client.IsHolder)
            return Refused(CloudLicenseRefusal.NotHolder);

        // Force skips only the busy check here.
        if (request?.Force != true && IsSessionBusy())
            return Refused(CloudLicenseRefusal.SessionBusy);
        // Force does not skip this check for sign-out, unlike in Deactivate.
        if (AppUpdateService.OtherStations().Count > 0)
        {
            return Refused(CloudLicenseRefusal.OtherStationsRunning,
                "Other HiNC windows run from this installation; close them first, or they take the account back within seconds.");
        }

        bool signedOut = await client.SignOutForExitAsync(CancellationToken.None);
        logger.LogInformation(
            "Signed out of the cloud licence to use it on another computer (taken by the server: {SignedOut}); HiNC closes.",
            signedOut);

        // This is a plain stop. Unlike Deactivate, nothing schedules a restart.
        _ = Task.Delay(RestartDelay).ContinueWith(_ => lifetime.StopApplication(), TaskScheduler.Default);
        return Accepted(new { signedOut });
    }

    /// <summary>True if the execution is running or paused.</summary>
    private bool IsSessionBusy()
    {
        try
        {
            // A missing service throws here and counts as not busy.
            string status = services.GetRequiredService<ExecutionStatusService>().GetCurrentStatus().ExecutionStatus;
            return status is "Running" or "Paused";
        }
        catch (Exception e)
        {
            // An unreadable status is not taken as a run in progress
            logger.LogWarning(e, "Could not read the execution status before signing out of the cloud licence");
            return false;
        }
    }

    /// <summary>A conflict answer naming the refusal, with its message and, where it applies, the other stations.</summary>
    private ObjectResult Refused(CloudLicenseRefusal refusal, string? message = null) => Conflict(new
    {
        ok = false,
        refusal = refusal.ToString(),
        message = message ?? refusal switch
        {
            CloudLicenseRefusal.NotCloud =>
                "This HiNC is licensed by its local Sentinel key; it has no cloud account.",
            CloudLicenseRefusal.NotHolder =>
                "This HiNC is not the one that syncs the licence on this computer; use the HiNC window that syncs.",
            CloudLicenseRefusal.SessionBusy => "A run is in progress.",
            CloudLicenseRefusal.OtherStationsRunning => "Other stations run from this installation; signing out ends their licence too.",
            _ => refusal.ToString(),
        },
        otherStations = refusal == CloudLicenseRefusal.OtherStationsRunning
            ? AppUpdateService.OtherStations()
            : null,
    });

    /// <summary>How long after the answer HiNC stops.</summary>
    public static readonly TimeSpan RestartDelay = TimeSpan.FromMilliseconds(300);
}

/// <summary>JSON request body of deactivate: "Force" true skips the refusals.</summary>
public sealed class CloudDeactivateRequest
{
    public bool? Force { get; set; }
}

/// <summary>JSON request body of sign-out.</summary>
public sealed class CloudSignOutRequest
{
    public bool? Force { get; set; }
}

/// <summary>JSON request body of the usage-statistics switch.</summary>
public sealed class CloudAnalyticsRequest
{
    public bool? OptIn { get; set; }
}

/// <summary>
/// The licence state for the startup page: cloud or not, update channel and version, the lease, whether an
/// update is needed, the Sentinel key, and the licence update page.
/// </summary>
public sealed class CloudLicenseStatus
{
    public bool Cloud { get; init; }
    public string? Channel { get; init; }
    public string? Version { get; init; }
    public CloudLeaseInfo? Info { get; init; }
    public bool UpdateNeeded { get; init; }
    public SentinelKeyInfo? Sentinel { get; init; }
    public string? LicenseUpdateUrl { get; init; }
}

/// <summary>
/// The last usage report for the page: cloud or not, the last report sent, the number of queued reports, and
/// the usage counted since.
/// </summary>
public sealed class CloudUsageReportStatus
{
    public bool Cloud { get; init; }
    public CloudUsageSent? LastSent { get; init; }
    public int QueuedReports { get; init; }
    public UsageMeterSnapshot? Pending { get; init; }
}
