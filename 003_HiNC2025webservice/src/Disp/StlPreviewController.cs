using SyleMex_webservice.Common;
using SyleMex_webservice.Geom;
using Hi.Common.PathUtils;
using Hi.Disp;
using Hi.Disp.Treat;
using Hi.Geom;
using Hi.Geom.Topo;
using Microsoft.AspNetCore.Mvc;
using System.Runtime.Versioning;

namespace SyleMex_webservice.Disp
{
    /// <summary>
    /// The StlPreview playground endpoints: load one STL file on the caller's `DispEngine` and orient it against
    /// the fixed XYZO coordinate. The requested file is read on the file-system root named `rootName`, resolved
    /// relative to the project directory. The STL's lifetime and transform are held by the connection's slot in
    /// `StlPreviewService`.
    /// </summary>
    [ApiController]
    [Route("api/stl-preview")]
    public class StlPreviewController(
        RenderingService renderingService,
        StlPreviewService previewService,
        NamedRootResolver roots,
        ILogger<StlPreviewController> logger) : ControllerBase
    {
        private RenderingService RenderingService { get; } = renderingService;
        private StlPreviewService PreviewService { get; } = previewService;
        private NamedRootResolver Roots { get; } = roots;
        private ILogger<StlPreviewController> Logger { get; } = logger;

        /// <summary>
        /// Body of the preview-load endpoint. <c> rootName </c> is one of the server's file-system roots, and
        /// <c> relFile </c> is the path relative to the project directory it names.
        /// </summary>
        public sealed class StlPreviewRequest
        {
            public string? RootName { get; set; }
            public string RelFile { get; set; }
        }

        /// <summary>
        /// Load one STL file onto the caller's `DispEngine`. The applied transform is persisted under a fresh
        /// index-service key.
        /// </summary>
        [HttpPost("show/{renderingConnectionId}")]
        public async Task<ActionResult<object>> Show(
            string renderingConnectionId,
            [FromBody] StlPreviewRequest request,
            [FromQuery] string? ifProjectDirectory = null)
        {
            if (string.IsNullOrEmpty(renderingConnectionId))
                return BadRequest("Connection ID is required");
            if (string.IsNullOrWhiteSpace(request?.RelFile))
                return BadRequest("RelFile is required");

            DispEngine? engine = RenderingService.GetEngine(renderingConnectionId);
            if (engine is null)
                return NotFound("Display engine not found (rendering connection not established)");

            // A moved project root gets its own result. Any other failure is reported against the
            // requested root name.
            if (!Roots.TryResolveRoot(request.RootName, ifProjectDirectory, out string projectDir, out string error, out ProjectRootMoved? moved))
                return moved?.ToResult() ?? BadRequest(FileRefusals.ForRoot(Roots, request.RootName, error));

            // Backslashes are normalised so the same relative path is used in the combine, the
            // refusal bodies and the log lines.
            string relFile = request.RelFile.Replace('\\', '/');

            // Lexical work only: the file is confined below on resolved storage, where a symlinked
            // project directory yields its genuine target.
            string absolute;
            try
            {
                // GetFullPath collapses ".." segments, so the containment check below sees the
                // final target. Malformed paths throw here and become a 400.
                absolute = Path.GetFullPath(Path.Combine(projectDir, relFile));
            }
            catch (Exception ex)
            {
                return BadRequestScrub("Invalid path: " + ex.Message);
            }
            // This check must come before the existence check, so a path outside the root is
            // refused without revealing whether it exists.
            if (!Roots.TryHoldFileUnderRoot(projectDir, absolute, PathAccess.Read, out PathRefusal pathRefusal))
                return BadRequest(Roots.PathRefusalBody(pathRefusal, relFile, FileRefusals.PathOutsideRoot("Path escapes the chosen root")));

            if (!System.IO.File.Exists(absolute))
                return NotFound(FileRefusals.PathNotFound(Roots, relFile, "File"));

            // Supersede the in-flight load first: an earlier load still running sees its token cancelled and
            // its commit refused.
            CancellationTokenSource ticket = PreviewService.Supersede(renderingConnectionId);
            // Superseded or client-disconnect — either yields 200 `{ ok: false, superseded: true }`.
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ticket.Token, HttpContext.RequestAborted);
            CancellationToken token = linked.Token;

            try
            {
                // Parsing the file into an `Stl` runs on a worker thread.
                Stl stl = await Task.Run(() => new Stl(absolute, Stl.StlType.Auto, token), token);
                // The parse may finish without observing the token. Checking again here avoids
                // building topology for a load that has already been superseded or abandoned.
                token.ThrowIfCancellationRequested();
                var topo = new NativeTopoStl3d(stl);

                // On false the slot never took ownership of topo, so it is disposed here. The old
                // topo is left untouched.
                if (!PreviewService.TryCommit(renderingConnectionId, ticket, topo, absolute,
                    out NativeTopoStl3d? replaced, out IDisplayee? root, out bool showCoordinate, out string? transformKey))
                {
                    topo.Dispose();
                    return Ok(new { ok = false, superseded = true });           // a newer load superseded this one in flight
                }

                // The displayee is swapped before the replaced topo is disposed, so rendering
                // never reads disposed geometry.
                engine.Displayee = root;
                engine.SetViewToHomeView();        // fit the newly loaded model at once
                // Clearing the cache forces the next frame to redraw from the new root.
                engine.ClearCache();
                replaced?.Dispose();               // after the swap: display paths no longer read the old NativeTopo

                return Ok(new
                {
                    ok = true,
                    triangleCount = stl.Tris?.Count ?? 0,
                    box3d = stl.GetBox3d().ToPresentDto(),
                    showCoordinate,
                    transformKey
                });
            }
            catch (OperationCanceledException)
            {
                // A supersede and a client disconnect look the same here, because both cancel the
                // linked token.
                return Ok(new { ok = false, superseded = true });               // cancelled token
            }
            catch (Exception ex)
            {
                string reason = StlReadFailure.Reason(ex);
                // Failures about the file itself are logged as warnings without a stack. Anything
                // else is logged as an error with the exception.
                if (StlReadFailure.IsFileStory(ex))
                    Logger.LogWarning("Stl preview failed for {RelFile}: {Reason}", relFile, reason);
                else
                    Logger.LogError(ex, "Stl preview failed for {RelFile}", relFile);
                // Absolute server paths are scrubbed from the message before it reaches the
                // client.
                return BadRequestScrub("Failed to load STL: " + reason);
            }
        }

