/*
 * Relays cutter-location strip and project events to SignalR clients. The constructor attaches
 * handlers to the strip, the act runner and the project service. Each handler passes a send to one
 * of six LooseRunner instances, and the delegate blocks on SendAsync inside that runner.
 * Display-range and Updated messages carry a full GetSnapshot built when the delegate runs.
 * Physics ranges and step clicks are collected under locks and drained by the runner delegate.
 * Dispose detaches the same handlers and then disposes the runners.
 */
using Hi.CutterLocations;
using Hi.CutterLocations.ClStrips;
using Hi.Common;
using Hi.Disp;
using Hi.MachiningProcs;
using Hi.MachiningSteps;
using Microsoft.AspNetCore.SignalR;
using SyleMex_webservice.Disp;

namespace SyleMex_webservice.Execution;

public sealed class ClStripBroadcastService : IDisposable {
	/// <summary>
	/// Minimum intervals for the display-range and Updated runners; the other four runners keep
	/// LooseRunner's default.
	/// </summary>
	private static readonly TimeSpan DispRangeInterval = TimeSpan.FromMilliseconds( 50 );
	private static readonly TimeSpan UpdatedInterval = TimeSpan.FromMilliseconds( 100 );
	private readonly LocalProjectService _projectService;
	private readonly IHubContext<ClStripHub> _hub;
	private readonly RenderingService _renderingService;
	private readonly ILogger<ClStripBroadcastService> _logger;
	private readonly LooseRunner _dispRangeRunner;
	private readonly LooseRunner _posSelectedRunner;
	private readonly LooseRunner _posEnteredRunner;
	private readonly LooseRunner _updatedRunner;
	private readonly LooseRunner _physicsRecomputedRunner;
	private readonly LooseRunner _stepClickedRunner;
	private long _physicsRevision;
	private readonly object _recomputedGate = new();
	/// <summary>
	/// These sentinels mark an empty merged range: the first reported bounds win Math.Min and
	/// Math.Max against them, and each drain resets the fields to these values.
	/// </summary>
	private int _recomputedBegin = int.MaxValue;
	private int _recomputedEnd = int.MinValue;
	private readonly object _clickedGate = new();
	/// <summary>
	/// Holds the latest clicked step per engine, keyed by reference identity so separate DispEngine
	/// instances never merge even if they compare equal; each drain replaces the whole dictionary.
	/// </summary>
	private Dictionary<DispEngine, int> _clickedPending = new( ReferenceEqualityComparer.Instance );
	private volatile bool _disposed;

	public ClStripBroadcastService(
		LocalProjectService projectService,
		IHubContext<ClStripHub> hub,
		RenderingService renderingService,
		ILogger<ClStripBroadcastService> logger ) {
		this._projectService = projectService;
		this._hub = hub;
		this._renderingService = renderingService;
		this._logger = logger;
		this._dispRangeRunner = new( this._logger ) { MinInterval = DispRangeInterval };
		this._posSelectedRunner = new( this._logger );
		this._posEnteredRunner = new( this._logger );
		this._updatedRunner = new( this._logger ) { MinInterval = UpdatedInterval };
		this._physicsRecomputedRunner = new( this._logger );
		this._stepClickedRunner = new( this._logger );

		// A null project service or strip is accepted: that source is simply not subscribed, and
		// Dispose repeats the same null checks.
		var clStrip = projectService?.ClStrip;
		if ( clStrip != null ) {
			clStrip.DispBeginChanged += this.OnDispBeginChanged;
			clStrip.AbsDispEndChanged += this.OnDispEndChanged;
			clStrip.PosSelected += this.OnPosSelected;
			clStrip.PosEntered += this.OnPosEntered;
			clStrip.PosClicked += this.OnPosClicked;
		}

		var actRunner = projectService?.MachiningActRunner;
		if ( actRunner != null ) {
			actRunner.UiPostStepAction += this.OnUiPostStep;
		}
		if ( projectService != null ) {
			projectService.StepPhysicsRecomputed += this.OnStepPhysicsRecomputed;
			projectService.InspectingSlotsScanned += this.OnInspectingSlotsScanned;
			projectService.StepsRevised += this.OnStepsRevised;
		}
	}

	/// <summary>
	/// Monotonic revision of project/physics state.
	/// </summary>
	public long PhysicsRevision => Interlocked.Read( ref this._physicsRevision );

