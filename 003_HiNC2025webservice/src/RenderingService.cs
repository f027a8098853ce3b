/*
 * Keeps one display engine per hub connection, with that connection's last input time, negotiated
 * frame format, binary frame pump and a list of adopted displayees whose disposal the service
 * takes over. GetOrCreateEngine builds and configures engines on demand, and returns null when GL
 * is unavailable or after BeginShutdown. SetPlaybackThrottle and BoostEngineToInteractive switch
 * engine refresh periods between 75 ms and 20 ms. The Send methods push frames, pins and step
 * clicks to one client through the SignalR hub context, logging failures instead of throwing.
 * RemoveEngine tears a connection down in order (per-connection maps, frame pump, engine, adopted
 * displayees, then EngineRemoved), and Dispose handles every remaining engine and list.
 */
using Hi.Disp;
using Hi.Geom;
using Microsoft.AspNetCore.SignalR;
using System.Collections.Concurrent;
using System.IO.Compression;

namespace SyleMex_webservice.Disp
{
    /// <summary>
    /// Renderer, version and platform of this host, reported when 3D rendering is unavailable.
    /// </summary>
    public sealed record Display3DUnavailableInfo(
        string? Renderer,
        string? Version,
        string Platform)
    {
        /// <summary>This host, as DispEngine reports it.</summary>
        public static Display3DUnavailableInfo OfThisHost() => new(
            Hi.Disp.DispEngine.GlRenderer,
            Hi.Disp.DispEngine.GlVersion,
            System.OperatingSystem.IsWindows() ? "windows" : System.OperatingSystem.IsLinux() ? "linux" : "other");
    }

    /// <summary>
    /// Rendering Service
    /// </summary>
    public class RenderingService : IDisposable
    {
        /// <summary>
        /// Fired with the connection id once an engine has been removed.
        /// </summary>
        public event Action<string?>? EngineRemoved;

        /// <summary>
        /// Render period applied to the engines while the playback throttle is active.
        /// </summary>
        public static readonly System.TimeSpan PlaybackRenderPeriod = System.TimeSpan.FromMilliseconds(75);

        /// <summary>Render period restored when the playback throttle is lifted.</summary>
        public static readonly System.TimeSpan InteractiveRenderPeriod = System.TimeSpan.FromMilliseconds(20);
        /// <summary>
        /// Set only by SetPlaybackThrottle; GetOrCreateEngine reads it so new engines start at the
        /// current period, and BoostEngineToInteractive reads it to skip work when no throttle is
        /// in effect.
        /// </summary>
        public bool PlaybackThrottleActive { get; private set; }

        /// <summary>
        /// One binary-transport connection's frame pump: the callbacks to acknowledge a frame id
        /// and to close the pump.
        /// </summary>
        public sealed class FrameSink
        {
            /// <summary>
            /// Receives a frame id to acknowledge; being required, every sink must supply it when
            /// constructed.
            /// </summary>
            public required System.Action<long> Ack { get; init; }
            /// <summary>
            /// Invoked by RemoveEngine when the connection is torn down.
            /// </summary>
            public required System.Action Close { get; init; }
        }

        /// <summary>
        /// Process-wide frame id counter; never reset.
        /// </summary>
        private static long frameIdSeed;

        /// <summary>
        /// Next frame id, incremented atomically so several threads may stamp concurrently.
        /// </summary>
        public static long NextFrameId()
        {
            // Interlocked.Increment returns the incremented value, so the first id issued is 1 and
            // ids are unique and increasing across all connections in the process.
            return Interlocked.Increment(ref frameIdSeed);
        }

        private ILogger<RenderingService> Logger { get; }
        /// <summary>
        /// Reaches one client by connection id, so the service can send from outside any hub method
        /// call.
        /// </summary>
        private IHubContext<Disp.RenderingHub> HubContext { get; }
        /// <summary>
        /// Dictionary mapping connection IDs to their respective DispEngine instances.
        /// </summary>
        public ConcurrentDictionary<string, DispEngine> EngineDictionary { get; } = new();

        /// <summary>
        /// Per-connection last-input timestamp.
        /// </summary>
        public ConcurrentDictionary<string, System.DateTime> LastInputTime { get; } = new();

