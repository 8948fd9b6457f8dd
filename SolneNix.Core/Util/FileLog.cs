namespace SolneNix.Core.Util;

/// <summary>
/// Appends one line per message to a file named by the day, in the given folder. Safe from any
/// thread, and never throws: a log that can't be written is simply skipped.
/// </summary>
public sealed class FileLog : ILog
{
    private readonly string _dir;
    private readonly object _lock = new();

    public FileLog(string dir) => _dir = dir;

    public void Info(string msg) => Write("INFO", msg, null);
    public void Warn(string msg) => Write("WARN", msg, null);
    public void Error(string msg, Exception? e = null) => Write("ERROR", msg, e);

    private void Write(string level, string msg, Exception? e)
    {
        try
        {
            var now = DateTime.Now;
            var line = $"{now:HH:mm:ss.fff} {level} {msg}{(e == null ? "" : " | " + e)}{Environment.NewLine}";
            lock (_lock)
            {
                Directory.CreateDirectory(_dir);
                File.AppendAllText(Path.Combine(_dir, $"{now:yyyy-MM-dd}.log"), line);
            }
        }
        catch { }
    }
}
