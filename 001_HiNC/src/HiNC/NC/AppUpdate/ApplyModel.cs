namespace SyleMex.AppUpdate;

/// <summary>The phase an application update is in.</summary>
public enum AppUpdatePhase
{
    /// <summary>
    /// Values are implicit from 0 in order, so inserting or reordering members changes the numbers.
    /// </summary>
    Idle,
    Downloading,
    Queued,
    Downloaded,
    Applying,
}

/// <summary>
/// Which stage of applying an update is running.
/// </summary>
public enum AppUpdateStage
{
    Transfer,

    Rebuild,
}

/// <summary>
/// The step of the rebuild stage.
/// </summary>
public enum AppUpdateRebuildStep
{
    Unpack,
    Apply,
    Repack,
}
