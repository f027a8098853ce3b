using Hi.Machining;
using Hi.Mech;
using Hi.Mech.Topo;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Workpieces;
using Hi.NcMech.Xyzabc;
using SyleMex_webservice.Common;
using SetupEquipment = Hi.Machining.MachiningEquipmentUtils.SetupEquipment;

namespace SyleMex_webservice.Mech.Topology;

/// <summary>
/// Names the roles that make an equipment's topology readable.
/// This class puts their names in one place, so the topology editor addresses them by the same words.
/// </summary>
public static class EquipmentRoles
{
    /// <summary>
    /// The owner tokens: the mechanism a topology belongs to.
    /// </summary>
    public const string OwnerMachineTool = "machine-tool";
    public const string OwnerFixture = "fixture";
    public const string OwnerWorkpiece = "workpiece";
    public const string OwnerTool = "tool";
    public const string OwnerEquipment = "equipment";

    /// <summary>
    /// The readable parts of an equipment: the machine tool, the fixture, the workpiece and, when a cutting tool is
    /// bound, the tool. Parts that are not there are left out.
    /// </summary>
    public static List<EquipmentPart> PartsOf(SetupEquipment setup)
    {
        // A null setup gives an empty list and no exception.
        var parts = new List<EquipmentPart>();
        if (setup is null)
            return parts;
        // Parts always come in the order machine tool, fixture, workpiece, tool, each only when
        // present.
        if (setup.MachiningChain is { } machineTool)
            parts.Add(new EquipmentPart
            {
                Owner = OwnerMachineTool,
                Host = "MachineTool",
                Part = machineTool,
                Mechanism = machineTool,
                Asmb = machineTool.GetAsmb(),
                Root = machineTool.GetAnchor(),
            });
        if (setup.Fixture is { } fixture)
            parts.Add(new EquipmentPart
            {
                Owner = OwnerFixture,
                Host = "Fixture",
                Part = fixture, Mechanism = fixture, Asmb = fixture.Asmb, Root = fixture.Root,
            });
        if (setup.Workpiece is { } workpiece)
            parts.Add(new EquipmentPart
            {
                Owner = OwnerWorkpiece,
                Host = "Workpiece",
                Part = workpiece,
                Mechanism = workpiece,
                Asmb = workpiece.Asmb,
                Root = workpiece.Root,
            });
        if (setup.MachiningTool is { } tool)
            parts.Add(new EquipmentPart
            {
                Owner = OwnerTool,
                Host = "Tool",
                Part = tool,
                Mechanism = tool as IMechanism,
                Asmb = tool.GetAsmb(),
                Root = tool.GetAnchor(),
            });
        return parts;
    }

    /// <summary>
    /// True when the equipment part behind the owner token may have its roles bound and unbound: the machine tool,
    /// the fixture, the workpiece. The cutting tool plays no roles and stays read-only.
    /// </summary>
    public static bool IsRoleOwner(string owner) =>
        RoleOwners.Contains(owner);

    /// <summary>
    /// The mechanism behind a role owner token: the chain, the fixture, the workpiece; <c>null</c> when the
    /// equipment or its part is not there.
    /// </summary>
    public static IMechanism? Resolve(SetupEquipment? setup, string owner) =>
        owner switch
        {
            OwnerMachineTool => setup?.MachiningChain,
            OwnerFixture => setup?.Fixture,
            OwnerWorkpiece => setup?.Workpiece,
            _ => null,
        };

    /// <summary>
    /// True when editing the mechanism's roles changes what the editor can address: a general xyzabc machine
    /// tool, a fixture, a workpiece.
    /// </summary>
    public static bool IsEditable(IMechanism? mechanism) =>
        mechanism is GeneralXyzabcMachineTool or Fixture or Workpiece;

