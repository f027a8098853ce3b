/*
 * Defines the data shapes for a mechanism's roles. RoleSpec describes one role through getter and
 * setter delegates over the bound object. The DTO classes carry role bindings, candidates and
 * check results to the API as plain strings and lists.
 */
using System;
using System.Collections.Generic;
using Hi.Mech.Topo;

using SyleMex_webservice.Common;

namespace SyleMex_webservice.Mech.Topology;

public sealed class RoleSpec
{
    public string Key { get; init; } = "";
    public RoleKind Kind { get; init; }
    public bool Required { get; init; }
    /// <summary>
    /// Kept here as a Type, while RoleDto carries it as a string.
    /// </summary>
    public Type RequiredTransformer { get; init; }
    /// <summary>
    /// Get and Set work on untyped objects, so callers must cast to the kind the role expects.
    /// </summary>
    public Func<object> Get { get; init; }
    public Action<object> Set { get; init; }
}

public sealed class RoleCandidateDto
{
    public string Guid { get; init; } = "";
    public string Name { get; init; } = "";
    public string TransformerType { get; init; } = "";
    public string Link { get; init; } = "";
}

public sealed class RoleDto
{
    public string Key { get; init; } = "";
    public string Kind { get; init; } = "";
    public bool Required { get; init; }
    public string BoundGuid { get; init; } = "";
    public string BoundName { get; init; } = "";
    public string RequiredTransformer { get; init; } = "";
    public List<RoleCandidateDto> Candidates { get; init; } = new();
    public string ErrorTermBranchGuid { get; init; } = "";
}

public sealed class RoleCheckDto
{
    public string Role { get; init; } = "";
    public string Code { get; init; } = "";
    /// <summary>
    /// Unlike the other string members, Args has no default and stays null unless it is set.
    /// </summary>
    public string[] Args { get; init; }
}

public sealed class MechanismRolesDto
{
    public bool Present { get; init; }
    public bool Editable { get; init; }
    public string Owner { get; init; } = "";
    public string TypeName { get; init; } = "";
    public List<RoleDto> Roles { get; init; } = new();
    public List<RoleCheckDto> Checks { get; init; } = new();
}
