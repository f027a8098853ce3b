using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Hi.HiNcKits;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.CommandLine;
using Microsoft.Extensions.Configuration.EnvironmentVariables;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Velopack;
using Velopack.Locators;

namespace SyleMex.AppUpdate;

/// <summary>
/// <para>How this launch of HiNC stands: its command line and the host's own options on it, the Velopack
/// installation it runs from, the data directory that holds the local settings files
/// (<c>appsettings.local.json</c> and <c>appsettings.local.{Environment}.json</c>), and the operator's settings
/// file.</para>
/// <para>An installed HiNC keeps its data directory beside its installation, where an update does not replace it;
/// <c>--data-directory DIR</c> names another one (a HiNC not installed by its installer has one only so). The data
/// directory is the working directory of the launch: logs and user files go there.</para>
/// <para>It also opens the browser, starts the program again, and writes lines to the service log while there is no
/// host to log through.</para>
/// </summary>
public static class AppInstall
{
    /// <summary>The option that names the data directory: <c>--data-directory DIR</c> or <c>--data-directory=DIR</c>.</summary>
    public const string DataDirectoryOption = "--data-directory";

    /// <summary>The flag of a start that shows the cloud sign-in page (<see cref="Cloud.CloudRestart"/>).</summary>
    public const string CloudRestartFlag = "--cloud-restart";

    /// <summary>The flag of a launch that removes the cloud identity and ends.</summary>
    public const string CloudResetFlag = "--cloud-reset";

    /// <summary>The flag of a start whose process before it was on a cloud lease and handed it over.</summary>
    public const string CloudHandOverFlag = "--cloud-handover";

    /// <summary>The flag of a start that takes up settings saved in the page (<see cref="HostSettings.SettingsRestart"/>).</summary>
    public const string SettingsRestartFlag = "--settings-restart";

    /// <summary>The host's own flags: they are taken off the command line before the web host reads it.</summary>
    private static readonly string[] HostFlags = [CloudRestartFlag, CloudResetFlag, CloudHandOverFlag, SettingsRestartFlag];

    private static readonly List<SettingsLayoutNote> notes = [];

    private static string? environmentName;

    /// <summary>The command line without the host's own flags: what the web host and a restart are given.</summary>
    public static string[] LaunchArgs { get; private set; } = [];

    /// <summary>True when the launch asks to remove the cloud identity (<c>--cloud-reset</c>) and end.</summary>
    public static bool CloudResetRequested { get; private set; }

    /// <summary>True when Velopack restarted HiNC after installing an update (<see cref="NoteRestartedByUpdate"/>).</summary>
    public static bool RestartedByUpdate { get; private set; }

    /// <summary>The version an update restarted HiNC into; null unless <see cref="RestartedByUpdate"/>.</summary>
    public static SemanticVersion? UpdatedTo { get; private set; }

    /// <summary>True when HiNC was started again to show the cloud sign-in page (<c>--cloud-restart</c>).</summary>
    public static bool RestartedByCloud { get; private set; }

    /// <summary>True when HiNC was started again to take up settings saved in the page (<c>--settings-restart</c>).</summary>
    public static bool RestartedBySettings { get; private set; }

    /// <summary>True when the process before this one was on a cloud lease and handed it over (<c>--cloud-handover</c>).</summary>
    public static bool HandedOverByCloud { get; private set; }

    /// <summary>True once the cloud lease client is the licence source of this process; a restart then hands the
    /// lease over.</summary>
    public static bool OnCloudLease { get; set; }

    /// <summary>True once the cloud sign-in page got a lease and this process goes on to start HiNC.</summary>
    public static bool ContinuedFromCloudLogin { get; private set; }

    /// <summary>The Velopack installation HiNC runs from; null when it was not installed by its installer.</summary>
    public static IVelopackLocator? Locator { get; private set; }

    /// <summary>True when HiNC runs from its Velopack installation.</summary>
    public static bool IsInstalled => Locator is not null;

    /// <summary>The folder of the local settings files (a full path), or null when this HiNC has none: it was not
    /// installed by its installer and no <c>--data-directory</c> names one.</summary>
    public static string? DataDirectory { get; private set; }

