// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Common.Messages;
using Hi.Machining;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Workpieces;
using Hi.NcParsers;

namespace Hi.MachiningProcs;

public partial class MachiningProject
{
    /// <summary>The equipment as the project sets it up; it exists from construction.</summary>
    public SetupEquipment SetupEquipment { get; } = new();

    /// <summary>Whether the error-term branches of the machine tool are applied.</summary>
    public bool EnableErrorTerms { get; set; }

    /// <summary>The soft NC controller of the project; it exists from construction.</summary>
    public SoftNcRunner SoftNcRunner { get; } = new();
}

public partial class LocalProjectService
{
    /// <summary>The open project's setup equipment, or null without a project.</summary>
    public SetupEquipment? SetupEquipment => MachiningProject?.SetupEquipment;

    /// <summary>The setup's machining chain (one storage with <see cref="SetupEquipment"/>), or null.</summary>
    public IMachiningChain? MachiningChain => SetupEquipment?.MachiningChain;

    /// <summary>The setup's fixture, or null.</summary>
    public Fixture? Fixture => SetupEquipment?.Fixture;

    /// <summary>The setup's workpiece, or null.</summary>
    public Workpiece? Workpiece => SetupEquipment?.Workpiece;

    /// <summary>The setup's machining tool, or null.</summary>
    public IMachiningTool? MachiningTool => SetupEquipment?.MachiningTool;

    /// <summary>The open project's soft NC controller, or null.</summary>
    public SoftNcRunner? SoftNcRunner => MachiningProject?.SoftNcRunner;

    /// <summary>Whether the open project applies the machine tool's error terms; false without a project.</summary>
    public bool EnableErrorTerms => MachiningProject?.EnableErrorTerms ?? false;

    /// <summary>Sets whether the error terms are applied, reporting the change and marking the setup edited.</summary>
    public void SetEnableErrorTerms(bool value, IProgress<IMessage>? progress)
    {
        var project = MachiningProject ?? throw new InvalidOperationException("No project is open.");
        if (project.EnableErrorTerms == value)
            return;
        project.EnableErrorTerms = value;
        progress?.Report(new Message(Severity.INFO, Category.General, "Setup--ErrorTerms",
            value ? "Error terms are applied." : "Error terms are not applied."));
        MarkSetupEquipmentDirty(true);
    }

    /// <summary>Takes note that the setup equipment was edited: the setup is marked edited and the edit reported.</summary>
    public void NotifySetupEquipmentEdited(IProgress<IMessage>? progress)
    {
        if (MachiningProject == null)
            return;
        MarkSetupEquipmentDirty(true);
        progress?.Report(new Message(Severity.INFO, Category.General, "Setup--Edited", "The setup equipment was edited."));
    }
}
