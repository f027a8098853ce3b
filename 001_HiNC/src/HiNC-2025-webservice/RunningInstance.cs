/*
 * Stops a second start of the same install from running beside one that is already serving. Once
 * the web app has started, MarkWhenStarted holds a named Windows mutex, and it drops the mutex
 * when the app stops. TryDeferToRunning rebuilds the same name from the host settings and checks
 * that the mutex exists and the port accepts a connection. It then opens the browser or prints the
 * address and returns true. If the mark exists but the port does not answer, it stores the reason
 * for MarkWhenStarted to log and returns false.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using HiNC;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace SyleMex.AppUpdate;

[SupportedOSPlatform("windows")]
public static class RunningInstance
{
    /// <summary>How long a started instance may take to accept a connection; past it the mark is not believed.</summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Only the handle's existence matters: the mutex is created unowned and never waited on.
    /// </summary>
    private static Mutex? mark;

    /// <summary>Why a start opened its own copy while a mark was found (logged once the app's logger exists).</summary>
    private static string? connectProblem;

    /// <summary>Holds the mark while this start runs and drops it when it stops; a second start reads it.</summary>
#pragma warning disable CA1416
    public static void MarkWhenStarted(WebApplication app)
    {
        // Set earlier by TryDeferToRunning, before any logger existed.
        if (connectProblem is not null)
        {
            app.Logger.LogWarning("{Problem}", connectProblem);
        }

        // The mark appears only after the host reports it has started. No mark is made when no
        // address can be read.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            if (!TryGetAddress(app.Configuration, out Uri? address))
            {
                return;
            }

            try
            {
                Mutex fresh = new(false, MarkName(app.Environment.EnvironmentName, address.Port));
                // Swaps in the new handle and disposes any previous one, so at most one is held.
                Interlocked.Exchange(ref mark, fresh)?.Dispose();
            }

            catch (Exception error)
            {
                app.Logger.LogWarning(error, "The mark of a running HiNC could not be made ({Message}): a second start of this HiNC will not find it and will try to start beside it.", error.Message);
            }
        });

        // Releasing the handle on stopping makes IsMarked false for a later start once no process
        // holds it.
        app.Lifetime.ApplicationStopping.Register(() => Interlocked.Exchange(ref mark, null)?.Dispose());
    }

    /// <summary>Whether this start opens a HiNC that is already running instead of a second one.</summary>
    public static bool TryDeferToRunning(string[] launchArgs)
    {
        // A start flagged as restarted by update or by cloud always goes on, even if a mark
        // exists.
        if (AppInstall.RestartedByUpdate || AppInstall.RestartedByCloud)
        {
            return false;
        }

        IConfiguration settings = AppInstall.ReadHostSettings(launchArgs, out string environmentName);
        if (!TryGetAddress(settings, out Uri? address) || !IsMarked(MarkName(environmentName, address.Port)))
        {
            return false;
        }

        string partialAddress = address.GetLeftPart(UriPartial.Authority);
        // A mark alone is not enough: the port must also accept a TCP connection within
        // ConnectTimeout.
        string? seemsDead = WhyNoConnection(address);
        if (seemsDead is not null)
        {
            connectProblem = $"This Windows user's HiNC is marked as running on port {address.Port}, but {partialAddress} accepted no connection ({seemsDead}): this start goes on beside it.";
            Console.WriteLine(" " + connectProblem);
            return false;
        }

        bool opensBrowser = AppInstall.OpensBrowser(settings);
        Exception? openFailure = opensBrowser ? AppInstall.OpenBrowser(partialAddress) : null;
        string message = !opensBrowser ? $"HiNC is already running at {partialAddress}: this start ends. Open that address in a browser."
            : openFailure is null ? $"HiNC is already running at {partialAddress}: this start opened it in the browser and ends."
            : $"HiNC is already running at {partialAddress}: this start ends. The browser could not be opened ({openFailure.Message}): open that address by hand.";
        Console.WriteLine(" " + message);
        AppInstall.WriteServiceLog(settings, environmentName, openFailure is null ? LogLevel.Information : LogLevel.Warning, message);

        return true;
    }

    /// <summary>
    /// Both starts must reach the same address, or the mutex names differ. When preferHostingUrls
    /// is "true" (in any case) or "1" and urls is set, it returns false. Otherwise it uses the
    /// first non-blank Kestrel endpoint Url.
    /// </summary>
    private static bool TryGetAddress(IConfiguration configuration, out Uri? address)
    {
        address = null;

        string? preferHostingUrls = configuration["preferHostingUrls"];
        bool preferHosting = string.Equals(preferHostingUrls, bool.TrueString, StringComparison.OrdinalIgnoreCase) || preferHostingUrls == "1";
        if (preferHosting && !string.IsNullOrWhiteSpace(configuration["urls"]))
        {
            return false;
        }

        string? configured = configuration.GetSection("Kestrel:Endpoints").GetChildren().Select(endpoint => endpoint["Url"]).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u));
        if (configured is null || !Uri.TryCreate(AppInstall.BrowserAddress(configured), UriKind.Absolute, out address))
        {
            return false;
        }

        if (address.HostNameType == UriHostNameType.Dns && !string.Equals(address.Host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            address = new UriBuilder(address) { Host = "localhost" }.Uri;
        }

        return true;
    }

    private static string MarkName(string environmentName, int port)
    {
        // Environment and install folder are lowercased, so a difference in letter case alone
        // gives the same name.
        string identity = environmentName.ToLowerInvariant() + "|" + AppContext.BaseDirectory.ToLowerInvariant();
        // The first 8 bytes of the SHA-256 hash, as 16 hex characters.
        string suffix = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)), 0, 8);
        // The "Global\" prefix makes the name visible across sessions, and the user SID keeps
        // different Windows users apart.
        return $@"Global\HiNC-2025-running-{WindowsIdentity.GetCurrent().User?.Value}-{port}-{suffix}";
    }

    private static bool IsMarked(string markName)
    {
        try
        {
            // The handle is opened only to test that the name exists and is closed at once. Any
            // error, such as denied access, counts as unmarked.
            if (!Mutex.TryOpenExisting(markName, out Mutex? existing))
            {
                return false;
            }

            existing.Dispose();
            return true;
        }

        catch (Exception)
        {
            return false;
        }

    }
#pragma warning restore CA1416

    private static string? WhyNoConnection(Uri address)
    {
        string host = string.Equals(address.DnsSafeHost, "localhost", StringComparison.OrdinalIgnoreCase) ? "127.0.0.1" : address.DnsSafeHost;
        try
        {
            using CancellationTokenSource cancel = new(ConnectTimeout);
            using TcpClient client = new();
            // Blocks for up to ConnectTimeout. Success returns null; a timeout or socket error
            // returns a reason text.
            client.ConnectAsync(host, address.Port, cancel.Token).AsTask().GetAwaiter().GetResult();
            return null;
        }

        catch (OperationCanceledException)
        {
            return $"none within {ConnectTimeout.TotalSeconds:0} seconds";
        }
        catch (SocketException error)
        {
            return error.Message;
        }

    }
}