    /// <summary>
    /// The framework: the roles the mechanism's kind carries, in their stable order and with what each one needs.
    /// The bound element is read through the specification, so the framework never holds a second copy of it.
    /// A mechanism the editor has nothing to offer for carries none.
    /// </summary>
    public static List<RoleSpec> SpecsOf(IMechanism? mechanism) =>
        mechanism switch
        {
            // The axes take their own transformer kind: a translation for xyz, a rotation for abc and the spindle.
            GeneralXyzabcMachineTool machine =>
            [
                AnchorRole("TableMount", () => machine.TableMount, value => machine.TableMount = value),
                AnchorRole("ToolMount", () => machine.ToolMount, value => machine.ToolMount = value),
                AxisRole("AxisX", typeof(DynamicTranslation), () => machine.AxisX, value => machine.AxisX = value),
                AxisRole("AxisY", typeof(DynamicTranslation), () => machine.AxisY, value => machine.AxisY = value),
                AxisRole("AxisZ", typeof(DynamicTranslation), () => machine.AxisZ, value => machine.AxisZ = value),
                AxisRole("AxisA", typeof(DynamicRotation), () => machine.AxisA, value => machine.AxisA = value),
                AxisRole("AxisB", typeof(DynamicRotation), () => machine.AxisB, value => machine.AxisB = value),
                AxisRole("AxisC", typeof(DynamicRotation), () => machine.AxisC, value => machine.AxisC = value),
                AxisRole("Spindle", typeof(DynamicRotation), () => machine.Spindle, value => machine.Spindle = value),
            ],
            Fixture fixture =>
            [
                AnchorRole("TableMount", () => fixture.TableMount, value => fixture.TableMount = value),
                AnchorRole("WorkpieceMount", () => fixture.WorkpieceMount,
                    value => fixture.WorkpieceMount = value),
                AnchorRole("GeomAnchor", () => fixture.GeomAnchor, value => fixture.GeomAnchor = value),
            ],
            Workpiece workpiece =>
            [
                AnchorRole("FixtureMount", () => workpiece.FixtureMount, value => workpiece.FixtureMount = value),
                AnchorRole("ProgramZeroAnchor", () => workpiece.ProgramZeroAnchor,
                    value => workpiece.ProgramZeroAnchor = value),
                AnchorRole("GeomAnchor", () => workpiece.GeomAnchor, value => workpiece.GeomAnchor = value),
            ],
            _ => [],
        };

    /// <summary>
    /// The setter casts to Anchor, so a non-anchor element throws InvalidCastException. Anchor
    /// roles are always required.
    /// </summary>
    private static RoleSpec AnchorRole(string key, Func<Anchor?> get, Action<Anchor?> set) =>
        new()
        {
            Key = key,
            Kind = RoleKind.Anchor,
            Required = true,
            Get = () => get(),
            Set = value => set((Anchor?)value),
        };

    /// <summary>
    /// The setter casts to Branch, so a non-branch element throws InvalidCastException.
    /// </summary>
    private static RoleSpec AxisRole(string key, Type transformer, Func<Branch?> get, Action<Branch?> set) =>
        new()
        {
            Key = key,
            Kind = RoleKind.Branch,
            // A machine tool need not carry every axis, so a missing axis is not an error.
            Required = false,
            RequiredTransformer = transformer,
            Get = () => get(),
            Set = value => set((Branch?)value),
        };

    /// <summary>
    /// One role of the mechanism; <c>null</c> when the mechanism carries no such role.
    /// </summary>
    public static RoleSpec? SpecOf(IMechanism? mechanism, string role) =>
        SpecsOf(mechanism).FirstOrDefault(spec => spec.Key == role);

    /// <summary>
    /// The roles the mechanism currently binds on that element, in role order; empty for an unrelated element and
    /// for a mechanism that carries no roles.
    /// </summary>
    public static IEnumerable<string> RolesOf(IMechanism mechanism, object element) =>
        SpecsOf(mechanism).Where(spec => spec.Get() == element).Select(spec => spec.Key);

