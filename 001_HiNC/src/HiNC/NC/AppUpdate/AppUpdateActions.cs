namespace SyleMex.AppUpdate;

/// <summary>
/// Why an update operation was refused.
/// </summary>
public enum AppUpdateRefusal
{
    /// <summary>
    /// Values are implicit from 0, so inserting a member renumbers every later one.
    /// </summary>
    NotInstalled,
    UnknownVersion,
    AlreadyCurrent,
    Busy,
    NothingDownloaded,
    SessionBusy,
    OtherStationsRunning,
    UpdaterFailed,
    CannotCancelNow,
}
