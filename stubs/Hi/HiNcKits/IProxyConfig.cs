// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.HiNcKits;

/// <summary>Where the web host keeps its Admin directory and its projects, as the project service reads them.</summary>
public interface IProxyConfig
{
    /// <summary>The Admin directory (absolute), or null when none is set.</summary>
    string? AdminDirectory { get; }

    /// <summary>The projects home (absolute), or null when there is none.</summary>
    string? ProjectsHome { get; }
}
