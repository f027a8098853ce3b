using Hi.MachiningProcs;
using Hi.Numerical;
using Hi.NcParsers;
using Hi.Common;
using Hi.Common.Messages;
using Microsoft.AspNetCore.SignalR;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace SyleMex_webservice.Execution
{
    /// <summary>
    /// Service to monitor PacePlayer status and broadcast updates via SignalR
    /// </summary>
    public class ExecutionStatusService : IDisposable
    {
        /// <summary>The PacePlayer is currently running (pace mode, processing)</summary>
        public const string StatusRunning = "Running";

        /// <summary>The PacePlayer is locked but not running (paused state)</summary>
        public const string StatusPaused = "Paused";

        /// <summary>The minimum interval between status line updates.</summary>
        private static readonly TimeSpan StatusLineInterval = TimeSpan.FromMilliseconds(100);

        /// <summary>Counts one run's engine messages, flushed as one summary line when it ends.</summary>
        private sealed class RunTally
        {
            /// <summary>
            /// The player's run count this tally belongs to.
            /// </summary>
            public long RunId;

            public string Project;

            /// <summary>
            /// The player was already finished when the run was claimed; this tells "ended" from
            /// "finished".
            /// </summary>
            public bool FinishedAtStart;

            /// <summary>Raised by any engine's finished hook, so the event thread can skip the one off read.</summary>
            public volatile bool Finished;

            public int NcErrors;

            public int NcWarnings;

            public int StepErrors;

            public int StepWarnings;

            public int ShellErrors;

            public int ShellWarnings;

            /// <summary>
            /// Occurrences dropped by the per id cap.
            /// </summary>
            public int Suppressed;

            /// <summary>
            /// Starts when the tally is created, so a run's time counts from its claim, not from
            /// the player's lock.
            /// </summary>
            public readonly Stopwatch Elapsed = Stopwatch.StartNew();

            /// <summary>Occurrences per engine message id, for the per run rate limit.</summary>
            public readonly ConcurrentDictionary<string, int> PerId = new();
        }

        /// <summary>The engine follow lock lives in this service instance, so a run lasts as long as this process. Unique per process start.</summary>
        public string InstanceId { get; } = Guid.NewGuid().ToString("N");

        /// <summary>Start time of this process; lets the client tell a restart apart from a run end.</summary>
        public DateTime InstanceStartedUtc { get; } = ReadProcessStartUtc();

        private static DateTime ReadProcessStartUtc()
        {
            // The Process handle is disposed; only the start time is kept.
            using var process = Process.GetCurrentProcess();
            return process.StartTime.ToUniversalTime();
        }

        /// <summary>Engine messages kept and sent with the status line, one for each line of the box. The box grows its line count for the longest one fitting its width.</summary>
        private const int StatusMessagesKept = 10;

        /// <summary>The engine messages of one status cycle, in arrival order, for the status line; each also goes to the log.</summary>
        private readonly Queue<SessionStatusMessageDto> _waitingMessages = new();

        /// <summary>The cursor moved since the last send, or none has been sent. Always set together with <see cref="_waitingCursor"/>.</summary>
        private bool _cursorWaits;

        /// <summary>No engine message was queued after the cursor's, so the cursor is sent after the messages instead of before them. Meaningless unless <see cref="_cursorWaits"/> is set.</summary>
        private bool _cursorIsNewest;

        private readonly LooseRunner _statusLineRunner;

        private readonly object _statusLineLock = new();

        /// <summary>The sentence carrier the engine has converted last, not yet sent. Written under <see cref="_statusLineLock"/>, consumed and broadcast on the runner's thread.</summary>
        private ISentenceCarrier? _waitingCursor;

        /// <summary>The project generation <see cref="_waitingCursor"/> and <see cref="_waitingMessages"/> belong to.</summary>
        private long _waitingGeneration;
        private Disp.RenderingService RenderingService { get; }
        private LocalProjectService ProjectService { get; }
        private ProxyProjectService ProxyService { get; }
        private IHubContext<ExecutionStatusHub> HubContext { get; }
        private ILogger<ExecutionStatusService> Logger { get; }

        private readonly ILogger _shellLog;
        private readonly ILogger _ncLog;
        private readonly ILogger _stepLog;
        private readonly ILogger _ncManipulationLog;

        /// <summary>Caps each message id, per run and then for the window between runs, so a message occurring for every processed article cannot flood the log on fast files.</summary>
        private const int EngineMessageCapPerRun = 20;

        /// <summary>The running run's summary state. Written by the engine event thread; the run end may come from another, so effects stay idempotent by reference. Null between runs.</summary>
        private RunTally? _run;

        /// <summary>The run the tallies above belong to, claimed atomically so only one logs its start; cleared with <see cref="_run"/>. Survives a run change that happens between two runs, which no message or event would otherwise carry.</summary>
        private long _lastRunId;

        /// <summary>A file change reset the player since this instance started. Lets the web page suppress its auto play once per player instance.</summary>
        private long resetCount;

        /// <summary>The engine tallies of the window between runs, so a fast consumer file that keeps a permanent warning running cannot grow the log; a run tallies its own.</summary>
        private RunTally _idle = new();

        public ExecutionStatusService(
            LocalProjectService projectService,
            ProxyProjectService proxyService,
            IHubContext<ExecutionStatusHub> hubContext,
            ILogger<ExecutionStatusService> logger,
            Disp.RenderingService renderingService,
            ILoggerFactory loggerFactory)
        {
            ProjectService = projectService;
            ProxyService = proxyService;
            HubContext = hubContext;
            Logger = logger;
            RenderingService = renderingService;
            _shellLog = loggerFactory.CreateLogger("Hi.Engine.Shell");
            _ncLog = loggerFactory.CreateLogger("Hi.Engine.Nc");
            _stepLog = loggerFactory.CreateLogger("Hi.Engine.Step");
            _ncManipulationLog = loggerFactory.CreateLogger("Hi.Engine.NcManipulation");
            // Starts at the player's current count, so a run already open when the service starts
            // is never claimed or summarized. It is 0 without a player.
            _lastRunId = projectService.PacePlayer?.RunCount ?? 0;
            // Each runner is created before the event that uses it is subscribed.
            _projectChangeEndRunner = new LooseRunner(logger);

            // Subscribe to MachiningProject changed events
            ProjectService.MachiningProjectChanging += OnMachiningProjectChanging;
            ProjectService.MachiningProjectChanged += OnMachiningProjectChanged;
            ProjectService.MachiningProjectPathChanged += OnMachiningProjectPathChanged;

            // Subscribe to PacePlayer events
            // Event when IsRunning changes, with running state as argument
            ProjectService.PacePlayer.IsRunningChangedEvent += OnPacePlayerRunningChanged;

            // Event when IsLocked changes, with lock state as argument
            ProjectService.PacePlayer.IsLockedChangedEvent += OnPacePlayerLockedChanged;

            ProjectService.PacePlayer.IsFinishedChangedEvent += OnPacePlayerFinishedChanged;

            // Event when the player is reset, e.g. after a NC file change
            ProjectService.PacePlayer.ResetedEvent += OnPacePlayerReseted;

            // Event when the setup equipment goes dirty on edit and clean again on save
            ProjectService.SetupEquipmentDirtyChanged += OnSetupEquipmentDirtyChanged;

            // Event when the shape data of the steps may have gone stale
            _stepPropertiesRunner = new LooseRunner(logger);
            ProjectService.StepPropertiesGenerationChanged += OnStepPropertiesGenerationChanged;

            // Event when the persisted NC result review of the open run has been (re)written or removed
            ProjectService.NcResultReviewChanged += OnNcResultReviewChanged;

            _statusLineRunner = new LooseRunner(logger) { MinInterval = StatusLineInterval };

            // Subscribe to the engine events
            ProjectService.OnSourcedActEntry += OnSourcedActEntry;
            ProjectService.OnShellMessageAdded += OnShellStatusMessage;
            ProjectService.NcDiagnosticProgress.MessageAdded += OnNcStatusMessage;
            ProjectService.StepDiagnosticProgress.MessageAdded += OnStepStatusMessage;
            ProjectService.NcManipulationDiagnosticProgress.MessageAdded += OnNcManipulationMessage;
        }

        /// <summary>Claims a new run the first time an engine message or a status read finds the player locked while no run is open, so the start is logged even when the finish event is skipped.</summary>
        private RunTally? EnsureRun()
        {
            var player = ProjectService.PacePlayer;
            var run = Volatile.Read(ref _run);

            if (run != null)
            {
                // The open run stays current while its player is locked on the same run count. It
                // also stays when the player is gone or unlocked, because only the parameterless
                // EndRun closes it then. A locked player with another count means a new run began
                // with no unlock in between, so the old run is summarized before the new one is
                // claimed.
                if (player == null || !player.IsLocked || run.RunId == player.RunCount)
                {
                    return run;
                }

                EndRun(run, player);
            }

            // The player identifies a run by its count, so a run state that kept one may have kept no tally, and a fresh player starts one of zero a restarted run would reuse; the unclaimed counts since identify the runs caught this way.
            if (player == null || !player.IsLocked)
            {
                return null;
            }

            var runId = player.RunCount;

            // Either this count was claimed already, or it was the player's count when the service
            // started. A start is therefore never logged twice.
            if (runId == Interlocked.Read(ref _lastRunId))
            {
                return null;
            }

            var created = new RunTally { RunId = runId, Project = ProxyService.RelativeProjectPath, FinishedAtStart = player.IsFinished };
            // Only the thread that swaps null for its tally claims the run. A thread that loses
            // the race returns the winner's tally and logs nothing.
            var claimed = Interlocked.CompareExchange(ref _run, created, null);

            if (claimed != null)
            {
                return claimed;
            }

            // Only the winner records the count, and only after the claim. A caller passing the
            // count check in between still loses the exchange above.
            Interlocked.Exchange(ref _lastRunId, runId);

            // The window since the previous run tallies only while no run does, so a run never opens with another's messages in its summary; take them unless a message landed meanwhile.
            var idleTally = Interlocked.Exchange(ref _idle, new RunTally());

            if (idleTally.Suppressed > 0)
            {
                Logger.LogInformation("{Suppressed} repeated engine message(s) outside a run were not logged", idleTally.Suppressed);
            }

            Logger.LogInformation("Run {RunId} started: {Project}", created.RunId, created.Project);
            return created;
        }

        /// <summary>Logs one engine message, rate limited per run and then for the window between runs, and tallies it into the open run's summary line; messages a file change re-reports keep their id.</summary>
        private void LogEngineMessage(ILogger log, string channel, IMessage m, string anchor)
        {
            // Only warnings and errors are logged, tallied or able to open a run; every other
            // severity returns here.
            var severity = m.GetSeverity();
            if (severity != Severity.WARNING && severity != Severity.ERROR)
            {
                return;
            }

            var error = severity == Severity.ERROR;
            var run = EnsureRun();

            if (run != null)
            {
                switch (channel)
                {
                    case "nc":
                        // Interlocked, because the summary may be read on another thread than the
                        // one tallying.
                        if (error) Interlocked.Increment(ref run.NcErrors); else Interlocked.Increment(ref run.NcWarnings);
                        break;

                    case "step":
                        if (error) Interlocked.Increment(ref run.StepErrors); else Interlocked.Increment(ref run.StepWarnings);
                        break;

                    default:
                        if (error) Interlocked.Increment(ref run.ShellErrors); else Interlocked.Increment(ref run.ShellWarnings);
                        break;
                }
            }

            // Counts go to the open run's tally, or to the window between runs when no run is
            // open.
            var window = run ?? Volatile.Read(ref _idle);
            // The key joins the channel and the message id, falling back to the notification text
            // when the id is null, so messages without an id are capped per distinct text.
            var counterKey = channel + "|" + (m.GetId() ?? m.GetNotification());

            // AddOrUpdate returns the count after this occurrence. With a cap of 20, the first 20
            // of an id are logged and each later one only raises Suppressed; 25 occurrences in one
            // run log 20 and report 5.
            if (window.PerId.AddOrUpdate(counterKey, 1, (_, count) => count + 1) > EngineMessageCapPerRun)
            {
                Interlocked.Increment(ref window.Suppressed);
                return;
            }

            // The detail is attached as the exception only when it is one. The id is logged as "-"
            // when absent.
            log.Log(
                error ? LogLevel.Error : LogLevel.Warning,
                exception: m.GetDetail() as Exception,
                "{Id} {Anchor} {Message}",
                m.GetId() ?? "-",
                anchor,
                m.GetNotification());
        }

        private void OnNcManipulationMessage(int index, NcDiagnostic d)
        {
            // Tallied and rate limited under the "nc" channel. Manipulation messages therefore add
            // to the NC counts and share the per id cap with NC diagnostics of the same id.
            LogEngineMessage(_ncManipulationLog, "nc", d,
                d.SentenceIndex >= 0 ? $"Sn {d.SentenceIndex}" : "-");
        }

        /// <summary>Ends the summarized run once the session is gone and no play owns the player, including when the player ends unlocked and its finish event is skipped.</summary>
        private void EndRun()
        {
            var run = Volatile.Read(ref _run);

            if (run == null)
            {
                return;
            }

            var player = ProjectService.PacePlayer;

            // The same run still holds the player locked, so this call leaves it open.
            if (player != null && player.IsLocked && run.RunId == player.RunCount)
            {
                return;
            }

            EndRun(run, player);

            // A new open has outlived this end, so claim its run now: no engine message follows to do it.
            if (player != null && player.IsLocked)
            {
                EnsureRun();
            }
        }

        /// <summary>Logs the run's length and engine message counts; idempotent per run by reference, so the finish, lock and session events may all reach it.</summary>
        private void EndRun(RunTally run, PacePlayer? player)
        {
            // Only the caller that swaps this tally out of _run logs it. Every other arrival for
            // the same run returns here.
            if (Interlocked.CompareExchange(ref _run, null, run) != run)
            {
                return;
            }

            // Counts as finished when the finish event marked this run, or when a player that was
            // not finished at the claim is finished now. A run claimed on an already finished
            // player cannot show its finish through the player's state, so without the event it
            // counts as ended; any other run without a finish counts as stopped. Example:
            // FinishedAtStart false, Finished false and player.IsFinished true give "finished".
            var outcome = !run.Finished
                && (run.FinishedAtStart || player?.IsFinished != true) ? run.FinishedAtStart ? "ended" : "stopped" : "finished";

            // Zero when no strip exists.
            var steps = ProjectService.ClStrip?.StripPosesCount ?? 0;
            var engineErrors = run.NcErrors + run.StepErrors + run.ShellErrors;

            // Logged as a warning when any channel reported an error, otherwise as information.
            Logger.Log(
                engineErrors > 0 ? LogLevel.Warning : LogLevel.Information,
                "Run {RunId} {Outcome} after {Seconds:0.0} s: {Project}, {Steps} steps; errors NC {NcErrors} / step {StepErrors} / shell {ShellErrors}; warnings NC {NcWarnings} / step {StepWarnings} / shell {ShellWarnings}; {Suppressed} repeated message(s) not logged",
                run.RunId,
                outcome,
                run.Elapsed.Elapsed.TotalSeconds,
                run.Project,
                steps,
                run.NcErrors,
                run.StepErrors,
                run.ShellErrors,
                run.NcWarnings,
                run.StepWarnings,
                run.ShellWarnings,
                run.Suppressed);
        }

        /// <summary>Queues a broadcast of the current state; used by event handlers that must not block.</summary>
        private void FireBroadcast() => Observe(BroadcastStatusUpdateAsync());

        /// <summary>Logs a broadcast failure instead of leaving the task's exception unobserved.</summary>
        private void Observe(Task send) => send.ContinueWith(
            t => Logger.LogWarning(t.Exception?.GetBaseException(), "Execution status broadcast failed"),
            TaskContinuationOptions.OnlyOnFaulted);

        #region Status line

        /// <summary>Records the newest sentence carrier for the status line: every converted sentence moves the cursor, and the engine stopping on no-op text sentences shows as its advance. Runs on the engine event thread.</summary>
        private void OnSourcedActEntry(SourcedActEntry? entry)
        {
            lock (_statusLineLock)
            {
                DropWaitingOfAnotherProject();
                // A null entry gives a null cursor, which is still sent, with SentenceIndex -1.
                _waitingCursor = entry?.SentenceSource;
                // Both are set together; the cursor stays newest until a message follows it.
                _cursorWaits = _cursorIsNewest = true;
            }

            _statusLineRunner.TryRun(SendStatusLine);
        }

        private void OnShellStatusMessage(int index, IMessage m)
        {
            LogEngineMessage(_shellLog, "shell", m, "-");
            var (templateId, args) = SessionSinkDtoMapper.Template(m);
            PushStatusMessage(new SessionStatusMessageDto(
                "shell", m.GetSeverity().ToString(), m.GetNotification(), "", m.GetId(), templateId, args));
        }

        private void OnNcStatusMessage(int index, NcDiagnostic d)
        {
            // The log anchor is "-" without a sentence, while the DTO below uses an empty
            // location.
            LogEngineMessage(_ncLog, "nc", d,
                d.SentenceIndex >= 0 ? $"Sn {d.SentenceIndex}" : "-");
            var (templateId, args) = SessionSinkDtoMapper.Template(d);
            PushStatusMessage(new SessionStatusMessageDto(
                "nc", d.GetSeverity().ToString(), d.GetNotification(),
                d.SentenceIndex >= 0 ? $"Sn {d.SentenceIndex}" : "", d.GetId(), templateId, args));
        }

        private void OnStepStatusMessage(int index, StepDiagnostic d)
        {
            // -1 when the diagnostic has no sentence carrier.
            var sn = ((ISentenceIndexed?)d.SentenceCarrier)?.SentenceIndex ?? -1;
            LogEngineMessage(_stepLog, "step", d,
                sn >= 0 ? $"S{d.StepIndex} Sn {sn}" : $"S{d.StepIndex}");
            var (templateId, args) = SessionSinkDtoMapper.Template(d);
            PushStatusMessage(new SessionStatusMessageDto(
                "step", d.GetSeverity().ToString(), d.GetNotification(),
                sn >= 0 ? $"S{d.StepIndex} · Sn {sn}" : $"S{d.StepIndex}",
                d.GetId(), templateId, args));
        }

        private void PushStatusMessage(SessionStatusMessageDto dto)
        {
            lock (_statusLineLock)
            {
                DropWaitingOfAnotherProject();

                // At most StatusMessagesKept messages wait per cycle, and the oldest is dropped. A
                // burst of 15 between two sends delivers only the last 10; the log entries were
                // written before this and are unaffected.
                if (_waitingMessages.Count >= StatusMessagesKept)
                {
                    _waitingMessages.Dequeue();
                }

                _waitingMessages.Enqueue(dto);
                // A message after the cursor means the cursor now precedes at least one message,
                // and SendStatusLine then sends it first.
                _cursorIsNewest = false;
            }

            _statusLineRunner.TryRun(SendStatusLine);
        }

        /// <summary>Drops what waits for an engine of the project that is gone and marks the project current; the waiters are the shared receiver's properties, so a message or cursor from the previous project would otherwise reach the new project's run.</summary>
        private void DropWaitingOfAnotherProject()
        {
            var current = ProjectService.ProjectGeneration;

            // Every caller holds _statusLineLock here, which guards _waitingGeneration along with
            // the other waiters.
            if (current == _waitingGeneration)
            {
                return;
            }

            _waitingGeneration = current;
            _waitingCursor = null;
            _cursorWaits = _cursorIsNewest = false;
            _waitingMessages.Clear();
        }

        /// <summary>Sends the messages of the cycle and the newest cursor, all under the hub context so the grid converts once for the pair and a page already running the project applies the messages itself instead of restarting its run.</summary>
        private void SendStatusLine(CancellationToken ct)
        {
            long generation;

            void Send(string method, object dto)
            {
                // Skip what was converted for a project that has since been exchanged, so no page opens a run on another generation's id.
                if (ProjectService.ProjectGeneration == generation)
                {
                    // Awaited synchronously, so the cursor and the messages reach the hub in the
                    // order sent below.
                    HubContext.Clients.All.SendAsync(method, dto, ct).GetAwaiter().GetResult();
                }
            }

            ISentenceCarrier? cursor;
            bool waits, isNewest;
            SessionStatusMessageDto[] messages;

            // The snapshot is copied and cleared under the lock, then sent outside it. Engine
            // handlers queuing the next cycle wait only for the copy, not for the network.
            lock (_statusLineLock)
            {
                DropWaitingOfAnotherProject();
                generation = _waitingGeneration;
                cursor = _waitingCursor;
                waits = _cursorWaits;
                isNewest = _cursorIsNewest;
                messages = _waitingMessages.ToArray();
                _waitingCursor = null;
                _cursorWaits = _cursorIsNewest = false;
                _waitingMessages.Clear();
            }

            // A cursor that messages followed goes before them, the newest one after them, so the page sees them in arrival order.
            if (waits && !isNewest)
            {
                Send("SessionCursor", BuildCursorDto(cursor));
            }

            foreach (var message in messages)
            {
                Send("SessionStatusMessage", message);
            }

            if (waits && isNewest)
            {
                Send("SessionCursor", BuildCursorDto(cursor));
            }
        }

        /// <summary>Builds the current-position DTO of the running run: its sentence, that sentence's 1-based line in its NC file, the NC file name and path, line and NC file indices of that position.</summary>
        private static SessionCursorDto BuildCursorDto(ISentenceCarrier? src)
        {
            var fileLine = src?.GetSentence()?.FirstIndexedFileLine;
            return new SessionCursorDto(
                SentenceIndex: src?.SentenceIndex ?? -1,
                Block: fileLine?.Line,
                FilePath: fileLine?.FilePath,
                LineNumber: fileLine is null ? 0 : fileLine.LineIndex + 1,
                FileIndex: fileLine?.FileIndex ?? -1);
        }
        #endregion

        private void OnMachiningProjectChanging(MachiningProject project, string projectPath)
        {
            // The flag and the snapshot are set under the broadcast lock, so no broadcast sees one
            // without the other.
            lock (_broadcastLock)
            {
                _projectChanging = true;
                // Deliberately the last waiters cycle's result: the project falls back to Ready when the session is gone, so the first waiters cycle for the new project must not be confused with a running play.
                try
                {
                    _statusBeforeProjectChange = GetCurrentStatus();
                }
                catch (Exception ex)
                {
                    // The exchange itself is the operation: it must not fail because a merely informational snapshot did.
                    _statusBeforeProjectChange = null;
                    Logger.LogWarning(ex, "The status before the project change could not be taken");
                }
            }

            // The watcher polls on its own runner, so this event thread returns at once.
            _projectChangeEndRunner.TryRun(WaitForProjectChangeEnd);
        }

        private void OnMachiningProjectChanged(MachiningProject project, string projectPath)
        {
            Logger.LogDebug("Machining project changed to: {Path}", projectPath);
            Observe(BroadcastStatus(StatusSend.ProjectChanged));
        }

        private void OnMachiningProjectPathChanged(MachiningProject project, string projectPath)
        {
            Logger.LogDebug("Machining project saved under: {Path}", projectPath);
            FireBroadcast();
        }

        private void OnPacePlayerRunningChanged(bool isRunning)
        {
            Logger.LogDebug($"PacePlayer running state changed: {isRunning}");

            // Running players hand their frames over without waiting for readback; idle ones are synchronized straight afterwards.
            RenderingService.SetPlaybackThrottle(ProjectService.PacePlayer?.IsRunning ?? isRunning);

            FireBroadcast();
        }

        private void OnPacePlayerLockedChanged(bool isLocked)
        {
            Logger.LogDebug($"PacePlayer locked state changed: {isLocked}");

            if (isLocked)
            {
                EnsureRun();
            }
            else
            {
                EndRun();
            }

            FireBroadcast();
        }

        private void OnPacePlayerFinishedChanged(bool isFinished)
        {
            Logger.LogDebug($"PacePlayer finished state changed: {isFinished}");

            if (isFinished)
            {
                // Only an open run takes the mark. A finish while no run is open is not recorded,
                // and the run's outcome then rests on the player's state at its end.
                var run = Volatile.Read(ref _run);

                if (run != null)
                {
                    run.Finished = true;
                }
            }

            FireBroadcast();
        }

        private void OnPacePlayerReseted()
        {
            Logger.LogDebug("PacePlayer has been reset");
            // Interlocked, because GetCurrentStatus reads it from other threads.
            Interlocked.Increment(ref resetCount);

            FireBroadcast();
        }

        private void OnSetupEquipmentDirtyChanged(bool dirty)
        {
            Logger.LogDebug("Setup equipment dirty: {Dirty}", dirty);
            FireBroadcast();
        }

        private void OnStepPropertiesGenerationChanged(long generation)
        {
            // May be raised off the event thread, so the change is broadcast on this service's dedicated runner thread.
            _stepPropertiesRunner.TryRun(_ => BroadcastStatusUpdateAsync().GetAwaiter().GetResult());
        }

        private readonly LooseRunner _stepPropertiesRunner;

        private void OnNcResultReviewChanged() => FireBroadcast();

        public ExecutionStatusInfo GetCurrentStatus()
        {
            var project = ProjectService.MachiningProject;
            var hasProject = project != null;
            string status = "NoProject";

            // Determine execution status based on PacePlayer state
            var pacePlayer = ProjectService?.PacePlayer;
            // Running ranks over Paused (locked), Paused over Finished, and Ready is the rest.
            // NoProject remains when either the project or the player is missing.
            if (hasProject && pacePlayer != null)
            {
                if (pacePlayer.IsRunning)
                {
                    status = StatusRunning;
                }
                else if (pacePlayer.IsLocked)
                {
                    status = StatusPaused;
                }
                else if (pacePlayer.IsFinished)
                {
                    status = "Finished";
                }
                else
                {
                    status = "Ready";
                }
            }

            return new ExecutionStatusInfo
            {
                HasProject = hasProject,
                ProjectPath = ProxyService.RelativeProjectPath,
                ExecutionStatus = status,
                RunId = pacePlayer?.RunCount ?? 0,
                InstanceId = InstanceId,
                InstanceStartedUtc = InstanceStartedUtc,
                ResetCount = Interlocked.Read(ref resetCount),
                ProjectGeneration = ProjectService.ProjectGeneration,
                HasSession = ProjectService.MachiningSession != null,
                SetupEquipmentDirty = ProjectService.IsSetupEquipmentDirty,
                StepPropertiesGeneration = ProjectService.StepPropertiesGeneration,
                Review = ReviewStatusOf(ProjectService.NcResultReview, project),
                Timestamp = DateTime.UtcNow
            };
        }

        private static NcResultReviewStatusInfo? ReviewStatusOf(NcResultReview? review, MachiningProject? project)
        {
            if (review == null)
            {
                return null;
            }

            var meta = review.Meta;
            return new NcResultReviewStatusInfo
            {
                Directory = NcResultFolders.ToProjectRelative(review.Directory, project?.BaseDirectory),
                NcName = meta.NcName ?? "",
                CreatedUtc = meta.CreatedUtc,
                StepCount = review.StepCount,
                PositionCount = review.PositionCount,
                PieceCount = review.PieceCount,
                IsFinalized = meta.Finalized,
                PlayCompleted = meta.PlayCompleted,
                WctState = review.WctState.ToString(),
                WctColoured = review.WctColoured,
                LuggageState = review.LuggageState.ToString(),
                StripOffset = review.StripOffset
            };
        }

        #region SignalR Broadcasting
        // Guards the external statuses against a project change: the project is top-level and changes only outside a run, but a SignalR server can log into the response path a forwarded message that queues a broadcast, which would otherwise reach the station after the project change event: the new generation with a vanished session, or back to Ready from a still-stale player.

        private readonly object _broadcastLock = new();
        private readonly LooseRunner _projectChangeEndRunner;

        /// <summary>How often the wait for a vanishing host checks its join point: up to this long longer after the event thread's join point than when the host is already down.</summary>
        private const int ProjectChangeEndPollMs = 20;

        /// <summary>A project change is in flight: its broadcasts are dropped while the vanishing host may still change the statuses. Set and cleared under <see cref="_broadcastLock"/>; a reader may rely on a later observation of a false value covering that change, which holds since the flag is set before the host begins its change.</summary>
        private bool _projectChanging;

        /// <summary>The statuses before the project change, the page's last waiters cycle's result; held while the watcher waits for the host to vanish, then briefly the dropped broadcast's result, and at last told after the exchange, else the project stops where it was at once.</summary>
        private ExecutionStatusInfo? _statusBeforeProjectChange;

        /// <summary>A broadcast was dropped: the state dies unsent during the project change if another event is owed, since no later trigger may reach it while the host waits.</summary>
        private bool _statusOwed;

        /// <summary>
        /// Event is a plain broadcast, held during a project change. ProjectChanged ends the hold
        /// and always sends. Owed sends only while a held broadcast is still owed.
        /// </summary>
        private enum StatusSend { Event, ProjectChanged, Owed }

        /// <summary>Waits until the watcher may speak about the project change, holding the one told when this cycle started.</summary>
        private void WaitForProjectChangeEnd(CancellationToken cancellationToken)
        {
            var left = false;

            do
            {
                lock (_broadcastLock)
                {
                    // Checked under the lock because the check itself may clear the flags and mark
                    // the state owed.
                    left = !IsStatusHeldForProjectChange();
                }
            }
            while (!left && !cancellationToken.WaitHandle.WaitOne(ProjectChangeEndPollMs));

            if (left)
            {
                // Sends the state held back during the change, unless a later broadcast has already sent it.
                Observe(BroadcastStatus(StatusSend.Owed));
            }
        }

        /// <remarks>The flag is checked again only while the host is its catcher: the project path commits before the host begins tearing down and no event precedes the last commit step, so the service may miss the window; the host resets the flag as its catcher, and the check between that reset and the host going is the short case a broadcast runs into as plain.</remarks>
        private bool IsStatusHeldForProjectChange()
        {
            if (!_projectChanging)
            {
                return false;
            }

            // The hold stays while the host teardown runs. Its end is found by the next check, not
            // by an event.
            if (ProjectService.IsHostTeardownInFlight)
            {
                return true;
            }

            // The first check after the teardown lifts the hold and drops the snapshot.
            _projectChanging = false;
            _statusBeforeProjectChange = null;

            // Such a dropped blocking server message may have moved the player to a state nothing sends while the host waits, so the state is owed after the end.
            _statusOwed = true;
            return false;
        }

        /// <summary>Broadcast the current execution status to all connected clients</summary>
        public Task BroadcastStatusUpdateAsync() => BroadcastStatus(StatusSend.Event);

        private Task BroadcastStatus(StatusSend send)
        {
            try
            {
                lock (_broadcastLock)
                {
                    // The changed event ends any hold itself and always sends, even while the
                    // watcher still polls. The owed send that follows then finds nothing owed and
                    // returns.
                    if (send == StatusSend.ProjectChanged)
                    {
                        // Deliberately not held: the broadcast of a completed exchange goes out right behind it.
                        _projectChanging = false;
                        _statusBeforeProjectChange = null;
                    }
                    else if (send == StatusSend.Owed && !_statusOwed)
                    {
                        // Another event's broadcast ran past this owed one.
                        return Task.CompletedTask;
                    }
                    else if (IsStatusHeldForProjectChange())
                    {
                        _statusOwed = true;
                        return Task.CompletedTask;
                    }

                    // Any send that goes out settles the debt, so a later owed send does not
                    // repeat it.
                    _statusOwed = false;

                    var status = GetCurrentStatus();
                    Logger.LogDebug("Broadcasting status update: " + status.ExecutionStatus);
                    // SendAsync is started under the lock, so sends begin in the order the
                    // broadcasts took the lock.
                    return HubContext.Clients.All.SendAsync("ExecutionStatusUpdated", status);
                }
            }
            catch (Exception ex)
            {
                // Returned rather than thrown, so every caller's error path observes it.
                return Task.FromException(ex);
            }
        }

        public Task SendStatusToCallerAsync(IClientProxy caller)
        {
            try
            {
                lock (_broadcastLock)
                {
                    var status = (ExecutionStatusInfo?)null;

                    if (IsStatusHeldForProjectChange())
                    {
                        // The caller's answer does not settle the debt, so all clients still get
                        // the state once the hold lifts.
                        _statusOwed = true;

                        // The state the exchange will end on, so the caller runs against the exchanged project instead of waiting on the one before it.
                        status = _statusBeforeProjectChange;
                    }

                    return caller.SendAsync("ExecutionStatusUpdated", status ?? GetCurrentStatus());
                }
            }
            catch (Exception ex)
            {
                // Returned rather than thrown, so the caller's task carries the failure.
                return Task.FromException(ex);
            }
        }

        #endregion

        #region IDispose

        private bool _disposedValue;

        /// <summary>
        /// The flag makes a second Dispose a no-op.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Unsubscribe from events
                    ProjectService.MachiningProjectChanging -= OnMachiningProjectChanging;
                    ProjectService.MachiningProjectChanged -= OnMachiningProjectChanged;
                    // Each runner is disposed after the handlers that feed it are unsubscribed.
                    _projectChangeEndRunner.Dispose();
                    ProjectService.MachiningProjectPathChanged -= OnMachiningProjectPathChanged;
                    ProjectService.PacePlayer.IsRunningChangedEvent -= OnPacePlayerRunningChanged;
                    ProjectService.PacePlayer.IsLockedChangedEvent -= OnPacePlayerLockedChanged;
                    ProjectService.PacePlayer.IsFinishedChangedEvent -= OnPacePlayerFinishedChanged;
                    ProjectService.PacePlayer.ResetedEvent -= OnPacePlayerReseted;
                    ProjectService.SetupEquipmentDirtyChanged -= OnSetupEquipmentDirtyChanged;

                    ProjectService.StepPropertiesGenerationChanged -= OnStepPropertiesGenerationChanged;
                    ProjectService.NcResultReviewChanged -= OnNcResultReviewChanged;
                    _stepPropertiesRunner.Dispose();

                    // Unsubscribe from the engine events
                    ProjectService.OnSourcedActEntry -= OnSourcedActEntry;
                    ProjectService.OnShellMessageAdded -= OnShellStatusMessage;
                    ProjectService.NcDiagnosticProgress.MessageAdded -= OnNcStatusMessage;
                    ProjectService.StepDiagnosticProgress.MessageAdded -= OnStepStatusMessage;
                    ProjectService.NcManipulationDiagnosticProgress.MessageAdded -= OnNcManipulationMessage;
                    _statusLineRunner.Dispose();
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }

    /// <summary>
    /// Payload for execution status updates via SignalR
    /// </summary>
    public class ExecutionStatusInfo
    {
        public bool HasProject { get; set; }
        public required string ProjectPath { get; set; }
        /// <summary>
        /// One of "NoProject", "Ready", "Running", "Paused" or "Finished".
        /// </summary>
        public required string ExecutionStatus { get; set; }

        /// <summary>Run count of the current PacePlayer; monotonic across resets, so clients can drop updates of an older run that arrive late.</summary>
        public long RunId { get; set; }

        /// <summary>Identity of the engine instance, see <see cref="ExecutionStatusService.InstanceId"/>.</summary>
        public string? InstanceId { get; set; }

        /// <summary>Process start of the engine instance, see <see cref="ExecutionStatusService.InstanceStartedUtc"/>.</summary>
        public DateTime InstanceStartedUtc { get; set; }

        /// <summary>Number of player resets since the engine instance started.</summary>
        public long ResetCount { get; set; }

        /// <summary>Cross player identity of the loaded project generation, so a client can tell a swap that lands on the same run count from the same run, and 0 while no project is loaded.</summary>
        public long ProjectGeneration { get; set; }

        /// <summary>A simulation session is currently created for the loaded project; distinguishes a closed player from one whose session is going away while its presentation is already gone.</summary>
        public bool HasSession { get; set; }

        /// <summary>The setup equipment has been edited since the last save; derived in core, so the web client drives its title prefix and its save button from this one state.</summary>
        public bool SetupEquipmentDirty { get; set; }

        /// <summary>Generation of the step properties, advanced on each (re)run of the shape generation (once per project generation, on load, on NC file changes, and after the setting changes between plays); 0 while no step properties exist.</summary>
        public long StepPropertiesGeneration { get; set; }

        /// <summary>An open NC result review recording, identifying which recording the steps of each run belong to; null while none is open.</summary>
        public NcResultReviewStatusInfo? Review { get; set; }

        /// <summary>
        /// UTC time at which the status was built.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }

    /// <summary>Identity of an open NC result review recording on the engine host; mirrors <see cref="NcResultReview"/>'s public surface.</summary>
    public class NcResultReviewStatusInfo
    {
        /// <summary>
        /// Relative to the project's base directory.
        /// </summary>
        public string? Directory { get; set; }
        public string? NcName { get; set; }
        public DateTime CreatedUtc { get; set; }
        public int StepCount { get; set; }
        public int PositionCount { get; set; }
        public int PieceCount { get; set; }
        public bool IsFinalized { get; set; }
        public bool? PlayCompleted { get; set; }

        /// <summary>The work-coordinate reconstruction state of the current data as its name; the boolean below marks the Coloured state, so a client need not carry the state's list of names.</summary>
        public string? WctState { get; set; }

        public bool WctColoured { get; set; }

        /// <summary>The left station luggage state of the current data as its name.</summary>
        public string? LuggageState { get; set; }
        public int StripOffset { get; set; }
    }
}
