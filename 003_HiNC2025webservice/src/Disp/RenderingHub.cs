/*
 * Streams a server-side 3D view to a browser over SignalR and forwards the browser's mouse, wheel,
 * key, touch, resize and view commands to a per-connection DispEngine. InitializeCanvasCore parses
 * the client's format list and builds a FrameSession. It registers the session's OnAck and Close
 * with RenderingService.FrameSinks and subscribes OnFrameReady to the engine. Each rendered frame
 * is copied into a pooled buffer and kept as the one pending frame, newest replacing older. Pump
 * then encodes it as JPEG, PNG or gzip and sends it, with frameGate guarding all shared session
 * state. With acks, each sent frame stays in an outstanding list until AckFrame or a timeout frees
 * its slot. The camera matrix is kept per connection in SketchViewCache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Hi.Disp;
using Hi.Geom;
using Hi.Native;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using SkiaSharp;

namespace SyleMex_webservice.Disp;

public class RenderingHub : Hub
{
    /// <summary>
    /// JPEG quality used when the client asks for jpeg but not png.
    /// </summary>
    private const int LegacyJpegQuality = 85;
    /// <summary>
    /// PNG encoder settings for the lossless path: every row filter is tried and zlib level 6 is
    /// used.
    /// </summary>
    private static readonly SKPngEncoderOptions LosslessPngOptions = new SKPngEncoderOptions(SKPngEncoderFilterFlags.AllFilters, 6);
    /// <summary>
    /// Upper bound for AckTimeoutFor, so even very large frames free their slot within ten seconds.
    /// </summary>
    private static readonly TimeSpan MaxAckTimeout = TimeSpan.FromSeconds(10);

    public RenderingService RenderingService { get; }
    public ILogger<RenderingHub> Logger { get; }
    /// <summary>
    /// Static, so it is shared by every hub instance. SignalR creates a hub per invocation, so
    /// per-connection state cannot live in instance fields. Input handlers write the engine's view
    /// here after each change, InitializeCanvasCore restores from it, and OnDisconnectedAsync
    /// removes the entry.
    /// </summary>
    private static System.Collections.Concurrent.ConcurrentDictionary<string, mat4d_t> SketchViewCache { get; } = new();

    public RenderingHub(RenderingService renderingService, ILogger<RenderingHub> logger)
    {
        RenderingService = renderingService;
        Logger = logger;
    }

    /// <summary>
    /// Legacy entry point: "gzip" contains no "jpeg" token, so the client gets gzip-compressed RGBA
    /// frames with no acks and no pins.
    /// </summary>
    public Task InitializeCanvas(int width, int height)
    {
        return InitializeCanvasCore(width, height, "gzip");
    }

    /// <summary>
    /// imageFormat is a comma-separated token list such as "jpeg,png,ack,pins".
    /// </summary>
    public Task InitializeCanvasV2(int width, int height, string imageFormat)
    {
        return InitializeCanvasCore(width, height, imageFormat);
    }

    /// <summary>
    /// How many acked-but-unconfirmed frames may be in flight. While the user is interacting, only
    /// one is allowed, so the newest frame goes out as soon as the previous one is confirmed
    /// instead of queueing behind stale ones.
    /// </summary>
    private static int MaxOutstanding(bool interactive)
    {
        return interactive ? 1 : 2;
    }

    /// <summary>
    /// Allows 3 s plus 1 s per 30,000 encoded bytes, capped by MaxAckTimeout. For example, 60,000
    /// bytes gives 5 s, while 300,000 bytes would give 13 s and is cut to 10 s.
    /// </summary>
    private static TimeSpan AckTimeoutFor(int encodedBytes)
    {
        TimeSpan timeout = TimeSpan.FromSeconds(3d + encodedBytes / 30000d);
        return timeout > MaxAckTimeout ? MaxAckTimeout : timeout;
    }

    private async Task InitializeCanvasCore(int width, int height, string imageFormat)
    {
        var session = new FrameSession();
        // Tokens are matched exactly and case-sensitively, so "jpeg, ack" does not enable acks
        // because of the leading space. Each option depends on the previous one: png and ack need
        // jpeg, and pins needs ack. For example, "png,ack" turns everything off and falls back to
        // gzip.
        string[] formats = (imageFormat ?? "").Split(',');
        session.useJpeg = formats.AsSpan().Contains("jpeg");
        session.losslessPng = session.useJpeg && formats.AsSpan().Contains("png");
        session.useAck = session.useJpeg && formats.AsSpan().Contains("ack");
        session.usePins = session.useAck && formats.AsSpan().Contains("pins");
        session.connectionId = Context.ConnectionId;

        // The format entry doubles as a per-connection "initialized" flag, so a second call on the
        // same connection stops here before touching the engine.
        if (!RenderingService.NegotiatedFrameFormat.TryAdd(session.connectionId, session.useJpeg ? "jpeg" : "gzip"))
        {
            Logger.LogWarning("InitializeCanvas called twice on a live connection, ignored - ConnectionId: " + session.connectionId);
            return;
        }

        Logger.LogInformation($"InitializeCanvas called - ConnectionId: {session.connectionId}, Width: {width}, Height: {height}, Format: {imageFormat ?? "(null)"}");

        DispEngine engine = RenderingService.GetOrCreateEngine(session.connectionId);
        // Both failure branches remove the format entry again, so a later InitializeCanvas call on
        // this connection is not rejected as a duplicate.
        if (engine == null && RenderingService.IsShuttingDown)
        {
            RenderingService.NegotiatedFrameFormat.TryRemove(session.connectionId, out _);
            Logger.LogInformation("InitializeCanvas refused: the service is shutting down - ConnectionId: " + session.connectionId);
            return;
        }
        if (engine == null)
        {
            RenderingService.NegotiatedFrameFormat.TryRemove(session.connectionId, out _);
            Display3DUnavailableInfo info = Display3DUnavailableInfo.OfThisHost();
            Logger.LogWarning("InitializeCanvas refused: no usable OpenGL on this host (renderer {Renderer}, version {Version}) - ConnectionId: {ConnectionId}",
                info.Renderer ?? "unknown", info.Version ?? "unknown", session.connectionId);
            // Tells the client why no frames will arrive, including the host's OpenGL renderer and
            // version.
            await Clients.Caller.SendAsync("Display3DUnavailable", info);
            return;
        }

        Logger.LogDebug("Engine created/retrieved - ConnectionId: " + session.connectionId);
        // The engine is started before the session is set up and before FrameReady is subscribed,
        // so frames it renders before the subscription are not delivered.
        engine.Start(width, height);
        Logger.LogDebug($"Engine started with size {width}x{height} - ConnectionId: {session.connectionId}");

        session.logger = Logger;
        session.frameCount = 0;
        session.renderingService = RenderingService;
        session.frameGate = new object();
        session.pendingRgba = null;
        session.pendingW = 0;
        session.pendingH = 0;
        session.sendInFlight = false;
        session.pendingPins = null;
        session.lastSentFrameId = -1;
        session.lastSentPinsKey = null;
        session.statPinsOnly = 0;
        session.outstanding = new List<OutstandingFrame>(2);
        session.closed = false;
        session.valveWarned = false;
        session.statAcks = 0;
        session.statValves = 0;
        session.statAckMs = 0d;
        session.statAckMaxMs = 0d;
        // HI_RENDER_HUB_STATS sets after how many encoded frames a statistics line is logged. A
        // missing or non-numeric value yields 0, which turns statistics and encode timing off.
        session.hubStatsPeriod = int.TryParse(Environment.GetEnvironmentVariable("HI_RENDER_HUB_STATS"), out int period) ? period : 0;
        session.statFrames = 0;
        session.statEncodeMs = 0d;
        session.statBytes = 0;
        session.statRawBytes = 0;
        session.freeRgba = new Stack<byte[]>();
        session.compressDst = new MemoryStream();
        // A delegate is cached once so OnAck can queue Pump on the thread pool without allocating
        // a new delegate for each ack.
        session.pumpOnThreadPool = session.PumpCallback;
        // AckFrame and RenderingService reach this session only through this sink. Ack routes
        // frame acknowledgements to OnAck, and Close shuts the session down.
        session.renderingService.FrameSinks[session.connectionId] = new RenderingService.FrameSink
        {
            Ack = session.OnAck,
            Close = session.Close,
        };

        // If the connection was aborted, or its format entry disappeared while the engine was
        // starting, the engine is removed and FrameReady is never hooked up.
        if (Context.ConnectionAborted.IsCancellationRequested || !session.renderingService.NegotiatedFrameFormat.ContainsKey(session.connectionId))
        {
            session.renderingService.RemoveEngine(session.connectionId);
            Logger.LogDebug("Connection closed during canvas initialization - ConnectionId: " + session.connectionId);
            return;
        }

        unsafe { engine.FrameReady += session.OnFrameReady; }

        // A view already stored for this connection wins. Otherwise the home view is applied and
        // stored, so the cache always holds a value after initialization.
        if (SketchViewCache.TryGetValue(session.connectionId, out mat4d_t cachedView))
        {
            engine.SketchView = cachedView;
        }
        else
        {
            engine.SetViewToHomeView();
            SketchViewCache[session.connectionId] = engine.SketchView;
        }
        Logger.LogDebug("View initialized - ConnectionId: " + session.connectionId);

        engine.IsVisible = true;
        Logger.LogDebug("Engine visibility set to true - ConnectionId: " + session.connectionId);

        await Clients.Caller.SendAsync("CanvasInitialized", session.connectionId);
        Logger.LogDebug("Canvas initialized for session: " + session.connectionId);
    }

    /// <summary>
    /// Mouse coordinates are truncated to whole pixels. Only moves with a button held count as
    /// interactive and drive the drag transform, which maps engine button 0 to the left and 2 to
    /// the right button. Plain hover moves still update LastInputTime, which feeds
    /// FrameSession.IsInteractive.
    /// </summary>
    public Task HandleMouseMove(double x, double y, int buttonMask)
    {
        string connectionId = Context.ConnectionId;
        RenderingService.LastInputTime[connectionId] = DateTime.UtcNow;
        if (buttonMask > 0)
            RenderingService.BoostEngineToInteractive(connectionId);
        DispEngine engine = RenderingService.GetOrCreateEngine(connectionId);
        if (engine == null)
            return Task.CompletedTask;
        Vec2i position = new Vec2i((int)x, (int)y);
        engine.MouseMove(position.x, position.y);
        if (buttonMask > 0)
        {
            engine.MouseDragTransform(position.x, position.y, new mouse_button_table__transform_view_by_mouse_drag_t
            {
                LEFT_BUTTON = 0,
                RIGHT_BUTTON = 2,
            });
            // Only drags can change the camera here, so the view is cached only in that branch.
            SketchViewCache[connectionId] = engine.SketchView;
        }
        return Task.CompletedTask;
    }

    public Task HandleMouseLeave()
    {
        // Uses GetEngine with a null check, so with no engine for the connection this handler does
        // nothing.
        RenderingService.GetEngine(Context.ConnectionId)?.MouseLeave();
        return Task.CompletedTask;
    }

    public Task HandleMouseDown(double x, double y, int button)
    {
        string connectionId = Context.ConnectionId;
        Logger.LogDebug($"HandleMouseDown - ConnectionId: {connectionId}, X: {x}, Y: {y}, Button: {button}");
        RenderingService.LastInputTime[connectionId] = DateTime.UtcNow;
        // A button press counts as input, so it refreshes LastInputTime and boosts the engine to
        // interactive before the press is forwarded.
        RenderingService.BoostEngineToInteractive(connectionId);
        DispEngine engine = RenderingService.GetOrCreateEngine(connectionId);
        if (engine == null)
            return Task.CompletedTask;
        // The pointer position is forwarded first so the engine sees the press at the correct
        // place.
        engine.MouseMove((int)x, (int)y);
        engine.MouseButtonDown(button);
        return Task.CompletedTask;
    }

    public Task HandleMouseUp(double x, double y, int button)
    {
        string connectionId = Context.ConnectionId;
        Logger.LogDebug($"HandleMouseUp - ConnectionId: {connectionId}, X: {x}, Y: {y}, Button: {button}");
        DispEngine engine = RenderingService.GetOrCreateEngine(connectionId);
        if (engine == null)
            return Task.CompletedTask;
        engine.MouseButtonUp(button);
        return Task.CompletedTask;
    }

    /// <summary>
    /// browserBrand must not be null, since ToLowerInvariant is called on it.
    /// </summary>
    public Task HandleMouseWheel(double x, double y, double deltaX, double deltaY, string browserBrand = "chrome")
    {
        string connectionId = Context.ConnectionId;
        Logger.LogDebug($"HandleMouseWheel - ConnectionId: {connectionId}, X: {x}, Y: {y}, DeltaX: {deltaX}, DeltaY: {deltaY}, Browser: {browserBrand}");
        RenderingService.LastInputTime[connectionId] = DateTime.UtcNow;
        RenderingService.BoostEngineToInteractive(connectionId);
        DispEngine engine = RenderingService.GetOrCreateEngine(connectionId);
        if (engine == null)
            return Task.CompletedTask;
        double scaling = GetWheelScaling(browserBrand);
        // Y is negated for both calls, and each call gets its own scaled value. Chrome with deltaY
        // = 50 gives 50 × 0.01 = 0.5, truncated to 0 for MouseWheel, but the transform still
        // receives -(0.5 × 1000) = -500 and zooms. Firefox with deltaY = 3 gives -3 and -3000.
        engine.MouseWheel((int)(deltaX * scaling), -(int)(deltaY * scaling));
        engine.MouseWheelTransform((int)(deltaX * scaling * 1000d), -(int)(deltaY * scaling * 1000d), 0.0001);
        SketchViewCache[connectionId] = engine.SketchView;
        return Task.CompletedTask;
    }

    public Task HandleResize(int width, int height)
    {
        string connectionId = Context.ConnectionId;
        RenderingService.LastInputTime[connectionId] = DateTime.UtcNow;
        DispEngine engine = RenderingService.GetOrCreateEngine(connectionId);
        if (engine == null)
            return Task.CompletedTask;
        // The engine's cache is cleared before resizing.
        engine.ClearCache();
        engine.Resize(width, height);
        return Task.CompletedTask;
    }

    public Task HandleVisibilityChange(string visibilityState)
    {
        string connectionId = Context.ConnectionId;
        Logger.LogDebug("HandleVisibilityChange - ConnectionId: " + connectionId + ", State: " + visibilityState);
        DispEngine engine = RenderingService.GetOrCreateEngine(connectionId);
        if (engine == null)
            return Task.CompletedTask;
        // Any state other than exactly "visible", for example "hidden", marks the engine
        // invisible.
        engine.IsVisible = visibilityState == "visible";
        return Task.CompletedTask;
    }

    public Task SetView(string viewType)
    {
        string connectionId = Context.ConnectionId;
        Logger.LogDebug("SetView called - ConnectionId: " + connectionId + ", ViewType: " + viewType);
        DispEngine engine = RenderingService.GetOrCreateEngine(connectionId);
        if (engine == null)
            return Task.CompletedTask;
        // viewType must not be null. The opposite views are built by turning the base view around:
        // back from front, left from right and bottom from top.
        switch (viewType.ToLowerInvariant())
        {
            case "front":
                engine.SetViewToFrontView();
                break;
            case "back":
                engine.SetViewToFrontView();
                engine.TurnBackView();
                break;
            case "left":
                engine.SetViewToRightView();
                engine.TurnBackView();
                break;
            case "right":
                engine.SetViewToRightView();
                break;
            case "top":
                engine.SetViewToTopView();
                break;
            case "bottom":
                engine.SetViewToTopView();
                engine.TurnBackView();
                break;
            case "isometric":
                engine.SetViewToIsometricView();
                break;
            case "home":
                engine.SetViewToHomeView();
                break;
            default:
                Logger.LogWarning("Unknown view type: " + viewType + " - ConnectionId: " + connectionId);
                break;
        }
        // Runs for unknown view types too, where it stores the unchanged current view.
        SketchViewCache[connectionId] = engine.SketchView;
        return Task.CompletedTask;
    }

    public Task HandleKeyDown(string key, string code, bool ctrlKey, bool shiftKey, bool altKey)
    {
        string connectionId = Context.ConnectionId;
        Logger.LogDebug($"HandleKeyDown - ConnectionId: {connectionId}, Key: {key}, Code: {code}, Ctrl: {ctrlKey}, Shift: {shiftKey}, Alt: {altKey}");
        RenderingService.LastInputTime[connectionId] = DateTime.UtcNow;
        RenderingService.BoostEngineToInteractive(connectionId);
        DispEngine engine = RenderingService.GetOrCreateEngine(connectionId);
        if (engine == null)
            return Task.CompletedTask;
        engine.KeyDown(key);
        // The table gives the browser KeyboardEvent.key names that the engine's key-driven view
        // transform reacts to. Other keys still reach KeyDown.
        engine.KeyDownTransform(key, new key_table__transform_view_by_key_pressing_t
        {
            HOME = "Home",
            PAGE_UP = "PageUp",
            PAGE_DOWN = "PageDown",
            F1 = "F1",
            F2 = "F2",
            F3 = "F3",
            F4 = "F4",
            SHIFT = "Shift",
            ARROW_LEFT = "ArrowLeft",
            ARROW_RIGHT = "ArrowRight",
            ARROW_DOWN = "ArrowDown",
            ARROW_UP = "ArrowUp",
        });
        // The view is cached after every key press, whether or not the key moved the camera.
        SketchViewCache[connectionId] = engine.SketchView;
        return Task.CompletedTask;
    }

    public Task HandleKeyUp(string key, string code, bool ctrlKey, bool shiftKey, bool altKey)
    {
        string connectionId = Context.ConnectionId;
        Logger.LogDebug($"HandleKeyUp - ConnectionId: {connectionId}, Key: {key}, Code: {code}, Ctrl: {ctrlKey}, Shift: {shiftKey}, Alt: {altKey}");
        DispEngine engine = RenderingService.GetOrCreateEngine(connectionId);
        if (engine == null)
            return Task.CompletedTask;
        engine.KeyUp(key);
        return Task.CompletedTask;
    }

    public Task HandleTouchDown(int pointerId, double x, double y)
    {
        string connectionId = Context.ConnectionId;
        Logger.LogDebug($"HandleTouchDown - ConnectionId: {connectionId}, PointerId: {pointerId}, X: {x}, Y: {y}");
        DispEngine engine = RenderingService.GetOrCreateEngine(connectionId);
        if (engine == null)
            return Task.CompletedTask;
        engine.TouchDown(pointerId, (int)x, (int)y);
        return Task.CompletedTask;
    }

    public Task HandleTouchMove(int pointerId, double x, double y)
    {
        string connectionId = Context.ConnectionId;
        DispEngine engine = RenderingService.GetOrCreateEngine(connectionId);
        if (engine == null)
            return Task.CompletedTask;
        engine.TouchMove(pointerId, (int)x, (int)y);
        return Task.CompletedTask;
    }

    public Task HandleTouchUp(int pointerId)
    {
        string connectionId = Context.ConnectionId;
        Logger.LogDebug($"HandleTouchUp - ConnectionId: {connectionId}, PointerId: {pointerId}");
        DispEngine engine = RenderingService.GetOrCreateEngine(connectionId);
        if (engine == null)
            return Task.CompletedTask;
        engine.TouchUp(pointerId);
        return Task.CompletedTask;
    }

    public Task Translate(double deltaX, double deltaY)
    {
        string connectionId = Context.ConnectionId;
        Logger.LogDebug($"Translate - ConnectionId: {connectionId}, DeltaX: {deltaX}, DeltaY: {deltaY}");
        DispEngine engine = RenderingService.GetOrCreateEngine(connectionId);
        if (engine == null)
            return Task.CompletedTask;
        engine.Translate(deltaX, deltaY);
        SketchViewCache[connectionId] = engine.SketchView;
        return Task.CompletedTask;
    }

    public Task Rotate(double deltaX, double deltaY)
    {
        string connectionId = Context.ConnectionId;
        Logger.LogDebug($"Rotate - ConnectionId: {connectionId}, DeltaX: {deltaX}, DeltaY: {deltaY}");
        DispEngine engine = RenderingService.GetOrCreateEngine(connectionId);
        if (engine == null)
            return Task.CompletedTask;
        engine.Rotate(deltaX, deltaY);
        SketchViewCache[connectionId] = engine.SketchView;
        return Task.CompletedTask;
    }

    public Task RotateWithoutHeightAdjustment(double deltaX, double deltaY)
    {
        string connectionId = Context.ConnectionId;
        Logger.LogDebug($"RotateWithoutHeightAdjustment - ConnectionId: {connectionId}, DeltaX: {deltaX}, DeltaY: {deltaY}");
        DispEngine engine = RenderingService.GetOrCreateEngine(connectionId);
        if (engine == null)
            return Task.CompletedTask;
        engine.RotateWithoutHeightAdjustment(deltaX, deltaY);
        SketchViewCache[connectionId] = engine.SketchView;
        return Task.CompletedTask;
    }

    public Task ClearCache()
    {
        string connectionId = Context.ConnectionId;
        Logger.LogDebug("ClearCache - ConnectionId: " + connectionId);
        DispEngine engine = RenderingService.GetOrCreateEngine(connectionId);
        if (engine == null)
            return Task.CompletedTask;
        engine.ClearCache();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Frame ids come from the client. Ids that were never sent, or were already released, find no
    /// matching frame in OnAck and are ignored.
    /// </summary>
    public Task AckFrame(long frameId)
    {
        if (RenderingService.FrameSinks.TryGetValue(Context.ConnectionId, out RenderingService.FrameSink sink))
            sink.Ack?.Invoke(frameId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Renders a BMP of the requested size through a temporary file and returns its bytes. It
    /// returns null when there is no engine or the snapshot fails.
    /// </summary>
    public Task<byte[]> Snapshot(int width, int height)
    {
        string connectionId = Context.ConnectionId;
        Logger.LogDebug($"Snapshot - ConnectionId: {connectionId}, Width: {width}, Height: {height}");
        DispEngine engine = RenderingService.GetOrCreateEngine(connectionId);
        if (engine == null)
            return Task.FromResult<byte[]>(null);
        // GetTempFileName creates an empty file. Only its name is reused with a .bmp extension, so
        // the placeholder is deleted before the engine writes to the new path.
        string tempFile = Path.GetTempFileName();
        string path = Path.ChangeExtension(tempFile, ".bmp");
        File.Delete(tempFile);
        try
        {
            engine.Snapshot(path, width, height);
            byte[] bytes = File.ReadAllBytes(path);
            File.Delete(path);
            return Task.FromResult(bytes);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Snapshot failed - ConnectionId: " + connectionId);
            // Cleanup is best effort. A failed delete is swallowed so the caller still gets null
            // instead of a second exception.
            if (File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                }
                catch
                {
                }
            }
            return Task.FromResult<byte[]>(null);
        }
    }

    /// <summary>
    /// Firefox deltas are passed through unscaled. Every other brand, known or not, is scaled by
    /// 0.01.
    /// </summary>
    private double GetWheelScaling(string browserBrand)
    {
        switch (browserBrand.ToLowerInvariant())
        {
            case "firefox":
                return 1d;
            case "chrome":
            case "edge":
            case "safari":
            default:
                return 0.01;
        }
    }

    public override async Task OnDisconnectedAsync(Exception exception)
    {
        string connectionId = Context.ConnectionId;
        // Dropping the cached view and the engine ties both lifetimes to the SignalR connection.
        SketchViewCache.TryRemove(connectionId, out _);
        RenderingService.RemoveEngine(connectionId);
        if (exception != null)
            Logger.LogWarning(exception, "RenderingHub connection {Id} dropped", connectionId);
        else
            Logger.LogDebug("Client disconnected: {Id}", connectionId);
        await base.OnDisconnectedAsync(exception);
    }

    /// <summary>
    /// Builds one compact row per pin, in the order name, x, y, depth, flags as int, pick id, plus
    /// the frame serial and size the pins belong to.
    /// </summary>
    internal static object BuildPinsPayload(FramePins pins)
    {
        object[][] rows = new object[pins.Pins.Count][];
        for (int i = 0; i < rows.Length; i++)
        {
            PinRecord pin = pins.Pins[i];
            rows[i] = new object[] { pin.Name, FiniteOrZero(pin.X), FiniteOrZero(pin.Y), FiniteOrZero(pin.Depth), (int)pin.Flags, pin.PickID };
        }
        return new { pins.FrameSerial, pins.Width, pins.Height, Pins = rows };
    }

    /// <summary>
    /// Replaces NaN and infinities with 0 so only finite numbers reach the serialized payload.
    /// </summary>
    internal static double FiniteOrZero(double v)
    {
        return double.IsFinite(v) ? v : 0d;
    }

    /// <summary>
    /// Builds a change key for pins, used to skip pins-only messages that would repeat the last one
    /// sent. Fields are separated by NUL characters so adjacent names cannot run together.
    /// Coordinates are added only for visible pins and are rounded to 0.1 px and depth to 4
    /// decimals. Movement of hidden pins, or jitter below that rounding, therefore leaves the key
    /// unchanged.
    /// </summary>
    internal static string BuildPinsKey(FramePins pins)
    {
        var builder = new StringBuilder(64 + pins.Pins.Count * 48);
        builder.Append(pins.Width).Append('x').Append(pins.Height);
        foreach (PinRecord pin in pins.Pins)
        {
            builder.Append('\0').Append(pin.Name).Append('\0').Append((int)pin.Flags).Append('\0').Append(pin.PickID).Append('\0');
            if (pin.IsVisible)
                builder.Append(FormattableString.Invariant($"{pin.X:F1},{pin.Y:F1},{pin.Depth:F4}"));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Bookkeeping for one acked message, image or pins-only, from the moment it is queued to send
    /// until its slot is released.
    /// </summary>
    private sealed class OutstandingFrame
    {
        public long Id;
        public int Bytes;
        /// <summary>
        /// Stopwatch timestamp taken before the send, used for the ack-latency statistics.
        /// </summary>
        public long SentAt;
        /// <summary>
        /// A slot is released only once both SendCompleted and Acked hold, or the timeout fires,
        /// whichever release path comes last or first.
        /// </summary>
        public bool SendCompleted;
        public bool Acked;
        /// <summary>
        /// Cancels the ack timeout. It exists only after the send completed without an ack.
        /// </summary>
        public CancellationTokenSource Valve;
    }

    /// <summary>
    /// Per-connection frame pipeline state. Every mutable field read by more than one callback is
    /// touched under frameGate, because engine callbacks, send continuations, acks and timers run
    /// on different threads.
    /// </summary>
    private sealed class FrameSession
    {
        public RenderingService renderingService;
        public string connectionId;
        public bool useAck;
        public object frameGate;
        public bool closed;
        /// <summary>
        /// True from the moment Pump takes a frame until OnSendCompleted, or an error path, clears
        /// it. This keeps at most one encode or send running per connection.
        /// </summary>
        public bool sendInFlight;
        /// <summary>
        /// Newest frame not yet sent. A newer frame replaces it and returns the old buffer to
        /// freeRgba, so intermediate frames are dropped.
        /// </summary>
        public byte[] pendingRgba;
        public bool usePins;
        public FramePins pendingPins;
        /// <summary>
        /// Server id of the last image sent with pins. It stays -1 until the first one, and
        /// pins-only messages are held back until then because they refer to this id.
        /// </summary>
        public long lastSentFrameId;
        public List<OutstandingFrame> outstanding;
        public int pendingW;
        public int pendingH;
        public bool losslessPng;
        public int hubStatsPeriod;
        public bool useJpeg;
        public MemoryStream compressDst;
        public Stack<byte[]> freeRgba;
        public int frameCount;
        public ILogger<RenderingHub> logger;
        public long statFrames;
        public double statEncodeMs;
        public long statBytes;
        public long statRawBytes;
        public long statAcks;
        public double statAckMs;
        public double statAckMaxMs;
        public long statValves;
        public long statPinsOnly;
        public string lastSentPinsKey;
        public bool valveWarned;
        public WaitCallback pumpOnThreadPool;

        /// <summary>
        /// When the connection has no LastInputTime entry, lastInput is DateTime's default value,
        /// so the connection counts as idle.
        /// </summary>
        private bool IsInteractive()
        {
            renderingService.LastInputTime.TryGetValue(connectionId, out DateTime lastInput);
            return DateTime.UtcNow - lastInput < TimeSpan.FromSeconds(1);
        }

        /// <summary>
        /// Moves the pending frame to the client if nothing is in flight and an outstanding slot is
        /// free. Every completion, ack, timeout release and new frame calls it again, so a frame
        /// skipped here is picked up later. Without acks the limit is int.MaxValue, and
        /// sendInFlight alone paces sending.
        /// </summary>
        private unsafe void Pump()
        {
            byte[] rgba;
            int width;
            int height;
            FramePins pins;
            int maxOutstanding = useAck ? MaxOutstanding(IsInteractive()) : int.MaxValue;
            lock (frameGate)
            {
                if (closed || sendInFlight)
                    return;
                // No image is pending, and a pins-only update is either not enabled, not pending,
                // or has no sent image to refer to.
                if (pendingRgba == null && (!usePins || pendingPins == null || lastSentFrameId < 0))
                    return;
                if (outstanding.Count >= maxOutstanding)
                    return;
                rgba = pendingRgba;
                width = pendingW;
                height = pendingH;
                pins = pendingPins;
                pendingRgba = null;
                pendingPins = null;
                // Both pending slots are emptied under the lock, so a frame arriving during
                // encoding becomes the next pending frame instead of being lost or sent twice.
                sendInFlight = true;
            }

            // sendInFlight stays set here. SendPinsOnly is responsible for clearing it on every
            // path.
            if (rgba == null)
            {
                SendPinsOnly(pins);
                return;
            }

            bool recycled = false;
            try
            {
                byte[] encoded;
                string format = losslessPng ? "png" : "jpeg";
                int rawLength = rgba.Length;
                Stopwatch watch = hubStatsPeriod > 0 ? Stopwatch.StartNew() : null;
                if (useJpeg)
                {
                    // The pixmap wraps the pinned array directly as BGRA with rows of width × 4
                    // bytes, so the pin must last until encoding finishes.
                    fixed (byte* ptr = rgba)
                    {
                        using var pixmap = new SKPixmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque), (IntPtr)ptr, width * 4);
                        using var stream = new SKDynamicMemoryWStream();
                        bool ok = losslessPng
                            ? pixmap.Encode(stream, LosslessPngOptions)
                            : pixmap.Encode(stream, new SKJpegEncoderOptions(LegacyJpegQuality, SKJpegEncoderDownsample.Downsample444, SKJpegEncoderAlphaOption.Ignore));
                        if (!ok)
                            throw new InvalidOperationException($"Skia {format} encode failed ({width}x{height})");
                        using SKData data = stream.DetachAsData();
                        encoded = data.ToArray();
                    }
                }
                else
                {
                    // The gzip output stream is reused across frames. It is emptied first and left
                    // open by GZipStream, and disposing the GZipStream flushes the final block
                    // before ToArray copies the result.
                    compressDst.SetLength(0);
                    using (var gzip = new GZipStream(compressDst, CompressionLevel.Optimal, true))
                    {
                        gzip.Write(rgba, 0, rgba.Length);
                    }
                    encoded = compressDst.ToArray();
                }

                // The raw buffer is no longer needed once encoded, so it goes back to the pool.
                // recycled stops the catch block from pushing it a second time.
                lock (frameGate)
                {
                    freeRgba.Push(rgba);
                }
                recycled = true;

                if (frameCount <= 5)
                {
                    // Example: a 1920×1080 frame is 8,294,400 raw bytes. 414,720 encoded bytes
                    // would be logged as 5.0% of original.
                    float ratio = (float)encoded.Length / rawLength * 100f;
                    logger.LogDebug($"Compressed ({(useJpeg ? format : "gzip")}): {encoded.Length} bytes ({ratio:F1}% of original)");
                }

                if (hubStatsPeriod > 0)
                {
                    statFrames++;
                    statEncodeMs += watch.Elapsed.TotalMilliseconds;
                    statBytes += encoded.Length;
                    statRawBytes += rawLength;
                    if (statFrames >= hubStatsPeriod)
                    {
                        string ackStats;
                        // The ack counters are also updated by OnAck on other threads, so they are
                        // read and reset under the lock.
                        lock (frameGate)
                        {
                            ackStats = !useAck
                                ? ""
                                : $" acks={statAcks} avg_ack_ms={(statAcks > 0 ? statAckMs / statAcks : 0d):F1} max_ack_ms={statAckMaxMs:F1} valves={statValves} outstanding={outstanding.Count}";
                            statAcks = 0;
                            statAckMs = 0d;
                            statAckMaxMs = 0d;
                            statValves = 0;
                        }
                        logger.LogInformation($"HI_RENDER_HUB_STATS conn={connectionId} frames={statFrames} avg_encode_ms={statEncodeMs / statFrames:F2} avg_bytes={statBytes / statFrames} raw_bytes={statRawBytes / statFrames} pins_only={statPinsOnly}{ackStats}");
                        statFrames = 0;
                        statEncodeMs = 0d;
                        statBytes = 0;
                        statRawBytes = 0;
                        statPinsOnly = 0;
                    }
                }

                OutstandingFrame tracked = null;
                if (useAck)
                {
                    // The frame is added to outstanding before the send starts, so an ack that
                    // races ahead of the send continuation still finds it. OnAck then only marks
                    // it Acked, and OnSendCompleted removes it.
                    tracked = new OutstandingFrame
                    {
                        Id = RenderingService.NextFrameId(),
                        Bytes = encoded.Length,
                        SentAt = Stopwatch.GetTimestamp(),
                    };
                    lock (frameGate)
                    {
                        outstanding.Add(tracked);
                    }
                }

                object pinsPayload = null;
                if (usePins && tracked != null)
                {
                    pinsPayload = BuildPinsPayload(pins);
                    lock (frameGate)
                    {
                        // Pins-only updates sent later refer to this frame id, and compare their
                        // key against these pins.
                        lastSentFrameId = tracked.Id;
                        lastSentPinsKey = BuildPinsKey(pins);
                    }
                }

                Task send = useJpeg
                    ? renderingService.SendEncodedImageToClient(connectionId, format, encoded, width, height, tracked?.Id, pinsPayload)
                    : renderingService.SendImageToClient(connectionId, encoded, rawLength, width, height);
                // The continuation runs whether the send succeeded or faulted, so sendInFlight is
                // always cleared and the next frame pumped.
                send.ContinueWith(t => OnSendCompleted(t, tracked));
            }
            catch (Exception ex)
            {
                lock (frameGate)
                {
                    sendInFlight = false;
                    if (!recycled)
                        freeRgba.Push(rgba);
                }
                logger.LogError(ex, "影格壓縮/傳送錯誤 - ConnectionId: " + connectionId);
            }
        }

        /// <summary>
        /// Ends one send. An untracked or already-acked frame, or any frame after Close, is
        /// finished here. A frame still waiting for its ack gets a timeout valve, so a lost ack
        /// cannot block the connection's slot forever.
        /// </summary>
        private void OnSendCompleted(Task t, OutstandingFrame tracked)
        {
            if (t.IsFaulted)
                logger.LogError("Failed to send frame: " + t.Exception?.GetBaseException().Message + " - ConnectionId: " + connectionId);

            bool startValve = false;
            CancellationToken token = default;
            lock (frameGate)
            {
                sendInFlight = false;
                if (tracked != null)
                {
                    tracked.SendCompleted = true;
                    if (tracked.Acked || closed)
                    {
                        outstanding.Remove(tracked);
                    }
                    else
                    {
                        tracked.Valve = new CancellationTokenSource();
                        token = tracked.Valve.Token;
                        startValve = true;
                    }
                }
            }
            if (startValve)
                _ = ReleaseAfterAckTimeout(tracked, token);
            // Pump runs synchronously on the continuation thread to send whatever arrived
            // meanwhile.
            Pump();
        }

        /// <summary>
        /// Sends pin positions without a new image when the pixels did not change. The message
        /// refers to lastSentFrameId for the image and carries its own tracked id for the ack.
        /// </summary>
        private void SendPinsOnly(FramePins pins)
        {
            OutstandingFrame tracked = null;
            try
            {
                string pinsKey = pins != null ? BuildPinsKey(pins) : null;
                long frameId;
                bool skip;
                lock (frameGate)
                {
                    frameId = lastSentFrameId;
                    // Skipped when nothing differs from the last pins sent. Pump is still called
                    // because an image may have become pending while this call held sendInFlight.
                    skip = closed || pins == null || frameId < 0 || pinsKey == lastSentPinsKey;
                    if (skip)
                        sendInFlight = false;
                }
                if (skip)
                {
                    Pump();
                    return;
                }

                object pinsPayload = BuildPinsPayload(pins);
                tracked = new OutstandingFrame
                {
                    Id = RenderingService.NextFrameId(),
                    Bytes = 64 + pins.Pins.Count * 64,
                    SentAt = Stopwatch.GetTimestamp(),
                };
                lock (frameGate)
                {
                    outstanding.Add(tracked);
                    lastSentPinsKey = pinsKey;
                    statPinsOnly++;
                }
                OutstandingFrame sent = tracked;
                renderingService.SendPinsToClient(connectionId, frameId, pinsPayload, tracked.Id)
                    .ContinueWith(t => OnSendCompleted(t, sent));
            }
            catch (Exception ex)
            {
                lock (frameGate)
                {
                    sendInFlight = false;
                    if (tracked != null)
                        outstanding.Remove(tracked);
                }
                logger.LogError(ex, "pins-only send failed - ConnectionId: " + connectionId);
                Pump();
            }
        }

        /// <summary>
        /// Waits the size-based timeout after a send completed without an ack. Cancellation means
        /// an ack arrived or the session closed. If the frame is still outstanding afterwards, its
        /// slot is freed, counted as a valve and, the first time on this connection, logged.
        /// </summary>
        private async Task ReleaseAfterAckTimeout(OutstandingFrame frame, CancellationToken token)
        {
            TimeSpan timeout = AckTimeoutFor(frame.Bytes);
            try
            {
                await Task.Delay(timeout, token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            bool released;
            bool warn = false;
            lock (frameGate)
            {
                released = !closed && outstanding.Remove(frame);
                if (released)
                {
                    statValves++;
                    if (!valveWarned)
                    {
                        valveWarned = true;
                        warn = true;
                    }
                }
            }
            if (!released)
                return;
            frame.Valve.Dispose();
            if (warn)
                logger.LogWarning($"Frame {frame.Id} ({frame.Bytes} bytes) unacknowledged {timeout.TotalSeconds:F1} s after its send completed; releasing the slot (logged once per connection) - ConnectionId: {connectionId}");
            Pump();
        }

        /// <summary>
        /// WaitCallback adapter used by OnAck to run Pump on the thread pool.
        /// </summary>
        public void PumpCallback(object state)
        {
            Pump();
        }

        /// <summary>
        /// Marks the matching outstanding frame acked and records latency when stats are on. Only a
        /// frame whose send already completed is removed here. Its timeout is cancelled outside the
        /// lock, and the next Pump is queued to the thread pool so the AckFrame call does not wait
        /// for an encode.
        /// </summary>
        public void OnAck(long frameId)
        {
            bool released = false;
            CancellationTokenSource valve = null;
            lock (frameGate)
            {
                if (closed)
                    return;
                for (int i = 0; i < outstanding.Count; i++)
                {
                    OutstandingFrame frame = outstanding[i];
                    if (frame.Id != frameId)
                        continue;
                    frame.Acked = true;
                    if (hubStatsPeriod > 0)
                    {
                        double ackMs = Stopwatch.GetElapsedTime(frame.SentAt).TotalMilliseconds;
                        statAcks++;
                        statAckMs += ackMs;
                        if (ackMs > statAckMaxMs)
                            statAckMaxMs = ackMs;
                    }
                    if (frame.SendCompleted)
                    {
                        outstanding.RemoveAt(i);
                        valve = frame.Valve;
                        released = true;
                    }
                    break;
                }
            }
            if (valve != null)
            {
                valve.Cancel();
                valve.Dispose();
            }
            if (released)
                ThreadPool.UnsafeQueueUserWorkItem(pumpOnThreadPool, null);
        }

        /// <summary>
        /// After closed is set, Pump, OnFrameReady, OnAck and the timeout all stop acting. Pending
        /// frames and the buffer pool are dropped, and outstanding timers are cancelled outside the
        /// lock.
        /// </summary>
        public void Close()
        {
            List<OutstandingFrame> frames;
            lock (frameGate)
            {
                closed = true;
                frames = new List<OutstandingFrame>(outstanding);
                outstanding.Clear();
                pendingRgba = null;
                pendingPins = null;
                freeRgba.Clear();
            }
            foreach (OutstandingFrame frame in frames)
            {
                frame.Valve?.Cancel();
                frame.Valve?.Dispose();
            }
        }

        /// <summary>
        /// Engine callback for each rendered frame. The pixel pointer is only read during this
        /// call, so the pixels are copied into a managed buffer before Pump runs.
        /// </summary>
        public unsafe void OnFrameReady(byte* bgra, int w, int h, FramePins pins)
        {
            if (bgra == null)
                return;

            // Unchanged pixels only matter for pins. They are queued only if an image is pending
            // or an image with pins was already sent.
            if (!pins.PixelsChanged)
            {
                if (!usePins)
                    return;
                bool queued;
                lock (frameGate)
                {
                    queued = !closed && (pendingRgba != null || lastSentFrameId >= 0);
                    if (queued)
                        pendingPins = pins;
                }
                if (queued)
                    Pump();
                return;
            }

            frameCount++;
            if (frameCount == 1)
                logger.LogInformation($"Frame {frameCount} rendered - Size: {w}x{h}, ConnectionId: {connectionId}");
            else if (frameCount <= 5)
                logger.LogDebug($"Frame {frameCount} rendered - Size: {w}x{h}, ConnectionId: {connectionId}");

            if (w <= 0 || h <= 0)
            {
                logger.LogWarning($"Invalid image size: {w}x{h} - ConnectionId: {connectionId}");
                return;
            }

            try
            {
                int pixelCount = w * h;
                int byteCount = pixelCount * 4;
                byte[] buffer = null;
                lock (frameGate)
                {
                    if (closed)
                        return;
                    // Pooled buffers of the wrong size, left over from before a resize, are popped
                    // and discarded until one fits.
                    while (freeRgba.Count > 0)
                    {
                        byte[] candidate = freeRgba.Pop();
                        if (candidate.Length == byteCount)
                        {
                            buffer = candidate;
                            break;
                        }
                    }
                }
                if (buffer == null)
                    buffer = new byte[byteCount];

                fixed (byte* dst = buffer)
                {
                    if (useJpeg)
                    {
                        // The JPEG/PNG path keeps the engine's BGRA byte order, because Skia is
                        // told the data is Bgra8888.
                        Buffer.MemoryCopy(bgra, dst, byteCount, byteCount);
                    }
                    else
                    {
                        uint* src = (uint*)bgra;
                        uint* target = (uint*)dst;
                        for (int i = 0; i < pixelCount; i++)
                        {
                            uint pixel = src[i];
                            // Swaps byte 0 and byte 2 of each little-endian pixel to turn BGRA
                            // into RGBA. Bytes B=11 G=22 R=33 A=44 read as 0x44332211 become
                            // 0x44112233, which is stored as 33 22 11 44, that is R G B A.
                            target[i] = (pixel & 0xFF00FF00u) | ((pixel & 0x00FF0000u) >> 16) | ((pixel & 0x000000FFu) << 16);
                        }
                    }
                }

                lock (frameGate)
                {
                    // An older unsent frame is dropped in favour of this one, and its buffer
                    // returns to the pool.
                    if (pendingRgba != null)
                        freeRgba.Push(pendingRgba);
                    pendingRgba = buffer;
                    pendingW = w;
                    pendingH = h;
                    pendingPins = usePins ? pins : null;
                }
                Pump();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "渲染回調錯誤 - ConnectionId: " + connectionId);
            }
        }
    }
}