	public object GetSnapshot() {
		var clStrip = this._projectService?.ClStrip;
		// Read through Interlocked so the 64-bit counter is read atomically while other threads
		// increment it.
		long rev = this.PhysicsRevision;
		if ( clStrip != null ) {
			int stripPosesCount = clStrip.StripPosesCount;
			int dispBegin = clStrip.GetDispBegin();
			int dispEnd = clStrip.GetDispEnd();
			int absDispEnd = clStrip.AbsDispEnd;
			ClStripPos? selectedPos = clStrip.GetSelectedPos();
			ClStripPos? enteredPos = clStrip.GetEnteredPos();
			return new { dispBegin, dispEnd, absDispEnd, stripPosesCount, selectedStep = selectedPos?.Index, enteredStep = enteredPos?.Index, revision = rev };
		}
		// With no strip, dispEnd = -1 against dispBegin = 0 describes an empty range, and the
		// revision is still reported.
		return new { dispBegin = 0, dispEnd = -1, absDispEnd = 0, stripPosesCount = 0, selectedStep = (int?)null, enteredStep = (int?)null, revision = rev };
	}

	private void OnDispBeginChanged( object? sender, EventArgs e ) {
		// Both range edges share one runner and one message name; the snapshot is built when the
		// delegate runs, so it shows the strip at send time rather than at event time.
		this._dispRangeRunner.TryRun( ct => this._hub.Clients.All.SendAsync( "DispRangeChanged", this.GetSnapshot(), ct ).GetAwaiter().GetResult() );
	}

	private void OnDispEndChanged( object? sender, EventArgs e ) {
		this._dispRangeRunner.TryRun( ct => this._hub.Clients.All.SendAsync( "DispRangeChanged", this.GetSnapshot(), ct ).GetAwaiter().GetResult() );
	}

	private void OnPosSelected( object? sender, ClStripPos? pos ) {
		// The index is captured now, so the message carries the position from this event even if
		// the selection changes before the send runs.
		int? stepIndex = pos?.Index;
		this._posSelectedRunner.TryRun( ct => this._hub.Clients.All.SendAsync( "StepSelected", new { stepIndex }, ct ).GetAwaiter().GetResult() );
	}

	private void OnPosEntered( object? sender, ClStripPos? pos ) {
		int? stepIndex = pos?.Index;
		this._posEnteredRunner.TryRun( ct => this._hub.Clients.All.SendAsync( "StepEntered", new { stepIndex }, ct ).GetAwaiter().GetResult() );
	}

	/// <summary>
	/// ペイントモード (viewer) 側の Strip 上クリック。
	/// 同じ DispEngine インスタンスを触っている Disp3D クライアントに向けて
	/// 「指定の DispEngine に対し SelectPos を発生させて」と依頼する。
	/// </summary>
	private void OnPosClicked( object? sender, ClStripPos? pos ) {
		// Only clicks raised by a DispEngine are relayed, because the target connection is looked
		// up from that engine.
		if ( this._disposed || pos == null || sender is not DispEngine dispEngine ) {
			return;
		}
		try {
			lock ( this._clickedGate ) {
				// 同一 DispEngine への多数のクリックは末尾の 1 件に畳み込む
				this._clickedPending[dispEngine] = pos.Index;
			}
			// 同一 DispEngine の pending は 1 件のため、登録済みハンドラを
			// 重複投入しても送信は 1 回 (最新クリック分)
			this._stepClickedRunner.TryRun( this.SendPendingStepClicked );
		} catch ( Exception ex ) {
			this._logger.LogError( ex, "StepClicked relay could not be queued (step {StepIndex})", pos.Index );
		}
	}

	/// <summary>
	/// StepClicked の pending 群を配送する。送信直前に
	/// FindConnectionId を再解決する。
	/// </summary>
	private void SendPendingStepClicked( CancellationToken ct ) {
		Dictionary<DispEngine, int> pending;
		// The dictionary is swapped under the lock so that sends run outside it and clicks
		// arriving during the loop go into the fresh dictionary for the next drain. Example:
		// clicks on steps 5 and then 7 on one engine before a drain produce one send, for step 7.
		lock ( this._clickedGate ) {
			if ( this._clickedPending.Count == 0 ) {
				return;
			}
			pending = this._clickedPending;
			this._clickedPending = new( ReferenceEqualityComparer.Instance );
		}
		foreach ( var (dispEngine, stepIndex) in pending ) {
			if ( ct.IsCancellationRequested ) {
				return;
			}
			// The connection is looked up at send time; if none is found for the engine, its click
			// is not sent.
			var connectionId = this._renderingService.FindConnectionId( dispEngine );
			if ( connectionId != null ) {
				this._renderingService.SendStepClickedToClient( connectionId, stepIndex ).GetAwaiter().GetResult();
			}
		}
	}


