/*
 * Declares the Windows shell and kernel calls the app makes, plus one helper that writes a
 * shortcut file. CreateShortcut creates the shell's link object, sets its target, arguments,
 * description and icon through IShellLinkW, saves it to disk through IPersistFile, and releases
 * the object even when a step throws. The struct and interface layouts must match the native ones
 * field by field and slot by slot.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace SolneNix.App;

// The Windows calls: the shell's delete into the Recycle Bin, DOS device names for SUBST, the shell's
// refresh, and Start menu shortcuts through the shell's link object.
internal static class Native
{
    /// <summary>
    /// Fields are laid out in the native order and strings are passed as UTF-16. The shell reads
    /// pFrom as a list ended by two null characters, so a caller must append an extra '\0' to the
    /// path.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        /// <summary>
        /// Marshalled as a 4-byte Win32 BOOL, not a 1-byte bool.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHFileOperationW")]
    public static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    /// <summary>
    /// Returns the number of characters written, or 0 on failure; ucchMax must not exceed the
    /// builder's capacity.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "QueryDosDeviceW")]
    public static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, uint ucchMax);

    /// <summary>
    /// Returns a bitmask of the drives present: bit 0 is A: and bit 2 is C:, so 0b101 means A: and
    /// C: exist.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern uint GetLogicalDrives();

    [DllImport("shell32.dll")]
    public static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

    public static void CreateShortcut(string path, string target, string arguments, string description, string icon)
    {
        // The cast queries the COM object for IShellLinkW and fails if the object lacks it.
        var link = (IShellLinkW)new ShellLink();
        try
        {
            link.SetPath(target);
            link.SetArguments(arguments);
            link.SetDescription(description);
            // Index 0 takes the first icon in the icon file.
            link.SetIconLocation(icon, 0);
            ((IPersistFile)link).Save(path, true);
        }
        finally { Marshal.ReleaseComObject(link); }
    }

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink { }

    // Only the setters are called; the other slots keep the interface's order.
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath(StringBuilder file, int max, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idl);
        void SetIDList(IntPtr idl);
        void GetDescription(StringBuilder name, int max);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory(StringBuilder dir, int max);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments(StringBuilder args, int max);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out ushort hotkey);
        void SetHotkey(ushort hotkey);
        void GetShowCmd(out int cmd);
        void SetShowCmd(int cmd);
        void GetIconLocation(StringBuilder path, int max, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(IntPtr hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
