using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using SyleMex_webservice.Ai;
using SyleMex_webservice.Common;
using SyleMex_webservice.Disp;
using SyleMex_webservice.Environments;
using SyleMex_webservice.Execution;
using SyleMex_webservice.Missions;
using Hi.Common.PathUtils;
using Hi.HiNcKits;
using Hi.HiNcKits.Cloud;
using Hi.MachiningProcs;
using Hi.Scripting;
using Hi.Common;
using Hi.Licenses;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HostFiltering;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace SyleMex_webservice;

public class Program
{
    // ---- Windows console close handling ----
    // The registration lives for the whole process; its static reference
    // keeps it from being collected mid-run.
    private static PosixSignalRegistration? _consoleClose;
    /// <summary>
    /// Kept below the time Windows gives a closing console before it ends the process itself, so
    /// the warning below can still be written.
    /// </summary>
    private const int ConsoleCloseWaitSeconds = 4;

    /// <summary>The content root the host is built with.</summary>
    public static string? ContentRootPath { get; set; }

    /// <summary>The install root; null outside upgrade runs.</summary>
    public static string? InstallRootDirectory { get; set; }

    /// <summary>Called with the reason when the host refuses to start.</summary>
    public static Action<string>? StartRefused { get; set; }

    /// <summary>Lets the launcher adjust the builder before the host reads its settings.</summary>
    public static Action<WebApplicationBuilder>? ConfigureBuilder { get; set; }

    public static void Main(string[] args)
    {
        // Applied before the host is built, so a crash during startup is also dumped under the
        // filter.
        ApplyCoredumpFilterFromEnvironment();
        var app = Program.BuildApp(args);
        AnnounceWhenStarted(app,
            Hi.MachiningProcs.MachiningProject.ApiVersion?.ToString(3) ?? "?",
            SettingsFileOf(app.Environment));
        RunApp(app);
    }

    /// <summary>Reads the scripting policy from its own settings section: three keys, each Normal or Off; a key that is absent keeps the library default, and a setting the policy does not read is reported.</summary>
    private static ScriptingPolicy ReadScriptingPolicy(IConfiguration configuration,
        List<string> problems, List<string> notTaken)
    {
        string[] keys = [nameof(ScriptingPolicy.MissionScript), nameof(ScriptingPolicy.NcEmbedded),
            nameof(ScriptingPolicy.StepFormula)];
        const string section = "Scripting";
        var policySection = configuration.GetSection(section);
        // A value given to the section itself (Scripting = "...") has no meaning here and is only
        // reported.
        if (!string.IsNullOrWhiteSpace(policySection.Value))
        {
            problems.Add($"Setting {section} = \"{policySection.Value}\" is not read: {section} is a section of the three keys {string.Join(", ", keys)}.");
        }
        foreach (var child in policySection.GetChildren())
        {
            // Matched case-insensitively, like configuration keys themselves.
            if (!keys.Contains(child.Key, StringComparer.OrdinalIgnoreCase))
            {
                problems.Add($"Setting {section}:{child.Key} is not a setting and is not read; the three are {string.Join(", ", keys)}.");
            }
        }

        var closed = ScriptingPolicy.LibraryDefault;
        return new ScriptingPolicy(
            ReadScriptingKey(nameof(ScriptingPolicy.MissionScript), closed.MissionScript),
            ReadScriptingKey(nameof(ScriptingPolicy.NcEmbedded), closed.NcEmbedded),
            ReadScriptingKey(nameof(ScriptingPolicy.StepFormula), closed.StepFormula));

        ScriptAccess ReadScriptingKey(string key, ScriptAccess whenAbsent)
        {
            var text = configuration[$"{section}:{key}"];
            // Children are checked before the value. A key written as a list or a section has no
            // value of its own and would otherwise read as absent.
            if (policySection.GetSection(key).GetChildren().Any())
            {
                // A key written as a list or a section is refused as a whole.
                problems.Add($"Setting {section}:{key} is not one value (Normal or Off); it is read as Off.");
                return ScriptAccess.Off;
            }

            // An empty or blank value counts as absent and keeps the library default.
            if (string.IsNullOrWhiteSpace(text))
            {
                return whenAbsent;
            }
            if (!ScriptingPolicy.TryParseAccess(text, out var level))
            {
                // A word the settings do not mean is read as Off.
                problems.Add($"Setting {section}:{key} = \"{text}\" is not Normal or Off; it is read as Off.");
                return ScriptAccess.Off;
            }
            // Full is a word the parser accepts, but the settings do not take it. The key falls
            // back to the library default, not to Off, and the case is reported as not taken
            // rather than as a problem.
            if (level != ScriptAccess.Full)
            {
                return level;
            }
            // A level other than Normal or Off is not taken: the key reads as not set.
            notTaken.Add($"Setting {section}:{key} = \"{text}\" is not taken: the settings take Normal or Off. The key is read as not set ({whenAbsent}).");
            return whenAbsent;
        }
    }

    /// <summary>The settings file this host reads: the plain one, or the environment's own
    /// when only that one exists.</summary>
    private static string SettingsFileOf(Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment)
    {
        var plain = Path.Combine(environment.ContentRootPath, "appsettings.json");
        var forThis = Path.Combine(environment.ContentRootPath,
            $"appsettings.{environment.EnvironmentName}.json");
        // If only appsettings.Production.json exists, that file is named. If both files exist, or
        // neither does, the plain file is named.
        return !File.Exists(plain) && File.Exists(forThis) ? forThis : plain;
    }

    /// <summary>The proxy settings as this host reads them, with the Admin directory made
    /// absolute.</summary>
    private static ProxyConfig BindProxyConfig(IConfiguration configuration)
    {
        var config = new ProxyConfig();
        configuration.GetSection("ProxyConfig").Bind(config);
        FullyQualifyAdminDirectory(config);
        return config;
    }

