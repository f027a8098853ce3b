using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Hi.MachiningProcs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace SyleMex_webservice.Common {
    /// <summary>
    /// SignalR hub. Each connected client registers the cache entries
    /// it owns (by modelKey); when that client's connection closes,
    /// the hub sweeps them out of the IndexService after a grace period.
    ///
    /// Clients that don't hold a connection cost nothing — no server-
    /// side work, no heartbeats. Disconnect is the only lifecycle
    /// signal the server listens for.
    /// </summary>
    public class CleanupHub : Hub {

        /// <summary>
        /// Which model keys each live connection has registered, with the
        /// action key registered beside each.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string>>
            RegistryByConnection = new ConcurrentDictionary<string, ConcurrentDictionary<string, string>>();

        /// <summary>
        /// Entries whose eviction is owed past the grace below, keyed by model
        /// key; the token is what a sweep stamps in, and an Add removes the
        /// mark so the pending eviction skips the entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> PendingEviction
            = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// How long a sweep keeps an entry before it evicts it.
        /// </summary>
        private static readonly TimeSpan EvictionGrace = TimeSpan.FromSeconds(90);

        private IndexService IndexService { get; }
        private ILogger<CleanupHub> Logger { get; }

        public CleanupHub(IndexService indexService, ILogger<CleanupHub> logger) {
            IndexService = indexService;
            Logger = logger;
        }

        /// <summary>
        /// Register an entry this client has just created, with the action
        /// that takes its work space back.
        /// </summary>
        public System.Threading.Tasks.Task Add(string modelKey, string actionKey) {
            // The first Add on a connection creates its bucket.
            var bucket = RegistryByConnection.GetOrAdd(Context.ConnectionId,
                _ => new ConcurrentDictionary<string, string>());
            // TryAdd keeps the first action key given for a model key; a repeated Add with another
            // action key is ignored.
            bucket.TryAdd(modelKey, actionKey);
            // Marks are keyed by model key alone, so this cancels a pending eviction of the key
            // from any earlier sweep, whichever connection's disconnect it came from.
            PendingEviction.TryRemove(modelKey, out _);

            // A client that sends Add after the connection aborted: take its
            // own bucket back out and sweep it.
            if (Context.ConnectionAborted.IsCancellationRequested
                && RegistryByConnection.TryRemove(Context.ConnectionId, out var late)) {
                // An Add landing after OnDisconnectedAsync already removed the bucket would
                // otherwise leave a fresh bucket that no disconnect ever sweeps.
                ScheduleSweep(Context.ConnectionId, late, IndexService, Logger);
            }
            return System.Threading.Tasks.Task.CompletedTask;
        }

        public override async System.Threading.Tasks.Task OnDisconnectedAsync(Exception exception) {
            // TryRemove lets only one of this path and the late-Add path own the bucket, so each
            // bucket is swept once.
            if (RegistryByConnection.TryRemove(Context.ConnectionId, out var bucket)) {
                ScheduleSweep(Context.ConnectionId, bucket, IndexService, Logger);
            }
            await base.OnDisconnectedAsync(exception);
        }

        /// <summary>
        /// Mark every entry the bucket registered, then let the grace pass
        /// and evict the marks still standing.
        /// </summary>
        private static void ScheduleSweep(string connectionId,
                                          ConcurrentDictionary<string, string> bucket,
                                          IndexService indexService,
                                          ILogger logger) {
            // An empty bucket starts no timer.
            if (bucket.IsEmpty) {
                return;
            }
            // Each sweep gets a fresh token. A later sweep of the same key overwrites the mark, so
            // the earlier timer's conditional remove fails and only the latest sweep evicts.
            var token = new object();
            foreach (var modelKey in bucket.Keys) {
                PendingEviction[modelKey] = token;
            }
            // Fire and forget. A hub instance serves one call only, so everything the delay needs
            // is passed in rather than read from the hub's properties.
            _ = EvictAfterGraceAsync(connectionId, bucket, token, indexService, logger);
        }

        /// <summary>
        /// After the grace, remove what wants removing. An entry whose key is
        /// registered by a connection that still lives is not this
        /// connection's to take back.
        /// </summary>
        private static async System.Threading.Tasks.Task EvictAfterGraceAsync(
            string connectionId,
            ConcurrentDictionary<string, string> bucket,
            object token,
            IndexService indexService,
            ILogger logger) {
            // With a disconnect at t = 0, eviction comes at t = 90 s, unless an Add of the key
            // arrives first.
            await System.Threading.Tasks.Task.Delay(EvictionGrace);
            foreach (var entry in bucket) {
                // Removing by key and value succeeds only while the mark still holds this sweep's
                // token.
                if (!PendingEviction.TryRemove(new System.Collections.Generic.KeyValuePair<string, object>(entry.Key, token))) {
                    continue; // un-marked by an Add, or re-marked by a later sweep
                }
                // A key another live connection still registers stays; that connection's own
                // disconnect sweeps it.
                if (IsRegisteredByLiveConnection(entry.Key)) {
                    continue;
                }
                try {
                    // The model entry goes first, then the entry under the action key; only an
                    // Action found there is run.
                    indexService.TryRemove(entry.Key, out _);
                    if (entry.Value != null && indexService.TryRemove(entry.Value, out var work)) {
                        if (work is Action evict) {
                            evict();
                        }
                    }
                } catch (Exception e) {
                    // A failure on one key is logged, and the loop goes on to the remaining keys.
                    logger?.LogWarning(e, "CleanupHub sweep for connection {ConnectionId} failed on key {ModelKey}",
                        connectionId, entry.Key);
                }
            }
        }

        private static bool IsRegisteredByLiveConnection(string modelKey) {
            // This scans every live connection's bucket once for each key being evicted.
            foreach (var connection in RegistryByConnection) {
                if (connection.Value.ContainsKey(modelKey)) {
                    return true;
                }
            }
            return false;
        }
    }
}
