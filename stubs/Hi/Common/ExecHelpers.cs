// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Hi.Common;

/// <summary>
/// Runs the newest requested action on a worker of its own, one at a time: a request made while an action
/// runs waits until that one ends and replaces any request still waiting (bursts merge into few runs), and
/// two runs start at least <see cref="MinInterval"/> apart.
/// </summary>
public sealed class LooseRunner : IDisposable
{
    private readonly ILogger? _logger;
    private readonly object _gate = new();
    private readonly CancellationTokenSource _cancellation = new();
    private Action<CancellationToken>? _pending;
    private bool _running;
    private bool _disposed;
    private long _lastStart;

    /// <summary>Creates a runner; failures of its actions go to <paramref name="logger"/>.</summary>
    public LooseRunner(ILogger? logger = null) => _logger = logger;

    /// <summary>The least time between the starts of two runs; zero runs a waiting request at once.</summary>
    public TimeSpan MinInterval { get; set; }

    /// <summary>
    /// Requests a run of <paramref name="action"/>, which receives a token cancelled when the runner is disposed.
    /// False once the runner is disposed.
    /// </summary>
    public bool TryRun(Action<CancellationToken> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        lock (_gate)
        {
            if (_disposed)
                return false;
            _pending = action;
            if (_running)
                return true;
            _running = true;
        }
        _ = Task.Run(LoopAsync);
        return true;
    }

    private async Task LoopAsync()
    {
        var token = _cancellation.Token;
        while (true)
        {
            TimeSpan wait;
            lock (_gate)
            {
                if (_disposed || _pending == null)
                {
                    _running = false;
                    return;
                }
                wait = _lastStart == 0 ? TimeSpan.Zero : MinInterval - Stopwatch.GetElapsedTime(_lastStart);
            }
            if (wait > TimeSpan.Zero)
            {
                try
                {
                    await Task.Delay(wait, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    lock (_gate) _running = false;
                    return;
                }
            }
            Action<CancellationToken>? action;
            lock (_gate)
            {
                action = _pending;
                _pending = null;
                if (_disposed || action == null)
                {
                    _running = false;
                    return;
                }
                _lastStart = Stopwatch.GetTimestamp();
            }
            try
            {
                action(token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "A loose run failed: {Message}", ex.Message);
            }
        }
    }

    /// <summary>Drops the waiting request and cancels the token of the running one.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            _pending = null;
        }
        _cancellation.Cancel();
    }
}
