using SyleMex_webservice.Common;
using SyleMex_webservice.Execution;
using Hi.Common.Messages;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.Mech;
using Hi.Mech.Topo;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Solids;
using Hi.NcMech.Workpieces;
using Hi.NcMech.Xyzabc;
using Hi.MachiningProcs;
using Microsoft.AspNetCore.Mvc;

namespace SyleMex_webservice.Mech.Topology;

/// <summary>
/// Editor over the assembly graph of the setup's equipment mechanisms. The <c>owner</c> route segment
/// names the mechanism, resolved by <see cref="EquipmentRoles"/>. Each edit runs through one
/// <see cref="TopologyEditService"/> and every mutating action returns
/// <see cref="EditResponse{T}"/> carrying the edit's shell messages.
///
/// On the <c>equipment</c> owner, the transformer actions address the worktable attachment branch,
/// whose transformer is the setup's <c>TableToComp</c>; any other branch is refused there.
/// </summary>
[ApiController]
[Route("api/mech/equipment-topology")]
[HeldToProjectGeneration]
public class EquipmentTopologyController : ControllerBase
{
    /// <summary>IndexService keys are namespaced per equipment view.</summary>
    private const string KeyPrefix = "equipment-topology";

    /// <summary>IndexService key of the setup's table-to-component transformer.</summary>
    private const string TableToCompKey = "equipment-topology.equipment.table-to-comp";

    /// <summary>IndexService index-key registry.</summary>
    private IndexService IndexService { get; }

    private IProjectService ProjectService { get; }

    private ILogger<EquipmentTopologyController> Logger { get; }

    /// <summary>Null when no local project service is available.</summary>
    private Hi.MachiningProcs.LocalProjectService? LocalProjectService => ProjectService?.GetLocalProjectService();

    private SetupEquipment? Setup => LocalProjectService?.SetupEquipment;

    public EquipmentTopologyController(
        IndexService indexService,
        IProjectService projectService,
        ILogger<EquipmentTopologyController> logger)
    {
        IndexService = indexService;
        ProjectService = projectService;
        Logger = logger;
    }

    // ===== Shared plumbing =====

    private ActionResult? RequireProject() =>
        LocalProjectService?.MachiningProject != null && Setup != null
            ? null
            : NotFound(ApiError.NoProjectLoaded());

    /// <summary>
    /// Resolves the editable mechanism for <paramref name="owner"/> and builds its edit service, or
    /// yields the refusal. Solids are not allowed on a workpiece.
    /// </summary>
    private ActionResult? RequireEditable(string owner, out IMechanism? mechanism, out TopologyEditService? service)
    {
        mechanism = null;
        service = null;
        // The project check comes first, so Setup is non-null for the rest of this method.
        if (RequireProject() is { } missing) return missing;

        if (!EquipmentRoles.IsRoleOwner(owner)) return BadRequest(ApiError.UnknownOwner(owner));

        mechanism = EquipmentRoles.Resolve(Setup!, owner);
        if (mechanism == null) return NotFound(ApiError.MechanismNotFound(owner));
        if (!EquipmentRoles.IsEditable(mechanism))
            return Conflict(ApiError.MechanismNotEditable(owner, mechanism.GetType().Name));

        // The key prefix is built from the owner. For example, owner "equipment" gives
        // "equipment-topology.equipment", which is the prefix TableToCompKey also uses.
        service = new TopologyEditService(
            mechanism, IndexService, $"equipment-topology.{owner}",
            mechanism is Fixture fixture ? fixture.HangSolid : null)
        {
            SolidsAllowed = mechanism is not Workpiece,
        };
        return null;
    }

    /// <summary>
    /// Rewires the setup, regenerates the collision pairs of a machine tool, and notifies the project
    /// of the equipment edit; returns the notification's messages as shell DTOs.
    /// </summary>
    private List<ShellMessageDto> AfterEdit(IMechanism mechanism)
    {
        // Order is rewire, then regenerate collision pairs, then notify the project, so the pairs
        // and the notification both see the rewired setup.
        Setup!.Rewire();
        if (mechanism is GeneralXyzabcMachineTool machine) RegenerateCollisionPairs(machine);

        var collector = new MessageCollector();
        LocalProjectService!.NotifySetupEquipmentEdited(collector);
        return SessionSinkDtoMapper.ToShellDtos(collector);
    }

