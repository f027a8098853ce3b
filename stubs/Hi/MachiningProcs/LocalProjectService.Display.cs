// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Machining.MachiningEquipmentUtils;

namespace Hi.MachiningProcs;

public partial class LocalProjectService
{
    /// <summary>The equipment of the run (machining chain, fixture, workpiece and tool), or null while none is installed.</summary>
    public MachiningEquipment? MachiningEquipment { get; set; }
}
