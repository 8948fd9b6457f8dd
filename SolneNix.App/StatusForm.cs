/*
 * Shows the sync engine's state in a window. Render copies a SyncStatus snapshot into a heading,
 * an account line, the last-sync time, a waiting count and a list of per-item problems. It can be
 * called again to refresh, because the list is cleared each time. The buttons call back into the
 * owner to sync or open the drive, or open the log and removed-files folders in Explorer. The form
 * keeps no sync state of its own, so everything shown comes from the latest Render call.
 */
using System.Diagnostics;
using SolneNix.Core.Sync;

namespace SolneNix.App;

/// <summary>
/// The window shown when you chose Status: what the drive is doing now, and what did not sync and why.
/// </summary>
sealed class StatusForm : Form
{
    readonly Action _syncNow;
    readonly Label _head = new() { AutoSize = true, Margin = new Padding(0, 0, 0, 6) };
    readonly Label _who = new() { AutoSize = true, Margin = new Padding(0, 0, 0, 2) };
    readonly Label _last = new() { AutoSize = true, Margin = new Padding(0, 0, 0, 2) };
    readonly Label _pending = new() { AutoSize = true, Margin = new Padding(0, 0, 0, 10) };
    readonly ListView _list = new()
    {
        View = View.Details,
        FullRowSelect = true,
        Dock = DockStyle.Fill,
        HeaderStyle = ColumnHeaderStyle.Nonclickable
    };

    /// <summary>
    /// The owner supplies syncNow and openDrive; the form only calls them from its buttons.
    /// </summary>
    public StatusForm(Action syncNow, Action openDrive)
    {
        _syncNow = syncNow;
        Text = "Status - SolneNix";
        Icon = Icons.App;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(760, 480);
        MinimumSize = new Size(520, 320);
        Font = SystemFonts.MessageBoxFont ?? Font;
        Padding = new Padding(14);
        _head.Font = new Font(Font.FontFamily, 12f, FontStyle.Bold);
        _list.Columns.Add("Item", 300);
        _list.Columns.Add("Problem", 320);
        _list.Columns.Add("When", 110);

        var top = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            Dock = DockStyle.Top,
            WrapContents = false
        };
        top.Controls.AddRange(new Control[]
        { _head, _who, _last, _pending, new Label { AutoSize = true, Text = "Problems and notes:", Margin = new Padding(0, 0, 0, 4) } });

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            Dock = DockStyle.Bottom,
            Padding = new Padding(0, 10, 0, 0)
        };
        buttons.Controls.Add(Mk("Sync now", () => _syncNow()));
        buttons.Controls.Add(Mk("Open drive", openDrive));
        buttons.Controls.Add(Mk("Open logs folder", () => OpenFolder(AppInfo.LogDir)));
        buttons.Controls.Add(Mk("Removed files", () => OpenFolder(AppInfo.RemovedDir)));
        buttons.Controls.Add(Mk("Close", Close));

        // Docked controls are laid out in reverse order of adding. The list is added first, so it
        // fills the space left between the top panel and the button row.
        Controls.Add(_list);
        Controls.Add(top);
        Controls.Add(buttons);

        // Builds an auto-sized button that runs f when clicked.
        static Button Mk(string text, Action f)
        {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += (_, _) => f();
            return b;
        }
    }

    static void OpenFolder(string dir)
    {
        try
        {
            // The folder is created first, so Explorer can open it even before anything has been
            // written there.
            Directory.CreateDirectory(dir);
            // Quoting the path keeps a folder name with spaces as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
        }
        catch { /* nothing useful to do if Explorer will not open */ }
    }

    public void Render(SyncStatus s, string? user, string? letter, bool paused)
    {
        // Paused overrides every phase here. Idle picks one of three texts: for example,
        // ErrorCount 0 and Pending 3 gives "Synced, some items waiting".
        _head.Text = paused ? "Paused" : s.Phase switch
        {
            SyncPhase.Syncing => "Syncing...",
            SyncPhase.Idle => s.ErrorCount > 0
                ? "Synced, with problems"
                : s.Pending > 0 ? "Synced, some items waiting" : "Up to date",
            SyncPhase.SignedOut => "Signed out",
            _ => s.Message
        };
        // This runs after the paused check, so these phases show the engine's own message even
        // when paused is true.
        if (s.Phase is SyncPhase.Offline or SyncPhase.Paused or SyncPhase.Error)
            _head.Text = s.Message;

        _who.Text = user is null
            ? "Not signed in"
            : "Signed in as " + user + (letter is not null ? "  -  drive " + letter + ":" : "")
                + "  -  folder " + AppInfo.SyncRoot;
        _last.Text = s.LastSyncUtc is { } l
            ? $"Last synced: {l.ToLocalTime():dddd d MMM, HH:mm:ss}"
            : "Not synced yet";
        // The next-try time is shown only while it is still in the future. A past retry time is
        // dropped and only the count remains.
        _pending.Text = s.Pending != 0
            ? $"Waiting: {s.Pending} item(s)" + (s.NextTryUtc is { } n && n > DateTime.UtcNow
                ? $" - next try {n.ToLocalTime():HH:mm:ss}"
                : "")
            : "Nothing waiting";

        // BeginUpdate and EndUpdate hold back repainting while the list is rebuilt from scratch on
        // each Render.
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var e in s.Errors)
        {
            var item = new ListViewItem(new[] { e.Path, e.Message, e.LastUtc.ToLocalTime().ToString("d MMM HH:mm") });
            // Notices keep the default colour, and only real problems are drawn in red.
            if (!e.IsNotice) item.ForeColor = Color.Firebrick;
            _list.Items.Add(item);
        }
        // An empty error list gets one grey placeholder row, so the list does not look blank.
        if (s.Errors.Count == 0)
            _list.Items.Add(new ListViewItem(new[] { "No problems", "", "" }) { ForeColor = SystemColors.GrayText });
        _list.EndUpdate();
    }
}
