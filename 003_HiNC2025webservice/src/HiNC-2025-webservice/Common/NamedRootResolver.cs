using Microsoft.AspNetCore.Http;
using Microsoft.Win32.SafeHandles;
using System.Collections.Concurrent;
using Hi.MachiningProcs;

using Hi.Common.PathUtils;

namespace SyleMex_webservice.Common;

// Resolver for the named file roots. Maps a client-visible root name to an absolute directory on this host:
//   AdminDirectory   -> the proxy project service's administration directory.
//   ProjectDirectory -> directory containing the open machining project. Unavailable while no project is open.
//   ResourceDir      -> the Resource folder under AdminDirectory.

public sealed class NamedRootResolver
{
    public const string RootNameAdmin = "AdminDirectory";
    public const string RootNameProject = "ProjectDirectory";
    public const string RootNameResource = "ResourceDir";
    // The Resource directory under the administration directory.
    public const string ResourceRelDir = "Resource";

    private readonly IProjectService _projectService;
    private readonly ProxyProjectService _proxyProjectService;
    private readonly PathPolicy _pathPolicy;

    public NamedRootResolver(IProjectService projectService, ProxyProjectService proxyProjectService, PathPolicy pathPolicy)
    {
        _projectService = projectService;
        _proxyProjectService = proxyProjectService;
        _pathPolicy = pathPolicy;
    }

    // The one policy the file exchange enforces. Side-file relative paths outside the file exchange go through it too (CanEmitSideFiles).
    public PathPolicy PathPolicy => _pathPolicy;

    public string AdminDirectory => _proxyProjectService?.AdminDirectory;

    // The Resource folder, resolvable from the admin directory alone.
    public string ResourceDir => string.IsNullOrEmpty(AdminDirectory) ? null : Path.GetFullPath(Path.Combine(AdminDirectory, ResourceRelDir));

    public string ProjectDirectory
    {
        get
        {
            string projectPath = ReadProjectPath();
            return projectPath is null ? null : Path.GetDirectoryName(projectPath);
        }
    }

    public string ReadProjectPath()
    {
        LocalProjectService localProjectService = _projectService?.GetLocalProjectService();
        return localProjectService?.MachiningProject is null ? null : localProjectService.MachiningProjectPath;
    }

    // error is null on success; otherwise a short reason (root unknown / unavailable).
    public bool TryResolveRoot(string rootName, out string rootDir, out string error)
    {
        rootDir = null;
        error = null;
        if (string.IsNullOrEmpty(rootName)) { error = "Root name is required"; return false; }
        rootDir = rootName switch
        {
            RootNameAdmin => AdminDirectory,
            RootNameProject => ProjectDirectory,
            RootNameResource => ResourceDir,
            _ => null
        };
        if (string.IsNullOrEmpty(rootDir)) { error = $"Unknown or unavailable root: {rootName}"; return false; }
        return true;
    }

    // ProjectDirectory root checked against the folder the client states; other roots, or no stated folder, fall back to TryResolveRoot
    public bool TryResolveRoot(string rootName, string ifProjectDirectory, out string rootDir, out string error, out ProjectRootMoved moved)
    {
        moved = null;
        if (rootName != RootNameProject || string.IsNullOrEmpty(ifProjectDirectory))
            return TryResolveRoot(rootName, out rootDir, out error);

        rootDir = null;
        error = null;
        string projectPath = ReadProjectPath();
        string projectDirectory = Path.GetDirectoryName(projectPath);
        if (string.IsNullOrEmpty(projectDirectory)) { error = $"Unknown or unavailable root: {rootName}"; return false; }

        moved = MovedUnlessFolderIs(ifProjectDirectory, projectPath);
        if (moved is not null) { error = "The Project root names another folder than the request states"; return false; }

        rootDir = projectDirectory;
        return true;
    }

    // The refusal a request that sent ifProjectDirectory gets when the Project is open in a different folder -> null when it does not apply (other root,
    // no value sent, or no Project is open).
    public ProjectRootMoved MovedFrom(string rootName, string ifProjectDirectory)
    {
        if (rootName != RootNameProject || string.IsNullOrEmpty(ifProjectDirectory)) return null;
        string projectPath = ReadProjectPath();
        if (string.IsNullOrEmpty(Path.GetDirectoryName(projectPath))) return null;
        return MovedUnlessFolderIs(ifProjectDirectory, projectPath);
    }