        /// <summary>
        /// Per-connection negotiated frame format of the binary protocol, keyed by connection id.
        /// </summary>
        public ConcurrentDictionary<string, string> NegotiatedFrameFormat { get; } = new();

        /// <summary>
        /// Per-connection binary frame pumps, keyed by connection id.
        /// </summary>
        public ConcurrentDictionary<string, FrameSink> FrameSinks { get; } = new();

        /// <summary>
        /// Per-connection lists of displayees whose disposal this service owns. An entry is created
        /// with the engine and removed by RemoveEngine or Dispose. It is a plain Dictionary, so
        /// every access goes through adoptionLock.
        /// </summary>
        private readonly Dictionary<string, List<IDisposable>> adoptedDisplayees = new();
        private readonly object adoptionLock = new();

        public RenderingService(ILogger<RenderingService> logger, IHubContext<Disp.RenderingHub> hubContext)
        {
            Logger = logger;
            HubContext = hubContext;
        }
        
        public bool IsShuttingDown => shuttingDown;

        /// <summary>
        /// Stop accepting render work ahead of a global shutdown: create no new engine and hide
        /// every existing one.
        /// </summary>
        public void BeginShutdown()
        {
            // The flag is set before hiding, so later GetOrCreateEngine calls return null instead
            // of adding engines this loop would miss.
            shuttingDown = true;

            int hidden = 0;
            foreach (var kvp in EngineDictionary)
            {
                // Each engine is hidden in its own try, so one failure does not leave the rest
                // visible; the logged count includes only successes.
                try
                {
                    kvp.Value.IsVisible = false;
                    hidden++;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Failed to hide DispEngine at shutdown, ConnectionId: " + kvp.Key);
                }
            }

            Logger.LogInformation("Rendering intake closed for shutdown: {Hidden} engine(s) hidden, no new canvases", hidden);
        }

        /// <summary>
        /// Gets an existing DispEngine for the specified connection ID, or creates a new one if it doesn't exist.
        /// </summary>
        public DispEngine? GetOrCreateEngine(string connectionId)
        {
            // Callers must handle a null engine here and when shutting down.
            if (!DispEngine.IsGlAvailable)
            {
                return null;
            }

            // 关闭中不准开新画布
            if (shuttingDown)
            {
                return null;
            }

            // ConcurrentDictionary.GetOrAdd can invoke this factory more than once for the same id
            // under contention and keeps only one result; the TryAdd below keeps a single adopted
            // list either way.
            return EngineDictionary.GetOrAdd(connectionId, id =>
            {
                Logger.LogInformation("Create new DispEngine，ConnectionId: " + id);

                // 初始化显示引擎、
                DispEngine engine = new DispEngine();

                // 颜色与深度
                engine.BackgroundColor = new vec3d_t(0.1, 0.1, 0.5);
                engine.BackgroundOpacity = 0.1;
                // 拖拽期间不做拾取
                engine.SuppressHoverPickWhileDragging = true;
                engine.IdleBackoffHeartbeat = System.TimeSpan.FromMilliseconds(400);

                // An engine created while the playback throttle is active starts at the throttled period.
                if (PlaybackThrottleActive)
                {
                    // Otherwise the engine keeps its own default period; the interactive period is
                    // not set explicitly at creation.
                    engine.RefreshingPeriod = PlaybackRenderPeriod;
                }

                // 为该连接登记被采纳件的列表
                lock (adoptionLock)
                {
                    // The list must exist before AdoptDisplayee is called for this id, otherwise
                    // adopted items are disposed immediately instead of being held.
                    adoptedDisplayees.TryAdd(id, new List<IDisposable>());
                }

                return engine;
            });
        }

        /// <summary>
        /// Gets an existing DispEngine for the specified connection ID.
        /// </summary>
        public DispEngine? GetEngine(string connectionId)
        {
            // A null id returns null instead of reaching TryGetValue, which rejects null keys.
            return connectionId != null && EngineDictionary.TryGetValue(connectionId, out var engine) ? engine : null;
        }

