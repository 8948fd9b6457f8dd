using System.Text;
using SolneNix.Core.Api;
using SolneNix.Core.Sync;

namespace SolneNix.Tests;

public sealed class SyncTests : IDisposable
{
    private readonly Drive _drive = new();
    private readonly DriveApiClient _api;
    private readonly Pc _pc1, _pc2;

    public SyncTests()
    {
        _api = _drive.Client(_drive.SignInAsync().Result);
        _pc1 = new Pc(_api);
        _pc2 = new Pc(_api, "PC2");
    }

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
}
