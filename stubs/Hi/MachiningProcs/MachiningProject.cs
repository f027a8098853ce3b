// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.MachiningProcs;

/// <summary>A machining project: machine tool, fixture, workpiece, tool house and the NC mission.</summary>
public partial class MachiningProject
{
    /// <summary>The version of the project API this library speaks.</summary>
    public static Version? ApiVersion { get; } = new(3, 1, 0);

    /// <summary>Registers the XML generators of the project and what it holds.</summary>
    public static void Reg()
    {
    }
}
