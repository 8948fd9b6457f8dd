/*
 * Wraps the drive server's JSON API and the separate storage endpoints behind IDriveApi. Every API
 * call goes through SendAsync, which attaches the bearer token, serializes the body with web JSON
 * defaults, and turns any non-2xx reply or transport failure into an ApiException, retrying
 * transient ones for up to three attempts. An upload runs as UploadStartAsync, then
 * UploadPartUrlsAsync, then PutToStorageAsync for each part, then UploadCompleteAsync or
 * UploadAbortAsync. A download gets a URL from GetDownloadUrlAsync, then streams it with
 * DownloadAsync. Storage calls use the second HttpClient and set no Authorization header.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SolneNix.Core.Util;

namespace SolneNix.Core.Api;

public sealed class DriveApiClient : IDriveApi
{
    /// <summary>
    /// Server root only; the constructor appends /app/api to whatever root it is given.
    /// </summary>
    public const string DefaultServer = "https://galrodex.example";

    /// <summary>
    /// _api carries the JSON calls to _base; _storage is used only for the part PUTs and download
    /// GETs against URLs the API hands out.
    /// </summary>
    private readonly HttpClient _api, _storage;
    private readonly string _base;
    /// <summary>
    /// Called again on every authenticated attempt, so a token change takes effect on the next
    /// retry; a null result fails the call with 401 signed_out before any request is sent.
    /// </summary>
    private readonly Func<string?> _token;
    private readonly string _version;
    private readonly ILog _log;
    /// <summary>
    /// Both retry loops wait through this delegate and pass their token into it, so cancelling ct
    /// also interrupts a retry wait.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; set; } = Task.Delay;

    public DriveApiClient(
        string server, HttpClient api, HttpClient storage,
        Func<string?> token, string appVersion, ILog? log = null)
    {
        // TrimEnd makes a root with or without a trailing slash produce the same base, with no
        // double slash.
        _base    = server.TrimEnd('/') + "/app/api";
        _api     = api;
        _storage = storage;
        _token   = token;
        _version = appVersion;
        // NullLog stands in when no log is given, so _log is never null.
        _log     = log ?? new NullLog();
    }

    // ------------------------------------------------------------- Public

    public async Task<SignInStart> StartSignInAsync(string device, CancellationToken ct) =>
        await SendAsync<SignInStart>(HttpMethod.Post, "/public/desktop/start",
            new { device }, auth: false, ct, retry: true);

    /// <summary>
    /// Public sign-in calls send no bearer token, so they work while the token callback still
    /// returns null.
    /// </summary>
    public async Task<SignInPoll> PollSignInAsync(string pollToken, CancellationToken ct) =>
        await SendAsync<SignInPoll>(HttpMethod.Post, "/public/desktop/poll",
            new { pollToken }, auth: false, ct, retry: true);

    // ------------------------------------------------------------- Changes

    public async Task<ChangesPage> GetChangesAsync(string? cursor, CancellationToken ct) =>
        await SendAsync<ChangesPage>(HttpMethod.Get,
            "/drive/changes" + (cursor == null ? "" : "?cursor=" + Uri.EscapeDataString(cursor)),
            null, auth: true, ct, retry: true);

    public async Task<ItemView> CreateFolderAsync(ParentRef parent, string name, CancellationToken ct)
    {
        var body = new JsonObject { ["name"] = name, ["parentId"] = parent.ParentId };
        // A null ParentId means the root of a space; parentId is still written as JSON null, and a
        // missing space becomes "me".
        if (parent.ParentId == null) body["space"] = parent.Space ?? "me";
        return await SendAsync<ItemView>(HttpMethod.Post, "/drive/folders", body, true, ct, retry: true);
    }

    public async Task<ItemView> UpdateItemAsync(string id, string? newName, ParentRef? parent, CancellationToken ct)
    {
        // With both newName and parent null the PATCH carries an empty object.
        var body = new JsonObject();
        if (newName != null) body["name"] = newName;
        if (parent != null)
        {
            // parentId is written even when null, so the server sees an explicit null alongside
            // the space.
            body["parentId"] = parent.ParentId;
            if (parent.ParentId == null) body["space"] = parent.Space ?? "me";
        }
        return await SendAsync<ItemView>(new HttpMethod("PATCH"),
            "/drive/items/" + Uri.EscapeDataString(id), body, true, ct, retry: true);
    }

    public async Task TrashAsync(string id, CancellationToken ct) =>
        await SendAsync<JsonElement>(HttpMethod.Post,
            "/drive/items/" + Uri.EscapeDataString(id) + "/trash", new { }, true, ct, retry: true);

    // ------------------------------------------------------------- Upload

    public async Task<UploadStart> UploadStartAsync(ParentRef? parent, string? replaceId, string name, long size, string mime, CancellationToken ct)
    {
        var body = new JsonObject { ["name"] = name, ["size"] = size, ["mime"] = mime };
        // replaceId takes precedence and the parent is then ignored; with neither, the body names
        // no location at all.
        if (replaceId != null) body["replaceId"] = replaceId;
        else if (parent != null)
        {
            // Unlike folder creation, only one of parentId or space is sent, never both.
            if (parent.ParentId != null) body["parentId"] = parent.ParentId;
            else body["space"] = parent.Space ?? "me";
        }
        return await SendAsync<UploadStart>(HttpMethod.Post, "/drive/upload/start", body, true, ct, retry: true);
    }

    public async Task<Dictionary<int, string>> UploadPartUrlsAsync(string uploadId, IReadOnlyList<int> numbers, CancellationToken ct)
    {
        var r = await SendAsync<JsonElement>(HttpMethod.Post,
            "/drive/upload/" + Uri.EscapeDataString(uploadId) + "/parts",
            new { numbers }, true, ct, retry: true);
        var map = new Dictionary<int, string>();
        // The reply's "urls" object is keyed by part number as text, e.g. {"1":"u1","2":"u2"}
        // becomes {1: "u1", 2: "u2"}; a non-numeric key makes int.Parse throw.
        foreach (var kv in r.GetProperty("urls").EnumerateObject())
            map[int.Parse(kv.Name)] = kv.Value.GetString()!;
        return map;
    }

    /// <summary>
    /// Sent with retry false, so any failure, even a 5xx or a timeout, throws on the first attempt.
    /// </summary>
    public async Task<ItemView> UploadCompleteAsync(string uploadId, IReadOnlyList<PartDone> parts, CancellationToken ct) =>
        await SendAsync<ItemView>(HttpMethod.Post,
            "/drive/upload/" + Uri.EscapeDataString(uploadId) + "/complete",
            parts == null ? new { } : new { parts }, true, ct, retry: false);

    public async Task UploadAbortAsync(string uploadId, CancellationToken ct) =>
        await SendAsync<JsonElement>(HttpMethod.Post,
            "/drive/upload/" + Uri.EscapeDataString(uploadId) + "/abort", new { }, true, ct, retry: true);

    // ------------------------------------------------------------- Download

    public async Task<string> GetDownloadUrlAsync(string id, CancellationToken ct)
    {
        var r = await SendAsync<JsonElement>(HttpMethod.Get,
            "/drive/items/" + Uri.EscapeDataString(id) + "/url?mode=download", null, true, ct, retry: true);
        return r.GetProperty("url").GetString()!;
    }

    // ------------------------------------------------------------- Session

    public async Task<MeResult> MeAsync(CancellationToken ct) =>
        await SendAsync<MeResult>(HttpMethod.Get, "/drive/desktop/me", null, true, ct, retry: true);

    /// <summary>
    /// Returns the ETag the storage issued for the part, unaltered.
    /// </summary>
    public async Task<string> PutToStorageAsync(string url, byte[] data, int offset, int count, CancellationToken ct)
    {
        const int attempts = 3;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Put, url)
                {
                    Content = new ByteArrayContent(data, offset, count),
                };
                req.Content.Headers.ContentLength = count; // explicit — avoids chunked
                using var res = await _storage.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                // The typed header's ToString keeps the quotes and any W/ prefix; the raw header
                // is the fallback, and "" is returned when neither exists.
                if (res.IsSuccessStatusCode)
                    return res.Headers.ETag?.ToString()
                           ?? (res.Headers.TryGetValues("ETag", out var v) ? v.First() : "");
                // Only 5xx, 408 and 429 are retried, at most three attempts; any other status
                // throws storage_upload_failed right away.
                if (attempt >= attempts || ((int)res.StatusCode is not (>= 500 or 408 or 429)))
                    throw new ApiException((int)res.StatusCode, "storage_upload_failed");
                // fall through to retry
            }
            catch (HttpRequestException e) when (attempt < attempts)
            {
                _log.Warn($"storage upload retry {attempt}: {e.Message}");
            }
            catch (HttpRequestException e)
            {
                throw new ApiException(0, "network", null, e);
            }
            catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
            {
                // A timeout (cancellation not requested by ct) falls through to the delay and
                // retries; a caller cancellation is not caught here and propagates.
                if (attempt >= attempts) throw new ApiException(0, "timeout", null, e);
            }
            // Backoff grows linearly: 2 s after the first failure, 4 s after the second.
            await Delay(TimeSpan.FromSeconds(2 * attempt), ct);
        }
    }

    /// <summary>
    /// Makes a single attempt: a non-2xx status becomes storage_download_failed, a transport error
    /// becomes network, and a timeout becomes timeout.
    /// </summary>
    public async Task DownloadAsync(string url, Stream dest, CancellationToken ct)
    {
        try
        {
            using var res = await _storage.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!res.IsSuccessStatusCode)
                throw new ApiException((int)res.StatusCode, "storage_download_failed");
            using var src = await res.Content.ReadAsStreamAsync(ct);
            // Copies in 64 KiB chunks straight into the caller's stream.
            await src.CopyToAsync(dest, 64 * 1024, ct);
        }
        catch (HttpRequestException e) { throw new ApiException(0, "network", null, e); }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested) { throw new ApiException(0, "timeout", null, e); }
    }

    /// <summary>
    /// Sent with retry false, like upload completion.
    /// </summary>
    public async Task SignOutAsync(CancellationToken ct) =>
        await SendAsync<JsonElement>(HttpMethod.Post,
            "/drive/desktop/signout", new { }, true, ct, retry: false);

    // ------------------------------------------------------------- Core

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body,
        bool auth, CancellationToken ct, bool retry = true)
    {
        const int attempts = 3;
        var attempt = 1;
        while (true)
        {
            try
            {
                // The request is rebuilt on every attempt because a sent HttpRequestMessage cannot
                // be sent again.
                using var req = new HttpRequestMessage(method, _base + path);
                if (auth)
                {
                    var tok = _token();
                    if (tok == null) throw new ApiException(401, "signed_out");
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tok);
                }
                if (body != null)
                    req.Content = new StringContent(
                        JsonSerializer.Serialize(body, J), Encoding.UTF8, "application/json");

                using var res = await _api.SendAsync(req, ct);
                // The body is read as text on both paths, for deserializing on success and for the
                // error envelope on failure.
                var txt = await res.Content.ReadAsStringAsync(ct);

                if (res.IsSuccessStatusCode)
                {
                    if (typeof(T) == typeof(JsonElement))
                        return (T)(object)JsonDocument.Parse(txt).RootElement.Clone();
                    return JsonSerializer.Deserialize<T>(txt, J)!;
                }

                // error envelope
                string code = "http_" + (int)res.StatusCode;
                // Stays null unless the envelope holds a numeric retryAfterSeconds.
                double? secs = null;
                try
                {
                    var doc = JsonDocument.Parse(txt).RootElement;
                    if (doc.TryGetProperty("error", out var err))
                    {
                        if (err.TryGetProperty("code", out var c)) code = c.GetString()!;
                        if (err.TryGetProperty("retryAfterSeconds", out var r) && r.ValueKind == JsonValueKind.Number)
                            secs = r.GetDouble();
                    }
                }
                catch { /* malformed body — keep generic code */ }

                var t = res.Headers.RetryAfter;
                // Body seconds win over the Retry-After header, whose delta wins over its date;
                // e.g. a header date 90 s ahead yields 90 s, which Clamp cuts to 60 s.
                TimeSpan? ra = secs != null ? TimeSpan.FromSeconds(secs.Value)
                            : t?.Delta != null ? t.Delta
                            : t?.Date != null ? t.Date.Value - DateTimeOffset.UtcNow
                            : null;

                var ex = new ApiException((int)res.StatusCode, code,
                    ra == null ? null : Clamp(ra.Value));

                // A non-transient status, a third failed attempt or retry false rethrows the built
                // exception with its status, code and clamped RetryAfter.
                if (attempt >= attempts || !ex.Transient || !retry) throw ex;
                // A server hint replaces the default backoff of 2 s, then 4 s.
                await Delay(ex.RetryAfter ?? TimeSpan.FromSeconds(2 * attempt), ct);
                attempt++;
                continue;
            }
            catch (HttpRequestException e) when (retry && attempt < attempts)
            {
                // Transport failures are retried only when retry is true and attempts remain;
                // otherwise the next catch maps them to status 0 network.
                _log.Warn($"retry {attempt}: {e.Message}");
            }
            catch (HttpRequestException e)
            {
                throw new ApiException(0, "network", null, e);
            }
            catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
            {
                // A timeout is retried under the same rules; cancellation requested through ct is
                // not caught and propagates as is.
                if (!retry || attempt >= attempts) throw new ApiException(0, "timeout", null, e);
            }
            await Delay(TimeSpan.FromSeconds(2 * attempt), ct);
            attempt++;
        }
    }

    /// <summary>
    /// Keeps server wait hints between 1 and 60 seconds, e.g. 0.2 s becomes 1 s and 300 s becomes
    /// 60 s.
    /// </summary>
    private static TimeSpan Clamp(TimeSpan t) =>
        t < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1)
        : t > TimeSpan.FromSeconds(60) ? TimeSpan.FromSeconds(60)
        : t;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching in both directions.
    /// </summary>
    private static readonly JsonSerializerOptions J =
        new(JsonSerializerDefaults.Web);
}
