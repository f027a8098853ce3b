/*
 * Two services relay NC diagnostic progress to SignalR hubs: one follows the plain diagnostic
 * progress, the other the manipulation diagnostic progress of the same project service. Each
 * attaches handlers to its progress's MessageAdded and Cleared events in Subscribe and removes the
 * same handlers in Unsubscribe. Both events end in NotifyChanged from the base class.
 * GetRecentMessages groups consecutive diagnostics at the tail of the list, up to the limit, and
 * maps each group to a DTO. Each service keeps its own fold memo, which is reset only when its
 * progress is cleared.
 */
using System.Linq;
using Hi.MachiningProcs;
using Hi.NcParsers;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace SyleMex_webservice.Execution;
public sealed class NcDiagnosticBroadcastService : SessionSinkBroadcastService<NcDiagnosticHub>
{
  // Per-service so the NC diagnostic hub doesn't share a fold map with sibling sinks;
  // forgotten whenever the diagnostic progress is cleared.
  private readonly SessionSinkDtoMapper.FoldMemo<NcDiagnostic> _fold = new();

  public NcDiagnosticBroadcastService(
      LocalProjectService projectService,
      IHubContext<NcDiagnosticHub> hub,
      ILogger<NcDiagnosticBroadcastService> logger) : base(projectService, hub, logger)
  {
  }

  protected override void Subscribe()
  {
    ProjectService.NcDiagnosticProgress.MessageAdded += OnAdded;
    ProjectService.NcDiagnosticProgress.Cleared += OnCleared;
  }

  protected override void Unsubscribe()
  {
    ProjectService.NcDiagnosticProgress.MessageAdded -= OnAdded;
    ProjectService.NcDiagnosticProgress.Cleared -= OnCleared;
  }

  private void OnAdded(int index, NcDiagnostic diagnostic) => NotifyChanged();

  private void OnCleared()
  {
    // The memo is forgotten before NotifyChanged, so any read after the notification does not
    // reuse fold state left from the cleared diagnostics.
    _fold.Forget();
    NotifyChanged();
  }

  public override (System.Collections.Generic.List<object> Messages, int TotalCount) GetRecentMessages(int limit)
  {
    // TotalCount comes from the grouping call, not from the number of returned items. The list may
    // hold only groups, while the total covers the whole source list.
    var (total, groups) = SessionSinkDtoMapper.GroupConsecutiveTail(ProjectService.NcDiagnosticProgress.Diagnostics, limit, _fold);
    var items = groups.Select(g => (object)SessionSinkDtoMapper.ToNcDto(g)).ToList();
    return (items, total);
  }
}

public sealed class NcManipulationDiagnosticBroadcastService : SessionSinkBroadcastService<NcManipulationDiagnosticHub>
{
  /// <summary>
  /// This is a separate fold memo, independent of the one in NcDiagnosticBroadcastService, and it
  /// is cleared in OnCleared below.
  /// </summary>
  private readonly SessionSinkDtoMapper.FoldMemo<NcDiagnostic> _fold = new();

  public NcManipulationDiagnosticBroadcastService(
      LocalProjectService projectService,
      IHubContext<NcManipulationDiagnosticHub> hub,
      ILogger<NcManipulationDiagnosticBroadcastService> logger) : base(projectService, hub, logger)
  {
  }

  protected override void Subscribe()
  {
    ProjectService.NcManipulationDiagnosticProgress.MessageAdded += OnAdded;
    ProjectService.NcManipulationDiagnosticProgress.Cleared += OnCleared;
  }

  protected override void Unsubscribe()
  {
    ProjectService.NcManipulationDiagnosticProgress.MessageAdded -= OnAdded;
    ProjectService.NcManipulationDiagnosticProgress.Cleared -= OnCleared;
  }

  private void OnAdded(int index, NcDiagnostic diagnostic) => NotifyChanged();

  private void OnCleared()
  {
    _fold.Forget();
    NotifyChanged();
  }

  public override (System.Collections.Generic.List<object> Messages, int TotalCount) GetRecentMessages(int limit)
  {
    // The flow matches the plain diagnostic service, but it reads the manipulation progress's
    // Diagnostics with this service's own memo.
    var (total, groups) = SessionSinkDtoMapper.GroupConsecutiveTail(ProjectService.NcManipulationDiagnosticProgress.Diagnostics, limit, _fold);
    var items = groups.Select(g => (object)SessionSinkDtoMapper.ToNcDto(g)).ToList();
    return (items, total);
  }
}