    /// <summary>
    /// Who is here and what roles the equipment carries: the present roles with what each one has bound, the candidate
    /// anchors somewhere in the equipment assembly and that assembly's inner branches, and the findings about the
    /// topology as it stands. Error terms are not offered as branch candidates.
    /// </summary>
    public static MechanismRolesDto Describe(string owner, IMechanism? mechanism)
    {
        // Without a mechanism only the owner is filled in, with no roles, candidates or checks.
        if (mechanism is null)
            return new MechanismRolesDto { Owner = owner };
        var asmb = mechanism.GetAsmb();
        var anchors = asmb.DescendantAnchors().Select(anchor => new RoleCandidateDto
        {
            Guid = anchor.Guid.ToString(),
            Name = anchor.Name ?? "",
        }).ToList();
        // Error terms are left out here because Bind refuses them for every role.
        var branches = asmb.InnerBranches().Where(branch => !branch.IsErrorTerm).Select(branch => new RoleCandidateDto
        {
            Guid = branch.Guid.ToString(),
            Name = branch.Name ?? "",
            TransformerType = branch.Transformer?.GetType().Name ?? "",
            Link = branch.ToLinkString(),
        }).ToList();
        var dto = new MechanismRolesDto
        {
            Owner = owner,
            Present = true,
            TypeName = mechanism.GetType().Name,
            Editable = IsEditable(mechanism),
            Checks = Check(mechanism),
        };
        // All anchor roles share one candidate list instance, and all branch roles share another.
        foreach (var spec in SpecsOf(mechanism))
        {
            var element = spec.Get();
            // An unbound role reports empty strings for its bound guid and name, and an anchor
            // role always reports an empty error-term guid.
            dto.Roles.Add(new RoleDto
            {
                Key = spec.Key,
                Kind = spec.Kind.ToString(),
                Required = spec.Required,
                BoundGuid = element is Anchor anchor ? anchor.Guid.ToString()
                    : element is Branch branch ? branch.Guid.ToString() : "",
                BoundName = element is Anchor namedAnchor ? namedAnchor.Name ?? ""
                    : element is Branch namedBranch ? namedBranch.Name ?? "" : "",
                RequiredTransformer = spec.RequiredTransformer?.Name ?? "",
                Candidates = spec.Kind == RoleKind.Anchor ? anchors : branches,
                ErrorTermBranchGuid = element is Branch axis
                    ? ErrorTermOf(mechanism, axis)?.Guid.ToString() ?? ""
                    : "",
            });
        }
        return dto;
    }

