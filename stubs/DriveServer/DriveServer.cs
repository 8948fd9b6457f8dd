// STAND-IN, not the real service: the drive web service (galrodex.com) that DriveApiClient talks to,
// which these machines can't reach. A small in-memory server on HttpListener, started in-process by
// the tests and as `mono DriveServer.exe PORT` by stubs/start.sh. It serves the calls DriveApiClient
// makes: the desktop sign-in, the changes log, folders, renames and moves, trash, uploads whole or in
// parts, storage, the device's session; and, in place of the sign-in service, a plain page
// (/app/desktop) where a code is allowed or denied for a user name. POST /stub/desktop?user=U&off=1
// turns that user's desktop access off (off=0 on again).
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;
using SolneNix.Core.Api;

namespace SolneNix.Stubs;

public sealed class DriveServer : IDisposable
{
    private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
    private static readonly JsonSerializerOptions J = new(JsonSerializerDefaults.Web);

    /// <summary>Files larger than this go up in parts of this size.</summary>
    public long PartSize { get; set; } = 8 * 1024 * 1024;
    /// <summary>At most this many items in one page of changes.</summary>
    public int PageSize { get; set; } = 200;
    public int Interval { get; set; } = 2;
    public int ExpiresIn { get; set; } = 600;
    public string Url { get; private set; } = "";

    private readonly HttpListener _http = new();
    private readonly object _lock = new();
    private readonly Dictionary<string, Session> _tokens = new();
    private readonly Dictionary<string, Code> _codes = new();
    private readonly HashSet<string> _off = new();
    private readonly Dictionary<string, Item> _items = new();
    private readonly List<KeyValuePair<long, string>> _log = new();
    private readonly Dictionary<string, Upload> _uploads = new();
    private readonly Dictionary<string, byte[]> _blobs = new();
    private long _seq;
    private int _ids;

    private sealed class Session { public string User = "", Device = "", DeviceId = ""; public long Since; public bool Ended; }
    private sealed class Code { public string UserCode = "", Device = ""; public DateTime Expires; public string? User, Denied; }
    private sealed class Item { public string Id = "", User = "", Name = "", Space = "me", Version = "1"; public string? ParentId, Blob; public bool IsFolder, Trashed; public long Size, Modified; }
    private sealed class Upload { public string User = "", Name = "", Space = "me"; public long Size; public string? ReplaceId, ParentId; public int Parts; }
    private sealed class Fail : Exception
    {
        public readonly int Status;
        public Fail(int status, string code) : base(code) => Status = status;
    }

    public static void Main(string[] args)
    {
        var server = new DriveServer();
        server.Start(args.Length > 0 ? int.Parse(args[0]) : 0);
        Console.WriteLine("drive service stand-in at " + server.Url);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start(int port = 0)
    {
        if (port == 0)
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
        }
        Url = "http://127.0.0.1:" + port;
        _http.Prefixes.Add(Url + "/");
        _http.Start();
        Task.Run(async () =>
        {
            while (_http.IsListening)
                try { var c = await _http.GetContextAsync(); _ = Task.Run(() => Handle(c)); } catch { }
        });
    }

    public void Dispose()
    {
        try { _http.Stop(); _http.Close(); } catch { }
    }

    private void Handle(HttpListenerContext c)
    {
        var res = c.Response;
        object result;
        try
        {
            using var body = new MemoryStream();
            c.Request.InputStream.CopyTo(body);
            lock (_lock) result = Route(c.Request, body.ToArray(), res);
        }
        catch (Exception e)
        {
            res.StatusCode = e is Fail f ? f.Status : 400;
            result = new { error = new { code = e is Fail ? e.Message : "bad_request" } };
        }
        var bytes = result as byte[] ?? (result is string html ? Encoding.UTF8.GetBytes(html) : JsonSerializer.SerializeToUtf8Bytes(result, J));
        res.ContentType = result is byte[] ? "application/octet-stream" : result is string ? "text/html; charset=utf-8" : "application/json";
        try { res.ContentLength64 = bytes.Length; res.OutputStream.Write(bytes, 0, bytes.Length); res.Close(); } catch { }
    }

