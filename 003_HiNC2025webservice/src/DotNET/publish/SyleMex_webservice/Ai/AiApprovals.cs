/*
 * Keeps a turn's open wait cards in a concurrent map under random ids. OpenSetup adds a card,
 * TryAnswer completes it once with Ready or Deny from the connection that opened it, and disposing
 * the card takes it out of the map.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace SyleMex_webservice.Ai;

/// <summary>
/// The wait cards of a turn: each waits for one answer, Ready or Deny, from the
/// connection that asked the turn.
/// </summary>
public sealed class AiApprovals
{
    public const string Deny = "deny";
    public const string Ready = "ready";

    private readonly ConcurrentDictionary<string, Pending> _pending = new(StringComparer.Ordinal);

    public sealed class Pending : IDisposable
    {
        private readonly AiApprovals _owner;
        /// <summary>
        /// Continuations run asynchronously, so code awaiting Answered does not run inside the
        /// TryAnswer call that completed it.
        /// </summary>
        private readonly TaskCompletionSource<AiApprovalAnswer> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

        internal Pending(AiApprovals owner, string id, string connectionId)
        {
            _owner = owner;
            Id = id;
            ConnectionId = connectionId;
        }

        public string Id { get; }

        public string ConnectionId { get; }

        public Task<AiApprovalAnswer> Answered => _answer.Task;

        internal bool Complete(AiApprovalAnswer answer) => _answer.TrySetResult(answer);

        /// <summary>
        /// Removes the entry only while its id still maps to this very card.
        /// </summary>
        public void Dispose() => _owner._pending.TryRemove(new KeyValuePair<string, Pending>(Id, this));
    }

    public Pending OpenSetup(string connectionId)
    {
        Pending card;
        // Sixteen random bytes give a 32-digit hex id; on a clash the loop draws a new one.
        do card = new Pending(this, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)), connectionId);
        while (!_pending.TryAdd(card.Id, card));
        return card;
    }

    /// <summary>Null on success; otherwise the response's message.</summary>
    public string TryAnswer(string setupId, string connectionId, string decision)
    {
        // A refused answer leaves the card open, so the right connection can still answer it.
        if (setupId == null || !_pending.TryGetValue(setupId, out Pending card)) return "no such card waits";
        if (!string.Equals(card.ConnectionId, connectionId, StringComparison.Ordinal)) return "it waits for the connection that asked the turn, not this one";
        if (decision != Ready && decision != Deny) return "the decision is none this card offers";
        // A second answer fails here because TrySetResult returns false once a result is set.
        if (!card.Complete(new AiApprovalAnswer(decision))) return "it was answered already";
        return null;
    }
}

/// <summary>The answer a wait card of AiApprovals got.</summary>
public sealed record AiApprovalAnswer(string Decision);
