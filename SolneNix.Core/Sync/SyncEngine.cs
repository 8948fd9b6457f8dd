using SolneNix.Core.Api;
using SolneNix.Core.Util;

namespace SolneNix.Core.Sync;

/// <summary>
/// Two-way sync of the local root with the Drive, one pass at a time: the Drive's changes come down
/// first, then what changed on this PC goes up. Nothing is ever deleted outright here: what the
/// Drive trashed goes to the recycle bin.
/// </summary>
public sealed class SyncEngine
{
    private const string Mime = "application/octet-stream";
    /// <summary>Downloads in progress are written under this prefix, never under the real name.</summary>
    private const string TempPrefix = ".solnenix-";
    private static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;

    private readonly StateStore _store;
    private readonly IRecycleBin _bin;
    private readonly ILog _log;
    private readonly string _root;
    private Dictionary<string, Problem> _errors = new(Names);
    private Dictionary<string, Problem> _old = new(Names);
    private readonly HashSet<string> _tried = new(Names);
    private Dictionary<string, FileSystemInfo> _local = new(Names);

    /// <summary>A failed item, or a notice, by path. A virus keeps the file's size and time, so it isn't tried again until the file changes.</summary>
    private sealed record Problem(SyncError Error, bool Virus = false, long Size = 0, long Write = 0);

    public SyncEngine(IDriveApi api, StateStore store, IRecycleBin bin, SyncOptions options)
    {
        Api = api;
        _store = store;
        _bin = bin;
        Options = options;
        _log = options.Log;
        _root = Path.GetFullPath(options.Root).TrimEnd(Path.DirectorySeparatorChar);
        State = store.Load();
    }

    public IDriveApi Api { get; }
    public SyncOptions Options { get; }
    public SyncState State { get; }
    /// <summary>What didn't sync in the last pass, and the notices about it.</summary>
    public IReadOnlyList<SyncError> Errors => _errors.Values.Select(p => p.Error).ToList();
    /// <summary>Failed items that the next pass tries again.</summary>
    public int Pending => _errors.Values.Count(p => !p.Error.IsNotice && !p.Virus);

    /// <summary>
    /// One pass. A failure of one item is listed in Errors and the pass goes on; a Global
    /// ApiException ends the pass and is thrown, and Errors stay as they were before it.
    /// </summary>
    public async Task<SyncPhase> SyncAsync(CancellationToken ct)
    {
        // A missing folder is never read as "everything was deleted".
        if (!Directory.Exists(_root)) return SyncPhase.FolderMissing;
        _old = _errors;
        _errors = new(Names);
        _tried.Clear();
        try
        {
            await PullAsync(ct);
            await PushAsync(ct);
        }
        catch (ApiException e) when (e.Global) { _errors = _old; throw; }
        // A notice stays until its item is synced again or is gone.
        foreach (var p in _old)
            if (p.Value.Error.IsNotice && !_errors.ContainsKey(p.Key) && !_tried.Contains(p.Key) && Exists(Full(p.Key)))
                _errors[p.Key] = p.Value;
        return SyncPhase.Idle;
    }

    // ---- Drive to PC ---------------------------------------------------------

    private async Task PullAsync(CancellationToken ct)
    {
        var cursor = State.Cursor;
        HashSet<string>? listed = null;
        // After a failed item the saved cursor stays where it was, so its change comes again.
        var hold = false;
        while (true)
        {
            var page = await Api.GetChangesAsync(cursor, ct);
            // The cursor is no longer valid: start again with a full listing.
            if (page.Reset && cursor != null) { cursor = null; continue; }
            if (page.Start) listed = new HashSet<string>();
            foreach (var e in ParentsFirst(page.Items))
            {
                listed?.Add(e.Id);
                var rel = Place(e);
                if (!await TryAsync(rel, () => ApplyAsync(e, rel, ct))) hold = true;
            }
            cursor = page.Cursor;
            if (!hold) State.Cursor = cursor;
            Save();
            if (!page.More) break;
        }
        // Items the full listing didn't hold are forgotten; their local copies stay and go up as new.
        if (listed == null) return;
        foreach (var id in State.Items.Keys.Where(id => !listed.Contains(id)).ToList()) State.Items.Remove(id);
        Save();
    }

