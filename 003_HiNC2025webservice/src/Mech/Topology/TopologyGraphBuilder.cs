using System;
using System.Collections.Generic;
using System.Linq;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.Mech.Topo;

namespace SyleMex_webservice.Mech.Topology;

/// <summary>
/// Translates a live <see cref="SetupEquipment"/> into a <see cref="TopologyGraphDto"/>.
///
/// The snapshot covers the element tree (Asmb / Anchor / Branch records and their
/// error / attachment flags) and the per-part mechanisms, tagging each element with
/// the *part* that owns it. Anchor solids are reported only as a flag.
/// </summary>
public static class TopologyGraphBuilder
{
    /// <summary>
    /// A null setup yields an empty graph that carries only the error-term flag. When toolInternals
    /// is false, anchors and branches inside the tool part are left out, apart from attachments.
    /// </summary>
    public static TopologyGraphDto Build(SetupEquipment setup, bool toolInternals, bool errorTermsEnabled)
    {
        if (setup == null) return new TopologyGraphDto { ErrorTermsEnabled = errorTermsEnabled };

        var dto = new TopologyGraphDto
        {
            RootAnchorId = setup.GetAnchor()?.Guid.ToString() ?? "",
            ErrorTermsEnabled = errorTermsEnabled,
        };

        // ToDictionary below throws if two parts share one Asmb, so each part Asmb must be unique.
        var parts = EquipmentRoles.PartsOf(setup);

        // Assembly element -> owning part. An element belongs to the part of its
        // nearest ancestor Asmb that is a part's Asmb.
        var partByAsmb = parts.Where(part => part.Asmb != null).ToDictionary(part => part.Asmb, part => part);

        // A null part, meaning an element of no part, never counts as the tool.
        bool IsTool(EquipmentPart part) => part?.Owner == "tool";

        // Hooks attributed to each element they are currently bound to.
        var hooksByElement = new Dictionary<object, List<TopologyHookDto>>(ReferenceEqualityComparer.Instance);

        EquipmentPart OwnerOf(Asmb asmb)
        {
            // The walk starts at the Asmb itself, so a part's own Asmb maps to that part and the
            // nearest nested part wins. It returns null when no part Asmb is reached, including
            // for a null start.
            for (var current = asmb; current != null; current = current.Parent)
                if (partByAsmb.TryGetValue(current, out var part)) return part;
            return null;
        }

        EquipmentPart OwnerOfAnchor(Anchor anchor) => OwnerOf(anchor.Parent);

        // The lookup is by reference identity. An element with no hooks gets its own empty list,
        // so a DTO never holds null.
        List<TopologyHookDto> HooksOf(object element) =>
            hooksByElement.TryGetValue(element, out var hooks) ? hooks : new List<TopologyHookDto>();

        // Each role spec of a mechanism lists the target it is currently bound to;
        // a target carries every hook bound to it.
        foreach (var part in parts.Where(part => part.Mechanism != null))
            foreach (var spec in EquipmentRoles.SpecsOf(part.Mechanism))
            {
                var target = spec.Get();
                // A spec that is not bound to anything contributes no hook.
                if (target == null) continue;
                if (!hooksByElement.TryGetValue(target, out var hooks))
                    hooksByElement[target] = hooks = new List<TopologyHookDto>();
                // One target can collect hooks from the specs of several parts.
                hooks.Add(new TopologyHookDto { Host = part.Host, Owner = part.Owner, Key = spec.Key });
            }

        // Asmbs (assembly topology is a tree, so every child is visited here).
        foreach (var asmb in setup.Asmb.DescendantAsmbsAndSelf())
        {
            dto.Asmbs.Add(new TopologyAsmbDto
            {
                Guid = asmb.Guid.ToString(),
                Name = asmb.Name ?? "",
                ParentGuid = asmb.Parent?.Guid.ToString() ?? "",
                Path = setup.Asmb.GetPath(asmb) ?? "",
                Owner = OwnerOf(asmb)?.Owner ?? "equipment",
            });
        }

        // Branches, tagged with their part. A branch whose two anchors do not share one
        // owning part is an attachment between parts; its endpoints are remembered.
        var innerBranches = new List<(Branch Branch, EquipmentPart Part, bool IsAttachment)>();
        // The branch scan must run before the anchor loop: tool anchors at attachment ends are
        // kept only if they are already in this set.
        var attachers = new HashSet<Anchor>();
        foreach (var branch in setup.Asmb.InnerBranches())
        {
            var fletchPart = OwnerOfAnchor(branch.Fletch);
            var arrowPart = OwnerOfAnchor(branch.Arrow);
            // A branch counts as an attachment when either end belongs to no part, even if both
            // ends belong to no part.
            var between = fletchPart == null || arrowPart == null || !ReferenceEquals(fletchPart, arrowPart);
            innerBranches.Add((branch, between ? null : fletchPart, between));
            if (between)
            {
                attachers.Add(branch.Fletch);
                attachers.Add(branch.Arrow);
            }
        }

        // Anchors, tagged with their owning part. Tool anchors are skipped unless tool
        // internals are requested, except the endpoints of attachments.
        foreach (var anchor in setup.Asmb.DescendantAnchors())
        {
            var part = OwnerOfAnchor(anchor);
            // Attachment endpoints survive the tool filter, so every emitted attachment edge has
            // both of its anchors present.
            if (!toolInternals && IsTool(part) && !attachers.Contains(anchor)) continue;

            var solidFor = part?.Mechanism?.GetAnchorToSolidDictionary();
            dto.Anchors.Add(new TopologyAnchorDto
            {
                Guid = anchor.Guid.ToString(),
                Name = anchor.Name ?? "",
                AsmbGuid = anchor.Parent?.Guid.ToString() ?? "",
                Owner = part?.Owner ?? "equipment",
                IsRoot = part != null && ReferenceEquals(part.Root, anchor),
                HasSolid = solidFor != null && solidFor.TryGetValue(anchor, out var solid) && solid != null,
                Roles = part?.Mechanism == null ? new List<string>() : EquipmentRoles.RolesOf(part.Mechanism, anchor).ToList(),
                Hooks = HooksOf(anchor),
            });
        }

        // Branches, as graph edges. Tool-internal branches are skipped unless requested.
        foreach (var (branch, part, isAttachment) in innerBranches)
        {
            // Attachments are always emitted, even when they touch the tool.
            if (!toolInternals && !isAttachment && IsTool(part)) continue;
            dto.Branches.Add(new TopologyBranchDto
            {
                Guid = branch.Guid.ToString(),
                Name = branch.Name ?? "",
                FletchAnchorGuid = branch.Fletch.Guid.ToString(),
                ArrowAnchorGuid = branch.Arrow.Guid.ToString(),
                AsmbGuid = isAttachment ? "" : part.Asmb.Guid.ToString(),
                Owner = isAttachment ? "equipment" : part.Owner,
                TransformerType = branch.Transformer?.GetType().Name ?? "",
                IsAttachment = isAttachment,
                IsErrorTerm = !isAttachment && branch.IsErrorTerm,
                Roles = isAttachment || part.Mechanism == null ? new List<string>() : EquipmentRoles.RolesOf(part.Mechanism, branch).ToList(),
                Hooks = HooksOf(branch),
            });
        }

        // Mechanisms, one per part.
        foreach (var part in parts)
        {
            // Every part gets an entry, including parts with no Asmb, root or mechanism.
            dto.Mechanisms.Add(new TopologyMechanismDto
            {
                Owner = part.Owner,
                TypeName = part.Part.GetType().Name,
                AsmbGuid = part.Asmb?.Guid.ToString() ?? "",
                RootAnchorGuid = part.Root?.Guid.ToString() ?? "",
                Editable = part.Mechanism != null && EquipmentRoles.IsEditable(part.Mechanism),
            });
        }

        return dto;
    }
}
