// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Machining.MachiningEquipmentUtils;

namespace Hi.MachiningProcs;

public partial class LocalProjectService
{
    /// <summary>The equipment of the run (machining chain, fixture, workpiece and tool): the open project's setup (one storage), or null with no project.</summary>
    public MachiningEquipment? MachiningEquipment
    {
        get => MachiningProject?.SetupEquipment;
        set => (MachiningProject ?? throw new InvalidOperationException("No project is open.")).SetupEquipment = value as SetupEquipment
            ?? throw new ArgumentException("The equipment of the run is the project's SetupEquipment.", nameof(value));
    }
}
