/*
 * Runs the app as a tray icon on the Windows Forms message loop. The constructor builds the HTTP
 * and API clients, the menu and the drive letter, then either starts syncing with a stored token
 * or posts the sign-in box. StartSync creates a SyncService and a FolderWatcher. Their events are
 * posted back to the UI thread through Ui, where OnStatus turns each status into an icon, a
 * tooltip, a balloon and a status-window update. Sign-in, sign-out, uninstall and quit each stop
 * the running sync before they touch the token, the folder or the tray. Other copies of the app
 * reach this one through two named events, one to show it and one to quit it.
 */
using System.Diagnostics;
using SolneNix.Core.Api;
using SolneNix.Core.Sync;
using SolneNix.Core.Util;

namespace SolneNix.App;

/// <summary>
/// The whole app: a tray icon with a menu, the sync service and this PC's sign-in.
/// </summary>
internal sealed class TrayApp : ApplicationContext
{
    private readonly ILog _log;
    private readonly Settings _settings;

    private readonly NotifyIcon _tray;
    /// <summary>
    /// A hidden control that exists only so work can be posted to the UI thread with BeginInvoke;
    /// Ui and the constructor both post through it.
    /// </summary>
    private readonly Control _ui;
    private readonly HttpClient _http;
    /// <summary>
    /// A second client for DriveApiClient, with no automatic decompression and a 30-minute timeout
    /// instead of 100 seconds.
    /// </summary>
    private readonly HttpClient _storage;
    private readonly DriveApiClient _api;
    private readonly ToolStripMenuItem _openDrive;
    private readonly ToolStripMenuItem _pause;
    private readonly ToolStripMenuItem _signInOut;
    private readonly ToolStripMenuItem _syncNow;
    private readonly ToolStripMenuItem _user;

    private SyncService? _service;
    private FolderWatcher? _watcher;
    private StatusForm? _statusForm;
    private SignInForm? _signIn;
    private string? _letter;
    /// <summary>
    /// Kept so ShowStatus can still render when no service is running, and so OnStatus can tell
    /// when the phase has changed.
    /// </summary>
    private SyncStatus? _lastStatus;
    private int _lastErrorCount;
    /// <summary>
    /// Set by every Balloon call, so any balloon, not only an error one, restarts the 10-minute
    /// quiet period for error balloons.
    /// </summary>
    private DateTime _lastBalloon;
    /// <summary>
    /// The stop started by OnSignedOut. It starts out completed, so SignInAsync's await returns at
    /// once when the server has not signed this PC out.
    /// </summary>
    private Task _stopping = Task.CompletedTask;
    private RegisteredWaitHandle? _showWait;
    private RegisteredWaitHandle? _quitWait;
    private EventWaitHandle? _showEvent;
    private EventWaitHandle? _quitEvent;
    /// <summary>
    /// Guards QuitAsync so the menu item and the quit event can't both run the shutdown.
    /// </summary>
    private bool _quitting;

