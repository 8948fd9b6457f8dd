using System;
using System.IO;

namespace SolneNix.App;

// The explorer window that opens: the app's icon, and a hidden desktop.ini that says which.
// No shell extension, no Explorer restart.
internal static class FolderLook
{
    public static void Apply(string root)
    {
        try
        {
            var icon = Path.Combine(root, "desktop.ini");
            var wanted = $"[.ShellClassInfo]\r\nIconResource={AppInfo.InstalledExe},0\r\nInfoTip=Synced with your Drive by {AppInfo.Name}\r\n";
            // Skips the write when the content is identical, so the file isn't touched on every
            // start.
            if (File.Exists(icon) && File.ReadAllText(icon) == wanted) return;
            // A Hidden or System file can't be overwritten directly, so its attributes are cleared
            // first.
            if (File.Exists(icon)) File.SetAttributes(icon, FileAttributes.Normal);
            File.WriteAllText(icon, wanted);
            File.SetAttributes(icon, FileAttributes.Hidden | FileAttributes.System);
            var info = new DirectoryInfo(root);
            // Explorer reads desktop.ini only in folders marked ReadOnly or System. On a folder,
            // ReadOnly doesn't block writing files inside.
            info.Attributes |= FileAttributes.ReadOnly;
        }
        catch { }
    }

    public static void Remove(string root)
    {
        try
        {
            var icon = Path.Combine(root, "desktop.ini");
            // Only an ini that mentions our name is deleted. A user's own desktop.ini stays.
            if (File.Exists(icon) && File.ReadAllText(icon).Contains(AppInfo.Name))
            {
                File.SetAttributes(icon, FileAttributes.Normal);
                File.Delete(icon);
            }
            var info = new DirectoryInfo(root);
            if (info.Exists) info.Attributes &= ~FileAttributes.ReadOnly;
        }
        catch { }
    }
}