    /// <summary>A folder that comes in the same page is applied before what it holds.</summary>
    private static IEnumerable<ChangeEntry> ParentsFirst(List<ChangeEntry> items)
    {
        var left = items.ToList();
        while (left.Count > 0)
        {
            var ready = left.Where(e => !left.Any(p => p.IsFolder && p.Id == e.ParentId)).ToList();
            if (ready.Count == 0) ready = left.ToList();
            foreach (var e in ready) { left.Remove(e); yield return e; }
        }
    }

    /// <summary>Under its parent when that is a known folder; else (a drive root, a shared root) at the top.</summary>
    private string Place(ChangeEntry e) =>
        Path.Combine(e.ParentId != null && State.Items.TryGetValue(e.ParentId, out var p) && p.IsFolder ? p.Path : "", e.Name);

    private async Task ApplyAsync(ChangeEntry e, string rel, CancellationToken ct)
    {
        State.Items.TryGetValue(e.Id, out var known);
        if (e.Trashed || e.Deleted)
        {
            if (known == null) return;
            if (Exists(Full(known.Path))) _bin.Recycle(Full(known.Path));
            Forget(known);
            return;
        }
        // A rename or move; a folder's contents follow it.
        if (known != null && known.Path != rel && Move(known.Path, rel)) Repath(known.Path, rel);
        if (e.IsFolder)
        {
            if (known != null) return;
            Directory.CreateDirectory(Full(rel));
            State.Items[e.Id] = new SyncItem { Id = e.Id, Path = rel, IsFolder = true };
            return;
        }
        // Virtual items have no content to download.
        if (e.Virtual) return;
        if (known != null && known.Version == e.Version) { known.ReadOnly = e.ReadOnly; return; }
        rel = known?.Path ?? rel;
        var full = Full(rel);
        // The Drive's version never overwrites a change made here, nor a file the state doesn't know: this PC's goes up as a copy.
        if (File.Exists(full) && (known == null || Changed(known, new FileInfo(full))))
        {
            var copy = CopyName(full);
            File.Move(full, copy);
            Notice(rel, $"Changed on this PC and on the Drive: this PC's version is kept as {Path.GetFileName(copy)}.");
        }
        await DownloadAsync(e, rel, ct);
    }

    private async Task DownloadAsync(ChangeEntry e, string rel, CancellationToken ct)
    {
        var full = Full(rel);
        var dir = Path.GetDirectoryName(full)!;
        Directory.CreateDirectory(dir);
        var tmp = Path.Combine(dir, TempPrefix + e.Id + ".tmp");
        try
        {
            var url = await Api.GetDownloadUrlAsync(e.Id, ct);
            using (var f = File.Create(tmp)) await Api.DownloadAsync(url, f, ct);
            File.Move(tmp, full, overwrite: true);
        }
        finally
        {
            try { File.Delete(tmp); } catch { }
        }
        var fi = new FileInfo(full);
        State.Items[e.Id] = new SyncItem
        {
            Id = e.Id, Path = rel, Version = e.Version, Size = fi.Length,
            LocalWrite = fi.LastWriteTimeUtc.Ticks, ReadOnly = e.ReadOnly,
        };
    }

    // ---- PC to Drive ---------------------------------------------------------

    private async Task PushAsync(CancellationToken ct)
    {
        _local = Walk();
        // Folders, parents first: a known folder gone from its place that holds the same files
        // was renamed or moved; any other is new.
        foreach (var rel in _local.Where(l => l.Value is DirectoryInfo).Select(l => l.Key).OrderBy(r => r.Length).ToList())
        {
            var known = ByPath();
            if (known.ContainsKey(rel) || ParentOf(rel, known) is not { } parent) continue;
            var was = State.Items.Values.Where(k => k.IsFolder && !Here(k) && SameFiles(k.Path, rel))
                .OrderBy(k => Path.GetFileName(k.Path) == Path.GetFileName(rel) ? 0 : 1).FirstOrDefault();
            await TryAsync(rel, () => was != null ? RenameAsync(was, rel, ct) : CreateFolderAsync(rel, parent, ct));
        }

        // Files gone from their place, with a new file of the same size and time elsewhere: moved.
        var byPath = ByPath();
        foreach (var k in State.Items.Values.Where(k => !k.IsFolder && !Here(k)).ToList())
        {
            var to = _local.Where(l => l.Value is FileInfo f && !byPath.ContainsKey(l.Key) && f.Length == k.Size && f.LastWriteTimeUtc.Ticks == k.LocalWrite)
                .Select(l => l.Key).OrderBy(r => Path.GetFileName(r) == Path.GetFileName(k.Path) ? 0 : 1).FirstOrDefault();
            if (to == null || ParentOf(to, byPath) == null) continue;
            await TryAsync(to, () => RenameAsync(k, to, ct));
            byPath = ByPath();
        }

        // New and changed files.
        foreach (var l in _local.Where(l => l.Value is FileInfo).ToList())
        {
            var (rel, f) = (l.Key, (FileInfo)l.Value);
            byPath.TryGetValue(rel, out var k);
            if (k != null && (k.IsFolder || !Changed(k, f))) continue;
            if (k?.ReadOnly == true) { Notice(rel, "Read-only on the Drive: your change stays on this PC."); continue; }
            if (_old.TryGetValue(rel, out var p) && p.Virus && p.Size == f.Length && p.Write == f.LastWriteTimeUtc.Ticks) { _errors[rel] = p; continue; }
            var parent = k == null ? ParentOf(rel, byPath) : null;
            if (k != null || parent != null) await TryAsync(rel, () => UploadAsync(rel, f, k?.Id, parent, ct));
        }

        // What is gone from here goes to the Drive's trash; a folder's trash covers what it holds.
        foreach (var k in State.Items.Values.Where(k => !Here(k)).OrderBy(k => k.Path.Length).ToList())
        {
            if (!State.Items.ContainsKey(k.Id)) continue;
            await TryAsync(k.Path, async () => { await Api.TrashAsync(k.Id, ct); Forget(k); Save(); });
        }
    }