    /// <summary>
    /// Regenerates the machine's collision index pairs when auto-generation is enabled and both mounts
    /// are set. A machine the pairs cannot be re-derived against keeps its existing set rather than
    /// failing the edit.
    /// </summary>
    private void RegenerateCollisionPairs(GeneralXyzabcMachineTool machine)
    {
        // Nothing is regenerated unless auto-generation is on and both the table mount and the
        // tool mount are set.
        if (!machine.EnableAutoGeneratingCollisionIndexPairsOnXmlLoaded ||
            machine.TableMount == null ||
            machine.ToolMount == null) return;
        try
        {
            machine.GenerateCollisionIndexPairs();
        }
        catch (InvalidOperationException e)
        {
            // Only InvalidOperationException is absorbed, so the edit still succeeds with the old
            // pairs. Any other exception reaches the handlers in Run.
            Logger.LogWarning(e, "Collision pairs were not regenerated after a topology edit");
        }
    }

    /// <summary>Resolve → refuse-or-act with the standard refusal → error contract, shared by every edit.</summary>
    private ActionResult Run(string owner, Func<IMechanism, TopologyEditService, ActionResult> act)
    {
        // When RequireEditable returns null, both out values are set, which is why they are used
        // with the null-forgiving operator below.
        if (RequireEditable(owner, out var mechanism, out var service) is { } missing) return missing;
        try
        {
            return act(mechanism!, service!);
        }
        catch (TopologyEditRefusal refusal)
        {
            // A service refusal carries its own status code and payload.
            return Refuse(refusal);
        }
        catch (ArgumentException e)
        {
            // An ArgumentException from the mechanism maps to 409 with code MechanismRefused.
            // Every other exception is logged and maps to 400.
            return Conflict(new { success = false, error = e.Message, code = "MechanismRefused" });
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Equipment topology edit on {Owner} failed", owner);
            return BadRequest(e.Message);
        }
    }

    /// <summary>An edit that returns a value and reports its messages; without <paramref name="settle"/>
    /// or when it yields true, the edit is followed by <see cref="AfterEdit"/>.</summary>
    private ActionResult Edit<T>(string owner, Func<IMechanism, TopologyEditService, T> act, Func<bool>? settle = null) =>
        Run(owner, (mechanism, service) =>
        {
            var value = act(mechanism, service);
            // act runs before settle, so a flag that act sets (changed, hung) is already final
            // when settle reads it. When settle yields false, the response carries an empty
            // message list and the setup is neither rewired nor re-notified.
            var messages = settle == null || settle() ? AfterEdit(mechanism) : [];
            return Ok(new EditResponse<T>(value, messages));
        });

    /// <summary>Maps a service refusal onto the standard error contract, payload included.</summary>
    private ActionResult Refuse(TopologyEditRefusal refusal) =>
        StatusCode(refusal.StatusCode, refusal.Payload ?? refusal.Message);

    // ===== Graph =====

    /// <summary>
    /// The setup's assembly graph, optionally with the tool's internals, carrying the project's
    /// error-term switch.
    /// </summary>
    [HttpGet("graph")]
    public ActionResult<TopologyGraphDto> GetGraph([FromQuery] bool toolInternals = false)
    {
        if (RequireProject() is { } missing) return missing;
        return Ok(TopologyGraphBuilder.Build(Setup!, toolInternals, LocalProjectService!.EnableErrorTerms));
    }

    /// <summary>
    /// The project's error-term switch: whether the error-term branches are applied.
    /// </summary>
    [HttpGet("error-terms")]
    public ActionResult<bool> GetErrorTermsEnabled()
    {
        if (RequireProject() is { } missing) return missing;
        return Ok(LocalProjectService!.EnableErrorTerms);
    }

    /// <summary>
    /// Sets the project's error-term switch. Returns the resulting value and the messages the change
    /// reported.
    /// </summary>
    [HttpPut("error-terms")]
    public ActionResult SetErrorTermsEnabled([FromBody] bool value)
    {
        if (RequireProject() is { } missing) return missing;

        try
        {
            var collector = new MessageCollector();
            // The response reads the switch back after the change rather than echoing the
            // requested value.
            LocalProjectService!.SetEnableErrorTerms(value, collector);
            return Ok(new
            {
                enabled = LocalProjectService.EnableErrorTerms,
                messages = SessionSinkDtoMapper.ToShellDtos(collector),
            });
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to set the error-term switch");
            // Unlike the edits in Run, a failure here maps to 500.
            return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
        }
    }

