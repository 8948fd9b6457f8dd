using SolneNix.Core.Api;
using SolneNix.Core.Util;

namespace SolneNix.Core.Sync;

/// <summary>
/// Runs the engine's passes on a background task, never two at a time: at start, a few seconds
/// after local edits go quiet, at once on request, and every minute for the Drive's changes.
/// Reports each change of status from that task.
/// </summary>
public sealed class SyncService : IDisposable
{
    private static readonly TimeSpan Quiet = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(5);

    private readonly SyncEngine _engine;
    private readonly ILog _log;
    private readonly IClock _clock;
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _wake = new(0);
    private readonly object _gate = new();
    private Task _task = Task.CompletedTask;
    private DateTime _next;
    private DateTime? _localDue;
    /// <summary>The Idle status of the last finished pass: the other statuses keep its time, problems and waiting items.</summary>
    private volatile SyncStatus _done;
    private volatile bool _now;
    private volatile bool _paused;
    private bool _checked;
    private int _failures;

    public SyncService(SyncEngine engine, ILog log)
    {
        _engine = engine;
        _log = log;
        _clock = engine.Options.Clock;
        Status = _done = new SyncStatus(SyncPhase.Idle, "");
    }

    public event Action<SyncStatus>? StatusChanged;
    /// <summary>Raised once, when the server no longer takes this PC's sign-in; no pass runs after it.</summary>
    public event Action? SignedOut;

    public SyncStatus Status { get; private set; }
    public bool Paused => _paused;

    public void Start()
    {
        _next = _clock.UtcNow;
        _task = Task.Run(LoopAsync);
    }

    /// <summary>Cancels a running pass and returns when the task has ended.</summary>
    public async Task StopAsync()
    {
        _cts.Cancel();
        try { await _task.ConfigureAwait(false); } catch (OperationCanceledException) { }
    }

    public void Dispose() => _cts.Cancel();

    public void Pause()
    {
        _paused = true;
        Set(Keep(SyncPhase.Paused, "Paused"));
    }

    public void Resume()
    {
        _paused = false;
        SyncNow();
    }

    public void SyncNow()
    {
        _now = true;
        Wake();
    }

    /// <summary>The watcher lost events: look at everything at once.</summary>
    public void WatcherOverflow() => SyncNow();

    public void LocalChanged(string fullPath)
    {
        lock (_gate) _localDue = _clock.UtcNow + Quiet;
        Wake();
    }

    private void Wake()
    {
        if (_wake.CurrentCount == 0) _wake.Release();
    }

    private async Task LoopAsync()
    {
        var ct = _cts.Token;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var now = _clock.UtcNow;
                DateTime? local;
                lock (_gate) local = _localDue;
                if (!_paused && (_now || now >= _next || now >= local))
                {
                    _now = false;
                    lock (_gate) _localDue = null;
                    if (!await PassAsync(ct)) return;
                    continue;
                }
                var until = _paused ? now + MaxWait : local < _next ? local.Value : _next;
                var wait = until - now;
                await _wake.WaitAsync(wait < TimeSpan.Zero ? TimeSpan.Zero : wait > MaxWait ? MaxWait : wait, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>One pass, and the status it leaves; false once this PC is signed out.</summary>
    private async Task<bool> PassAsync(CancellationToken ct)
    {
        Set(Keep(SyncPhase.Syncing, "Syncing"));
        try
        {
            if (!_checked)
            {
                // No device: this PC was signed out or removed while the app wasn't running.
                if ((await _engine.Api.MeAsync(ct)).Device == null) return SignOut();
                _checked = true;
            }
            var phase = await _engine.SyncAsync(ct);
            _failures = 0;
            _next = _clock.UtcNow + Every;
            if (phase == SyncPhase.Idle)
                _done = new SyncStatus(SyncPhase.Idle, "Up to date")
                    { Errors = _engine.Errors, Pending = _engine.Pending, LastSyncUtc = _clock.UtcNow, NextTryUtc = _next };
            Set(phase == SyncPhase.FolderMissing
                ? Keep(phase, "The SolneNix folder is missing. Put it back and syncing goes on.", _next)
                : _paused ? Keep(SyncPhase.Paused, "Paused")
                : _done);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (ApiException e) when (e.NeedsSignIn) { return SignOut(); }
        catch (ApiException e) when (e.ServerPaused)
        {
            _log.Warn("server paused syncing: " + e.Message);
            _next = _clock.UtcNow + (e.RetryAfter ?? Every);
            Set(Keep(SyncPhase.ServerPaused,
                e.DesktopOff ? "Your company has turned off the SolneNix app."
                : e.Status == 402 ? "Syncing is paused until the Drive's plan is paid."
                : "Your company allows SolneNix only on its own network.", _next));
        }
        catch (ApiException e) when (e.Transient)
        {
            // Unless the server says how long, the wait grows with each failure in a row, up to a few minutes.
            var wait = e.RetryAfter ?? TimeSpan.FromSeconds(Math.Min(MaxWait.TotalSeconds, 15 * Math.Pow(2, _failures++)));
            _next = _clock.UtcNow + wait;
            _log.Warn("offline: " + e.Message);
            Set(Keep(SyncPhase.Offline, "Can't reach Drive", _next));
        }
        catch (Exception e)
        {
            _log.Error("sync pass", e);
            _next = _clock.UtcNow + Every;
            Set(Keep(SyncPhase.Error, "Sync stopped by an error: " + e.Message, _next));
        }
        return true;
    }

    private bool SignOut()
    {
        Set(new SyncStatus(SyncPhase.SignedOut, "Signed out"));
        SignedOut?.Invoke();
        return false;
    }

    /// <summary>A status that keeps the last finished pass's time, problems and waiting items, and when the next pass runs.</summary>
    private SyncStatus Keep(SyncPhase phase, string message, DateTime? next = null) =>
        new(phase, message) { LastSyncUtc = _done.LastSyncUtc, Errors = _done.Errors, Pending = _done.Pending, NextTryUtc = next };

    private void Set(SyncStatus s)
    {
        Status = s;
        StatusChanged?.Invoke(s);
    }
}