        /// <summary>
        /// 播放节流的全局开关：开则已有与之后新建的各显示引擎统一到 75 ms 周期，关则回到 20 ms。
        /// </summary>
        public void SetPlaybackThrottle(bool on)
        {
            // The flag is updated before the loop, so engines created concurrently already read
            // the new state.
            PlaybackThrottleActive = on;
            var period = on ? PlaybackRenderPeriod : InteractiveRenderPeriod;
            // Every current engine gets the same period, so each call overwrites any per-engine
            // boost from BoostEngineToInteractive.
            foreach (var kvp in EngineDictionary)
            {
                try
                {
                    kvp.Value.RefreshingPeriod = period;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Failed to set render period, ConnectionId: " + kvp.Key);
                }
            }
            Logger.LogDebug("Playback render throttle {On} ({Ms} ms)", on ? "applied" : "lifted", period.TotalMilliseconds);
        }

        /// <summary>
        /// Lifts the playback throttle on one engine while the throttle is active.
        /// </summary>
        public void BoostEngineToInteractive(string connectionId)
        {
            // Nothing to lift without an active throttle. The boost lasts only until the next
            // SetPlaybackThrottle call resets every engine.
            if (!PlaybackThrottleActive)
            {
                return;
            }
            var engine = GetEngine(connectionId);
            if (engine != null)
            {
                engine.RefreshingPeriod = InteractiveRenderPeriod;
            }
        }

        // 发送在图像更新事件中收到的图像到客户端（兼容原有方法）
        public async Task SendImageToClient(string connectionId, byte[] compressedData, int originalLength,
            int width, int height)
        {
            try
            {
                // Send failures are logged, not rethrown, so the caller's await completes even
                // when the connection is gone.
                await HubContext.Clients.Client(connectionId).SendAsync("ImageUpdate", compressedData, originalLength,
                    width, height);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to send image to client: " + connectionId);
            }
        }
        
        // 发送图片帧到客户端（V2协议，支持事件标记图层）
        public async Task SendEncodedImageToClient(
            string connectionId,
            string format,
            byte[] data,
            int width,
            int height,
            long? frameId = null,
            object? pins = null)
        {
            try
            {
                var proxy = HubContext.Clients.Client(connectionId);
                // ImageUpdateV2 is sent in three argument shapes: with frame id and pins, with
                // frame id only, or with neither. Pins given without a frame id take the last
                // branch and are not sent.
                if (frameId != null && pins != null)
                {
                    await proxy.SendAsync("ImageUpdateV2",
                        format,
                        data,
                        width,
                        height,
                        frameId.Value,
                        pins);
                }
                else if (frameId != null)
                {
                    await proxy.SendAsync("ImageUpdateV2",
                        format,
                        data,
                        width,
                        height,
                        frameId.Value);
                }
                else
                {
                    await proxy.SendAsync("ImageUpdateV2",
                        format,
                        data,
                        width,
                        height);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to send encoded image to client: " + connectionId);
            }
        }
        
        // 发送事件标记更新到客户端
        public async Task SendPinsToClient(string connectionId, long baseFrameId, object pins, long frameId)
        {
            try
            {
                // The argument order differs from the parameter order: pins are sent between the
                // base frame id and the frame id.
                await HubContext.Clients.Client(connectionId).SendAsync("PinsUpdate", baseFrameId, pins, frameId);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to send pins to client: " + connectionId);
            }
        }

        /// <summary>
        /// Linear scan by reference over all engines. A null engine, or one no longer in the
        /// dictionary, yields null.
        /// </summary>
        public string? FindConnectionId(DispEngine engine)
        {
            if (engine == null) return null;
            foreach (var kvp in EngineDictionary)
            {
                if (kvp.Value == engine)
                {
                    return kvp.Key;
                }
            }
            return null;
        }

        /// <summary>
        /// 通知该会话的前端：某个工步被单击。
        /// </summary>
        public async Task SendStepClickedToClient(string connectionId, int stepIndex)
        {
            try
            {
                // Sent as the StepClicked client method with the step index; errors are logged and
                // swallowed like the other sends.
                await HubContext.Clients.Client(connectionId).SendAsync("StepClicked", stepIndex);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to send StepClicked to client: " + connectionId);
            }
        }

