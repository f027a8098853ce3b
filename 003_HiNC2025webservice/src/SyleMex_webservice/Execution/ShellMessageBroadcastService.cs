using Hi.Common.Messages;
using Hi.MachiningProcs;
using Microsoft.AspNetCore.SignalR;

namespace SyleMex_webservice.Execution;

/// <summary>
/// Notifies every connected client when a project shell's <see cref="ShellProgress"/>
/// sink receives a new message or is cleared.
/// </summary>
/// <remarks>
/// Bound to the <i>shared</i> sink rather than a per-frontend copy, so the
/// log window reflects machining regardless of which client (or no client)
/// started it.
/// </remarks>
public sealed class ShellMessageBroadcastService : SessionSinkBroadcastService<ShellMessageHub>
{
    public ShellMessageBroadcastService(
        LocalProjectService projectService,
        IHubContext<ShellMessageHub> hub,
        Microsoft.Extensions.Logging.ILogger<ShellMessageBroadcastService> logger)
        : base(projectService, hub, logger)
    {
    }

    protected override void Subscribe()
    {
        ProjectService.OnShellMessageAdded += OnAdded;
        ProjectService.OnShellMessageCleared += OnCleared;
    }

    protected override void Unsubscribe()
    {
        ProjectService.OnShellMessageAdded -= OnAdded;
        ProjectService.OnShellMessageCleared -= OnCleared;
    }

    void OnAdded(int index, IMessage message)
    {
        RememberSink();
        NotifyChanged();
    }

    void OnCleared()
    {
        RememberSink();
        // The memo is dropped before notifying, so the next snapshot cannot reuse runs from before
        // the clear.
        _fold.Forget();
        NotifyChanged();
    }

    void RememberSink()
    {
        // While ShellProgress is null, the earlier remembered sink is kept.
        if (ProjectService.ShellProgress is { } sink)
        {
            // For the same sink the generation first recorded with it is kept.
            if (ReferenceEquals(_last?.Sink, sink))
                return;

            _last = new(sink, ProjectService.ProjectGeneration);
        }
    }

    // The last sink the project shell owned, remembered when a message is
    // added or the sink is cleared. `GetRecentMessages` serves the live
    // `ShellProgress` when there is one; this record is the fallback while
    // `ShellProgress` is null, and only for the same project generation.
    volatile LastSink? _last;

    /// <summary>Memoized fold of the shell sink's message runs.</summary>
    readonly SessionSinkDtoMapper.FoldMemo<IMessage> _fold = new();

    sealed record LastSink(ShellProgress Sink, long Generation);

    /// <remarks>
    /// Serves the live shell sink, or the remembered one while the project
    /// generation is unchanged; with neither, an empty snapshot.
    /// </remarks>
    public override (List<object> Messages, int TotalCount) GetRecentMessages(int limit)
    {
        var sink = ProjectService.ShellProgress;

        // The fallback applies only within the same project generation, so a new project never
        // shows the previous one's messages.
        if (sink is null
            && _last is { } last
            && last.Generation == ProjectService.ProjectGeneration)
            sink = last.Sink;

        if (sink is null)
        {
            // No shell sink for this project: empty, and drop the memo so
            // the next snapshot folds afresh.
            _fold.Forget();
            return ([], 0);
        }

        var (total, runs) = SessionSinkDtoMapper
            .GroupConsecutiveTail(sink.Messages.Data, limit, _fold);
        var messages = runs.Select(g => (object)SessionSinkDtoMapper.ToShellDto(g)).ToList();
        // The total is the sink's entry count, not the number of runs returned.
        return (messages, total);
    }

}