    /// <summary>The Admin directory of a configuration, resolved to the absolute path it names: a
    /// relative one reads from the directory the host runs in, fixed when the settings are bound.</summary>
    private static void FullyQualifyAdminDirectory(ProxyConfig config)
    {
        if (!string.IsNullOrWhiteSpace(config.AdminDirectory))
        {
            // A relative directory is resolved against the working directory at the time of
            // binding. For example, "Admin" with working directory /srv/hinc becomes
            // /srv/hinc/Admin, and a later change of working directory does not move it.
            config.AdminDirectory = Path.GetFullPath(config.AdminDirectory);
        }
    }

    /// <summary>The <c>notCompleted</c> code a missing projects home is answered under.</summary>
    public const string ProjectsHomeNotTakenCode = "ProjectsHomeNotTaken";

    private const string ApiDocVersion = "v3.1";
    private const string SwaggerDocPath = "/swagger/v3.1/swagger.json";
    private const string HttpGuidePath = "/HiAPI-docsite/technique/api-foundations/web-service-api.html";
    private const string ProjectConstructionPath = "/HiAPI-docsite/workflows/project-construction.html";

    // Sent with the index page: where the API description and the guide for scripts are.
    private const string ShellLinkHeader =
        "<" + SwaggerDocPath + ">; rel=\"service-desc\", " +
        "<" + HttpGuidePath + ">; rel=\"service-doc\"";

    /// <summary>The local host's daily file log; created in <see cref="BuildApp"/>, read by
    /// <see cref="EndLocalApp"/> to flush the last lines of the process.</summary>
    private static DailyFileLoggerProvider? _fileLogger;

    /// <summary>Runs the application, logging its start, and ends the local app once the host
    /// has stopped.</summary>
    public static void RunApp(WebApplication app)
    {
        var authConfig = app.Services.GetRequiredService<AuthConfig>();
        app.Logger.LogInformation(
            "HiNC 2025 webservice started: instance {Environment}, build {Build}, API {ApiVersion}, cwd {Cwd}, admin {AdminDirectory}, login gate {Gate}.",
            app.Environment.EnvironmentName,
            MachiningProject.ApiVersion?.ToString() ?? "?",
            ApiDocVersion,
            Directory.GetCurrentDirectory(),
            app.Services.GetRequiredService<ProxyConfig>().AdminDirectory,
            authConfig != null && authConfig.Enabled ? $"on (cookie {authConfig.CookieName})" : "off");
        app.Logger.LogInformation("Scripting policy: {Policy}.", app.Services.GetRequiredService<ScriptingPolicy>());
        try
        {
            app.Run();
        }
        finally
        {
            EndLocalApp(app.Logger);
            // This comes after EndLocalApp, so the teardown's own log lines still reach the file
            // before it closes.
            _fileLogger?.Shutdown(TimeSpan.FromSeconds(3));
            // Set last: the console-close handler waits on this, and nothing may still be writing
            // when it returns.
            _ranToEnd.Set();
        }
    }

