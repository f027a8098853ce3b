// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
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

    /// <summary>Wraps the registered local service.</summary>
    public ProxyProjectService(LocalProjectService local) => _local = local;

    /// <inheritdoc/>
    public LocalProjectService GetLocalProjectService() => _local;

    /// <inheritdoc/>
    public MachiningProject? MachiningProject => _local.MachiningProject;
}
