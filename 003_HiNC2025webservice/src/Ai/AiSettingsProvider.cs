using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace SyleMex_webservice.Ai;

/// <summary>
/// What the AI chat is set by at a moment, and where this comes from: what was last successfully
/// read from <c>AiSettings.json</c>, the installation's settings, or nothing there is.
/// Immutable: <see cref="AiSettingsProvider.Changed"/> carries the one this moment is from, and a
/// reference is not followed by later readings of the file.
/// </summary>
public sealed record AiSettingsSnapshot(AiSettingsSource Source, AiConfig Config)
{
    /// <summary>
    /// Whether chatting can be answered from this snapshot: there are settings, and they are
    /// complete.
    /// </summary>
    public bool IsConfigured => Config is not null && Config.IsComplete;
}

/// <summary>
/// The AI's settings as they are at a moment: the installation's (the <c>Ai</c> section of
/// <c>appsettings</c>, <c>appsettings.{Environment}.json</c>, the environment's <c>Ai__Endpoint</c>
/// and so on) and what is saved to <c>AiSettings.json</c>. The installation's give way to that file
/// while it is there, and going back to them is taking that file away (<see cref="Delete"/>).
/// <see cref="Changed"/> is raised whenever the settings a chat would be answered from change.
/// Every reading and change is under one lock, so <see cref="Changed"/> is raised in the order
/// the settings changed.
/// </summary>
public sealed class AiSettingsProvider
{
    private readonly AiSettingsStore _store;
    private readonly ILogger<AiSettingsProvider> _logger;
    private readonly object _gate = new();
    private readonly AiConfig _install;

    /// <summary>Under <see cref="_gate"/>: what <see cref="Current"/> is, and the state of
    /// <see cref="_store"/>'s file it is of, so that <see cref="Current"/> looks at the file again
    /// only when it has changed (<see cref="AiSettingsStore.Stamp"/>).</summary>
    private AiSettingsSnapshot _current;
    private (bool Exists, DateTime LastWriteUtc, long Length)? _stamp;

    /// <summary>
    /// Reads the installation's settings only here, so a change to them needs a restart.
    /// AiSettings.json, by contrast, is checked again on every read of Current.
    /// </summary>
    public AiSettingsProvider(IConfiguration configuration, AiSettingsStore store, ILogger<AiSettingsProvider> logger)
    {
        _store = store;
        _logger = logger;
        var section = configuration.GetSection("Ai");
        var endpoint = section["Endpoint"];
        // A blank Ai:Endpoint means there are no installation settings at all. Any other endpoint
        // keeps them present, blanked to "" where it cannot be normalized, so a bad endpoint shows
        // up as missing rather than as absent.
        _install = string.IsNullOrWhiteSpace(endpoint) ? null : new AiConfig(
            (section["Protocol"] ?? "").Trim(),
            AiEndpointIdentity.TryNormalizeEndpoint(endpoint, out var installEndpoint) ? installEndpoint : "",
            (section["Model"] ?? "").Trim(),
            (section["ApiKey"] ?? "").Trim(),
            AiEndpointIdentity.TryNormalizeUpstreamHost(section["UpstreamHost"], out var installUpstreamHost)
                ? installUpstreamHost
                : (section["UpstreamHost"] ?? "").Trim());

        // The file is in place, or not, from now: until it changes again, Current is this.
        _stamp = _store.Stamp();
        // The stamp is taken before the read. A write landing between the two then shows as a new
        // stamp at the next Current, and the file is read again rather than missed.
        if (TryCompose(out _current))
        {
            LogState(_current, "at the start");
        }
        else
        {
            // Start up never fails on the settings; the state is composed again at the next use.
            _current = new AiSettingsSnapshot(AiSettingsSource.None, null);
            // A null stamp matches nothing, so the next Current tries the file again.
            _stamp = null;
            _logger.LogInformation(
                "AI chat is off at the start: {File} is there and could not be read now; it is read again at the next use{Install}.",
                AiSettingsStore.FileName,
                _install is not null
                    ? " (the installation's settings (Ai:*) give way to it while it is there)"
                    : "");
        }
    }

    /// <summary>
    /// Whether the installation's own settings hold an <c>Ai:Endpoint</c>; stable for the process.
    /// </summary>
    public bool InstallAvailable => _install is not null;