    public TrayApp(ILog log, bool autostart, bool justInstalled)
    {
        _log = log;
        _settings = Settings.Load();
        _ui = new Control();
        // Called before anything posts through _ui, because BeginInvoke needs the control's
        // handle.
        _ui.CreateControl();

        _http = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
        })
        { Timeout = TimeSpan.FromSeconds(100) };
        _storage = new HttpClient(new HttpClientHandler())
        { Timeout = TimeSpan.FromMinutes(30) };
        // The token is passed as a delegate, read each time the client invokes it, so a later
        // change to TokenStore.Token is seen without building a new client.
        _api = new DriveApiClient(AppInfo.Server, _http, _storage, () => TokenStore.Token, AppInfo.Version, log);

        var menu = new ContextMenuStrip();
        _user = new ToolStripMenuItem("Not signed in") { Enabled = false };
        _openDrive = new ToolStripMenuItem("Open Drive", null, (_, _) => OpenDrive())
        { Font = new Font(menu.Font, FontStyle.Bold) };
        var openWeb = new ToolStripMenuItem("Open in browser", null, (_, _) => Open(AppInfo.WebDrive));
        _syncNow = new ToolStripMenuItem("Sync now", null, (_, _) => _service?.SyncNow());
        _pause = new ToolStripMenuItem("Pause syncing", null, (_, _) => TogglePause());
        var status = new ToolStripMenuItem("Status...", null, (_, _) => ShowStatus());
        _signInOut = new ToolStripMenuItem("Sign out", null, async (_, _) => await SignInOrOutAsync());
        var uninstall = new ToolStripMenuItem("Uninstall...", null, async (_, _) => await UninstallAsync());
        var quit = new ToolStripMenuItem("Quit", null, async (_, _) => await QuitAsync());
        menu.Items.AddRange(new ToolStripItem[]
        {
            _user, new ToolStripSeparator(),
            _openDrive, openWeb, new ToolStripSeparator(),
            _syncNow, _pause, status, new ToolStripSeparator(),
            _signInOut, uninstall, quit
        });

        _tray = new NotifyIcon
        {
            Icon = Icons.Ok,
            Text = "SolneNix",
            ContextMenuStrip = menu,
            Visible = true
        };
        _tray.DoubleClick += (_, _) => OpenDrive();
        _tray.BalloonTipClicked += (_, _) => ShowStatus();
        // Done before sign-in, so a second copy started while the sign-in box is open can already
        // reach this one.
        ListenForOtherCopies();

        // The folder, which stays wherever it is, and the drive letter that points at it.
        Directory.CreateDirectory(AppInfo.SyncRoot);
        // The saved letter is passed as the one wanted, but Ensure may return another letter or
        // null. For example, if nothing was saved and "S" comes back, "S" is stored so the next
        // start asks for it.
        _letter = DriveLetter.Ensure(AppInfo.SyncRoot, _settings.DriveLetter, log);
        if (_letter != null && _letter != _settings.DriveLetter)
        {
            _settings.DriveLetter = _letter;
            TrySave();
        }
        FolderLook.Apply(AppInfo.SyncRoot);

        UpdateMenu();
        // The sign-in box is posted rather than shown here, so its ShowDialog runs once the
        // message loop is going. When started automatically, cancelling it leaves the tooltip
        // alone.
        if (TokenStore.Load() != null) StartSync();
        else _ui.BeginInvoke(() => SignInAsync(autostart));
        if (justInstalled) Balloon("SolneNix is installed", "Find it in the Start menu and in the notification area by the clock.", ToolTipIcon.Info);
    }

    // ---- Sync ---------------------------------------------------------------

    private void StartSync()
    {
        // Any earlier service and watcher are stopped first, blocking for up to 15 seconds, so
        // only one of each ever runs.
        StopSyncNow();
        var store = new StateStore(AppInfo.StateFile);
        var engine = new SyncEngine(_api, store, new WindowsRecycleBin(_log), new SyncOptions
        {
            Root = AppInfo.SyncRoot,
            Log = _log,
            MachineName = Environment.MachineName
        });
        // A state file with no user takes the one from the settings.
        if (engine.State.User == null && _settings.User is { } u) engine.State.User = u;
        _service = new SyncService(engine, _log);
        // Service events are posted through Ui, so OnStatus and OnSignedOut run on the UI thread.
        _service.StatusChanged += s => Ui(() => OnStatus(s));
        _service.SignedOut += () => Ui(OnSignedOut);
        // The watcher is built before Start and feeds local changes and overflow notices straight
        // into the service.
        _watcher = new FolderWatcher(AppInfo.SyncRoot, _service.LocalChanged, _service.WatcherOverflow, _log);
        _service.Start();
        _log.Info("sync started");
        UpdateMenu();
    }

    /// <summary>Stops the watcher and the sync and waits, before the sync is started again.</summary>
    private void StopSyncNow()
    {
        // The watcher goes first, so it stops feeding the service that is being stopped.
        _watcher?.Dispose(); _watcher = null;
        // The field is cleared before the wait, so the menu and the Ui handlers already see no
        // service while it stops.
        var s = _service; _service = null;
        if (s != null)
        {
            // Waits at most 15 seconds. A timeout or a fault is ignored, and the service is
            // disposed either way.
            try { s.StopAsync().Wait(TimeSpan.FromSeconds(15)); } catch { }
            s.Dispose();
        }
    }

    /// <summary>
    /// Stops the watcher and waits, but does not block the message loop, which
    /// could be the one drawing the uninstall box or the status window.
    /// </summary>
    private async Task StopSyncAsync()
    {
        _watcher?.Dispose(); _watcher = null;
        var s = _service; _service = null;
        if (s != null)
        {
            // WaitAsync throws a TimeoutException after 15 seconds. It is caught, and the service
            // is disposed even if StopAsync is still running.
            try { await s.StopAsync().WaitAsync(TimeSpan.FromSeconds(15)); } catch { }
            s.Dispose();
        }
    }

    private void OnStatus(SyncStatus s)
    {
        // The phase before this update, used by the change check further down.
        var was = _lastStatus?.Phase;
        _lastStatus = s;
        // With no service, for example after a stop, nothing counts as paused.
        var paused = _service?.Paused ?? false;

        // Pause wins over any phase; the green icon needs both Idle and no errors, and everything
        // else shows the error icon.
        _tray.Icon = paused || s.Phase == SyncPhase.Paused ? Icons.Paused
            : s.Phase == SyncPhase.Syncing ? Icons.Sync
            : s.Phase == SyncPhase.Idle && s.ErrorCount == 0 ? Icons.Ok
            : Icons.Error;

        // Example: Idle with no errors and 3 pending shows "3 waiting" under the green icon. Idle
        // with 2 errors shows "2 problem(s)" under the error icon.
        var line = paused ? "Paused" : s.Phase switch
        {
            SyncPhase.Syncing => "Syncing",
            SyncPhase.Idle => s.ErrorCount > 0 ? $"{s.ErrorCount} problem(s)" : s.Pending > 0 ? $"{s.Pending} waiting" : "Up to date",
            SyncPhase.SignedOut => "Signed out",
            SyncPhase.Offline => "Can't reach Drive",
            SyncPhase.ServerPaused => "Turned off by your company",
            SyncPhase.FolderMissing => "Folder missing",
            _ => s.Message
        };
        SetTip("SolneNix - " + line);

        // One balloon per kind of news, not one per thing that failed (those are in the status form).
        if (s.ErrorCount > _lastErrorCount && DateTime.UtcNow - _lastBalloon > TimeSpan.FromMinutes(10))
        {
            // Example: errors rise from 0 to 2 and the last balloon was 15 minutes ago, so the
            // balloon names the first entry that is not a notice. Going from 2 to 2 shows nothing.
            var first = s.Errors.First(x => !x.IsNotice);
            Balloon("Some items didn't sync", Path.GetFileName(first.Path) + ": " + first.Message, ToolTipIcon.Warning);
        }
        // Shown only when the phase changes into ServerPaused or FolderMissing, not on every status
        // update that repeats it.
        if (s.Phase is SyncPhase.ServerPaused or SyncPhase.FolderMissing && was != s.Phase)
            Balloon("SolneNix", s.Message, ToolTipIcon.Warning);
        // Updated even when the 10-minute window held the balloon back, so a rise that was kept
        // quiet is only announced if the count rises again.
        _lastErrorCount = s.ErrorCount;
        _statusForm?.Render(s, _settings.User, _letter, paused);
    }

    /// <summary>
    /// NotifyIcon rejects tooltip text past its length limit, so the text is cut to 120 characters.
    /// </summary>
    private void SetTip(string t) => _tray.Text = t.Length > 120 ? t[..120] : t;

    // ---- Sign-in, sign-out and pause ---------------------------------------

    /// <summary>The server signed this PC out (or took its device away).</summary>
    private void OnSignedOut()
    {
        _log.Warn("the server ended the sign-in");
        // Not awaited, so the sign-in box below can open while the sync stops; SignInAsync waits
        // for it before the sync starts again.
        _stopping = StopSyncAsync();
        // The token is removed at once, so UpdateMenu below already shows the PC as signed out.
        TokenStore.Delete();
        UpdateMenu();
        SetTip("SolneNix - Signed out");
        _tray.Icon = Icons.Error;
        Balloon("Signed out of SolneNix", "Sign in again to keep your files in sync. Your files are still on this PC.", ToolTipIcon.Warning);
        // Not awaited: the dialog runs its own message loop and this handler returns.
        SignInAsync(quiet: false);
    }

    private async Task SignInOrOutAsync()
    {
        // With no token, the menu item signs in instead of out.
        if (TokenStore.Token == null) { await SignInAsync(quiet: false); return; }
        if (MessageBox.Show("Sign out of SolneNix on this PC?\n\nYour files stay in the SolneNix folder, but stop syncing until you sign in again.",
            "SolneNix", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;

        await StopSyncAsync();
        try
        {
            // The server call gets 15 seconds. Any failure is only logged, and the token is
            // deleted regardless, so the PC signs out locally even when offline.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await _api.SignOutAsync(cts.Token);
        }
        catch (Exception e) { _log.Warn("sign-out call: " + e.GetType().Name); }
        TokenStore.Delete();
        _log.Info("signed out (files kept)");
        UpdateMenu();
        _tray.Icon = Icons.Paused;
        SetTip("SolneNix - Signed out");
    }

    private async Task SignInAsync(bool quiet)
    {
        // Only one sign-in box at a time; a second request brings the open one forward and
        // returns.
        if (_signIn != null) { _signIn.Activate(); return; }
        _signIn = new SignInForm(_api, _log);
        // ShowDialog blocks here in a nested message loop. Result is read before the form is
        // disposed.
        var r = _signIn.ShowDialog();
        var res = _signIn.Result;
        _signIn.Dispose();
        _signIn = null;
        if (r != DialogResult.OK || res?.Token == null)
        {
            UpdateMenu();
            if (!quiet) SetTip("SolneNix - Not signed in");
            return;
        }
        var user = (res.User ?? "").Trim().ToLowerInvariant();
        // A sync that the server's sign-out is still stopping ends before the folder is touched.
        await _stopping;

        var store = new StateStore(AppInfo.StateFile);
        // The previous person comes from the state file, falling back to the settings.
        var prev = store.Load().User ?? _settings.User;
        // Compared without regard to case. An empty previous user, as on a first sign-in, skips
        // the move.
        if (!string.IsNullOrEmpty(prev) && !string.Equals(prev, user, StringComparison.OrdinalIgnoreCase))
        {
            // A different person. Their folder is their own and is theirs to keep - it is
            // moved to the side, not deleted, and this person gets a new one.
            if (!await Task.Run(() => MoveAsideForNewUser(prev!, store)))
            {
                // Returns without saving the token, so the accepted sign-in is dropped and the PC
                // stays signed out.
                Balloon("Not signed in", "The previous person's SolneNix folder couldn't be moved aside. Close the files open in it, then sign in again.", ToolTipIcon.Warning);
                return;
            }
        }

        // The token is stored only once the folder belongs to this person.
        TokenStore.Save(res.Token);
        _settings.User = user;
        _settings.DeviceId = res.DeviceId;
        _settings.SignedInAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        TrySave();
        // Loaded again because MoveAsideForNewUser may have deleted the store, so the new person
        // starts from a fresh state.
        var state = store.Load();
        state.User = user;
        store.Save(state);
        _log.Info("signed in");

        StartSync();
        Balloon("SolneNix is syncing", _letter != null
            ? "Your Drive is at " + _letter + ": in File Explorer."
            : "Your Drive is in the SolneNix folder.", ToolTipIcon.Info);
    }

    /// <summary>
    /// Another person signed in on this PC. Their folder is not deleted. It is
    /// renamed with their name at the end and kept beside it, and this
    /// person gets an empty folder of their own on the same drive. False when that failed.
    /// </summary>
    private bool MoveAsideForNewUser(string prevUser, StateStore store)
    {
        // Runs on a pool thread from SignInAsync. Any exception is logged and returns false, and
        // the sign-in is then not completed.
        try
        {
            // The drive letter points at the folder, so it is taken off before the folder can be
            // renamed.
            DriveLetter.Remove(AppInfo.SyncRoot, _log);
            // A folder holding only desktop.ini counts as empty and stays where it is.
            if (Directory.Exists(AppInfo.SyncRoot) &&
                Directory.EnumerateFileSystemEntries(AppInfo.SyncRoot).Any(f => !Path.GetFileName(f).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)))
            {
                // Characters that can't appear in a file name become '_', so "a:b" becomes "a_b".
                var who = string.Concat(prevUser.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                var old = AppInfo.SyncRoot + " (old - " + who + ")";
                // If "… (old - ann)" already exists, "… (old - ann 2)" is tried next, then 3, and
                // so on.
                for (var i = 2; Directory.Exists(old); i++) old = AppInfo.SyncRoot + $" (old - {who} {i})";
                FolderLook.Remove(AppInfo.SyncRoot);
                Directory.Move(AppInfo.SyncRoot, old);
                _log.Info("previous person's folder moved aside");
            }
            // The sync state is deleted whether or not a folder was moved.
            store.Delete();
            Directory.CreateDirectory(AppInfo.SyncRoot);
            // A new letter for the new folder. Because this runs under Task.Run, _letter is set
            // off the UI thread.
            _letter = DriveLetter.Ensure(AppInfo.SyncRoot, _settings.DriveLetter, _log);
            FolderLook.Apply(AppInfo.SyncRoot);
            return true;
        }
        catch (Exception e) { _log.Error("moving the previous folder aside", e); return false; }
    }

    private void UpdateMenu()
    {
        // "Signed in" here means only that a token is held.
        var signedIn = TokenStore.Token != null;
        _user.Text = signedIn && _settings.User != null ? _settings.User : "Not signed in";
        _openDrive.Text = _letter != null ? "Open Drive (" + _letter + ":)" : "Open Drive folder";
        _signInOut.Text = signedIn ? "Sign out" : "Sign in...";
        // Sync now and pause need both a token and a running service.
        _syncNow.Enabled = _pause.Enabled = signedIn && _service != null;
        _pause.Text = (_service?.Paused ?? false) ? "Resume syncing" : "Pause syncing";
    }

    private void TogglePause()
    {
        if (_service == null) return;
        if (_service.Paused) { _service.Resume(); _log.Info("resumed"); }
        else { _service.Pause(); _log.Info("paused"); }
        UpdateMenu();
        // Called directly so the icon and tooltip reflect the pause at once, without waiting for
        // the service's next status.
        OnStatus(_service.Status);
    }

    private void OpenDrive()
    {
        // The letter is used only while its root exists; otherwise the folder path opens.
        var target = _letter != null && Directory.Exists(_letter + ":\\") ? _letter + ":\\" : AppInfo.SyncRoot;
        Open(target);
    }

    private void Open(string what)
    {
        // Shell execute lets folders and web addresses open in their default handler; a failure is
        // only logged.
        try { Process.Start(new ProcessStartInfo(what) { UseShellExecute = true }); }
        catch (Exception e) { _log.Error("open", e); }
    }

    private void ShowStatus()
    {
        // Rebuilt after it was closed, because FormClosed clears the field.
        if (_statusForm == null || _statusForm.IsDisposed)
        {
            _statusForm = new StatusForm(() => _service?.SyncNow(), OpenDrive);
            _statusForm.FormClosed += (_, _) => _statusForm = null;
        }
        // Uses the live status first, then the last one seen, then a made-up SignedOut or Idle
        // status with an empty message.
        var s = _service?.Status ?? _lastStatus ?? new SyncStatus(TokenStore.Token == null ? SyncPhase.SignedOut : SyncPhase.Idle, "");
        // The user name appears only while a token is held.
        _statusForm.Render(s, TokenStore.Token != null ? _settings.User : null, _letter, _service?.Paused ?? false);
        _statusForm.Show();
        _statusForm.Activate();
    }

    // ---- Uninstall ----------------------------------------------------------

    private async Task UninstallAsync()
    {
        if (MessageBox.Show("Remove SolneNix from this PC?\n\n" +
            "The drive letter, the Start menu shortcut and starting with Windows are removed and this PC is signed out. " +
            "Your files stay in:\n" + AppInfo.SyncRoot,
            "SolneNix", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        await UninstallCoreAsync();
        MessageBox.Show("SolneNix was removed.\n\nYour files are still in " + AppInfo.SyncRoot + ".",
            "SolneNix", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Set up before quitting, so the program folder can go once the process has ended.
        Installer.RemoveProgramFolderAfterExit();
        await QuitAsync();
    }

    /// <summary>Takes the PC off the server, removes the sign-in and uninstalls.</summary>
    public async Task UninstallCoreAsync()
    {
        await StopSyncAsync();
        // The server is told only when a token was stored. The call gets 10 seconds and its
        // failures are ignored, and the token is deleted either way.
        if (TokenStore.Load() != null)
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await _api.SignOutAsync(cts.Token);
            }
            catch { }
            TokenStore.Delete();
        }
        Installer.Uninstall(_log);
        // Cleared so later menu and status updates stop showing a letter.
        _letter = null;
    }

    private async Task QuitAsync()
    {
        if (_quitting) return;
        _quitting = true;
        _log.Info("quit");
        await StopSyncAsync();
        _tray.Visible = false;
        _tray.Dispose();
        _statusForm?.Close();
        // The waits are unregistered before the loop ends, so no further show or quit signals get
        // posted.
        _showWait?.Unregister(null);
        _quitWait?.Unregister(null);
        // Ends the message loop that runs this context.
        ExitThread();
    }

    // ---- Another copy of the app started ------------------------------------

    private void ListenForOtherCopies()
    {
        // Named events are shared between processes: another copy opens the same names and sets
        // them. With AutoReset, each Set releases one wait.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, AppInfo.ShowEventName);
        _quitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, AppInfo.QuitEventName);
        // A timeout of -1 waits forever, and executeOnlyOnce false re-arms the wait after each
        // signal. The callback runs on a pool thread and is posted to the UI.
        _showWait = ThreadPool.RegisterWaitForSingleObject(_showEvent, (_, _) => Ui(() =>
        {
            // When not signed in, the sign-in box opens; otherwise the status window does.
            if (TokenStore.Token == null) SignInAsync(quiet: false);
            else ShowStatus();
        }), null, -1, executeOnlyOnce: false);
        _quitWait = ThreadPool.RegisterWaitForSingleObject(_quitEvent, (_, _) => Ui(() => _ = QuitAsync()), null, -1, executeOnlyOnce: false);
    }

    private void Ui(Action a)
    {
        // Skipped once the control is disposed; any other failure to post is logged.
        try { if (!_ui.IsDisposed) _ui.BeginInvoke(a); }
        catch (Exception e) { _log.Error("ui", e); }
    }

    private void Balloon(string title, string text, ToolTipIcon icon)
    {
        // The time is recorded even if showing the balloon fails.
        _lastBalloon = DateTime.UtcNow;
        // Asks for 8000 ms; a failure to show is ignored.
        try { _tray.ShowBalloonTip(8000, title, text, icon); }
        catch { }
    }

    private void TrySave()
    {
        try { _settings.Save(); }
        catch (Exception e) { _log.Error("settings", e); }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Releases the tray icon, the posting control, both HTTP clients and the named events.
            _tray.Dispose();
            _ui.Dispose();
            _http.Dispose();
            _storage.Dispose();
            _showEvent?.Dispose();
            _quitEvent?.Dispose();
        }
        base.Dispose(disposing);
    }
}
