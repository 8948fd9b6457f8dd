namespace SolneNix.Core.Api;

/// <summary>
/// Thrown by DriveApiClient for every non-2xx response and transport failure.
/// </summary>
public sealed class ApiException : Exception
{
    /// <summary>HTTP status, or 0 for network/timeout failures.</summary>
    public int Status { get; }
    /// <summary>Machine code from the {"error":{"code":...}} envelope (e.g. "desktop_off"). Generic http_&lt;status&gt; when the body is absent or malformed.</summary>
    public string Code { get; }
    /// <summary>
    /// Already clamped to 1–60s when set by SendAsync. Null when no hint was given.
    /// </summary>
    public TimeSpan? RetryAfter { get; }

    public ApiException(int status, string code, TimeSpan? retryAfter = null, Exception? inner = null)
        : base($"{status} {code}", inner)
    {
        Status = status; Code = code; RetryAfter = retryAfter;
    }

    public bool NeedsSignIn => Status == 401;
    public bool DesktopOff => Status == 403 && Code == "desktop_off";
    /// <summary>
    /// desktop_off counts both as DesktopOff and as ServerPaused. 402 pauses regardless of code.
    /// </summary>
    public bool ServerPaused => (Status == 403 && Code is "desktop_off" or "network_restricted") || Status == 402;
    /// <summary>
    /// 501 is excluded, so Not Implemented is never retried.
    /// </summary>
    public bool Transient => Status == 0 || Status == 408 || Status == 429 || (Status >= 500 && Status != 501);

    /// <summary>
    /// Failures that affect the whole session rather than one item. Storage and scan failures stay
    /// per-item even on 5xx.
    /// </summary>
    public bool Global => NeedsSignIn || ServerPaused || Status == 0
        || Status == 408 || Status == 429
        || (Status >= 500 && Code != "scan_unavailable"
            && Code != "storage_upload_failed" && Code != "storage_download_failed");

    /// <summary>
    /// Prefix match, so codes that begin with "virus_found" count too.
    /// </summary>
    public bool Virus => Status == 422 && Code.StartsWith("virus_found", StringComparison.Ordinal);
}