    // ===== Named roles =====

    /// <summary>The named branches/anchors of every role owner's mechanism.</summary>
    [HttpGet("roles")]
    public ActionResult<List<MechanismRolesDto>> GetRoles()
    {
        if (RequireProject() is { } missing) return missing;
        return Ok(EquipmentRoles.RoleOwners
            .Select(owner => EquipmentRoles.Describe(owner, EquipmentRoles.Resolve(Setup!, owner)))
            .ToList());
    }

    [HttpGet("roles/{owner}")]
    public ActionResult<MechanismRolesDto> GetRolesOf(string owner)
    {
        if (RequireProject() is { } missing) return missing;
        // Roles are described for any known owner; editability is not required for reading.
        if (!EquipmentRoles.IsRoleOwner(owner)) return BadRequest(ApiError.UnknownOwner(owner));
        return Ok(EquipmentRoles.Describe(owner, EquipmentRoles.Resolve(Setup!, owner)));
    }

    /// <summary>
    /// Bind (or, with an empty guid, clear) a role to an anchor or a branch, per the role's kind.
    /// Returns the owner's fresh roles.
    /// </summary>
    [HttpPost("roles/{owner}/{role}")]
    public ActionResult<EditResponse<MechanismRolesDto>> BindRole(
        string owner, string role, [FromBody] BindRoleRequest? request) =>
        Edit(owner, (mechanism, service) =>
        {
            var spec = EquipmentRoles.SpecOf(mechanism, role)
                ?? throw TopologyEditRefusal.NotFound($"The {owner} has no role '{role}'.",
                    ApiError.RoleNotFound(owner, role));
            var guid = request?.Guid;
            // A null, empty or whitespace-only guid clears the role. Otherwise the spec's kind
            // decides whether the guid is resolved as an anchor or a branch.
            object? value = string.IsNullOrWhiteSpace(guid)
                ? null
                : spec.Kind == RoleKind.Anchor ? service.ResolveAnchor(guid) : service.ResolveBranch(guid);
            EquipmentRoles.Bind(mechanism, spec, value);
            return EquipmentRoles.Describe(owner, mechanism);
        });

    /// <summary>Inserts an error-term branch upstream of the role's live branch and marks it as an
    /// error term. Returns the role key, the inserted anchor, the error-term branch and the prefix
    /// branch.</summary>
    [HttpPost("roles/{owner}/{role}/error-term")]
    public ActionResult<EditResponse<RoleErrorTermDto>> AddRoleErrorTerm(string owner, string role) =>
        Edit(owner, (mechanism, service) =>
        {
            var spec = EquipmentRoles.SpecOf(mechanism, role)
                ?? throw TopologyEditRefusal.NotFound($"The {owner} has no role '{role}'.",
                    ApiError.RoleNotFound(owner, role));
            // The check yields either a refusal or the role's live branch, which is where the
            // error term is inserted upstream.
            if (EquipmentRoles.AddErrorTermProblem(mechanism, spec, out var live) is { } problem) throw problem;
            // The rebinder lets the insertion move the role's binding off the live branch.
            var (anchor, errorTerm, prefix) = service.InsertUpstream(
                live, EquipmentRoles.ErrorTermName(spec, live),
                EquipmentRoles.NewErrorTermTransformer(), EquipmentRoles.Rebinder(mechanism, live));
            // Only the newly inserted branch is marked as an error term; the prefix branch is not.
            service.SetErrorTerm(errorTerm, true);
            return new RoleErrorTermDto
            {
                Role = spec.Key,
                Anchor = service.ToDto(anchor),
                ErrorTerm = service.ToDto(errorTerm),
                Branch = service.ToDto(prefix),
            };
        });