    /// <summary>The environment (station) name of the launch: <c>--environment</c>, <c>ASPNETCORE_ENVIRONMENT</c>,
    /// <c>DOTNET_ENVIRONMENT</c>, else Production.</summary>
    public static string EnvironmentName => environmentName ??= EnvironmentOf(LaunchArgs);

    /// <summary>What the settings layout did at <see cref="Begin"/>: for the log, and warnings also as host notices.</summary>
    public static IReadOnlyList<SettingsLayoutNote> SettingsLayoutNotes => notes;

    /// <summary>
    /// The settings file the operator edits: with a data directory, this station's own file where it exists, else
    /// the computer's local file; without one, the program folder's <c>appsettings.json</c> (or the environment's
    /// own file when only that one exists). Never null.
    /// </summary>
    public static string OperatorSettingsFile
    {
        get
        {
            if (DataDirectory is { } data)
            {
                string own = StationSettingsFile(data, EnvironmentName);
                return File.Exists(own) ? own : Path.Combine(data, SettingsLayout.LocalSettingsFileName);
            }

            string plain = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            string forThis = Path.Combine(AppContext.BaseDirectory, $"appsettings.{EnvironmentName}.json");
            return !File.Exists(plain) && File.Exists(forThis) ? forThis : plain;
        }
    }

    /// <summary>
    /// Reads the launch: the host's flags, the installation, the environment and the data directory. The data
    /// directory is laid out (<see cref="SettingsLayout.Prepare"/>) and becomes the working directory.
    /// </summary>
    /// <param name="args">The command line.</param>
    public static void Begin(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        CloudResetRequested = HasFlag(args, CloudResetFlag);
        RestartedByCloud = HasFlag(args, CloudRestartFlag);
        RestartedBySettings = HasFlag(args, SettingsRestartFlag);
        HandedOverByCloud = HasFlag(args, CloudHandOverFlag);
        LaunchArgs = [.. args.Where(arg => !HostFlags.Contains(arg, StringComparer.OrdinalIgnoreCase))];
        environmentName = EnvironmentOf(LaunchArgs);

        Locator = Locate();
        DataDirectory = DataDirectoryOf(LaunchArgs, Locator);
        notes.Clear();
        if (DataDirectory is null)
        {
            notes.Add(new SettingsLayoutNote(
                $"This HiNC was not installed by its installer and no {DataDirectoryOption} names a data directory: " +
                $"it reads its settings from {OperatorSettingsFile}, and the page cannot save settings.", false));
            return;
        }

        notes.AddRange(SettingsLayout.Prepare(DataDirectory));
        try
        {
            Directory.SetCurrentDirectory(DataDirectory);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            notes.Add(new SettingsLayoutNote(
                $"The data directory {DataDirectory} could not become the working directory ({e.Message}): logs and " +
                $"user files go to {Directory.GetCurrentDirectory()}.", true));
        }
    }

    /// <summary>Velopack's hook after an update: HiNC now runs <paramref name="version"/>.</summary>
    public static void NoteRestartedByUpdate(SemanticVersion version)
    {
        RestartedByUpdate = true;
        UpdatedTo = version;
    }

    /// <summary>Notes that the cloud sign-in page got a lease and this process goes on to start HiNC: the page
    /// already open in the browser turns into HiNC's, so no other is opened.</summary>
    public static void NoteContinuedFromCloudLogin()
    {
        ContinuedFromCloudLogin = true;
    }

    /// <summary>
    /// The host's settings as the web host will read them, for the decisions taken before it exists: the program
    /// folder's <c>appsettings.json</c> and <c>appsettings.{Environment}.json</c>, the local settings files, the
    /// environment variables and the command line.
    /// </summary>
    /// <exception cref="InvalidOperationException">A settings file cannot be read: HiNC does not start on it.</exception>
    public static IConfiguration ReadHostSettings(string[] args, out string environmentName)
    {
        environmentName = EnvironmentOf(args);
        var builder = new ConfigurationBuilder();
        builder.AddEnvironmentVariables("DOTNET_");
        builder.AddEnvironmentVariables("ASPNETCORE_");
        var program = new PhysicalFileProvider(AppContext.BaseDirectory);
        builder.AddJsonFile(program, "appsettings.json", optional: true, reloadOnChange: false);
        builder.AddJsonFile(program, $"appsettings.{environmentName}.json", optional: true, reloadOnChange: false);
        builder.AddEnvironmentVariables();
        builder.AddCommandLine(args);
        AddLocalSettings(builder, environmentName, args);
        try
        {
            return builder.Build();
        }
        catch (Exception e) when (e is InvalidDataException or FormatException)
        {
            throw new InvalidOperationException(
                $"HiNC's settings cannot be read: {e.GetBaseException().Message} HiNC does not start on them: mend the " +
                "file (JSON with comments, each key once) and start HiNC again.", e);
        }
    }

