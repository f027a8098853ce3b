namespace SyleMex.Cloud;

/// <summary>
/// Why a cloud license operation was refused.
/// </summary>
public enum CloudLicenseRefusal
{
    /// <summary>
    /// Values are implicit from 0, so inserting a member renumbers every later one.
    /// </summary>
    NotCloud,
    NotHolder,
    SessionBusy,
    OtherStationsRunning,
}
