using System.Collections.Concurrent;
using Hi.Common.PathUtils;
using Hi.Disp;
using Hi.Disp.Flag;
using Hi.Disp.Treat;
using Hi.Geom;
using Hi.Geom.Topo;
using Hi.Mech.Topo;
using SyleMex_webservice.Common;

namespace SyleMex_webservice.Disp;

/// <summary>
/// Per-connection STL-preview slots of the StlPreview playground: for each rendering connection an owned
/// `Slot` held in an internal dictionary, whose members are touched under the slot's lock and which is released
/// when the connection's rendering engine is removed. The STL's `GeneralTransform` is persisted under an
/// `IndexService` key.
/// </summary>
public sealed class StlPreviewService
{
    private readonly IndexService _indexService;
    private readonly ILogger<StlPreviewService> _logger;
    /// <summary>
    /// Keyed by rendering connection id. Slots are created on first Supersede or TrySetCoordinate
    /// and removed only through Remove.
    /// </summary>
    private readonly ConcurrentDictionary<string, Slot> _slots = new();

    public StlPreviewService(RenderingService renderingService, IndexService indexService,
        ILogger<StlPreviewService> logger)
    {
        _indexService = indexService;
        _logger = logger;
        // Engine removal releases the slot, so a later reuser cannot see stale preview state.
        renderingService.EngineRemoved += Remove;
        // A clear erases the whole index service, and with it these slots' transform entries; republish
        // each retained transform instance under its key after the clear completes.
        indexService.Cleared += RepublishTransforms;
    }

    // Republish each retained transform instance under its key: the clear erased the whole index service
    // (`IndexService.Cleared`), which also erased these slots' transform entries. Slots roll under their own lock.
    private void RepublishTransforms()
    {
        // Enumerating the concurrent dictionary tolerates slots being added or removed during the
        // loop. Each slot is read under its own gate.
        foreach (Slot slot in _slots.Values)
            lock (slot.Gate)
                if (slot.TransformKey is { } key && slot.Transform is { } transform)
                    _indexService[key] = transform;
    }

    /// <summary>
    /// Supersede an in-flight load and mint the next load's token: atomically cancel the connection's
    /// outstanding `CancellationTokenSource` and mint a fresh one for the load being admitted. The returned
    /// source is the load body's token source and the ticket <c> TryCommit </c> checks.
    /// </summary>
    public CancellationTokenSource Supersede(string connectionId)
    {
        // The token source is created outside the lock. Only the cancel-and-swap step needs the
        // gate, so two overlapping calls leave exactly one live ticket.
        Slot slot = _slots.GetOrAdd(connectionId, _ => new Slot());
        var fresh = new CancellationTokenSource();
        lock (slot.Gate)
        {
            slot.Cts?.Cancel();
            slot.Cts = fresh;
        }
        return fresh;
    }

    /// <summary>
    /// Commit a parsed load only if its ticket is still the connection's outstanding one: under one lock check
    /// that `ticket` is the slot's current `CancellationTokenSource` and not cancelled, then swap the slot's topo,
    /// mint the coordinate when shown, and build the load's own transform wrapper and display root.
    /// </summary>
    /// <returns>
    /// <c> true </c> and the superseded <c> replaced </c> topo (for the caller to dispose after swap);
    /// <c> false </c> and <c> replaced = null </c> when superseded.
    /// </returns>
    public bool TryCommit(
        string connectionId,
        CancellationTokenSource ticket,
        NativeTopoStl3d topo,
        string absoluteFile,
        out NativeTopoStl3d? replaced,
        out IDisplayee? root,
        out bool showCoordinate,
        out string? transformKey)
    {
        replaced = null;
        root = null;
        showCoordinate = false;
        transformKey = null;

        // A missing slot means the connection was removed mid-load. This counts as superseded, and
        // the caller disposes its topo.
        if (!_slots.TryGetValue(connectionId, out Slot? slot))
            return false;

        string? oldTransformKey;
        lock (slot.Gate)
        {
            // Supersede cancels the outgoing token and mints the replacement in one synchronized step, so a
            // current ticket is exactly the slot's token and not cancelled. A superseded commit is dropped here
            // and its `topo` disposed by the caller.
            if (!ReferenceEquals(slot.Cts, ticket) || ticket.IsCancellationRequested)
                return false;               // a newer load superseded this one

            replaced = slot.Topo;
            slot.Topo = topo;
            slot.AbsoluteFile = absoluteFile;
            oldTransformKey = slot.TransformKey;
            // Each load gets a new transform under a new key, so an edit to a previous load's
            // transform cannot move this model.
            slot.Transform = new GeneralTransform();
            // The "N" format gives 32 hex digits with no hyphens, so every key is unique to one
            // commit.
            slot.TransformKey = $"stl-preview-transform-{Guid.NewGuid():N}";
            _indexService[slot.TransformKey] = slot.Transform;
            // The wrapper starts at identity. The transform reaches it only through
            // TryApplyTransform.
            slot.Wrapper = new TransformationWrapper(mat4d_t.Idt, new IDisplayee[] { topo });
            if (slot.ShowCoordinate)
                slot.Coord ??= new CoordinateDrawing();     // created lazily
            slot.Root = slot.ShowCoordinate
                ? new DispList(new IDisplayee[] { slot.Coord, slot.Wrapper })    // coordinate drawing at index 0
                : new DispList(new IDisplayee[] { slot.Wrapper });
            root = slot.Root;
            showCoordinate = slot.ShowCoordinate;
            transformKey = slot.TransformKey;
        }

        // Erase the superseded load's transform key after releasing the slot lock.
        if (oldTransformKey is not null)
            _indexService.TryRemove(oldTransformKey, out _);
        // Ownership of the returned replaced topo passes to the caller, which must dispose it.
        return true;
    }