    private Dictionary<string, FileSystemInfo> Walk()
    {
        var all = new Dictionary<string, FileSystemInfo>(Names);
        foreach (var i in new DirectoryInfo(_root).EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
        {
            var rel = i.FullName.Substring(_root.Length + 1);
            // Left out: the root's own desktop.ini (FolderLook writes it) and downloads in progress.
            if (Names.Equals(rel, "desktop.ini") || i.Name.StartsWith(TempPrefix, StringComparison.Ordinal)) continue;
            all[rel] = i;
        }
        return all;
    }

    private bool Here(SyncItem k) => _local.TryGetValue(k.Path, out var l) && (l is DirectoryInfo) == k.IsFolder;

    private bool SameFiles(string was, string now)
    {
        // Files moved in at the same time don't count against it; an empty folder matches an empty one.
        var before = State.Items.Values.Where(i => !i.IsFolder && Under(i.Path, was)).Select(i => i.Path.Substring(was.Length)).ToList();
        var after = new HashSet<string>(_local.Where(l => l.Value is FileInfo && Under(l.Key, now)).Select(l => l.Key.Substring(now.Length)), Names);
        return before.Count > 0 ? after.IsSupersetOf(before) : after.Count == 0;
    }

    /// <summary>Where a new item at rel goes on the Drive; null while its folder isn't on the Drive yet.</summary>
    private static ParentRef? ParentOf(string rel, Dictionary<string, SyncItem> byPath)
    {
        var dir = Path.GetDirectoryName(rel);
        if (string.IsNullOrEmpty(dir)) return ParentRef.MyDriveRoot;
        return byPath.TryGetValue(dir!, out var p) && p.IsFolder ? ParentRef.Folder(p.Id) : null;
    }

    private async Task CreateFolderAsync(string rel, ParentRef parent, CancellationToken ct)
    {
        var v = await Api.CreateFolderAsync(parent, Path.GetFileName(rel), ct);
        State.Items[v.Id] = new SyncItem { Id = v.Id, Path = rel, IsFolder = true, Version = v.Version };
        Save();
    }

    /// <summary>The same item under a new name or in a new place: the server id stays.</summary>
    private async Task RenameAsync(SyncItem k, string to, CancellationToken ct)
    {
        var name = Path.GetFileName(to);
        var moved = !Names.Equals(Path.GetDirectoryName(to), Path.GetDirectoryName(k.Path));
        await Api.UpdateItemAsync(k.Id, name == Path.GetFileName(k.Path) ? null : name, moved ? ParentOf(to, ByPath()) : null, ct);
        Repath(k.Path, to);
        Save();
    }

    private async Task UploadAsync(string rel, FileInfo f, string? replaceId, ParentRef? parent, CancellationToken ct)
    {
        using var file = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Taken before reading, so a change made during the upload goes up on the next pass.
        f.Refresh();
        var (size, write) = (file.Length, f.LastWriteTimeUtc.Ticks);
        var start = await Api.UploadStartAsync(parent, replaceId, f.Name, size, Mime, ct);
        try
        {
            ItemView v;
            if (start.Url != null)
            {
                var data = new byte[size];
                await Api.PutToStorageAsync(start.Url, data, 0, ReadFull(file, data), ct);
                v = await Api.UploadCompleteAsync(start.UploadId, null, ct);
            }
            else
            {
                var count = start.Parts ?? 0;
                var urls = await Api.UploadPartUrlsAsync(start.UploadId, Enumerable.Range(1, count).ToList(), ct);
                var buf = new byte[start.PartSize ?? 0];
                var done = new List<PartDone>();
                for (var n = 1; n <= count; n++)
                    done.Add(new PartDone(n, await Api.PutToStorageAsync(urls[n], buf, 0, ReadFull(file, buf), ct)));
                v = await Api.UploadCompleteAsync(start.UploadId, done, ct);
            }
            State.Items[v.Id] = new SyncItem { Id = v.Id, Path = rel, Version = v.Version, Size = size, LocalWrite = write };
            Save();
        }
        catch
        {
            try { await Api.UploadAbortAsync(start.UploadId, CancellationToken.None); } catch { }
            throw;
        }
    }

    private static int ReadFull(Stream s, byte[] buf)
    {
        var n = 0;
        for (int r; n < buf.Length && (r = s.Read(buf, n, buf.Length - n)) > 0;) n += r;
        return n;
    }

    // ---- Shared ---------------------------------------------------------------

    /// <summary>Runs one item's work. Its failure is listed and the pass goes on; false when it failed.</summary>
    private async Task<bool> TryAsync(string rel, Func<Task> work)
    {
        _tried.Add(rel);
        try
        {
            await work();
            return true;
        }
        catch (ApiException e) when (!e.Global)
        {
            _log.Warn($"{rel}: {e.Message}");
            var f = new FileInfo(Full(rel));
            _errors[rel] = e.Virus
                ? new Problem(new SyncError(rel, "A virus was found in this file. It isn't synced until it changes.", Now, false),
                    true, f.Exists ? f.Length : 0, f.Exists ? f.LastWriteTimeUtc.Ticks : 0)
                : new Problem(new SyncError(rel, $"The Drive refused it ({e.Code}). It is tried again later.", Now, false));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warn($"{rel}: {e.Message}");
            _errors[rel] = new Problem(new SyncError(rel, "In use or not readable: " + e.Message + " It is tried again later.", Now, false));
        }
        return false;
    }

    private void Notice(string rel, string message) => _errors[rel] = new Problem(new SyncError(rel, message, Now, true));

    private DateTime Now => Options.Clock.UtcNow;

    private string Full(string rel) => Path.Combine(_root, rel);

    private static bool Exists(string full) => File.Exists(full) || Directory.Exists(full);

    private static bool Under(string path, string folder) =>
        path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private static bool Changed(SyncItem k, FileInfo f) => f.Length != k.Size || f.LastWriteTimeUtc.Ticks != k.LocalWrite;

    private Dictionary<string, SyncItem> ByPath()
    {
        var d = new Dictionary<string, SyncItem>(Names);
        foreach (var i in State.Items.Values) d[i.Path] = i;
        return d;
    }

    /// <summary>Moves a local file or folder; false when it is gone or the new place is taken.</summary>
    private bool Move(string from, string to)
    {
        var (src, dst) = (Full(from), Full(to));
        if (!Exists(src) || Exists(dst)) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        if (Directory.Exists(src)) Directory.Move(src, dst);
        else File.Move(src, dst);
        return true;
    }

    /// <summary>The item at from, and all it holds, now stand at to.</summary>
    private void Repath(string from, string to)
    {
        foreach (var i in State.Items.Values)
            if (Names.Equals(i.Path, from)) i.Path = to;
            else if (Under(i.Path, from)) i.Path = to + i.Path.Substring(from.Length);
    }

    private void Forget(SyncItem k)
    {
        foreach (var i in State.Items.Values.Where(i => i == k || Under(i.Path, k.Path)).ToList()) State.Items.Remove(i.Id);
    }

    private string CopyName(string full)
    {
        var (dir, stem, ext) = (Path.GetDirectoryName(full)!, Path.GetFileNameWithoutExtension(full), Path.GetExtension(full));
        var copy = Path.Combine(dir, $"{stem} ({Options.MachineName}'s copy){ext}");
        for (var i = 2; Exists(copy); i++) copy = Path.Combine(dir, $"{stem} ({Options.MachineName}'s copy {i}){ext}");
        return copy;
    }

    private void Save() => _store.Save(State);
}
