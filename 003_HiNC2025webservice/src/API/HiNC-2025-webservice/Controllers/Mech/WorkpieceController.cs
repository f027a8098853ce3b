/*
 * Serves HTTP endpoints that read and edit the loaded project's workpiece: its raw geometry, ideal
 * geometry, initial resolution, material and cutting-parameter files, and diff display settings.
 * Each request reaches the workpiece through the project service's local project service. When
 * that chain yields nothing, the editing endpoints answer NotFound and the read-only ones answer
 * loaded=false. Geometry instances are shared with clients through the index service by string
 * key: the create, update and index endpoints put instances in or take them out. After an edit,
 * the controller calls a notify method on the local project service with a message collector and
 * returns the collected messages as "shell".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Hi.MachiningProcs; 
using Hi.Common;
using Hi.Cbtr;
using Hi.Geom;
using Hi.Physics;
using Hi.MillingForces.Fittings;
using Hi.NcMech.Workpieces;
using Hi.Common.XmlUtils;
using Hi.Common.Messages;
using SyleMex_webservice.Common;
using SyleMex_webservice.Execution;
using SyleMex_webservice.Geom;
using Microsoft.Extensions.Logging;
using Hi.Common.PathUtils; 
namespace SyleMex_webservice.Mech
{
    /// <summary>
    /// Templates with [action] resolve to api/Workpiece/&lt;method name&gt;, and literal templates
    /// such as "init-resolution" resolve to api/Workpiece/&lt;literal&gt;. The controller keeps no
    /// mutable fields and reads all state through the injected services on each access.
    /// </summary>
    [ApiController]
    [Route("api/[Controller]")]
    [HeldToProjectGeneration]
    public class WorkpieceController : ControllerBase
    {
        /// <summary>
        /// Shared by both refusal paths in BuildMeshedGeom, so the client gets the same text
        /// whether the precheck refuses or the rebuild notification is not followed.
        /// </summary>
        private const string BuildRefusedMessage =
            "A session is alive or beginning, or the player is locked: reset the session before building the stock again.";

        /// <summary>
        /// Keyed object store shared with clients: the controller writes through its indexer and
        /// reads with TryGetValue, and a write to an existing key replaces the entry.
        /// </summary>
        private IndexService IndexService { get; }
        private IProjectService ProjectService { get; }

        /// <summary>
        /// Resolves a request's named root, its project directory and move refusals, and checks
        /// that a resolved path stays under its root.
        /// </summary>
        private NamedRootResolver Roots { get; }

        /// <summary>
        /// Evaluated on every access, so each use sees whatever the project service returns at that
        /// moment. It yields null when ProjectService is null or returns null, and the two
        /// properties below chain on it, so they are null in that case too.
        /// </summary>
        private LocalProjectService LocalProjectService => ProjectService?.GetLocalProjectService();

        private Workpiece Workpiece => LocalProjectService?.Workpiece;

        private WorkpieceService WorkpieceService => LocalProjectService?.WorkpieceService;
        private ILogger<WorkpieceController> Logger { get; }
        public WorkpieceController(
            IndexService indexService,
            IProjectService projectService,
            NamedRootResolver roots,
            ILogger<WorkpieceController> logger)
        {
            IndexService = indexService;
            ProjectService = projectService;
            Roots = roots;
            Logger = logger;
        }

        [HttpPost("[action]")]
        public ActionResult<object> Initialize(string sessionKey = null)
        {
            // Registers the workpiece and its geometries under keys derived from the session key;
            // for sessionKey "abc" the keys are "abc-Workpiece", "abc-RawGeom" and
            // "abc-IdealGeom". The geometry keys are written only when that geometry exists, yet
            // all three names are returned, so the client must check hasRawGeom and hasIdealGeom
            // before using them. Calling again with the same session key overwrites the entries.
            if (Workpiece == null) return NotFound(ApiError.NoWorkpiece());
            if (sessionKey == null) sessionKey = Guid.NewGuid().ToString();

            string stockKey = sessionKey + "-Workpiece";
            string rawKey = sessionKey + "-RawGeom";
            string idealKey = sessionKey + "-IdealGeom";

            IndexService[stockKey] = Workpiece;
            if (Workpiece.InitGeom != null) IndexService[rawKey] = Workpiece.InitGeom;
            if (Workpiece.IdealGeom != null) IndexService[idealKey] = Workpiece.IdealGeom;

            return Ok(new
            {
                sessionKey,
                workpieceKey = stockKey,
                rawGeomKey = rawKey,
                idealGeomKey = idealKey,
                hasRawGeom = Workpiece.InitGeom != null,
                rawGeomType = Workpiece.InitGeom == null ? null : KindNameUtil.KindName(Workpiece.InitGeom),
                rawGeomCategory = ClassifyRawGeomCategory(Workpiece.InitGeom),
                hasIdealGeom = Workpiece.IdealGeom != null,
                idealGeomType = Workpiece.IdealGeom == null ? null : KindNameUtil.KindName(Workpiece.IdealGeom),
                initResolution = Workpiece.InitResolution,
            });
        }

        /// <summary>
        /// Whether there is a workpiece at all, and the raw/ideal fields under it.
        /// </summary>
        [HttpGet("[action]")]
        public ActionResult<object> Status()
        {
            // Read once into a local because the property walks the service chain again on every
            // access.
            var wp = Workpiece;
            if (wp == null) return Ok(new { loaded = false });

            // hasInlineWorkpieceMaterial and hasInlineCuttingPara are true only when no object is
            // held but a file path is still recorded.
            return Ok(new
            {
                loaded = true,
                rawGeomType = wp.InitGeom == null ? null : KindNameUtil.KindName(wp.InitGeom),
                rawGeomCategory = ClassifyRawGeomCategory(wp.InitGeom),
                idealGeomType = wp.IdealGeom == null ? null : KindNameUtil.KindName(wp.IdealGeom),
                initResolution = wp.InitResolution,
                workpieceMaterialFile = wp.WorkpieceMaterialFile,
                workpieceMaterialName = wp.WorkpieceMaterial?.Name,
                workpieceMaterialNote = wp.WorkpieceMaterial?.Note,
                hasInlineWorkpieceMaterial = wp.WorkpieceMaterial == null
                    && !string.IsNullOrEmpty(wp.WorkpieceMaterialFile),
                cuttingParaFile = wp.CuttingParaFile,
                cuttingParaName = wp.CuttingPara?.Name,
                cuttingParaNote = wp.CuttingPara?.Note,
                hasInlineCuttingPara = wp.CuttingPara == null
                    && !string.IsNullOrEmpty(wp.CuttingParaFile),
            });
        }

        [HttpPost("[action]")]
        public ActionResult UpdateRawGeometry(string geometryKey)
        {
            try
            {
                // A missing workpiece is checked inside the try, so any exception after it becomes
                // a logged 400 with the exception message.
                if (Workpiece == null) return NotFound(ApiError.NoWorkpiece());

                // A null or empty key clears the raw geometry instead of looking anything up; the
                // notification still runs and clears the raw geometry cache.
                if (string.IsNullOrEmpty(geometryKey))
                {
                    Workpiece.InitGeom = null;
                    return Ok(new { shell = NotifyRawGeometryEdited() });
                }

                // Indexed values are plain objects, so the key must both exist (else 404) and hold
                // an IMakeXmlSource (else 409). The workpiece then refers to the same instance the
                // index holds.
                if (!IndexService.TryGetValue(geometryKey, out var obj))
                    return NotFound($"Key '{geometryKey}' not found");

                if (obj is not IMakeXmlSource raw)
                    return Conflict($"Key '{geometryKey}' is not an IMakeXmlSource");

                Workpiece.InitGeom = raw;
                return Ok(new { shell = NotifyRawGeometryEdited() });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "UpdateRawGeometry failed");
                return BadRequest(ex.Message);
            }
        }

        [HttpPost("[action]")]
        public ActionResult<object> CreateRawGeometry(string geometryKey, string geometryType)
        {
            try
            {
                if (Workpiece == null) return NotFound(ApiError.NoWorkpiece());

                if (geometryKey == null) geometryKey = Guid.NewGuid().ToString();

                // Maps a type name to a fresh default instance. The cast on the first arm gives
                // the switch its IMakeXmlSource type. "None", an empty string or null give null,
                // which clears the raw geometry. An unknown name throws ArgumentException, which
                // the catch below turns into a 400.
                var slot = geometryType switch
                {
                    "Box3d" => (IMakeXmlSource)GeomDefaults.NewBox3d(),
                    "Cylindroid" => new Cylindroid(),
                    "StlFile" => new StlFile(),
                    "TransformationGeom" => new TransformationGeom(),
                    "GeomCombination" => new GeomCombination(),
                    "CubeTreeFile" => new CubeTreeFile(),
                    "None" or "" or null => null,
                    _ => throw new ArgumentException($"Unknown geometry type: {geometryType}"),
                };
                // A null slot is never written to the index, and the response then reports an
                // empty geometryKey, so a key generated above is discarded unused.
                if (slot != null) IndexService[geometryKey] = slot;
                Workpiece.InitGeom = slot;
                var shell = NotifyRawGeometryEdited();
                return Ok(new
                {
                    geometryKey = slot == null ? string.Empty : geometryKey,
                    shell,
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "CreateRawGeometry failed");
                return BadRequest(ex.Message);
            }
        }

        [HttpPost("[action]")]
        public ActionResult<object> SetRawGeometryTransform(string geometryKey, string transformerType)
        {
            try
            {
                if (Workpiece == null) return NotFound(ApiError.NoWorkpiece());

                if (string.IsNullOrEmpty(geometryKey))
                    return BadRequest("geometryKey is required");

                // The transformer is applied to the current raw geometry. A non-null result that
                // is not an IMakeXmlSource is refused with 409 before anything is assigned, so the
                // workpiece stays unchanged.
                var result = GeomSlotTransform.Apply(Workpiece.InitGeom, transformerType);
                if (result != null && result is not IMakeXmlSource)
                    return Conflict($"A {KindNameUtil.KindName(result)} cannot be the raw geometry");

                // The slot is set first and the index is then updated under the caller's key. This
                // is why geometryKey is required even though the transform itself does not read
                // it.
                Workpiece.InitGeom = result as IMakeXmlSource;
                GeomSlotTransform.Reindex(IndexService, geometryKey, result);

                var shell = NotifyRawGeometryEdited();
                return Ok(new
                {
                    geometryKey = result == null ? string.Empty : geometryKey,
                    shell,
                });
            }
            catch (InvalidOperationException ex)
            {
                return Conflict(ex.Message);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "SetRawGeometryTransform failed");
                return BadRequest(ex.Message);
            }
        }

        /// <summary>Turns the CURRENT raw geometry instance into an index value: under the given
        /// index string, or under a freshly generated one (answered).</summary>
        [HttpPost("[action]")]
        public ActionResult<string> IndexCurrentRawGeometry(string geometryKey)
        {
            if (Workpiece == null) return NotFound(ApiError.NoWorkpiece());
            // With no raw geometry there is nothing to index, and the answer is an empty string
            // rather than an error, so callers must treat "" as "no geometry".
            if (Workpiece.InitGeom == null) return Ok(string.Empty);

            if (geometryKey == null) geometryKey = Guid.NewGuid().ToString();
            // A supplied key overwrites any existing index entry under that name. A null key gets
            // a new GUID, which is returned.
            IndexService[geometryKey] = Workpiece.InitGeom;
            return Ok(geometryKey);
        }

        [HttpPost("[action]")]
        public ActionResult ClearRawGeomCache()
        {
            if (Workpiece == null) return NotFound(ApiError.NoWorkpiece());
            // Clears the cached raw geometry and then asks the local project service to try
            // retiring the stock; the outcome of that attempt is not reported to the caller.
            WorkpieceService?.ClearRawGeomCache();
            LocalProjectService?.TryRetireStock();
            return Ok();
        }

        private List<ShellMessageDto> NotifyRawGeometryEdited(MessageCollector collector = null)
        {
            // Convenience overload for callers that do not need to know whether the setup followed
            // the edit.
            return NotifyRawGeometryEdited(out _, collector);
        }

        private List<ShellMessageDto> NotifyRawGeometryEdited(out bool followed, MessageCollector collector = null)
        {
            if (collector == null) collector = new MessageCollector();
            // followed is false when there is no local project service. The raw geometry cache is
            // cleared afterwards either way. A caller-supplied collector keeps its earlier
            // messages, so they also appear in the returned list.
            followed = LocalProjectService?.NotifySetupRawGeomEdited(collector) ?? false;
            WorkpieceService?.ClearRawGeomCache();
            return collector.ToShellDtos();
        }

        /// <summary>
        /// Same pattern as the raw-geometry notify but with no cache clearing; only
        /// SetInitResolution uses it.
        /// </summary>
        private List<ShellMessageDto> NotifyInitResolutionEdited(MessageCollector collector = null)
        {
            if (collector == null) collector = new MessageCollector();
            LocalProjectService?.NotifySetupInitResolutionEdited(collector);
            return collector.ToShellDtos();
        }

        private bool SetupFollowsNow
        {
            // True only when a local project service exists, no machining session is held, none is
            // beginning and StepNotBuiltYet reports no lock. BuildMeshedGeom uses it as a precheck
            // before touching the mesh.
            get
            {
                var lps = LocalProjectService;
                return lps != null
                    && lps.MachiningSession == null && !lps.IsSessionBeginning
                    && !StepNotBuiltYet.IsLocked(lps);
            }
        }

        [HttpPost("[action]")]
        public ActionResult UpdateIdealGeometry(string geometryKey)
        {
            try
            {
                if (Workpiece == null) return NotFound(ApiError.NoWorkpiece());

                // Clearing notifies first and then drops the ideal geometry cache, mirroring the
                // raw path.
                if (string.IsNullOrEmpty(geometryKey))
                {
                    Workpiece.IdealGeom = null;
                    var shell = NotifySetupEdited();
                    WorkpieceService?.ClearIdealGeomCache();
                    return Ok(new { shell });
                }

                if (!IndexService.TryGetValue(geometryKey, out var obj))
                    return NotFound($"Key '{geometryKey}' not found");

                // The ideal slot accepts any IGetStl, unlike the raw slot, which requires
                // IMakeXmlSource.
                if (obj is not IGetStl geometry)
                    return Conflict($"Key '{geometryKey}' is not an IGetStl");

                var old = Workpiece.IdealGeom;
                Workpiece.IdealGeom = geometry;
                var messages = NotifySetupEdited();
                // The cache is dropped only when a different instance is assigned. Re-posting the
                // key already in use still notifies but keeps the cache.
                if (!ReferenceEquals(old, geometry))
                    WorkpieceService?.ClearIdealGeomCache();
                return Ok(new { shell = messages });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "UpdateIdealGeometry failed");
                return BadRequest(ex.Message);
            }
        }

        /// <summary>Turns the CURRENT ideal geometry instance into an index value - same
        /// shape and purpose as IndexCurrentRawGeometry, the ideal side.</summary>
        [HttpPost("[action]")]
        public ActionResult<string> IndexCurrentIdealGeometry(string geometryKey)
        {
            if (Workpiece == null) return NotFound(ApiError.NoWorkpiece());
            // Ideal counterpart of IndexCurrentRawGeometry: "" when there is no ideal geometry,
            // otherwise the given or newly generated key.
            if (Workpiece.IdealGeom == null) return Ok(string.Empty);

            if (geometryKey == null) geometryKey = Guid.NewGuid().ToString();
            IndexService[geometryKey] = Workpiece.IdealGeom;
            return Ok(geometryKey);
        }

        [HttpPost("[action]")]
        public ActionResult<object> CreateIdealGeometry(string geometryKey, string geometryType)
        {
            try
            {
                if (Workpiece == null) return NotFound(ApiError.NoWorkpiece());

                if (geometryKey == null) geometryKey = Guid.NewGuid().ToString();

                // Offers fewer types than the raw slot: GeomCombination and CubeTreeFile are
                // absent here, so those names throw and end as 400. "None", "" or null clear the
                // ideal geometry.
                IGetStl instance = geometryType switch
                {
                    "Box3d" => GeomDefaults.NewBox3d(),
                    "Cylindroid" => new Cylindroid(),
                    "StlFile" => new StlFile(),
                    "TransformationGeom" => new TransformationGeom(),
                    "None" or "" or null => null,
                    _ => throw new ArgumentException($"Unknown geometry type: {geometryType}"),
                };
                if (instance != null) IndexService[geometryKey] = instance;
                Workpiece.IdealGeom = instance;
                var shell = NotifySetupEdited();
                // The ideal geometry cache is cleared unconditionally after a create, including
                // when the slot was cleared.
                WorkpieceService?.ClearIdealGeomCache();
                return Ok(new
                {
                    geometryKey = instance == null ? string.Empty : geometryKey,
                    shell,
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "CreateIdealGeometry failed");
                return BadRequest(ex.Message);
            }
        }

        [HttpPost("[action]")]
        public ActionResult<object> SetIdealGeometryTransform(string geometryKey, string transformerType)
        {
            try
            {
                if (Workpiece == null) return NotFound(ApiError.NoWorkpiece());

                if (string.IsNullOrEmpty(geometryKey))
                    return BadRequest("geometryKey is required");

                // Same flow as the raw transform, but the result must be an IGetStl and the ideal
                // cache is cleared after the notify.
                var result = GeomSlotTransform.Apply(Workpiece.IdealGeom, transformerType);
                if (result != null && result is not IGetStl)
                    return Conflict($"A {KindNameUtil.KindName(result)} cannot be the target geometry");

                Workpiece.IdealGeom = result as IGetStl;
                GeomSlotTransform.Reindex(IndexService, geometryKey, result);

                var shell = NotifySetupEdited();
                WorkpieceService?.ClearIdealGeomCache();
                return Ok(new
                {
                    geometryKey = result == null ? string.Empty : geometryKey,
                    shell,
                });
            }
            catch (InvalidOperationException ex)
            {
                return Conflict(ex.Message);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "SetIdealGeometryTransform failed");
                return BadRequest(ex.Message);
            }
        }

        [HttpPost("[action]")]
        public ActionResult ClearIdealGeomCache()
        {
            if (Workpiece == null) return NotFound(ApiError.NoWorkpiece());
            // Unlike ClearRawGeomCache, this makes no attempt to retire the stock.
            WorkpieceService?.ClearIdealGeomCache();
            return Ok();
        }

        /// <summary>
        /// The setup's one resolution edit.
        /// </summary>
        [HttpPut("init-resolution")]
        public ActionResult SetInitResolution([FromBody] double value)
        {
            try
            {
                if (Workpiece == null) return NotFound(ApiError.NoWorkpiece());
                // Rejects NaN, both infinities, zero and negatives; for example 0.05 is accepted
                // while 0 or -1 gives 400. The invariant formatting keeps the echoed number
                // culture-neutral.
                if (!double.IsFinite(value) || value <= 0)
                    return BadRequest(FormattableString.Invariant($"InitResolution must be positive and finite, got {value}"));

                // Order is: assign the value, mark the resolution as chosen, then notify. The
                // response echoes the value read back from the workpiece.
                Workpiece.InitResolution = value;
                LocalProjectService?.MarkInitResolutionChosen();
                var shell = NotifyInitResolutionEdited();
                return Ok(new
                {
                    initResolution = Workpiece.InitResolution,
                    shell,
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "SetInitResolution failed");
                return BadRequest(ex.Message);
            }
        }

        [HttpGet("resolution-cap")]
        public ActionResult<object> GetResolutionCap()
        {
            var wp = Workpiece;
            var ws = WorkpieceService;
            // Both the workpiece and its service are needed. Without either, the answer is
            // loaded=false rather than an error.
            if (wp == null || ws == null) return Ok(new { loaded = false });

            try
            {
                // Returns the reference width in mm and reports through the out parameters whether
                // it came from a meshed geometry and what grid minor was measured. A width of zero
                // or less means no reference is available.
                var width = LocalProjectService.ReferenceSizeForCap_mm(
                    out var meshedSource, out var gridMinor);

                // The grid is capped only when the license has a resolution cap and a positive
                // reference width exists. maxGridMinor_mm is null otherwise.
                var gridCapped = Hi.Licenses.LicenseCaps.HasResolutionCap && width > 0.0;
                // The source label is "meshedGeom" when the width came from a mesh,
                // "rawGeomBounds" when only a positive width exists, and null when there is no
                // width.
                var source = meshedSource ? "meshedGeom"
                    : width > 0.0 ? "rawGeomBounds" : null;
                var cbtrPath = wp.InitGeom is CubeTreeFile;
                var initRes = wp.InitResolution;
                return Ok(new
                {
                    loaded = true,
                    capped = Hi.Licenses.LicenseCaps.HasResolutionCap,
                    ratio = Hi.Licenses.LicenseCaps.ResolutionCapRatio,
                    referenceWidth_mm = width > 0.0 ? (double?)width : null,
                    referenceSource = source,
                    maxGridMinor_mm = gridCapped
                        ? (double?)Hi.Licenses.LicenseCaps.LicensedGridWidth_mm(width) : null,
                    initResolution = initRes,
                    // CBtr has no N and rides no rebuild - never overridden.
                    needsOverride = gridCapped &&
                        !cbtrPath && initRes < Hi.Licenses.LicenseCaps.LicensedGridWidth_mm(width) * (1.0 - 1e-9),
                    measured = gridMinor,
                    cbtrPath,
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "GetResolutionCap failed");
                return BadRequest(ex.Message);
            }
        }

        [HttpGet("meshed-geom")]
        public ActionResult<object> GetMeshedGeom()
        {
            var ws = WorkpieceService;
            if (Workpiece == null || ws == null) return Ok(new { loaded = false });

            // Only reads the last build report; it never starts a build. built is false whenever
            // no report exists.
            var report = ws.BuiltMeshedGeomReport;
            return Ok(new
            {
                loaded = true,
                built = report != null,
                report,
            });
        }

        /// <summary>
        /// POST: build (if needed) and return the meshed geometry. NotFound when no workpiece
        /// is loaded; Conflict when a session is alive or beginning or the player is locked.
        /// </summary>
        [HttpPost("meshed-geom/build")]
        [ProjectGenerationComparedOnArrival]
        public ActionResult<object> BuildMeshedGeom(bool rebuild = false)
        {
            var ws = WorkpieceService;
            if (Workpiece == null || ws == null) return NotFound(ApiError.NoWorkpiece());

            // Refused with 409 while the setup cannot follow edits, before any mesh work or cache
            // change.
            if (!SetupFollowsNow)
                return Conflict(new { built = false, error = BuildRefusedMessage });

            // With no raw geometry the request counts as handled (built=true), but meshBuilt=false
            // and the report is null.
            if (Workpiece.InitGeom == null)
                return Ok(new
                {
                    built = true,
                    meshBuilt = false,
                    error = "The workpiece has no raw geometry.",
                    report = (MeshedGeomBuildReport)null,
                    shell = new List<ShellMessageDto>(),
                });

            var messages = new MessageCollector();
            try
            {
                // With rebuild=true the cached mesh is discarded first, so the build
                // below constructs fresh.
                if (rebuild)
                {
                    bool notified;
                    // Rebuild goes through the raw-edit notification, which also clears the raw
                    // geometry cache, and writes into the same collector as the build. If the
                    // setup did not follow, the rippled messages are returned with the 409.
                    var rippled = NotifyRawGeometryEdited(out notified, messages);
                    if (!notified)
                        return Conflict(new { built = false, error = BuildRefusedMessage, rippled });
                }
                // Warnings are reset before the build so the report reflects this build only. The
                // build runs with no cancellation.
                ws.ResetBuildWarnings();
                var mesh = ws.GetOrBuildMeshedGeom(
                    System.Threading.CancellationToken.None,
                    messages);
                // Only messages of Warning severity or above reach the server log. All messages go
                // back to the client through shell.
                foreach (var msg in messages.Messages)
                    if (msg.GetSeverity() >= MessageSeverity.Warning)
                        Logger.LogWarning("{Id}: {Message}", msg.GetId(), msg.GetNotification());
                return Ok(new
                {
                    built = true,
                    meshBuilt = mesh != null,
                    report = ws.BuiltMeshedGeomReport,
                    shell = messages.ToShellDtos(),
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "BuildMeshedGeom failed");
                // Build failures still answer 200, with built=false, the exception message and
                // whatever messages were collected before the failure.
                return Ok(new { built = false, error = ex.Message, shell = messages.ToShellDtos() });
            }
        }

        /// <summary>Loads the workpiece material from a file under the chosen root and stores
        /// its project-relative path.</summary>
        [HttpPost("workpiece-material/load")]
        public ActionResult LoadWorkpieceMaterial([FromBody] LoadRequest request, [FromQuery] string ifProjectDirectory = null)
        {
            // A moved root is checked first, before the workpiece check, and its refusal is
            // returned as is.
            var moved = MovedBeforeLookup(request, ifProjectDirectory);
            if (moved != null) return moved;
            if (Workpiece == null) return NotFound(ApiError.NoWorkpiece());

            if (!TryResolveFile(request, ifProjectDirectory, out var absolute, out var projectDir, out var refusal))
                return refusal;

            try
            {
                var progress = ActionProgress<object>.FromLogger(Logger);
                var material = XFactory.GenByFile<WorkpieceMaterial>(
                    Path.GetDirectoryName(absolute), Path.GetFileName(absolute), progress);
                // A file that parses to nothing answers 200 with success=false, matching the shape
                // of the other load failures.
                if (material == null)
                    return Ok(new { success = false, message = "Failed to materialize WorkpieceMaterial from file" });

                // The stored path is computed before the workpiece is changed, so an exception
                // here leaves both the material and its path untouched.
                var stored = ProjectFileRef.StoreForProject(material, absolute, projectDir, Roots);
                Workpiece.WorkpieceMaterial = material;
                Workpiece.WorkpieceMaterialFile = stored;

                var collector = new MessageCollector();
                // The setup notification and the thermal checks share one collector. The
                // response's shell is the list returned by MaterialLoadMessages.OfThermalChecks.
                this.NotifySetupEdited(collector);
                var thermalMessages = MaterialLoadMessages.OfThermalChecks(
                    material,
                    "Workpiece.WorkpieceMaterial",
                    wearCurveRoles: null,
                    detail: Hi.Physics.MaterialThermalConstantCheck.DescribeContext(
                        null, Workpiece.WorkpieceMaterialFile),
                    logger: Logger,
                    collector: collector);
                return Ok(new
                {
                    success = true,
                    materialName = material.Name,
                    materialNote = material.Note,
                    relFile = Workpiece.WorkpieceMaterialFile,
                    shell = thermalMessages,
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "LoadWorkpieceMaterial failed");
                return Ok(new { success = false, message = ex.Message });
            }
        }

        /// <summary>Loads the cutting parameters from a file under the chosen root and stores
        /// its project-relative path.</summary>
        [HttpPost("cutting-parameter/load")]
        public ActionResult LoadCuttingPara([FromBody] LoadRequest request, [FromQuery] string ifProjectDirectory = null)
        {
            var moved = MovedBeforeLookup(request, ifProjectDirectory);
            if (moved != null) return moved;
            if (Workpiece == null) return NotFound(ApiError.NoWorkpiece());

            // Resolution failures are returned directly: a missing relFile, an unresolvable root,
            // an invalid path, a path escaping the root, or a missing file.
            if (!TryResolveFile(request, ifProjectDirectory, out var absolute, out var projectDir, out var refusal))
                return refusal;

            // Whether the file loaded or failed, the messages go back with the result.
            var collector = new MessageCollector();
            try
            {
                // Unlike the material load, this load reports into the collector, so parse
                // messages are kept even when the result is null.
                var para = XFactory.GenByFile<ICuttingPara>(
                    Path.GetDirectoryName(absolute), Path.GetFileName(absolute), collector);
                foreach (var msg in collector.Messages)
                    if (msg.GetSeverity() >= MessageSeverity.Warning)
                        Logger.LogWarning("{Id}: {Message}", msg.GetId(), msg.GetNotification());
                if (para == null)
                {
                    // The last message of Error severity or above explains the failure, with a
                    // fixed fallback text when none was recorded.
                    var why = collector.Messages
                        .LastOrDefault(m => m.GetSeverity() >= MessageSeverity.Error)
                        ?.GetNotification();
                    return Ok(new { success = false,
                        message = string.IsNullOrEmpty(why) ? "Failed to materialize ICuttingPara from file" : why,
                        shell = collector.ToShellDtos() });
                }
                var stored = ProjectFileRef.StoreForProject(para, absolute, projectDir, Roots);
                Workpiece.CuttingPara = para;
                Workpiece.CuttingParaFile = stored;
                // The setup notification adds to the load collector, so shell carries both the
                // load messages and the setup messages. The response reuses the materialName and
                // materialNote field names.
                var shell = NotifySetupEdited(collector);
                return Ok(new
                {
                    success = true,
                    materialName = para.Name,
                    materialNote = para.Note,
                    relFile = Workpiece.CuttingParaFile,
                    shell,
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "LoadCuttingPara failed");
                return Ok(new { success = false, message = ex.Message,
                    shell = collector.ToShellDtos() });
            }
        }

        [HttpPost("workpiece-material/untrack")]
        public ActionResult UntrackWorkpieceMaterial()
        {
            if (Workpiece == null) return NotFound(ApiError.NoWorkpiece());
            // Untracking clears only the recorded file path. The loaded object stays, so the
            // returned name and note still describe it, and relFile comes back empty.
            Workpiece.WorkpieceMaterialFile = null;
            var collector = new MessageCollector();
            var shell = NotifySetupEdited(collector);
            return Ok(new { success = true, materialName = Workpiece.WorkpieceMaterial?.Name ?? "",
                materialNote = Workpiece.WorkpieceMaterial?.Note ?? "", relFile = string.Empty, shell });
        }

        [HttpPost("cutting-parameter/untrack")]
        public ActionResult UntrackCuttingPara()
        {
            if (Workpiece == null) return NotFound(ApiError.NoWorkpiece());
            // Cutting-parameter counterpart: the path is cleared, the in-memory parameters stay,
            // and the setup is notified.
            Workpiece.CuttingParaFile = null;
            var collector = new MessageCollector();
            var shell = NotifySetupEdited(collector);
            return Ok(new { success = true, materialName = Workpiece.CuttingPara?.Name ?? "",
                materialNote = Workpiece.CuttingPara?.Note ?? "", relFile = string.Empty, shell });
        }

        /// <summary>
        /// Reads the slot-scoped diff settings.
        /// </summary>
        /// <returns>Returns the diff settings or a not-loaded result.</returns>
        [HttpGet("diff-settings")]
        public ActionResult<object> GetDiffSettings()
        {
            var ws = WorkpieceService;
            if (ws == null || Workpiece == null) return Ok(new { loaded = false });

            // effectiveRadius is filled only when a diff overlay exists; otherwise it is null.
            return Ok(new
            {
                loaded = true,
                diffVisualRadius = ws.DiffVisualRadius_mm,
                effectiveRadius = ws.HasDiffOverlay ? (double?)ws.DetectionRadius_mm : null,
                hasOverlay = ws.HasDiffOverlay,
            });
        }

        /// <summary>
        /// Updates the diff settings. Currently only DiffVisualRadius can be
        /// updated; other fields are ignored. Returns the same shape as GET.
        /// </summary>
        [HttpPost("diff-settings")]
        public ActionResult<object> UpdateDiffSettings([FromBody] DiffSettingsDto dto)
        {
            var ws = WorkpieceService;
            if (ws == null || Workpiece == null) return NotFound(ApiError.NoWorkpiece());

            // The pattern extracts the value from the nullable. A null body or an absent field
            // gives 400.
            if (dto?.DiffVisualRadius is not { } newRadius)
                return BadRequest("diffVisualRadius is required");
            // For example, 2.5 is accepted, while 0, a negative value or NaN gives 400.
            if (!double.IsFinite(newRadius) || newRadius <= 0)
                return BadRequest(FormattableString.Invariant($"diffVisualRadius must be finite and positive, got {newRadius}"));

            try
            {
                // The radius is written through the local project service but read back from the
                // workpiece service, so the response shows what that service reports after the
                // change.
                LocalProjectService.DiffVisualRadius_mm = newRadius;
                return Ok(new
                {
                    loaded = true,
                    diffVisualRadius = ws.DiffVisualRadius_mm,
                    effectiveRadius = ws.HasDiffOverlay ? (double?)ws.DetectionRadius_mm : null,
                    hasOverlay = ws.HasDiffOverlay,
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "UpdateDiffSettings failed");
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Reports setup-scoped setup equipment edits through the layered notify policy.
        /// </summary>
        /// <param name="collector">Receives notification messages.</param>
        /// <returns>Returns the generated shell messages.</returns>
        private List<ShellMessageDto> NotifySetupEdited(MessageCollector collector = null)
        {
            // A supplied collector keeps its earlier messages, so they appear in the returned list
            // together with the equipment-edit messages.
            if (collector == null) collector = new MessageCollector();
            LocalProjectService?.NotifySetupEquipmentEdited(collector);
            return collector.ToShellDtos();
        }

        private ActionResult MovedBeforeLookup(LoadRequest request, string ifProjectDirectory)
        {
            // Only requests that name a file are checked. Null means "no refusal" and lets the
            // caller go on, and a missing file name is then reported by TryResolveFile.
            if (string.IsNullOrWhiteSpace(request?.RelFile)) return null;
            var refusal = Roots.MovedFrom(request.RootName, ifProjectDirectory);
            return refusal?.ToResult();
        }

        /// <summary>Resolves the requested file under its chosen root.</summary>
        private bool TryResolveFile(LoadRequest request, string ifProjectDirectory, out string absolute, out string projectDir, out ActionResult error)
        {
            // Every out value is cleared up front so the early returns leave them null. A later
            // failure may leave projectDir or absolute already set.
            absolute = null; projectDir = null; error = null;
            if (string.IsNullOrWhiteSpace(request?.RelFile))
            {
                error = BadRequest(new { success = false, message = "relFile is required" });
                return false;
            }
            if (!Roots.TryResolveRoot(request.RootName, ifProjectDirectory, out var root, out var note, out var moved))
            {
                error = moved?.ToResult() ?? BadRequest(new { success = false, message = note });
                return false;
            }
            projectDir = Roots.ProjectDirectoryFor(request.RootName, root);
            // Backslashes become forward slashes, so a Windows-style relative path combines the
            // same way on any host.
            var rel = request.RelFile.Replace('\\', '/');
            // GetFullPath collapses ".." segments; for root "/data" and rel "../x" it yields "/x".
            // The root check below then sees the real target rather than the raw text.
            try { absolute = Path.GetFullPath(Path.Combine(root, rel)); }
            catch (Exception ex)
            {
                error = BadRequest(new { success = false, message = $"Invalid path: {ex.Message}" });
                return false;
            }
            if (!Roots.TryHoldUnderRoot(root, absolute, PathAccess.ReadNonDelete, out var refusal))
            {
                error = BadRequest(Roots.PathRefusalBody(refusal, rel,
                    new { success = false, message = "Path escapes the chosen root" }));
                return false;
            }
            // A missing file answers 200 with success=false rather than 404, matching the load
            // endpoints' failure shape.
            if (!System.IO.File.Exists(absolute))
            {
                error = Ok(new { success = false, message = $"File not found: {rel}" });
                return false;
            }
            return true;
        }

        private static string ClassifyRawGeomCategory(IMakeXmlSource raw)
        {
            // null for no geometry, "MeshedGeometry" for CubeTreeFile or CubeTree, and
            // "CommonGeometry" for any other raw geometry.
            if (raw == null) return null;
            if (raw is CubeTreeFile || raw is CubeTree) return "MeshedGeometry";
            return "CommonGeometry";
        }

        /// <summary>
        /// Provides data transfer for diff settings data.
        /// </summary>
        public sealed class DiffSettingsDto
        {
            /// <summary>
            /// Nullable so that an absent field can be told apart from a supplied value and
            /// rejected.
            /// </summary>
            public double? DiffVisualRadius { get; set; }
        }

        /// <summary>
        /// Represents a file selected relative to a named root.
        /// </summary>
        public sealed class LoadRequest
        {
            /// <summary>
            /// RootName selects the root through the resolver, and RelFile is the path below it,
            /// with either slash accepted.
            /// </summary>
            public string RootName { get; set; }
            public string RelFile { get; set; }
        }
    }
}
