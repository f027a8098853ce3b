using System.Runtime.CompilerServices;

namespace SyleMex_webservice.Ai;

partial class AiChatService
{
    /// <summary>Makes the hands ready for one step: looks at them, and while a setup is still needed
    /// shows its card and waits for the person's answer or a change of the hands. Ends with nothing
    /// in the readiness when the step may run, with a result when it may not, or stopped.</summary>
    private async IAsyncEnumerable<AiChatEvent> ReadyHandsAsync(AgentTurn agent, AgentTurn.Call call, string? connectionId, HandsReadiness readiness, [EnumeratorCancellation] CancellationToken stop)
    {
        var hands = agent.Hands;
        // A git check happens only for a shell step and only where a setup service exists, so the
        // `_setup!` in LookAtHandsAsync is never reached without one.
        var runsGit = call.Tool == "shell" && _setup != null && AgentTools.RunsGit(call.Command);
        var changed = new ChangeSignal();
        // The handler is removed in the finally below, also when the reader stops enumerating
        // early.
        hands.AvailabilityChanged += changed.Fire;
        AiApprovals.Pending? pending = null;
        string? pendingNeed = null;
        string? approvedNeed = null;
        try
        {
            while (true)
            {
                // Arming before the look means a change that lands while looking still completes
                // Current, so the wait below returns at once instead of missing it.
                changed.Arm();
                var look = await LookAtHandsAsync(hands, runsGit, !agent.GitDeclined, stop);
                if (look.Stopped) { readiness.Stopped = true; yield break; }
                if (look.Unavailable != null)
                {
                    readiness.Result = new AgentToolResult(false, AgentTurn.Unavailable(look.Unavailable));
                    yield break;
                }
                if (look.Need == null)
                {
                    // Git found since the shell started is only on its PATH after a restart.
                    if (runsGit && agent.LacksGit(look.Git) && agent.EndHands()) { readiness.Restarted = true; }
                    yield break;
                }

                // What the person already declined in this turn is not asked again.
                var declined = look.Need == "git"
                    ? (agent.GitDeclined ? NotSetUpText("git") : null)
                    : (agent.HandsDeclined is { } need ? NotSetUpText(need) : null);
                // A need declined earlier in this turn ends the step without a card, so the person
                // is asked once per turn per need.
                if (declined != null)
                {
                    readiness.Result = new AgentToolResult(false, declined);
                    readiness.Outcome = "notSetUp";
                    yield break;
                }

                // A new card is opened only when the need differs from the open one, for example
                // preparing then git; the old card is disposed first so it can no longer be
                // answered.
                if (pending == null || look.Need != pendingNeed)
                {
                    pending?.Dispose();
                    pending = _approvals.OpenSetup(connectionId);
                    pendingNeed = look.Need;
                    // True when the person already approved this same need and the hands still
                    // need it, so the card can show it as a repeat.
                    var again = approvedNeed == look.Need;
                    approvedNeed = null;
                    yield return AiChatEvent.OfSetup(call.CallId, pending.Id, call.Code, look.Need, again);
                }

                var (wake, answer) = await SetupWaitAsync(pending.Answered, changed.Current, stop);
                if (wake == SetupWake.Stopped) { readiness.Stopped = true; yield break; }
                // A change of the hands looks again; the open card stays when the need is the
                // same.
                if (wake == SetupWake.Changed) { continue; }

                pending.Dispose();
                pending = null;
                if (answer!.Decision == "deny")
                {
                    if (pendingNeed == "git") { agent.GitDeclined = true; }
                    else { agent.HandsDeclined = pendingNeed; }
                    readiness.Result = new AgentToolResult(false, NotSetUpText(pendingNeed!));
                    readiness.Outcome = "notSetUp";
                    yield break;
                }
                // An approval does not run the step: the loop looks again and ends only when no
                // need is left.
                approvedNeed = pendingNeed;
            }
        }
        finally
        {
            pending?.Dispose();
            hands.AvailabilityChanged -= changed.Fire;
        }
    }

    /// <summary>What the hands and, for a command that runs git, Git look like now.</summary>
    private async Task<HandsLook> LookAtHandsAsync(IAgentHands hands, bool runsGit, bool lookAgain, CancellationToken stop)
    {
        var code = hands.Availability.Code;
        if (code != "AiHandsAvailable")
        {
            if (code == "AiHandsPreparing") { return new("preparing", null, null, false); }
            return new(null, code, null, false); // not hosted: the reply words are this turn's stable note
        }
        if (!runsGit) return default;
        try
        {
            var git = _setup!.State.Git;
            if (git?.Installed == true) return new(null, null, git, false);
            // With git declined, no new detection is done; the need comes back as "git" and the
            // declined check above ends the step.
            if (!lookAgain) return new("git", null, git, false);

            git = await _setup.RedetectGitAsync(stop);
            return new(git?.Installed == true ? null : "git", null, git, false);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // Only a cancellation of this token counts as the stop; any other cancellation falls
            // through to the failure below.
            return new(null, null, null, true); // the ask was the stop
        }
        catch (Exception failure)
        {
            // A failed check of git does not rule git out: the setup is asked for.
            _logger.LogWarning("The AI's git could not be looked for before a command that runs git ({ExceptionType}): {Message}", failure.GetType().Name, failure.Message);
            return new("git", null, null, false);
        }
    }

    private static string NotSetUpText(string need) =>
        need == "git"
            ? "Not run: this command runs git, and Git is not installed for the AI's commands on this computer -- the person chose not to install it now. Commands without git still run; do the rest of this turn without git, or tell the person that the setup under the chat's input box can install it."
            : "Not run: HiNC is still preparing the folders for the AI's commands, and the person chose not to wait. The shell, read_file and write_file stay unavailable for the rest of this turn; use call_api, search_api and read_guide instead.";

    /// <summary>Waits for the setup card's answer or a change of the hands, whichever comes first.</summary>
    private static async Task<(SetupWake Wake, AiApprovalAnswer? Answer)> SetupWaitAsync(Task<AiApprovalAnswer> answered, Task changed, CancellationToken stop)
    {
        try { await Task.WhenAny(answered, changed).WaitAsync(stop); }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { return (SetupWake.Stopped, null); }
        // An answer task that faulted or was cancelled is not taken as an answer; that wake counts
        // as a change.
        return answered.IsCompletedSuccessfully ? (SetupWake.Answered, answered.Result) : (SetupWake.Changed, null);
    }

    private enum SetupWake
    {
        Answered,
        Changed,
        Stopped,
    }

    /// <summary>What a look at the hands found: the setup still needed ("preparing" or "git"), why
    /// the hands are unavailable, Git's state, and whether the ask was stopped.</summary>
    private readonly record struct HandsLook(string? Need, string? Unavailable, AgentGitState? Git, bool Stopped);

    /// <summary>A task that completes when the hands' availability changes after the last Arm.</summary>
    private sealed class ChangeSignal
    {
        /// <summary>
        /// Continuations run asynchronously so that Fire, raised by the hands' event, never runs
        /// the waiting loop inline.
        /// </summary>
        private TaskCompletionSource _next = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task Current => Volatile.Read(ref _next).Task;

        public void Arm() => Volatile.Write(ref _next, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));

        /// <summary>
        /// TrySetResult lets several changes after one Arm fire without throwing.
        /// </summary>
        public void Fire(AgentHandsAvailability availability) => Volatile.Read(ref _next).TrySetResult();
    }
}
