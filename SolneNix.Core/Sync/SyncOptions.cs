using SolneNix.Core.Util;

namespace SolneNix.Core.Sync;

public sealed class SyncOptions
{
    /// <summary>The local folder kept in sync with the Drive.</summary>
    public string Root { get; set; } = "";
    public ILog Log { get; set; } = new NullLog();
    /// <summary>Names this PC's copy when a file changed on both sides.</summary>
    public string MachineName { get; set; } = Environment.MachineName;
    /// <summary>Every time the sync records or waits on comes from here.</summary>
    public IClock Clock { get; set; } = new SystemClock();
}