        /// <summary>
        /// 把一个被采纳件的生命周期交给连接管理；连接不在册时当场释放。
        /// </summary>
        public void AdoptDisplayee(string? connectionId, IDisposable displayee)
        {
            if (displayee is null)
            {
                return;
            }
            // With a registered connection, the displayee joins its list once (compared by
            // reference) and stays owned by the list. A null id, or an id with no list (never
            // created or already removed), falls through to immediate disposal.
            if (connectionId is not null)
            {
                lock (adoptionLock)
                {
                    if (adoptedDisplayees.TryGetValue(connectionId, out var list))
                    {
                        if (!list.Exists(d => ReferenceEquals(d, displayee)))
                        {
                            list.Add(displayee);
                        }
                        return;
                    }
                }
            }
            // Disposed on the calling thread, not queued to the display thread.
            DisposeAdoptedDisplayee(connectionId, displayee);
        }

        /// <summary>
        /// 释放一个连接所采纳的件，交由显示线程释放。
        /// </summary>
        public void ReleaseAdoptedDisplayees(string? connectionId)
        {
            if (connectionId is null)
            {
                return;
            }
            IDisposable[] drain;
            lock (adoptionLock)
            {
                // An unknown or empty list returns early. Otherwise the list is snapshotted and
                // cleared under the lock, and the disposals are queued after it is released. The
                // entry stays, so later adoptions for this connection are still held.
                if (!adoptedDisplayees.TryGetValue(connectionId, out var list) || list.Count == 0)
                {
                    return;
                }
                drain = list.ToArray();
                list.Clear();
            }
            foreach (var displayee in drain)
            {
                QueueAdoptedDispose(connectionId, displayee);
            }
        }

        /// <summary>
        /// 把件的释放排入显示线程；无法排入时当场释放。
        /// </summary>
        private bool QueueAdoptedDispose(string? connectionId, IDisposable displayee)
        {
            // Null means the disposal could not be queued, so the item is disposed here instead. A
            // non-null task counts as success at once; a later fault is only logged through the
            // OnlyOnFaulted continuation.
            var queued = DispEngine.EnqueueDispose(displayee);
            if (queued is null)
            {
                return DisposeAdoptedDisplayee(connectionId, displayee);
            }
            queued.ContinueWith(
                t => Logger.LogError(t.Exception,
                    "Failed to dispose the adopted " + displayee.GetType().Name +
                    " on the display thread, ConnectionId: " + connectionId),
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
            return true;
        }

        private List<IDisposable> TakeAdoptedDisplayees(string connectionId)
        {
            lock (adoptionLock)
            {
                // Removing the entry makes later AdoptDisplayee calls for this id dispose at once;
                // an unknown id yields an empty list.
                return adoptedDisplayees.Remove(connectionId, out var list) ? list : new List<IDisposable>();
            }
        }

        /// <summary>
        /// Returns false when Dispose throws; the exception is logged, not rethrown, so loops over
        /// many displayees continue.
        /// </summary>
        private bool DisposeAdoptedDisplayee(string? connectionId, IDisposable displayee)
        {
            try
            {
                displayee.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to dispose the adopted " + displayee.GetType().Name + ", ConnectionId: " + connectionId);
                return false;
            }
        }

        private void LogCountsOnceSettled(string connectionId)
        {
            // Waits DisplayThreadIdleRelease plus one second before reading the process-wide GL
            // resident and live context counts. The task is not awaited, and any error while
            // logging is ignored.
            Task.Delay(DispEngine.DisplayThreadIdleRelease + TimeSpan.FromSeconds(1))
                .ContinueWith(_ =>
                {
                    try
                    {
                        Logger.LogInformation(
                            $"After Remove DispEngine, ConnectionId: {connectionId}: GL resident {DispEngine.GlResidentNum}, live contexts {DispEngine.LiveRawContextNum}");
                    }
                    catch (Exception) { }
                },
                TaskScheduler.Default);
        }

        // 移除引擎
        public bool RemoveEngine(string connectionId)
        {
            // Per-connection state ends with the engine.
            LastInputTime.TryRemove(connectionId, out _);
            // Connection-local: the negotiated transport ends with the connection too.
            NegotiatedFrameFormat.TryRemove(connectionId, out _);
            // Tear the frame pump down first.
            if (FrameSinks.TryRemove(connectionId, out var pump))
            {
                try
                {
                    // A throwing Close is logged and does not stop the engine removal below.
                    pump.Close?.Invoke();
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Frame pump teardown failed, ConnectionId: " + connectionId);
                }
            }
            // Only the caller that wins TryRemove disposes the engine and raises EngineRemoved, so
            // concurrent removals of one id do this once; the maps above are cleared either way.
            if (EngineDictionary.TryRemove(connectionId, out var engine))
            {
                Logger.LogInformation("Removing DispEngine, ConnectionId: " + connectionId);
                try
                {
                    // Hidden before Dispose, the same order BeginShutdown and Dispose(bool) use.
                    engine.IsVisible = false;
                    engine.Dispose();

                    // 引擎释放后再释放该连接采纳的件；仍有活动的显示上下文时交由显示线程释放，否则当场释放
                    var adopted = TakeAdoptedDisplayees(connectionId);
                    // Displayees are queued to the display thread only when there is something to
                    // dispose and some raw context is still live anywhere, since LiveRawContextNum
                    // is process-wide. Example: three adopted items with LiveRawContextNum 0 give
                    // three direct Dispose calls here.
                    var channelLive = adopted.Count > 0 && DispEngine.LiveRawContextNum != 0;
                    var disposedNames = new List<string>();
                    foreach (var displayee in adopted)
                    {
                        // Only successes are named in the log; a queued disposal counts as a
                        // success once queued, before it runs.
                        if (channelLive ? QueueAdoptedDispose(connectionId, displayee) : DisposeAdoptedDisplayee(connectionId, displayee))
                        {
                            disposedNames.Add(displayee.GetType().Name);
                        }
                    }
                    var names = disposedNames.Count == 0 ? "none" : string.Join(", ", disposedNames);
                    var onThread = channelLive ? " on the display thread" : "";
                    Logger.LogInformation($"Remove DispEngine, ConnectionId: {connectionId}; adopted disposed: {disposedNames.Count} ({names}){onThread}");
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Error occurred while cleaning up DispEngine, ConnectionId: " + connectionId);
                    TakeAdoptedDisplayees(connectionId);
                }

                // 稍后记录 GL 资源与上下文数量
                LogCountsOnceSettled(connectionId);

                try
                {
                    // Raised after cleanup, so handlers find the engine already gone from
                    // EngineDictionary; handler exceptions are logged.
                    EngineRemoved?.Invoke(connectionId);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "EngineRemoved handler failed, ConnectionId: " + connectionId);
                }

                return true;
            }

            // No engine for this id, yet the frame sink and per-connection maps above have still
            // been cleared.
            return false;
        }