    /// <summary>
    /// The findings about the topology as it stands: what a kind requires, what does not fit together, what sits off
    /// the machine chain. Read-only. A machine that is fine carries none.
    /// </summary>
    public static List<RoleCheckDto> Check(IMechanism? mechanism)
    {
        var checks = new List<RoleCheckDto>();
        if (mechanism is null)
            return checks;
        var asmb = mechanism.GetAsmb();
        var root = mechanism.GetAnchor();
        var anchorsIn = asmb.DescendantAnchors().ToHashSet();
        var innerBranches = asmb.InnerBranches().ToList();
        var branchesIn = innerBranches.ToHashSet();
        // The bindings are read once, so every finding below describes the same snapshot of the
        // roles.
        var bindings = SpecsOf(mechanism).Select(spec => (spec, element: spec.Get())).ToList();
        // The chain from the table mount to the tool mount of a machine tool; its axes lie on it.
        var toolAxisChain = mechanism is GeneralXyzabcMachineTool machine && machine.TableMount is { } tableMount
                            && machine.ToolMount is { } toolMount
            ? asmb.GetBranchChain(tableMount, toolMount)
            : null;
        foreach (var (spec, element) in bindings)
        {
            // Only required roles report an unbound slot; an unbound axis is not a finding.
            if (element is null)
            {
                // The required roles of the kind; the machine tool lists none required.
                if (spec.Required)
                    checks.Add(new RoleCheckDto { Role = spec.Key, Code = "Unbound" });
                continue;
            }
            var belongsHere = element switch
            {
                Anchor anchor => anchorsIn.Contains(anchor),
                Branch inBranch => branchesIn.Contains(inBranch),
                _ => false,
            };
            // An element from outside this assembly gets only NotOwn; the later checks are skipped
            // for it.
            if (!belongsHere)
            {
                checks.Add(new RoleCheckDto { Role = spec.Key, Code = "NotOwn" });
                continue;
            }
            // FirstOrDefault on a list of tuples yields a default tuple whose spec is null when no
            // other role holds the element, so the pattern only matches a real second holder. One
            // element bound to two roles gives two Duplicate findings, one on each role.
            if (bindings.FirstOrDefault(binding =>
                    !ReferenceEquals(binding.spec, spec) && ReferenceEquals(binding.element, element)).spec
                is { } other)
                checks.Add(new RoleCheckDto { Role = spec.Key, Code = "Duplicate", Args = [other.Key] });
            // The root anchor itself, and any mechanism without a root, skip the reachability
            // test; another own anchor with no branch chain from the root is NotReachable.
            if (element is Anchor reach && root is not null && !ReferenceEquals(reach, root)
                && asmb.GetBranchChain(root, reach).Count == 0)
                checks.Add(new RoleCheckDto { Role = spec.Key, Code = "NotReachable" });
            if (element is not Branch branch)
                continue;
            if (branch.IsErrorTerm)
                checks.Add(new RoleCheckDto { Role = spec.Key, Code = "ErrorTermRole" });
            if (spec.RequiredTransformer is not null
                && !spec.RequiredTransformer.IsInstanceOfType(branch.Transformer))
                checks.Add(new RoleCheckDto
                {
                    Role = spec.Key,
                    Code = "AxisTransformerMismatch",
                    Args = [spec.RequiredTransformer.Name, branch.Transformer?.GetType().Name ?? "None"],
                });
            // An axis is only tested against the chain when both mounts are bound and a chain
            // between them was found; otherwise no AxisOffChain finding is made.
            if (toolAxisChain is { Count: > 0 }
                && !toolAxisChain.Any(entry => ReferenceEquals(entry.brn, branch)))
                checks.Add(new RoleCheckDto { Role = spec.Key, Code = "AxisOffChain" });
        }
        if (mechanism is GeneralXyzabcMachineTool xyzabc)
        {
            // The error terms between the spindle and the tool mount.
            var toolAxis = ToolAxisBranches(xyzabc).Where(onAxis => onAxis.IsErrorTerm).ToList();
            // Error terms that play a role are left out here because the role loop already reports
            // them as ErrorTermRole.
            var roleBranches = bindings.Select(binding => binding.element).OfType<Branch>().ToHashSet();
            foreach (var inner in innerBranches.Where(inner => inner.IsErrorTerm && !roleBranches.Contains(inner)))
            {
                var transformer = inner.Transformer;
                // IsStaticKind is true for a null transformer, so reaching this branch means the
                // transformer is non-null and the ! holds.
                if (!IsStaticKind(transformer))
                    checks.Add(new RoleCheckDto
                    {
                        Role = "",
                        Code = "ErrorTermDynamic",
                        Args = [DisplayNameOf(inner), transformer!.GetType().Name, inner.Guid.ToString()],
                    });
                else if (toolAxis.Contains(inner))
                    checks.Add(new RoleCheckDto
                    {
                        Role = "Spindle",
                        Code = "ErrorTermOnToolAxis",
                        Args = [DisplayNameOf(inner), inner.Guid.ToString()],
                    });
                else if (ErrorTermRoleOf(xyzabc, inner) is null)
                    checks.Add(new RoleCheckDto
                    {
                        Role = "",
                        Code = "ErrorTermNotOnRole",
                        Args = [DisplayNameOf(inner), inner.Guid.ToString()],
                    });
            }
            // SpindleOffToolAxis is only raised when no error term sits on the tool axis;
            // otherwise ErrorTermOnToolAxis above already accounts for the spindle reading off the
            // axis.
            if (toolAxis.Count == 0 && xyzabc.SpindleTransformer is not null && !xyzabc.IsSpindleOnToolAxis())
                checks.Add(new RoleCheckDto { Role = "Spindle", Code = "SpindleOffToolAxis" });
        }
        else if (mechanism is Fixture or Workpiece)
        {
            // No axis and no spindle of its own, so an error term has nothing to stand before.
            foreach (var inner in innerBranches.Where(inner => inner.IsErrorTerm))
                checks.Add(new RoleCheckDto
                {
                    Role = "",
                    Code = "ErrorTermNotOnRole",
                    Args = [DisplayNameOf(inner), inner.Guid.ToString()],
                });
        }
        return checks;
    }

