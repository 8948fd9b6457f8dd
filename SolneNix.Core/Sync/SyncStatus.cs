namespace SolneNix.Core.Sync;

public sealed class SyncStatus
{
    public SyncStatus(SyncPhase phase, string message)
    {
        Phase = phase;
        Message = message;
    }

    public SyncPhase Phase { get; }
    public string Message { get; }
    /// <summary>Problems only; notices are not counted.</summary>
    public int ErrorCount => Errors.Count(e => !e.IsNotice);
    /// <summary>Items that failed and are tried again on a later pass.</summary>
    public int Pending { get; init; }
    public IReadOnlyList<SyncError> Errors { get; init; } = Array.Empty<SyncError>();
    public DateTime? LastSyncUtc { get; init; }
    public DateTime? NextTryUtc { get; init; }
}

/// <summary>An item that didn't sync, or a notice about one.</summary>
public sealed class SyncError
{
    public SyncError(string path, string message, DateTime lastUtc, bool isNotice)
    {
        Path = path;
        Message = message;
        LastUtc = lastUtc;
        IsNotice = isNotice;
    }

    public string Path { get; }
    public string Message { get; }
    public DateTime LastUtc { get; }
    public bool IsNotice { get; }
}
