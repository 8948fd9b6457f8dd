using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using SolneNix.Core.Util;

namespace SolneNix.App;

// Shows the sync folder as a drive letter in File Explorer (M: if it is free), mapped with SUBST,
// with our own label and icon. Every path the programs use stays the real folder under your profile.
internal static class DriveLetter
{
    private const string Preferred = "M";
    private const string LabelKeyBase = @"Software\Classes\Applications\Explorer.exe\Drives";

    /// <summary>
    /// Returns the letter now mapped to the folder, or null if none could be mapped. Failures are
    /// logged, never thrown.
    /// </summary>
    public static string? Ensure(string folder, string? remembered, ILog log)
    {
        try
        {
            // 1. Already mapped by us? Just refresh the label and carry on.
            var mine = MappedTo(folder);
            if (mine != null) { SetLabel(mine); return mine; }

            // 2. Try the letter we used last time, then M:, then the rest of the alphabet.
            var used = UsedLetters();
            var candidates = new List<string>();
            // Only the first character is used, uppercased, so a remembered "m:" gives "M".
            if (!string.IsNullOrEmpty(remembered)) candidates.Add(remembered[..1].ToUpperInvariant());
            candidates.Add(Preferred);
            for (var c = 'N'; c <= 'Z'; c++) candidates.Add(c.ToString());
            // Try order is remembered, M, N..Z, then L down to D. A to C are never tried, and
            // Distinct drops a remembered letter that repeats later.
            for (var c = 'L'; c >= 'D'; c--) candidates.Add(c.ToString());

            foreach (var letter in candidates.Distinct())
            {
                if (used.Contains(letter[0])) continue;
                // If subst fails for one letter, the next letter is tried.
                if (!Subst($"{letter}:", folder)) continue;
                // The mapping counts only after reading the target back and matching it with the
                // folder.
                if (string.Equals(Target(letter), folder, StringComparison.OrdinalIgnoreCase))
                {
                    log.Info($"drive {letter}: mapped");
                    SetLabel(letter);
                    return letter;
                }
            }
            log.Warn("no free drive letter for the sync folder");
            return null;
        }
        catch (Exception ex) { log.Error("drive letter", ex); return null; }
    }

    public static void Remove(string folder, ILog log)
    {
        try
        {
            for (var c = 'A'; c <= 'Z'; c++)
            {
                var letter = c.ToString();
                // Every letter pointing at the folder is removed, not just the first one found.
                if (!string.Equals(Target(letter), folder, StringComparison.OrdinalIgnoreCase)) continue;
                Subst($"{letter}:", "/D");
                RemoveLabel(letter);
                log.Info($"drive {letter}: removed");
            }
        }
        catch (Exception ex) { log.Error("removing drive letter", ex); }
    }

    private static string? MappedTo(string folder)
    {
        for (var c = 'A'; c <= 'Z'; c++)
            if (string.Equals(Target(c.ToString()), folder, StringComparison.OrdinalIgnoreCase))
                return c.ToString();
        return null;
    }

    // "M:" -> the path it's mapped to, or null.
    private static string? Target(string letter)
    {
        var sb = new StringBuilder(1024);
        // A zero return means the letter has no DOS device mapping.
        if (Native.QueryDosDevice(letter + ":", sb, (uint)sb.Capacity) == 0) return null;
        var s = sb.ToString();
        // Only targets starting with "\??\" count. The prefix and trailing backslash are stripped,
        // so "\??\C:\Users\x\Drive\" matches "C:\Users\x\Drive".
        return s.StartsWith(@"\??\", StringComparison.Ordinal) ? s[4..].TrimEnd('\\') : null;
    }

    private static HashSet<char> UsedLetters()
    {
        // A, B and C are always treated as taken.
        var used = new HashSet<char> { 'A', 'B', 'C' };
        var mask = Native.GetLogicalDrives();
        for (var i = 0; i < 26; i++) if ((mask & (1 << i)) != 0) used.Add((char)('A' + i));
        try { foreach (var d in DriveInfo.GetDrives()) used.Add(char.ToUpperInvariant(d.Name[0])); } catch { }
        try
        {
            using var net = Registry.CurrentUser.OpenSubKey(@"Network");
            // One-letter subkeys under Network are remembered network mappings. They are reserved
            // even while disconnected.
            if (net != null) foreach (var k in net.GetSubKeyNames()) if (k.Length == 1) used.Add(char.ToUpperInvariant(k[0]));
        }
        catch { }
        // Any letter that already has a DOS mapping counts as used too.
        for (var c = 'A'; c <= 'Z'; c++) if (Target(c.ToString()) != null) used.Add(c);
        return used;
    }

    private static bool Subst(string letter, string target)
    {
        var p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "subst.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            ArgumentList = { letter, target }
        })!;
        try
        {
            // Waits at most 15 s. A subst that is still running counts as a failure.
            p.WaitForExit(15000);
            return p.HasExited && p.ExitCode == 0;
        }
        finally { p.Dispose(); }
    }

    private static void SetLabel(string letter)
    {
        try
        {
            // The label and icon are per letter under HKCU, so only the current user sees them.
            using var label = Registry.CurrentUser.CreateSubKey($@"{LabelKeyBase}\{letter}\DefaultLabel")!;
            label.SetValue("", AppInfo.Name);
            using var icon = Registry.CurrentUser.CreateSubKey($@"{LabelKeyBase}\{letter}\DefaultIcon")!;
            icon.SetValue("", $"\"{AppInfo.InstalledExe}\",0");
            // Tells the shell to refresh, so Explorer shows the new label without a restart.
            Native.SHChangeNotify(0x08000000, 0u, IntPtr.Zero, IntPtr.Zero);
        }
        catch { }
    }

    private static void RemoveLabel(string letter)
    {
        try { Registry.CurrentUser.DeleteSubKeyTree($@"{LabelKeyBase}\{letter}", false); } catch { }
        Native.SHChangeNotify(0x08000000, 0u, IntPtr.Zero, IntPtr.Zero);
    }
}
