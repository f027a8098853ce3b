/*
 * An ASP.NET Core API controller that edits the milling cutter held by a tool in the local
 * project's tool house. It covers the shaper profile, fluting, general and insert fields,
 * optimization limits, integral mode, inner beam and area-equivalent core, upper-beam body,
 * materials and coating layers. Every action first resolves the tool by id through GetMillingTool
 * and answers 404 when it is absent, then either requires an existing MillingCutter or creates a
 * default one through EnsureMillingCutter before changing it. Geometry edits end in
 * ResyncCutterTopology, while physical-property edits call ClearCache directly, and some also tell
 * the local project service that the tool house changed. Geometry objects are published to the
 * shared IndexService under caller or session keys, replies are mostly shaped by CutterDtoBuilder,
 * and material files are located through NamedRootResolver before they are read.
 */
using Hi.MachiningProcs;
using Hi.Milling.Apts;
using Hi.Milling.Cutters;
using Hi.Milling.FluteContours;
using Hi.Milling.MillingTools;
using SyleMex_webservice.Common;
using SyleMex_webservice.Execution;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SyleMex_webservice.Mech
{
    /// <summary>
    /// Routed under api/[controller]. The two custom attributes on this line apply to every action,
    /// and GetInnerBeam and GetUpperBeam additionally carry AllowWhilePlayerLocked.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [HeldToProjectGeneration, RefuseWhilePlayerLocked(PlayerLockedEdit.ToolHouse)]
    public class CutterController : ControllerBase
    {
        // The shared read-failure report for every read this controller makes of a cutter.
        private System.Func<Exception, object> CutterReadError(int id) =>
            CutterDtoBuilder.LogAndScrubReadError(Logger, Roots, id);
        /// <summary>
        /// The shared key/object registry that clients pick cutters and geometry from, and that
        /// several endpoints write geometry into so other requests can reach it by key.
        /// </summary>
        private IndexService IndexService { get; }
        private IProjectService ProjectService { get; }
        /// <summary>
        /// Resolves named file roots for material loads and scrubs absolute paths out of error text
        /// before it reaches a client.
        /// </summary>
        private NamedRootResolver Roots { get; }
        /// <summary>
        /// Re-read on every access rather than cached, so it follows whichever local project is
        /// current; it is null when ProjectService or its local service is null.
        /// </summary>
        private LocalProjectService LocalProjectService => ProjectService?.GetLocalProjectService();
        /// <summary>
        /// Null whenever there is no local project service, which makes GetMillingTool return null,
        /// so every action then answers 404 for any id.
        /// </summary>
        private Hi.Machining.MachiningToolHouse ToolHouse => LocalProjectService?.MachiningToolHouse;
        private Microsoft.Extensions.Logging.ILogger<CutterController> Logger { get; }

        /// <summary>
        /// All four dependencies come from ASP.NET Core dependency injection; the controller keeps
        /// no other state between requests.
        /// </summary>
        public CutterController(IndexService indexService, IProjectService projectService, NamedRootResolver roots,
                                Microsoft.Extensions.Logging.ILogger<CutterController> logger)
        {
            IndexService = indexService;
            ProjectService = projectService;
            Roots = roots;
            Logger = logger;
        }

        /// <summary>
        /// Returns null in three cases: no tool house, no entry under the id, or an entry that is
        /// not a MillingTool. The comparison with true turns the null produced by the
        /// null-conditional call into false. Every action maps this null to a 404 with
        /// ApiError.ToolNotFound.
        /// </summary>
        private Hi.Milling.MillingTools.MillingTool GetMillingTool(int id) =>
            ToolHouse?.TryGetValue(id, out var t) == true ? t as Hi.Milling.MillingTools.MillingTool : null;

        /// <summary>
        /// Builds the reply body for a cutter, passing along any load messages, and routes any read
        /// failure while building through CutterReadError bound to this tool id.
        /// </summary>
        private object CutterDto(int id, MillingCutter mc, List<ShellMessageDto> messages = null) =>
            CutterDtoBuilder.Build(mc, messages, CutterReadError(id));

        /// <summary>
        /// Runs after each geometry edit. A tool whose cutter is not a MillingCutter skips the
        /// cache clear but is still realigned, and a null tool makes both steps no-ops.
        /// </summary>
        private static void ResyncCutterTopology(Hi.Milling.MillingTools.MillingTool mt)
        {
            // The cache is cleared before the anchor is realigned, so the alignment by exposed
            // cutter height runs only after the edit has invalidated the cutter's cached state.
            if (mt?.Cutter is MillingCutter mc) mc.ClearCache();
            mt?.AlignAnchorByExposedCutterHeight();
        }

        #region Create / Clear cutter

        /// <summary>
        /// Gives the tool a MillingCutter if it has none, or has a cutter of another kind, and
        /// returns the cutter's description. An existing MillingCutter is returned as it is.
        /// </summary>
        [HttpPost("EnsureCutter")]
        public ActionResult EnsureCutter([FromQuery] int toolId)
        {
            try
            {
                var mt = GetMillingTool(toolId);
                if (mt == null) return NotFound(ApiError.ToolNotFound(toolId));

                // EnsureMillingCutter also clears the tool's CutterFile when it has to create a
                // cutter, so a newly created cutter never points at the previous cutter's file.
                var mc = EnsureMillingCutter(mt);
                return Ok(CutterDto(toolId, mc));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to ensure cutter for tool {Id}", toolId);
                // Unlike InstallCutter, the raw exception message is returned without path
                // scrubbing.
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>
        /// Removes the tool's cutter altogether; later edit endpoints that call EnsureMillingCutter
        /// will start again from a default cutter.
        /// </summary>
        [HttpPost("ClearCutter")]
        public ActionResult ClearCutter([FromQuery] int toolId)
        {
            try
            {
                var mt = GetMillingTool(toolId);
                if (mt == null) return NotFound(ApiError.ToolNotFound(toolId));

                // The cutter and its file reference are cleared together, so the tool keeps no
                // file reference for a cutter it no longer holds.
                mt.Cutter = null;
                mt.CutterFile = null;
                // The tool house is flagged as changed so the project service sees the removal.
                LocalProjectService?.NotifyToolHouseChanged();
                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to clear cutter for tool {Id}", toolId);
                return StatusCode(500, ex.Message);
            }
        }

        #endregion

        #region Install cutter from model (IndexService)

        /// <summary>
        /// Installs the object a client placed in IndexService under cutterKey as the tool's
        /// cutter. The tool, key and type checks run before the try block, so only the install
        /// itself is covered by the 500 handler.
        /// </summary>
        [HttpPost("{id}/install")]
        public ActionResult InstallCutter(int id, [FromQuery] string cutterKey)
        {
            var mt = GetMillingTool(id);
            if (mt == null) return NotFound(ApiError.ToolNotFound(id));
            // An empty or null key is refused before IndexService is touched.
            if (string.IsNullOrEmpty(cutterKey)) return BadRequest("cutterKey is required");

            // A key with no entry answers 404 and leaves both the tool and the index unchanged.
            if (!IndexService.TryGetValue(cutterKey, out var obj))
                return NotFound($"Key '{cutterKey}' not found");
            // A picked object that is not an ICutter answers 409. When the key held null, the
            // reply names "nothing" instead of a type.
            if (obj is not Hi.Machining.ICutter newCutter)
            {
                // A pick that is not a cutter is undone: the key goes back to the tool's own cutter,
                // or is removed where the tool has none.
                if (mt.Cutter != null) IndexService[cutterKey] = mt.Cutter;
                else IndexService.TryRemove(cutterKey, out _);
                // The reply reports the type name of whatever was picked.
                return Conflict($"The picked object is a {obj?.GetType().Name ?? "nothing"}, not a cutter.");
            }

            try
            {
                // Reinstalling the tool's own cutter instance skips the swap, but still clears the
                // file references below and resyncs the topology.
                if (!ReferenceEquals(newCutter, mt.Cutter))
                {
                    // A cutter that already belongs to another assembly is copied, not taken over;
                    // a detached cutter installs in place.
                    var given = ((Hi.Mech.Topo.IGetAsmb)newCutter).GetAsmb();
                    // An attached cutter is replaced by its duplicate only when Duplicate returns
                    // an ICutter. Otherwise the next branch refuses with 409 before the tool is
                    // changed.
                    if (given?.Parent != null &&
                        ((Hi.Common.IDuplicate)newCutter).Duplicate() is Hi.Machining.ICutter copy) newCutter = copy;
                    else if (given?.Parent != null)
                        return Conflict("The pasted cutter belongs to another tool and cannot be copied.");

                    (mt.Cutter as MillingCutter)?.ClearCache();
                    // The old cutter's cache is cleared on the line above, before it is detached,
                    // and the new or copied cutter then takes its place.
                    mt.Cutter = newCutter;
                    // The key is pointed at the installed instance, which is the copy when one was
                    // made, so the key and the tool share one object.
                    IndexService[cutterKey] = newCutter;
                }
                // Only file references are dropped: the cutter and its flute and shank material
                // objects stay. This happens even when the same cutter was reinstalled.
                mt.CutterFile = null;
                if (newCutter is MillingCutter mc)
                {
                    mc.FluteMaterialFile = null;
                    mc.ShankMaterialFile = null;
                }

                // The resync is followed by a tool-house notification, so the project sees the new
                // cutter.
                ResyncCutterTopology(mt);
                LocalProjectService?.NotifyToolHouseChanged();

                Logger.LogDebug("Installed cutter {Type} on tool {Id}", newCutter.GetType().Name, id);
                // The reply carries the id, the installed type name and, for a MillingCutter, the
                // thermal-constant checks of its materials; other cutter kinds get an empty
                // message list.
                return Ok(new
                {
                    id,
                    type = newCutter.GetType().Name,
                    messages = newCutter is MillingCutter installed
                        ? ThermalChecksOfInstalledCutter(installed, id)
                        : new List<ShellMessageDto>(),
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "InstallCutter failed for tool {Id}", id);
                // Absolute paths in the exception text are scrubbed through Roots before the text
                // goes back in the 500.
                return StatusCode(500, Roots.ScrubAbsolutePaths(ex.Message));
            }
        }

        // The thermal-constant checks of every material an installed cutter carries: the flute
        // material (standing for the shank too on a solid-end cutter), a distinct shank material,
        // and each coating layer's.
        private List<ShellMessageDto> ThermalChecksOfInstalledCutter(MillingCutter mc, int id)
        {
            // One collector is handed to every check call in this method.
            var collector = new Hi.Common.Messages.MessageCollector();
            // In solid-end mode the flute check labels both the flute and the shank member,
            // because the shank is not checked separately in that mode.
            bool solidEnd = mc.IntegralMode == Hi.Milling.Cutters.MillingCutter.IntegralModeEnum.SolidEnd;
            // Each call's result is assigned to messages, so the list returned at the end is the
            // one from the last call made.
            var messages = MaterialLoadMessages.OfThermalChecks(
                mc.FluteMaterial,
                solidEnd ? "MillingCutter.FluteMaterial, MillingCutter.ShankMaterial" : "MillingCutter.FluteMaterial",
                "MillingCutter.FluteMaterial",
                Hi.Physics.MaterialThermalConstantCheck.DescribeContext($"tool [{id}]", mc.FluteMaterialFile),
                Logger, collector);
            // A distinct shank is checked only in insert-end mode, and only when it is not the
            // very same object as the flute material, which the first call already covered.
            if (!solidEnd && !ReferenceEquals(mc.ShankMaterial, mc.FluteMaterial))
                messages = MaterialLoadMessages.OfThermalChecks(
                    mc.ShankMaterial, "MillingCutter.ShankMaterial", null,
                    Hi.Physics.MaterialThermalConstantCheck.DescribeContext($"tool [{id}]", mc.ShankMaterialFile),
                    Logger, collector);
            // A null coating list counts as zero layers, so only the flute check (and the shank
            // check, where it applies) runs.
            for (int i = 0; i < (mc.CoatingLayerList?.Count ?? 0); i++)
            {
                // The indexed member path, e.g. MillingCutter.CoatingLayerList[1].Material for the
                // second layer, is passed as both labels of that layer's check.
                var path = $"MillingCutter.CoatingLayerList[{i}].Material";
                // Layers have no stored file, so their context is described with a null file.
                messages = MaterialLoadMessages.OfThermalChecks(
                    mc.CoatingLayerList[i].Material, path, path,
                    Hi.Physics.MaterialThermalConstantCheck.DescribeContext($"tool [{id}]", null),
                    Logger, collector);
            }
            // Returns the list from the most recent check call.
            return messages;
        }

        #endregion

        #region Shaper Profile

        /// <summary>
        /// Replaces the cutter's shaper profile with an APT built from the body. The type is
        /// matched case-insensitively under a long or short name, e.g. "TaperApt" or "taper". An
        /// unknown name throws ArgumentException, which the catch turns into a 400.
        /// </summary>
        [HttpPut("{id}/shaper-profile")]
        public ActionResult SetShaperProfile(int id, [FromBody] ShaperProfileDto dto)
        {
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));

                // The taper check runs before EnsureMillingCutter, so a refused Rz leaves the tool
                // exactly as it was and creates no default cutter.
                if (dto.AptType?.ToLowerInvariant() is "taperapt" or "taper")
                {
                    // A taper's Rz is fully determined, so the client may omit it and let the
                    // service derive Rz = D/2 × tan(Alpha) (TaperApt.SelfAgreeingRz_mm); an Rz it
                    // does send must still agree with D and Alpha within the solid-model threshold,
                    // where disagreement refuses rather than being corrected or silently kept.
                    double derivedRz = TaperApt.SelfAgreeingRz_mm(dto.Diameter_mm, dto.Alpha_deg.GetValueOrDefault() * Math.PI / 180.0);
                    // Only an Rz that was sent is compared, and the tolerance is derived from the
                    // diameter. An Rz that is off by more than that tolerance is refused with the
                    // derived value quoted.
                    if (dto.Rz_mm is { } sentRz
                        && Math.Abs(sentRz - derivedRz) > GeneralApt.SelfAgreementTolerance_mm(dto.Diameter_mm))
                        return BadRequest(new { success = false, error = System.FormattableString.Invariant(
                            $"TaperApt rz_mm {sentRz:G6} does not agree with D {dto.Diameter_mm:G6} and Alpha {dto.Alpha_deg.GetValueOrDefault():G6} deg: ")
                            + System.FormattableString.Invariant(
                            $"a taper is a sharp-cornered profile whose Rz must be D/2 tan(Alpha) = {derivedRz:G6} mm, so API clients omit rz_mm and it is derived. ")
                            + "A tapered ball end mill is a General APT with Rr 0, Rz = Rc and D = 2 Rc (1 - sin Beta) / cos Beta." });
                    // The derived value replaces any sent Rz, even one that agreed within
                    // tolerance, so the TaperApt built below always carries the exact derived Rz.
                    dto.Rz_mm = derivedRz;
                }

                // The cutter is created only after the taper check, so a request that fails that
                // check does not add one.
                var mc = EnsureMillingCutter(mt);
                // Missing optional numbers fall back to 0 through GetValueOrDefault, so a
                // ColumnApt sent without Rc_mm gets Rc 0.
                IAptBased apt = dto.AptType?.ToLowerInvariant() switch
                {
                    "columnapt" or "column" => new ColumnApt { Diameter_mm = dto.Diameter_mm, Rc_mm = dto.Rc_mm.GetValueOrDefault(), FluteHeight_mm = dto.FluteHeight_mm },
                    "coneapt" or "cone" => new ConeApt { Diameter_mm = dto.Diameter_mm, Alpha_deg = dto.Alpha_deg.GetValueOrDefault(), FluteHeight_mm = dto.FluteHeight_mm },
                    "ballapt" or "ball" => new BallApt { Diameter_mm = dto.Diameter_mm, FluteHeight_mm = dto.FluteHeight_mm },
                    "taperapt" or "taper" => new TaperApt { Diameter_mm = dto.Diameter_mm, Rz_mm = dto.Rz_mm.GetValueOrDefault(), Alpha_deg = dto.Alpha_deg.GetValueOrDefault(), Beta_deg = dto.Beta_deg.GetValueOrDefault(), FluteHeight_mm = dto.FluteHeight_mm },
                    "general" or "generalapt" => new GeneralApt { Diameter_mm = dto.Diameter_mm, Rc_mm = dto.Rc_mm.GetValueOrDefault(), Rr_mm = dto.Rr_mm.GetValueOrDefault(), Rz_mm = dto.Rz_mm.GetValueOrDefault(), Alpha_deg = dto.Alpha_deg.GetValueOrDefault(), Beta_deg = dto.Beta_deg.GetValueOrDefault(), FluteHeight_mm = dto.FluteHeight_mm },
                    _ => throw new ArgumentException($"Unknown APT type: {dto.AptType}"),
                };
                // The whole profile is replaced with a new AptProfile, so fields of the previous
                // APT are not carried over.
                mc.ShaperProfile = new AptProfile { Apt = apt };
                // The resync clears the cache and realigns the anchor after the new profile is
                // set.
                ResyncCutterTopology(mt);

                Logger.LogDebug("Set shaper profile for tool {Id}: {AptType} D={D}", id, dto.AptType, dto.Diameter_mm);
                return Ok(CutterDto(id, mc));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to set shaper profile for tool {Id}", id);
                // Any failure, including an unknown APT type, answers 400 with the exception
                // message.
                return BadRequest(ex.Message);
            }
        }

        #endregion

        #region Fluting

        /// <summary>
        /// Replaces the cutter's fluting with either a uniform fluting built around one base flute
        /// contour, or an empty free fluting.
        /// </summary>
        [HttpPut("{id}/fluting")]
        public ActionResult SetFluting(int id, [FromBody] FlutingDto dto)
        {
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));

                // The cutter is created before the type is checked, so a request with an
                // unsupported type still leaves a tool that lacked a MillingCutter with a default
                // one.
                var mc = EnsureMillingCutter(mt);

                // A null type becomes null and falls through to the unsupported branch.
                var fluteType = dto.Type?.ToLowerInvariant();
                // Both the long and the short names are accepted, e.g. "UniformFluting" or
                // "uniform".
                if (fluteType is "uniformfluting" or "uniform")
                {
                    // The cutter is passed as the z-r list host only through an as-cast, so the
                    // side contour receives null if the cutter does not implement IGetZrList. Only
                    // the const-helix contour takes the host.
                    var zrHost = mc as Hi.Geom.IGetZrList;
                    // An absent or unrecognised side contour comes back as null rather than
                    // failing.
                    var sideContour = BuildSideContour(dto.SideContour, zrHost);
                    // An absent or unrecognised bottom contour also comes back as null.
                    var bottomContour = BuildBottomContour(dto.BottomContour);

                    // A missing flute offset angle reads as 0 degrees.
                    var baseFluteContour = new FluteContour
                    {
                        FluteOffsetAngle_deg = dto.FluteOffsetAngle_deg.GetValueOrDefault(),
                        BaseSideContour = sideContour,
                        BaseBottomContour = bottomContour,
                    };

                    // A missing TrackNum defaults to 2.
                    mc.Fluting = new UniformFluting
                    {
                        TrackNum = dto.TrackNum.GetValueOrDefault(2),
                        BaselineOneContour = baseFluteContour,
                    };
                }
                else if (fluteType is "freefluting" or "free")
                {
                    // A new FreeFluting replaces the current fluting even when it already was free
                    // fluting, so earlier contours are not carried over. Contours are then added
                    // through the fluting/contours endpoints.
                    mc.Fluting = new FreeFluting();
                }
                else
                {
                    // The 400 names the two accepted short forms.
                    return BadRequest($"Unsupported fluting type: {dto.Type}. Use 'uniform' or 'free'.");
                }

                // The resync clears the cache and realigns the anchor for the new fluting.
                ResyncCutterTopology(mt);

                Logger.LogDebug("Set fluting for tool {Id}: {Type} TrackNum={TrackNum}", id, dto.Type, dto.TrackNum);
                return Ok(CutterDto(id, mc));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to set fluting for tool {Id}", id);
                return BadRequest(ex.Message);
            }
        }

        #endregion

        #region General Properties

        /// <summary>
        /// A partial update of hone radius, relief angle and shank mass or mass mode. Every refusal
        /// that needs no change to the cutter runs before EnsureMillingCutter, and a failed return
        /// to the volume estimate is rolled back before the 400.
        /// </summary>
        [HttpPut("{id}/general")]
        public ActionResult SetGeneral(int id, [FromBody] GeneralDto dto)
        {
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));

                // A mode outside the enum or a mass that is not a positive finite number is refused
                // with a 400. Compared through the typed value, never the raw int.
                if (dto.ShankMassAssignmentMode is Hi.Milling.Cutters.MillingCutter.MassAssignmentMode modeSent
                    && !Enum.IsDefined(typeof(Hi.Milling.Cutters.MillingCutter.MassAssignmentMode), modeSent))
                    return BadRequest($"ShankMassAssignmentMode must be Custom or EvaluateByVolume; got {(int)modeSent}.");
                // NaN, infinities, zero and negatives are all refused, e.g. 0 or -5 g answers 400.
                if (dto.ShankMass_g is { } shankMassSent
                    && (!double.IsFinite(shankMassSent) || shankMassSent <= 0.0))
                    return BadRequest(System.FormattableString.Invariant(
                        $"ShankMass_g must be a positive finite number of grams; got {shankMassSent}."));

                // A mass sent together with EvaluateByVolume is refused: the mass alone is held, and
                // EvaluateByVolume alone returns to the volume estimate.
                if (dto.ShankMass_g.HasValue
                    && dto.ShankMassAssignmentMode is Hi.Milling.Cutters.MillingCutter.MassAssignmentMode.EvaluateByVolume)
                    return BadRequest("ShankMass_g cannot be sent together with ShankMassAssignmentMode=EvaluateByVolume: send the mass alone to hold it, or the mode alone to return to the volume estimate.");

                // Null when the tool has no MillingCutter yet, or has a cutter of another kind.
                var existingCutter = mt.Cutter as MillingCutter;

                // A switch to Custom that brings no mass of its own holds the cutter's current
                // estimate (the fresh default cutter's where the tool has none yet); an estimate
                // that cannot be read, or is not a positive finite number, is refused before any
                // mutation.
                bool willTakeEstimate = !dto.ShankMass_g.HasValue
                    && dto.ShankMassAssignmentMode is Hi.Milling.Cutters.MillingCutter.MassAssignmentMode.Custom
                    && existingCutter is not { ShankMassAssignmentMode: Hi.Milling.Cutters.MillingCutter.MassAssignmentMode.Custom };

                // NaN marks "no estimate taken"; the value is only used when willTakeEstimate is
                // true.
                double evaluatedShankMass_g = double.NaN;
                // The estimate is read before EnsureMillingCutter, so a refusal here leaves a tool
                // without a cutter unchanged.
                if (willTakeEstimate)
                {
                    // Reading ShankMass_g is wrapped because the read can throw; the failure is
                    // logged and answered as a 400 naming the read error.
                    try { evaluatedShankMass_g = existingCutter?.ShankMass_g ?? new MillingCutter().ShankMass_g; }
                    catch (Exception ex)
                    {
                        CutterDtoBuilder.LogReadError(Logger, id, ex);
                        return BadRequest("The cutter's estimate cannot be read, so there is none to hold as a custom mass; send ShankMass_g instead. The estimate's read: "
                            + SyleMex_webservice.Common.ReadFailure.MessageOf(ex, Roots));
                    }
                    // An estimate of NaN, infinity or 0 or less cannot be held, e.g. an estimate
                    // of 0 g answers 400.
                    if (!double.IsFinite(evaluatedShankMass_g) || evaluatedShankMass_g <= 0.0)
                        return BadRequest(System.FormattableString.Invariant(
                            $"The cutter has no estimate to hold as a custom mass (estimate {evaluatedShankMass_g} g); send ShankMass_g instead."));
                }

                // A return to the estimate keeps the cutter's held mass, to be restored should the
                // estimate then prove unreadable.
                double? heldShankMass_g = null;
                // The held mass is captured only for a switch from Custom to EvaluateByVolume with
                // no mass sent. If reading it throws, it stays null and the estimate is not
                // verified afterwards.
                if (!dto.ShankMass_g.HasValue
                    && dto.ShankMassAssignmentMode is Hi.Milling.Cutters.MillingCutter.MassAssignmentMode.EvaluateByVolume
                    && existingCutter is { ShankMassAssignmentMode: Hi.Milling.Cutters.MillingCutter.MassAssignmentMode.Custom })
                {
                    try { heldShankMass_g = existingCutter.ShankMass_g; }
                    catch (Exception) { heldShankMass_g = null; }
                }

                // The cutter is created or fetched only now, after every refusal that touches
                // nothing.
                var mc = EnsureMillingCutter(mt);

                // The previous hone radius and relief angle are kept for a refused return to the
                // estimate to restore.
                double prevHoneRadius_um = mc.HoneRadius_um;
                // The angle is kept in radians and restored through ReliefAngle_rad, although the
                // request sends degrees, so the restore does not pass through a unit conversion.
                double prevReliefAngle_rad = mc.ReliefAngle_rad;
                // Unsent fields keep their current values.
                if (dto.HoneRadius_um.HasValue) mc.HoneRadius_um = dto.HoneRadius_um.Value;
                if (dto.ReliefAngle_deg.HasValue) mc.ReliefAngle_deg = dto.ReliefAngle_deg.Value;

                // A sent mass always leaves the cutter in Custom mode holding that mass. The
                // combination with EvaluateByVolume was refused earlier.
                if (dto.ShankMass_g is { } shankMassSentNow)
                {
                    // The mode is set to Custom before the mass is written.
                    mc.ShankMassAssignmentMode = Hi.Milling.Cutters.MillingCutter.MassAssignmentMode.Custom;
                    mc.ShankMass_g = shankMassSentNow;
                }
                else if (dto.ShankMassAssignmentMode is Hi.Milling.Cutters.MillingCutter.MassAssignmentMode shankMassModeSent)
                {
                    // The estimate read earlier is stored before the mode switches to Custom, so
                    // the cutter ends in Custom holding that value rather than a stale custom
                    // mass.
                    if (willTakeEstimate) mc.ShankMass_g = evaluatedShankMass_g;
                    mc.ShankMassAssignmentMode = shankMassModeSent;
                }
                // The cache is cleared after all writes and before the verifying read below.
                mc.ClearCache();

                // The returned-to estimate is read once; where it cannot be, the cutter goes back to
                // its held mass and the request is refused.
                if (heldShankMass_g is double shankMassToRestore)
                {
                    // The value is discarded; only whether the read throws matters.
                    try { _ = mc.ShankMass_g; }
                    catch (Exception ex)
                    {
                        // Only the fields this request changed are put back, using the values
                        // captured before any write.
                        if (dto.HoneRadius_um.HasValue) mc.HoneRadius_um = prevHoneRadius_um;
                        if (dto.ReliefAngle_deg.HasValue) mc.ReliefAngle_rad = prevReliefAngle_rad;
                        // The mode goes back to Custom with the mass captured before the switch,
                        // so the cutter returns to its state before the request.
                        mc.ShankMassAssignmentMode = Hi.Milling.Cutters.MillingCutter.MassAssignmentMode.Custom;
                        mc.ShankMass_g = shankMassToRestore;
                        mc.ClearCache();
                        // The refusal carries a stable code and the scrubbed read error as
                        // structured detail.
                        return BadRequest(new
                        {
                            success = false,
                            error = "The cutter's estimate cannot be read, so it keeps its held mass. The estimate's read: "
                                + SyleMex_webservice.Common.ReadFailure.MessageOf(ex, Roots),
                            code = "ShankMassReturnRefused",
                            detail = new { readError = CutterReadError(id)(ex) },
                        });
                    }
                }

                Logger.LogDebug("Set general properties for tool {Id}", id);
                // A success returns no body, unlike most edits in this controller, which return
                // the cutter description.
                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to set general properties for tool {Id}", id);
                return BadRequest(ex.Message);
            }
        }

        #endregion

        #region Opt Limit

        /// <summary>
        /// Replaces the whole optimization option object, so unsent fields take fixed defaults
        /// instead of their current values. Those defaults are safety factor 3.0, both limits
        /// enabled, minimum feed per tooth 0 and maximum 999 mm. A request carrying only EnableOpt
        /// therefore resets any earlier custom limits.
        /// </summary>
        [HttpPut("{id}/opt-limit")]
        public ActionResult SetOptLimit(int id, [FromBody] OptLimitDto dto)
        {
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));

                var mc = EnsureMillingCutter(mt);
                // The option object is new on every call; the earlier one is dropped.
                mc.MillingCutterOptLimit = new Hi.NcOpt.MillingCutterOptOption
                {
                    EnableOpt = dto.EnableOpt,
                    YieldingSafetyFactor = dto.YieldingSafetyFactor.GetValueOrDefault(3.0),
                    EnableLimitByMinimumUncutChipThickness = dto.EnableLimitByMinimumUncutChipThickness.GetValueOrDefault(true),
                    EnableLimitByReliefAngle = dto.EnableLimitByReliefAngle.GetValueOrDefault(true),
                    MinFeedPerTooth_mm = dto.MinFeedPerTooth_mm.GetValueOrDefault(0.0),
                    MaxFeedPerTooth_mm = dto.MaxFeedPerTooth_mm.GetValueOrDefault(999),
                };
                // Only the cache is cleared here; there is no topology resync and no tool-house
                // notification.
                mc.ClearCache();

                Logger.LogDebug("Set opt limit for tool {Id}", id);
                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to set opt limit for tool {Id}", id);
                return BadRequest(ex.Message);
            }
        }
        #endregion

        #region Integral mode / Insert fields

        /// <summary>
        /// Sets solid-end or insert-end mode and brings the shank material into line with the new
        /// mode.
        /// </summary>
        [HttpPut("{id}/integral-mode")]
        public ActionResult SetIntegralMode(int id, [FromBody] IntegralModeDto dto)
        {
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));
                // A null body, a missing mode or an integer outside the enum is refused before any
                // cutter is created.
                if (dto?.IntegralMode is not { } mode || !Enum.IsDefined(mode))
                    return BadRequest("IntegralMode must be SolidEnd or InsertEnd.");

                var mc = EnsureMillingCutter(mt);
                // When switching to InsertEnd leaves no shank material object and no shank file,
                // the shank gets the built-in 42CrMo alloy steel default, so an insert-end cutter
                // is not left without a shank material.
                mc.IntegralMode = mode;

                // A solid-end cutter's shank cannot be set independently: its shank material
                // always mirrors the flute material, and a shank previously chosen under
                // insert-end must not linger where SolidEnd physics would read it.
                if (mode == Hi.Milling.Cutters.MillingCutter.IntegralModeEnum.SolidEnd && mc.FluteMaterial != null)
                {
                    // The mirror only happens when a flute material is present; with a null flute
                    // material, SolidEnd leaves the shank fields as they were.
                    mc.ShankMaterial = mc.FluteMaterial;
                    // The file reference is copied along with the object, so both members name the
                    // same file.
                    mc.ShankMaterialFile = mc.FluteMaterialFile;
                }
                else if (mode == Hi.Milling.Cutters.MillingCutter.IntegralModeEnum.InsertEnd &&
                         mc.ShankMaterial == null && string.IsNullOrEmpty(mc.ShankMaterialFile))
                    mc.ShankMaterial = Hi.Physics.StructureMaterial.AlloySteel42CrMo;

                mc.ClearCache();
                // The change is announced to the project, unlike the insert and opt-limit edits.
                LocalProjectService?.NotifyToolHouseChanged();

                Logger.LogDebug("Set integral mode for tool {Id}: {Mode}", id, mode);
                return Ok(CutterDto(id, mc));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to set integral mode for tool {Id}", id);
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Edits the insert count, single-insert mass and insert thickness of an existing
        /// insert-end cutter. It never creates a cutter.
        /// </summary>
        [HttpPut("{id}/insert")]
        public ActionResult SetInsert(int id, [FromBody] InsertDto dto)
        {
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));
                // This action does not create a default cutter; a tool without a MillingCutter
                // answers 400.
                if (mt.Cutter is not MillingCutter mc) return BadRequest(ApiError.ToolHasNoMillingCutter(id));
                // Insert fields are refused outside InsertEnd mode.
                if (mc.IntegralMode != Hi.Milling.Cutters.MillingCutter.IntegralModeEnum.InsertEnd)
                    return BadRequest("The insert fields apply only to an InsertEnd cutter; set IntegralMode first.");

                // An insert count of 0 or a negative count is refused, e.g. 0 answers 400.
                if (dto.InsertNum is { } insertNum && insertNum < 1)
                    return BadRequest($"InsertNum must be at least 1; got {insertNum}.");
                // Mass and thickness must both be positive finite numbers, so 0, negatives, NaN
                // and infinities are refused.
                if (dto.SingleInsertMass_g is { } singleInsertMassSent
                    && (!double.IsFinite(singleInsertMassSent) || singleInsertMassSent <= 0.0))
                    return BadRequest(System.FormattableString.Invariant(
                        $"SingleInsertMass_g must be a positive finite number of grams; got {singleInsertMassSent}."));
                if (dto.InsertThickness_mm is { } insertThicknessSent
                    && (!double.IsFinite(insertThicknessSent) || insertThicknessSent <= 0.0))
                    return BadRequest(System.FormattableString.Invariant(
                        $"InsertThickness_mm must be a positive finite number of millimetres; got {insertThicknessSent}."));

                // All checks above run before any write, so any refusal leaves every insert field
                // unchanged. Unsent fields keep their values.
                if (dto.InsertNum is { } insertNumSent) mc.InsertNum = insertNumSent;
                if (dto.SingleInsertMass_g is { } singleInsertMassNow) mc.SingleInsertMass_g = singleInsertMassNow;
                if (dto.InsertThickness_mm is { } insertThicknessNow) mc.InsertThickness_mm = insertThicknessNow;
                // Only the cache is cleared; there is no resync or tool-house notification.
                mc.ClearCache();

                Logger.LogDebug("Set insert fields for tool {Id}", id);
                return Ok(CutterDto(id, mc));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to set insert fields for tool {Id}", id);
                return BadRequest(ex.Message);
            }
        }

        #endregion

        #region Inner beam and area-equivalent core

        // The session key under which a tool's custom inner-beam geometry is stored.
        private static string InnerBeamGeomKey(string sessionKey, int id) => $"{sessionKey}-{id}-InnerBeamGeom";
        // The area-equivalent core kind that follows the inner beam: no explicit core profile.
        internal const string InnerBeamAreaAutomatic = "Automatic";

        /// <summary>
        /// The cutter's inner beam and area-equivalent core, the cutter's flute count, and (when
        /// sessionKey is given) the session key of the inner beam's own geometry.
        /// </summary>
        [HttpPost("{id}/inner-beam")]
        [AllowWhilePlayerLocked]
        public ActionResult GetInnerBeam(int id, [FromQuery] string sessionKey = null)
        {
            // Although it only reports, this is a POST, and with a session key BuildInnerBeamInfo
            // writes or removes an IndexService entry.
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));
                // A tool without a MillingCutter answers 400; no default cutter is created for a
                // read.
                if (mt.Cutter is not MillingCutter mc) return BadRequest(ApiError.ToolHasNoMillingCutter(id));
                return Ok(BuildInnerBeamInfo(id, mc, sessionKey));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to get inner beam for tool {Id}", id);
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>
        /// Sets the cutter's inner beam and/or area-equivalent core by kind. A choice left unsent
        /// keeps its current kind. Re-sending the current kind only updates its family or ratio; a
        /// new constant-ratio inner beam starts from the sent ratio or the current one, a new
        /// constant-ratio core from the sent ratio or a seed taken off the cutter; a kept
        /// CustomSpinningProfile keeps its geometry.
        /// </summary>
        [HttpPut("{id}/inner-beam")]
        public ActionResult SetInnerBeam(int id, [FromBody] InnerBeamDto dto, [FromQuery] string sessionKey = null)
        {
            // Edits the inner beam and the area-equivalent core independently. Every validation
            // runs before the first write, so a refused request leaves both unchanged.
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));
                if (mt.Cutter is not MillingCutter mc) return BadRequest(ApiError.ToolHasNoMillingCutter(id));

                // At least one of the two kinds must be sent.
                if (dto == null || (dto.Type == null && dto.AreaType == null))
                    return BadRequest("Send Type (the inner beam's kind), AreaType (the area-equivalent core's kind) or both.");
                // A null Type passes and leaves the inner beam untouched; any other value must be
                // one of the four named kinds.
                if (dto.Type is not (null or "FluteDependentRatioProfile" or "ConstRatioProfile" or "CustomSpinningProfile" or "None"))
                    return BadRequest($"Unknown inner-beam profile type: {dto.Type}. Use FluteDependentRatioProfile, ConstRatioProfile, CustomSpinningProfile or None.");
                // A null AreaType passes and leaves the core untouched.
                if (dto.AreaType is not (null or InnerBeamAreaAutomatic or "FluteDependentAreaEquivalentRatioProfile" or "ConstRatioProfile"))
                    return BadRequest($"Unknown area-equivalent core type: {dto.AreaType}. Use {InnerBeamAreaAutomatic}, FluteDependentAreaEquivalentRatioProfile or ConstRatioProfile.");
                // Ratios must lie in (0, 1], e.g. 0 and 1.2 are refused and 1 is accepted.
                if (dto.RadiusRatio is { } shaftRatioSent && !IsCoreRatio(shaftRatioSent))
                    return BadRequest(System.FormattableString.Invariant(
                        $"RadiusRatio must lie in (0, 1]; got {shaftRatioSent}."));
                if (dto.AreaRadiusRatio is { } coreRatioSent && !IsCoreRatio(coreRatioSent))
                    return BadRequest(System.FormattableString.Invariant(
                        $"AreaRadiusRatio must lie in (0, 1]; got {coreRatioSent}."));
                // An empty family reads as none; a name outside the enum answers 400 listing the
                // valid names.
                if (!TryReadFamily(dto.Family, out var family))
                    return BadRequest($"Family holds '{dto.Family}': it takes {FamilyNames}.");
                if (!TryReadFamily(dto.AreaFamily, out var areaFamily))
                    return BadRequest($"AreaFamily holds '{dto.AreaFamily}': it takes {FamilyNames}.");
                // Family is checked against the Type sent in this request, not the cutter's
                // current kind, so editing a family requires re-sending the flute-dependent type.
                if (family.HasValue && dto.Type != "FluteDependentRatioProfile")
                    return BadRequest("Family goes with Type=FluteDependentRatioProfile: no other kind of inner beam has a family.");
                if (areaFamily.HasValue && dto.AreaType != "FluteDependentAreaEquivalentRatioProfile")
                    return BadRequest("AreaFamily goes with AreaType=FluteDependentAreaEquivalentRatioProfile: it is that table's own family (an automatic core reads the inner beam's, and a constant-ratio core has none).");
                // The same rule applies to ratios: RadiusRatio requires Type=ConstRatioProfile in
                // the same request.
                if (dto.RadiusRatio.HasValue && dto.Type != "ConstRatioProfile")
                    return BadRequest("RadiusRatio goes with Type=ConstRatioProfile: no other kind of inner beam takes a ratio.");
                if (dto.AreaRadiusRatio.HasValue && dto.AreaType != "ConstRatioProfile")
                    return BadRequest("AreaRadiusRatio goes with AreaType=ConstRatioProfile: no other kind of area-equivalent core takes a ratio.");

                // The current effective kinds are read before anything changes — a switch that
                // costs a ratio carries it over rather than falling back to a default.
                var currentProfile = mc.InnerBeamProfile;
                // Both current profiles are captured before either switch, so the guarded cases
                // below test the kinds as they were when the request arrived.
                var currentAreaProfile = mc.InnerBeamAreaProfile;
                // The ratio used for a new constant inner beam is the sent ratio, else the current
                // flute-dependent profile's ratio, else 0.5. For example, a current
                // flute-dependent ratio of 0.6 with Type=ConstRatioProfile and no ratio gives a
                // new constant profile of 0.6. A current ConstRatioProfile is handled in place
                // below, so it never reaches this fallback.
                double shaftRatio = dto.RadiusRatio ?? currentProfile switch
                {
                    FluteDependentRatioProfile fd => fd.RadiusRatio,
                    FluteDependentAreaEquivalentRatioProfile ad => ad.RadiusRatio,
                    _ => (double?)null,
                } ?? 0.5;
                // An unsent core ratio is seeded from the cutter's current core or inner beam.
                double coreRatio = dto.AreaRadiusRatio ?? AreaRatioSeed(mc);

                // The guarded cases for re-sending the current kind must precede the plain ones
                // for the same name, where they update in place. A null Type matches no case and
                // leaves the inner beam as it is.
                switch (dto.Type)
                {
                    // Without a sent family the existing family is kept.
                    case "FluteDependentRatioProfile" when currentProfile is FluteDependentRatioProfile fd:
                        if (family is { } innerFamily) fd.Family = innerFamily;
                        break;
                    // Without a sent ratio the existing constant ratio is kept.
                    case "ConstRatioProfile" when currentProfile is ConstRatioProfile c:
                        if (dto.RadiusRatio != null) c.RadiusRatio = dto.RadiusRatio.Value;
                        break;
                    // The existing custom profile and its geometry are kept as they are.
                    case "CustomSpinningProfile" when currentProfile is CustomSpinningProfile:
                        break;
                    // A new flute-dependent profile takes the sent family, or the enum's default
                    // value when none was sent.
                    case "FluteDependentRatioProfile":
                        mc.InnerBeamProfile = new FluteDependentRatioProfile { Family = family.GetValueOrDefault() };
                        break;
                    case "ConstRatioProfile":
                        mc.InnerBeamProfile = new ConstRatioProfile(shaftRatio);
                        break;
                    case "CustomSpinningProfile":
                        // A new custom profile starts without geometry; geometry is added through
                        // inner-beam/geom/create.
                        mc.InnerBeamProfile = new CustomSpinningProfile(null);
                        break;
                    case "None":
                        // Setting the inner beam to null removes it altogether.
                        mc.InnerBeamProfile = null;
                        break;
                }

                // The core switch runs after the inner-beam switch, but it tests
                // currentAreaProfile, captured before either switch ran.
                switch (dto.AreaType)
                {
                    case null: break;
                    // Automatic is stored as no core profile at all.
                    case InnerBeamAreaAutomatic:
                        mc.InnerBeamAreaProfile = null;
                        break;
                    // As with the inner beam, an unsent area family keeps the existing one.
                    case "FluteDependentAreaEquivalentRatioProfile" when currentAreaProfile is FluteDependentAreaEquivalentRatioProfile ad:
                        if (areaFamily is { } areaTableFamily) ad.Family = areaTableFamily;
                        break;
                    case "ConstRatioProfile" when currentAreaProfile is ConstRatioProfile c:
                        if (dto.AreaRadiusRatio != null) c.RadiusRatio = dto.AreaRadiusRatio.Value;
                        break;
                    case "FluteDependentAreaEquivalentRatioProfile":
                        // A new area table takes the sent family or the enum default, which is
                        // independent of the inner beam's family.
                        mc.InnerBeamAreaProfile = new FluteDependentAreaEquivalentRatioProfile { Family = areaFamily.GetValueOrDefault() };
                        break;
                    case "ConstRatioProfile":
                        // The new constant core uses the sent ratio or the seed computed from the
                        // cutter before any change.
                        mc.InnerBeamAreaProfile = new ConstRatioProfile(coreRatio);
                        break;
                }
                // One resync covers both changes.
                ResyncCutterTopology(mt);

                Logger.LogDebug("Set inner beam for tool {Id}: {Type}, area {AreaType}", id, dto.Type, dto.AreaType);
                // The reply reports the state after the edit, and refreshes or removes the session
                // geometry key when a session key is given.
                return Ok(BuildInnerBeamInfo(id, mc, sessionKey));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to set inner beam for tool {Id}", id);
                return BadRequest(ex.Message);
            }
        }

        // The inner-beam family names, read from the enum.
        private static string FamilyNames => string.Join(" or ", Enum.GetNames<FluteSectionFamily>());

        // The one ratio range of inner beam and area-equivalent core alike: (0, 1].
        private static bool IsCoreRatio(double ratio) => double.IsFinite(ratio) && ratio > 0.0 && ratio <= 1.0;

        // An empty name reads as no family; a name outside the family enum is refused, not
        // coerced, so the saved file always states a family the table defines.
        private static bool TryReadFamily(string text, out FluteSectionFamily? family)
        {
            // Null is the out value for both an empty name and a refusal; the return value tells
            // the two apart.
            family = null;
            // A null, empty or whitespace-only name is accepted as "no family".
            if (string.IsNullOrWhiteSpace(text)) return true;
            // Surrounding whitespace is trimmed before matching, and the match ignores case, so a
            // padded or differently cased spelling of an enum member name is accepted and stored
            // as that member.
            text = text.Trim();
            foreach (var value in Enum.GetValues<FluteSectionFamily>())
                if (string.Equals(value.ToString(), text, StringComparison.OrdinalIgnoreCase))
                {
                    family = value;
                    return true;
                }
            // Reached only when no enum member matches.
            return false;
        }

        // The ratio a new constant-ratio core starts from: the current core's ratio, else the
        // area-equivalent table's for a flute-dependent inner beam, else a constant inner beam's
        // ratio; where none of these is a valid ratio, the table's ratio at the cutter's flute count.
        private static double AreaRatioSeed(MillingCutter mc)
        {
            // The flute count is 0 when the fluting is null or does not implement IGetFluteNum.
            int fluteNum = (mc.Fluting as IGetFluteNum)?.GetFluteNum() ?? 0;
            var fluteDependent = mc.InnerBeamProfile as FluteDependentRatioProfile;
            // The area table's ratio for this flute count and for the inner beam's family, which
            // is the enum default when the inner beam is not flute-dependent. The lambda returns
            // the count read above.
            double own = new FluteDependentAreaEquivalentRatioProfile
            {
                FluteNumSource = () => fluteNum,
                Family = fluteDependent?.Family ?? default,
            }.RadiusRatio;
            // A current core's ratio wins. With no core, a flute-dependent inner beam yields the
            // table ratio, and any other inner beam yields its own ratio when it has one.
            double? cited = mc.InnerBeamAreaProfile switch
            {
                ConstRatioProfile c => c.RadiusRatio,
                FluteDependentAreaEquivalentRatioProfile ad => ad.RadiusRatio,
                FluteDependentRatioProfile fd => fd.RadiusRatio,
                null when fluteDependent != null => own,
                null => mc.InnerBeamProfile switch
                {
                    ConstRatioProfile c => c.RadiusRatio,
                    FluteDependentAreaEquivalentRatioProfile ad => ad.RadiusRatio,
                    _ => (double?)null,
                },
                _ => null,
            };
            // Any cited value outside (0, 1], or no cited value at all, falls back to the table
            // ratio.
            return cited is double r && IsCoreRatio(r) ? r : own;
        }

        /// <summary>
        /// Sets, replaces or clears the geometry of a custom-spinning inner beam. Any other
        /// inner-beam kind answers 400.
        /// </summary>
        [HttpPost("{id}/inner-beam/geom/create")]
        public ActionResult CreateInnerBeamGeometry(int id, [FromQuery] string key, [FromQuery] string kind)
        {
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));
                if (mt.Cutter is not MillingCutter mc) return BadRequest(ApiError.ToolHasNoMillingCutter(id));
                if (mc.InnerBeamProfile is not CustomSpinningProfile custom)
                    return BadRequest("The inner beam is not a CustomSpinningProfile.");

                // An unknown kind throws ArgumentException, which is answered as a 400; "None", an
                // empty kind and a missing kind all mean "no geometry".
                Hi.Geom.IGetStl geom = kind switch
                {
                    "Cylindroid" => new Hi.Geom.Cylindroid(),
                    "TransformationGeom" => new Hi.Geom.TransformationGeom(),
                    "StlFile" => new Hi.Geom.StlFile(),
                    "None" or "" or null => null,
                    _ => throw new ArgumentException($"Unknown geometry type: {kind}"),
                };

                if (geom != null)
                {
                    // A new GUID key is issued when the caller sends none, and it is returned in
                    // the reply.
                    if (key == null) key = Guid.NewGuid().ToString();
                    IndexService[key] = geom;
                }
                else if (key != null)
                {
                    // Clearing the geometry with a key also removes that key's index entry.
                    IndexService.TryRemove(key, out _);
                }

                // The previous geometry is replaced, and the resync follows.
                custom.Geom = geom;
                ResyncCutterTopology(mt);

                // geomKey is empty, not null, when no geometry is set.
                return Ok(new
                {
                    geomKey = geom != null ? key : string.Empty,
                    geomKind = geom != null ? Hi.Common.KindNameUtil.KindName(geom) : null,
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to create inner-beam geometry for tool {Id}", id);
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Re-runs the cache clear and anchor alignment after an edit made elsewhere, e.g. to
        /// geometry reached through its index key.
        /// </summary>
        [HttpPost("{id}/inner-beam/resync")]
        public ActionResult ResyncInnerBeam(int id)
        {
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));
                if (mt.Cutter is not MillingCutter) return BadRequest(ApiError.ToolHasNoMillingCutter(id));

                ResyncCutterTopology(mt);
                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to resync inner beam for tool {Id}", id);
                return StatusCode(500, ex.Message);
            }
        }

        // The inner beam, the area-equivalent core and the flute count in one reply. With a
        // session key, the custom inner-beam geometry is stored under its per-tool key, or the
        // key is removed where there is none.
        private object BuildInnerBeamInfo(int id, MillingCutter mc, string sessionKey)
        {
            string cutterKey = null;
            var custom = mc.InnerBeamProfile as CustomSpinningProfile;
            // Without a session key, the reply's cutterKey stays null and IndexService is not
            // touched.
            if (!string.IsNullOrEmpty(sessionKey))
            {
                // For example, session key s1 and tool 4 give the key s1-4-InnerBeamGeom.
                cutterKey = InnerBeamGeomKey(sessionKey, id);
                // The key is kept in line with the current geometry: it is written when geometry
                // exists and removed otherwise.
                if (custom?.Geom != null) IndexService[cutterKey] = custom.Geom;
                else IndexService.TryRemove(cutterKey, out _);
            }
            return new
            {
                innerBeamInfo = CutterDtoBuilder.BuildInnerBeamDto(mc.InnerBeamProfile),
                innerBeamAreaInfo = CutterDtoBuilder.BuildInnerBeamAreaDto(mc, CutterReadError(id)),
                fluteNum = (mc.Fluting as IGetFluteNum)?.GetFluteNum() ?? 0,
                cutterKey
            };
        }
        #endregion

        #region Free contours

        /// <summary>
        /// Lists the contours of a free fluting, each paired with its list index, which the update
        /// and delete endpoints use.
        /// </summary>
        [HttpGet("{id}/fluting/contours")]
        public ActionResult GetFreeContours(int id)
        {
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));

                var mc = mt.Cutter as MillingCutter;
                // A missing cutter and any fluting other than free fluting both answer 400.
                if (mc?.Fluting is not FreeFluting free) return BadRequest("Fluting is not FreeFluting");

                // A null contour list yields an empty array instead of an error.
                var contours = free.ContourList?
                    .Select((fc, i) => new { index = i, contour = CutterDtoBuilder.BuildFluteContourDto(fc) })
                    ?? Enumerable.Empty<object>();
                return Ok(contours);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to get free contours for tool {Id}", id);
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>
        /// Appends one contour built from the body; any side or bottom type that is not recognised
        /// becomes a null part instead of an error.
        /// </summary>
        [HttpPost("{id}/fluting/contours")]
        public ActionResult AddFreeContour(int id, [FromBody] FluteContourDto dto)
        {
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));

                var mc = mt.Cutter as MillingCutter;
                if (mc?.Fluting is not FreeFluting free) return BadRequest("Fluting is not FreeFluting");

                var contour = BuildFluteContourFromDto(dto, mc);
                // The list is created on the first add.
                free.ContourList ??= new List<FluteContour>();
                free.ContourList.Add(contour);
                ResyncCutterTopology(mt);

                Logger.LogDebug("Added flute contour to tool {Id}, total={Count}", id, free.ContourList.Count);
                // The reply gives the new contour's index, which is always the last position.
                return Ok(new { index = free.ContourList.Count - 1, contour = CutterDtoBuilder.BuildFluteContourDto(contour) });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to add contour for tool {Id}", id);
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Replaces the contour at the index with a new one built from the body; no field of the
        /// old contour is kept.
        /// </summary>
        [HttpPut("{id}/fluting/contours/{index}")]
        public ActionResult UpdateFreeContour(int id, int index, [FromBody] FluteContourDto dto)
        {
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));

                var mc = mt.Cutter as MillingCutter;
                if (mc?.Fluting is not FreeFluting free) return BadRequest("Fluting is not FreeFluting");
                // A null list counts as empty, so every index answers 404 there, e.g. index 0 of
                // an empty list.
                if (index < 0 || index >= (free.ContourList?.Count ?? 0))
                    return NotFound($"Contour index {index} out of range");

                free.ContourList[index] = BuildFluteContourFromDto(dto, mc);
                ResyncCutterTopology(mt);

                return Ok(CutterDtoBuilder.BuildFluteContourDto(free.ContourList[index]));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to update contour {Index} for tool {Id}", index, id);
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Removes one contour. Every later contour moves down one index, so indices read earlier
        /// refer to different contours afterwards.
        /// </summary>
        [HttpDelete("{id}/fluting/contours/{index}")]
        public ActionResult DeleteFreeContour(int id, int index)
        {
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));

                var mc = mt.Cutter as MillingCutter;
                if (mc?.Fluting is not FreeFluting free) return BadRequest("Fluting is not FreeFluting");
                // The same range check as the update: a null list counts as empty.
                if (index < 0 || index >= (free.ContourList?.Count ?? 0))
                    return NotFound($"Contour index {index} out of range");

                free.ContourList.RemoveAt(index);
                ResyncCutterTopology(mt);

                Logger.LogDebug("Deleted contour {Index} from tool {Id}, remaining={Count}", index, id, free.ContourList.Count);
                return Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to delete contour {Index} for tool {Id}", index, id);
                return StatusCode(500, ex.Message);
            }
        }

        #endregion

        #region Upper beam body

        /// <summary>All geometry issues of the upper-beam body; on a failed read, none and the read error instead.</summary>
        private (System.Collections.Generic.List<SyleMex_webservice.Execution.ShellMessageDto> messages, object warningsReadError)
            GetUpperBeamWarnings(int id, MillingCutter mc)
        {
            try
            {
                var collector = new Hi.Common.Messages.MessageCollector();
                // Geometry issues are reported into a fresh collector and then mapped to shell
                // DTOs.
                mc.ReportUpperBeamGeometryIssues(collector);

                return (
                    Execution.SessionSinkDtoMapper.ToShellDtos(collector),
                    null);
            }
            catch (Exception ex)
            {
                // A failure is not rethrown: callers get an empty list plus the read error, so the
                // surrounding request still succeeds.
                return (new(), CutterReadError(id)(ex));
            }
        }

        /// <summary>
        /// Reports the upper-beam body's kind and warnings. With a session key it also publishes or
        /// removes the body under the key {sessionKey}-{id}-UpperBeam.
        /// </summary>
        [HttpPost("{id}/upper-beam")]
        [AllowWhilePlayerLocked]
        public ActionResult GetUpperBeam(int id, [FromQuery] string sessionKey = null)
        {
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));

                if (mt.Cutter is not MillingCutter mc)
                    return BadRequest(ApiError.ToolHasNoMillingCutter(id));

                string upperBeamKey = null;
                if (!string.IsNullOrEmpty(sessionKey))
                {
                    upperBeamKey = $"{sessionKey}-{id}-UpperBeam";
                    // The entry is written when a body exists and removed otherwise, so the key
                    // never points at a removed body.
                    if (mc.UpperBeamGeom != null) IndexService[upperBeamKey] = mc.UpperBeamGeom;
                    else IndexService.TryRemove(upperBeamKey, out _);
                }

                var (warnings, warningsReadErr) = GetUpperBeamWarnings(id, mc);
                return Ok(new
                {
                    upperBeamKey = upperBeamKey,
                    hasUpperBeam = mc.UpperBeamGeom != null,
                    upperBeamKind = mc.UpperBeamGeom == null ? null
                        : Hi.Common.KindNameUtil.KindName(mc.UpperBeamGeom),
                    messages = warnings,
                    warningsReadError = warningsReadErr,
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to get upper beam for tool {Id}", id);
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>
        /// Sets or clears the upper-beam body. Unlike the inner-beam equivalent, this creates a
        /// default cutter when the tool has none.
        /// </summary>
        [HttpPost("{id}/upper-beam/create")]
        public ActionResult CreateUpperBeamGeometry(int id, [FromQuery] string key, [FromQuery] string kind)
        {
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));

                var mc = EnsureMillingCutter(mt);

                // An unknown kind throws ArgumentException, answered as a 400.
                Hi.Geom.IGetStl geom = kind switch
                {
                    "Box3d" => new Hi.Geom.Box3d(),
                    "Cylindroid" => new Hi.Geom.Cylindroid(),
                    "StlFile" => new Hi.Geom.StlFile(),
                    "TransformationGeom" => new Hi.Geom.TransformationGeom(),
                    "ExtendedCylinder" => new Hi.Geom.ExtendedCylinder(),
                    "GeomCombination" => new Hi.Geom.GeomCombination(),
                    "None" or "" or null => null,
                    _ => throw new ArgumentException($"Unknown geometry type: {kind}"),
                };

                // Only a new body is indexed, under the sent key or a new GUID; clearing the body
                // leaves IndexService as it is.
                if (geom != null)
                {
                    if (key == null) key = Guid.NewGuid().ToString();
                    IndexService[key] = geom;
                }

                // The previous body is replaced outright; its settings are not carried over to the
                // new one.
                mc.UpperBeamGeom = geom;
                // A fresh extended cylinder gets a full length no shorter than the exposed height,
                // nor than the flute height plus a 7 mm margin.
                if (geom is Hi.Geom.ExtendedCylinder ec) ec.FullLength = System.Math.Max(mc.ExposedHeight_mm, mc.FluteHeight_mm + 7.0);
                // The full length above is set before the resync, e.g. exposed height 40 and flute
                // height 30 give max(40, 37) = 40, while 25 and 30 give 37.
                ResyncCutterTopology(mt);

                // Warnings are read after the resync, so they describe the new body.
                var (warnings, warningsReadErr) = GetUpperBeamWarnings(id, mc);
                return Ok(new
                {
                    upperBeamKey = geom != null ? key : string.Empty,
                    upperBeamKind = geom != null ? Hi.Common.KindNameUtil.KindName(geom) : null,
                    messages = warnings,
                    warningsReadError = warningsReadErr,
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to create upper-beam geometry for tool {Id}", id);
                return BadRequest(ex.Message);
            }
        }

        // Applies a transformer to the cutter's upper-beam body and reindexes the result under
        // the key; an object-state refusal answers 409.
        [HttpPost("{id}/upper-beam/set-transform")]
        public ActionResult SetUpperBeamTransform(int id, [FromQuery] string key, [FromQuery] string transformerType)
        {
            // The key is required, because the transformed body is stored back under it.
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));
                if (string.IsNullOrEmpty(key)) return BadRequest("key is required");

                var mc = EnsureMillingCutter(mt);
                // The slot transform works on the current body; its result may not be an IGetStl,
                // in which case the next line's as-cast stores null as the body.
                var newGeom = Geom.GeomSlotTransform.Apply(mc.UpperBeamGeom, transformerType);
                mc.UpperBeamGeom = newGeom as Hi.Geom.IGetStl;
                // The index entry under the key is updated to the new object.
                Geom.GeomSlotTransform.Reindex(IndexService, key, newGeom);
                ResyncCutterTopology(mt);

                var (warnings, warningsReadErr) = GetUpperBeamWarnings(id, mc);
                return Ok(new
                {
                    upperBeamKey = newGeom != null ? key : string.Empty,
                    upperBeamKind = newGeom != null ? Hi.Common.KindNameUtil.KindName(newGeom) : null,
                    messages = warnings,
                    warningsReadError = warningsReadErr,
                });
            }
            catch (InvalidOperationException ex) { return Conflict(ex.Message); }
            catch (Exception ex)
            {
                // Object-state refusals are answered as 409 above without logging; every other
                // failure is logged and answered as 400.
                Logger.LogError(ex, "Failed to set the upper-beam transform for tool {Id}", id);
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Re-reads the cutter's upper-beam body as-is after a geometry edit: its kind and its
        /// warnings.
        /// </summary>
        [HttpPost("{id}/upper-beam/resync")]
        public ActionResult ResyncUpperBeam(int id)
        {
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));

                if (mt.Cutter is not MillingCutter mc)
                    return BadRequest(ApiError.ToolHasNoMillingCutter(id));

                // No geometry is replaced here; the topology is only re-derived and the warnings
                // re-read.
                ResyncCutterTopology(mt);
                var (warnings, warningsReadErr) = GetUpperBeamWarnings(id, mc);
                return Ok(new
                {
                    upperBeamKind = mc.UpperBeamGeom == null ? null
                        : Hi.Common.KindNameUtil.KindName(mc.UpperBeamGeom),
                    messages = warnings,
                    warningsReadError = warningsReadErr,
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to resync upper beam for tool {Id}", id);
                return StatusCode(500, ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// The body of the material-load endpoints: a root name resolved by NamedRootResolver, plus
        /// a path relative to that root.
        /// </summary>
        public sealed class MaterialLoadRequest
        {
            /// <summary>
            /// Passed to the resolver as it is; it is also used to work out the project directory
            /// that the stored reference is relative to.
            /// </summary>
            public string RootName { get; set; }
            /// <summary>
            /// Backslashes are turned into forward slashes before the path is combined with the
            /// root.
            /// </summary>
            public string RelFile { get; set; }
        }

        #region Flute material

        [HttpPost("{id}/flute-material/load")]
        public ActionResult LoadFluteMaterial(int id, [FromBody] MaterialLoadRequest request, [FromQuery] string ifProjectDirectory = null)
        {
            // The moved-root check runs even before the tool lookup, so a moved root answers the
            // same way for any id.
            var moved = MovedBeforeLookup(request, ifProjectDirectory);
            if (moved != null) return moved;

            var mt = GetMillingTool(id);
            if (mt == null) return NotFound(ApiError.ToolNotFound(id));

            // On failure the out error is already a finished response: 400, 404 or the moved-root
            // result.
            if (!TryResolveFile(request, ifProjectDirectory, out var absolute, out var projectDir, out var error))
                return error!;

            try
            {
                var mc = EnsureMillingCutter(mt);
                var progress = Hi.Common.Messages.ActionProgress<object>.FromLogger(Logger);
                // The file is read by directory and file name, with progress reported to the
                // logger.
                var mat = Hi.Common.XmlUtils.XFactory.GenByFile<Hi.Physics.CutterMaterial>(
                    Path.GetDirectoryName(absolute), Path.GetFileName(absolute), progress);
                // A null result is answered as 500 without changing the cutter.
                if (mat == null) return StatusCode(500, "Failed to materialize CutterMaterial from file");

                // The stored reference is computed before any assignment, so a failure here also
                // leaves the cutter unchanged.
                var stored = Common.ProjectFileRef.StoreForProject(mat, absolute, projectDir, Roots);
                mc.FluteMaterial = mat;
                mc.FluteMaterialFile = stored;
                // In solid-end mode the same object and file reference go to the shank, keeping
                // both parts on one material.
                if (mc.IntegralMode == Hi.Milling.Cutters.MillingCutter.IntegralModeEnum.SolidEnd)
                {
                    mc.ShankMaterial = mat;
                    mc.ShankMaterialFile = mc.FluteMaterialFile;
                }
                mc.ClearCache();
                // The tool house is notified after the cache clear.
                LocalProjectService?.NotifyToolHouseChanged();

                Logger.LogDebug("Loaded flute material for tool {Id}: {Name}", id, mat.Name);
                // These checks get no shared collector, unlike the install checks; their result
                // travels in the reply alongside the cutter.
                var thermalChecks = MaterialLoadMessages.OfThermalChecks(
                    mat,
                    mc.IntegralMode == Hi.Milling.Cutters.MillingCutter.IntegralModeEnum.SolidEnd
                        ? "MillingCutter.FluteMaterial, MillingCutter.ShankMaterial"
                        : "MillingCutter.FluteMaterial",
                    "MillingCutter.FluteMaterial",
                    Hi.Physics.MaterialThermalConstantCheck.DescribeContext($"tool [{id}]", stored), Logger);
                return Ok(CutterDto(id, mc, thermalChecks));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "LoadFluteMaterial failed for tool {Id}", id);
                return StatusCode(500, ex.Message);
            }
        }

        [HttpPost("{id}/flute-material/unset")]
        public ActionResult UnsetFluteMaterial(int id)
        {
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));

                var mc = EnsureMillingCutter(mt);
                // Both the object and its file reference are cleared together.
                mc.FluteMaterial = null;
                mc.FluteMaterialFile = null;

                // A solid-end cutter has one material for both parts — unsetting the flute
                // material clears the shank one too, rather than leaving a stale shank split.
                if (mc.IntegralMode == Hi.Milling.Cutters.MillingCutter.IntegralModeEnum.SolidEnd)
                {
                    mc.ShankMaterial = null;
                    mc.ShankMaterialFile = null;
                }
                mc.ClearCache();
                // In insert-end mode the shank keeps its own material; only the flute is unset.
                LocalProjectService?.NotifyToolHouseChanged();

                return Ok(CutterDto(id, mc));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "UnsetFluteMaterial failed for tool {Id}", id);
                return StatusCode(500, ex.Message);
            }
        }

        #endregion

        #region Shank material

        // A solid-end cutter's shank is its flute material; setting one independently would
        // desynchronize the two parts the physics treats as one body, so the shank-material
        // endpoints refuse a SolidEnd cutter.
        private const string SolidEndShankRefusal =
            "A solid-end cutter is one piece of its flute material: its shank mirrors the flute and the beam physics read the flute. Load the flute material instead, or switch the cutter to InsertEnd to give it a body material of its own.";

        [HttpPost("{id}/shank-material/load")]
        public ActionResult LoadShankMaterial(int id, [FromBody] MaterialLoadRequest request, [FromQuery] string ifProjectDirectory = null)
        {
            var moved = MovedBeforeLookup(request, ifProjectDirectory);
            if (moved != null) return moved;

            var mt = GetMillingTool(id);
            if (mt == null) return NotFound(ApiError.ToolNotFound(id));

            if (!TryResolveFile(request, ifProjectDirectory, out var absolute, out var projectDir, out var error))
                return error!;

            try
            {
                var mc = EnsureMillingCutter(mt);
                // The refusal happens after EnsureMillingCutter, so a tool that lacked a
                // MillingCutter keeps the newly created one.
                if (mc.IntegralMode == Hi.Milling.Cutters.MillingCutter.IntegralModeEnum.SolidEnd)
                    return BadRequest(SolidEndShankRefusal);
                var progress = Hi.Common.Messages.ActionProgress<object>.FromLogger(Logger);
                // Any structure material type is accepted here, whereas the flute requires a
                // CutterMaterial.
                var mat = Hi.Common.XmlUtils.XFactory.GenByFile<Hi.Physics.IStructureMaterial>(
                    Path.GetDirectoryName(absolute), Path.GetFileName(absolute), progress);
                if (mat == null) return StatusCode(500, "Failed to materialize structure material from file");

                // The stored reference form is computed against the project directory resolved
                // from the root.
                var stored = Common.ProjectFileRef.StoreForProject(mat, absolute, projectDir, Roots);
                mc.ShankMaterial = mat;
                mc.ShankMaterialFile = stored;
                mc.ClearCache();
                LocalProjectService?.NotifyToolHouseChanged();

                Logger.LogDebug("Loaded shank material for tool {Id}: {Name}", id, mat.Name);
                var thermalChecks = MaterialLoadMessages.OfThermalChecks(
                    mat, "MillingCutter.ShankMaterial", null,
                    Hi.Physics.MaterialThermalConstantCheck.DescribeContext($"tool [{id}]", stored), Logger);
                return Ok(CutterDto(id, mc, thermalChecks));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "LoadShankMaterial failed for tool {Id}", id);
                return StatusCode(500, ex.Message);
            }
        }

        [HttpPost("{id}/shank-material/unset")]
        public ActionResult UnsetShankMaterial(int id)
        {
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));

                var mc = EnsureMillingCutter(mt);
                if (mc.IntegralMode == Hi.Milling.Cutters.MillingCutter.IntegralModeEnum.SolidEnd)
                    return BadRequest(SolidEndShankRefusal);
                // Unsetting restores the built-in alloy-steel default rather than null, so an
                // insert-end cutter always keeps a shank material.
                mc.ShankMaterial = Hi.Physics.StructureMaterial.AlloySteel42CrMo;
                mc.ShankMaterialFile = null;
                mc.ClearCache();
                LocalProjectService?.NotifyToolHouseChanged();

                return Ok(CutterDto(id, mc));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "UnsetShankMaterial failed for tool {Id}", id);
                return StatusCode(500, ex.Message);
            }
        }

        #endregion

        #region Coating layers

        /// <summary>
        /// Appends a default layer as the last layer; its material and thickness are set through
        /// the per-index endpoints.
        /// </summary>
        [HttpPost("{id}/coating-layers/add")]
        public ActionResult AddCoatingLayer(int id)
        {
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));
                var mc = EnsureMillingCutter(mt);
                // The list is created on the first add.
                mc.CoatingLayerList ??= new System.Collections.Generic.List<Hi.Physics.ThermalLayer1D>();
                mc.CoatingLayerList.Add(new Hi.Physics.ThermalLayer1D());
                mc.ClearCache();
                // Coating edits clear the cache but do not notify the tool house.
                return Ok(CutterDto(id, mc));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "AddCoatingLayer failed for tool {Id}", id);
                return StatusCode(500, ex.Message);
            }
        }

        [HttpPost("{id}/coating-layers/{index}/material/load")]
        public ActionResult LoadCoatingMaterial(int id, int index, [FromBody] MaterialLoadRequest request, [FromQuery] string ifProjectDirectory = null)
        {
            // As in the other loads, a moved root is answered before the tool lookup.
            var moved = MovedBeforeLookup(request, ifProjectDirectory);
            if (moved != null) return moved;

            var mt = GetMillingTool(id);
            if (mt == null) return NotFound(ApiError.ToolNotFound(id));
            if (mt.Cutter is not MillingCutter mc) return BadRequest(ApiError.ToolHasNoMillingCutter(id));
            // The layer index is checked before the file is resolved, so a bad index answers 404
            // without touching the file system.
            if (mc.CoatingLayerList == null || index < 0 || index >= mc.CoatingLayerList.Count)
                return NotFound(new { success = false, error = $"Coating layer index {index} out of range" });

            // The project directory is discarded because the layer stores no file reference.
            if (!TryResolveFile(request, ifProjectDirectory, out var absolute, out var _, out var error))
                return error!;

            try
            {
                var progress = Hi.Common.Messages.ActionProgress<object>.FromLogger(Logger);
                var mat = Hi.Common.XmlUtils.XFactory.GenByFile<Hi.Physics.CoatingMaterial>(
                    Path.GetDirectoryName(absolute), Path.GetFileName(absolute), progress);
                if (mat == null) return StatusCode(500, "Failed to materialize CoatingMaterial from file");

                // The null-forgiving operator rests on the range check above, which already
                // rejected a null list.
                var layer = mc.CoatingLayerList![index];
                layer.Material = mat;
                // The material's preferred thickness is used only when the layer has no positive
                // thickness yet; for example, a layer at 0 µm with a preferred 3 µm becomes 3 µm,
                // while a layer already at 2 µm stays at 2 µm.
                if (layer.Length_um <= 0 && mat.PreferedThickness_um > 0)
                    layer.Length_um = mat.PreferedThickness_um;

                mc.ClearCache();

                Logger.LogDebug("Loaded coating material for tool {Id} layer {Index}: {Name}", id, index, mat.Name);
                // The thermal-constant checks name the layer's own member.
                var memberPath = $"MillingCutter.CoatingLayerList[{index}].Material";
                // The context names the requested relative file, since no stored project reference
                // exists for a coating.
                var thermalChecks = MaterialLoadMessages.OfThermalChecks(
                    mat, memberPath, memberPath, Hi.Physics.MaterialThermalConstantCheck.DescribeContext($"tool [{id}]", request.RelFile), Logger);
                return Ok(CutterDto(id, mc, thermalChecks));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "LoadCoatingMaterial failed for tool {Id} layer {Index}", id, index);
                return StatusCode(500, ex.Message);
            }
        }

        [HttpPost("{id}/coating-layers/{index}/material/unset")]
        public ActionResult UnsetCoatingMaterial(int id, int index)
        {
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));
                if (mt.Cutter is not MillingCutter mc) return BadRequest(ApiError.ToolHasNoMillingCutter(id));
                if (mc.CoatingLayerList == null || index < 0 || index >= mc.CoatingLayerList.Count)
                    return NotFound($"Coating layer index {index} out of range");

                // Only the material is cleared; the layer and its thickness stay in place.
                mc.CoatingLayerList[index].Material = null;

                mc.ClearCache();
                return Ok(CutterDto(id, mc));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "UnsetCoatingMaterial failed for tool {Id} layer {Index}", id, index);
                return StatusCode(500, ex.Message);
            }
        }

        [HttpPut("{id}/coating-layers/{index}/thickness")]
        public ActionResult SetCoatingThickness(int id, int index, [FromBody] double valueUm)
        {
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));
                if (mt.Cutter is not MillingCutter mc) return BadRequest(ApiError.ToolHasNoMillingCutter(id));
                if (mc.CoatingLayerList == null || index < 0 || index >= mc.CoatingLayerList.Count)
                    return NotFound($"Coating layer index {index} out of range");

                // The thickness is stored as sent, without a range check.
                mc.CoatingLayerList[index].Length_um = valueUm;

                mc.ClearCache();
                return Ok(CutterDto(id, mc));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "SetCoatingThickness failed for tool {Id} layer {Index}", id, index);
                return StatusCode(500, ex.Message);
            }
        }

        [HttpPost("{id}/coating-layers/{index}/move")]
        public ActionResult MoveCoatingLayer(int id, int index, [FromBody] int delta)
        {
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));
                if (mt.Cutter is not MillingCutter mc) return BadRequest(ApiError.ToolHasNoMillingCutter(id));
                if (mc.CoatingLayerList == null || index < 0 || index >= mc.CoatingLayerList.Count)
                    return NotFound($"Coating layer index {index} out of range");

                // The delta is relative. In a list of three layers, index 0 with delta 2 gives
                // target 2, so the layer ends up last.
                int target = index + delta;
                // A target outside the list leaves the order unchanged and still answers 200 with
                // the current description; a delta of 0 removes and reinserts the layer in the
                // same place.
                if (target >= 0 && target < mc.CoatingLayerList.Count)
                {
                    var item = mc.CoatingLayerList[index];
                    // Removal before insertion means the target index is counted in the shortened
                    // list; this still lands the layer at target, because target never exceeds
                    // Count - 1.
                    mc.CoatingLayerList.RemoveAt(index);
                    mc.CoatingLayerList.Insert(target, item);
                    mc.ClearCache();
                }

                return Ok(CutterDto(id, mc));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "MoveCoatingLayer failed for tool {Id} layer {Index}", id, index);
                return StatusCode(500, ex.Message);
            }
        }

        [HttpDelete("{id}/coating-layers/{index}")]
        public ActionResult DeleteCoatingLayer(int id, int index)
        {
            try
            {
                var mt = GetMillingTool(id);
                if (mt == null) return NotFound(ApiError.ToolNotFound(id));
                if (mt.Cutter is not MillingCutter mc) return BadRequest(ApiError.ToolHasNoMillingCutter(id));
                if (mc.CoatingLayerList == null || index < 0 || index >= mc.CoatingLayerList.Count)
                    return NotFound($"Coating layer index {index} out of range");

                // Later layers move down one index.
                mc.CoatingLayerList.RemoveAt(index);
                mc.ClearCache();
                return Ok(CutterDto(id, mc));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "DeleteCoatingLayer failed for tool {Id} layer {Index}", id, index);
                return StatusCode(500, ex.Message);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Shared by every action that may create a cutter. An existing MillingCutter is returned
        /// untouched; any other cutter is replaced by a new default one.
        /// </summary>
        private MillingCutter EnsureMillingCutter(Hi.Milling.MillingTools.MillingTool mt)
        {
            if (mt.Cutter is MillingCutter mc) return mc;
            mc = new MillingCutter();
            mt.Cutter = mc;
            // The file reference described the cutter being replaced, so it is dropped with it.
            mt.CutterFile = null;
            return mc;
        }

        /// <summary>
        /// A null body or an unrecognised type gives null instead of an error. The const-helix
        /// defaults are a 30 degree helix, 0 degree radial rake and 5 degree radial relief.
        /// </summary>
        private static Hi.Milling.FluteContours.IWorkingContour? BuildSideContour(SideContourDto dto, Hi.Geom.IGetZrList zrListHost)
        {
            if (dto == null) return null;
            return dto.Type?.ToLowerInvariant() switch
            {
                "consthelixsidecontour" or "consthelix" => new ConstHelixSideContour(zrListHost)
                {
                    Helix_deg = dto.Helix_deg.GetValueOrDefault(30.0),
                    RadialRakeAngle_deg = dto.RadialRakeAngle_deg.GetValueOrDefault(0.0),
                    RadialReliefAngle_deg = dto.RadialReliefAngle_deg.GetValueOrDefault(5.0),
                },
                "freeformsidecontour" or "freeform" => BuildFreeformSideContour(dto),
                _ => null,
            };
        }

        private static Hi.Milling.FluteContours.FreeformSideContour BuildFreeformSideContour(SideContourDto dto)
        {
            // Each CSV string becomes one SpanContourPos4d through its CsvText, in the order sent;
            // parsing is left to that type.
            var fc = new Hi.Milling.FluteContours.FreeformSideContour();
            // Without a list, the contour keeps whatever span positions its constructor gives it.
            if (dto.SpanContourPosCsvList != null)
                fc.SpanContourPosList = dto.SpanContourPosCsvList
                    .Select(csv => new Hi.Milling.FluteContours.SpanContourPos4d { CsvText = csv })
                    .ToList();
            return fc;
        }

        /// <summary>
        /// Builds a whole contour for the free-fluting endpoints, using the same side and bottom
        /// builders as the uniform fluting, with a missing offset angle reading as 0.
        /// </summary>
        private static Hi.Milling.FluteContours.FluteContour BuildFluteContourFromDto(FluteContourDto dto, Hi.Geom.IGetZrList zrListHost)
        {
            return new Hi.Milling.FluteContours.FluteContour
            {
                FluteOffsetAngle_deg = dto.FluteOffsetAngle_deg.GetValueOrDefault(),
                BaseSideContour = BuildSideContour(dto.SideContour, zrListHost),
                BaseBottomContour = BuildBottomContour(dto.BottomContour),
            };
        }

        /// <summary>
        /// A null body or an unrecognised type gives null. The slide defaults are 0 axial rake, a
        /// 1.5 degree disk angle, a 15 degree eccentric angle and 0 mm for both lengths.
        /// </summary>
        private static Hi.Milling.FluteContours.IWorkingContour? BuildBottomContour(BottomContourDto dto)
        {
            if (dto == null) return null;
            return dto.Type?.ToLowerInvariant() switch
            {
                "slidebottomcontour" or "slide" => new Hi.Milling.FluteContours.SlideBottomContour
                {
                    AxialRakeAngle_deg = dto.AxialRakeAngle_deg.GetValueOrDefault(),
                    DiskAngle_deg = dto.DiskAngle_deg.GetValueOrDefault(1.5),
                    EccentricAngle_deg = dto.EccentricAngle_deg.GetValueOrDefault(15.0),
                    CutterLengthOnBottomProjection_mm = dto.CutterLengthOnBottomProjection_mm.GetValueOrDefault(0.0),
                    OuterRadius_mm = dto.OuterRadius_mm.GetValueOrDefault(0.0),
                },
                "freeformbottomcontour" or "freeform" => BuildFreeformBottomContour(dto),
                _ => null,
            };
        }

        private static Hi.Milling.FluteContours.FreeformBottomContour BuildFreeformBottomContour(BottomContourDto dto)
        {
            // Built like the freeform side contour, from the same CSV list field of the body.
            var fc = new Hi.Milling.FluteContours.FreeformBottomContour();
            if (dto.SpanContourPosCsvList != null)
                fc.SpanContourPosList = dto.SpanContourPosCsvList
                    .Select(csv => new Hi.Milling.FluteContours.SpanContourPos4d { CsvText = csv })
                    .ToList();
            return fc;
        }

        /// <summary>
        /// Returns null when there is no relative file, so TryResolveFile then reports "relFile is
        /// required", or when the root has not moved. Otherwise it returns the resolver's
        /// moved-root response.
        /// </summary>
        private ActionResult MovedBeforeLookup(MaterialLoadRequest request, string ifProjectDirectory)
        {
            return string.IsNullOrWhiteSpace(request?.RelFile)
                ? null
                : Roots.MovedFrom(request.RootName, ifProjectDirectory)?.ToResult();
        }

        /// <summary>
        /// Resolves a request to an existing absolute file under the chosen root. The checks run in
        /// a fixed order: relative file present, root resolvable, path well formed, path held under
        /// the root, file exists.
        /// </summary>
        private bool TryResolveFile(MaterialLoadRequest request, string ifProjectDirectory,
            out string absolute, out string projectDir, out ActionResult error)
        {
            // Every out value is reset first, so a false return leaves only error set.
            absolute = null;
            projectDir = null;
            error = null;

            if (string.IsNullOrWhiteSpace(request?.RelFile))
            {
                error = BadRequest(new { success = false, error = "relFile is required" });
                return false;
            }

            // A moved root answers with the resolver's own result; any other failure answers 400
            // with its message.
            if (!Roots.TryResolveRoot(request.RootName, ifProjectDirectory, out var root, out var message, out var movedRoot))
            {
                error = movedRoot?.ToResult() ?? BadRequest(new { success = false, error = message });
                return false;
            }

            // The project directory is worked out from the root name and the resolved root, for
            // the stored references.
            projectDir = Roots.ProjectDirectoryFor(request.RootName, root);
            var normalized = request.RelFile.Replace('\\', '/');
            // GetFullPath collapses ".." segments, so the containment check below sees the real
            // target, e.g. "a/../../x" resolves outside the root and is refused.
            try { absolute = Path.GetFullPath(Path.Combine(root, normalized)); }
            catch (Exception ex) { error = BadRequest(new { success = false, error = "Invalid path: " + ex.Message }); return false; }

            // The path is checked against the root for read access; a refusal is answered with a
            // body built by the resolver, using the default body given here.
            if (!Roots.TryHoldUnderRoot(root, absolute, Hi.Common.PathUtils.PathAccess.Read, out var refusal))
            {
                error = BadRequest(Roots.PathRefusalBody(refusal, normalized, new { success = false, error = "Path escapes the chosen root" }));
                return false;
            }
            // Existence is checked last, only for a path already accepted under the root.
            if (!System.IO.File.Exists(absolute))
            {
                error = NotFound(new { success = false, error = "File not found: " + normalized });
                return false;
            }
            return true;
        }

        #endregion
    }
}
