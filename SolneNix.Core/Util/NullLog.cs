namespace SolneNix.Core.Util;

/// Writes nothing; for callers that give no log.
public sealed class NullLog : ILog
{
    public void Info(string msg) { }
    public void Warn(string msg) { }
    public void Error(string msg, Exception? e = null) { }
}
