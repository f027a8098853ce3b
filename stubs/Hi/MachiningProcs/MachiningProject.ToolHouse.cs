// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Machining;

namespace Hi.MachiningProcs;

public partial class MachiningProject
{
    /// <summary>The project's tool house; a new project has an empty one.</summary>
    public MachiningToolHouse? MachiningToolHouse { get; set; } = new();
}
