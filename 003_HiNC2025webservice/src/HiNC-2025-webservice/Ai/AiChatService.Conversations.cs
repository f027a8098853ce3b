using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.SignalR;

namespace SyleMex_webservice.Ai;

/// <summary>The table of running turns: at most one per conversation and at most
/// <see cref="MaxConcurrentTurns"/> in all.</summary>
public sealed partial class AiChatService
{
    /// <summary>Takes the turn the ask will run under. When the conversation already has a running
    /// turn, waits briefly for it to be stopped and to end; when the table is full, waits briefly
    /// for a stopped turn to end. Busy names what stood in the way: "conversation" or "instance";
    /// both are null when the ask itself was stopped while waiting.</summary>
    private async Task<(Turn? Turn, string? Busy)> BeginTurnAsync(string conversationId, CancellationToken stop)
    {
        Turn? own;
        lock (_turnGate)
        {
            // Fast path: the conversation has no running turn and the table has room.
            if (!_turns.TryGetValue(conversationId, out own) && _turns.Count < MaxConcurrentTurns)
            {
                return (Take(conversationId, stop), null);
            }
        }

        if (own is not null)
        {
            // An old turn already stopped skips straight to waiting for its end.
            if (!own.Stop.IsCancellationRequested)
            { // whichever lands first ends the wait: the old turn's stop, its end, or the timeout
                var stopArrived = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // Register runs the callback at once if the token is already cancelled; disposing
                // it unregisters.
                using (own.Stop.Register(() => stopArrived.TrySetResult()))
                {
                    // WhenAny does not throw when the delay is cancelled by stop, so stop is
                    // checked right after.
                    await Task.WhenAny(stopArrived.Task, own.Ended.Task, Task.Delay(StopArrivalWait, stop));
                }
                if (stop.IsCancellationRequested) return (null, null);
                // The old turn was not stopped: the conversation is still answering.
                if (!own.Stop.IsCancellationRequested && !own.Ended.Task.IsCompleted)
                    return (null, "conversation");
            }
            // The old turn has been stopped; it gets up to StoppedTurnWait to leave, after which
            // TryTakeLocked reports "conversation" if it is still there.
            await Task.WhenAny(own.Ended.Task, Task.Delay(StoppedTurnWait, stop));
        }

        Task[] stopped;
        lock (_turnGate)
        {
            if (TryTakeLocked(conversationId, stop, out var taken)) return taken;
            // Only stopped turns are waited for; a running one would not end within the wait.
            stopped = _turns.Values.Where(t => t.Stop.IsCancellationRequested).Select(t => t.Ended.Task).ToArray();
        }
        // The table is full of running turns: the ask is refused at once.
        if (stopped.Length == 0) return (null, "instance");
        await Task.WhenAny(Task.WhenAny(stopped), Task.Delay(StoppedTurnWait, stop));

        lock (_turnGate)
        {
            return TryTakeLocked(conversationId, stop, out var taken) ? taken : (null, "instance");
        }
    }

    /// <summary>One running turn: its conversation, the ask's stop, and its end.</summary>
    private sealed class Turn
    {
        public Turn(string conversationId, CancellationToken stop)
        {
            ConversationId = conversationId;
            Stop = stop;
        }

        public string ConversationId { get; }
        public CancellationToken Stop { get; }
        public TaskCompletionSource Ended { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>What making the hands ready for one step came to.</summary>
    private sealed class HandsReadiness
    {
        public bool Stopped; // the ask was stopped while waiting
        public AgentToolResult? Result; // the step's outcome when it is not to be run
        public bool Restarted; // the shell was restarted so that Git is on its PATH
        public string Outcome = "done"; // the word the step's end event carries
    }

    private readonly object _turnGate = new();
    private readonly Dictionary<string, Turn> _turns = new(StringComparer.Ordinal);

    private Turn Take(string conversationId, CancellationToken stop) => _turns[conversationId] = new(conversationId, stop);

    /// <summary>Takes the turn when there is room. True when the wait is over: the turn was taken,
    /// the ask was stopped, or the conversation is still busy; result names what stood in the way.
    /// False when the table is full.</summary>
    private bool TryTakeLocked(string conversationId, CancellationToken stop, out (Turn? Turn, string? Busy) result)
    {
        // Stop is checked first so that an ask stopped while waiting never takes a turn nobody
        // will end.
        if (stop.IsCancellationRequested) { result = (null, null); return true; } // the ask died waiting for the table: nothing to take, nothing to say
        if (_turns.ContainsKey(conversationId)) { result = (null, "conversation"); return true; }
        if (_turns.Count < MaxConcurrentTurns) { result = (Take(conversationId, stop), null); return true; }
        result = (null, null);
        return false;
    }

    private void EndTurn(Turn turn)
    {
        lock (_turnGate)
        {
            // Only this turn leaves the table, not a newer one of the same conversation.
            if (_turns.TryGetValue(turn.ConversationId, out var held) && held == turn)
            { _turns.Remove(turn.ConversationId); }
        }
        // Set outside the lock; waiters resume asynchronously.
        turn.Ended.TrySetResult();
    }
}