    private object Route(HttpListenerRequest req, byte[] body, HttpListenerResponse res)
    {
        var (m, path, q) = (req.HttpMethod, req.Url!.AbsolutePath, req.QueryString);
        if (path.StartsWith("/storage/")) return Storage(m, path.Substring(9), body, res);
        if (path == "/app/desktop") return m == "POST" ? Decide(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body))) : Page(q["code"]);
        if (path == "/stub/desktop")
        {
            if (q["off"] == "1") _off.Add(q["user"] ?? ""); else _off.Remove(q["user"] ?? "");
            return new { };
        }
        var json = body.Length == 0 ? new JsonObject() : JsonNode.Parse(body)!.AsObject();
        if (path == "/app/api/public/desktop/start") return StartSignIn(Str(json, "device") ?? "");
        if (path == "/app/api/public/desktop/poll") return Poll(Str(json, "pollToken") ?? "");
        var seg = path.Split('/').Skip(3).Select(Uri.UnescapeDataString).ToArray();
        if (!path.StartsWith("/app/api/drive/") || seg.Length < 2) throw new Fail(404, "not_found");
        var user = Auth(req);
        var (id, last) = (seg.Length > 2 ? seg[2] : seg[1], seg[seg.Length - 1]);
        switch (seg[1])
        {
            case "changes": return Changes(user.User, q["cursor"]);
            case "folders":
                var folder = Add(user.User, Str(json, "name")!, json);
                folder.IsFolder = true;
                return Touch(folder);
            case "items" when m == "PATCH":
                var item = ItemOf(user.User, id);
                if (json.ContainsKey("name")) item.Name = Str(json, "name")!;
                if (json.ContainsKey("parentId")) (item.ParentId, item.Space) = ParentOf(user.User, json);
                return Touch(item);
            case "items" when last == "trash": Trash(ItemOf(user.User, id)); return new { };
            case "items" when last == "url": return new { url = Url + "/storage/" + ItemOf(user.User, id).Blob };
            case "upload" when id == "start": return StartUpload(user.User, json);
            case "upload" when last == "parts":
                UploadOf(user.User, id);
                return new { urls = json["numbers"]!.AsArray().ToDictionary(n => n!.ToString(), n => $"{Url}/storage/{id}-{n}") };
            case "upload" when last == "complete": return Complete(user.User, id, json);
            case "upload" when last == "abort": UploadOf(user.User, id); Drop(id); return new { };
            case "desktop" when id == "me": return new { user = user.User, device = new { id = user.DeviceId, name = user.Device, since = user.Since }, hipaa = false };
            case "desktop" when id == "signout": user.Ended = true; return new { };
        }
        throw new Fail(404, "not_found");
    }

    // ---- Sign-in -------------------------------------------------------------

    private object StartSignIn(string device)
    {
        var hex = Guid.NewGuid().ToString("N").ToUpperInvariant();
        var code = new Code { UserCode = hex.Substring(0, 4) + "-" + hex.Substring(4, 4), Device = device, Expires = DateTime.UtcNow.AddSeconds(ExpiresIn) };
        var poll = "poll_" + Guid.NewGuid().ToString("N");
        _codes[poll] = code;
        return new SignInStart
        {
            UserCode = code.UserCode, PollToken = poll, Interval = Interval, ExpiresIn = ExpiresIn,
            VerifyUrl = "https://galrodex.com/app/desktop?code=" + code.UserCode,
        };
    }

    private object Poll(string poll)
    {
        if (!_codes.TryGetValue(poll, out var c) || DateTime.UtcNow > c.Expires) return new SignInPoll { Status = "expired" };
        if (c.Denied != null) return new SignInPoll { Status = "denied", Reason = c.Denied };
        if (c.User == null) return new SignInPoll { Status = "pending" };
        if (_off.Contains(c.User)) return new SignInPoll { Status = "denied", Reason = "desktop_off" };
        _codes.Remove(poll);
        var s = new Session { User = c.User, Device = c.Device, DeviceId = "dev" + ++_ids, Since = Now() };
        var token = "dod_" + Guid.NewGuid().ToString("N");
        _tokens[token] = s;
        return new SignInPoll { Status = "approved", Token = token, User = s.User, DeviceId = s.DeviceId };
    }

    private static string Page(string? code) =>
        "<!doctype html><title>Sign in (stand-in)</title><h1>Allow SolneNix on a PC?</h1><form method=post>"
        + $"<p>Code <input name=code value=\"{HttpUtility.HtmlAttributeEncode(code ?? "")}\"></p>"
        + "<p>User <input name=user value=\"me@example.com\"></p>"
        + "<button name=action value=allow>Allow</button> <button name=action value=deny>Deny</button></form>";

    private string Decide(NameValueCollection form)
    {
        var code = _codes.Values.FirstOrDefault(c => string.Equals(c.UserCode, form["code"]?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new Fail(404, "not_found");
        if (form["action"] == "deny") code.Denied = "denied";
        else code.User = form["user"]?.Trim() ?? "";
        return "<!doctype html><p>" + (code.Denied != null ? "Denied." : "Allowed. You can go back to SolneNix.") + "</p>";
    }

    private Session Auth(HttpListenerRequest req)
    {
        var h = req.Headers["Authorization"] ?? "";
        if (!h.StartsWith("Bearer ") || !_tokens.TryGetValue(h.Substring(7), out var s) || s.Ended) throw new Fail(401, "unauthorized");
        if (_off.Contains(s.User)) throw new Fail(403, "desktop_off");
        return s;
    }

    // ---- Items and changes ---------------------------------------------------

    /// <summary>
    /// No cursor: a full listing of the live items, parents first ("L" cursors while it pages). After
    /// it, the log from where the listing began ("C" cursors). Any other cursor asks for a reset.
    /// </summary>
    private ChangesPage Changes(string user, string? cursor)
    {
        var page = new ChangesPage();
        var listing = Regex.Match(cursor ?? "L" + _seq + ".0", @"^L(\d+)\.(\d+)$");
        if (listing.Success)
        {
            var (seq, from) = (long.Parse(listing.Groups[1].Value), int.Parse(listing.Groups[2].Value));
            var live = _items.Values.Where(i => i.User == user && !i.Trashed).OrderBy(Depth).ThenBy(i => i.Id, StringComparer.Ordinal).ToList();
            page.Start = from == 0;
            page.Items = live.Skip(from).Take(PageSize).Select(Entry).ToList();
            page.More = from + PageSize < live.Count;
            page.Cursor = page.More ? $"L{seq}.{from + PageSize}" : "C" + seq;
            return page;
        }
        var log = Regex.Match(cursor!, @"^C(\d+)$");
        if (!log.Success || long.Parse(log.Groups[1].Value) > _seq) return new ChangesPage { Reset = true };
        var after = long.Parse(log.Groups[1].Value);
        var changed = _log.Where(e => e.Key > after && _items[e.Value].User == user)
            .GroupBy(e => e.Value).Select(g => g.Last()).OrderBy(e => e.Key).ToList();
        var taken = changed.Take(PageSize).ToList();
        page.Items = taken.Select(e => Entry(_items[e.Value])).ToList();
        page.More = changed.Count > PageSize;
        page.Cursor = "C" + (page.More ? taken.Last().Key : _seq);
        return page;
    }

    private int Depth(Item i) => i.ParentId != null && _items.TryGetValue(i.ParentId, out var p) ? 1 + Depth(p) : 0;

    private static ChangeEntry Entry(Item i) => new()
    {
        Id = i.Id, ParentId = i.ParentId, Name = i.Name, IsFolder = i.IsFolder, Size = i.Size,
        Version = i.Version, Modified = i.Modified, Trashed = i.Trashed, Space = i.Space,
    };

    private Item ItemOf(string user, string? id) =>
        id != null && _items.TryGetValue(id, out var i) && i.User == user && !i.Trashed ? i : throw new Fail(404, "not_found");

    /// <summary>The parentId and space of a request: a live folder of this user, or a drive root.</summary>
    private (string?, string) ParentOf(string user, JsonObject json)
    {
        var id = Str(json, "parentId");
        if (id == null) return (null, Str(json, "space") ?? "me");
        var p = ItemOf(user, id);
        return p.IsFolder ? (id, p.Space) : throw new Fail(404, "not_found");
    }

    private Item Add(string user, string name, JsonObject where)
    {
        var i = new Item { Id = "i" + ++_ids, User = user, Name = name };
        (i.ParentId, i.Space) = ParentOf(user, where);
        _items[i.Id] = i;
        return i;
    }

    /// <summary>Logs a change of the item and answers with it, as ItemView.</summary>
    private ItemView Touch(Item i)
    {
        i.Modified = Now();
        _log.Add(new(++_seq, i.Id));
        return new ItemView
        {
            Id = i.Id, Kind = i.IsFolder ? "folder" : "file", Name = i.Name, Size = i.Size, Version = i.Version,
            ParentId = i.ParentId, Space = i.Space, UpdatedAt = i.Modified, Scan = "clean",
        };
    }

    private void Trash(Item i)
    {
        i.Trashed = true;
        Touch(i);
        foreach (var c in _items.Values.Where(c => c.ParentId == i.Id && !c.Trashed).ToList()) Trash(c);
    }

    // ---- Uploads and storage -------------------------------------------------

    private UploadStart StartUpload(string user, JsonObject json)
    {
        var up = new Upload { User = user, Name = Str(json, "name")!, Size = json["size"]!.GetValue<long>(), ReplaceId = Str(json, "replaceId") };
        if (up.ReplaceId != null) ItemOf(user, up.ReplaceId);
        else (up.ParentId, up.Space) = ParentOf(user, json);
        up.Parts = up.Size <= PartSize ? 0 : (int)((up.Size + PartSize - 1) / PartSize);
        var id = "up" + ++_ids;
        _uploads[id] = up;
        return up.Parts == 0
            ? new UploadStart { UploadId = id, Url = $"{Url}/storage/{id}-1" }
            : new UploadStart { UploadId = id, PartSize = PartSize, Parts = up.Parts };
    }

    private Upload UploadOf(string user, string id) =>
        _uploads.TryGetValue(id, out var u) && u.User == user ? u : throw new Fail(404, "not_found");

    /// <summary>Joins the parts, checking each one's ETag, into a new item or a new version of replaceId.</summary>
    private ItemView Complete(string user, string id, JsonObject json)
    {
        var up = UploadOf(user, id);
        using var data = new MemoryStream();
        try
        {
            if (up.Parts == 0) { var whole = Blob(id + "-1"); data.Write(whole, 0, whole.Length); }
            else
            {
                var parts = json["parts"]?.AsArray() ?? new JsonArray();
                for (var n = 1; n <= up.Parts; n++)
                {
                    var b = Blob($"{id}-{n}");
                    var done = parts.FirstOrDefault(p => p!["n"]!.GetValue<int>() == n);
                    if (done == null || Str(done.AsObject(), "etag") != ETag(b)) throw new Fail(400, "part_mismatch");
                    data.Write(b, 0, b.Length);
                }
            }
        }
        finally { Drop(id); }
        var bytes = data.ToArray();
        if (bytes.Length != up.Size) throw new Fail(400, "size_mismatch");
        if (Encoding.ASCII.GetString(bytes).Contains(Eicar)) throw new Fail(422, "virus_found");
        var item = up.ReplaceId != null ? ItemOf(user, up.ReplaceId) : Add(user, up.Name, new JsonObject { ["parentId"] = up.ParentId, ["space"] = up.Space });
        if (up.ReplaceId != null) item.Version = (int.Parse(item.Version) + 1).ToString();
        item.Blob = "b" + ++_ids;
        _blobs[item.Blob] = bytes;
        item.Size = bytes.Length;
        return Touch(item);
    }

    private byte[] Blob(string key) => _blobs.TryGetValue(key, out var b) ? b : throw new Fail(400, "part_missing");

    private void Drop(string uploadId)
    {
        _uploads.Remove(uploadId);
        foreach (var k in _blobs.Keys.Where(k => k.StartsWith(uploadId + "-")).ToList()) _blobs.Remove(k);
    }

    /// <summary>Storage, outside /app/api and with no token: PUT keeps the bytes and answers an ETag, GET gives them back.</summary>
    private object Storage(string method, string key, byte[] body, HttpListenerResponse res)
    {
        if (method != "PUT") return _blobs.TryGetValue(key, out var b) ? b : throw new Fail(404, "not_found");
        _blobs[key] = body;
        res.AddHeader("ETag", ETag(body));
        return Array.Empty<byte>();
    }

    private static string ETag(byte[] b)
    {
        using var md5 = MD5.Create();
        return "\"" + BitConverter.ToString(md5.ComputeHash(b)).Replace("-", "").ToLowerInvariant() + "\"";
    }

    private static string? Str(JsonObject json, string key) => json[key]?.GetValue<string>();

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