    /// <summary>
    /// Adds the local settings files of the data directory, the computer's and then this station's, to a
    /// configuration that already holds the program's files, the environment variables and the command line. They
    /// are placed before those last two, which keep their precedence over every file (the Admin directory's source,
    /// <see cref="HostSettings.AdminDirectorySetting.FindSource"/>, relies on this order). Without a data directory
    /// nothing is added.
    /// </summary>
    /// <param name="configuration">The configuration being built (the web host's <c>builder.Configuration</c>).</param>
    /// <param name="environmentName">The environment whose station file is read.</param>
    /// <param name="args">The command line; its <c>--data-directory</c> names the folder when <see cref="Begin"/> has
    /// not run.</param>
    /// <exception cref="InvalidOperationException">A local settings file cannot be read: HiNC does not start on it.</exception>
    public static void AddLocalSettings(IConfigurationBuilder configuration, string environmentName, string[] args)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        string? data = DataDirectory ?? DataDirectoryOf(args ?? [], Locator);
        if (data is null || !Directory.Exists(data))
            return;

        // Before the last run of the environment variables and the command line (a source the host chains on after
        // them stays after them).
        IList<IConfigurationSource> sources = configuration.Sources;
        int at = sources.Count;
        for (int i = sources.Count - 1; i >= 0; i--)
        {
            if (IsLaunchSource(sources[i]))
            {
                at = i;
                while (at > 0 && IsLaunchSource(sources[at - 1]))
                    at--;
                break;
            }
        }

