// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Machining;

namespace Hi.MachiningProcs;

public partial class LocalProjectService
{
    /// <summary>The open project's tool house (the project's own storage), or null with no project.</summary>
    public MachiningToolHouse? MachiningToolHouse => MachiningProject?.MachiningToolHouse;

    /// <summary>Raised after the tool house was changed as a whole (a tool added, removed, re-keyed or replaced).</summary>
    public event Action? ToolHouseChanged;

    /// <summary>Tells the listeners that the tool house changed.</summary>
    public void NotifyToolHouseChanged() => ToolHouseChanged?.Invoke();
}
