// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
// The licence server is not here: this cloud lease client grants no lease and refuses every sign-in. No setting,
// date, key or test passes it.
using Microsoft.Extensions.Logging;

namespace Hi.HiNcKits.Cloud;

/// <summary>One cloud licence server of the <c>Cloud:Servers</c> settings.</summary>
public sealed class CloudServerConfig
{
    /// <summary>The server's address.</summary>
    public string? Url { get; set; }

    /// <summary>The order the servers are tried in: lowest first.</summary>
    public int Priority { get; set; }
}

/// <summary>The <c>Cloud</c> settings section: the licence servers and the account portal.</summary>
public sealed class CloudConfig
{
    /// <summary>The licence servers by name.</summary>
    public Dictionary<string, CloudServerConfig> Servers { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The account portal's address, when set.</summary>
    public string? PortalUrl { get; set; }

    /// <summary>The servers with an address, in the order they are tried (by priority, then name).</summary>
    public IReadOnlyList<CloudServerConfig> OrderedServers() =>
        [.. Servers.Where(pair => !string.IsNullOrWhiteSpace(pair.Value?.Url))
            .OrderBy(pair => pair.Value.Priority)
            .ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => pair.Value)];

    /// <summary>The account portal the pages link to: the setting when it is an absolute http(s) address, else none.</summary>
    public string? EffectivePortalUrl() =>
        Uri.TryCreate(PortalUrl?.Trim(), UriKind.Absolute, out Uri? portal)
        && (portal.Scheme == Uri.UriSchemeHttps || portal.Scheme == Uri.UriSchemeHttp)
            ? portal.ToString()
            : null;
}

/// <summary>Where the cloud lease stands.</summary>
public enum CloudLeaseState
{
    /// <summary>No lease and no stored session: a sign-in is needed.</summary>
    SignInRequired,
    /// <summary>A sign-in is going on.</summary>
    SigningIn,
    /// <summary>A lease was installed at the start.</summary>
    LeaseAtStart,
    /// <summary>A stored session waits for the terms to be agreed to.</summary>
    ConsentRequired,
    /// <summary>The account is in use on another computer.</summary>
    InUseElsewhere,
    /// <summary>The account's licence has expired.</summary>
    LicenseExpired,
    /// <summary>No licence server could be reached.</summary>
    Offline,
}

/// <summary>How a lease handed by the server was installed.</summary>
public enum LeaseInstallResult
{
    /// <summary>Installed.</summary>
    Installed,
    /// <summary>Refused by the server.</summary>
    Refused,
    /// <summary>The server asks for a newer HiNC.</summary>
    UpdateHiNc,
    /// <summary>The lease is signed with a key version this HiNC does not know.</summary>
    KeyVersionUnsupported,
}

/// <summary>How a sync with the licence server ended.</summary>
public enum CloudSyncOutcome
{
    /// <summary>The lease was renewed or installed.</summary>
    Succeeded,
    /// <summary>The terms must be agreed to first.</summary>
    ConsentRequired,
    /// <summary>The account is in use on another computer.</summary>
    InUseElsewhere,
    /// <summary>The session is gone: a sign-in is needed.</summary>
    SignInRequired,
    /// <summary>The account's licence has expired.</summary>
    LicenseExpired,
    /// <summary>No licence server could be reached.</summary>
    Offline,
}

/// <summary>What the lease client knows of its lease, for the pages.</summary>
public sealed class CloudLeaseInfo
{
    /// <summary>Where the lease stands.</summary>
    public CloudLeaseState State { get; init; }

    /// <summary>The licence tier of the lease; none without a lease.</summary>
    public string? Tier { get; init; }

    /// <summary>The last error met, in a sentence.</summary>
    public string? LastError { get; init; }

    /// <summary>Usage reports waiting to be sent.</summary>
    public int QueuedReports { get; init; }

    /// <summary>The account portal's address.</summary>
    public string? PortalUrl { get; init; }

    /// <summary>The usage statistics opt-in of the stored session; null when not given.</summary>
    public bool? AnalyticsOptIn { get; init; }
}

