using Hi.Common.Messages;

namespace SyleMex_webservice.Execution;

public static partial class SessionSinkDtoMapper
{
    /// <summary>
    /// The last <paramref name="limit"/> runs of consecutive alike messages of a shared sink, oldest run first,
    /// and the sink's count. Two neighbours are alike when <see cref="SameFold"/> holds for them.
    /// </summary>
    /// <remarks>
    /// <para>While the sink only grows, the findings kept in <paramref name="memo"/> are reused: only the
    /// messages added since are folded, and the newest kept run is extended when the first of them is alike.
    /// Findings of another sink, of an emptied sink (<see cref="FoldMemo{T}.Forget"/>), or that no longer end
    /// where the sink held them, are not used, and the tail is folded afresh.</para>
    /// <para>The sink is read while it may grow; a read interrupted by a concurrent clear is retried up to three
    /// times, after which the exception propagates.</para>
    /// </remarks>
    /// <param name="source">The sink's live messages.</param>
    /// <param name="limit">How many runs to return at most; none when zero or less.</param>
    /// <param name="memo">The sink's memo of the last findings, or null to fold without one.</param>
    public static (int Total, List<MessageRun<T>> Runs) GroupConsecutiveTail<T>(
        IReadOnlyList<T> source, int limit, FoldMemo<T>? memo)
        where T : IMessage
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                return GroupConsecutiveTailOnce(source, limit, memo);
            }
            catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException or InvalidOperationException
                                       && attempt < 3)
            {
                // The sink was emptied while it was read: read it again.
            }
        }
    }

    private static (int Total, List<MessageRun<T>> Runs) GroupConsecutiveTailOnce<T>(
        IReadOnlyList<T> source, int limit, FoldMemo<T>? memo)
        where T : IMessage
    {
        int total = source.Count;
        if (limit <= 0 || total == 0)
            return (total, new List<MessageRun<T>>());

        var read = memo?.Current;
        var kept = read?.Findings;
        if (kept != null && !kept.Covers(source, total))
            kept = null;

        // Newest first while collecting.
        var newestFirst = new List<MessageRun<T>>(Math.Min(limit, 64));
        string? newestFirstDetail = null;
        int last = total - 1;

        if (kept != null)
        {
            // Fold what was added since the findings, down to where they ended.
            int lowest = kept.Total;
            bool reachedKept = last < lowest;
            while (!reachedKept && newestFirst.Count < limit)
            {
                var run = RunEndingAt(source, last, lowest, out var firstDetail);
                if (run.FirstIndex == lowest)
                {
                    reachedKept = true;
                    var keptNewest = kept.Groups[kept.Groups.Length - 1];
                    if (SameFold(keptNewest.First, kept.NewestFirstDetail, run.First, firstDetail))
                    {
                        // The first added messages continue the newest kept run.
                        run = new MessageRun<T>(keptNewest.FirstIndex, run.LastIndex,
                            keptNewest.Count + run.Count, keptNewest.First, run.Last);
                        firstDetail = kept.NewestFirstDetail;
                        AddRun(newestFirst, run, firstDetail, ref newestFirstDetail);
                        last = run.FirstIndex - 1;
                        // The kept runs before the continued one follow.
                        for (int g = kept.Groups.Length - 2; g >= 0 && newestFirst.Count < limit; g--)
                        {
                            newestFirst.Add(kept.Groups[g]);
                            last = kept.Groups[g].FirstIndex - 1;
                        }
                        break;
                    }
                }
                AddRun(newestFirst, run, firstDetail, ref newestFirstDetail);
                last = run.FirstIndex - 1;
            }

            if (reachedKept && last == kept.Total - 1 && newestFirst.Count < limit)
            {
                // Nothing continued the kept runs: they follow whole.
                for (int g = kept.Groups.Length - 1; g >= 0 && newestFirst.Count < limit; g--)
                {
                    var run = kept.Groups[g];
                    if (newestFirst.Count == 0)
                        newestFirstDetail = kept.NewestFirstDetail;
                    newestFirst.Add(run);
                    last = run.FirstIndex - 1;
                }
            }
        }

        // Fold afresh what is still wanted, back to the sink's start at most.
        while (newestFirst.Count < limit && last >= 0)
        {
            var run = RunEndingAt(source, last, 0, out var firstDetail);
            AddRun(newestFirst, run, firstDetail, ref newestFirstDetail);
            last = run.FirstIndex - 1;
        }

        newestFirst.Reverse();
        memo?.Keep(read!, source, total, newestFirst, newestFirstDetail);
        return (total, newestFirst);
    }

    /// <summary>Appends a run, noting the first member's detail of the newest run (the first one added).</summary>
    private static void AddRun<T>(List<MessageRun<T>> newestFirst, MessageRun<T> run, string? firstDetail, ref string? newestFirstDetail)
    {
        if (newestFirst.Count == 0)
            newestFirstDetail = firstDetail;
        newestFirst.Add(run);
    }
}
