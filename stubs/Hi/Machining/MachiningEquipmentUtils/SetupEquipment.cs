// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Mech.Topo;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Workpieces;

namespace Hi.Machining.MachiningEquipmentUtils;

/// <summary>
/// The equipment as the project sets it up: the machining chain, fixture, workpiece and tool in one assembly,
/// joined by attachment branches that <see cref="Rewire"/> lays: table mount → fixture (through
/// <see cref="TableToComp"/>), fixture → workpiece, tool mount → tool.
/// </summary>
public partial class SetupEquipment : IMachiningEquipment
{
    private readonly List<Branch> _attachments = [];

    /// <summary>Creates an empty setup.</summary>
    public SetupEquipment() => Asmb.Track();

    /// <summary>The assembly that holds the parts' assemblies.</summary>
    public Asmb Asmb { get; } = new("SetupEquipment");

    /// <summary>The machining chain (the machine tool), or null.</summary>
    public IMachiningChain? MachiningChain { get; set; }

    /// <summary>The fixture, or null.</summary>
    public Fixture? Fixture { get; set; }

    /// <summary>The workpiece, or null.</summary>
    public Workpiece? Workpiece { get; set; }

    /// <summary>The machining tool, or null.</summary>
    public IMachiningTool? MachiningTool { get; set; }

    /// <summary>The transformer from the table mount to the fixture (or, without one, the workpiece); null is the identity.</summary>
    public ITransformer? TableToComp { get; set; }

    /// <inheritdoc/>
    public Asmb GetAsmb() => Asmb;

    /// <inheritdoc/>
    public IMachiningChain? GetMachiningChain() => MachiningChain;

    /// <summary>The chain's root anchor, or null.</summary>
    public Anchor? GetAnchor() => MachiningChain?.GetAnchor();

    /// <summary>
    /// Puts the parts' assemblies under <see cref="Asmb"/> and lays the attachment branches again, so the setup
    /// follows the parts and <see cref="TableToComp"/> as they are now.
    /// </summary>
    public void Rewire()
    {
        foreach (var branch in _attachments)
            branch.Detach();
        _attachments.Clear();
        Asmb.Asmbs.Clear();
        foreach (var part in new IGetAsmb?[] { MachiningChain, Fixture, Workpiece, MachiningTool })
            if (part?.GetAsmb() is { } asmb && !Asmb.Asmbs.Contains(asmb))
                Asmb.Asmbs.Add(asmb);

        var tableMount = MachiningChain?.GetTableMount()?.GetAnchor();
        var fixtureMount = Fixture != null ? Fixture.TableMount : Workpiece?.FixtureMount;
        Attach(tableMount, fixtureMount, TableToComp);
        if (Fixture != null)
            Attach(Fixture.WorkpieceMount, Workpiece?.FixtureMount, null);
        Attach(MachiningChain?.GetToolMount()?.GetAnchor(), MachiningTool?.GetAnchor(), null);
    }

    private void Attach(Anchor? fletch, Anchor? arrow, ITransformer? transformer)
    {
        if (fletch == null || arrow == null || ReferenceEquals(fletch, arrow))
            return;
        _attachments.Add(new Branch(fletch, arrow, transformer));
    }

    /// <summary>The displayees of the setup, each at its anchor: the chain's anchors, the fixture, the workpiece's anchors and the tool.</summary>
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
