using System;
using System.Collections.Generic;

namespace SyleMex_webservice.Mech.Topology;

/// <summary>
/// An Asmb element of a read-only snapshot of a live
/// <see cref="Hi.Machining.MachiningEquipmentUtils.SetupEquipment"/>.
/// An Asmb groups elements; an Anchor is a node; a Branch is an edge between two
/// anchors, labelled with its name and transformer type.
/// </summary>
public sealed class TopologyAsmbDto
{
    /// <summary>
    /// Guid, ParentGuid and the other string fields use an empty string rather than null when a
    /// value is absent.
    /// </summary>
    public string Guid { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// Empty for the setup's root Asmb, which has no parent.
    /// </summary>
    public string ParentGuid { get; init; } = "";
    /// <summary>Path of the element from the setup's root Asmb.</summary>
    public string Path { get; init; } = "";
    /// <summary>The equipment part this element belongs to — "equipment" when it
    /// belongs to no part.</summary>
    public string Owner { get; init; } = "";
}

/// <summary>
/// One hook: a role of a part's mechanism currently bound to this element or branch.
/// </summary>
public sealed class TopologyHookDto
{
    /// <summary>
    /// Host and Owner come from the part whose mechanism holds the role; Key is that role spec's
    /// key.
    /// </summary>
    public string Host { get; init; } = "";
    public string Owner { get; init; } = "";
    public string Key { get; init; } = "";
}

/// <summary>
/// An Anchor element. Roles, ownership and hooks are supplied by correlating the
/// element against the equipment's parts.
/// </summary>
public sealed class TopologyAnchorDto
{
    public string Guid { get; init; } = "";
    public string Name { get; init; } = "";
    public string AsmbGuid { get; init; } = "";
    /// <summary>The equipment part that owns it, or <c>equipment</c> when none does.</summary>
    public string Owner { get; init; } = "";
    /// <summary>
    /// Empty when the anchor belongs to no part or its part has no mechanism.
    /// </summary>
    public List<string> Roles { get; init; } = new();
    /// <summary>Hooks attached here; see <see cref="TopologyHookDto"/>.</summary>
    public List<TopologyHookDto> Hooks { get; init; } = new();
    /// <summary>
    /// True only when this anchor is its owning part's root; this is unrelated to
    /// TopologyGraphDto.RootAnchorId.
    /// </summary>
    public bool IsRoot { get; init; }
    /// <summary>True when the anchor carries a solid.</summary>
    public bool HasSolid { get; init; }
}

/// <summary>
/// A Branch element — a graph edge between two anchors. <see cref="Name"/> is the
/// label and <see cref="TransformerType"/> the edge annotation.
/// </summary>
public sealed class TopologyBranchDto
{
    public string Guid { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// Fletch and Arrow are the branch's two endpoint anchors, reported by GUID.
    /// </summary>
    public string FletchAnchorGuid { get; init; } = "";
    public string ArrowAnchorGuid { get; init; } = "";
    /// <summary>
    /// Empty for an attachment; otherwise the owning part's Asmb, which need not be the Asmb that
    /// directly holds the branch.
    /// </summary>
    public string AsmbGuid { get; init; } = "";
    public string Owner { get; init; } = "";
    /// <summary>
    /// Short type name of the branch's transformer, without namespace; empty when there is no
    /// transformer.
    /// </summary>
    public string TransformerType { get; init; } = "";
    public List<string> Roles { get; init; } = new();
    /// <summary>Hooks attached to this branch.</summary>
    public List<TopologyHookDto> Hooks { get; init; } = new();
    /// <summary>True for an error-term branch.</summary>
    public bool IsErrorTerm { get; init; }
    /// <summary>A branch between anchors of different parts (or of no part): it is
    /// assigned to no Asmb. <see cref="IsErrorTerm"/> is never set on one.</summary>
    public bool IsAttachment { get; init; }
}

/// <summary>
/// The mechanism of one equipment part, with whether it is editable.
/// </summary>
public sealed class TopologyMechanismDto
{
    public string Owner { get; init; } = "";
    /// <summary>
    /// Type name of the part object itself, not of its mechanism.
    /// </summary>
    public string TypeName { get; init; } = "";
    public string AsmbGuid { get; init; } = "";
    public string RootAnchorGuid { get; init; } = "";
    /// <summary>
    /// Always false for a part without a mechanism.
    /// </summary>
    public bool Editable { get; init; }
}

/// <summary>Complete snapshot of the setup's topology.</summary>
public sealed class TopologyGraphDto
{
    public List<TopologyAsmbDto> Asmbs { get; init; } = new();
    public List<TopologyAnchorDto> Anchors { get; init; } = new();
    public List<TopologyBranchDto> Branches { get; init; } = new();
    /// <summary>The setup's root anchor GUID — an empty string when there is none.</summary>
    public string RootAnchorId { get; init; } = "";
    public List<TopologyMechanismDto> Mechanisms { get; init; } = new();
    /// <summary>Whether the equipment is built with error terms.</summary>
    public bool ErrorTermsEnabled { get; init; }
}
