// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Cbtr;

/// <summary>A cube tree kept in a file.</summary>
public class CubeTreeFile
{
    /// <summary>The file, relative to the project.</summary>
    public string? File { get; set; }
}