        /// <summary>
        /// Toggle the fixed XYZO coordinate member. Toggling on when a model is shown inserts a
        /// <c> CoordinateDrawing </c> at index 0 of the display root; off removes it. No STL yet: sets the stored
        /// value, applied at the next load.
        /// </summary>
        [HttpPost("set-coordinate/{renderingConnectionId}")]
        public IActionResult SetCoordinate(string renderingConnectionId, [FromBody] bool show)
        {
            if (string.IsNullOrEmpty(renderingConnectionId))
                return BadRequest("Connection ID is required");

            // The result is ignored. With no model loaded, only the stored flag changes and takes
            // effect at the next load.
            PreviewService.TrySetCoordinate(renderingConnectionId, show);
            // A missing engine is tolerated. The flag is still stored in the slot.
            RenderingService.GetEngine(renderingConnectionId)?.ClearCache();
            return Ok(new { ok = true, showCoordinate = show });
        }

        /// <summary>
        /// Copy the slot's live <c> GeneralTransform.GetMat() </c> into <c> wrapper.TransformingMat </c> and force a
        /// redraw. 404 when nothing is loaded.
        /// </summary>
        [HttpPost("apply-transform/{renderingConnectionId}")]
        public IActionResult ApplyTransform(string renderingConnectionId)
        {
            if (string.IsNullOrEmpty(renderingConnectionId))
                return BadRequest("Connection ID is required");

            if (!PreviewService.TryApplyTransform(renderingConnectionId))
                return NotFound(new { ok = false, error = "No STL is previewed on this connection" });

            RenderingService.GetEngine(renderingConnectionId)?.ClearCache();
            return Ok(new { ok = true });
        }

        /// <summary>
        /// Write the loaded STL back to its source file: re-snapshot the live <c> NativeTopo </c> into
        /// <c> Stl </c>, bake the live <c> GeneralTransform </c> through <c> Stl.Transform(mat4) </c>, and write
        /// the bytes with <c> Stl.WriteBin </c>. The index service keeps the <c> GeneralTransform </c>.
        /// </summary>
        [HttpPost("save/{renderingConnectionId}")]
        public IActionResult Save(string renderingConnectionId)
        {
            if (string.IsNullOrEmpty(renderingConnectionId))
                return BadRequest("Connection ID is required");
            try
            {
                // A path-policy refusal gets a structured refusal body. Any other failure returns
                // the scrubbed error text.
                if (!PreviewService.TrySave(renderingConnectionId, out string? errorMsg, out PathRefusal refusalKind, out string? refusedFile))
                    return refusalKind != PathRefusal.None
                        ? BadRequest(FileRefusals.PathRefused(Roots, refusalKind, refusedFile))
                        : BadRequestScrub(errorMsg);
                return Ok(new { ok = true });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Stl preview save failed");
                return BadRequestScrub("Failed to save STL: " + ex.Message);
            }
        }

        /// <summary>
        /// Abandon the loaded STL: the slot's state is cleared, a still-running load is cancelled, the slot's
        /// live `NativeTopoStl3d` is disposed, and `DispEngine.Displayee` is cleared. Returns 200 `{ ok: true }`.
        /// </summary>
        [HttpPost("clear/{renderingConnectionId}")]
        public IActionResult Clear(string renderingConnectionId)
        {
            if (string.IsNullOrEmpty(renderingConnectionId))
                return BadRequest("Connection ID is required");

            // The service only detaches the topo. Its disposal waits until the engine no longer
            // displays it, below.
            NativeTopoStl3d? topo = PreviewService.Clear(renderingConnectionId);
            DispEngine? engine = RenderingService.GetEngine(renderingConnectionId);
            if (engine is not null)
            {
                engine.Displayee = null;
                engine.ClearCache();
            }
            topo?.Dispose();
            return Ok(new { ok = true });
        }

        /// <summary>
        /// Every free-text error goes through here, so absolute paths are stripped from responses.
        /// </summary>
        private BadRequestObjectResult BadRequestScrub(string message) => BadRequest(new { ok = false, error = Roots.ScrubAbsolutePaths(message) });
    }
}
