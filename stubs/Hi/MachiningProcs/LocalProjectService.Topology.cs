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
    /// <summary>Whether the error-term branches of the machine tool are applied.</summary>
    public bool EnableErrorTerms { get; set; }

}

public partial class LocalProjectService
{
    /// <summary>The setup's machining tool, or null.</summary>
    public IMachiningTool? MachiningTool => SetupEquipment?.MachiningTool;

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

}
