namespace SyleMex.AppUpdate;

/// <summary>
/// Which series of versions the updates follow.
/// </summary>
public enum UpdateTrack
{
    /// <summary>
    /// Values are implicit from 0, so inserting a member renumbers every later one.
    /// </summary>
    Stable,
    Latest,
}

/// <summary>
/// The status of a version.
/// </summary>
public enum UpdateVersionStatus
{
    Preview,
    Stable,
    Recalled,
}
