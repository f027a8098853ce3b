/*
 * Limits HiNC to the local machine while sign-in is off and AllowedHosts names only loopback
 * hosts: middleware from UseWhenGateIsOff answers any other remote address with 403 and
 * RefusalText. RememberConnectionAddress adds middleware that copies each connection's remote
 * address and port into HttpContext.Items. ConnectionAddressOf and ConnectionPortOf read those
 * items first and fall back to the live connection values when the items are absent.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SyleMex_webservice.Common;

public static class LocalConnectionGuard
{
    public const string RefusalText = "HiNC answers this computer only while sign-in is off and AllowedHosts names no other host. To let other computers in (the host of a container or a virtual machine is one), turn sign-in on (Auth:Enabled, with accounts of your own in Auth:Users), or set AllowedHosts to the names HiNC is reached by, or to *; localhost alone keeps it to this computer.";

    public const string ConnectionAddressKey = "HiNC.ConnectionRemoteAddress";

    public const string ConnectionPortKey = "HiNC.ConnectionRemotePort";

    /// <summary>
    /// Stored when the remote address is null, so the item is still present. ConnectionAddressOf
    /// then returns null through the as cast instead of falling back to the connection.
    /// </summary>
    private static readonly object NoAddress = new();

    public static bool AnswersThisComputerOnly(AuthConfig auth, IConfiguration configuration) =>
        !auth.Enabled && NamesLoopbackOnly(configuration["AllowedHosts"]);

    public static bool NamesLoopbackOnly(string? allowedHosts)
    {
        if (string.IsNullOrWhiteSpace(allowedHosts))
            return true;

        foreach (string host in allowedHosts.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!host.Equals("localhost", StringComparison.OrdinalIgnoreCase) && host != "127.0.0.1" && host != "[::1]" && host != "::1")
                return false;
        }
        return true;
    }

    public static void UseWhenGateIsOff(WebApplication app, AuthConfig auth)
    {
        if (auth.Enabled)
            return;

        IConfiguration configuration = app.Configuration;
        ILogger logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(LocalConnectionGuard));
        // Shared by every request through the closure. Interlocked.Exchange lets only the first
        // refusal log at Warning; later ones log at Information.
        int refusedBefore = 0;
        app.Use(async (HttpContext context, RequestDelegate next) =>
        {
            IPAddress? remote = context.Connection.RemoteIpAddress;
            // AllowedHosts is read on each request rather than once, and a null remote address
            // counts as this computer.
            if (IsFromThisComputer(remote) || !AnswersThisComputerOnly(auth, configuration))
            {
                await next(context);
                return;
            }

            logger.Log(
                Interlocked.Exchange(ref refusedBefore, 1) == 0 ? LogLevel.Warning : LogLevel.Information,
                "Refused a request to {Path} from {Remote}: the login gate is off and AllowedHosts names no host but the loopback ones, so HiNC answers this computer only. To let other computers in, turn the login gate on (Auth:Enabled, with accounts in Auth:Users), or set AllowedHosts to the names HiNC is reached by (or to *).",
                context.Request.Path, remote);
            context.Response.StatusCode = 403;
            context.Response.ContentType = "text/plain; charset=utf-8";
            await context.Response.WriteAsync(RefusalText);
        });
    }

    public static void RememberConnectionAddress(WebApplication app)
    {
        IDictionary<string, object?> properties = ((IApplicationBuilder)app).Properties;
        // The flag in the builder properties stops a second call from adding the middleware twice.
        if (properties.ContainsKey(ConnectionAddressKey))
            return;

        properties[ConnectionAddressKey] = true;
        app.Use((HttpContext context, RequestDelegate next) =>
        {
            context.Items[ConnectionAddressKey] = (object?)context.Connection.RemoteIpAddress ?? NoAddress;
            context.Items[ConnectionPortKey] = context.Connection.RemotePort;
            return next(context);
        });
    }

    public static IPAddress? ConnectionAddressOf(HttpContext? context)
    {
        if (context == null)
            return null;

        if (!context.Items.TryGetValue(ConnectionAddressKey, out object? stored))
            return context.Connection.RemoteIpAddress;

        return stored as IPAddress;
    }

    public static int ConnectionPortOf(HttpContext? context)
    {
        if (context == null)
            return 0;

        if (context.Items.TryGetValue(ConnectionPortKey, out object? stored) && stored is int port)
            return port;

        return context.Connection.RemotePort;
    }

    public static bool IsFromThisComputer(IPAddress? remote)
    {
        if (remote == null)
            return true;

        if (remote.IsIPv4MappedToIPv6)
            remote = remote.MapToIPv4();

        return IPAddress.IsLoopback(remote);
    }
}
