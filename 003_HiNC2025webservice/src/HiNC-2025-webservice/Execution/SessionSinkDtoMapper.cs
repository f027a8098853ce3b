using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Hi.Common.Messages;
using Hi.MachiningProcs;
using Hi.NcParsers;

namespace SyleMex_webservice.Execution;

/// <summary>
/// Engine-space log-sink rows -> wire DTOs, for the shared log sinks.
/// </summary>
public static partial class SessionSinkDtoMapper
{
    /// <summary>A message's producer detail as text, or <c>null</c> when it has none.</summary>
    private static string? Detail(IMessage m) => m.GetDetail()?.ToString();

    /// <summary>
    /// A localized message's template and its format parameters: every
    /// <c>{i,N:fmt}</c> hole in the template becomes a plain <c>{i}</c>, and
    /// the value for slot <c>i</c> is rendered with that hole's alignment and
    /// format under the invariant culture.
    /// </summary>
    /// <remarks>
    /// Only the <i>first</i> occurrence of a <c>{i}</c> hole formats the value;
    /// later occurrences of the same slot reuse it. Args the template never
    /// reaches are converted to text without any format.
    /// </remarks>
    public static (string? Template, string[]? Args) Template(IMessage m)
    {
        // With no template the message has no localized form, so both halves are null rather than
        // empty.
        var format = m.GetFormat();
        if (format is null) return (null, null);
        // Missing args count as none; every hole then falls outside the carrier and stays as
        // written.
        var raw = m.GetArgs() ?? [];
        var args = new string[raw.Length];
        // Example: "{0,5:F2} mm" with arg 3.14159 gives template "{0} mm" and args[0] " 3.14".
        var template = FormatHole.Replace(format, match =>
        {
            var slot = int.Parse(match.Groups[1].Value);
            // An index the carrier lacks passes through unrendered.
            if (slot < raw.Length && args[slot] is null)
                args[slot] = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0" + match.Groups[2].Value + match.Groups[3].Value + "}", raw[slot]);
            return "{" + slot + "}";
        });
        // Every slot gets text, so the array never holds null; a null arg becomes the empty
        // string.
        for (int j = 0; j < args.Length; j++)
            args[j] ??= System.Convert.ToString(raw[j], System.Globalization.CultureInfo.InvariantCulture)
                ?? string.Empty;
        return (template, args);
    }

    /// <summary>A <c>{n}</c> hole -- any alignment and any format string.</summary>
    /// <remarks>
    /// A hole directly preceded by another opening brace is not matched.
    /// </remarks>
    private static readonly Regex FormatHole =
        new(@"(?<!\{)\{(\d+)(,-?\d+)?(:[^{}]*)?\}",
            RegexOptions.Compiled);

    /// <summary>
    /// A single message is a run of one: its own index and a count of 1.
    /// </summary>
    public static ShellMessageDto ToShellDto(int index, IMessage m)
    {
        var (tpl, args) = Template(m);
        return new ShellMessageDto(
            index,
            m.GetSeverity().ToString(),
            m.GetCategory().ToString(),
            m.GetId(),
            m.GetNotification(),
            Detail(m),
            1,
            tpl,
            args);
    }

    /// <summary>Shell messages, in production order.</summary>
    public static List<ShellMessageDto> ToShellDtos(this MessageCollector collector)
        => collector.Messages.Select((m, i) => ToShellDto(i, m)).ToList();

    /// <summary>
    /// A single diagnostic is a run of one, so its sentence index serves as both the first and the
    /// last.
    /// </summary>
    public static NcDiagnosticDto ToNcDto(int index, NcDiagnostic d)
    {
        // The file line is sent 1-based, and 0 means no indexed file line is known.
        var line = d.SentenceCarrier?.GetSentence()?.FirstIndexedFileLine;
        var (tpl, args) = Template(d);
        return new NcDiagnosticDto(
            index,
            d.GetSeverity().ToString(),
            d.GetCategory().ToString(),
            d.GetId(),
            d.GetNotification(),
            Detail(d),
            d.SentenceIndex,
            line?.Line,
            line?.FilePath,
            line is not null ? line.LineIndex + 1 : 0,
            1,
            d.SentenceIndex,
            tpl,
            args);
    }

    public static StepDiagnosticDto ToStepDto(int index, StepDiagnostic d)
    {
        // -1 stands for a diagnostic with no sentence carrier.
        var sentenceIndex = d.SentenceCarrier?.SentenceIndex ?? -1;
        var (tpl, args) = Template(d);
        return new StepDiagnosticDto(
            index,
            d.GetSeverity().ToString(),
            d.GetCategory().ToString(),
            d.GetId(),
            d.GetNotification(),
            Detail(d),
            d.StepIndex,
            sentenceIndex,
            1,
            d.StepIndex,
            sentenceIndex,
            tpl,
            args);
    }

    /// <summary>
    /// One <see cref="MessageRun{T}"/> as a shell DTO: the representative's row
    /// with the run's start index and count attached.
    /// </summary>
    public static ShellMessageDto ToShellDto(MessageRun<IMessage> run)
    {
        // Only the oldest member's arguments are rendered. Runs fold on head and detail, not on
        // arguments, so later members may have carried other values.
        var m = run.First;
        var (tpl, args) = Template(m);
        return new ShellMessageDto(
            run.FirstIndex,
            m.GetSeverity().ToString(),
            m.GetCategory().ToString(),
            m.GetId(),
            m.GetNotification(),
            Detail(m),
            run.Count,
            tpl,
            args);
    }

    /// <summary>
    /// One run as an NC-diagnostic DTO: the representative's sentence/line
    /// carriers, the run's start index and count, and the <i>last</i>
    /// member's sentence index.
    /// </summary>
    public static NcDiagnosticDto ToNcDto(MessageRun<NcDiagnostic> run)
    {
        var d = run.First;
        var line = d.SentenceCarrier?.GetSentence()?.FirstIndexedFileLine;
        var (tpl, args) = Template(d);
        return new NcDiagnosticDto(
            run.FirstIndex,
            d.GetSeverity().ToString(),
            d.GetCategory().ToString(),
            d.GetId(),
            d.GetNotification(),
            Detail(d),
            d.SentenceIndex,
            line?.Line,
            line?.FilePath,
            line is not null ? line.LineIndex + 1 : 0,
            run.Count,
            run.Last.SentenceIndex,
            tpl,
            args);
    }

    /// <summary>
    /// The run's end is taken from its newest member. Missing sentence carriers report -1 at either
    /// end.
    /// </summary>
    public static StepDiagnosticDto ToStepDto(MessageRun<StepDiagnostic> run)
    {
        var d = run.First;
        var (tpl, args) = Template(d);
        return new StepDiagnosticDto(
            run.FirstIndex,
            d.GetSeverity().ToString(),
            d.GetCategory().ToString(),
            d.GetId(),
            d.GetNotification(),
            Detail(d),
            d.StepIndex,
            d.SentenceCarrier?.SentenceIndex ?? -1,
            run.Count,
            run.Last.StepIndex,
            run.Last.SentenceCarrier?.SentenceIndex ?? -1,
            tpl,
            args);
    }

    /// <summary>
    /// The tail of a shared sink for a snapshot: the sink's own count and its
    /// last <paramref name="limit"/> entries with their indices.
    /// </summary>
    /// <remarks>
    /// The sink is copied first; a copy interrupted by
    /// <see cref="InvalidOperationException"/> is retried up to three times,
    /// after which the exception propagates.
    /// </remarks>
    public static (int Total, List<(int Index, T Item)> Tail) SnapshotTail<T>(
        IReadOnlyList<T> source, int limit)
    {
        // Attempts 0 to 2 are caught and retried, and the fourth failure propagates.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                // Count, start and tail all come from this one copy, so they agree even if the
                // sink grows meanwhile.
                var copy = source.ToList();
                // Example: 1500 entries with limit 1000 give start 500 and indices 500 to 1499. A
                // limit at or above the count starts at 0, and a limit of 0 returns an empty tail
                // with the total still reported.
                int start = Math.Max(0, copy.Count - limit);
                var tail = new List<(int, T)>(copy.Count - start);
                for (int i = start; i < copy.Count; i++)
                    tail.Add((i, copy[i]));
                return (copy.Count, tail);
            }
            catch (InvalidOperationException)
                when (attempt < 3)
            {
                // Retry the copy.
            }
        }
    }

    /// <summary>
    /// Two messages fold together when their heads match and their full
    /// detail texts are equal.
    /// </summary>
    private static bool SameFold(IMessage a, string? aDetail, IMessage b, string? bDetail)
        => SameHead(a, b) && aDetail == bDetail;

    /// <summary>The non-detail half of a run's identity.</summary>
    private static bool SameHead(IMessage a, IMessage b)
        => a.GetSeverity() == b.GetSeverity()
           && a.GetCategory() == b.GetCategory()
           && a.GetId() == b.GetId()
           && a.GetNotification() == b.GetNotification();

    /// <summary>
    /// The run whose newest member is at <paramref name="last"/>, walking back
    /// no further than <paramref name="lowest"/> while head and detail stay
    /// equal; the run's first member is its oldest one, and
    /// <paramref name="firstDetail"/> is that member's detail.
    /// </summary>
    private static MessageRun<T> RunEndingAt<T>(
        IReadOnlyList<T> source, int last, int lowest, out string? firstDetail)
        where T : IMessage
    {
        var newest = source[last];
        var first = newest;
        firstDetail = Detail(newest);
        int start = last;
        // The walk never goes below lowest. Example: equal entries at 5 to 8 with last 8 and
        // lowest 6 give a run from 6 to 8 with count 3.
        while (start > lowest && SameHead(source[start - 1], first))
        {
            var detail = Detail(source[start - 1]);
            // A detail change ends the run even when the head still matches.
            if (detail != firstDetail) break;
            first = source[start - 1];
            firstDetail = detail;
            start--;
        }
        return new MessageRun<T>(start, last, last - start + 1, first, newest);
    }

    /// <summary>
    /// Lock-free memo of the last complete fold findings for a shared sink.
    /// </summary>
    /// <remarks>
    /// The memo is a single immutable <see cref="State"/> replaced by
    /// compare-and-exchange, so a reader always sees one consistent state.
    /// <see cref="Forget"/> moves to a new epoch, so findings kept against an
    /// earlier epoch are dropped.
    /// </remarks>
    public sealed class FoldMemo<T>
        where T : IMessage
    {
        internal sealed class State
        {
            public readonly int Epoch;
            public readonly Findings? Findings;

            public State(int epoch, Findings? findings)
                => (Epoch, Findings) = (epoch, findings);
        }

        public FoldMemo()
        {
        }

        internal State Current => Volatile.Read(in _state);

        State _state = new(0, null);

        /// <summary>
        /// Findings are stored only if no Forget happened since read was taken. An empty fold is
        /// never kept.
        /// </summary>
        internal void Keep(State read, IReadOnlyList<T> source, int total, List<MessageRun<T>> groups, string? newestFirstDetail)
        {
            if (groups.Count > 0)
            {
                var fresh = new Findings(source, total, groups.ToArray(), newestFirstDetail);
                // The loop repeats only when another Keep in the same epoch won the exchange, so
                // the last writer's findings stand.
                while (true)
                {
                    var current = Volatile.Read(in _state);
                    // A changed epoch means the sink was forgotten after these findings were
                    // computed, so they are dropped.
                    if (current.Epoch != read.Epoch) return;
                    var next = new State(read.Epoch, fresh);
                    if (ReferenceEquals(
                            Interlocked.CompareExchange(ref _state, next, current), current))
                        return;
                }
            }
        }

        /// <summary>
        /// The epoch moves forward even when nothing is stored, so a Keep already under way for
        /// older data is also rejected.
        /// </summary>
        public void Forget()
        {
            while (true)
            {
                var current = Volatile.Read(in _state);
                var next = new State(current.Epoch + 1, null);
                if (ReferenceEquals(
                        Interlocked.CompareExchange(ref _state, next, current), current))
                    return;
            }
        }

        internal sealed class Findings
        {
            public readonly IReadOnlyList<T> Source;
            public readonly int Total;
            public readonly MessageRun<T>[] Groups;
            public readonly string? NewestFirstDetail;

            public Findings(IReadOnlyList<T> source, int total, MessageRun<T>[] groups, string? newestFirstDetail)
            {
                Source = source;
                Total = total;
                Groups = groups;
                NewestFirstDetail = newestFirstDetail;
            }

            /// <summary>
            /// The same list instance, not shrunk, and still holding the last run's newest member
            /// at Total - 1. A list cleared and refilled in place to that length therefore fails
            /// the check.
            /// </summary>
            public bool Covers(IReadOnlyList<T> source, int total)
                => Groups.Length > 0 && ReferenceEquals(Source, source) && total >= Total
                    && ReferenceEquals(source[Total - 1], Groups[Groups.Length - 1].Last);
        }
    }

    /// <summary>A message run located in the shared sink: its index span, its length and its two endpoints.</summary>
    public readonly record struct MessageRun<T>(int FirstIndex, int LastIndex, int Count, T First, T Last);
}