    // The same check for a request that names no root but states the client's cached project folder.
    public ProjectRootMoved MovedFromStatedFolder(string ifProjectDirectory)
    {
        if (string.IsNullOrEmpty(ifProjectDirectory)) return null;
        string projectPath = ReadProjectPath();
        if (string.IsNullOrEmpty(Path.GetDirectoryName(projectPath))) return NoProjectFolder(ifProjectDirectory); // Project gone while the client still holds its folder
        return MovedUnlessFolderIs(ifProjectDirectory, projectPath);
    }

    // The refusal when a Project folder is stated but no project is open: the stated folder, scrubbed, and no current folder.
    private ProjectRootMoved NoProjectFolder(string ifProjectDirectory)
    {
        return new ProjectRootMoved(ApiError.ProjectDirectoryMoved(ScrubIfFullyQualified(ifProjectDirectory), null));
    }

    // Null when the stated folder matches the folder the Project is open in, either in client form or as a fully qualified path;
    // otherwise the refusal naming the current folder in client form.
    private ProjectRootMoved MovedUnlessFolderIs(string ifProjectDirectory, string projectPath)
    {
        string projectFolder = Path.GetDirectoryName(projectPath);
        string statedFolder = NormalizeFolder(ifProjectDirectory);
        string currentFolder = ProjectFolderForClients(AdminDirectory, projectPath); // Admin-relative (/), or absolute off the admin subtree
        bool moved = !string.Equals(statedFolder, currentFolder, StringComparison.Ordinal)
            && !(Path.IsPathFullyQualified(ifProjectDirectory)
                 && string.Equals(statedFolder, NormalizeFolder(projectFolder), StringComparison.Ordinal)); // full path is comparable against the full Project folder itself
        if (!moved) return null;

        return new ProjectRootMoved(ApiError.ProjectDirectoryMoved(ScrubIfFullyQualified(ifProjectDirectory),
            Path.IsPathFullyQualified(currentFolder) ? "<Project>" : currentFolder));
    }

    // A request path relative to the Project folder. With no folder stated the base is the folder of the current project path; with a folder stated
    // the base is used only while the Project is still open there, otherwise the refusal is returned. Rooted paths are held as they are.
    public bool TryResolveProjectRelative(string path, string ifProjectDirectory, out string fullPath, out ProjectRootMoved moved, out object refusalBody)
    {
        moved = null;
        fullPath = null;
        refusalBody = null;
        string baseDirectory = null;
        if (!Path.IsPathRooted(path))
        {
            if (string.IsNullOrEmpty(ifProjectDirectory))
                baseDirectory = Path.GetDirectoryName(_projectService?.GetLocalProjectService()?.MachiningProjectPath);
            else
            {
                string projectPath = ReadProjectPath();
                baseDirectory = Path.GetDirectoryName(projectPath);
                moved = string.IsNullOrEmpty(baseDirectory) ? NoProjectFolder(ifProjectDirectory) : MovedUnlessFolderIs(ifProjectDirectory, projectPath);
                if (moved is not null) return false;
            }
        }
        return TryHoldRawPath(baseDirectory, path, PathAccess.Read, out fullPath, out refusalBody);
    }

    // A folder the refusal body may name: scrubbed when it is absolute, echoed through otherwise.
    private string ScrubIfFullyQualified(string folder)
    {
        return Path.IsPathFullyQualified(folder) ? ScrubAbsolutePaths(folder) : folder;
    }

    // The Project folder for a root: the root itself for the Project root, otherwise the local project service's project directory
    public string ProjectDirectoryFor(string rootName, string rootDir)
    {
        return rootName == RootNameProject ? rootDir : _projectService?.GetLocalProjectService()?.ProjectDirectory;
    }

    // The folder of the project path in client form: relative to the admin directory with forward slashes, or "." when there is no folder part
    public static string ProjectFolderForClients(string adminDirectory, string projectPath)
    {
        string rel = string.IsNullOrEmpty(adminDirectory) ? projectPath : Path.GetRelativePath(adminDirectory, projectPath);
        rel = rel.Replace('\\', '/');
        int slash = rel.LastIndexOf('/');
        return slash > 0 ? NormalizeFolder(rel[..slash]) : ".";
    }

    private static string NormalizeFolder(string folder)
    {
        string normalized = folder.Replace('\\', '/').TrimEnd('/');
        return normalized.Length == 0 ? "." : normalized;
    }

