// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.MachiningProcs;

public partial class ProxyProjectService
{
    private string? _relativeProjectPath;

    /// <summary>
    /// The open project's path as the project routes name it (relative to the projects folder), or null while no
    /// project is open; without a recorded relative path, the open project's path.
    /// </summary>
    public string? RelativeProjectPath
    {
        get => _local.MachiningProject == null ? null : _relativeProjectPath ?? _local.MachiningProjectPath;
        set => _relativeProjectPath = value;
    }
}