    /// <summary>What the AI chat is set by at this moment, and where this comes from.</summary>
    /// <remarks>
    /// Looks at the file's stamp each time, so it follows <c>AiSettings.json</c> changing on disk
    /// with no restart; a change found here is announced and raised through <see cref="Changed"/>
    /// in order, after the lock is left.
    /// </remarks>
    public AiSettingsSnapshot Current
    {
        get
        {
            AiSettingsSnapshot current;
            var raise = false;
            lock (_gate)
            {
                var stamp = _store.Stamp();
                // The same exists flag, last write time and size as last taken count as unchanged,
                // and the file is not read.
                if (StampsMatch(stamp, _stamp))
                {
                    return _current;
                }

                // The stamp is stored only on success. On failure _stamp keeps its old value,
                // which differs from the file's, so every Current retries until the read succeeds.
                if (TryCompose(out var actual))
                {
                    _stamp = stamp;
                    _current = actual;
                    Announce(_current, "after the saved settings changed on disk");
                    raise = true;
                }

                // Otherwise the file could not be read now: it is read again at the next use, and
                // what was learned of it is what is in place until then.
                current = _current;
            }

            // Raised after _gate is left, so a handler may read Current or call Save without
            // dead-locking.
            if (raise)
            {
                RaiseChanged();
            }

            return current;
        }
    }

    /// <summary>
    /// What the AI chat is set by changed (saved with <see cref="Save"/>, taken away with
    /// <see cref="Delete"/> so that it goes back to the installation's settings, or
    /// <c>AiSettings.json</c> changed on disk since <see cref="Current"/> last looked at it),
    /// raised outside the lock in the order the changes went in. A change made by a handler is
    /// raised after that handler returns.
    /// </summary>
    public event System.Action<AiSettingsSnapshot> Changed;

    /// <summary>
    /// Saves <paramref name="config"/> to <c>AiSettings.json</c>; the installation's settings, if
    /// they hold any, give way to it from now on (<see cref="AiSettingsSource"/>).
    /// </summary>
    /// <remarks>
    /// Returns the settings after it, as <see cref="Current"/> has them; <see cref="Changed"/> is
    /// raised after the lock is left.
    /// </remarks>
    public AiSettingsSnapshot Save(AiConfig config)
    {
        AiSettingsSnapshot current;
        lock (_gate)
        {
            // Writing and recomposing under one lock means no Current can fall between them. A
            // Write that throws leaves _current and the queue as they were, and nothing is raised.
            _store.Write(config);
            Recompose("after a save");
            current = _current;
        }

        // Raises whatever is queued. When Recompose could not read the file, nothing was queued
        // and nothing is raised.
        RaiseChanged();
        return current;
    }

    /// <summary>
    /// Takes the settings away: <c>AiSettings.json</c> is deleted, the settings revert to what the
    /// installation's settings hold, and chatting stops where there are none.
    /// </summary>
    /// <remarks>
    /// Like <see cref="Save"/>; the settings after it are <see cref="Current"/>.
    /// </remarks>
    public AiSettingsSnapshot Delete()
    {
        AiSettingsSnapshot current;
        lock (_gate)
        {
            // Recomposes even when there was no file to delete, so Changed is raised with the same
            // state again.
            _store.Delete();
            Recompose("after the saved settings were deleted");
            current = _current;
        }

        RaiseChanged();
        return current;
    }

    private void Recompose(string when)
    {
        _stamp = _store.Stamp();
        if (!TryCompose(out var actual))
        {
            // _current still describes the file before this change, so clearing the stamp makes
            // the next Current read it.
            _stamp = null;
            return;
        }

        _current = actual;
        Announce(_current, when);
    }

    private void Announce(AiSettingsSnapshot snapshot, string when)
    {
        LogState(snapshot, when);
        // Enqueued while _gate is held, so the queue keeps the order the changes were made in. It
        // has its own lock because RaiseChanged drains it without _gate.
        lock (_toRaise)
        {
            _toRaise.Enqueue(snapshot);
        }
    }

    /// <summary>
    /// Whether this thread is raising <see cref="Changed"/>. The snapshots announced and not yet
    /// raised wait in <see cref="_toRaise"/>, in the order they were announced; raising them
    /// outside <see cref="_gate"/> lets a handler read <see cref="Current"/> without dead-locking.
    /// </summary>
    [System.ThreadStatic]
    private static bool _raising;
    private readonly Queue<AiSettingsSnapshot> _toRaise = new();
    private readonly object _raiseGate = new();

