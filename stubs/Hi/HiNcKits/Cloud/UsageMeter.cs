// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Collections.Concurrent;

namespace Hi.HiNcKits.Cloud;

/// <summary>The uses counted since the last usage report.</summary>
/// <param name="SinceUtc">When the counting began.</param>
/// <param name="Counts">The uses by feature name.</param>
public sealed record UsageMeterSnapshot(DateTime SinceUtc, IReadOnlyDictionary<string, long> Counts);

/// <summary>
/// Counts the uses of metered features for the cloud licence's usage report. It only counts: what is counted
/// grants and refuses nothing.
/// </summary>
public static class UsageMeter
{
    private static readonly ConcurrentDictionary<string, long> counts = new(StringComparer.Ordinal);
    private static readonly DateTime sinceUtc = DateTime.UtcNow;

    /// <summary>Counts one use of <paramref name="feature"/>.</summary>
    public static void Count(string feature)
    {
        ArgumentException.ThrowIfNullOrEmpty(feature);
        counts.AddOrUpdate(feature, 1, (_, count) => count + 1);
    }

    /// <summary>The uses counted so far, by feature.</summary>
    public static UsageMeterSnapshot Snapshot() =>
        new(sinceUtc, new SortedDictionary<string, long>(counts, StringComparer.Ordinal));
}
