namespace SyleMex_webservice.Execution;

using Hi.MachiningProcs;

/// <summary>
/// The wording and classification for a step addressed before the play published it.
/// The running/locked predicates tell whether the <c>PacePlayer</c> is running or locked,
/// or else the machining session is running NC lines.
/// </summary>
internal static class StepNotBuiltYet
{
  /// <summary>
  /// True only for the index one past the last published step. With no steps, index 0 qualifies
  /// only while a machining session exists.
  /// </summary>
  public static bool IsNextIndex(LocalProjectService service, int stepIndex, int count) =>
      stepIndex == count
      && (count > 0 || service?.MachiningSession is not null);

  /// <summary>
  /// A locked player masks the session's running NC lines, so a locked, not running player reads as
  /// stopped.
  /// </summary>
  public static bool IsRunning(LocalProjectService service) =>
      service?.PacePlayer?.IsRunning == true
      || (service?.PacePlayer?.IsLocked != true
      && service?.MachiningSession?.IsRunningNcLines == true);

  /// <summary>
  /// Either a locked player or running NC lines counts, whatever IsRunning says.
  /// </summary>
  public static bool IsLocked(LocalProjectService service) =>
      service?.PacePlayer?.IsLocked == true
      || service?.MachiningSession?.IsRunningNcLines == true;

  public static string Message(int stepIndex, bool running) => running
      ? $"Step {stepIndex} is not built yet: the play is building it."
      : $"Step {stepIndex} is not built yet: the play stopped before it; a play paused on a failure builds it on resume.";

  public static string PositionWithoutStepMessage(int stepIndex) =>
      $"Step {stepIndex} has no machining step: its position is on the strip, but the play has not finished building it, a stop dropped it, or building it failed.";

  public static string PositionWithoutStepInReviewMessage(int stepIndex) =>
      $"Step {stepIndex} has no machining step in the play result under review: the recording holds no step for this position (dropped, the play stopped before it, or the recording began after it).";
}
