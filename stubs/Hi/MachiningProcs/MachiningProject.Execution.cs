// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.NcParsers.Dependencys;
using Hi.SessionCommands;

namespace Hi.MachiningProcs;

public partial class MachiningProject
{
    /// <summary>The project's mission: the command tree the player plays (a <see cref="ListCommand"/> from creation).</summary>
    public ISessionCommand? PlayerCommand { get; set; } = new ListCommand { Title = "Mission" };

    /// <summary>The folder the project's relative paths (NC files, result folders) are resolved against, or null.</summary>
    public string? BaseDirectory { get; set; }

    /// <summary>The hard settings of the machine's NC controller.</summary>
    public HardNcEnv? NcEnv { get; set; } = new();

    /// <summary>The project's step variables, in their order.</summary>
    public List<StepVariable>? StepVariableList { get; set; } = [];
}
