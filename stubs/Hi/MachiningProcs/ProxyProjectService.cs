// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Microsoft.Extensions.Configuration;

namespace Hi.MachiningProcs;

/// <summary>The project service as the web controllers see it.</summary>
public partial interface IProjectService
{
    /// <summary>The local service this one works through.</summary>
    LocalProjectService GetLocalProjectService();

    /// <summary>The open project, or null.</summary>
    MachiningProject? MachiningProject { get; }
}

/// <summary>The project service of the web host: it forwards to the one <see cref="LocalProjectService"/>.</summary>
public partial class ProxyProjectService : IProjectService
{
    private readonly LocalProjectService _local;

    /// <summary>Wraps the registered local service; the Admin directory is read from <c>ProxyConfig:AdminDirectory</c>.</summary>
    public ProxyProjectService(LocalProjectService local, IConfiguration configuration)
        : this(local, configuration["ProxyConfig:AdminDirectory"])
    {
    }

    /// <summary>Wraps a local service with an Admin directory (made absolute), or none.</summary>
    internal ProxyProjectService(LocalProjectService local, string? adminDirectory)
    {
        _local = local;
        AdminDirectory = string.IsNullOrWhiteSpace(adminDirectory) ? null : Path.GetFullPath(adminDirectory);
    }

    /// <summary>The Admin directory: the administration folder the projects home and resources stand under; null when none is set.</summary>
    public string? AdminDirectory { get; }

    /// <inheritdoc/>
    public LocalProjectService GetLocalProjectService() => _local;

    /// <inheritdoc/>
    public MachiningProject? MachiningProject => _local.MachiningProject;
}
