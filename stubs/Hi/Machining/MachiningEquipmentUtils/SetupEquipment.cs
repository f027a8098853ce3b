// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Common.Messages;
using Hi.Geom;
using Hi.Mech.Topo;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Workpieces;

namespace Hi.Machining.MachiningEquipmentUtils;

/// <summary>
/// The project's machine setup: the machine tool (machining chain) with its file, the fixture on its table
/// and the workpiece on the fixture, joined in one assembly by <see cref="Rewire"/>.
/// </summary>
public partial class SetupEquipment : MachiningEquipment
{
    private readonly List<Branch> _wires = [];

    /// <summary>Creates a setup with a fixture and a workpiece whose role anchors are joined by translations.</summary>
    public SetupEquipment()
    {
        Asmb = new Asmb("SetupEquipment");
        var fixture = new Fixture();
        fixture.TableMount = fixture.Root;
        fixture.GeomAnchor = new Anchor("FixtureGeom");
        fixture.WorkpieceMount = new Anchor("FixtureWorkpieceMount");
        fixture.Asmb.Anchors.AddRange([fixture.GeomAnchor, fixture.WorkpieceMount]);
        _ = new Branch(fixture.TableMount, fixture.GeomAnchor, new StaticTranslation());
        _ = new Branch(fixture.GeomAnchor, fixture.WorkpieceMount, new StaticTranslation());
        var workpiece = new Workpiece();
        workpiece.FixtureMount = workpiece.Root;
        workpiece.GeomAnchor = workpiece.Root;
        workpiece.ProgramZeroAnchor = new Anchor("ProgramZero");
        workpiece.Asmb.Anchors.Add(workpiece.ProgramZeroAnchor);
        _ = new Branch(workpiece.Root, workpiece.ProgramZeroAnchor, new StaticTranslation());
        Fixture = fixture;
        Workpiece = workpiece;
        Rewire();
    }

    /// <summary>The machine-tool file the chain was read from (project-relative, resource-relative or full), or null.</summary>
    public string? MachiningChainFile { get; set; }

    /// <summary>The transformer from the chain's table mount to the fixture's table mount; null is identity.</summary>
    public ITransformer? TableToComp { get; set; }

    /// <summary>
    /// Joins the parts again after an edit: the assembly holds the chain's, the fixture's and the workpiece's
    /// assemblies; the chain's table mount is linked to the fixture's table mount through
    /// <see cref="TableToComp"/>, and the fixture's workpiece mount to the workpiece's fixture mount.
    /// </summary>
    public void Rewire()
    {
        foreach (var wire in _wires)
            wire.Detach();
        _wires.Clear();
        Asmb.Asmbs.Clear();
        foreach (var part in new IGetAsmb?[] { MachiningChain, Fixture, Workpiece })
            if (part != null)
                Asmb.Asmbs.Add(part.GetAsmb());
        if (MachiningChain?.GetTableMount()?.GetAnchor() is { } table && (Fixture?.TableMount ?? Fixture?.Root) is { } fixtureTable)
            _wires.Add(new Branch(table, fixtureTable, TableToComp));
        if ((Fixture?.WorkpieceMount ?? Fixture?.Root) is { } fixtureMount && (Workpiece?.FixtureMount ?? Workpiece?.Root) is { } workpieceMount)
            _wires.Add(new Branch(fixtureMount, workpieceMount));
    }
}

public static partial class MachiningEquipmentUtil
{
    /// <summary>
    /// Moves the fixture (its geometry anchor against its table mount) so that the workpiece's program zero lies
    /// at the ISO work coordinate of machine offset <paramref name="isoCoordinateOffset"/>;
    /// <paramref name="assignedZeroPositionInMc"/> is where the program zero then lies in the chain's root frame.
    /// False, with the reason reported, when the machine tool, fixture or workpiece is missing or the fixture's
    /// branch is not a translation.
    /// </summary>
    public static bool TryAlignWorkpieceProgramZeroToIso(SetupEquipment equipment, vec3d_t isoCoordinateOffset,
        out vec3d_t assignedZeroPositionInMc, IProgress<IMessage>? progress)
    {
        assignedZeroPositionInMc = default;
        var fixture = equipment?.Fixture;
        if (equipment?.MachiningChain == null || fixture == null || equipment.Workpiece == null)
        {
            progress?.Report(new Message(Severity.WARNING, Category.Configuration, "Align--Missing", "Workpiece, Fixture, or Xyzabc machine tool missing"));
            return false;
        }
        var branch = Branch.Get(fixture.GeomAnchor, fixture.TableMount);
        if (branch == null || branch.Transformer is not (null or StaticTranslation))
        {
            progress?.Report(new Message(Severity.WARNING, Category.Configuration, "Align--NotTranslation", "The fixture's geometry anchor is not joined to its table mount by a translation."));
            return false;
        }
        if (!TryGetIsoCoordinatePosition(equipment, isoCoordinateOffset, out var target)
            || !TryGetMachinePositionAtProgramZero(equipment, out var current)
            || !equipment.Asmb.TryGetMat4d(branch.From, equipment.GetAnchor(), out var fromToRoot))
        {
            progress?.Report(new Message(Severity.WARNING, Category.Configuration, "Align--Unlinked", "The program zero is not linked to the machine tool's table."));
            return false;
        }
        var delta = fromToRoot.GetInverse().TransformNormal(target - current);
        var translation = branch.Transformer is StaticTranslation t ? t.Trans : vec3d_t.Zero;
        // The fixture's geometry side moves by delta: forward when the branch runs from the table mount.
        branch.Transformer = new StaticTranslation { Trans = ReferenceEquals(branch.From, fixture.TableMount) ? translation + delta : translation - delta };
        return TryGetMachinePositionAtProgramZero(equipment, out assignedZeroPositionInMc);
    }
}