/// <summary>How the lease client's start ended.</summary>
/// <param name="State">Where the lease stands.</param>
/// <param name="IsHolder">Whether this process is the one that syncs the licence on this computer.</param>
/// <param name="HasLease">Whether a lease is installed: HiNC may start.</param>
/// <param name="Info">What the client knows of its lease.</param>
public sealed record CloudStartResult(CloudLeaseState State, bool IsHolder, bool HasLease, CloudLeaseInfo? Info);

/// <summary>The terms the licence server asks to be agreed to.</summary>
public sealed class CloudConsent
{
    /// <summary>The version of the terms to agree to.</summary>
    public string? TermsVersion { get; init; }

    /// <summary>Where the terms are read.</summary>
    public string? LegalBaseUrl { get; init; }

    /// <summary>The version the account agreed to last.</summary>
    public string? AgreedTermsVersion { get; init; }
}

/// <summary>How a sign-in ended.</summary>
public sealed class CloudLoginResult
{
    /// <summary>Whether the sign-in installed a lease.</summary>
    public bool Ok { get; init; }

    /// <summary>The HTTP status the server answered with; 0 when none was reached.</summary>
    public int Status { get; init; }

    /// <summary>The error's code (<c>offline</c>, <c>consent-required</c>, <c>refused</c>, …).</summary>
    public string? Error { get; init; }

    /// <summary>The error in a sentence.</summary>
    public string? Message { get; init; }

    /// <summary>The terms version to agree to, with <c>consent-required</c>.</summary>
    public string? TermsVersion { get; init; }

    /// <summary>Where the terms are read, with <c>consent-required</c>.</summary>
    public string? LegalBaseUrl { get; init; }

    /// <summary>The opt-in the sign-in was made with.</summary>
    public bool? AnalyticsOptIn { get; init; }

    /// <summary>How the lease was installed, when the server handed one.</summary>
    public LeaseInstallResult? InstallResult { get; init; }

    /// <summary>When the account was last seen on another computer, with <c>in-use-elsewhere</c>.</summary>
    public DateTime? LastSeenUtc { get; init; }
}

/// <summary>The last usage report sent to the licence server.</summary>
/// <param name="SentUtc">When it was sent.</param>
/// <param name="Counts">The uses it carried, by feature.</param>
public sealed record CloudUsageSent(DateTime SentUtc, IReadOnlyDictionary<string, long> Counts);

/// <summary>
/// The cloud lease client of this process. In this stand-in there is no licence server: the client starts without
/// a lease, as the only one of this computer, and every sign-in, resume, deactivation and sign-out is refused.
/// </summary>
public sealed class CloudLeaseClient
{
    /// <summary>Why every action is refused.</summary>
    private const string Refusal = "no licence server answers: this build's cloud licence client is a stand-in that grants no lease";

    private readonly ILogger logger;
    private readonly object gate = new();
    private CloudLeaseInfo info;
    private bool? analyticsOptIn;

    private CloudLeaseClient(CloudConfig config, ILogger logger)
    {
        this.logger = logger;
        info = new CloudLeaseInfo
        {
            State = CloudLeaseState.SignInRequired,
            LastError = Refusal,
            PortalUrl = config.EffectivePortalUrl(),
        };
    }

    /// <summary>The client of this process, once started; null before and after.</summary>
    public static CloudLeaseClient? Current { get; private set; }

    /// <summary>Where the client keeps its session and queued reports for the Windows user.</summary>
    public static string DefaultDataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HiNC", "Cloud");

