using SyleMex.AppUpdate;
using Hi.HiNcKits.Cloud;
using Hi.Licenses;
using Hi.MachiningProcs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace SyleMex.Cloud;

/// <summary>
/// The cloud sign-in page served by HiNC while no lease is installed. An operator signs in with its
/// licence account and password; when a lease is installed the page stops and HiNC starts. The page
/// is static files served by a minimal kestrel and opened in a browser.
///
/// An error page (RunError) shows a reason without the sign-in form.
/// </summary>
[SupportedOSPlatform("windows")]
public static class CloudLoginHost
{
    /// <summary>
    /// The stop is delayed: the sign-in request is answered before the host stops, so the page shows
    /// the outcome of the action.
    /// </summary>
    public static readonly TimeSpan StopDelay = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// How often the sign-in page checks the lease client for a lease installed by another sign-in.
    /// </summary>
    public static readonly TimeSpan WatchInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The error a sign-in or a resume answers with when the terms must be agreed to first; the page
    /// then opens its consent window.
    /// </summary>
    const string ConsentRequiredError = "consent-required";

    /// <summary>The folder with the sign-in page files.</summary>
    public static string PageDirectory => Path.Combine(AppContext.BaseDirectory, "cloud-login");

    /// <summary>
    /// Runs the sign-in page: serves it until a lease is installed or HiNC is closed. Returns true
    /// when a lease was installed, HiNC continues; false when the page was closed without one. A lease
    /// installed by another sign-in on this computer is noticed too.
    /// </summary>
    public static bool Run(CloudStartResult start, string[] args, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(logger);

        CloudLeaseInfo? info = start.Info;
        // While the terms wait for consent, the stored last error is not shown; the consent window
        // takes its place.
        bool awaitingConsent = start.State == CloudLeaseState.ConsentRequired;
        var page = new PageState
        {
            State = start.IsHolder ? PageState.LoginRequired : PageState.Waiting,
            Reason = start.State.ToString(),
            LastError = awaitingConsent ? null : info?.LastError,
            UpdateNeeded = info?.LastError == "this HiNC is too old for the licence server's key: update HiNC",
            SignInEnabled = true,
            PortalUrl = info?.PortalUrl ?? CloudStartup.Config?.EffectivePortalUrl(),
            Version = ProductVersion(),
            // The sentinel probe statuses, when the sentinel was refused.
            Sentinel = CloudStartup.Decision is { SentinelRefused: true, Probe: { } probe }
                        ? new { hiApiStatus = probe.HiApiStatus, substituteStatus = probe.SubstituteStatus }
                        : null,
            // A stored session waiting for the terms brings the opt-in given at its sign-in, which
            // initialises the page's box; otherwise the box is left to the client default.
            AccountAnalyticsOptIn = awaitingConsent ? info?.AnalyticsOptIn : null
        };
        logger.LogInformation("The cloud sign-in page is served: {State} ({Reason}){Error}.",
            page.State, page.Reason, info?.LastError is null ? "" : ", last error: " + info.LastError);

        bool proceed = Serve(page, args, logger, watch: true);
        if (proceed)
            AppInstall.NoteContinuedFromCloudLogin();
        else
        {
            logger.LogInformation("The sign-in page was closed without a lease: HiNC ends.");
            // Leaving without a lease ends the lease client as well as the page.
            CloudLeaseClient.Current?.Shutdown();
        }
        return proceed;
    }

    /// <summary>
    /// The variant for a problem no sign-in can fix: the page shows the reason and the message
    /// without the sign-in form, until it is closed.
    /// </summary>
    public static void RunError(string[] args, string reason, string message, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);