    /// <summary>Removes the role's error-term branch together with its prefix, unless the role
    /// refuses the removal.</summary>
    [HttpDelete("roles/{owner}/{role}/error-term")]
    public ActionResult<EditResponse<MechanismBranchDto>> RemoveRoleErrorTerm(string owner, string role) =>
        Edit(owner, (mechanism, service) =>
        {
            var spec = EquipmentRoles.SpecOf(mechanism, role)
                ?? throw TopologyEditRefusal.NotFound($"The {owner} has no role '{role}'.",
                    ApiError.RoleNotFound(owner, role));
            // The check yields the prefix and the error-term branch. Both are removed together.
            if (EquipmentRoles.RemoveErrorTermProblem(mechanism, spec,
                out var prefix, out var errorTerm) is { } problem) throw problem;
            var removed = service.RemoveUpstream(errorTerm, prefix, EquipmentRoles.Rebinder(mechanism, errorTerm));
            return service.ToDto(removed);
        });

    // ===== Point actions → assembly (equipment-owned aggregates) =====

    [HttpPost("{owner}/asmb/{asmbId}/rename")]
    public ActionResult<EditResponse<object>> RenameAsmb(string owner, string asmbId, [FromBody] RenameRequest request) =>
        Edit<object>(owner, (_, service) =>
        {
            service.Rename(service.ResolveAsmb(asmbId), request?.Name);
            // Value-less edit: the response's Value is null and only the messages matter.
            return null!;
        });

    // ===== Point actions → anchor =====

    [HttpPost("{owner}/anchor/new")]
    public ActionResult<EditResponse<MechanismAnchorDto>> NewAnchor(string owner, [FromQuery] string? name = null) =>
        Edit(owner, (_, service) => service.ToDto(service.NewAnchor(name)));

    [HttpPost("{owner}/anchor/extend-from/{anchorId}")]
    public ActionResult<EditResponse<MechanismAnchorDto>> ExtendFrom(string owner, string anchorId) =>
        Edit(owner, (_, service) => service.ToDto(service.ExtendFrom(service.ResolveAnchor(anchorId))));

    [HttpPost("{owner}/anchor/{anchorId}/rename")]
    public ActionResult<EditResponse<object>> RenameAnchor(string owner, string anchorId, [FromBody] RenameRequest request) =>
        Edit<object>(owner, (_, service) =>
        {
            service.Rename(service.ResolveAnchor(anchorId), request?.Name);
            return null!;
        });

    /// <summary>
    /// Deletes an anchor and its touching branches. Named roles bound to the removed anchor or any of
    /// its branches are unbound; the deleted role names are returned.
    /// </summary>
    [HttpDelete("{owner}/anchor/{anchorId}")]
    public ActionResult DeleteAnchor(string owner, string anchorId) =>
        Edit(owner, (mechanism, service) =>
        {
            var anchor = service.ResolveAnchor(anchorId);
            // The mechanism's root anchor is never deletable.
            if (anchor == mechanism.GetAnchor())
                throw TopologyEditRefusal.BadRequest("Cannot delete the root anchor.");

            // Roles are unbound before Delete, while the anchor's branch maps still list its
            // touching branches.
            var unboundRoles = EquipmentRoles.Unbind(mechanism, anchor);
            // Both maps are walked, so roles on branches at either end of the anchor are unbound.
            foreach (var fletched in anchor.BranchMap.Values)
                unboundRoles.AddRange(EquipmentRoles.Unbind(mechanism, fletched));
            foreach (var arrowed in anchor.BranchMapInv.Values)
                unboundRoles.AddRange(EquipmentRoles.Unbind(mechanism, arrowed));

            service.Delete(anchor);
            // An anonymous payload, so Value in the response carries success and the unbound role
            // names.
            return new { success = true, unboundRoles };
        });

    // ===== Point actions → branch =====

    [HttpPost("{owner}/branch")]
    public ActionResult<EditResponse<MechanismBranchDto>> CreateBranch(string owner, [FromBody] CreateBranchRequest request) =>
        Edit(owner, (_, service) =>
        {
            // A missing body is refused with 400 before any anchor is resolved.
            if (request == null) throw TopologyEditRefusal.BadRequest("Request body is required.");
            var fletch = service.ResolveAnchor(request.FletchAnchorGuid);
            var arrow = service.ResolveAnchor(request.ArrowAnchorGuid);
            return service.ToDto(service.CreateBranch(fletch, arrow));
        });

    [HttpPost("{owner}/branch/{branchId}/rename")]
    public ActionResult<EditResponse<object>> RenameBranch(string owner, string branchId, [FromBody] RenameRequest request) =>
        Edit<object>(owner, (_, service) =>
        {
            service.Rename(service.ResolveBranch(branchId), request?.Name);
            return null!;
        });