        var folder = new PhysicalFileProvider(data);
        string station = Path.GetFileName(StationSettingsFile(data, environmentName));
        try
        {
            sources.Insert(at, LocalSource(folder, SettingsLayout.LocalSettingsFileName));
            sources.Insert(at + 1, LocalSource(folder, station));
        }
        catch (Exception e) when (e is InvalidDataException or FormatException)
        {
            throw new InvalidOperationException(
                $"A local settings file in {data} cannot be read: {e.GetBaseException().Message} HiNC does not start on it: " +
                "mend it (JSON with comments, each key once) and start HiNC again.", e);
        }
    }

    /// <summary>Writes each note of the settings layout to the service log, and the warnings also to the console,
    /// for a launch that ends before there is a host.</summary>
    public static void WriteSettingsLayoutNotesWithoutHost(string[] args)
    {
        if (notes.Count == 0)
            return;
        if (!TryReadHostSettings(args, out IConfiguration? settings, out string environment))
            return;
        foreach (SettingsLayoutNote note in notes)
        {
            if (note.IsWarning)
                Console.WriteLine(" " + note.Text);
            WriteServiceLog(settings!, environment, note.IsWarning ? LogLevel.Warning : LogLevel.Information, note.Text);
        }
    }

    /// <summary>Whether the settings ask to open the browser at the start (<c>HiNC:OpenBrowser</c>): by default an
    /// installed HiNC on an interactive desktop does, and no other.</summary>
    public static bool OpensBrowser(IConfiguration settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (bool.TryParse(settings["HiNC:OpenBrowser"]?.Trim(), out bool open))
            return open;
        return IsInstalled && Environment.UserInteractive
            && Environment.GetEnvironmentVariable("INVOCATION_ID") is null;
    }

    /// <summary>Opens <paramref name="address"/> in the default browser; the failure, or null when it opened.</summary>
    public static Exception? OpenBrowser(string address)
    {
        try
        {
            ProcessStartInfo start = OperatingSystem.IsWindows()
                ? new ProcessStartInfo(address) { UseShellExecute = true }
                : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", [address]);
            using Process? process = Process.Start(start);
            return null;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            return e;
        }
    }

    /// <summary>
    /// Opens the host's first address in the browser once it listens, when the settings ask for it
    /// (<see cref="OpensBrowser"/>). A restart opens none: the page open before finds HiNC again.
    /// </summary>
    public static void OpenBrowserWhenStarted(WebApplication app)
    {
        ArgumentNullException.ThrowIfNull(app);
        if (!OpensBrowser(app.Configuration))
            return;
        if (RestartedByUpdate || RestartedByCloud || RestartedBySettings || ContinuedFromCloudLogin)
        {
            app.Logger.LogInformation("The browser is not opened: HiNC was started again and the page open before finds it.");
            return;
        }

        app.Lifetime.ApplicationStarted.Register(() =>
        {
            string? first = app.Services.GetRequiredService<IServer>().Features
                .Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault();
            if (first is null)
                return;
            string address = BrowserAddress(first);
            Exception? failure = OpenBrowser(address);
            if (failure is null)
                app.Logger.LogInformation("{Address} is opened in the browser.", address);
            else
                app.Logger.LogWarning("The browser could not be opened ({Message}): open {Address} by hand.", failure.Message, address);
        });
    }

    /// <summary>The address a browser on this computer opens for a listening address: a wildcard host
    /// (<c>*</c>, <c>+</c>, <c>0.0.0.0</c>, <c>[::]</c>) becomes <c>localhost</c>.</summary>
    public static string BrowserAddress(string url)
    {
        ArgumentNullException.ThrowIfNull(url);
        return new[] { "://*", "://+", "://0.0.0.0", "://[::]" }
            .Aggregate(url.Trim(), (address, wildcard) => address.Replace(wildcard, "://localhost", StringComparison.Ordinal))
            .TrimEnd('/');
    }

    /// <summary>The command line of a start that takes up settings saved in the page.</summary>
    public static string[] SettingsRestartArgs => [.. LaunchArgs, SettingsRestartFlag];

    /// <summary>
    /// Starts the program again with <paramref name="args"/>, in the working directory; a process on a cloud lease
    /// hands it over (<see cref="CloudHandOverFlag"/>). Returns the new process's id.
    /// </summary>
    /// <exception cref="InvalidOperationException">The program could not be started.</exception>
    /// <exception cref="Win32Exception">The program could not be started.</exception>
    public static int? StartAgain(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        string program = Environment.ProcessPath
            ?? throw new InvalidOperationException("The path of the running program is not known.");
        var start = new ProcessStartInfo(program)
        {
            UseShellExecute = false,
            WorkingDirectory = Directory.GetCurrentDirectory(),
        };

        // Run as `dotnet HiNC-2025.dll`: the same assembly is started again.
        if (string.Equals(Path.GetFileNameWithoutExtension(program), "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            start.ArgumentList.Add(Assembly.GetEntryAssembly()?.Location is { Length: > 0 } entry
                ? entry
                : Path.Combine(AppContext.BaseDirectory, Product.ShortName + ".dll"));
        }

        foreach (string arg in args)
            start.ArgumentList.Add(arg);
        if (OnCloudLease && !HasFlag(args, CloudHandOverFlag))
            start.ArgumentList.Add(CloudHandOverFlag);

        using Process? process = Process.Start(start);
        return process?.Id;
    }

    /// <summary>
    /// Appends a line to the day's service log, the file the web host's file log writes
    /// (<c>Logging:File:Directory</c>, default <c>logs</c> in the working directory;
    /// <c>log-{Environment}-yyyy-MM-dd.txt</c>). A line that cannot be written is dropped: logging never stops the
    /// caller.
    /// </summary>
    public static void WriteServiceLog(IConfiguration settings, string environmentName, LogLevel level, string text)
    {
        ArgumentNullException.ThrowIfNull(settings);
        try
        {
            string configured = settings["Logging:File:Directory"] ?? "";
            string directory = Path.GetFullPath(string.IsNullOrWhiteSpace(configured) ? "logs" : configured);
            Directory.CreateDirectory(directory);
            DateTime now = DateTime.Now;
            string file = Path.Combine(directory, string.Create(CultureInfo.InvariantCulture,
                $"log-{FileNamePart(environmentName)}-{now:yyyy-MM-dd}.txt"));
            string line = string.Create(CultureInfo.InvariantCulture,
                $"[{now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {typeof(AppInstall).FullName} - {text}");
            using var stream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            writer.WriteLine(line);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
                                      or NotSupportedException or System.Security.SecurityException)
        {
            // The line is dropped.
        }
    }

    /// <summary>Writes a line to the console and the service log while there is no host (before it is built or
    /// after it has stopped).</summary>
    public static void WriteServiceLineWithoutHost(LogLevel level, string text)
    {
        Console.WriteLine(" " + text);
        if (TryReadHostSettings(LaunchArgs, out IConfiguration? settings, out string environment))
            WriteServiceLog(settings!, environment, level, text);
    }

    /// <summary>The station's own settings file in the data directory.</summary>
    private static string StationSettingsFile(string dataDirectory, string environment) =>
        Path.Combine(dataDirectory, $"appsettings.local.{environment}.json");

    /// <summary>Whether the source is the environment variables (all of them) or the command line.</summary>
    private static bool IsLaunchSource(IConfigurationSource source) =>
        source is EnvironmentVariablesConfigurationSource { Prefix: null or "" } or CommandLineConfigurationSource;

    /// <summary>A local settings file of the data directory: optional, read once.</summary>
    private static JsonConfigurationSource LocalSource(IFileProvider folder, string name) => new()
    {
        FileProvider = folder,
        Path = name,
        Optional = true,
        ReloadOnChange = false,
    };

    /// <summary><see cref="ReadHostSettings"/>, reporting a failure on the console instead of throwing.</summary>
    private static bool TryReadHostSettings(string[] args, out IConfiguration? settings, out string environment)
    {
        try
        {
            settings = ReadHostSettings(args, out environment);
            return true;
        }
        catch (Exception e) when (e is InvalidOperationException or InvalidDataException or FormatException or IOException)
        {
            Console.WriteLine($" The service log is not written: the settings could not be read ({e.Message}).");
            settings = null;
            environment = EnvironmentName;
            return false;
        }
    }

    /// <summary>The environment a command line starts: as the web host reads it.</summary>
    private static string EnvironmentOf(string[] args)
    {
        IConfiguration host = new ConfigurationBuilder()
            .AddEnvironmentVariables("DOTNET_")
            .AddEnvironmentVariables("ASPNETCORE_")
            .AddCommandLine(args)
            .Build();
        string? named = host["environment"];
        return string.IsNullOrWhiteSpace(named) ? "Production" : named.Trim();
    }

    /// <summary>The data directory of a launch: the <c>--data-directory</c> option (the last one given), else the
    /// installed HiNC's folder beside its installation, else none.</summary>
    private static string? DataDirectoryOf(string[] args, IVelopackLocator? locator)
    {
        string? named = null;
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            if (string.Equals(arg, DataDirectoryOption, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                named = args[++i];
            else if (arg.StartsWith(DataDirectoryOption + "=", StringComparison.OrdinalIgnoreCase))
                named = arg[(DataDirectoryOption.Length + 1)..];
        }

        if (!string.IsNullOrWhiteSpace(named))
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(named.Trim()));
        if (locator is null)
            return null;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            (string.IsNullOrEmpty(locator.AppId) ? Product.ShortName : locator.AppId) + "-data");
    }

    /// <summary>Velopack's installation of this process, or null when HiNC was not installed by its installer.</summary>
    private static IVelopackLocator? Locate()
    {
        try
        {
            IVelopackLocator locator = VelopackLocator.Current;
            return locator.CurrentlyInstalledVersion is null || string.IsNullOrEmpty(locator.RootAppDir) ? null : locator;
        }
        catch (Exception)
        {
            // Velopack finds no installation around this program.
            return null;
        }
    }

    /// <summary>Whether the command line carries the flag.</summary>
    private static bool HasFlag(string[] args, string flag) =>
        args.Any(arg => string.Equals(arg, flag, StringComparison.OrdinalIgnoreCase));

    /// <summary>The environment's name as the file log writes it in its file names.</summary>
    private static string FileNamePart(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string part = new([.. (name ?? "").Select(c => invalid.Contains(c) || c == ' ' ? '_' : c)]);
        return part.Length == 0 ? "app" : part;
    }
}