    private void RaiseChanged()
    {
        if (_raising)
        {
            // A handler on this thread changed the settings: the loop already running raises
            // that change once the handler returns.
            return;
        }

        // One thread raises at a time. A second waits here and then drains whatever is left, so
        // handlers never get snapshots out of order or at once.
        lock (_raiseGate)
        {
            _raising = true;
            try
            {
                while (true)
                {
                    AiSettingsSnapshot next;
                    lock (_toRaise)
                    {
                        if (_toRaise.Count == 0)
                        {
                            return;
                        }

                        next = _toRaise.Dequeue();
                    }

                    // A handler that throws ends this loop. The snapshots still queued go out with
                    // the next raise.
                    Changed?.Invoke(next);
                }
            }
            finally
            {
                _raising = false;
            }
        }
    }

    /// <summary>
    /// The snapshot that the settings the file and the installation give are; <c>false</c>,
    /// leaving <paramref name="snapshot"/> null, only when the file could not be read now
    /// (<see cref="AiSettingsStore.TryRead"/>). The endpoint read from the file is normalized, or
    /// blanked where it cannot be (<see cref="AiEndpointIdentity.TryNormalizeEndpoint"/>).
    /// </summary>
    private bool TryCompose(out AiSettingsSnapshot snapshot)
    {
        snapshot = null;
        if (!_store.TryRead(out var fromFile))
        {
            return false;
        }

        if (fromFile is not null)
        {
            // Only the endpoint is normalized here. The store decrypted the key against the
            // endpoint as written in the file.
            fromFile = fromFile with
            {
                Endpoint = AiEndpointIdentity.TryNormalizeEndpoint(fromFile.Endpoint, out var stored)
                    ? stored
                    : ""
            };
            snapshot = new AiSettingsSnapshot(AiSettingsSource.Settings, fromFile);
            return true;
        }

        // Reached only when there is no file. A file whose text is not settings reads as empty
        // settings, not null, and keeps AI off instead.
        snapshot = _install is not null
            ? new AiSettingsSnapshot(AiSettingsSource.Install, _install)
            : new AiSettingsSnapshot(AiSettingsSource.None, null);
        return true;
    }

    private void LogState(AiSettingsSnapshot snapshot, string when)
    {
        if (snapshot.Source == AiSettingsSource.None)
        {
            _logger.LogInformation(
                "AI chat is off {When}: no AI settings. There is no {File} that reads as settings and the installation's settings hold no {Section}:{Endpoint}.",
                when, AiSettingsStore.FileName, "Ai", nameof(AiConfig.Endpoint));
            return;
        }

        var source = snapshot.Source == AiSettingsSource.Install
            ? "the installation's settings (Ai:*), as no " + AiSettingsStore.FileName + " is there"
            : _install is not null
                ? AiSettingsStore.FileName + ", which the installation's settings (Ai:*) give way to while it is there"
                : AiSettingsStore.FileName;
        var missing = snapshot.Config.MissingKeys();
        if (missing.Count > 0)
        {
            // A source holding a comma gets one more, so its clause closes before "lacks":
            // "AiSettings.json, which ... while it is there, lacks Model".
            _logger.LogInformation(
                "AI chat is off {When}: {Source} lacks {Missing} (absent, or not a value HiNC takes).",
                when, source.Contains(',') ? source + "," : source, string.Join(", ", missing));
        }
        else
        {
            _logger.LogInformation(
                "AI chat is on {When}: {Protocol} at host {Host}, from {Source}.",
                when, AiConfig.CanonicalProtocol(snapshot.Config.Protocol),
                snapshot.Config.EndpointHost, source);
        }
    }

    /// <summary>
    /// Whether the file's stamp is the one last taken (<see cref="AiSettingsStore.Stamp"/>); no
    /// stamp taken never matches.
    /// </summary>
    private static bool StampsMatch((bool Exists, DateTime LastWriteUtc, long Length) a, (bool Exists, DateTime LastWriteUtc, long Length)? b)
    {
        if (b is not { } known)
        {
            return false;
        }

        return a.Exists == known.Exists && a.LastWriteUtc == known.LastWriteUtc && a.Length == known.Length;
    }
}