    [HttpPost("{owner}/branch/{branchId}/error-term")]
    public ActionResult<EditResponse<MechanismBranchDto>> SetBranchErrorTerm(
        string owner, string branchId, [FromBody] ErrorTermRequest request)
    {
        // Stays false when the requested value equals the branch's current flag, so a no-op
        // request returns the branch without AfterEdit.
        var changed = false;
        return Edit(owner, (mechanism, service) =>
        {
            if (request == null) throw TopologyEditRefusal.BadRequest("Request body is required.");
            // Value is nullable so that a missing value is refused instead of being read as false.
            var value = request.Value
                ?? throw TopologyEditRefusal.BadRequest("value is required.");
            var branch = service.ResolveBranch(branchId);
            // Unchanged flag: return before validation and before marking changed.
            if (branch.IsErrorTerm == value) return service.ToDto(branch);

            // Enabling validates the branch against its bound role.
            if (value && EquipmentRoles.ErrorTermProblem(mechanism, branch) is { } problem) throw problem;

            service.SetErrorTerm(branch, value);
            changed = true;
            return service.ToDto(branch);
        }, settle: () => changed);
    }

    /// <summary>Deletes a branch. Named roles bound to it are unbound; the deleted role names are
    /// returned.</summary>
    [HttpDelete("{owner}/branch/{branchId}")]
    public ActionResult DeleteBranch(string owner, string branchId) =>
        Edit(owner, (mechanism, service) =>
        {
            var branch = service.ResolveBranch(branchId);
            var unboundRoles = EquipmentRoles.Unbind(mechanism, branch);
            service.Delete(branch);
            return new { success = true, unboundRoles };
        });

    /// <summary>
    /// Registers the branch's transformer in IndexService and returns its key. On the
    /// <c>equipment</c> owner the branch must be the worktable attachment: the setup's
    /// <c>TableToComp</c> (identity when absent) is registered under <c>TableToCompKey</c>.
    /// </summary>
    [HttpPost("{owner}/branch/{branchId}/index-transformer")]
    public ActionResult<string> IndexBranchTransformer(string owner, string branchId)
    {
        // The equipment owner bypasses RequireEditable. Its transformer edits go through
        // RunOnAttachment against Setup.Asmb.
        if (owner == "equipment")
        {
            return RunOnAttachment(branchId, _ =>
            {
                // When TableToComp is absent, a NoTransform is stored on the setup itself, so the
                // index entry and TableToComp are the same object.
                Setup!.TableToComp ??= new NoTransform();
                IndexService[TableToCompKey] = Setup.TableToComp;
                return Ok(TableToCompKey);
            });
        }
        // Other owners index through Run, so no AfterEdit runs and the key is returned without
        // messages.
        return Run(owner, (_, service) => Ok(service.IndexTransformer(service.ResolveBranch(branchId))));
    }

    /// <summary>
    /// Binds an indexed <c>ITransformer</c> (from <c>IndexService</c>) to the branch, unless it is
    /// refused for that branch. On the <c>equipment</c> owner the branch must be the worktable
    /// attachment, and the transformer replaces the setup's <c>TableToComp</c>.
    /// </summary>
    [HttpPost("{owner}/branch/{branchId}/update-transformer")]
    public ActionResult<EditResponse<string>> UpdateBranchTransformer(string owner, string branchId, [FromQuery] string? transformerKey)
    {
        if (owner == "equipment")
        {
            return RunOnAttachment(branchId, attachment =>
            {
                if (string.IsNullOrWhiteSpace(transformerKey))
                    return BadRequest("transformerKey is required.");
                // The key must already exist in IndexService and hold an ITransformer.
                if (!IndexService.TryGetValue(transformerKey, out var candidate) || candidate is not ITransformer transformer)
                    return BadRequest($"IndexService entry '{transformerKey}' is not an ITransformer.");
                // The in-use check runs against the whole assembly, not just the attachment.
                if (EquipmentRoles.TransformerInUseProblem(Setup!.Asmb, attachment, transformer) is { } problem)
                    return Refuse(problem);

                // The setup and the index key point at the same transformer. Only the project
                // notification follows; there is no Rewire or collision regeneration.
                Setup.TableToComp = transformer;
                IndexService[TableToCompKey] = transformer;

                var collector = new MessageCollector();
                LocalProjectService!.NotifySetupEquipmentEdited(collector);
                return Ok(new EditResponse<string>(TableToCompKey, SessionSinkDtoMapper.ToShellDtos(collector)));
            });
        }

        return Edit(owner, (mechanism, service) =>
        {
            var branch = service.ResolveBranch(branchId);
            var transformer = service.ResolveTransformer(transformerKey);
            // The transformer is checked against the whole assembly and the owning mechanism
            // before it is bound.
            if (EquipmentRoles.TransformerProblem(Setup!.Asmb, mechanism, branch, transformer) is { } problem)
                throw problem;
            return service.UpdateTransformer(branch, transformer);
        });
    }