        // 获取引擎数量
        public int GetActiveEngineCount()
        {
            // A snapshot that concurrent creation or removal can change at once.
            return EngineDictionary.Count;
        }

        private bool disposedValue;
        /// <summary>
        /// Volatile, so the write in BeginShutdown is seen by threads reading it in
        /// GetOrCreateEngine without a lock.
        /// </summary>
        private volatile bool shuttingDown;

        protected virtual void Dispose(bool disposing)
        {
            // Runs once; disposedValue guards repeat calls, and with disposing false only the flag
            // is set.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // 清理所有DispEngine
                    foreach (var kvp in EngineDictionary)
                    {
                        try
                        {
                            kvp.Value.IsVisible = false;
                            kvp.Value.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(ex, "Error occurred while disposing DispEngine, ConnectionId: " + kvp.Key);
                        }
                    }

                    // Engines are disposed directly rather than through RemoveEngine, so
                    // EngineRemoved is not raised and the other per-connection maps are left as
                    // they are.
                    EngineDictionary.Clear();

                    // Connections the client never released own their adopted displayees
                    // until here
                    KeyValuePair<string, List<IDisposable>>[] drain;
                    lock (adoptionLock)
                    {
                        // Snapshot and clear under the lock, then dispose outside it on the
                        // calling thread, not queued to the display thread.
                        drain = adoptedDisplayees.ToArray();
                        adoptedDisplayees.Clear();
                    }
                    foreach (var item in drain)
                    {
                        foreach (var displayee in item.Value)
                        {
                            DisposeAdoptedDisplayee(item.Key, displayee);
                        }
                    }
                }

                disposedValue = true;
            }
        }

        // 添加明确的Dispose方法以支持using语句
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
