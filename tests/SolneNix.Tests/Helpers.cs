using System.Text;
using SolneNix.Core.Api;
using SolneNix.Core.Sync;
using SolneNix.Core.Util;
using SolneNix.Stubs;

namespace SolneNix.Tests;

/// <summary>The drive service stand-in on a free port, and DriveApiClients on it with no retry waits.</summary>
public sealed class Drive : IDisposable
{
    public readonly DriveServer Server = new() { PartSize = 64 * 1024, PageSize = 3, Interval = 0 };
    public readonly HttpClient Http = new();

    public Drive() => Server.Start();

    public DriveApiClient Client(string? token) =>
        new(Server.Url, Http, Http, () => token, "1.0.0") { Delay = (_, _) => Task.CompletedTask };

    public Task Post(string path, Dictionary<string, string>? form = null) =>
        Http.PostAsync(Server.Url + path, new FormUrlEncodedContent(form ?? new()));

    public Task Decide(string code, string user, string action = "allow") =>
        Post("/app/desktop", new() { ["code"] = code, ["user"] = user, ["action"] = action });

    /// <summary>Signs a PC in as the browser and the desktop app would, and gives its token.</summary>
    public async Task<string> SignInAsync(string user = "ann")
    {
        var api = Client(null);
        var start = await api.StartSignInAsync("PC", default);
        await Decide(start.UserCode, user);
        return (await api.PollSignInAsync(start.PollToken, default)).Token!;
    }

    /// <summary>The live items on the Drive, from a full listing.</summary>
    public static async Task<List<ChangeEntry>> ListAsync(IDriveApi api)
    {
        var all = new List<ChangeEntry>();
        string? cursor = null;
        ChangesPage page;
        do { page = await api.GetChangesAsync(cursor, default); all.AddRange(page.Items); cursor = page.Cursor; } while (page.More);
        return all;
    }

    public void Dispose() => Server.Dispose();
}

/// <summary>A PC with its own folder, state and recycle bin, syncing through SyncEngine.</summary>
public sealed class Pc
{
    public readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pc-" + Guid.NewGuid().ToString("N"))).FullName;
    public readonly SyncEngine Engine;
    public readonly List<string> Log = new();

    public Pc(IDriveApi api, string name = "PC1")
    {
        Directory.CreateDirectory(Root);
        Engine = new SyncEngine(api, new StateStore(Path.Combine(Dir, "state", "state.json")), new FolderRecycleBin(Bin),
            new SyncOptions { Root = Root, MachineName = name, Log = new ListLog(Log) });
    }

    public string Root => Path.Combine(Dir, "root");
    public string Bin => Path.Combine(Dir, "bin");
    public string this[string rel] => Path.Combine(Root, rel);

    public void Write(string rel, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(this[rel])!);
        File.WriteAllText(this[rel], text);
    }

    public string Read(string rel) => File.ReadAllText(this[rel]);

    public Task<SyncPhase> SyncAsync() => Engine.SyncAsync(default);

    internal sealed class ListLog(List<string> lines) : ILog
    {
        public void Info(string msg) { lock (lines) lines.Add(msg); }
        public void Warn(string msg) { lock (lines) lines.Add(msg); }
        public void Error(string msg, Exception? e = null) { lock (lines) lines.Add(msg); }
    }
}

public static class Wait
{
    /// <summary>Pumps the UI thread's messages until the condition holds, or fails after the time.</summary>
    public static void Until(Func<bool> done, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}