    /// <summary>
    /// Runs an action on the worktable-attachment branch: the branch from the table mount's anchor to
    /// the fixture's table mount (or, without a fixture, the workpiece's fixture mount). Any other
    /// branch is refused (AttachmentFixed).
    /// </summary>
    private ActionResult RunOnAttachment(string branchId, Func<Branch, ActionResult> act)
    {
        if (RequireProject() is { } missing) return missing;

        // The branch is looked up in the setup's assembly, not through an owner's edit service.
        var attachment = Setup!.Asmb.GetBranchByGuid(branchId);
        if (attachment == null) return NotFound(ApiError.BranchNotFound(branchId));

        var tableAnchor = Setup.MachiningChain?.GetTableMount()?.GetAnchor();
        // With a fixture, the attachment ends at the fixture's table mount. Without one, it ends
        // at the workpiece's fixture mount.
        var fixtureAnchor = Setup.Fixture != null ? Setup.Fixture.TableMount : Setup.Workpiece?.FixtureMount;
        // Identity is decided by the endpoints. A missing table or fixture anchor also refuses
        // with AttachmentFixed.
        if (tableAnchor == null || fixtureAnchor == null ||
            attachment.Fletch != tableAnchor || attachment.Arrow != fixtureAnchor)
            return Conflict(ApiError.AttachmentFixed());

        try
        {
            // Refusals inside act are returned as results. Only thrown exceptions are logged and
            // mapped to 400.
            return act(attachment);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Worktable attachment edit failed");
            return BadRequest(e.Message);
        }
    }

    // ===== Point actions → anchor geometry =====

    [HttpGet("{owner}/anchor/{anchorId}/has-geom")]
    public ActionResult<bool> HasGeom(string owner, string anchorId) =>
        Run(owner, (_, service) => Ok(service.HasGeom(service.ResolveAnchor(anchorId))));

    [HttpPost("{owner}/anchor/{anchorId}/enable-geom")]
    [RefuseWhilePlayerLocked(PlayerLockedEdit.Solids)]
    public ActionResult<EditResponse<object>> EnableGeom(string owner, string anchorId) =>
        Edit<object>(owner, (_, service) =>
        {
            service.EnableGeom(service.ResolveAnchor(anchorId));
            return null!;
        });

    [HttpPost("{owner}/anchor/{anchorId}/disable-geom")]
    [RefuseWhilePlayerLocked(PlayerLockedEdit.Solids)]
    public ActionResult<EditResponse<object>> DisableGeom(string owner, string anchorId) =>
        Edit<object>(owner, (mechanism, service) =>
        {
            var anchor = service.ResolveAnchor(anchorId);
            // The fixture's geometry anchor cannot drop its solid. Its geometry type is changed to
            // None instead.
            if (mechanism is Fixture fixture && anchor == fixture.GeomAnchor)
                throw TopologyEditRefusal.Conflict("The fixture's geometry anchor keeps its solid; set its geometry to None instead.",
                    ApiError.GeomAnchorKeepsItsSolid());
            service.DisableGeom(anchor);
            return null!;
        });

