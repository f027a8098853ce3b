/*
 * Turns changes in the project's step diagnostic progress into change notifications for hub
 * clients, and serves the recent diagnostics on request. Subscribe attaches to the added and
 * cleared events, and Unsubscribe detaches the same two handlers. A handler only signals the
 * change; the diagnostics themselves are read and grouped later, through the shared fold memo,
 * when GetRecentMessages is called.
 */
namespace SyleMex_webservice.Execution;

using System.Linq;
using Hi.MachiningProcs;
using Microsoft.AspNetCore.SignalR;

/// <summary>
/// Pushes the step diagnostics of
/// <see cref="LocalProjectService.StepDiagnosticProgress"/>
/// (<see cref="StepDiagnostic"/>) to the hub's clients, grouping consecutive
/// repeated diagnostics into runs.
/// </summary>
public sealed class StepDiagnosticBroadcastService
    : SessionSinkBroadcastService<StepDiagnosticHub>
{
  // Grouping memo over the recorded diagnostics; forgotten when they are cleared.
  private readonly SessionSinkDtoMapper.FoldMemo<StepDiagnostic> _fold =
      new SessionSinkDtoMapper.FoldMemo<StepDiagnostic>();

  public StepDiagnosticBroadcastService(LocalProjectService projectService,
                                        IHubContext<StepDiagnosticHub> hub,
                                        ILogger<StepDiagnosticBroadcastService> logger)
      : base(projectService, hub, logger) { }

  protected override void Subscribe()
  {
    this.ProjectService.StepDiagnosticProgress.MessageAdded += this.OnAdded;
    this.ProjectService.StepDiagnosticProgress.Cleared += this.OnCleared;
  }

  protected override void Unsubscribe()
  {
    this.ProjectService.StepDiagnosticProgress.MessageAdded -= this.OnAdded;
    this.ProjectService.StepDiagnosticProgress.Cleared -= this.OnCleared;
  }

  /// <summary>
  /// The index argument is ignored, and the diagnostic is not forwarded here; a later read picks it
  /// up from the recorded data.
  /// </summary>
  void OnAdded(int _, StepDiagnostic diagnostic)
  {
    this.NotifyChanged();
  }

  void OnCleared()
  {
    // The memo is forgotten before the notification, so grouping after a clear does not reuse runs
    // built from removed diagnostics.
    this._fold.Forget();
    this.NotifyChanged();
  }

  public override (List<object> Messages, int TotalCount) GetRecentMessages(int limit)
  {
    var (totalCount, runs) = SessionSinkDtoMapper.GroupConsecutiveTail(
      this.ProjectService.StepDiagnosticProgress.Messages.Data, limit, this._fold);
    // Each run becomes one DTO, boxed as object to fit the base class's untyped message list.
    var messages = runs.Select(g => (object)SessionSinkDtoMapper.ToStepDto(g)).ToList();
    return (messages, totalCount);
  }
}
