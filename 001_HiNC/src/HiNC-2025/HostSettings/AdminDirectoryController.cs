using Hi.HiNcKits;
using SyleMex.AppUpdate;
using SyleMex_webservice.Common;
using SyleMex_webservice.Execution;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SyleMex.HostSettings
{
    /// <summary>
    /// <para>The Preference dialog's admin folder card: the startup <c>ProxyConfig:AdminDirectory</c> setting's
    /// value, source and editability in one payload, and the save/restart pair around it.</para>
    /// <para>REST surface:
    /// <list type="bullet">
    /// <item><c>GET  /api/admin-directory</c> — <see cref="AdminDirectoryState"/>: where the folder now points,
    /// whether it may be changed, where a save would write, and whether a restart may be asked for.</item>
    /// <item><c>PUT  /api/admin-directory</c> — <see cref="AdminDirectoryRequest"/> in, the resulting state out
    /// (after a successful save): administrator only (<see cref="AdminDirectoryRefusal"/> for every refusal).</item>
    /// <item><c>POST /api/admin-directory/restart</c> — <see cref="SettingsRestart"/>: HiNC stops and returns
    /// with the new folder (administrator only; refused while a run executes or is paused).</item>
    /// </list></para>
    /// </summary>
    [ApiController]
    [Route("api/admin-directory")]
    public class AdminDirectoryController : ControllerBase
    {
        /// <summary>How long a requested restart waits so the answering response can leave first.</summary>
        public static readonly TimeSpan RestartDelay = TimeSpan.FromMilliseconds(300);

        private readonly IConfiguration configuration;
        private readonly ProxyConfig proxyConfig;
        private readonly AuthConfig auth;
        private readonly IWebHostEnvironment environment;
        private readonly IHostApplicationLifetime lifetime;
        private readonly IServiceProvider services;
        private readonly ILogger<AdminDirectoryController> logger;

        public AdminDirectoryController(
            IConfiguration configuration,
            ProxyConfig proxyConfig,
            AuthConfig auth,
            IWebHostEnvironment environment,
            IHostApplicationLifetime lifetime,
            IServiceProvider services,
            ILogger<AdminDirectoryController> logger)
        {
            this.configuration = configuration;
            this.proxyConfig = proxyConfig;
            this.auth = auth;
            this.environment = environment;
            this.lifetime = lifetime;
            this.services = services;
            this.logger = logger;
        }

        /// <summary>The page's card — the state a sign-in sees now.</summary>
        [HttpGet]
        public ActionResult<AdminDirectoryState> Get()
            => Ok(State());

        /// <summary>
        /// <para>Writes <see cref="AdminDirectoryRequest.Directory"/> as <c>ProxyConfig:AdminDirectory</c> to the
        /// settings file the current folder came from.</para>
        /// <para>Administrator only. Refused when this HiNC has no data directory of its own, when the current
        /// folder was set by the way HiNC is started, when the folder fails its checks, or when it cannot be
        /// written to. A failed save removes what the write probe made.</para>
        /// </summary>
        [HttpPut]
        public ActionResult<AdminDirectoryState> Put([FromBody] AdminDirectoryRequest? request)
        {
            // The administrator check comes first, so a non-administrator gets 403 whatever the
            // install or folder state.
            if (!auth.IsAdmin(User))
            {
                return Refused(StatusCodes.Status403Forbidden, AdminOnlyRefusal());
            }

            // Without a data directory there is no settings file of HiNC's own to write, so 409
            // before any folder check.
            if (AppInstall.DataDirectory is not { } data)
            {
                return Refused(StatusCodes.Status409Conflict, NotInstalledRefusal());
            }

            // A folder set by an environment variable or the command line overrides every settings
            // file, so a saved value would never take effect.
            AdminDirectorySource source = SourceOf(data);
            if (source.SetByLaunch)
            {
                return Refused(StatusCodes.Status409Conflict, SetByLaunchRefusal());
            }

            // A missing body or a null Directory reaches CheckFolder as null and is refused there.
            // Only a passing check sets wanted to the folder a save writes.
            AdminDirectoryRefusal? refusal = AdminDirectorySetting.CheckFolder(
                request?.Directory,
                PathRootsStartup.ProtectedPlaces(environment.ContentRootPath),
                AppInstall.Locator?.RootAppDir,
                out string wanted);

            if (refusal is not null)
            {
                return Refused(StatusCodes.Status400BadRequest, refusal);
            }

            // The write probe runs before the settings write, so a folder that cannot be written
            // to is never saved; madeFrom records what the probe created, for cleanup.
            refusal = AdminDirectorySetting.ProbeWritable(wanted, out string madeFrom);

            if (refusal is not null)
            {
                return Refused(StatusCodes.Status400BadRequest, refusal);
            }

            // Whether the file naming the folder is this process's own local settings file.
            bool activeFile = AdminDirectorySetting.SamePath(source.SettingsFile, Path.Combine(data, "appsettings.local.json"));
            // Returns null on success, otherwise the reason the settings file was not written.
            string? saved = SettingsLayout.WriteProxyConfigKey(
                data,
                source.SettingsFile,
                "AdminDirectory",
                wanted,
                AdminDirectorySetting.CommentOf(AppUpdateService.CurrentVersion.ToString(), activeFile),
                activeFile);

            if (saved is not null)
            {
                // A failed write leaves no folders behind from the probe.
                AdminDirectorySetting.RemoveMade(wanted, madeFrom);
                logger.LogWarning("The Admin directory {Directory} was not saved: {Reason}", wanted, saved);
                return Refused(StatusCodes.Status500InternalServerError, new(
                    "AdminDirectorySettingsNotWritten",
                    "The Admin directory was not saved: " + saved,
                    new { SettingsFile = source.SettingsFile, Reason = saved }));
            }

            // The running process keeps proxyConfig.AdminDirectory until it restarts; the save
            // only changes what the next start reads.
            logger.LogInformation(
                "Admin directory {Directory} saved to {SettingsFile} by {User}; this HiNC runs on {Running} until it restarts.",
                wanted, source.SettingsFile, User?.Identity?.Name ?? "(no sign-in)", proxyConfig.AdminDirectory);

            // State is read again, so SavedDirectory now shows the folder just saved when it
            // differs from the running one.
            return Ok(State());
        }

        /// <summary>
        /// Restarts HiNC so the saved directory is taken up (<see cref="SettingsRestart"/>). Administrator only,
        /// refused without a data directory and while a run executes or is paused. The stop waits
        /// <see cref="RestartDelay"/> so the 202 answer leaves first.
        /// </summary>
        [HttpPost("restart")]
        [Consumes("application/json")]
        public ActionResult Restart([FromBody] AdminDirectoryRestartRequest? request)
        {
            // Checks run in the same order as the save: administrator, then data directory, then
            // the run state.
            if (!auth.IsAdmin(User))
            {
                return Refused(StatusCodes.Status403Forbidden, AdminOnlyRefusal());
            }

            if (AppInstall.DataDirectory is null)
            {
                return Refused(StatusCodes.Status409Conflict, NotInstalledRefusal());
            }

            // An execution status that cannot be read counts as not busy, so it does not block a
            // restart.
            if (IsSessionBusy())
            {
                return Refused(StatusCodes.Status409Conflict, new(
                    "AdminDirectorySessionBusy",
                    "A run is in progress; restart HiNC once it has ended.", null));
            }

            logger.LogInformation(
                "HiNC restarts to take up the settings saved in the page (asked by {User}).",
                User?.Identity?.Name ?? "(no sign-in)");

            // The stop is only scheduled; the 202 below is returned before the host stops.
            SettingsRestart.StopForRestart(lifetime, RestartDelay);
            return Accepted(new { Restarting = true });
        }

        /// <summary>The page's readable state.</summary>
        private AdminDirectoryState State()
        {
            string? data = AppInstall.DataDirectory;
            // A non-administrator still gets the full state, read-only.
            bool isAdmin = auth.IsAdmin(User);
            string? directory = proxyConfig.AdminDirectory;

            // Not installed: no settings file of HiNC's own, so nothing is writable.
            if (data is null)
            {
                // Without a data directory, SettingsFile, SavedDirectory and CanRestart keep their
                // defaults, so even an administrator sees no restart option.
                return new()
                {
                    Directory = directory,
                    Editable = false,
                    ReadOnlyReason = "AdminDirectoryNotInstalled",
                    SessionBusy = IsSessionBusy()
                };
            }

            AdminDirectorySource source = SourceOf(data);
            // With a launch-set folder no settings file decides the next start, so no saved folder
            // is shown.
            string? next = source.SetByLaunch ? null : AdminDirectorySetting.NextStartDirectory(data, environment.EnvironmentName);

            // A saved folder equal to the running one is hidden, so the page shows a pending
            // change only when a restart would change something.
            if (AdminDirectorySetting.SamePath(next, directory))
            {
                next = null;
            }

            // A launch-set folder outranks the administrator check, so an administrator still sees
            // AdminDirectorySetByLaunch.
            string? readOnlyReason = source.SetByLaunch
                ? "AdminDirectorySetByLaunch"
                : !isAdmin ? "AdminDirectoryAdminOnly" : null;

            // CanRestart ignores SessionBusy; the page gets both, and Restart refuses a busy
            // session itself.
            return new()
            {
                Directory = directory,
                Editable = readOnlyReason is null,
                ReadOnlyReason = readOnlyReason,
                SettingsFile = source.SettingsFile,
                SavedDirectory = next,
                CanRestart = isAdmin,
                SessionBusy = IsSessionBusy()
            };
        }

        /// <summary>Where the current folder came from, read from the configuration root when there is one;
        /// otherwise the local settings file in the data directory.</summary>
        private AdminDirectorySource SourceOf(string data)
            => configuration is IConfigurationRoot root
                ? AdminDirectorySetting.FindSource(root, data, environment.EnvironmentName)
                : new(false, Path.Combine(data, "appsettings.local.json"));

        /// <summary>True while a run executes or is paused; a status that cannot be read is not busy.</summary>
        private bool IsSessionBusy()
        {
            // Any failure, including a missing ExecutionStatusService, is logged and counts as
            // idle.
            try
            {
                string? status = services.GetRequiredService<ExecutionStatusService>().GetCurrentStatus().ExecutionStatus;
                // Exact, case-sensitive match; a null or any other status counts as idle.
                return status is "Running" or "Paused";
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not read the execution status for Preference > Admin Folder");
                return false;
            }
        }

        private static AdminDirectoryRefusal AdminOnlyRefusal() => new(
            "AdminDirectoryAdminOnly",
            "Only an administrator account can change the Admin folder or restart HiNC.",
            null);

        private static AdminDirectoryRefusal NotInstalledRefusal() => new(
            "AdminDirectoryNotInstalled",
            "This HiNC was not installed by its installer, so it has no settings file of its own for the page to write; " +
            "set ProxyConfig:AdminDirectory in its appsettings.json and start it again.",
            null);

        private static AdminDirectoryRefusal SetByLaunchRefusal() => new(
            "AdminDirectorySetByLaunch",
            "The way this HiNC is started names the Admin directory (an environment variable or the command line), " +
            "which every settings file gives way to; change it there.",
            null);

        /// <summary>A refusal with the given status and the refusal's body.</summary>
        private ObjectResult Refused(int status, AdminDirectoryRefusal refusal)
            => StatusCode(status, refusal.ToBody());
    }

    /// <summary>The Admin folder card's state (<see cref="AdminDirectoryController.Get"/> / PUT answer).</summary>
    public sealed class AdminDirectoryState
    {
        /// <summary>Where the folder now points.</summary>
        public string? Directory { get; init; }

        /// <summary>True exactly when a save may be written (see <see cref="ReadOnlyReason"/> otherwise).</summary>
        public bool Editable { get; init; }

        /// <summary>The refusal code stating why <see cref="Editable"/> is false: not installed, set by the way
        /// HiNC is started, or not an administrator. Null while editable.</summary>
        public string? ReadOnlyReason { get; init; }

        /// <summary>The settings file the current folder came from, which a save writes.</summary>
        public string? SettingsFile { get; init; }

        /// <summary>The folder the next start would use, when it differs from the current one; otherwise null.</summary>
        public string? SavedDirectory { get; init; }

        /// <summary>True when a restart may be asked for — an administrator session.</summary>
        public bool CanRestart { get; init; }

        /// <summary>True when a run is executing or paused — a restart is refused until the session is idle.</summary>
        public bool SessionBusy { get; init; }
    }

    /// <summary>The page's save request (<see cref="AdminDirectoryController.Put"/>).</summary>
    public sealed class AdminDirectoryRequest
    {
        /// <summary>The folder to save.</summary>
        public string? Directory { get; set; }
    }

    /// <summary>The page's restart request (<see cref="AdminDirectoryController.Restart"/>). It carries no
    /// fields.</summary>
    public sealed class AdminDirectoryRestartRequest;

    /// <summary>Where the current Admin folder came from: whether it was set by the way HiNC is started, and the
    /// settings file naming it.</summary>
    public sealed record AdminDirectorySource(bool SetByLaunch, string SettingsFile);

    /// <summary>
    /// Refusals of <see cref="AdminDirectoryController"/>: a code, a message for the page and optional
    /// arguments, sent as the body from <see cref="ToBody"/>.
    /// </summary>
    public sealed record AdminDirectoryRefusal(string Code, string Message, object? Args)
    {
        /// <summary>
        /// Validation is always false in a refusal body; Args is null unless the refusal carries
        /// extra details.
        /// </summary>
        public object ToBody() => new
        {
            Validation = false,
            Code,
            Message,
            Args
        };
    }
}
