// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Common.PathUtils;
using Microsoft.Extensions.Logging;

namespace Hi.HiNcKits;

/// <summary>The local computing core's start and end.</summary>
public static class LocalApp
{
    /// <summary>The settings the core starts with.</summary>
    public static LocalAppConfig LocalAppConfig { get; } = new();

    /// <summary>Whether the core runs.</summary>
    public static bool IsRunning { get; private set; }

    /// <summary>Starts the core.</summary>
    public static void AppBegin(LocalAppConfig config, ILogger? logger)
    {
        IsRunning = true;
        logger?.LogInformation("Local app begun (step cache {CacheDb}).", config.CacheDbPath ?? "the per-user default");
    }

    /// <summary>Ends the core; a second call does nothing.</summary>
    public static void AppEnd() => IsRunning = false;
}

/// <summary>The settings of the local computing core.</summary>
public class LocalAppConfig
{
    /// <summary>The step cache file, or null for the per-user default.</summary>
    public string? CacheDbPath { get; set; }
}

/// <summary>Facts of the host the SDK runs in.</summary>
public static class HiNcHost
{
    /// <summary>The id of the step cache database.</summary>
    public static string CacheDbId { get; set; } = "HiNC";
}

/// <summary>Puts the resource files a first page needs in place.</summary>
public static class ResourceSeeder
{
    /// <summary>The name prefix of the resource files this assembly carries (HiNcKits/Resource in its sources).</summary>
    private const string ResourcePrefix = "Resource/";

    /// <summary>Creates the resource folder when it is missing and puts in it each resource file it lacks (a plain
    /// three-axis machine tool, MachineTool/ThreeAxisXyz.xml); a file already there is kept as it is.</summary>
    public static void Seed(string? resourceDirectory, ILogger? logger)
    {
        if (string.IsNullOrEmpty(resourceDirectory))
            return;
        if (!PathPolicy.Current.TryResolve(null, resourceDirectory, PathAccess.Create, out var full, out var refusal))
        {
            logger?.LogWarning("The resource folder {Folder} is not created: {Reason}", resourceDirectory, PathRefusalUtil.Describe(refusal, resourceDirectory));
            return;
        }
        Directory.CreateDirectory(full);
        var assembly = typeof(ResourceSeeder).Assembly;
        foreach (var name in assembly.GetManifestResourceNames().Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal)))
        {
            var file = Path.Combine(full, name[ResourcePrefix.Length..].Replace('\\', '/'));
            if (File.Exists(file))
                continue;
            if (!PathPolicy.Current.TryCreateDirectoryConfirmedUnder(full, Path.GetDirectoryName(file)!, out refusal)
                || !PathPolicy.Current.TryOpenConfirmed(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, out var target, out refusal))
            {
                logger?.LogWarning("The resource file {File} is not seeded: {Reason}", file, PathRefusalUtil.Describe(refusal, file));
                continue;
            }
            using (target)
            using (var source = assembly.GetManifestResourceStream(name)!)
                source.CopyTo(target);
            logger?.LogInformation("The resource file {File} is seeded.", file);
        }
    }
}

/// <summary>Where the projects home stands, and whether it was configured.</summary>
public sealed record ProjectsHomeChoice(string Directory, bool Configured);

/// <summary>A projects home setting that is not taken.</summary>
public sealed record ProjectsHomeProblem(string? Value, string Reason)
{
    /// <summary>The problem in a sentence, naming the projects home taken instead.</summary>
    public string Describe(string? projectsHome)
        => $"ProxyConfig:ProjectsHome = \"{Value}\" is not taken: {Reason} " +
           (projectsHome == null ? "There is no projects home." : $"The projects home is {projectsHome}.");
}

/// <summary>The layout of the Admin directory.</summary>
public static class AdminLayout
{
    /// <summary>The projects folder's name under the Admin directory.</summary>
    public const string ProjectsFolderName = "Projects";

    /// <summary>The projects home: the configured folder (relative ones under the Admin directory), or Projects under
    /// the Admin directory; none without an Admin directory.</summary>
    public static ProjectsHomeChoice? ResolveProjectsHome(string? adminDirectory, string? configured, List<ProjectsHomeProblem> problems)
    {
        if (string.IsNullOrWhiteSpace(adminDirectory))
        {
            if (!string.IsNullOrWhiteSpace(configured))
                problems.Add(new ProjectsHomeProblem(configured, "no Admin directory is set."));
            return null;
        }
        var admin = Path.GetFullPath(adminDirectory);
        if (!string.IsNullOrWhiteSpace(configured))
        {
            try
            {
                var full = Path.GetFullPath(Path.Combine(admin, configured));
                var root = new PathRoot(admin, false);
                if (root.Holds(full))
                    return new ProjectsHomeChoice(full, true);
                problems.Add(new ProjectsHomeProblem(configured, "it is not under the Admin directory."));
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                problems.Add(new ProjectsHomeProblem(configured, $"it is not a folder path ({ex.Message})."));
            }
        }
        return new ProjectsHomeChoice(Path.Combine(admin, ProjectsFolderName), false);
    }

    /// <summary>Creates the projects home through the path policy; null, with a problem, when it cannot be.</summary>
    public static ProjectsHomeChoice? CreateProjectsHome(ProjectsHomeChoice? choice, string? adminDirectory, string? configured, List<ProjectsHomeProblem> problems)
    {
        if (choice == null || string.IsNullOrWhiteSpace(adminDirectory))
            return null;
        if (!PathPolicy.Current.TryCreateDirectoryConfirmedUnder(Path.GetFullPath(adminDirectory), choice.Directory, out var refusal))
        {
            problems.Add(new ProjectsHomeProblem(configured ?? choice.Directory, PathRefusalUtil.Describe(refusal, choice.Directory)));
            return null;
        }
        return choice;
    }
}