    /// <summary>
    /// Gives a role the element, or takes its element away. A cleared role may stand empty; an occupied role keeps
    /// exactly one: the same element may not play two roles, an error term plays none, and a branch takes only the
    /// transformer its role needs -- a translation for an xyz axis, a rotation for an abc axis and the spindle.
    /// Refused with the conflict stated in words; the caller asks the topology first, since elements of
    /// another asmb bind.
    /// </summary>
    public static void Bind(IMechanism mechanism, RoleSpec spec, object? element)
    {
        if (element is not null)
        {
            // Holders are compared by key, so binding a role again to the element it already holds
            // is not refused.
            var other = SpecsOf(mechanism).FirstOrDefault(other =>
                other.Key != spec.Key && ReferenceEquals(other.Get(), element));
            if (other is not null)
                throw TopologyEditRefusal.Conflict(
                    $"The element is already bound as {other.Key}; one element plays one role.",
                    ApiError.RoleElementTaken(spec.Key, other.Key));
            if (element is Branch inner && inner.IsErrorTerm)
                throw TopologyEditRefusal.Conflict(
                    $"The branch is an error term; it cannot play {spec.Key}.",
                    ApiError.RoleOnErrorTerm(spec.Key));
            if (element is Branch carrying && spec.RequiredTransformer is not null
                && !spec.RequiredTransformer.IsInstanceOfType(carrying.Transformer))
                throw TopologyEditRefusal.Conflict(
                    $"{spec.Key} needs a {spec.RequiredTransformer.Name} branch; this branch carries " +
                    $"{carrying.Transformer?.GetType().Name ?? "none"}.",
                    ApiError.AxisTransformerMismatch(
                        spec.Key, spec.RequiredTransformer.Name, carrying.Transformer?.GetType().Name ?? "None"));
        }
        // Passing null clears the role without any of the checks above. A non-null element must
        // match the role's kind, because the setter casts it to Anchor or Branch.
        spec.Set(element);
    }

    /// <summary>
    /// Every role of the mechanism the element plays leaves it; the cleared keys come back so the caller can say
    /// what went. An element no role holds comes back empty.
    /// </summary>
    public static List<string> Unbind(IMechanism mechanism, object element)
    {
        var cleared = new List<string>();
        foreach (var spec in SpecsOf(mechanism))
            if (ReferenceEquals(spec.Get(), element))
            {
                // Elements are matched by reference, and one element bound to several roles clears
                // them all in role order.
                spec.Set(null);
                cleared.Add(spec.Key);
            }
        return cleared;
    }

    /// <summary>
    /// Whether the element may take the transformer; the reason in words when it may not.
    /// The one transformer reference has one owner: a transformer already on a branch of the asmb refuses to sit on
    /// a second one.
    /// </summary>
    public static TopologyEditRefusal? TransformerProblem(Asmb? equipment, IMechanism mechanism, Branch branch,
        ITransformer? transformer)
    {
        // Setting the transformer the branch already carries changes nothing, so it is never
        // refused.
        if (ReferenceEquals(transformer, branch.Transformer))
            return null;
        // The refusals are tried in a fixed order: the axis kind first, then the error term's
        // static rule, then the one-owner rule. The first one that fails is the one reported.
        foreach (var spec in SpecsOf(mechanism))
            if (spec.RequiredTransformer is not null && ReferenceEquals(spec.Get(), branch)
                && !spec.RequiredTransformer.IsInstanceOfType(transformer))
                return TopologyEditRefusal.Conflict(
                    $"The branch plays {spec.Key}, which needs a {spec.RequiredTransformer.Name}; unbind the axis " +
                    "first or keep that kind.",
                    ApiError.AxisTransformerMismatch(
                        spec.Key, spec.RequiredTransformer.Name, transformer?.GetType().Name ?? "None"));
        // An error term carries a static transformer only.
        if (branch.IsErrorTerm && !IsStaticKind(transformer))
            return TopologyEditRefusal.Conflict(
                "The branch is an error term, which carries a static transformer only; " +
                $"{transformer!.GetType().Name} is not one. Clear the mark first or keep a static kind.",
                ApiError.ErrorTermDynamic(transformer!.GetType().Name));
        return TransformerInUseProblem(equipment, branch, transformer);
    }

    /// <summary>
    /// The refusal for a transformer <paramref name="transformer"/> that already sits on another branch of
    /// <paramref name="equipment"/>; <c>null</c> when no other branch carries it.
    /// </summary>
    public static TopologyEditRefusal? TransformerInUseProblem(Asmb? equipment, Branch branch,
        ITransformer? transformer)
    {
        // Clearing a transformer (null) or having no equipment assembly to search never counts as
        // a transformer in use.
        if (equipment is null || transformer is null)
            return null;
        var holder = equipment.InnerBranches().FirstOrDefault(other =>
            !ReferenceEquals(other, branch) && ReferenceEquals(other.Transformer, transformer));
        if (holder is null)
            return null;
        var holderName = DisplayNameOf(holder);
        return TopologyEditRefusal.Conflict(
            $"The transformer is carried by the branch [{holderName}] already; a transformer goes on one branch only.",
            ApiError.TransformerInUse(holderName));
    }

