/*
 * Lists the drive operations the rest of the core calls: change feed paging, folder and item
 * edits, the multipart upload sequence, downloads, and the session calls. DriveApiClient
 * implements it over HTTP. Callers can supply another implementation, since nothing here ties them
 * to HTTP.
 */
namespace SolneNix.Core.Api;

public interface IDriveApi
{
    Task<ChangesPage> GetChangesAsync(string? cursor, CancellationToken ct);

    Task<ItemView> CreateFolderAsync(ParentRef parent, string name, CancellationToken ct);
    Task<ItemView> UpdateItemAsync(string id, string? newName, ParentRef? parent, CancellationToken ct);
    Task TrashAsync(string id, CancellationToken ct);

    Task<UploadStart> UploadStartAsync(ParentRef? parent, string? replaceId, string name, long size, string mime, CancellationToken ct);
    Task<Dictionary<int, string>> UploadPartUrlsAsync(string uploadId, IReadOnlyList<int> numbers, CancellationToken ct);
    /// <summary>
    /// The PartDone list reports each uploaded part's number together with the ETag that
    /// PutToStorageAsync returned for it.
    /// </summary>
    Task<ItemView> UploadCompleteAsync(string uploadId, IReadOnlyList<PartDone>? parts, CancellationToken ct);
    Task UploadAbortAsync(string uploadId, CancellationToken ct);

    /// Returns the part's ETag, unaltered.
    Task<string> PutToStorageAsync(string url, byte[] data, int offset, int count, CancellationToken ct);

    Task<string> GetDownloadUrlAsync(string id, CancellationToken ct);
    Task DownloadAsync(string url, Stream dest, CancellationToken ct);

    Task<MeResult> MeAsync(CancellationToken ct);
    Task SignOutAsync(CancellationToken ct);
}
