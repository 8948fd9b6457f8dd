/*
 * Drives the app's forms, tray app, installer and helpers against an in-process drive server and a
 * home folder kept for tests. The tests assert what ends up on disk, in the registry, in the token
 * store and in the forms' controls. xUnit builds a new instance for each test, so the constructor
 * clears the stored token, the data and sync folders, the moved-aside folder and the mapped-letter
 * folder before every test. Helpers walk a form's control tree to find the sign-in code and
 * buttons. Wait.Until polls until a condition holds.
 */
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SolneNix.App;
using SolneNix.Core.Api;
using SolneNix.Core.Sync;
using SolneNix.Core.Util;

namespace SolneNix.Tests;

/// <summary>The app's own classes, under Mono with HOME in a temporary folder and the stand-ins on.</summary>
public sealed class AppTests
{
    /// <summary>
    /// The per-user registry key where the autostart value named AppInfo.Name is expected.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// The moved-aside folder of a signed-out user is expected directly under this folder.
    /// </summary>
    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    private readonly NullLog _log = new();

    public AppTests()
    {
        // Each test starts from a PC where SolneNix never ran.
        TokenStore.Delete();
        foreach (var dir in new[] { AppInfo.DataDir, AppInfo.SyncRoot, Home + "/SolneNix (old - ann)", Mapped(null) })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// <summary>
    /// WINSTUB_SUBST names a folder in which each mapped drive letter shows up as a subfolder. A
    /// null letter gives that folder itself, and the constructor deletes it.
    /// </summary>
    private static string Mapped(string? letter) => Path.Combine(Environment.GetEnvironmentVariable("WINSTUB_SUBST")!, letter ?? "");

    /// <summary>
    /// Depth-first over the whole tree, with each control listed before its own descendants.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    /// <summary>
    /// The first control text shaped like 4 hex digits, a dash and 4 more, for example 3FA0-9C1B.
    /// It is null until the form shows a code.
    /// </summary>
    private static string? Code(Form f) => All(f).Select(c => c.Text).FirstOrDefault(t => Regex.IsMatch(t, "^[0-9A-F]{4}-[0-9A-F]{4}$"));

    /// <summary>
    /// Runs MeAsync on the thread pool and blocks on it. Only an ApiException with Status 401
    /// counts as gone. Any other failure escapes as AggregateException and fails the test.
    /// </summary>
    private static bool Gone(DriveApiClient api)
    {
        try { Task.Run(() => api.MeAsync(default)).Wait(); return false; }
        catch (AggregateException e) when (e.InnerException is ApiException { Status: 401 }) { return true; }
    }

    [Fact]
    public void Sign_in_closes_with_a_token_once_allowed_and_stays_open_when_denied()
    {
        using var drive = new Drive();
        var form = new SignInForm(drive.Client(null), _log);
        form.Show();
        // The test server holds one code per sign-in. It is denied first, and the form must stay
        // open and show the denial text.
        Wait.Until(() => Code(form) != null);
        drive.Decide(Code(form)!, "ann", "deny").Wait();
        Wait.Until(() => All(form).Any(c => c.Text.StartsWith("Sign-in was denied in the browser.")));
        Assert.True(form.Visible);

        // Start over must produce a fresh code. Allowing it then closes the form with OK and a
        // token starting with dod_.
        All(form).OfType<Button>().Single(b => b.Text == "Start over").PerformClick();
        Wait.Until(() => Code(form) != null);
        drive.Decide(Code(form)!, "ann").Wait();
        Wait.Until(() => form.DialogResult == DialogResult.OK);
        Assert.StartsWith("dod_", form.Result!.Token);
    }

    [Fact]
    public void The_tray_app_syncs_with_a_stored_sign_in_and_uninstall_signs_the_pc_out()
    {
        using var drive = new Drive();
        // The app reads the server address from this variable, so the tray app below talks to the
        // test server.
        Environment.SetEnvironmentVariable("SOLNENIX_SERVER", drive.Server.Url);
        var token = drive.SignInAsync().Result;
        var api = drive.Client(token);
        TokenStore.Save(token);
        Installer.Register(_log);
        using var tray = new TrayApp(_log, autostart: false, justInstalled: false);
        // The state file appearing is taken as the sign that syncing began, before a file is
        // dropped in to be uploaded.
        Wait.Until(() => File.Exists(AppInfo.StateFile));
        File.WriteAllText(Path.Combine(AppInfo.SyncRoot, "from-tray.txt"), "hi");
        Wait.Until(() => Task.Run(() => Drive.ListAsync(api)).Result.Any(i => i.Name == "from-tray.txt"));

        var uninstall = tray.UninstallCoreAsync();
        Wait.Until(() => uninstall.IsCompleted);
        // Uninstall must end the session on the server, so the old token now gets 401. It must
        // also clear the stored token and the Run value.
        Assert.True(Gone(api));
        Assert.Null(TokenStore.Load());
        using var run = Registry.CurrentUser.OpenSubKey(RunKey);
        Assert.Null(run?.GetValue(AppInfo.Name));
    }

    [Fact]
    public void When_the_server_ends_the_sign_in_another_person_can_sign_in_and_the_old_folder_is_moved_aside()
    {
        var lines = new List<string>();
        var log = new Pc.ListLog(lines);
        using var drive = new Drive();
        Environment.SetEnvironmentVariable("SOLNENIX_SERVER", drive.Server.Url);
        var token = drive.SignInAsync("ann").Result;
        var ann = drive.Client(token);
        TokenStore.Save(token);
        new Settings { User = "ann" }.Save();
        Directory.CreateDirectory(AppInfo.SyncRoot);
        File.WriteAllText(Path.Combine(AppInfo.SyncRoot, "ann.txt"), "ann's");
        // A file where the old folder would go: the first move fails.
        File.WriteAllText(Home + "/SolneNix (old - ann)", "");
        // The browser: allows each code of the sign-in box. A timer on the UI thread ticks in the box's own modal loop too.
        using var browser = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
        var allowed = new List<string>();
        browser.Tick += (_, _) =>
        {
            // Each code is allowed once. The count in allowed tells how many sign-in boxes have
            // appeared.
            if (Application.OpenForms.OfType<SignInForm>().Select(Code).FirstOrDefault(c => c != null && !allowed.Contains(c)) is not { } code) return;
            allowed.Add(code);
            // The padded, mixed-case name is expected back as bob in Settings and in the sync
            // state.
            drive.Decide(code, " Bob ");
        };
        var first = new TrayApp(log, autostart: false, justInstalled: false);
        Wait.Until(() => Task.Run(() => Drive.ListAsync(ann)).Result.Any(i => i.Name == "ann.txt"));
        // The server marks this session ended, so every later request from the app gets 401, like
        // a sign-out done elsewhere.
        Task.Run(() => ann.SignOutAsync(default)).Wait();
        File.WriteAllText(Path.Combine(AppInfo.SyncRoot, "later.txt"), "x");

        // The move failed: Bob is not signed in and nothing syncs his Drive with Ann's files.
        Wait.Until(() => { lock (lines) return lines.Contains("moving the previous folder aside"); }, 40);
        Assert.Null(TokenStore.Load());
        first.Dispose();
        // Started again once the file is gone, SolneNix asks for the sign-in again and now moves the folder.
        File.Delete(Home + "/SolneNix (old - ann)");
        // A restart with the file removed must ask for a second sign-in and move the old folder
        // aside. The old folder keeps its files, and the sync root is left without them.
        using var tray = new TrayApp(log, autostart: false, justInstalled: false);
        Wait.Until(() => allowed.Count == 2 && TokenStore.Token != null && Settings.Load().User == "bob", 40);
        Assert.Equal("ann's", File.ReadAllText(Home + "/SolneNix (old - ann)/ann.txt"));
        Assert.False(File.Exists(Path.Combine(AppInfo.SyncRoot, "ann.txt")));
        Assert.Equal("bob", new StateStore(AppInfo.StateFile).Load().User);
        var uninstall = tray.UninstallCoreAsync();
        Wait.Until(() => uninstall.IsCompleted);
    }

    [Fact]
    public void The_status_window_shows_the_heading_of_each_phase_and_the_problems()
    {
        using var form = new StatusForm(() => { }, () => { });
        form.Show();
        var problem = new SyncError("a.txt", "In use", DateTime.UtcNow, false);
        // Each pair is a status and the heading label it must produce. For example, Idle with
        // Pending = 1 shows "Synced, some items waiting". Idle with one error shows "Synced, with
        // problems".
        foreach (var (status, head) in new[]
        {
            (new SyncStatus(SyncPhase.Syncing, "Syncing"), "Syncing..."),
            (new SyncStatus(SyncPhase.Idle, "Up to date"), "Up to date"),
            (new SyncStatus(SyncPhase.Idle, "") { Pending = 1 }, "Synced, some items waiting"),
            (new SyncStatus(SyncPhase.SignedOut, ""), "Signed out"),
            (new SyncStatus(SyncPhase.ServerPaused, "Turned off"), "Turned off"),
            (new SyncStatus(SyncPhase.Idle, "") { Errors = new[] { problem } }, "Synced, with problems"),
        })
        {
            form.Render(status, "ann", "M", paused: false);
            Assert.Contains(All(form), c => c is Label && c.Text == head);
        }
        // The form is reused across the loop, so the list view holds the problem from the last
        // render, one row with name and message.
        var row = All(form).OfType<ListView>().Single().Items[0];
        Assert.Equal(("a.txt", "In use"), (row.SubItems[0].Text, row.SubItems[1].Text));
        // With paused set, the heading is Paused even for an Idle status.
        form.Render(new SyncStatus(SyncPhase.Idle, ""), "ann", "M", paused: true);
        Assert.Contains(All(form), c => c is Label && c.Text == "Paused");
    }

    [Fact]
    public void Installer_registers_and_uninstall_removes_the_entries_the_letter_and_the_look_but_keeps_the_files()
    {
        // The Run value must be the quoted installed exe plus --autostart. The uninstall entry's
        // quiet command must add --uninstall --quiet.
        Installer.Register(_log);
        using (var run = Registry.CurrentUser.OpenSubKey(RunKey))
            Assert.Equal($"\"{AppInfo.InstalledExe}\" --autostart", run!.GetValue(AppInfo.Name));
        using (var entry = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SolneNix"))
            Assert.Equal($"\"{AppInfo.InstalledExe}\" --uninstall --quiet", entry!.GetValue("QuietUninstallString"));
        var keep = Path.Combine(Directory.CreateDirectory(AppInfo.SyncRoot).FullName, "keep.txt");
        File.WriteAllText(keep, "k");
        // With no remembered letter, M is mapped. After Uninstall, the letter, desktop.ini, the
        // autostart value and the uninstall key must be gone, while user files stay.
        Assert.Equal("M", DriveLetter.Ensure(AppInfo.SyncRoot, null, _log));
        FolderLook.Apply(AppInfo.SyncRoot);
        Assert.True(File.Exists(Path.Combine(AppInfo.SyncRoot, "desktop.ini")));

        Installer.Uninstall(_log);
        Assert.False(Installer.AutostartOn);
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SolneNix"));
        Assert.False(File.Exists(Path.Combine(AppInfo.SyncRoot, "desktop.ini")));
        Assert.False(Directory.Exists(Mapped("M")));
        Assert.True(File.Exists(keep));
    }

    [Fact]
    public void The_drive_letter_is_the_remembered_one_else_M_and_Remove_unmaps_it()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Home, "letters")).FullName;
        // A remembered "q:" comes back as Q. A later Ensure with null keeps the letter that is
        // still mapped. M is used only once Q is removed.
        Assert.Equal("Q", DriveLetter.Ensure(folder, "q:", _log));
        Assert.Equal("Q", DriveLetter.Ensure(folder, null, _log));
        DriveLetter.Remove(folder, _log);
        Assert.Equal("M", DriveLetter.Ensure(folder, null, _log));
        DriveLetter.Remove(folder, _log);
        Assert.False(Directory.Exists(Mapped("M")));
        Assert.False(Directory.Exists(Mapped("Q")));
    }

    [Fact]
    public void The_recycle_bin_sends_a_file_to_the_trash()
    {
        var file = Path.Combine(Directory.CreateDirectory(AppInfo.SyncRoot).FullName, "gone.txt");
        File.WriteAllText(file, "bye");
        new WindowsRecycleBin(_log).Recycle(file);
        Assert.False(File.Exists(file));
        // The deleted file must be found in the freedesktop trash under the test home, with its
        // contents.
        Assert.Equal("bye", File.ReadAllText(Path.Combine(Home, ".local/share/Trash/files/gone.txt")));
    }

    [Fact]
    public void The_token_store_keeps_a_dod_token_and_reads_other_text_as_none()
    {
        // Only text starting with dod_ loads as a token. Saving "abc" reads back as null.
        TokenStore.Save("dod_abc");
        Assert.Equal("dod_abc", TokenStore.Load());
        TokenStore.Save("abc");
        Assert.Null(TokenStore.Load());
    }
}