    /// <summary>
    /// The role whose branch the asker's error term stands just before; <c>null</c> when the branch plays a role or
    /// is not static, the mechanism is not a machine tool, or the branch leads away from every role branch and the
    /// spindle.
    /// </summary>
    public static RoleSpec? ErrorTermRoleOf(IMechanism mechanism, Branch branch)
    {
        if (mechanism is not GeneralXyzabcMachineTool machine || branch is null || branch.IsBreak)
            return null;
        // An error term is a static offset before its role; a dynamic branch and a break carry none.
        if (!IsStaticKind(branch.Transformer) || RolesOf(machine, branch).Any())
            return null;
        var arrow = branch.Arrow;
        // The arrow may not be the mechanism's root anchor, and both ends must lie in the
        // machine's own asmb, so a branch into another assembly never counts as a marker.
        if (arrow is null || ReferenceEquals(arrow, machine.GetAnchor())
            || !IsOwnAnchor(machine.GetAsmb(), arrow) || !IsOwnAnchor(machine.GetAsmb(), branch.Fletch))
            return null;
        // A role element or a solid knot at the arrow makes the branch part of the structure, never a marker.
        if (RolesOf(machine, arrow).Any() || machine.GetAnchorToSolidDictionary().ContainsKey(arrow))
            return null;
        // Exactly one branch in, exactly one branch out, and that out-branch is the role's.
        var fromRoot = arrow.BranchMapInv;
        var toChild = arrow.BranchMap;
        // The arrow must have exactly one branch in, and that must be this one, and exactly one
        // branch out. For example, an arrow with a second incoming branch or two outgoing branches
        // returns null.
        if (fromRoot.Count != 1 || !ReferenceEquals(fromRoot.Values.First(), branch) || toChild.Count != 1)
            return null;
        var roleBranch = toChild.Values.First();
        return SpecsOf(machine).FirstOrDefault(spec =>
            spec.Kind == RoleKind.Branch && ReferenceEquals(spec.Get(), roleBranch));
    }

    /// <summary>
    /// The error term standing just before the role's branch; <c>null</c> when it has none, the arrow holds a role,
    /// a solid or more than one branch in or out, or the transformer is not a plain static transformer.
    /// </summary>
    public static Branch? ErrorTermOf(IMechanism mechanism, Branch? roleBranch)
    {
        if (mechanism is not GeneralXyzabcMachineTool || roleBranch?.Fletch is not { } anchor)
            return null;
        var fromRoot = anchor.BranchMapInv;
        if (fromRoot.Count != 1)
            return null;
        var marker = fromRoot.Values.First();
        // The round trip through ErrorTermRoleOf keeps the two lookups in agreement: a marker
        // counts here only when, read forward from the marker, it leads to this same role's
        // branch.
        return marker.IsErrorTerm && ErrorTermRoleOf(mechanism, marker) is { } spec
                                  && ReferenceEquals(spec.Get(), roleBranch)
            ? marker
            : null;
    }

    /// <summary>
    /// Whether the branch may be marked as an error term: a branch of the machine tool, static, that plays no role,
    /// does not stand on the tool axis, and stands just before an axis or the spindle. The reason in words when not.
    /// </summary>
    public static TopologyEditRefusal? ErrorTermProblem(IMechanism mechanism, Branch branch)
    {
        if (mechanism is not GeneralXyzabcMachineTool machine)
            return OutsideMachineProblem(mechanism);
        // A branch that plays a role is refused before the static and tool-axis tests, so that
        // message points to adding the role's error term instead.
        if (SpecsOf(machine).FirstOrDefault(spec =>
                spec.Kind == RoleKind.Branch && ReferenceEquals(spec.Get(), branch)) is { } role)
            return TopologyEditRefusal.Conflict(
                $"The branch plays {role.Key}; a branch that plays a role cannot be an error term. Add {role.Key}'s " +
                "error term instead.",
                ApiError.ErrorTermOnRole(role.Key));
        if (!IsStaticKind(branch.Transformer))
            return TopologyEditRefusal.Conflict(
                "An error term carries a static transformer only; the branch carries " +
                $"{branch.Transformer!.GetType().Name}.",
                ApiError.ErrorTermDynamic(branch.Transformer!.GetType().Name));
        if (ToolAxisBranches(machine).Contains(branch))
            return ToolAxisProblem();
        return ErrorTermRoleOf(machine, branch) is null
            ? TopologyEditRefusal.Conflict(
                "The branch stands just before no axis and no spindle; an error term is an axis's or the spindle's, " +
                "added from that role.", ApiError.ErrorTermNotOnRole())
            : null;
    }

