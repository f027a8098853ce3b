using Hi.HiNcKits;
using Hi.HiNcKits.Cloud;
using SyleMex.AiHands;
using SyleMex.AppUpdate;
using SyleMex.Cloud;
using SyleMex.HostSettings;
using SyleMex_webservice.Common;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Velopack;

namespace SyleMex
{
    /// <summary>
    /// The host's entry point. It runs Velopack's hooks, hands the webservice its content root, install root,
    /// start-refusal handler and builder wiring, then builds and runs the web host and performs any restart
    /// that was asked for while it ran.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// <para>Velopack's hooks run first (no auto-apply on startup; a note when restarted by an update; the
        /// AI Hands removal before an uninstall on Windows).</para>
        /// <para>The admin-setup script and a cloud reset each end the launch early. A launch that finds a copy
        /// already running, or whose cloud start is refused, writes the settings layout notes and leaves.</para>
        /// <para>Otherwise the webservice is built with the local settings, the update service, the cloud usage
        /// filter and the AI Hands endpoints, the layout notes are logged (warnings also become host notices),
        /// and the host runs until it stops.</para>
        /// </summary>
        /// <param name="args">The command line.</param>
        public static void Main(string[] args)
        {
            // Velopack's own command handling first, before this method's body runs at all.
            VelopackApp.Build()
                .SetAutoApplyOnStartup(false)
                .OnRestarted(AppInstall.NoteRestartedByUpdate)
                .OnBeforeUninstallFastCallback(_ =>
                {
                    // The uninstall hook removes AI Hands only on Windows; elsewhere it does
                    // nothing.
                    if (OperatingSystem.IsWindows())
                    {
                        AiHandsRemoval.OnBeforeUninstall(
                            Path.Combine(AppContext.BaseDirectory, "AiHands"),
                            AppContext.BaseDirectory,
                            new AiHandsManifestStore(AiHandsManifestStore.DefaultFolder),
                            Console.WriteLine);
                    }
                })
                .Run();

            // The admin-setup script runs on Windows only.
            if (OperatingSystem.IsWindows() && AdminSetupScript.TryRun(args, out int adminSetupExit))
            {
                // The script's exit code becomes the process's own, and no host is started.
                Environment.ExitCode = adminSetupExit;
                return;
            }

            // Begin must run before LaunchArgs is read; every later step uses launchArgs rather
            // than the raw args.
            AppInstall.Begin(args);
            string[] launchArgs = AppInstall.LaunchArgs;
            if (AppInstall.CloudResetRequested)
            {
                // Removes the cloud identity and ends the launch: no web host is started.
                if (OperatingSystem.IsWindows())
                {
                    Environment.ExitCode = CloudStartup.ResetIdentity();
                }
                else
                {
                    Console.WriteLine(" The cloud identity lives on Windows only (a CNG key of the Windows user): nothing to reset here.");
                }

                // The layout notes are still written when no host will log them.
                AppInstall.WriteSettingsLayoutNotesWithoutHost(launchArgs);
                return;
            }

            // Both values must be set before BuildApp reads them.
            SyleMex_webservice.Program.ContentRootPath = AppContext.BaseDirectory;
            SyleMex_webservice.Program.InstallRootDirectory = AppInstall.Locator?.RootAppDir;

            SyleMex_webservice.Program.StartRefused = message =>
            {
                // Notes are written first, so they exist even if the refusal dialog blocks.
                AppInstall.WriteSettingsLayoutNotesWithoutHost(launchArgs);

                if (OperatingSystem.IsWindows())
                {
                    // Releases the cloud lease before the refusal is shown.
                    Hi.HiNcKits.Cloud.CloudLeaseClient.Current?.Shutdown(false);
                    SentinelStartGate.ShowStartRefused(message);
                }
            };

            if (OperatingSystem.IsWindows() && RunningInstance.TryDeferToRunning(launchArgs))
            {
                AppInstall.WriteSettingsLayoutNotesWithoutHost(launchArgs);
                return;
            }

            if (OperatingSystem.IsWindows() && !CloudStartup.Begin(launchArgs))
            {
                AppInstall.WriteSettingsLayoutNotesWithoutHost(launchArgs);
                return;
            }

            // Assigned before BuildApp, which applies it to the builder.
            SyleMex_webservice.Program.ConfigureBuilder = builder =>
            {
                // Local settings are added before the Update section is bound, so those settings
                // reach updateConfig; the bind is a one-time copy made at build time.
                AppInstall.AddLocalSettings(builder.Configuration, builder.Environment.EnvironmentName, launchArgs);

                AppUpdateConfig updateConfig = new();
                builder.Configuration.GetSection("Update").Bind(updateConfig);
                builder.Services.AddSingleton(updateConfig);
                builder.Services.AddSingleton<AppUpdateService>();
                // The hosted service resolves the registered singleton, so one AppUpdateService
                // instance serves both roles.
                builder.Services.AddHostedService(sp => sp.GetRequiredService<AppUpdateService>());

                // Cloud mode alone turns the usage audit filter on.
                if (OperatingSystem.IsWindows() && CloudStartup.IsCloud)
                {
                    builder.Services.Configure<MvcOptions>(options => options.Filters.Add<UsageActionFilter>());
                }

                if (OperatingSystem.IsWindows())
                {
                    AiHandsHost.Register(builder);
                }
            };

            WebApplication app = SyleMex_webservice.Program.BuildApp(launchArgs);

            // The settings layout's notes go to the log; warnings are also raised as host notices.
            foreach (Hi.HiNcKits.SettingsLayoutNote note in AppInstall.SettingsLayoutNotes)
            {
                app.Logger.Log(note.IsWarning ? LogLevel.Warning : LogLevel.Information, "{Note}", note.Text);

                if (note.IsWarning)
                {
                    // HostNotices can be resolved only after the app is built, so warnings are
                    // raised here.
                    app.Services.GetRequiredService<SyleMex_webservice.Common.HostNotices>()
                        .Add("SettingsLayoutNotFinished", note.Text, new { });
                }
            }

            if (OperatingSystem.IsWindows())
            {
                // Both are attached after the build and before the run, so they see the host
                // start.
                CloudStartup.AttachHost(app);
                RunningInstance.MarkWhenStarted(app);
            }

            SyleMex_webservice.Program.AnnounceWhenStarted(app, AppUpdateService.CurrentVersion.ToString(), AppInstall.OperatorSettingsFile);

            AppInstall.OpenBrowserWhenStarted(app);

            // Blocks until the host stops.
            SyleMex_webservice.Program.RunApp(app);

            // A restart asked for while the host ran is performed once the host has ended.
            if (CloudRestart.Pending)
            {
                // A cloud restart takes precedence: when both are pending, only it is performed.
                CloudRestart.Restart();
            }

            // The admin-save restart (HostSettings/AdminDirectoryController).
            else if (SettingsRestart.Pending)
            {
                SettingsRestart.Restart();
            }
        }
    }
}
