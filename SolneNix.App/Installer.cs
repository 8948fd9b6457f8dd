using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using SolneNix.Core.Util;

namespace SolneNix.App;

internal static class Installer
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SolneNix";

    public static bool IsRunningInstalled =>
        string.Equals(Path.GetFullPath(Application.ExecutablePath ?? ""), Path.GetFullPath(AppInfo.InstalledExe), StringComparison.OrdinalIgnoreCase);

    // Copy this exe into the program folder and hand over to it.
    public static bool InstallAndStart(ILog log)
    {
        var self = Application.ExecutablePath ?? throw new InvalidOperationException("no exe path");
        Directory.CreateDirectory(AppInfo.InstallDir);
        // A running installed copy is stopped first so its exe can be overwritten.
        AskRunningCopyToQuit(log);
        Exception? lastError = null;
        // Up to 10 tries, 1 s apart (about 10 s), while the target exe is still locked.
        for (var i = 0; i < 10; i++)
        {
            try { File.Copy(self, AppInfo.InstalledExe, overwrite: true); lastError = null; break; }
            catch (IOException ex) { lastError = ex; Thread.Sleep(1000); }
            catch (UnauthorizedAccessException ex) { lastError = ex; Thread.Sleep(1000); }
        }
        if (lastError != null) { log.Error("install copy failed", lastError); return false; }
        Register(log);
        log.Info($"installed {AppInfo.Version}");
        // The installed copy starts with --installed. The caller returns and this process exits.
        Process.Start(new ProcessStartInfo(AppInfo.InstalledExe, "--installed")
        {
            UseShellExecute = false,
            WorkingDirectory = AppInfo.InstallDir
        });
        return true;
    }

    public static void Register(ILog log)
    {
        var exe = AppInfo.InstalledExe;
        try
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKey)!;
            // --autostart marks a start at login.
            run.SetValue(AppInfo.Name, $"\"{exe}\" --autostart");
        }
        catch (Exception ex) { log.Error("autostart", ex); }

        try
        {
            // The shortcut is created only if missing, so one the user changed is kept.
            if (!File.Exists(AppInfo.StartMenuShortcut))
                Native.CreateShortcut(AppInfo.StartMenuShortcut, exe, "", "Your Drive in File Explorer", exe);
        }
        catch (Exception ex) { log.Error("start menu shortcut", ex); }

        try
        {
            using var u = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
            u.SetValue("DisplayName", AppInfo.Name);
            u.SetValue("Publisher", AppInfo.Publisher);
            u.SetValue("DisplayVersion", AppInfo.Version);
            u.SetValue("DisplayIcon", $"\"{exe}\",0");
            u.SetValue("InstallLocation", AppInfo.InstallDir);
            u.SetValue("UninstallString", $"\"{exe}\" --uninstall");
            u.SetValue("QuietUninstallString", $"\"{exe}\" --uninstall --quiet");
            u.SetValue("URLInfoAbout", AppInfo.WebDrive);
            u.SetValue("NoModify", 1, RegistryValueKind.DWord);
            u.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is in KB, so a 5 MB exe gives 5120.
            try { u.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024), RegistryValueKind.DWord); } catch { }
        }
        catch (Exception ex) { log.Error("apps entry", ex); }
    }

    public static bool AutostartOn
    {
        get
        {
            try
            {
                using var run = Registry.CurrentUser.OpenSubKey(RunKey);
                return run?.GetValue(AppInfo.Name) != null;
            }
            catch { return false; }
        }
    }

    // ---- uninstall ------------------------------------------------------

    public static void Uninstall(ILog log)
    {
        var root = AppInfo.SyncRoot;
        // The drive letter goes before the folder's look is reset. The sync folder itself is never
        // deleted.
        DriveLetter.Remove(root, log);
        try { using var run = Registry.CurrentUser.OpenSubKey(RunKey, true); run?.DeleteValue(AppInfo.Name, false); }
        catch (Exception ex) { log.Error("autostart off", ex); }
        try { File.Delete(AppInfo.StartMenuShortcut); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
        FolderLook.Remove(root);
        // Our files stay in the sync folder, our data folder stays.
        log.Info("uninstalled (files kept)");
    }

    // Delete everything in the install dir except our own running exe, then try the folder itself.
    public static void RemoveProgramFolderAfterExit()
    {
        try
        {
            var dir = AppInfo.InstallDir;
            if (!Directory.Exists(dir)) return;
            // The running exe can't delete itself, so it is skipped. The folder delete then fails
            // quietly while that exe remains.
            var self = Path.GetFullPath(Application.ExecutablePath ?? "");
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                if (string.Equals(Path.GetFullPath(f), self, StringComparison.OrdinalIgnoreCase)) continue;
                try { File.Delete(f); } catch { }
            }
            try { Directory.Delete(dir, true); } catch { }
        }
        catch { }
    }

    // Tell a running copy to quit, then wait up to 15 seconds for its mutex to go away.
    public static void AskRunningCopyToQuit(ILog log)
    {
        try
        {
            if (!EventWaitHandle.TryOpenExisting(AppInfo.QuitEventName, out var quit)) return;
            using (quit) quit.Set();
            // 30 polls 500 ms apart give the 15 s limit.
            for (var i = 0; i < 30; i++)
            {
                // Once the mutex can't be opened, the other copy has exited.
                if (!Mutex.TryOpenExisting(AppInfo.MutexName, out var m)) return;
                m.Dispose();
                Thread.Sleep(500);
            }
            log.Warn("running copy did not quit in time");
        }
        catch (Exception ex) { log.Error("asking running copy to quit", ex); }
    }
}
