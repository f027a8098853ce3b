// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Machining.MachiningActs;

public partial class MachiningActRunnerConfig
{
    /// <summary>Whether the lease's weekly feedback quota ran out during a run (latched until reset).</summary>
    public bool FeedbackWeekQuotaLatched { get; set; }
}
