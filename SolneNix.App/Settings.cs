using System.IO;
using System.Text.Json;

namespace SolneNix.App;

internal sealed class Settings
{
    public string? User { get; set; }          // who we signed in as
    public string? DeviceId { get; set; }
    public string? DriveLetter { get; set; }   // remembered so the letter stays the same
    public long SignedInAt { get; set; }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions J = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static Settings Load()
    {
        // A missing, unreadable or invalid file gives default settings instead of an error.
        try { if (File.Exists(AppInfo.SettingsFile)) return JsonSerializer.Deserialize<Settings>(File.ReadAllText(AppInfo.SettingsFile), J) ?? new(); }
        catch { }
        return new();
    }

    public void Save()
    {
        Directory.CreateDirectory(AppInfo.DataDir);
        // Written to a temp file and then moved over, so a crash never leaves a half-written
        // settings file.
        var tmp = AppInfo.SettingsFile + ".new";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, J));
        File.Move(tmp, AppInfo.SettingsFile, overwrite: true);
    }
}
