// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Geom;
using Hi.Mech;
using Hi.Mech.Topo;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Workpieces;

namespace Hi.Machining.MachiningEquipmentUtils;

/// <summary>Resolves a coordinate id (e.g. "G54") to its offset; false when the id is unknown.</summary>
public delegate bool TryResolveCoordinateOffset(string id, out vec3d_t offset);

/// <summary>A machining equipment: the machining chain with what it carries, in one assembly.</summary>
public interface IMachiningEquipment : IGetAnchor, IGetAsmb
{
    /// <summary>The machining chain, or null.</summary>
    IMachiningChain? GetMachiningChain();
}

/// <summary>The equipment of a run: the machining chain, fixture, workpiece and tool, in one assembly.</summary>
public partial class MachiningEquipment : IMachiningEquipment
{
    /// <summary>The assembly that holds the parts' assemblies.</summary>
    public Asmb Asmb { get; set; } = new("MachiningEquipment");

    /// <summary>The machining chain (the machine tool), or null.</summary>
    public IMachiningChain? MachiningChain { get; set; }

    /// <summary>The fixture, or null.</summary>
    public Fixture? Fixture { get; set; }

    /// <summary>The workpiece, or null.</summary>
    public Workpiece? Workpiece { get; set; }

    /// <summary>The machining tool, or null.</summary>
    public IMachiningTool? MachiningTool { get; set; }

    /// <summary>Whether collided parts are drawn red.</summary>
    public bool IsCollisionRed { get; set; }

    /// <inheritdoc/>
    public Asmb GetAsmb() => Asmb;

    /// <inheritdoc/>
    public IMachiningChain? GetMachiningChain() => MachiningChain;

    /// <summary>The chain's root anchor, or null.</summary>
    public Anchor? GetAnchor() => MachiningChain?.GetAnchor();

    /// <summary>
    /// The displayees of the equipment, each at its anchor: the anchors of the chain's assembly, the fixture,
    /// the workpiece and the tool.
    /// </summary>
    public List<IAnchoredDisplayee> GetAnchoredDisplayeeList()
    {
        var list = new List<IAnchoredDisplayee>();
        if (MachiningChain?.GetAsmb() is { } chainAsmb)
            list.AddRange(chainAsmb.DescendantAnchors());
        if (Fixture is { } fixture)
            list.Add(new AnchoredDisplayee(fixture.GetAnchor(), fixture));
        if (Workpiece?.Asmb is { } workpieceAsmb)
            list.AddRange(workpieceAsmb.DescendantAnchors());
        if (MachiningTool is { } tool)
            list.Add(new AnchoredDisplayee(tool.GetAnchor(), tool));
        return list;
    }
}

/// <summary>Positions on a machining equipment, read from its assembly graph.</summary>
public static partial class MachiningEquipmentUtil
{
    /// <summary>
    /// The machine position at the table mount's zero: the table mount's origin in the chain's root frame.
    /// False when the chain, its table mount or their link is missing.
    /// </summary>
    public static bool TryGetMachinePositionAtTableMountZero(IMachiningEquipment equipment, out vec3d_t machinePosition)
    {
        machinePosition = default;
        var chain = equipment?.GetMachiningChain();
        if (!TryGetMat(equipment, chain?.GetTableMount()?.GetAnchor(), chain?.GetAnchor(), out var mat))
            return false;
        machinePosition = mat.Transform(vec3d_t.Zero);
        return true;
    }

    /// <summary>
    /// The machine position at the program zero: the workpiece's program-zero origin in the chain's root frame.
    /// False when the chain, the workpiece's program zero or their link is missing.
    /// </summary>
    public static bool TryGetMachinePositionAtProgramZero(IMachiningEquipment equipment, out vec3d_t machinePosition)
    {
        machinePosition = default;
        var programZero = (equipment as MachiningEquipment)?.Workpiece?.ProgramZeroAnchor;
        if (!TryGetMat(equipment, programZero, equipment?.GetMachiningChain()?.GetAnchor(), out var mat))
            return false;
        machinePosition = mat.Transform(vec3d_t.Zero);
        return true;
    }

    /// <summary>
    /// Where an ISO work coordinate of machine offset <paramref name="coordinateOffset"/> lies in the chain's
    /// root frame: the offset taken from the table mount's zero, placed through the table mount's frame.
    /// False when the chain, its table mount or their link is missing.
    /// </summary>
    public static bool TryGetIsoCoordinatePosition(IMachiningEquipment equipment, vec3d_t coordinateOffset, out vec3d_t position)
    {
        position = default;
        var chain = equipment?.GetMachiningChain();
        if (!TryGetMat(equipment, chain?.GetTableMount()?.GetAnchor(), chain?.GetAnchor(), out var tableToRoot))
            return false;
        var tableZero = tableToRoot.Transform(vec3d_t.Zero);
        position = tableToRoot.Transform(coordinateOffset - tableZero);
        return true;
    }

    private static bool TryGetMat(IMachiningEquipment? equipment, Anchor? src, Anchor? dst, out mat4d_t mat)
    {
        mat = mat4d_t.Idt;
        if (equipment == null || src == null || dst == null)
            return false;
        return equipment.GetAsmb().TryGetMat4d(src, dst, out mat);
    }
}
