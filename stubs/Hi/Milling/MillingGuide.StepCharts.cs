// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.MillingStepUtils;

namespace Hi.Milling;

public partial class MillingGuide
{
    /// <summary>The strip chart settings; exist from construction.</summary>
    public ClStripChartConfig ClStripChartConfig { get; } = new();
}