    /// <summary>
    /// The role's branch an error term is added before, when the role may get one; otherwise the reason in words.
    /// </summary>
    public static TopologyEditRefusal? AddErrorTermProblem(IMechanism mechanism, RoleSpec spec,
        out Branch? roleBranch)
    {
        var problem = RoleBranchProblem(mechanism, spec, out roleBranch);
        if (problem is not null)
            return problem;
        // The cast holds because RoleBranchProblem returns no problem only for a
        // GeneralXyzabcMachineTool.
        var machine = (GeneralXyzabcMachineTool)mechanism;
        if (roleBranch!.IsErrorTerm)
            problem = TopologyEditRefusal.Conflict(
                $"The branch that plays {spec.Key} is marked as an error term itself; clear that mark first.",
                ApiError.ErrorTermRoleMarked(spec.Key));
        else if (ErrorTermOf(machine, roleBranch) is not null)
            problem = TopologyEditRefusal.Conflict(
                $"{spec.Key} has an error term already.", ApiError.ErrorTermExists(spec.Key));
        else if (ToolAxisBranches(machine).Contains(roleBranch))
            problem = ToolAxisProblem();
        // On refusal the out value is cleared, so a caller never acts on a branch that was
        // refused.
        if (problem is not null)
            roleBranch = null;
        return problem;
    }

    /// <summary>
    /// The error term standing before the role's branch and the role's branch itself; the reason in words when the
    /// marker may not be removed.
    /// </summary>
    public static TopologyEditRefusal? RemoveErrorTermProblem(IMechanism mechanism, RoleSpec spec,
        out Branch? roleBranch, out Branch? errorTerm)
    {
        errorTerm = null;
        var problem = RoleBranchProblem(mechanism, spec, out roleBranch);
        if (problem is not null)
            return problem;
        errorTerm = ErrorTermOf(mechanism, roleBranch);
        // Removing the marker joins its fletch to the role's arrow, which a branch there already blocks.
        if (errorTerm is null)
            problem = TopologyEditRefusal.Conflict($"{spec.Key} has no error term.",
                ApiError.ErrorTermAbsent(spec.Key));
        else if (Branch.IsExisted(errorTerm.Fletch, roleBranch!.Arrow))
            problem = TopologyEditRefusal.Conflict(
                $"A branch from [{errorTerm.Fletch.Name}] to [{roleBranch.Arrow.Name}] exists already; {spec.Key}'s " +
                "branch cannot take its place without a second one.",
                ApiError.ErrorTermBypass(spec.Key, errorTerm.Fletch.Name ?? "", roleBranch.Arrow.Name ?? ""));
        // Both outs are cleared together on refusal, so a caller never holds one half of a refused
        // pair.
        if (problem is not null)
        {
            roleBranch = null;
            errorTerm = null;
        }
        return problem;
    }

    // A machine tool's own branch the role names; the reason in words when the role may not carry error terms.
    private static TopologyEditRefusal? RoleBranchProblem(IMechanism mechanism, RoleSpec spec,
        out Branch? roleBranch)
    {
        roleBranch = null;
        if (mechanism is not GeneralXyzabcMachineTool machine)
            return OutsideMachineProblem(mechanism);
        if (spec.Kind != RoleKind.Branch)
            return TopologyEditRefusal.Conflict(
                $"{spec.Key} is no axis and no spindle; an error term belongs to an axis or the spindle.",
                ApiError.ErrorTermRoleNotAxis(spec.Key));
        // The bound branch must not be a break, and both of its ends must be anchors of the
        // machine's own asmb.
        if (spec.Get() is not Branch branch || branch.IsBreak
                                            || !IsOwnAnchor(machine.GetAsmb(), branch.Fletch)
                                            || !IsOwnAnchor(machine.GetAsmb(), branch.Arrow))
            return TopologyEditRefusal.Conflict(
                $"{spec.Key} is bound to no branch of the machine tool; bind it first.",
                ApiError.ErrorTermRoleUnbound(spec.Key));
        roleBranch = branch;
        return null;
    }

