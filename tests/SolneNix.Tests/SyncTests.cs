using System.Text;
using SolneNix.Core.Api;
using SolneNix.Core.Sync;
using SolneNix.Core.Util;

namespace SolneNix.Tests;

public sealed class SyncTests : IDisposable
{
    /// <summary>The antivirus test file, which the Drive refuses as a virus.</summary>
    private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
    private readonly Drive _drive = new();
    private readonly DriveApiClient _api;
    private readonly Pc _pc1, _pc2;

    public SyncTests()
    {
        _api = _drive.Client(_drive.SignInAsync().Result);
        _pc1 = new Pc(_api);
        _pc2 = new Pc(_api, "PC2");
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own drive.
    /// </summary>
    public void Dispose() => _drive.Dispose();

    [Fact]
    public async Task New_folder_and_file_go_up_and_come_down_on_another_pc()
    {
        _pc1.Write("docs/a.txt", "hello");
        Assert.Equal(SyncPhase.Idle, await _pc1.SyncAsync());

        var items = await Drive.ListAsync(_api);
        var docs = Assert.Single(items, i => i.Name == "docs" && i.IsFolder && i.ParentId == null);
        Assert.Single(items, i => i.Name == "a.txt" && i.ParentId == docs.Id && i.Size == 5);

        await _pc2.SyncAsync();
        Assert.Equal("hello", _pc2.Read("docs/a.txt"));
    }

    [Fact]
    public async Task Edits_go_both_ways()
    {
        _pc1.Write("a.txt", "one");
        await _pc1.SyncAsync();
        await _pc2.SyncAsync();

        _pc1.Write("a.txt", "two, from PC1");
        await _pc1.SyncAsync();
        await _pc2.SyncAsync();
        Assert.Equal("two, from PC1", _pc2.Read("a.txt"));

        _pc2.Write("a.txt", "three");
        await _pc2.SyncAsync();
        await _pc1.SyncAsync();
        Assert.Equal("three", _pc1.Read("a.txt"));
        // Edits from either PC update the one item and never add a second.
        Assert.Single(await Drive.ListAsync(_api));
    }

    [Fact]
    public async Task Deletes_go_both_ways_and_the_drives_trash_lands_in_the_recycle_bin()
    {
        _pc1.Write("a.txt", "a");
        _pc1.Write("f/b.txt", "b");
        await _pc1.SyncAsync();
        await _pc2.SyncAsync();

        File.Delete(_pc1["a.txt"]);
        await _pc1.SyncAsync();
        Assert.DoesNotContain(await Drive.ListAsync(_api), i => i.Name == "a.txt");
        await _pc2.SyncAsync();
        Assert.False(File.Exists(_pc2["a.txt"]));
        // A file deleted from the drive goes to the local recycle bin on the other PC, not away
        // for good.
        Assert.Equal("a", File.ReadAllText(Path.Combine(_pc2.Bin, "a.txt")));

        var folder = (await Drive.ListAsync(_api)).Single(i => i.Name == "f");
        await _api.TrashAsync(folder.Id, default);
        await _pc1.SyncAsync();
        Assert.False(Directory.Exists(_pc1["f"]));
        Assert.Equal("b", File.ReadAllText(Path.Combine(_pc1.Bin, "f", "b.txt")));
        // Trashing the folder also removes its child from the listing.
        Assert.Empty(await Drive.ListAsync(_api));
    }

    [Fact]
    public async Task Renames_and_moves_go_both_ways_and_keep_the_server_id()
    {
        _pc1.Write("f/a.txt", "a");
        _pc1.Write("g/b.txt", "b");
        await _pc1.SyncAsync();
        await _pc2.SyncAsync();
        var before = await Drive.ListAsync(_api);

        Directory.Move(_pc1["f"], _pc1["renamed"]);
        File.Move(_pc1["g/b.txt"], _pc1["renamed/moved.txt"]);
        await _pc1.SyncAsync();

        var after = await Drive.ListAsync(_api);
        // The ids are the same before and after, so the rename and the move were sent as moves,
        // not as deletes followed by new uploads.
        Assert.Equal(before.Select(i => i.Id).OrderBy(x => x), after.Select(i => i.Id).OrderBy(x => x));
        var renamed = after.Single(i => i.Id == before.Single(b => b.Name == "f").Id);
        Assert.Equal("renamed", renamed.Name);
        var moved = after.Single(i => i.Id == before.Single(b => b.Name == "b.txt").Id);
        Assert.Equal(("moved.txt", renamed.Id), (moved.Name, moved.ParentId));

        await _pc2.SyncAsync();
        Assert.Equal("a", _pc2.Read("renamed/a.txt"));
        Assert.Equal("b", _pc2.Read("renamed/moved.txt"));
        Assert.False(Directory.Exists(_pc2["f"]));
        Assert.Empty(Directory.GetFiles(_pc2["g"]));
    }

    [Fact]
    public async Task A_change_on_both_sides_keeps_both_with_a_notice()
    {
        _pc1.Write("report.txt", "base");
        await _pc1.SyncAsync();
        await _pc2.SyncAsync();
        _pc1.Write("report.txt", "from PC1");
        // Both sides change the same base. PC2 syncs second, so its version is the one renamed
        // into a copy.
        _pc2.Write("report.txt", "from PC2, longer");
        await _pc1.SyncAsync();
        await _pc2.SyncAsync();

        Assert.Equal("from PC1", _pc2.Read("report.txt"));
        Assert.Equal("from PC2, longer", _pc2.Read("report (PC2's copy).txt"));
        var notice = Assert.Single(_pc2.Engine.Errors);
        Assert.True(notice.IsNotice);
        Assert.Contains("report (PC2's copy).txt", notice.Message);
        Assert.Contains(await Drive.ListAsync(_api), i => i.Name == "report (PC2's copy).txt");
    }

    [Fact]
    public async Task A_file_over_the_part_size_goes_up_in_parts()
    {
        // 150 KiB whose bytes wrap modulo 256 (i = 40 gives 280, stored as 24), so parts joined in
        // the wrong order or at the wrong offset fail the byte comparison at the end.
        var data = Enumerable.Range(0, 150 * 1024).Select(i => (byte)(i * 7)).ToArray();
        Directory.CreateDirectory(_pc1.Root);
        File.WriteAllBytes(_pc1["big.bin"], data);
        await _pc1.SyncAsync();
        Assert.Equal(data.Length, Assert.Single(await Drive.ListAsync(_api)).Size);
        await _pc2.SyncAsync();
        Assert.Equal(data, File.ReadAllBytes(_pc2["big.bin"]));
    }

    [Fact]
    public async Task A_file_in_use_is_listed_and_tried_again()
    {
        _pc1.Write("busy.txt", "x");
        // FileShare.None keeps the file locked for the whole first pass. The lock is released
        // before the second pass, which must then succeed without the file being written again.
        using (new FileStream(_pc1["busy.txt"], FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            await _pc1.SyncAsync();
        var error = Assert.Single(_pc1.Engine.Errors);
        Assert.Equal(("busy.txt", false), (error.Path, error.IsNotice));
        Assert.Equal(1, _pc1.Engine.Pending);

        await _pc1.SyncAsync();
        Assert.Empty(_pc1.Engine.Errors);
        Assert.Single(await Drive.ListAsync(_api));
    }

    [Fact]
    public async Task A_virus_is_listed_and_not_tried_again_until_the_file_changes()
    {
        _pc1.Write("eicar.com", Eicar);
        await _pc1.SyncAsync();
        Assert.Contains("virus", Assert.Single(_pc1.Engine.Errors).Message);
        Assert.Equal(0, _pc1.Engine.Pending);
        // The log count is the number of requests so far. The next pass must add none, so an
        // unchanged file flagged as a virus is not sent up again.
        var tries = _pc1.Log.Count;

        await _pc1.SyncAsync();
        Assert.Equal(tries, _pc1.Log.Count);
        Assert.Single(_pc1.Engine.Errors);

        // New content changes the size and write time, and that alone lifts the hold on the file.
        _pc1.Write("eicar.com", "cleaned");
        await _pc1.SyncAsync();
        Assert.Empty(_pc1.Engine.Errors);
        Assert.Single(await Drive.ListAsync(_api));
    }

    [Fact]
    public async Task A_reset_cursor_starts_a_full_listing_and_what_it_lacks_goes_up_again()
    {
        _pc1.Write("a.txt", "a");
        await _pc1.SyncAsync();
        _pc1.Write("old.txt", "old");
        var f = new FileInfo(_pc1["old.txt"]);
        // The fake entry matches old.txt's size and write time, so the engine takes the file as
        // already uploaded under an id the drive never had. Only the full listing started by the
        // cursor below can show that the id is gone and send old.txt up again.
        _pc1.Engine.State.Items["gone"] = new SyncItem { Id = "gone", Path = "old.txt", Size = f.Length, LocalWrite = f.LastWriteTimeUtc.Ticks };
        _pc1.Engine.State.Cursor = "C999";
        await _pc1.SyncAsync();
        Assert.False(_pc1.Engine.State.Items.ContainsKey("gone"));
        Assert.Equal(new[] { "a.txt", "old.txt" }, (await Drive.ListAsync(_api)).Select(i => i.Name).OrderBy(n => n));
    }

    [Fact]
    public async Task A_missing_folder_gives_FolderMissing_and_trashes_nothing()
    {
        _pc1.Write("a.txt", "a");
        await _pc1.SyncAsync();
        // Losing the whole root must stop the pass instead of being read as every file deleted, so
        // the drive still holds a.txt.
        Directory.Delete(_pc1.Root, true);
        Assert.Equal(SyncPhase.FolderMissing, await _pc1.SyncAsync());
        Assert.Single(await Drive.ListAsync(_api));
    }

    [Fact]
    public void An_unreadable_state_file_gives_an_empty_state()
    {
        var file = Path.Combine(_pc1.Dir, "broken.json");
        File.WriteAllText(file, "{ not json");
        var state = new StateStore(file).Load();
        Assert.Null(state.User);
        Assert.Empty(state.Items);
    }

    // ---- The service ---------------------------------------------------------

    private SyncService Service()
    {
        var service = new SyncService(_pc1.Engine, new NullLog());
        service.Start();
        return service;
    }

    [Fact]
    public async Task The_server_ending_the_sign_in_raises_SignedOut_once()
    {
        await _api.SignOutAsync(default);
        var service = new SyncService(_pc1.Engine, new NullLog());
        var signedOut = 0;
        service.SignedOut += () => signedOut++;
        service.Start();
        Wait.Until(() => signedOut == 1);
        // A pass asked for after the sign-out must not raise SignedOut a second time.
        service.SyncNow();
        await service.StopAsync();
        Assert.Equal((1, SyncPhase.SignedOut), (signedOut, service.Status.Phase));
    }

    [Fact]
    public async Task Desktop_access_turned_off_gives_ServerPaused()
    {
        _pc1.Write("eicar.com", Eicar);
        using var service = Service();
        // Waiting for the virus error first ensures one full pass has ended, so the test can then
        // check that the pause keeps the listed errors.
        Wait.Until(() => service.Status.Phase == SyncPhase.Idle && service.Status.ErrorCount == 1);
        await _drive.Post("/stub/desktop?user=ann&off=1");
        service.SyncNow();
        Wait.Until(() => service.Status.Phase == SyncPhase.ServerPaused);
        Assert.Equal("Your company has turned off the SolneNix app.", service.Status.Message);
        Assert.Equal("eicar.com", Assert.Single(service.Status.Errors).Path);
        Assert.Single(_pc1.Engine.Errors);
    }

    [Fact]
    public void A_stopped_server_gives_Offline_with_a_next_try()
    {
        // The drive is stopped before the service starts, so every request from the first pass
        // fails.
        _drive.Dispose();
        using var service = Service();
        Wait.Until(() => service.Status.Phase == SyncPhase.Offline);
        Assert.True(service.Status.NextTryUtc > DateTime.UtcNow);
    }

    [Fact]
    public void Pause_holds_passes_until_Resume()
    {
        using var service = Service();
        Wait.Until(() => service.Status.Phase == SyncPhase.Idle && service.Status.LastSyncUtc != null);
        var last = service.Status.LastSyncUtc;
        service.Pause();
        _pc1.Write("p.txt", "p");
        service.SyncNow();
        // This checks that nothing happens, so there is no state to wait for, only a fixed delay.
        Thread.Sleep(500);
        Assert.Equal((SyncPhase.Paused, last), (service.Status.Phase, service.Status.LastSyncUtc));
        Assert.Empty(Task.Run(() => Drive.ListAsync(_api)).Result);

        service.Resume();
        Wait.Until(() => Task.Run(() => Drive.ListAsync(_api)).Result.Count == 1);
    }
}
