// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Common.Messages;
using Hi.Machining;
using Hi.Mech;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Workpieces;
using Hi.NcParsers;

namespace Hi.MachiningProcs;

public partial class LocalProjectService
{
    /// <summary>The live NC runner: the open project's runner suit's (one storage); null with no project.</summary>
    public SoftNcRunner? SoftNcRunner
    {
        get => MachiningProject?.NcRunnerSuit.SoftNcRunner;
        set
        {
            if (MachiningProject is { } project)
                project.NcRunnerSuit.SoftNcRunner = value;
        }
    }

    /// <summary>The open project's machine setup, or null with no project.</summary>
    public SetupEquipment? SetupEquipment => MachiningProject?.SetupEquipment;

    /// <summary>The setup's machining chain (one storage with <see cref="SetupEquipment"/>), or null.</summary>
    public IMachiningChain? MachiningChain => SetupEquipment?.MachiningChain;

    /// <summary>The setup's machine-tool file (one storage with <see cref="SetupEquipment"/>), or null.</summary>
    public string? MachiningChainFile => SetupEquipment?.MachiningChainFile;

    /// <summary>The setup's fixture, or null.</summary>
    public Fixture? Fixture => SetupEquipment?.Fixture;

    /// <summary>The setup's workpiece, or null.</summary>
    public Workpiece? Workpiece => SetupEquipment?.Workpiece;

    /// <summary>Installs <paramref name="fixture"/> on the setup and notifies the edit.</summary>
    public void SetFixture(Fixture fixture, IProgress<IMessage>? progress)
    {
        var setup = SetupEquipment ?? throw new InvalidOperationException("No project is open.");
        setup.Fixture = fixture;
        NotifySetupEquipmentEdited(progress);
    }

    /// <summary>Raised after the machine setup was edited.</summary>
    public event Action<SetupEquipment>? SetupEquipmentEdited;

    /// <summary>Rejoins the setup's parts after an edit and tells the listeners; what it notes goes to <paramref name="progress"/>.</summary>
    public void NotifySetupEquipmentEdited(IProgress<IMessage>? progress)
    {
        if (SetupEquipment is not { } setup)
            return;
        setup.Rewire();
        if (setup.MachiningChain == null)
            progress?.Report(new Message(Severity.INFO, Category.Configuration, "Setup--NoMachineTool", "The setup has no machine tool: the fixture is not placed on a table."));
        SetupEquipmentEdited?.Invoke(setup);
    }
}
