using SolneNix.Core.Sync;
using SolneNix.Core.Util;

namespace SolneNix.App;

/// <summary>
/// Deletes into the Windows Recycle Bin, where the owner can still get the
/// file back. It falls back to the app's own Removed files folder if the shell
/// refuses, or if the item is over 512 MB.
/// </summary>
internal sealed class WindowsRecycleBin : IRecycleBin
{
    // Anything over this, or the shell refusing, goes to the app's own folder instead.
    private const long MaxForRecycleBin = 512L * 1024 * 1024;
    private readonly FolderRecycleBin _fallback;
    private readonly ILog _log;

    public WindowsRecycleBin(ILog log)
    {
        _log = log;
        _fallback = new FolderRecycleBin(AppInfo.RemovedDir);
    }

    public void Recycle(string fullPath)
    {
        // An item already gone needs nothing.
        if (!File.Exists(fullPath) && !Directory.Exists(fullPath)) return;

        // Only fixed local drives, and not above the cap.
        if (UsesRecycleBin(fullPath) && SizeOf(fullPath) <= MaxForRecycleBin)
        {
            // The list of paths ends in a double nul, which is what the shell expects.
            // 3 is FO_DELETE; the flags are ALLOWUNDO, NOCONFIRMATION, NOERRORUI, SILENT and WANTNUKEWARNING.
            var op = new Native.SHFILEOPSTRUCT
            {
                wFunc = 3u,
                pFrom = fullPath + "\0\0",
                fFlags = 0x4454
            };
            // Returns zero on success; a user cancel or skip shows in fAnyOperationsAborted rather
            // than in the return code.
            var r = Native.SHFileOperation(ref op);
            // Gone. A file in use fails the item; any other refusal goes to the app's own folder.
            if (r == 0 && !op.fAnyOperationsAborted && !File.Exists(fullPath) && !Directory.Exists(fullPath)) return;
            if (r == 0x20 || r == 0x21) throw new IOException("in use");
            _log.Warn($"recycle bin refused ({r:X}), using the Removed files folder");
            // The shell may have removed the item even while reporting a problem; then there is
            // nothing left to move.
            if (!File.Exists(fullPath) && !Directory.Exists(fullPath)) return; // already gone
        }

        _fallback.Recycle(fullPath);
    }

    private static bool UsesRecycleBin(string path)
    {
        // Removable, network and unknown drives, or a root that cannot be read, all go to the
        // fallback folder.
        try { return new DriveInfo(Path.GetPathRoot(path)!).DriveType == DriveType.Fixed; }
        catch { return false; }
    }

    /// <summary>Bytes in what will be deleted, capped just above the limit so it stays quick for big trees.</summary>
    private static long SizeOf(string path)
    {
        try
        {
            // A plain file is measured directly; folders are walked below.
            if (File.Exists(path)) return new FileInfo(path).Length;
            long total = 0;
            foreach (var f in new DirectoryInfo(path).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }))
            {
                total += f.Length;
                // Stops once past the cap, since the exact size no longer matters.
                if (total > MaxForRecycleBin) break;
            }
            return total;
        }
        catch { return long.MaxValue; }
    }
}