    [HttpPost("{owner}/anchor/{anchorId}/index-geom")]
    public ActionResult<EditResponse<string>> IndexAnchorGeom(string owner, string anchorId)
    {
        // Set through IndexGeom's out parameter. AfterEdit runs only when a solid was actually
        // hung.
        var hung = false;
        return Edit(owner, (_, service) =>
        {
            var anchor = service.ResolveAnchor(anchorId);
            // The player lock is checked here rather than by attribute because only hanging a new
            // solid is refused. An anchor that already has a solid, or a mechanism where solids
            // are not allowed, can still be indexed while the player is running or paused.
            if (service.SolidsAllowed && !service.HasSolid(anchor) &&
                RefuseWhilePlayerLockedAttribute.SolidsLocked(HttpContext))
                throw TopologyEditRefusal.Conflict(
                    "The player is running or paused; stop or reset it before hanging a solid on the anchor.",
                    ApiError.SolidEditRefusedWhileRunning());
            return service.IndexGeom(anchor, out hung);
        }, settle: () => hung);
    }

    [HttpPost("{owner}/anchor/{anchorId}/create-geom")]
    [RefuseWhilePlayerLocked(PlayerLockedEdit.Solids)]
    public ActionResult<EditResponse<string>> CreateAnchorGeom(string owner, string anchorId, [FromQuery] string geometryType) =>
        Edit(owner, (_, service) => service.CreateGeom(service.ResolveAnchor(anchorId), geometryType));

    [HttpPost("{owner}/anchor/{anchorId}/set-geom-transform")]
    [RefuseWhilePlayerLocked(PlayerLockedEdit.Solids)]
    public ActionResult<EditResponse<string>> SetAnchorGeomTransform(string owner, string anchorId, [FromQuery] string transformerType) =>
        Edit(owner, (_, service) => service.SetGeomTransform(service.ResolveAnchor(anchorId), transformerType));

    [HttpGet("{owner}/anchor/{anchorId}/geom-type")]
    public ActionResult<string> GetAnchorGeomType(string owner, string anchorId) =>
        Run(owner, (_, service) => Ok(service.GeomType(service.ResolveAnchor(anchorId))));

    [HttpPost("{owner}/anchor/{anchorId}/refresh-geom-cache")]
    [RefuseWhilePlayerLocked(PlayerLockedEdit.Solids)]
    public ActionResult RefreshGeomCache(string owner, string anchorId) =>
        Run(owner, (_, service) =>
        {
            // Runs through Run, not Edit, so the cache refresh triggers no AfterEdit and returns
            // no messages.
            service.RefreshGeomCache(service.ResolveAnchor(anchorId));
            return Ok();
        });

    /// <summary>
    /// The anchor's solid color.
    /// </summary>
    [HttpGet("{owner}/anchor/{anchorId}/rgb")]
    public ActionResult<AnchorRgbDto> GetAnchorRgb(string owner, string anchorId) =>
        Run(owner, (_, service) => Ok(service.GetRgb(service.ResolveAnchor(anchorId))));

    /// <summary>Sets the anchor's solid color.</summary>
    [HttpPost("{owner}/anchor/{anchorId}/rgb")]
    [RefuseWhilePlayerLocked(PlayerLockedEdit.Solids)]
    public ActionResult SetAnchorRgb(string owner, string anchorId, [FromQuery] string rgb = "") =>
        Run(owner, (_, service) =>
        {
            service.SetRgb(service.ResolveAnchor(anchorId), rgb);
            return Ok();
        });

    // ===== Contracts =====

    public sealed class BindRoleRequest
    {
        /// <summary>The guid of the anchor, or - for a branch role - the branch; null or empty clears it.</summary>
        public string? Guid { get; set; }
    }

    public sealed class RenameRequest
    {
        public string Name { get; set; } = "";
    }

    public sealed class CreateBranchRequest
    {
        public string FletchAnchorGuid { get; set; } = "";
        public string ArrowAnchorGuid { get; set; } = "";
    }

    public sealed class ErrorTermRequest
    {
        /// <summary>
        /// Nullable so that an omitted value can be told apart from false.
        /// </summary>
        public bool? Value { get; set; }
    }

    /// <summary>Role error-term response: the role key, the inserted anchor, the error-term branch and
    /// the prefix branch.</summary>
    public sealed class RoleErrorTermDto
    {
        public string Role { get; init; } = "";
        public required MechanismAnchorDto Anchor { get; init; }
        public required MechanismBranchDto ErrorTerm { get; init; }
        public required MechanismBranchDto Branch { get; init; }
    }

    /// <summary>Edit response: the edit's return value plus the edit's shell messages.</summary>
    public sealed record EditResponse<T>(T Value, List<ShellMessageDto> Messages);
}
