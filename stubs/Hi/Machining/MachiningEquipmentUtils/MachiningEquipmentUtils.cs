// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Machining.MachiningEquipmentUtils;

/// <summary>Stand-in.</summary>
public interface IMachiningEquipment
{
}

/// <summary>Stand-in.</summary>
public class TryResolveCoordinateOffset
{
}