    /// <summary>Set the slot's stored coordinate visibility and, when a model is shown, insert or remove the coordinate drawing. Creates the slot when needed.</summary>
    public bool TrySetCoordinate(string connectionId, bool show)
    {
        // Always returns true. Creating the slot here means a flag set before the first load is
        // kept for that load.
        Slot slot = _slots.GetOrAdd(connectionId, _ => new Slot());
        lock (slot.Gate)
        {
            slot.ShowCoordinate = show;
            if (slot.Root is null)
                return true;        // applied at the next load

            if (show)
            {
                slot.Coord ??= new CoordinateDrawing();
                // The Contains check keeps a repeated "show" from inserting a second copy of the
                // drawing.
                if (!slot.Root.Contains(slot.Coord))
                    slot.Root.Insert(0, slot.Coord);    // back to index 0
            }
            else
            {
                // The drawing is kept after removal, so a later "show" reuses it rather than
                // creating a new one.
                if (slot.Coord is not null)
                    slot.Root.Remove(slot.Coord);   // back to a single-element root
            }
        }
        return true;
    }

    /// <summary>Copy the slot's live <c> GeneralTransform.GetMat() </c> into <c> wrapper.TransformingMat </c>.</summary>
    /// <returns><c> false </c> when the slot or its wrapper and transform are absent.</returns>
    public bool TryApplyTransform(string connectionId)
    {
        if (!_slots.TryGetValue(connectionId, out Slot? slot))
            return false;
        lock (slot.Gate)
        {
            if (slot.Wrapper is null || slot.Transform is null)
                return false;
            // Copies the matrix once. Later edits to the transform are not seen until this is
            // called again.
            slot.Wrapper.TransformingMat = slot.Transform.GetMat();
        }
        return true;
    }

    /// <summary>
    /// Re-snapshot the live topology, bake the live <c> GeneralTransform </c> through <c> Stl.Transform(mat4) </c>,
    /// and write the bytes back to the source file with <c> Stl.WriteBin </c>.
    /// </summary>
    public bool TrySave(
        string connectionId,
        out string? error,
        out PathRefusal refusal,
        out string? refusedFile)
    {
        error = null;
        refusal = PathRefusal.None;
        refusedFile = null;
        if (!_slots.TryGetValue(connectionId, out Slot? slot))
        {
            error = "No preview on this connection";
            return false;
        }

        NativeTopoStl3d? topo;
        string? absoluteFile;
        mat4d_t mat;
        lock (slot.Gate)
        {
            topo = slot.Topo;
            absoluteFile = slot.AbsoluteFile;
            if (topo is null || string.IsNullOrEmpty(absoluteFile))
            {
                error = "No STL is loaded on this connection";
                return false;
            }
            // TryCommit always sets Transform together with Topo, and Clear nulls both, so a
            // loaded topo implies a transform.
            mat = slot.Transform!.GetMat();
        }

        // The snapshot and the bake run outside the gate. A concurrent load or clear shows up as a
        // null result, not a blocked lock.
        var stl = topo.GenStl();
        if (stl is null)
        {
            error = "The preview was superseded while saving";
            return false;
        }
        // The matrix is applied to the generated snapshot that gets written, not to the displayed
        // topology.
        stl.Transform(mat);

        // Re-resolve and open through the path policy; File.Create would truncate a symlink's target out from
        // under a refusal.
        string resolved = null!;
        FileStream fs = null!;
        // The stored path is re-resolved with write access because the roots may have changed
        // since the load.
        if (!PathPolicy.Current.TryResolve(null, absoluteFile, PathAccess.Write, out resolved, out refusal))
        {
            refusedFile = absoluteFile;
            error = "The path roots do not let the previewed file be written";
            return false;
        }
        // FileMode.Create truncates the target only after the policy has confirmed the resolved
        // file.
        if (!PathPolicy.Current.TryOpenConfirmed(resolved, FileMode.Create, FileAccess.ReadWrite, FileShare.None, out fs, out refusal, 4096, FileOptions.None))
        {
            refusedFile = absoluteFile;
            error = "The path roots do not let the previewed file be written";
            return false;
        }
        using (fs)
        using (var bw = new BinaryWriter(fs))
            stl.WriteBin(bw);

        _logger.LogInformation("Stl preview saved: {FilePath} ({Tris} tris)", absoluteFile, stl.Tris.Count);
        return true;
    }

