namespace SolneNix.Core.Sync;

public enum SyncPhase
{
    Idle,
    Syncing,
    Paused,
    Offline,
    ServerPaused,
    SignedOut,
    /// <summary>
    /// Distinct from Offline and SignedOut.
    /// </summary>
    FolderMissing,
    /// <summary>
    /// Any other failure of a pass; the status message says what.
    /// </summary>
    Error,
}