    // Replace known absolute root prefixes in an exception/log message with placeholder labels so no host paths leak to clients
    public string ScrubAbsolutePaths(string message)
    {
        if (string.IsNullOrEmpty(message)) return message;

        ReadOnlySpan<(string Prefix, string Label)> replacements =
        [
            (AdminDirectory,   "<Admin>"),
            (ProjectDirectory, "<Project>"),
            (ResourceDir,      "<Resource>")
        ];

        foreach (var (prefix, label) in replacements)
        {
            if (string.IsNullOrEmpty(prefix)) continue;

            message = message.Replace(prefix, label, StringComparison.OrdinalIgnoreCase);

            // Also replace forward-slash variant: path may be stored with backslashes but the message may show forward slashes
            string forwardSlashVariant = prefix.Replace('\\', '/');
            if (!string.Equals(forwardSlashVariant, prefix, StringComparison.Ordinal))
                message = message.Replace(forwardSlashVariant, label, StringComparison.OrdinalIgnoreCase);

            // On Windows, also replace backslash variant: path may use / but the message may show \
            if (Path.DirectorySeparatorChar == '\\')
            {
                string backslashVariant = prefix.Replace('/', '\\');
                if (!string.Equals(backslashVariant, prefix, StringComparison.Ordinal))
                    message = message.Replace(backslashVariant, label, StringComparison.OrdinalIgnoreCase);
            }
        }

        return message;
    }

    // Named root: the path held under the root
    public bool TryHoldUnderRoot(string rootDir, string path, PathAccess access, out PathRefusal refusal)
        => _pathPolicy.TryResolveUnder(Path.GetFullPath(rootDir), path, access, out _, out refusal);

    // A path resolved through the policy against a base directory; with no path the base directory itself is held. Neither given refuses.
    public bool TryHoldRawPath(string baseDirectory, string path, PathAccess access, out string fullPath, out object refusalBody)
    {
        if (string.IsNullOrEmpty(baseDirectory) && string.IsNullOrEmpty(path))
        {
            fullPath = null;
            refusalBody = FileRefusals.PathRefused(this, PathRefusal.Empty, string.Empty);
            return false;
        }
        bool pathIsEmpty = string.IsNullOrEmpty(path);
        string target = pathIsEmpty ? baseDirectory : path;
        if (_pathPolicy.TryResolve(pathIsEmpty ? null : baseDirectory, target, access, out fullPath, out PathRefusal refusal))
        {
            refusalBody = null;
            return true;
        }
        refusalBody = FileRefusals.PathRefused(this, refusal, target);
        return false;
    }

    // A relative side-file path under a base directory, checked for creation through the one policy. A null/empty baseDirectory refuses.
    public bool CanEmitSideFiles(string baseDirectory, string relFile = null)
        => !string.IsNullOrEmpty(baseDirectory) && TryHoldRawPath(baseDirectory, relFile, PathAccess.Create, out _, out _);

    // A root entry (to remove, never an existing root itself)
    public bool TryHoldEntryUnderRoot(string rootDir, string path, out PathRefusal refusal)
        => _pathPolicy.TryResolveEntryUnder(Path.GetFullPath(rootDir), path, out _, out refusal);

    // A file under the root: the root itself is never a file
    public bool TryHoldFileUnderRoot(string rootDir, string path, PathAccess access, out PathRefusal refusal)
    {
        if (string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDir)), path, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            refusal = PathRefusal.IsRoot;
            return false;
        }
        return TryHoldUnderRoot(rootDir, path, access, out refusal);
    }

    public bool TryConfirmOpenedUnderRoot(string rootDir, SafeFileHandle handle, string path, PathAccess access, out PathRefusal refusal)
        => _pathPolicy.TryConfirmOpenedUnder(Path.GetFullPath(rootDir), handle, path, access, out refusal);

    // Remove a root entry in place
    public bool TryRemoveEntryUnderRoot(string rootDir, string path, out PathRefusal refusal, bool evenReadOnly = false)
        => _pathPolicy.TryRemoveEntryUnder(Path.GetFullPath(rootDir), path, out refusal, evenReadOnly);

    // Create a directory under a root
    public bool TryCreateDirectoryConfirmedUnderRoot(string rootDir, string path, out PathRefusal refusal)
        => _pathPolicy.TryCreateDirectoryConfirmedUnder(Path.GetFullPath(rootDir), path, out refusal);

    // The refusal body for a path refusal: the FileRefusals body for the refusal kinds it covers, otherwise the body the caller supplies
    public object PathRefusalBody(PathRefusal refusal, string path, object outsideRoot)
        => refusal is PathRefusal.Malformed or (>= PathRefusal.ReservedName and <= PathRefusal.LinkMismatch)
            ? FileRefusals.PathRefused(this, refusal, path)
            : outsideRoot;
}
