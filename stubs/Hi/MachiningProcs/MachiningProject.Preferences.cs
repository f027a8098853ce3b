// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Machining;

namespace Hi.MachiningProcs
{
    public partial class MachiningProject
    {
        /// <summary>How the project's machining acts are run; exists from construction.</summary>
        public MachiningActRunnerConfig MachiningActRunnerConfig { get; } = new();
    }
}

namespace Hi.Machining
{
    /// <summary>The settings of the runner that plays machining acts.</summary>
    public partial class MachiningActRunnerConfig
    {
        /// <summary>Whether the lease's weekly feedback quota ran out during a run (latched until reset).</summary>
        public bool FeedbackWeekQuotaLatched { get; set; }
    }
}