    private static TopologyEditRefusal OutsideMachineProblem(IMechanism mechanism)
    {
        var owner = OwnerKeyOf(mechanism);
        return TopologyEditRefusal.Conflict(
            $"Only the machine tool has error terms; the {owner} has none.",
            ApiError.ErrorTermOutsideMachine(owner));
    }

    private static TopologyEditRefusal ToolAxisProblem() =>
        TopologyEditRefusal.Conflict(
            "The branch lies between the spindle and the tool mount; an error term there would make the spindle " +
            "read as off the tool axis.", ApiError.ErrorTermOnToolAxis());

    /// <summary>
    /// The name of the marker set before the role's branch: the first of the branch's name, its arrow's name and the
    /// role key that gives an addressable name, with 'err' appended.
    /// </summary>
    public static string ErrorTermName(RoleSpec spec, Branch? roleBranch)
    {
        var reached = new[] { roleBranch?.Name, roleBranch?.Arrow?.Name, spec.Key };
        // First throws InvalidOperationException when no candidate gives an addressable name,
        // spec.Key included. For example, an unnamed branch with an unnamed arrow bound as AxisX
        // gives "AxisXerr".
        var name = reached.First(name =>
            !string.IsNullOrEmpty(name) && Asmb.IsAddressableName(name + "err"));
        return name + "err";
    }

    /// <summary>
    /// The transformer the marker stands on: a rotation about Z by zero -- identity, so the chain reads the same
    /// before the offsets are filled in.
    /// </summary>
    public static ITransformer NewErrorTermTransformer() =>
        new StaticRotation(new Hi.Geom.vec3d_t(0, 0, 1), 0);

    /// <summary>
    /// The way to follow the mechanism while marking an error term: every role that bound the reconnected branch
    /// binds the given branch instead. One call moves them all.
    /// </summary>
    public static Action<Branch>? Rebinder(IMechanism mechanism, Branch branch)
    {
        // The list is taken eagerly on purpose: once the branch is reconnected, spec.Get() no
        // longer returns it, so a lazy query run inside the action would find no roles to move.
        var bound = SpecsOf(mechanism).Where(spec => ReferenceEquals(spec.Get(), branch)).ToList();
        return target =>
        {
            foreach (var spec in bound)
                spec.Set(target);
        };
    }

    // The static kinds: a translation, a rotation and a combination of either an error term is made of.
    private static bool IsStaticKind(ITransformer? transformer) =>
        transformer is null || transformer is IStaticTransformer;

    // An anchor of this asmb or of one nested in it, never one taken from another asmb.
    private static bool IsOwnAnchor(Asmb? asmb, Anchor? anchor) =>
        anchor is not null && asmb is not null && anchor.Parent is { } parent
        && parent.AncestorsAndSelf().Contains(asmb);

    // The spindle arrow to the tool mount of the machine tool: the branches the tool transform travels. A branch
    // there stands between the spindle and the tool.
    private static List<Branch> ToolAxisBranches(GeneralXyzabcMachineTool? machine)
    {
        // A spindle without an arrow, an unbound tool mount or no chain between them gives an
        // empty list, so nothing counts as on the tool axis.
        if (machine?.Spindle?.Arrow is not { } spindle || machine.ToolMount is null)
            return [];
        return machine.Asmb?.GetBranchChain(spindle, machine.ToolMount)
                       ?.Select(entry => entry.brn).ToList()
               ?? [];
    }

    /// <summary>
    /// The first matching case wins; a mechanism of no known kind is named by its type name, and a
    /// null mechanism by "".
    /// </summary>
    private static string OwnerKeyOf(IMechanism? mechanism) =>
        mechanism switch
        {
            Fixture => OwnerFixture,
            Workpiece => OwnerWorkpiece,
            IMachiningChain => OwnerMachineTool,
            _ => mechanism?.GetType().Name ?? "",
        };

    /// <summary>
    /// An unnamed branch is shown by its link string, so a finding or a refusal still names it.
    /// </summary>
    public static string DisplayNameOf(Branch? branch) =>
        branch is null ? "" : string.IsNullOrEmpty(branch.Name) ? branch.ToLinkString() : branch.Name;

    /// <summary>
    /// Only these three owners carry roles; the tool and equipment tokens are left out, so
    /// IsRoleOwner is false for them.
    /// </summary>
    public static readonly string[] RoleOwners = [OwnerMachineTool, OwnerFixture, OwnerWorkpiece];
}
