// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Machining.MachiningEquipmentUtils
{
    public partial class MachiningEquipment
    {
        /// <summary>The spindle capability of the machine, or null when none is set.</summary>
        public Hi.Milling.SpindleCapability? SpindleCapability { get; set; }
    }
}
