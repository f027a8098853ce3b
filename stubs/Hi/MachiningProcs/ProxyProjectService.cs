// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.HiNcKits;

namespace Hi.MachiningProcs;

/// <summary>The project service as the web controllers see it.</summary>
public partial interface IProjectService
{
    /// <summary>The local service this one works through.</summary>
    LocalProjectService GetLocalProjectService();

    /// <summary>The open project, or null.</summary>
    MachiningProject? MachiningProject { get; }
}

/// <summary>
/// The project service of the web host: project files are named relative to the Admin directory, held to the
/// path policy, and opened in the one <see cref="LocalProjectService"/>.
/// </summary>
public partial class ProxyProjectService : IProjectService
{
    private readonly LocalProjectService _local;

    /// <summary>Wraps the registered local service with the host's Admin directory and projects home.</summary>
    public ProxyProjectService(LocalProjectService local, IProxyConfig proxyConfig)
    {
        _local = local;
        ProxyConfig = proxyConfig;
    }

    /// <summary>The host's Admin directory and projects home.</summary>
    public IProxyConfig ProxyConfig { get; }

    /// <summary>The Admin directory: the administration folder the projects home and resources stand under; null when none is set.</summary>
    public string? AdminDirectory => ProxyConfig.AdminDirectory;

    /// <summary>The local service.</summary>
    public LocalProjectService LocalProjectService => _local;

    /// <inheritdoc/>
    public LocalProjectService GetLocalProjectService() => _local;

    /// <inheritdoc/>
    public MachiningProject? MachiningProject => _local.MachiningProject;

    /// <summary>A project file path relative to the Admin directory, resolved and held for <paramref name="access"/>.</summary>
    private string HoldProjectFile(string relativePath, PathAccess access)
        => PathPolicy.Current.Resolve(AdminDirectory, relativePath, access);

    private void NoteRelativePath(string relativePath)
        => RelativeProjectPath = relativePath.Replace('\\', '/');

    /// <summary>Creates a project at <paramref name="relativePath"/> (a project file under the Admin directory) and writes it.</summary>
    public void NewProject(string relativePath)
    {
        _local.NewProject(HoldProjectFile(relativePath, PathAccess.Create));
        NoteRelativePath(relativePath);
    }

    /// <summary>Opens the project file at <paramref name="relativePath"/>; its reading messages go to <paramref name="progress"/>.</summary>
    public void LoadProject(string relativePath, IProgress<object>? progress = null)
    {
        _local.LoadProject(HoldProjectFile(relativePath, PathAccess.Read), progress);
        NoteRelativePath(relativePath);
    }

    /// <summary>Writes the open project to its file.</summary>
    public void SaveProject() => _local.SaveProject();

    /// <summary>Opens the open project's file again.</summary>
    public void ReloadProject(IProgress<object>? progress = null) => _local.ReloadProject(progress);

    /// <summary>Writes the open project to <paramref name="relativePath"/> and keeps working there.</summary>
    public void SaveAsProject(string relativePath)
    {
        _local.SaveAsProject(HoldProjectFile(relativePath, PathAccess.Write));
        NoteRelativePath(relativePath);
    }

    /// <summary>Closes the open project.</summary>
    public void CloseProject() => _local.CloseProject();
}