        var page = new PageState
        {
            State = PageState.LoginRequired,
            Reason = reason,
            Message = message,
            SignInEnabled = false,
            PortalUrl = CloudStartup.Config?.EffectivePortalUrl(),
            Version = ProductVersion(),
            SettingsFile = AppInstall.OperatorSettingsFile
        };
        logger.LogError("The cloud sign-in page is served with the error {Reason}: {Message}.", reason, message);
        Serve(page, args, logger, watch: false);
    }

    /// <summary>The product version shown on the page: the installed version, else the assembly's.</summary>
    static string ProductVersion() => AppInstall.Locator?.CurrentlyInstalledVersion?.ToString()
                                      ?? typeof(MachiningProject).Assembly.GetName().Version?.ToString(3)
                                      ?? "?";

    /// <summary>
    /// Builds the minimal kestrel, serves the page and its static files, and blocks until the
    /// sign-in succeeds (or, with <paramref name="watch"/>, until another sign-in installs a lease),
    /// then returns. The fallback answers any other GET outside /api with the page itself.
    /// </summary>
    static bool Serve(PageState page, string[] args, ILogger logger, bool watch)
    {
        // The content root is the program folder, whatever the working directory.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        AppInstall.AddLocalSettings(builder.Configuration, builder.Environment.EnvironmentName, args);
        // Only console logging is kept for this host.
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole();
        WebApplication app = builder.Build();

        // The page is revalidated on every visit; the browser otherwise keeps caching the html.
        app.Use(async (context, next) =>
        {
            // Set before next, so it also covers the static files and the fallback.
            context.Response.Headers.CacheControl = "no-store";
            await next();
        });

        string folder = PageDirectory;
        string index = Path.Combine(folder, "index.html");
        // Without the folder no static files are served, and the page route answers 500 naming the
        // folder.
        if (Directory.Exists(folder))
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(folder),
                RequestPath = "/cloud-login"
            });

        // The sign-in page: the index.html of its folder.
        Func<IResult> servePage = () => File.Exists(index)
            ? Results.Content(File.ReadAllText(index), "text/html; charset=utf-8")
            : Results.Text("The sign-in page files are missing: " + folder, statusCode: 500);
        app.MapGet("/", servePage);
        app.MapGet("/cloud/login", () => Results.Redirect("/"));

        // The page polls its state here.
        app.MapGet("/cloud/status", () => Results.Json(page.Status()));

        // The terms to agree to, read fresh from the licence server.
        app.MapGet("/cloud/consent", (CancellationToken ct) => ConsentAsync(page, logger, ct));

        // The sign-in: a successful one ends the page so HiNC starts, a failed one is returned for
        // the page to show.
        app.MapPost("/cloud/login", (CloudLoginRequest? body) => LoginAsync(page, body, app, logger));

        // The resume of a stored session once the operator agreed to the terms.
        app.MapPost("/cloud/consent", (CloudConsentRequest? body) => ResumeWithConsentAsync(page, body, app, logger));

        // Any GET outside /api gets the page itself, so a reload on a client-side path still shows
        // it. Other methods and /api paths answer 404. StartsWithSegments matches /api and /api/x
        // but not /apix.
        app.MapFallback((HttpContext context) => HttpMethods.IsGet(context.Request.Method)
                                                 && !context.Request.Path.StartsWithSegments("/api")
            ? servePage()
            : Results.NotFound());

        Announce(app, page.Version);
        AppInstall.OpenBrowserWhenStarted(app);

        using var cts = new CancellationTokenSource();
        // Without watching, a completed task keeps the wait below uniform.
        Task watcher = watch ? WatchAsync(page, app, logger, cts.Token) : Task.CompletedTask;
        app.Run();
        cts.Cancel();
        // The watch is cancelled after the host stops and waited for at most one second; a watch
        // still running after that is not awaited.
        try { watcher.Wait(TimeSpan.FromSeconds(1)); } catch (AggregateException) { }
        // Set only by a successful sign-in or resume, or by the watch noticing a lease.
        return page.Continue;
    }

    /// <summary>The terms to agree to, read fresh from the licence server, with the opt-in the consent window starts with.</summary>
    static async Task<IResult> ConsentAsync(PageState page, ILogger logger, CancellationToken ct)
    {
        CloudLeaseClient? client = CloudLeaseClient.Current;
        if (!page.SignInEnabled || client is null)
            return Results.Json(new { termsVersion = (string?)null });
        CloudConsent? consent = null;
        try
        {
            consent = await client.GetConsentAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancelled read (the request was aborted) answers "no terms". Any other failure is
            // only logged and falls through with consent null, so the page still gets the asked
            // terms if there are any.
            return Results.Json(new { termsVersion = (string?)null });
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "The terms the licence server asks to agree to could not be read: {Message}", ex.Message);
        }
        // Terms named by the latest sign-in win over the freshly read ones, so the window shows
        // the version that sign-in will be checked against.
        ConsentAsk? asked = page.ConsentAsked;
        // A ConsentAsk wins even when its answer is null; the account opt-in is used only when no
        // sign-in has asked yet. The resume path below falls back with ?? instead.
        bool? analyticsOptIn = asked is not null ? asked.AnalyticsOptIn : page.AccountAnalyticsOptIn;
        return Results.Json(new
        {
            termsVersion = asked is not null ? asked.TermsVersion : consent?.TermsVersion,
            legalBaseUrl = asked?.LegalBaseUrl ?? consent?.LegalBaseUrl,
            agreedTermsVersion = consent?.AgreedTermsVersion,
            analyticsOptIn = analyticsOptIn,
            // Whether an opt-in answer is already given.
            analyticsOptInGiven = analyticsOptIn.HasValue
        });
    }

    /// <summary>The sign-in with the login and password typed in the page.</summary>
    static async Task<IResult> LoginAsync(PageState page, CloudLoginRequest? body, WebApplication app, ILogger logger)
    {
        // Clicks are refused with 409 on the error page, while another HiNC holds the role, and
        // once HiNC is starting.
        if (page.State != PageState.LoginRequired || !page.SignInEnabled)
            return NotNow(page);
        // The login must not be blank. The password only has to be non-empty, so a password of
        // spaces passes.
        if (string.IsNullOrWhiteSpace(body?.Login) || string.IsNullOrEmpty(body.Password))
            return Results.Json(new { error = "bad-request", message = "the login and the password are required" }, statusCode: 400);

        CloudLeaseClient? client = CloudLeaseClient.Current;
        if (client is null)
            return NoClient();

        // A blank terms version is sent as null, that is, as no consent given.
        string? termsVersion = string.IsNullOrWhiteSpace(body.TermsVersion) ? null : body.TermsVersion.Trim();
        CloudLoginResult result;
        try
        {
            result = await client.LoginAsync(
                body.Login, body.Password, body.TakeOver, body.Remember,
                // The terms version the operator agreed to in the consent window.
                termsVersion, body.AnalyticsOptIn);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "The sign-in failed: {Message}", ex.Message);
            return Results.Json(new { error = "error", message = ex.Message }, statusCode: 500);
        }
        if (result.Ok)
        {
            // Only the logged login is trimmed; the client receives it as typed.
            logger.LogInformation("Signed in as {Login}: the sign-in page stops and HiNC starts.", body.Login.Trim());
            ContinueToHiNc(page, app);
            return Results.Json(new { ok = true });
        }
        // The client's own status is kept only when it is 4xx or 5xx. Otherwise "offline" maps to
        // 503 and anything else to 500; for example, a status of 0 with error "offline" becomes
        // 503, and a status of 200 with an error becomes 500.
        int status = result.Status is >= 400 and <= 599
            ? result.Status
            : result.Error == "offline" ? 503 : 500;
        // Terms not yet agreed to: the page opens its consent window with the version to show and
        // signs in again once the operator agreed.
        if (result.Error == ConsentRequiredError)
        {
            // Without a named version the previous ConsentAsk is kept rather than cleared.
            if (result.TermsVersion is not null)
                page.ConsentAsked = new ConsentAsk(result.TermsVersion, result.LegalBaseUrl, result.AnalyticsOptIn);
            logger.LogInformation("The sign-in asks for the terms (version {Version}) to be agreed to: the page shows its consent window.",
                result.TermsVersion ?? "not named");
            return Results.Json(new { error = result.Error, message = result.Message, termsVersion = result.TermsVersion, legalBaseUrl = result.LegalBaseUrl, analyticsOptIn = result.AnalyticsOptIn },
                statusCode: status);
        }
        bool updateNeeded = result.InstallResult is LeaseInstallResult.UpdateHiNc
            or LeaseInstallResult.KeyVersionUnsupported;
        // Kept on the page so status polling and a reload still show the refusal.
        page.LastError = result.Message;
        page.UpdateNeeded = updateNeeded;
        logger.LogWarning("The sign-in was refused: {Error} ({Message}).", result.Error, result.Message);
        return Results.Json(new
        {
            error = result.Error, message = result.Message,
            lastSeenUtc = result.LastSeenUtc,
            updateNeeded = updateNeeded
        }, statusCode: status);
    }

    /// <summary>
    /// The resume of the stored session refused for the terms version, once the operator agreed to
    /// the terms in the consent window.
    /// </summary>
    static async Task<IResult> ResumeWithConsentAsync(PageState page, CloudConsentRequest? body, WebApplication app, ILogger logger)
    {
        if (page.State != PageState.LoginRequired || !page.SignInEnabled)
            return NotNow(page);
        // Reason holds the CloudLeaseState name set in Run. The switch below overwrites it, so
        // after an InUseElsewhere, SignInRequired or LicenseExpired outcome a second resume is
        // refused here with 409.
        if (page.Reason != nameof(CloudLeaseState.ConsentRequired))
            return Results.Json(new { error = "not-now", message = "no stored session waits for the terms to be agreed to; sign in with the password" },
                statusCode: 409);
        if (string.IsNullOrWhiteSpace(body?.TermsVersion))
            return Results.Json(new { error = "bad-request", message = "the terms version agreed to is required" }, statusCode: 400);

        CloudLeaseClient? client = CloudLeaseClient.Current;
        if (client is null)
            return NoClient();

        string termsVersion = body.TermsVersion.Trim();
        CloudSyncOutcome outcome;
        try
        {
            outcome = await client.ResumeWithConsentAsync(termsVersion, body.AnalyticsOptIn);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "The resume with the terms agreed to failed: {Message}", ex.Message);
            return Results.Json(new { error = "error", message = ex.Message }, statusCode: 500);
        }
        if (outcome == CloudSyncOutcome.Succeeded)
        {
            logger.LogInformation("The terms (version {Version}) are agreed to and the stored session resumed: the sign-in page stops and HiNC starts.",
                termsVersion);
            ContinueToHiNc(page, app);
            return Results.Json(new { ok = true });
        }
        // Read after the resume, so it holds the message of this outcome.
        string? resumeMessage = client.Info?.LastError;
        if (outcome == CloudSyncOutcome.ConsentRequired)
        {
            // The server asks for the terms again: its version and legal base URL, with the opt-in
            // already given, refresh the page's window.
            CloudConsent? consent = null;
            try
            {
                consent = await client.GetConsentAsync();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "The terms the licence server asks to agree to could not be read: {Message}", ex.Message);
            }
            // Here a null answer in ConsentAsked falls back to the stored session's opt-in.
            bool? analyticsOptIn = page.ConsentAsked?.AnalyticsOptIn ?? page.AccountAnalyticsOptIn;
            // The window is refreshed only when the server named a version; otherwise the previous
            // ConsentAsk stays.
            if (consent?.TermsVersion is not null)
                page.ConsentAsked = new ConsentAsk(consent.TermsVersion, consent.LegalBaseUrl, analyticsOptIn);
            logger.LogWarning("The resume with the terms version {Agreed} was refused for the terms again; the server's version is {Version}.",
                termsVersion, consent?.TermsVersion ?? "unknown");
            return Results.Json(
                new
                {
                    error = ConsentRequiredError,
                    message = resumeMessage,
                    termsVersion = consent?.TermsVersion,
                    legalBaseUrl = consent?.LegalBaseUrl,
                    analyticsOptIn = analyticsOptIn
                },
                statusCode: 403);
        }
        // The resume ended another way; the outcome is returned for the page to show.
        page.LastError = resumeMessage;
        logger.LogWarning("The resume with the terms agreed to ended {Outcome} ({Message}).", outcome, resumeMessage);
        // Each refusal updates Reason so the page shows the new state. Offline leaves Reason
        // unchanged, so the resume can be retried.
        switch (outcome)
        {
            case CloudSyncOutcome.InUseElsewhere:
                page.Reason = nameof(CloudLeaseState.InUseElsewhere);
                return Results.Json(new { error = "in-use-elsewhere", message = resumeMessage }, statusCode: 409);
            case CloudSyncOutcome.SignInRequired:
                page.Reason = nameof(CloudLeaseState.SignInRequired);
                return Results.Json(new { error = "sign-in-required", message = resumeMessage }, statusCode: 401);
            case CloudSyncOutcome.LicenseExpired:
                page.Reason = nameof(CloudLeaseState.LicenseExpired);
                return Results.Json(new { error = "license-expired", message = resumeMessage }, statusCode: 403);
            case CloudSyncOutcome.Offline:
                return Results.Json(new { error = "offline", message = resumeMessage }, statusCode: 503);
            default:
                return Results.Json(new { error = outcome.ToString(), message = resumeMessage }, statusCode: 500);
        }
    }

    /// <summary>Marks the page to continue and stops the host a moment later.</summary>
    static void ContinueToHiNc(PageState page, WebApplication app)
    {
        page.LastError = null;
        page.UpdateNeeded = false;
        page.Continue = true;
        page.State = PageState.Restarting;
        // The 200 ms delay lets this request's JSON answer be written before the host stops.
        // Continue and State are set first, so Serve returns true and any click meanwhile gets
        // NotNow.
        Task.Delay(StopDelay).ContinueWith(_ => app.Lifetime.StopApplication(), TaskScheduler.Default);
    }

    /// <summary>The answer to a click while the page is not waiting for a sign-in.</summary>
    static IResult NotNow(PageState page) => Results.Json(new
    {
        error = "not-now",
        message = page.State == PageState.Waiting
            ? "another HiNC of this computer is signing in or running"
            : page.State == PageState.Restarting ? "HiNC is starting" : page.Message
    }, statusCode: 409);

    static IResult NoClient() => Results.Json(new { error = "no-client", message = "the cloud licence client is not running" },
        statusCode: 500);

    /// <summary>Watches the lease client for a lease installed by another sign-in, and keeps the page's state in step with it.</summary>
    static async Task WatchAsync(PageState page, WebApplication app, ILogger logger, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The first check comes one interval after start. Cancellation throws here and
                // ends the loop through the catch below.
                await Task.Delay(WatchInterval, ct).ConfigureAwait(false);
                // A sign-in on this page already stops the host; this avoids stopping it twice.
                if (page.State == PageState.Restarting)
                    return;
                CloudLeaseClient? client = CloudLeaseClient.Current;
                // Without a client the watch ends and the page stays as it is.
                if (client is null)
                    return;
                CloudLeaseInfo info = client.Info;
                // A lease is installed: the page stops and HiNC starts.
                if (info.State is CloudLeaseState.SigningIn or CloudLeaseState.LeaseAtStart)
                {
                    // Continue is set before the stop, so Serve returns true.
                    page.Continue = true;
                    page.State = PageState.Restarting;
                    logger.LogInformation("A lease is installed (another station signed in): the sign-in page stops and HiNC starts.");
                    app.Lifetime.StopApplication();
                    return;
                }
                // The page switches between waiting and login-required as this process gains or
                // loses the holder role.
                string state = client.IsHolder ? PageState.LoginRequired : PageState.Waiting;
                if (state != page.State)
                {
                    logger.LogInformation("The sign-in page is now {State}.", state);
                    page.State = state;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            logger.LogError(ex, "The lease watch of the sign-in page failed: {Message}", ex.Message);
        }
    }

    /// <summary>Prints the page addresses on the console once the host listens.</summary>
    static void Announce(WebApplication app, string? version)
    {
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            var addresses = (app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
                                 .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()
                                 ?.Addresses ?? new List<string>())
                .Select(a => new[] { "://*", "://+", "://0.0.0.0", "://[::]" }
                    .Aggregate(a, (address, wildcard) => address.Replace(wildcard, "://localhost", StringComparison.Ordinal)))
                .ToList();
            // A line of 72 '=' frames the console notice.
            string rule = new string('=', 72);
            Console.WriteLine(rule);
            Console.WriteLine(" HiNC " + version + ": sign in to the cloud licence to start.");
            foreach (string address in addresses)
                Console.WriteLine(" Open in a browser: " + address);
            Console.WriteLine(rule);
        });
    }

    /// <summary>The terms a consent window was shown with, and the operator's analytics opt-in answer in it.</summary>
    sealed record ConsentAsk(string TermsVersion, string? LegalBaseUrl, bool? AnalyticsOptIn);

    /// <summary>Model of the sign-in page; the operator's typed input never lives here.</summary>
    sealed class PageState
    {
        public const string LoginRequired = "login-required";
        public const string Waiting = "waiting";
        public const string Restarting = "restarting";

        /// <summary>
        /// The volatile fields are written by request handlers and the watch task and read by
        /// status polling on other threads. State is always set in the initializer.
        /// </summary>
        public volatile string State = null!;
        public volatile string? Reason;
        /// <summary>
        /// Message, SignInEnabled, PortalUrl, Version, Sentinel and SettingsFile are set only in
        /// the initializers, so they need no volatile.
        /// </summary>
        public string? Message;
        public volatile string? LastError;
        public volatile bool UpdateNeeded;
        public bool SignInEnabled;
        public string? PortalUrl;
        public string? Version;
        /// <summary>The sentinel probe statuses when the sentinel was refused, or null.</summary>
        public object? Sentinel;
        /// <summary>The operator settings file shown on an error page, or null.</summary>
        public string? SettingsFile;
        /// <summary>Set when a lease is installed and HiNC may start.</summary>
        public volatile bool Continue;
        /// <summary>The terms the latest sign-in asked to be agreed to, with the operator's opt-in answer, kept so a re-shown consent window repeats the answer.</summary>
        public volatile ConsentAsk? ConsentAsked;
        /// <summary>The analytics opt-in of the stored session (null when not given): initialises the box of the consent window.</summary>
        public bool? AccountAnalyticsOptIn;

        public object Status() => new
        {
            state = State,
            reason = Reason,
            message = Message,
            lastError = LastError,
            updateNeeded = UpdateNeeded,
            signInEnabled = SignInEnabled && State == LoginRequired,
            version = Version,
            portalUrl = PortalUrl,
            sentinel = Sentinel,
            settingsFile = SettingsFile
        };
    }
}