    /// <summary>Once the host is listening, writes its local URLs, the settings file and the
    /// working directory to the console.</summary>
    public static void AnnounceWhenStarted(WebApplication app, string version, string settingsFile)
    {
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            var addresses = (app.Services.GetRequiredService<IServer>().Features
                    .Get<IServerAddressesFeature>()?.Addresses ?? new List<string>())
                .Select(address => new[] { "://*", "://+", "://0.0.0.0", "://[::]" }
                    .Aggregate(address, (current, wildcard) => current.Replace(wildcard, "://localhost")))
                .ToList();
            // Set when running under systemd: there is no window to open or close.
            var underServiceManager = System.Environment.GetEnvironmentVariable("INVOCATION_ID") != null;
            var rule = new string('=', 72);
            Console.WriteLine(rule);
            Console.WriteLine($" HiNC {version} is running ({app.Environment.EnvironmentName}).");
            if (!underServiceManager)
            {
                foreach (var url in addresses)
                {
                    Console.WriteLine(" Open in a browser: " + url);
                }
            }
            Console.WriteLine(" Settings file:     " + Path.GetFullPath(settingsFile));
            Console.WriteLine(" Data and logs:     " + Directory.GetCurrentDirectory());
            if (!underServiceManager)
            {
                Console.WriteLine(" Closing this window stops HiNC.");
            }
            Console.WriteLine(rule);
            if (OperatingSystem.IsWindows() && addresses.Count > 0)
            {
                // Setting the title can throw when the process has no console window. The title is
                // only cosmetic, so the failure is ignored.
                try
                {
                    Console.Title = "HiNC " + version + " - " + addresses[0];
                }
                catch (Exception)
                {
                }
            }
        });
    }

    /// <summary>The log level of a line the native core writes, read from the line's own text.</summary>
    internal static LogLevel NativeLogLevel(string message)
    {
        bool Has(string needle) => message.Contains(needle, StringComparison.OrdinalIgnoreCase);

        // The checks run in order and the first match wins. For example, "license failed" is
        // Critical before the broader "fail" rule can make it an Error, and a line holding both
        // "fail" and "exhausted" is an Error. An empty or null line is Information.
        if (string.IsNullOrEmpty(message)) return LogLevel.Information;

        // A licence failure.
        if (Has("[License") || Has("license failed")) return LogLevel.Critical;

        // An OpenGL debug message is leveled by its own severity tag.
        if (message.StartsWith("OpenGL debug [", StringComparison.Ordinal))
        {
            // With no ']' in the line, IndexOf gives -1 and the length is held at 0, so the tags
            // are empty and the line is Information.
            var tags = message.Substring(0, Math.Max(0, message.IndexOf(']')));
            if (tags.Contains(" HIGH ", StringComparison.Ordinal) || tags.Contains("[ERROR ", StringComparison.Ordinal)) return LogLevel.Error;
            return tags.Contains(" MEDIUM ", StringComparison.Ordinal) ? LogLevel.Warning : LogLevel.Information;
        }

        // A licence ceiling event: the work continues under the cap.
        if (message.Contains("[ResolutionClamped", StringComparison.Ordinal) || message.Contains("[StepCapReached", StringComparison.Ordinal) || message.Contains("[Lease", StringComparison.Ordinal)) return LogLevel.Warning;

        // Drawing falls back to the CPU.
        if (Has("rasterised on the CPU")) return LogLevel.Warning;

        // A refusal or failure.
        if (Has("not licensed") || Has("fail") || Has("_gen_prog:") || Has("below the 3.3 floor")
            || Has("unable to ") || message.Contains("[NcCompositionRejected", StringComparison.Ordinal)) return LogLevel.Error;

        // A capped operation stopping at its limit.
        if (Has("exhausted") || Has("ceiling") || Has("message limit reached")) return LogLevel.Warning;

        if (Has("draws nothing wider than") || Has("the drawing is skipped")) return LogLevel.Warning;

        return LogLevel.Information;
    }

    /// <summary>
    /// Applies <c>HINC_COREDUMP_FILTER</c> (hex, with or without the 0x prefix) to
    /// <c>/proc/self/coredump_filter</c> on Linux, so core dumps can include private and shared
    /// mappings the default filter skips. Nothing changes when the variable is unset.
    /// </summary>
    private static void ApplyCoredumpFilterFromEnvironment()
    {
        var raw = System.Environment.GetEnvironmentVariable("HINC_COREDUMP_FILTER")?.Trim();
        // An unset or blank variable, or any platform other than Linux, leaves the filter
        // untouched.
        if (string.IsNullOrEmpty(raw) || !OperatingSystem.IsLinux())
            return;
        // "7f" becomes "0x7f"; "0X7f" is kept as it is.
        if (!raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            raw = "0x" + raw;
        try
        {
            File.WriteAllText("/proc/self/coredump_filter", raw);
        }
        catch (System.Exception ex)
        {
            // A bad HINC_COREDUMP_FILTER is a diagnostic convenience, not a reason to refuse to
            // start; the normal filter then stays in effect.
            System.Console.Error.WriteLine($"HINC_COREDUMP_FILTER={raw}: /proc/self/coredump_filter not applied: {ex.Message}");
        }
    }

    private static int _shutdownInitiated;
    private static readonly ManualResetEventSlim _shutdownDone = new(false);
    private static readonly ManualResetEventSlim _ranToEnd = new(false);

    /// <summary>
    /// Orderly end of the local computing core: flush the log, then let the native
    /// library end. Runs once even if ProcessExit and shutdown both fire; a second
    /// caller waits for the first to finish.
    /// </summary>
    private static void EndLocalApp(ILogger logger)
    {
        // Only the first caller runs the teardown, whether that is RunApp's finally or
        // ProcessExit. A later caller waits up to 120 s for _shutdownDone, so the process does not
        // exit while the native library is still ending.
        if (Interlocked.Exchange(ref _shutdownInitiated, 1) != 0)
        {
            // Another thread is still running this teardown; wait for it to finish
            // (bounded) instead of letting the process exit over the native library.
            _shutdownDone.Wait(TimeSpan.FromSeconds(120));
            return;
        }
        try
        {
            logger.LogInformation("Ending the local app (native core teardown)...");
            // Flushing before AppEnd puts every line written so far on disk before the native
            // library ends.
            _fileLogger?.Flush(TimeSpan.FromSeconds(2));
            LocalApp.AppEnd();
            logger.LogInformation("Local app ended.");
        }
        finally
        {
            _shutdownDone.Set();
        }
    }

    /// <summary>
    /// Builds the application exactly as Program.Main runs it, so a harness (tests, tooling)
    /// builds the same graph through this single method.
    /// </summary>
    public static WebApplication BuildApp(string[] args)
    {
        LocalProjectService.Reg();
        UserConfig.Reg();
        StringLocalizer.ExtendedTypeList.Add(typeof(Hi.SessionCommands.Lang));

        var webAppBuilder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = ContentRootPath,
        });
        var configuration = webAppBuilder.Configuration;
        var services = webAppBuilder.Services;
        // The launcher's changes are made before the logging and other settings below are read
        // from the builder.
        ConfigureBuilder?.Invoke(webAppBuilder);
        // Console plus a daily file log under the configured directory.
        webAppBuilder.Logging.ClearProviders().AddConsole();
        var fileLogger = new DailyFileLoggerProvider(
            configuration.GetValue("Logging:File:Directory", "logs")!,
            webAppBuilder.Environment.EnvironmentName,
            configuration.GetValue("Logging:File:RetainDays", 30));
        webAppBuilder.Logging.AddProvider(fileLogger);
        services.AddSingleton(fileLogger);
        // Kept static so EndLocalApp and ProcessExit can still flush the file log after the host
        // has stopped.
        _fileLogger = fileLogger;
        // The file log takes Information and above from this host's code, Warning and above
        // from Microsoft and System, and Information from the host lifetime and host filtering.
        services.Configure((LoggerFilterOptions options) =>
        {
            // These rules are inserted at the front of the list. When a configured rule names the
            // same provider and category, the later rule in the list is chosen, so configuration
            // can still override them. The most specific category wins, so
            // Microsoft.Hosting.Lifetime at Information outranks Microsoft at Warning.
            options.Rules.Insert(0, new LoggerFilterRule("File", null, LogLevel.Information, null));
            options.Rules.Insert(1, new LoggerFilterRule("File", "Microsoft", LogLevel.Warning, null));
            options.Rules.Insert(2, new LoggerFilterRule("File", "System", LogLevel.Warning, null));
            options.Rules.Insert(3, new LoggerFilterRule("File", "Microsoft.Hosting.Lifetime",
                LogLevel.Information, null));
            options.Rules.Insert(4, new LoggerFilterRule("File", "Microsoft.AspNetCore.HostFiltering",
                LogLevel.Information, null));
        });
        services.AddControllers(options =>
        {
            options.Filters.Add<SessionCallStatusBroadcastFilter>();
            options.Filters.Add<PathRefusedExceptionFilter>();

            options.Conventions.Add(new EngineControllersProjectGenerationConvention());
        }).AddApplicationPart(typeof(Program).Assembly)
            .AddJsonOptions(options =>
            {
                // The controllers accept NaN, Infinity and -Infinity as numbers and write enums as strings.
                options.JsonSerializerOptions.NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals;
                options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
            });
        services.Configure((StaticFileOptions options) =>
        {
            // /index.html carries a Link header naming the API description and the guide.
            var previous = options.OnPrepareResponse;
            options.OnPrepareResponse = context =>
            {
                // Any handler configured earlier still runs first; the Link header is added after
                // it.
                previous?.Invoke(context);
                if (context.Context.Request.Path.Equals("/index.html", StringComparison.OrdinalIgnoreCase))
                {
                    context.Context.Response.Headers.Append(HeaderNames.Link, ShellLinkHeader);
                }
            };
        });

        services.AddOpenApi();
        services.AddEndpointsApiExplorer();
        services.AddSwaggerGen(swaggerGenOptions =>
        {
            // The full name identifies a nested type by its outer one too; the plain name repeats,
            // and two schemas under one name make the whole document invalid.
            swaggerGenOptions.CustomSchemaIds(type => type.FullName?.Replace('+', '.') ?? type.Name);
            swaggerGenOptions.OperationFilter<ProjectGenerationOperationFilter>();
            swaggerGenOptions.SwaggerDoc(ApiDocVersion, new OpenApiInfo
            {
                Title = "HiNC Web API",
                Version = ApiDocVersion,
                Description = "The REST API of the HiNC web service. A script or an agent driving it reads [Driving the Web Service over HTTP](/HiAPI-docsite/technique/api-foundations/web-service-api.html) first (signing in, reading a reply, addressing files and projects), then [Project Construction](/HiAPI-docsite/workflows/project-construction.html) for the order a project is assembled in. Take request bodies from this document, not from /openapi/v1.json: that one names schemas by their simple type name, so request types that share a name collapse into one schema and several routes show another route's body.",
            });

            var xmlFileName = $"{Assembly.GetExecutingAssembly().GetName().Name}.xml";
            var xmlFilePath = Path.Combine(AppContext.BaseDirectory, xmlFileName);
            if (File.Exists(xmlFilePath))
            {
                swaggerGenOptions.IncludeXmlComments(xmlFilePath);
            }

            // The entry assembly's own summaries, when it is another assembly.
            var entryAssemblyName = Assembly.GetEntryAssembly()?.GetName().Name;
            // This is skipped when the entry assembly is this one, so the same XML file is not
            // included twice.
            if (entryAssemblyName != null && entryAssemblyName != Assembly.GetExecutingAssembly().GetName().Name)
            {
                var exeXmlPath = Path.Combine(AppContext.BaseDirectory, $"{entryAssemblyName}.xml");
                if (File.Exists(exeXmlPath)) swaggerGenOptions.IncludeXmlComments(exeXmlPath);
            }

            // Engine assemblies (Hi*.dll) carry summaries for the types they declare.
            var engineReferences = Assembly.GetExecutingAssembly().GetReferencedAssemblies()
                .Where(a => a.Name?.StartsWith("Hi") == true);
            foreach (var refAsm in engineReferences)
            {
                // A file that cannot be taken is skipped, so the others still load and the
                // document is still served.
                try
                {
                    var xmlName = $"{refAsm.Name}.xml";
                    var xmlPath = Path.Combine(AppContext.BaseDirectory, xmlName);
                    if (File.Exists(xmlPath))
                    {
                        swaggerGenOptions.IncludeXmlComments(xmlPath);
                    }
                }
                catch (Exception) { }
            }
        });

        services.AddSingleton<ShutdownHubFilter>();
        services.AddSignalR(options => options.AddFilter<ShutdownHubFilter>())
            // An assistant message can exceed the default receive size.
            .AddHubOptions<AiChatHub>(options => options.MaximumReceiveMessageSize = AiChatHub.MaximumReceiveMessageSize);

        // The sign-in gate's settings.
        var authConfig = new AuthConfig();
        configuration.GetSection("Auth").Bind(authConfig);
        // The name becomes a cookie name: escaping keeps bytes a cookie name cannot carry
        // (a space, a separator, a control byte) out of it.
        authConfig.CookieName = Uri.EscapeDataString(
            string.IsNullOrWhiteSpace(authConfig.CookieName) ? "HiNC.Auth" : authConfig.CookieName.Trim());
        services.AddSingleton(authConfig);
        services.Configure((ForwardedHeadersOptions options) =>
        {
            options.ForwardedHeaders =
                ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
            // With both lists empty, the forwarded headers are applied from whatever address sent
            // them, not only from loopback.
            options.KnownIPNetworks.Clear();
            options.KnownProxies.Clear();
        });
        services.Configure((HostFilteringOptions options) =>
        {
            if (LocalConnectionGuard.AnswersThisComputerOnly(authConfig, configuration))
            {
                // Requests whose Host header names anything else are turned away by host
                // filtering.
                options.AllowedHosts = ["localhost", "127.0.0.1", "[::1]"];
            }
        });
        if (authConfig.Enabled)
        {
            // The key ring's application name is scoped to the content root plus the cookie name,
            // so two instances of one binary do not accept each other's cookies.
            services.AddDataProtection()
                .SetApplicationName($"{webAppBuilder.Environment.ContentRootPath}|{authConfig.CookieName}");
            services.AddAuthentication("Cookies").AddCookie(options =>
            {
                options.Cookie.Name = authConfig.CookieName;
                options.Cookie.HttpOnly = true;
                options.Cookie.SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Lax;
                options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                // Values of 0 or below are held at one hour.
                options.ExpireTimeSpan = TimeSpan.FromHours(Math.Max(1, authConfig.SessionHours));
                options.SlidingExpiration = authConfig.SlidingExpiration;
                // API callers get a 401 or 403 status instead of a redirect to a sign-in page.
                options.Events.OnRedirectToLogin = ctx => { ctx.Response.StatusCode = StatusCodes.Status401Unauthorized; return Task.CompletedTask; };
                options.Events.OnRedirectToAccessDenied = ctx => { ctx.Response.StatusCode = StatusCodes.Status403Forbidden; return Task.CompletedTask; };
            });
            // Every endpoint requires a signed-in user, unless it explicitly allows anonymous access.
            services.AddAuthorizationBuilder().SetFallbackPolicy(new AuthorizationPolicyBuilder()
                .RequireAuthenticatedUser().Build());
        }

        // The local user's preferences, read once from UserConfig.xml.
        services.AddSingleton(sp =>
        {
            const string fileName = "UserConfig.xml";
            var userLogger = sp.GetRequiredService<ILogger<UserService>>();
            var service = new UserService(userLogger) { UserConfigPath = fileName };
            // The relative file name is resolved against the working directory.
            var path = Path.GetFullPath(fileName);
            if (File.Exists(path))
            {
                try
                {
                    var progress = ActionProgress<object>.FromLogger(userLogger);
                    var xml = XElement.Load(path);
                    var config = XFactory.Gen<UserConfig>(xml, ".", progress, true);
                    // A file that is missing, empty of configuration, or unreadable leaves the
                    // defaults in place. The service is always returned.
                    if (config != null) service.UserConfig = config;
                    else userLogger.LogError("{File} holds no user configuration; the preferences start from their defaults.", path);
                }
                catch (Exception ex)
                {
                    userLogger.LogError(ex, "{File} could not be read; the preferences start from their defaults.", path);
                }
            }
            return service;
        });

        // Problems found while reading the settings, logged once the application is built.
        var notCompletedSettings = new List<string>();

        // The projects home, resolved under the Admin directory.
        var proxyConfig = BindProxyConfig(configuration);
        var configuredProjectsHome = proxyConfig.ProjectsHome;
        var projectsHomeProblems = new List<ProjectsHomeProblem>();
        var projectsHomeChoice = AdminLayout.ResolveProjectsHome(
            proxyConfig.AdminDirectory, configuredProjectsHome, projectsHomeProblems);
        proxyConfig.ProjectsHome = projectsHomeChoice?.Directory;
        // The path policy, read before any project can be opened.
        var pathPolicy = PathRootsStartup.ReadPathPolicy(
            configuration, proxyConfig.AdminDirectory, notCompletedSettings);
        var pathPolicyOpen = PathPolicy.TryConfigure(pathPolicy);
        // What is registered is the policy the process runs under, which need not be the one just
        // read. RefuseUnlessProcessWide below compares the two.
        var builtPathPolicy = PathPolicy.Current;
        services.AddSingleton(builtPathPolicy);
        // The process-wide scripting policy, read from its own settings section.
        var notCompletedPolicyKeys = new List<string>();
        var problemsWithPolicy = new List<string>();
        var scriptingPolicy = ReadScriptingPolicy(configuration, problemsWithPolicy, notCompletedPolicyKeys);
        // When this returns false, the process already runs another policy. This host's services
        // still get the policy read here, and the difference is logged after Build.
        var scriptingPolicyApplied = ScriptingPolicy.TryConfigure(scriptingPolicy);
        services.AddSingleton(scriptingPolicy);
        // The computing core runs under the same scripting policy.
        services.AddSingleton(sp => new LocalProjectService(
            sp.GetService<ILogger<LocalProjectService>>()) { ScriptingPolicy = scriptingPolicy });

        services.AddSingleton(proxyConfig);
        services.AddSingleton<IProxyConfig>(proxyConfig);
        // Notices held back from the client at startup and named in a request's answer instead.
        var notCompletedNotices = new HostNotices();
        services.AddSingleton(notCompletedNotices);
        services.AddSingleton<ProxyProjectService>();
        services.AddSingleton<IProjectService>(sp => sp.GetRequiredService<ProxyProjectService>());
        services.AddSingleton<NamedRootResolver>();
        services.AddSingleton<TextLineIndexService>();
        services.AddSingleton<CsvStripService>();
        services.AddSingleton<PresentCatalogService>();

        services.AddSingleton<RenderingService>();
        services.AddSingleton<StlPreviewService>();

        services.Configure<ProxyConfig>(configuration.GetSection("ProxyConfig"));
        // The options copy is made absolute in the same way as the singleton bound above, so both
        // see the same Admin directory.
        services.PostConfigure<ProxyConfig>(FullyQualifyAdminDirectory);

        services.AddSingleton<IndexService>();
        services.AddSingleton<OutgoingProjectMemoryRelease>();

        services.AddSingleton<ProjectDisplayeeService>();

        // The native process's own log, broadcast to clients.
        services.AddSingleton<Execution.ShellMessageBroadcastService>();
        // Diagnostics of native process calls, broadcast to clients.
        services.AddSingleton<NcDiagnosticBroadcastService>();
        services.AddSingleton<StepDiagnosticBroadcastService>();
        services.AddSingleton<NcManipulationDiagnosticBroadcastService>();
        services.AddSingleton<SelectedStepInfoService>();
        services.AddSingleton<ExecutionStatusService>();
        services.AddSingleton<ClStripBroadcastService>();
        services.AddSingleton<NcProgramRegistryService>();
        services.AddSingleton<ScriptCompletionService>();
        services.AddSingleton<ScriptCompileCheckService>();

        // The AI assistant: its settings store, clients and tools. A test setting makes the store
        // keep the AI key by Data Protection.
        var aiKeyStoreSetting = configuration["HiNC:AiKeyStoreForTest"];
        // Only "DataProtection" is taken, after trimming and ignoring case. Any other non-blank
        // value is logged as an error after Build and otherwise ignored.
        var aiKeyStoreForTest = string.Equals(aiKeyStoreSetting?.Trim(), "DataProtection", StringComparison.OrdinalIgnoreCase);
        services.AddSingleton(sp => new AiSettingsStore(
            sp.GetRequiredService<ILogger<AiSettingsStore>>(),
            null,
            aiKeyStoreForTest ? AiKeyProtection.DataProtection : (AiKeyProtection?)null));
        services.AddSingleton<AiSettingsProvider>();
        services.AddSingleton<AiChatClientFactory>();
        services.AddSingleton<AiChatService>();
        services.AddSingleton<AiApprovals>();
        services.AddSingleton<AiTurnTokens>();
        services.AddSingleton<ApiToolExecutor>();
        // The assistant's tool calls to this host: direct, without a proxy, no timeout.
        services.AddHttpClient("ai-self").RedactLoggedHeaders(_ => true)
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseProxy = false,
                ActivityHeadersPropagator = null,
                ConnectTimeout = TimeSpan.FromSeconds(15),
            })
            .ConfigureHttpClient(client => client.Timeout = Timeout.InfiniteTimeSpan);
        // The provider clients: one through the ambient proxy, one direct.
        (string name, bool useProxy)[] aiDirectHandlers = [("ai", true), ("ai-local", false)];
        foreach (var (name, aiUseProxy) in aiDirectHandlers)
        {
            services.AddHttpClient(name).RedactLoggedHeaders(_ => true)
                .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
                {
                    AllowAutoRedirect = false,
                    UseCookies = false,
                    UseProxy = aiUseProxy,
                    ActivityHeadersPropagator = null,
                    ConnectTimeout = TimeSpan.FromSeconds(15),
                    PooledConnectionLifetime = TimeSpan.FromMinutes(15),
                });
        }

        // Some responses are written synchronously.
        services.Configure((KestrelServerOptions options) => options.AllowSynchronousIO = true);

        // Settings problems gathered above are logged after Build, because the logger exists only
        // from here on.
        var app = webAppBuilder.Build();

        var logger = app.Services.GetRequiredService<ILogger<Program>>();

        foreach (var problem in problemsWithPolicy)
        {
            logger.LogError("{Problem}", problem);
        }

        foreach (var notTaken in notCompletedPolicyKeys)
        {
            logger.LogWarning("{NotTaken}", notTaken);
        }

        // The process's scripting policy was already fixed: this instance's service runs its own.
        if (!scriptingPolicyApplied)
        {
            logger.LogWarning("The process's scripting policy was fixed before this host read its settings ({ProcessPolicy}); this instance's service runs its own ({Policy}). Only what is built with no service to ask follows the process's.", ScriptingPolicy.Current, scriptingPolicy);
        }

        foreach (var problem in notCompletedSettings)
        {
            logger.LogError("{Problem}", problem);
        }

        logger.LogInformation("Path policy: {Policy}.", builtPathPolicy);
        if (aiKeyStoreForTest)
        {
            logger.LogWarning("HiNC:AiKeyStoreForTest=DataProtection is set: this instance encrypts the AI key by Data Protection with the key ring {KeyRing}, as a server that does not run Windows does -- do not take it for a product setting.",
                AiSettingsStore.KeyRingDirectory);
        }
        else if (!string.IsNullOrWhiteSpace(aiKeyStoreSetting))
        {
            logger.LogError("HiNC:AiKeyStoreForTest={Value} is not DataProtection and is NOT taken: this instance stores an AI key as its platform does.",
                aiKeyStoreSetting);
        }
        try
        {
            // A refusal from these checks arrives as InvalidOperationException and ends the start.
            PathRootsStartup.RefuseUnlessProcessWide(
                pathPolicyOpen, builtPathPolicy, pathPolicy, logger);
            PathRootsStartup.Apply(
                PathRootsStartup.Check(builtPathPolicy, PathRootsStartup.ProtectedPlaces(webAppBuilder.Environment.ContentRootPath)),
                authConfig.Enabled, logger, notCompletedNotices);
        }
        catch (InvalidOperationException ex)
        {
            // An operator sees the refusal in the console without hunting for a log.
            Console.Error.WriteLine(ex.Message);
            ((IDisposable)app).Dispose();
            // StartRefused is called after the app is disposed. Its failure is only written out,
            // so the exit below always happens.
            try { StartRefused?.Invoke(ex.Message); }
            catch (Exception refusal)
            {
                Console.Error.WriteLine($"The host's handling of the refused start failed: {refusal.Message}");
            }
            Environment.Exit(PathRootsStartup.RefusedExitCode);   // EX_CONFIG: a configuration the start cannot resolve
        }
        // The projects home is created once the path policy is in force.
        projectsHomeChoice = AdminLayout.CreateProjectsHome(
            projectsHomeChoice, proxyConfig.AdminDirectory, configuredProjectsHome,
            projectsHomeProblems);
        proxyConfig.ProjectsHome = projectsHomeChoice?.Directory;
        // Every problem is logged once here and held as a notice for the requests that need it.
        foreach (var problem in projectsHomeProblems)
        {
            var message = problem.Describe(proxyConfig.ProjectsHome);
            logger.LogError("[ProjectsHome-Resolve--NotTaken] {Message}", message);
            notCompletedNotices.Add(ProjectsHomeNotTakenCode, message,
                new { problem.Value, proxyConfig.ProjectsHome });
        }
        logger.LogInformation("Projects home: {Directory}.",
            proxyConfig.ProjectsHome ?? "none (no Admin directory is set)");

        // These handlers only log; they do not change whether the process ends.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => logger.LogCritical(e.ExceptionObject as Exception, "Unhandled exception (terminating: {Terminating})", e.IsTerminating);
        TaskScheduler.UnobservedTaskException += (_, e) => logger.LogError(e.Exception, "Unobserved task exception");

        // Native-core diagnostics arrive through this one hook and are logged at their own level.
        var nativeLogger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Hi.Native");
        // Every native line is leveled by NativeLogLevel before it is logged.
        Hi.Common.CppLogUtil.SetLogFunc(msg => nativeLogger.Log(NativeLogLevel(msg), "{Message}", msg));

        // The cache database id: configured, or the environment name.
        Hi.HiNcKits.HiNcHost.CacheDbId =
            configuration["HiNC:CacheDbId"] ?? webAppBuilder.Environment.EnvironmentName;

        if (!LicenseSourceChoice.Decided)
        {
            // Legacy appsettings key: this host does not read it.
            var legacyLicenseSource = configuration["HiNC:LicenseSource"];
            if (!string.IsNullOrWhiteSpace(legacyLicenseSource))
            {
                logger.LogWarning("{Key}={Value} is read only by HiNC-2025.exe; this host uses the Sentinel licence.",
                    "HiNC:LicenseSource", legacyLicenseSource);
            }
        }

        // The step cache file goes under the Admin directory's Cache directory when the path policy allows it.
        var cachePath = Path.Combine("Cache", $"{HiNcHost.CacheDbId}.db");
        if (PathPolicy.Current.TryResolveUnder(
            proxyConfig.AdminDirectory, cachePath, PathAccess.Create, out var cacheDbPath, out var cacheRefusal))
        {
            // Set before AppBegin, so the native core opens this file from its start.
            LocalApp.LocalAppConfig.CacheDbPath = cacheDbPath;
        }
        else
        {
            logger.LogError("The step cache file {CacheDb} under the Admin directory {AdminDirectory} is not used: {Reason} The step cache is kept in the library's default file instead ({Default}).",
                cachePath, proxyConfig.AdminDirectory, PathRefusalUtil.Describe(cacheRefusal, cachePath),
                LocalApp.LocalAppConfig.CacheDbPath ?? "the per-user default");
        }

        LocalApp.AppBegin(LocalApp.LocalAppConfig, app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Hi.HiNcKits.LocalApp"));

        // Test only: tighten the licence caps below the licence's own values.
        var forTest = configuration["HiNC:LicenseCapsForTest"];
        if (!string.IsNullOrEmpty(forTest))
        {
            var fields = forTest.Split(',');
            // "4,100" gives a ratio of 4 and a step cap of 100. "4" gives a step cap of 0, and
            // "x,100" gives a ratio of 0 with a step cap of 100. A field that does not parse
            // counts as 0.
            var forResolutionCapRatio = fields.Length > 0 && int.TryParse(fields[0].Trim(), out var r) ? r : 0;
            var forStepCap = fields.Length > 1 && int.TryParse(fields[1].Trim(), out var s) ? s : 0;
            var applied = LicenseCaps.TightenForTest(forResolutionCapRatio, forStepCap);
            // A ratio of 4 is shown as "1/4". A value of 0 or below shows as none.
            var resolutionCap = LicenseCaps.ResolutionCapRatio > 0 ? $"1/{LicenseCaps.ResolutionCapRatio}" : "resolution cap none";
            var stepCap = LicenseCaps.StepCap > 0 ? $"{LicenseCaps.StepCap} steps" : "step cap none";
            if (applied) logger.LogWarning("Licence caps tightened for test (HiNC:LicenseCapsForTest={Value}): {ResolutionCap}, {StepCap}", forTest, resolutionCap, stepCap);
            else logger.LogError("Licence caps for test NOT taken (HiNC:LicenseCapsForTest={Value}): unparsable, or nothing above 0; the instance runs under the licence source's caps alone, {ResolutionCap}, {StepCap} -- do not take it for a capped instance", forTest, resolutionCap, stepCap);
        }

        // Seed any missing resource files before the first page needs them.
        Hi.HiNcKits.ResourceSeeder.Seed(
            app.Services.GetRequiredService<NamedRootResolver>().ResourceDir, logger);

        // The guards run before static files: a request they turn away receives no file either.
        LocalConnectionGuard.UseWhenGateIsOff(app, app.Services.GetRequiredService<AuthConfig>());
        LocalConnectionGuard.RememberConnectionAddress(app);
        app.UseForwardedHeaders();

        // A path starting with several slashes is reduced to one leading slash.
        app.Use((context, next) =>
        {
            var path = context.Request.Path.Value;
            // Only the leading run of slashes is collapsed: "//api//x" becomes "/api//x". A path
            // of "/" alone, or any path of length one, is left as it is.
            if (path is { Length: > 1 } && path[1] == '/')
                context.Request.Path = new PathString("/" + path.TrimStart('/'));
            return next(context);
        });

        CrossSiteRequestGuard.UseWhenGateIsOff(app, app.Services.GetRequiredService<AuthConfig>());
        CrossSiteRequestGuard.UseOnApiWhenGateIsOn(app, app.Services.GetRequiredService<AuthConfig>());
        app.MapOpenApi($"/openapi/{{documentName}}.json");
        app.UseSwagger();
        app.UseSwaggerUI(c => c.SwaggerEndpoint(SwaggerDocPath, $"HiNC Web API {ApiDocVersion}"));

        // wwwroot beside the application is served too, when it is not the web root already.
        var webRoot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        // Full paths are compared without a trailing separator, so the same directory is not added
        // a second time.
        if (Directory.Exists(webRoot)
            && Path.TrimEndingDirectorySeparator(Path.GetFullPath(webRoot))
                != Path.TrimEndingDirectorySeparator(Path.GetFullPath(app.Environment.WebRootPath ?? ".")))
        {
            app.Environment.WebRootFileProvider = new CompositeFileProvider(
                app.Environment.WebRootFileProvider,
                new PhysicalFileProvider(webRoot));
        }
        // UseDefaultFiles must come before UseStaticFiles. It rewrites "/" to "/index.html", so a
        // request for the root also receives the Link header set in OnPrepareResponse.
        app.UseDefaultFiles();
        app.UseStaticFiles();

        app.UseRouting();
        // AiTurnTokens.UseOnApi sits after authentication and before authorization, so it runs
        // with the user already read but before access is decided.
        app.UseAuthentication();
        AiTurnTokens.UseOnApi(app);
        app.UseAuthorization();

        AiChatHub.UseGate(app);
        app.MapControllers();
        app.MapHub<RenderingHub>("/renderingHub");
        // The native process's own log.
        app.MapHub<ShellMessageHub>("/shellMessageHub");
        // Diagnostics of native process calls.
        app.MapHub<NcDiagnosticHub>("/ncDiagnosticHub");
        app.MapHub<StepDiagnosticHub>("/stepDiagnosticHub");
        app.MapHub<NcManipulationDiagnosticHub>("/ncManipulationDiagnosticHub");
        app.MapHub<ExecutionStatusHub>("/executionStatusHub");
        app.MapHub<ClStripHub>("/clStripHub");
        app.MapHub<CleanupHub>("/cleanupHub");
        // The assistant's own connection: approval requests out, decisions in.
        app.MapHub<AiChatHub>("/aiChatHub");
        // The broadcast services start with the host.
        _ = app.Services.GetRequiredService<ClStripBroadcastService>();
        _ = app.Services.GetRequiredService<ShellMessageBroadcastService>();
        _ = app.Services.GetRequiredService<NcDiagnosticBroadcastService>();
        _ = app.Services.GetRequiredService<StepDiagnosticBroadcastService>();
        _ = app.Services.GetRequiredService<NcManipulationDiagnosticBroadcastService>();
        _ = app.Services.GetRequiredService<ExecutionStatusService>();
        _ = app.Services.GetRequiredService<OutgoingProjectMemoryRelease>();
        _ = app.Services.GetRequiredService<NcProgramRegistryService>();

        // An api/ path no route serves is answered with a problem body instead of the HTML page.
        app.MapFallback("api/{**rest}", context => Results.Problem(
            $"No route serves {context.Request.Method} {context.Request.Path}; {SwaggerDocPath} lists the routes and their methods, and {HttpGuidePath} is the guide for scripts and agents.",
            statusCode: 404).ExecuteAsync(context))
            .WithMetadata(new Microsoft.AspNetCore.Routing.HttpMethodMetadata(
                [HttpMethods.Get, HttpMethods.Head]));

        // Any GET under util/file-explorer serves index.html, so the explorer can be bookmarked.
        app.MapFallbackToFile("util/file-explorer/{**location}", "index.html")
            .AllowAnonymous();
        app.MapFallbackToFile("index.html").AllowAnonymous();
        var hostLifetime = app.Services.GetRequiredService<IHostApplicationLifetime>();
        hostLifetime.ApplicationStopping.Register(() =>
        {
            logger.LogInformation("Application is shutting down...");
            // Runs when the host begins stopping, before RunApp's finally tears down the native
            // core.
            app.Services.GetRequiredService<RenderingService>().BeginShutdown();
        });

        // Final cleanup once the process exits.
        AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
        {
            logger.LogInformation("ProcessExit event triggered");
            EndLocalApp(logger);
            _fileLogger?.Shutdown(TimeSpan.FromSeconds(3));
        };

        // Ctrl+C stops the host.
        Console.CancelKeyPress += (sender, e) =>
        {
            logger.LogInformation("Console cancel key pressed...");
            // Cancelling stops Ctrl+C from ending the process outright, so the host stops and
            // RunApp's finally still runs.
            e.Cancel = true;
            hostLifetime.StopApplication();
        };

        // Closing the console window on Windows stops the host, waiting a bounded time for the
        // shutdown to finish before Windows ends the process.
        if (OperatingSystem.IsWindows())
        {
            // A second BuildApp in one process, as a harness may do, replaces the earlier handler
            // instead of adding another one.
            _consoleClose?.Dispose();
            _consoleClose = PosixSignalRegistration.Create(PosixSignal.SIGHUP, context =>
            {
                var stopwatch = Stopwatch.StartNew();
                logger.LogInformation("The console window is closing: HiNC stops.");
                // Cancelling keeps the runtime from ending the process at once, which gives the
                // host time to stop and RunApp's finally time to run.
                context.Cancel = true;
                hostLifetime.StopApplication();
                var remaining = TimeSpan.FromSeconds(ConsoleCloseWaitSeconds) - stopwatch.Elapsed;
                // The four seconds run from when the close signal arrives, so the time
                // StopApplication takes is counted against them. For example, if it returns after
                // 1.2 s, the wait is 2.8 s. If it already took longer than four seconds, the wait
                // is zero and only the warning is written. _ranToEnd is set last in RunApp's
                // finally, after the native teardown and the file log shutdown, so a finished wait
                // means the log is on disk.
                if (!_ranToEnd.Wait(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero))
                {
                    logger.LogWarning("The shutdown did not finish within {Seconds:0.0} s of the console window closing: Windows ends the process now.",
                        stopwatch.Elapsed.TotalSeconds);
                }
            });
        }

        return app;
    }
}
