using System;
using System.IO;
using SolneNix.Core.Util;

namespace SolneNix.App;

// Local edits -> the sync pass.
internal sealed class FolderWatcher : IDisposable
{
    private readonly string _root;
    private readonly Action<string> _changed;
    private readonly Action _lost;
    private readonly ILog _log;
    private FileSystemWatcher? _watcher;

    /// <summary>
    /// Watching starts right away. If setup fails, it is logged and no events arrive.
    /// </summary>
    public FolderWatcher(string root, Action<string> changed, Action lost, ILog log)
    {
        _root = root;
        _changed = changed;
        _lost = lost;
        _log = log;
        Start();
    }

    private void Start()
    {
        try
        {
            Directory.CreateDirectory(_root);
            var w = new FileSystemWatcher(_root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                InternalBufferSize = 64 * 1024,
            };
            // These callbacks run on watcher threads, not the UI thread.
            w.Created += (_, e) => _changed(e.FullPath);
            w.Changed += (_, e) => _changed(e.FullPath);
            w.Deleted += (_, e) => _changed(e.FullPath);
            // A rename reports both paths, so the old location is handled as gone.
            w.Renamed += (_, e) => { _changed(e.OldFullPath); _changed(e.FullPath); };
            // After an error some events may be lost. _lost lets the caller rescan before the
            // watcher is rebuilt.
            w.Error += (_, e) =>
            {
                _log.Warn("folder watcher: " + e.GetException()?.GetType().Name);
                _lost();
                try { Restart(); } catch { }
            };
            w.EnableRaisingEvents = true;
            _watcher = w;
        }
        catch (Exception ex) { _log.Error("folder watcher", ex); }
    }

    private void Restart()
    {
        var old = _watcher;
        _watcher = null;
        try { old?.Dispose(); } catch { }
        Start();
    }

    public void Dispose()
    {
        try { _watcher?.Dispose(); } catch { }
        _watcher = null;
    }
}