    /// <summary>
    /// Clear the slot: cancel its outstanding load token, drop its topology, wrapper, root, source file and
    /// transform, and erase the transform key. The still-live topo is returned for the caller to dispose; the
    /// connection-dispose path (<see cref="Remove"/>) disposes it itself.
    /// </summary>
    public NativeTopoStl3d? Clear(string connectionId)
    {
        if (!_slots.TryGetValue(connectionId, out Slot? slot))
            return null;

        string? oldTransformKey;
        NativeTopoStl3d? old;
        lock (slot.Gate)
        {
            // Cancelling here makes any TryCommit still in flight fail its cancellation check.
            slot.Cts?.Cancel();                                                      // a still-live load is cancelled
            slot.Cts = null;
            old = slot.Topo;
            slot.Topo = null;
            slot.Wrapper = null;
            slot.Root = null;
            slot.AbsoluteFile = null;
            slot.Transform = null;
            oldTransformKey = slot.TransformKey;
            slot.TransformKey = null;
        }

        if (oldTransformKey is not null)
            _indexService.TryRemove(oldTransformKey, out _);
        return old;
    }

    // Connection-driven lifecycle: a connection's rendering engine is removed, so the connection can never run
    // another preview request — destroy its slot, whatever the connection held.
    private void Remove(string connectionId)
    {
        // The slot leaves the dictionary first, so later lookups cannot find it. A later GetOrAdd
        // on the same id starts an empty slot.
        if (!_slots.TryRemove(connectionId, out Slot? slot))
            return;
        NativeTopoStl3d? topo;
        CoordinateDrawing? coord;
        string? transformKey;
        lock (slot.Gate)
        {
            slot.Cts?.Cancel();                     // a still-live load is cancelled
            slot.Cts = null;
            topo = slot.Topo;
            slot.Topo = null;
            coord = slot.Coord;
            slot.Coord = null;
            slot.Wrapper = null;
            slot.Root = null;
            transformKey = slot.TransformKey;
            slot.TransformKey = null;
        }

        // Resources are disposed outside the gate. Unlike Clear, Remove also disposes the
        // coordinate drawing because the slot is gone for good.
        topo?.Dispose();
        coord?.Dispose();               // the slot owned its coordinate drawing
        if (transformKey is not null)
            _indexService.TryRemove(transformKey, out _);
        if (topo is not null)
            _logger.LogDebug("Stl preview geometry released, ConnectionId: " + connectionId);
    }

    /// <summary>Members of the connection's preview slot. Every access happens under <c> Gate </c>.</summary>
    private sealed class Slot
    {
        // The connection's current preview token: minted and swapped under `Gate` by `Supersede`, which
        // cancels the outgoing token and replaces it in one synchronized step.
        public CancellationTokenSource? Cts;
        public NativeTopoStl3d? Topo;
        public TransformationWrapper? Wrapper;
        public CoordinateDrawing? Coord;
        public bool ShowCoordinate;
        public DispList? Root;
        // The source file the topology was loaded from, the `TrySave` write target; `TrySave` re-resolves it
        // through the path policy before writing.
        public string? AbsoluteFile;
        // A fresh identity transform each load, displayed through its own `TransformationWrapper`.
        // `TransformKey` is the index-service key under which the transform is persisted.
        public GeneralTransform? Transform;
        public string? TransformKey;
        public readonly object Gate = new(); // guards the fields above
    }
}
