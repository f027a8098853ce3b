// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
// The licence server is not here: no lease is ever granted, so there is no feedback plan to report.
namespace Hi.Licenses;

/// <summary>The cloud lease the licence comes from.</summary>
public static partial class LeaseSource
{
    /// <summary>Whether the lease's plan runs in feedback mode: never without a lease.</summary>
    public static bool FeedbackModeInPlan => false;

    /// <summary>Feedback steps left on the lease; none without a lease.</summary>
    public static long FeedbackStepsLeft => 0;
}
