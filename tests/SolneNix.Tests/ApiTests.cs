/*
 * Checks how DriveApiClient retries and reports errors, using a scripted HttpMessageHandler. Each
 * test queues replies, calls one client method, and asserts the value or ApiException it gets. It
 * also asserts how many requests went out and which waits the client asked for. Delay is replaced,
 * so no test really sleeps. Test parallelism is turned off for the whole assembly, including
 * AppTests.
 */
using System.Net;
using System.Text;
using SolneNix.Core.Api;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolneNix.Tests;

public sealed class ApiTests
{
    /// <summary>Answers each request with the next reply (null times out), and keeps what was sent and waited.</summary>
    private sealed class Replies(params HttpResponseMessage?[] replies) : HttpMessageHandler
    {
        /// <summary>
        /// Doubles as the index of the next reply, so after a call it is the number of requests
        /// made.
        /// </summary>
        public int Sent;
        public readonly List<TimeSpan> Waits = new();

        /// <summary>
        /// A null entry is answered by throwing TaskCanceledException, which stands for a request
        /// that timed out.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            replies[Sent++] is { } reply ? Task.FromResult(reply) : throw new TaskCanceledException();

        /// <summary>
        /// A null token models a signed-out PC. The same HttpClient goes in both slots. Delay
        /// records each requested wait and returns at once.
        /// </summary>
        public DriveApiClient Client(string? token = "dod_x")
        {
            var http = new HttpClient(this);
            return new DriveApiClient("http://drive.test", http, http, () => token, "1") { Delay = (t, _) => { Waits.Add(t); return Task.CompletedTask; } };
        }
    }

    /// <summary>
    /// Retry-After is added without validation, so the raw header text reaches the client as
    /// written.
    /// </summary>
    private static HttpResponseMessage Reply(int status, string json, string? retryAfter = null)
    {
        var r = new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        if (retryAfter != null) r.Headers.TryAddWithoutValidation("Retry-After", retryAfter);
        return r;
    }

    [Fact]
    public async Task Transient_errors_are_retried_after_the_servers_wait_clamped()
    {
        // The server asks for 0.2 s in the body, but the single recorded wait is one second. The
        // 300 s Retry-After below is recorded as sixty. Together they show both bounds of the
        // clamp.
        var replies = new Replies(Reply(503, "{\"error\":{\"code\":\"busy\",\"retryAfterSeconds\":0.2}}"), Reply(200, "{\"user\":\"ann\",\"device\":{\"id\":\"d1\"}}"));
        Assert.Equal("d1", (await replies.Client().MeAsync(default)).Device!.Id);
        Assert.Equal(new[] { TimeSpan.FromSeconds(1) }, replies.Waits);

        // Three 429s give three sends but only two waits, because no wait follows the last try.
        // The error keeps Status 429, code http_429, and Transient true.
        replies = new Replies(Reply(429, "", "300"), Reply(429, "", "300"), Reply(429, "", "300"));
        var e = await Assert.ThrowsAsync<ApiException>(() => replies.Client().GetChangesAsync(null, default));
        Assert.Equal((429, "http_429", true, 3), (e.Status, e.Code, e.Transient, replies.Sent));
        Assert.Equal(new[] { TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60) }, replies.Waits);
    }

    [Fact]
    public async Task Other_errors_a_completion_and_a_missing_token_are_not_retried()
    {
        // A 403 with code desktop_off must set DesktopOff, ServerPaused and Global, and must not
        // count as transient.
        var replies = new Replies(Reply(403, "{\"error\":{\"code\":\"desktop_off\"}}"));
        var e = await Assert.ThrowsAsync<ApiException>(() => replies.Client().TrashAsync("i1", default));
        Assert.True(e.DesktopOff && e.ServerPaused && e.Global && !e.Transient);

        // A 502 on upload completion is sent only once, and its non-JSON body gives the code
        // http_502.
        replies = new Replies(Reply(502, "oops"));
        e = await Assert.ThrowsAsync<ApiException>(() => replies.Client().UploadCompleteAsync("u1", null!, default));
        Assert.Equal(("http_502", 1), (e.Code, replies.Sent));

        // The queued 200 would only be used by a retry, so a Sent of 1 proves the timed-out
        // completion was not repeated.
        replies = new Replies(null, Reply(200, "{}"));
        e = await Assert.ThrowsAsync<ApiException>(() => replies.Client().UploadCompleteAsync("u1", null!, default));
        Assert.Equal(("timeout", 1), (e.Code, replies.Sent));

        // With no token, the client fails as 401 signed_out before any request goes out.
        replies = new Replies();
        e = await Assert.ThrowsAsync<ApiException>(() => replies.Client(token: null).MeAsync(default));
        Assert.Equal((401, "signed_out", 0), (e.Status, e.Code, replies.Sent));
    }

    [Fact]
    public async Task Storage_puts_retry_server_errors_and_give_the_etag()
    {
        // The ETag comes back with its quotes, after one retry of the 500. A 403 from storage is
        // tried once and yields storage_upload_failed, which is not Global.
        var ok = Reply(200, "");
        ok.Headers.ETag = new System.Net.Http.Headers.EntityTagHeaderValue("\"abc\"");
        var replies = new Replies(Reply(500, ""), ok);
        Assert.Equal("\"abc\"", await replies.Client().PutToStorageAsync("http://s/1", new byte[4], 0, 4, default));

        replies = new Replies(Reply(403, ""));
        var e = await Assert.ThrowsAsync<ApiException>(() => replies.Client().PutToStorageAsync("http://s/1", new byte[4], 0, 4, default));
        Assert.Equal(("storage_upload_failed", false, 1), (e.Code, e.Global, replies.Sent));
    }
}
