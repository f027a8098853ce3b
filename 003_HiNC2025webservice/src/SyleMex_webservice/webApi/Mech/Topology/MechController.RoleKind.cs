namespace SyleMex_webservice.Mech.Topology;

/// <summary>What a role binds: an anchor or a branch.</summary>
public enum RoleKind
{
    /// <summary>The role binds an anchor (a mount, a geometry anchor, a program zero).</summary>
    Anchor,

    /// <summary>The role binds a branch (an axis, the spindle).</summary>
    Branch,
}
