namespace SyleMex_webservice.Common;

/// <summary>
/// Which house a mutating request of <see cref="RefuseWhilePlayerLockedAttribute"/> edits, and so
/// which lock refuses it while the project is on the toolpath.
/// </summary>
public enum PlayerLockedEdit
{
    /// <summary>The tool house (tools, holders, cutters): refused while the project's
    /// <c>PacePlayer</c> is locked.</summary>
    ToolHouse,

    /// <summary>The solids (workpiece, fixture, the equipment's solids): refused while the project's
    /// executing step holds them.</summary>
    Solids,
}
