namespace SyleMex_webservice.Mech.Topology;

/// <summary>An anchor as a topology edit returns it.</summary>
public sealed class MechanismAnchorDto
{
    public string Guid { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>The guid of the assembly that holds the anchor; empty when none does.</summary>
    public string AsmbGuid { get; init; } = "";
    /// <summary>True when the anchor carries a solid.</summary>
    public bool HasSolid { get; init; }
}

/// <summary>A branch as a topology edit returns it.</summary>
public sealed class MechanismBranchDto
{
    public string Guid { get; init; } = "";
    public string Name { get; init; } = "";
    public string FletchAnchorGuid { get; init; } = "";
    public string ArrowAnchorGuid { get; init; } = "";
    /// <summary>The transformer's type name; empty for none (the identity).</summary>
    public string TransformerType { get; init; } = "";
    public bool IsErrorTerm { get; init; }
}

/// <summary>The colour of an anchor's solid.</summary>
public sealed class AnchorRgbDto
{
    /// <summary>True when the anchor carries a solid.</summary>
    public bool HasSolid { get; init; }
    /// <summary>The solid's colour as <c>#rrggbb</c>; empty when it takes its holder's colour or there is no solid.</summary>
    public string Rgb { get; init; } = "";
}
