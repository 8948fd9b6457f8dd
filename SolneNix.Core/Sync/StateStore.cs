using System.Text.Json;

namespace SolneNix.Core.Sync;

/// <summary>What the sync knows of the last time each item was in step with the Drive.</summary>
public sealed class SyncState
{
    public string? User { get; set; }
    /// <summary>Where the Drive's changes feed was last read up to; null asks for a full listing.</summary>
    public string? Cursor { get; set; }
    /// <summary>Synced items by server id.</summary>
    public Dictionary<string, SyncItem> Items { get; set; } = new();
}

public sealed class SyncItem
{
    public string Id { get; set; } = "";
    /// <summary>Relative to the sync root.</summary>
    public string Path { get; set; } = "";
    public bool IsFolder { get; set; }
    public string? Version { get; set; }
    public long Size { get; set; }
    public bool ReadOnly { get; set; }
    /// <summary>The local last-write time (UTC ticks) the file was synced at.</summary>
    public long LocalWrite { get; set; }
}

/// <summary>Keeps the sync state in one JSON file.</summary>
public sealed class StateStore
{
    private static readonly JsonSerializerOptions J = new(JsonSerializerDefaults.Web);
    private readonly string _file;

    public StateStore(string file) => _file = file;

    /// <summary>A missing or unreadable file gives an empty state.</summary>
    public SyncState Load()
    {
        try { if (File.Exists(_file)) return JsonSerializer.Deserialize<SyncState>(File.ReadAllText(_file), J) ?? new(); }
        catch { }
        return new();
    }

    /// <summary>Written to a temp file and moved over, so a crash never leaves half a state.</summary>
    public void Save(SyncState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        var tmp = _file + ".new";
        File.WriteAllText(tmp, JsonSerializer.Serialize(state, J));
        File.Move(tmp, _file, overwrite: true);
    }

    public void Delete()
    {
        try { File.Delete(_file); } catch { }
    }
}