    /// <summary>
    /// Starts the client: in this stand-in without a lease (<see cref="CloudLeaseState.SignInRequired"/>), the
    /// sign-in page is served.
    /// </summary>
    /// <param name="config">The <c>Cloud</c> settings.</param>
    /// <param name="logger">Where the client logs.</param>
    /// <param name="handler">The HTTP handler to reach the servers with; null for the default.</param>
    /// <param name="dataDirectory">Where the session is kept; null for <see cref="DefaultDataDirectory"/>.</param>
    /// <param name="handedOver">Whether the process before this one handed its lease over (a restart).</param>
    public static Task<CloudStartResult> StartAsync(CloudConfig config, ILogger logger, HttpMessageHandler? handler,
        string? dataDirectory, bool handedOver)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(logger);
        var client = new CloudLeaseClient(config, logger);
        Current = client;
        logger.LogInformation(
            "Cloud lease client started ({Servers} server(s){HandedOver}): no lease, {Reason}.",
            config.OrderedServers().Count, handedOver ? ", a lease handed over by the process before" : "", Refusal);
        return Task.FromResult(new CloudStartResult(CloudLeaseState.SignInRequired, true, false, client.Info));
    }

    /// <summary>What the client knows of its lease.</summary>
    public CloudLeaseInfo Info
    {
        get { lock (gate) return info; }
    }

    /// <summary>Whether this process is the one that syncs the licence on this computer.</summary>
    public bool IsHolder => true;

    /// <summary>The last usage report sent; none in this stand-in.</summary>
    public CloudUsageSent? LastUsageSent => null;

    /// <summary>The cutter shapes whose data is fetched ahead of use.</summary>
    public Func<IReadOnlyList<string>>? ShapesToPrefetch { get; set; }

    /// <summary>Fetches the data of <see cref="ShapesToPrefetch"/>: nothing is fetched without a lease.</summary>
    public void PrefetchNow()
    {
        int shapes = ShapesToPrefetch?.Invoke().Count ?? 0;
        logger.LogDebug("Cutter prefetch of {Shapes} shape(s) skipped: no lease.", shapes);
    }

    /// <summary>Switches the usage statistics on or off.</summary>
    public void SetAnalyticsOptIn(bool optIn)
    {
        lock (gate)
        {
            analyticsOptIn = optIn;
            info = With(info.State, info.LastError);
        }
    }

    /// <summary>The terms the server asks to be agreed to; none is reached in this stand-in.</summary>
    public Task<CloudConsent?> GetConsentAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<CloudConsent?>(null);

    /// <summary>Signs in: refused in this stand-in.</summary>
    public Task<CloudLoginResult> LoginAsync(string login, string password, bool takeOver, bool remember,
        string? termsVersion, bool? analyticsOptIn)
    {
        logger.LogWarning("The cloud sign-in of {Login} is refused: {Reason}.", login?.Trim(), Refusal);
        lock (gate)
            info = With(CloudLeaseState.SignInRequired, Refusal);
        return Task.FromResult(new CloudLoginResult
        {
            Ok = false,
            Status = 403,
            Error = "refused",
            Message = "The sign-in is refused: " + Refusal + ".",
            AnalyticsOptIn = analyticsOptIn,
            InstallResult = LeaseInstallResult.Refused,
        });
    }

    /// <summary>Resumes the stored session with the terms agreed to: there is none in this stand-in.</summary>
    public Task<CloudSyncOutcome> ResumeWithConsentAsync(string termsVersion, bool? analyticsOptIn) =>
        Task.FromResult(CloudSyncOutcome.SignInRequired);

    /// <summary>Releases this computer's seat on the server: there is none to release.</summary>
    public Task<bool> DeactivateAsync(CancellationToken cancellationToken) => Task.FromResult(false);

    /// <summary>Signs this computer out so the account can be used elsewhere: there is no session to end.</summary>
    public Task<bool> SignOutForExitAsync(CancellationToken cancellationToken) => Task.FromResult(false);

    /// <summary>Ends the client; <paramref name="restarting"/> keeps the lease for the process that follows.</summary>
    public void Shutdown(bool restarting = false)
    {
        logger.LogInformation("Cloud lease client ends{Restarting}.", restarting ? " (HiNC restarts)" : "");
        if (ReferenceEquals(Current, this))
            Current = null;
    }

    private CloudLeaseInfo With(CloudLeaseState state, string? lastError) => new()
    {
        State = state,
        LastError = lastError,
        PortalUrl = info.PortalUrl,
        AnalyticsOptIn = analyticsOptIn,
    };
}
