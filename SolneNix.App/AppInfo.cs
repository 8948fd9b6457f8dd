using System;
using System.IO;

namespace SolneNix.App;

internal static class AppInfo
{
    public const string Name = "SolneNix";
    public const string Publisher = "MelvaFen Inc";
    public const string ExeName = "SolneNix.exe";

    public static string Version
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v == null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    // Where WE keep things: log, state, token, remembered drive letter. Never the sync root.
    public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Name);
    public static string LogDir => Path.Combine(DataDir, "logs");
    /// <summary>
    /// State is kept in its own subfolder, separate from the settings and token files.
    /// </summary>
    public static string StateFile => Path.Combine(DataDir, "state", "state.json");
    public static string TokenFile => Path.Combine(DataDir, "token.dat");
    public static string SettingsFile => Path.Combine(DataDir, "settings.json");
    public static string RemovedDir => Path.Combine(DataDir, "Removed files");

    // Where the app itself lives after install.
    public static string InstallDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Name);
    public static string InstalledExe => Path.Combine(InstallDir, ExeName);
    // Your Drive, in your profile.
    public static string SyncRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Name);
    public static string StartMenuShortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "SolneNix.lnk");

    // Single-instance + command between copies.
    public static string MutexName => @"Local\MelvaFen.SolneNix.Instance";
    public static string ShowEventName => @"Local\MelvaFen.SolneNix.Show";
    public static string QuitEventName => @"Local\MelvaFen.SolneNix.Quit";

    public const string WebDrive = "https://galrodex.com/app/drive";
    // SOLNENIX_SERVER points the app at another server (the drive service stand-in on 127.0.0.1).
    public static string Server => Environment.GetEnvironmentVariable("SOLNENIX_SERVER") ?? "https://galrodex.com";
}