	private void OnUiPostStep( MachiningStep step ) {
		// The three Updated sources ignore their arguments and share one runner, so all of them
		// end in the same snapshot message.
		this._updatedRunner.TryRun( ct => this._hub.Clients.All.SendAsync( "Updated", this.GetSnapshot(), ct ).GetAwaiter().GetResult() );
	}

	private void OnInspectingSlotsScanned( int generation ) {
		this._updatedRunner.TryRun( ct => this._hub.Clients.All.SendAsync( "Updated", this.GetSnapshot(), ct ).GetAwaiter().GetResult() );
	}

	private void OnStepsRevised( int begin, int end ) {
		this._updatedRunner.TryRun( ct => this._hub.Clients.All.SendAsync( "Updated", this.GetSnapshot(), ct ).GetAwaiter().GetResult() );
	}

	/// <summary>
	/// 物理描画の回収が完了した区間の通知。
	/// 連続した完了は begin/end を左右にマージして 1 通へ畳み込む。
	/// </summary>
	private void OnStepPhysicsRecomputed( int begin, int end ) {
		// Incremented before the Updated send is queued, so the snapshot built by that delegate
		// carries the new revision.
		Interlocked.Increment( ref this._physicsRevision );
		lock ( this._recomputedGate ) {
			// Ranges merge into their hull: (10, 20) followed by (15, 30) gives (10, 30) if both
			// arrive before a drain.
			this._recomputedBegin = Math.Min( this._recomputedBegin, begin );
			this._recomputedEnd = Math.Max( this._recomputedEnd, end );
		}
		this._updatedRunner.TryRun( ct => this._hub.Clients.All.SendAsync( "Updated", this.GetSnapshot(), ct ).GetAwaiter().GetResult() );

		// 回収完了区間が空なら配送しない
		this._physicsRecomputedRunner.TryRun( ct => {
			int b, e;
			lock ( this._recomputedGate ) {
				b = this._recomputedBegin;
				e = this._recomputedEnd;
				this._recomputedBegin = int.MaxValue;
				this._recomputedEnd = int.MinValue;
			}
			// After a drain with no new report, b is int.MaxValue and e is int.MinValue, so
			// nothing is sent; a zero-width range such as (5, 5) is also skipped.
			if ( b >= e ) {
				return;
			}
			this._hub.Clients.All.SendAsync( "StepPhysicsRecomputed", new { begin = b, end = e }, ct ).GetAwaiter().GetResult();
		} );
	}

	public void Dispose() {
		// Repeated calls return here, and setting _disposed also makes OnPosClicked ignore clicks
		// that arrive during teardown.
		if ( this._disposed ) {
			return;
		}
		this._disposed = true;
		var clStrip = this._projectService?.ClStrip;
		if ( clStrip != null ) {
			clStrip.DispBeginChanged -= this.OnDispBeginChanged;
			clStrip.AbsDispEndChanged -= this.OnDispEndChanged;
			clStrip.PosSelected -= this.OnPosSelected;
			clStrip.PosEntered -= this.OnPosEntered;
			clStrip.PosClicked -= this.OnPosClicked;
		}
		var actRunner = this._projectService?.MachiningActRunner;
		if ( actRunner != null ) {
			actRunner.UiPostStepAction -= this.OnUiPostStep;
		}
		if ( this._projectService != null ) {
			this._projectService.StepPhysicsRecomputed -= this.OnStepPhysicsRecomputed;
			this._projectService.InspectingSlotsScanned -= this.OnInspectingSlotsScanned;
			this._projectService.StepsRevised -= this.OnStepsRevised;
		}
		// The runners are disposed after the handlers are detached, so later events from these
		// sources no longer call TryRun on them.
		this._dispRangeRunner.Dispose();
		this._posSelectedRunner.Dispose();
		this._posEnteredRunner.Dispose();
		this._updatedRunner.Dispose();
		this._physicsRecomputedRunner.Dispose();
		this._stepClickedRunner.Dispose();
	}
}
