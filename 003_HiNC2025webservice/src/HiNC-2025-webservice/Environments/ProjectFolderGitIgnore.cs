using Hi.Common.PathUtils;
using Microsoft.Extensions.Logging;

#nullable enable

namespace SyleMex_webservice.Environments;

/// <summary>
/// Seeds a new project folder's .gitignore with the re-simulation outputs that never belong in the repository,
/// the caches and the result files. The comment line says how a project keeps a generated file on purpose.
/// No file is written where a git repository already governs the folder.
/// </summary>
/// <remarks>
/// The patterns start with **/ or hold no slash, so they match at any depth below the folder of the .gitignore.
/// </remarks>
public static class ProjectFolderGitIgnore
{
    /// <summary>The folder entry file.</summary>
    public const string FileName = ".gitignore";

    /// <summary>
    /// The seed, one pattern per generated result and the opt-in line.
    /// </summary>
    public const string DefaultText =
        "# HiNC: files a re-simulation writes again stay out of git.\n" +
        "# To keep one, add a line !<path> below, e.g. !Cache/raw.wct; a file deeper inside Cache or Output also needs a !line for each folder above it.\n" +
        "**/Cache/**\n" +
        "**/Output/**\n" +
        "*.wct\n" +
        "*.[cC]ube[tT]ree\n" +
        "*.shot.csv\n" +
        "*.step.csv\n" +
        "*.sqlite\n" +
        "*.sqlite-shm\n" +
        "*.sqlite-wal\n";

    /// <summary>
    /// Writes the seed only when the folder needs it: the path policy resolves the file for writing,
    /// no file already occupies the name, and no git repository already governs the folder, since one
    /// .gitignore per repository is the usual layout. Every failure logs a warning and returns.
    /// </summary>
    public static void WriteIfMissing(string projectDirectory, ILogger logger)
    {
        try
        {
            var folder = Path.GetFullPath(projectDirectory);
            if (!PathPolicy.Current.TryResolve(folder, FileName, PathAccess.WriteExisting,
                    out var file, out var refusal))
            {
                logger.LogWarning("Project folder {Folder}: no {FileName} written: {Reason}",
                    folder, FileName, PathRefusalUtil.Describe(refusal, FileName));
                return;
            }
            // An existing file is never overwritten or merged, whatever its content.
            if (File.Exists(file))
            {
                return;
            }
            // A .gitignore is written only outside any repository, as the summary explains.
            var repository = FindRepositoryFolder(folder);
            if (repository != null)
            {
                logger.LogInformation("Project folder {Folder}: no {FileName} written, the folder is in the git repository at {Repository}",
                    folder, FileName, repository);
                return;
            }
            // CreateNew throws if a file appeared after the existence check. The catch below logs
            // it, and the other writer's file is kept.
            using (var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // UTF8.GetBytes writes no byte-order mark.
                stream.Write(System.Text.Encoding.UTF8.GetBytes(DefaultText));
            }
            logger.LogInformation("Project folder {Folder}: wrote the default {FileName}", folder, FileName);
        }
        catch (Exception ex)
        {
            // The raw argument is logged because the failure may come before the full path is
            // known.
            logger.LogWarning("Project folder {Folder}: the default {FileName} could not be written: {Message}",
                projectDirectory, FileName, ex.Message);
        }
    }

    /// <summary>
    /// Walks the folder up through its ancestors looking for a .git, then through each reached folder's junction
    /// or symlink targets, all ancestors again.
    /// </summary>
    private static string? FindRepositoryFolder(string folder)
    {
        var pending = new Queue<string>();
        var visited = new HashSet<string>(StringComparer.Ordinal);
        pending.Enqueue(folder);
        while (pending.TryDequeue(out var start))
        {
            // GetDirectoryName returns null above the root, which ends the chain.
            for (var dir = start; dir != null; dir = Path.GetDirectoryName(dir))
            {
                // The visited set ends a chain at a folder already walked. This also ends cycles
                // through links pointing back up.
                if (!visited.Add(dir))
                {
                    break;  // this ancestor chain is already walked
                }
                // Path.Exists accepts a .git file as well as a folder. That covers worktrees and
                // submodules, where .git is a file.
                if (Path.Exists(Path.Combine(dir, ".git")))
                {
                    return dir;
                }
                var link = ReadLinkTarget(dir);
                if (link != null)
                {
                    // The link target is walked as a new start, so ancestors of the target are
                    // searched too.
                    pending.Enqueue(link);
                }
            }
        }
        return null;
    }

    private static string? ReadLinkTarget(string folder)
    {
        try
        {
            // returnFinalTarget follows a chain of links to its end. A folder that is not a link
            // gives null.
            return Directory.ResolveLinkTarget(folder, returnFinalTarget: true)?.FullName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable link is treated as no link, and the walk goes on.
            return null;
        }
    }
}
