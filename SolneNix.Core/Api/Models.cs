/*
 * Data shapes exchanged with the drive API; DriveApiClient reads and writes them with web JSON
 * defaults, so camelCase JSON names map onto these properties without attributes.
 */
using System.Text.Json.Serialization;

namespace SolneNix.Core.Api;

public sealed class ChangeEntry
{
    public string Id { get; set; } = "";
    public string? ParentId { get; set; }
    public string Name { get; set; } = "";
    public bool IsFolder { get; set; }
    public long Size { get; set; }
    public string Version { get; set; } = "";
    public long Modified { get; set; }
    public bool Trashed { get; set; }
    public bool Deleted { get; set; }
    public bool ReadOnly { get; set; }
    public bool Virtual { get; set; }
    public string? Space { get; set; }
    public bool SharedRoot { get; set; }
}

public sealed class ChangesPage
{
    /// <summary>
    /// Handed back to GetChangesAsync to fetch the next page; a null cursor there requests the feed
    /// without one.
    /// </summary>
    public string Cursor { get; set; } = "";
    public bool Reset { get; set; }
    public bool Start { get; set; }
    public bool More { get; set; }
    public List<ChangeEntry> Items { get; set; } = new();
}

public sealed class ItemView
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public string? Version { get; set; }
    public string? ParentId { get; set; }
    public string? Space { get; set; }
    public long UpdatedAt { get; set; }
    public string? Scan { get; set; }
}

public sealed class UploadStart
{
    public string UploadId { get; set; } = "";
    public string? Url { get; set; }
    public long? PartSize { get; set; }
    public int? Parts { get; set; }
}

/// <summary>
/// Explicit JSON names keep the wire fields "n" and "etag" regardless of the serializer's naming
/// policy.
/// </summary>
public sealed record PartDone(
    [property: JsonPropertyName("n")] int N,
    [property: JsonPropertyName("etag")] string Etag);

/// <summary>
/// Exactly one of the two is meant to be set: a folder id, or a null id with a space naming that
/// space's root.
/// </summary>
public sealed record ParentRef(string? ParentId, string? Space)
{
    public static ParentRef Folder(string id) => new(id, null);
    public static ParentRef DriveRoot(string space) => new(null, space);
    /// <summary>
    /// Shares the "me" space that the client also falls back to when Space is null.
    /// </summary>
    public static readonly ParentRef MyDriveRoot = new(null, "me");
}

public sealed class MeResult
{
    public string User { get; set; } = "";
    public DeviceInfo? Device { get; set; }
    public bool Hipaa { get; set; }

    public sealed class DeviceInfo
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public long Since { get; set; }
    }
}

public sealed class SignInStart
{
    public string UserCode { get; set; } = "";
    public string PollToken { get; set; } = "";
    public string VerifyUrl { get; set; } = "";
    /// <summary>
    /// Keeps 5 when the reply omits interval, since deserialization leaves absent properties at
    /// their initial values.
    /// </summary>
    public int Interval { get; set; } = 5;
    public int ExpiresIn { get; set; }
}

public sealed class SignInPoll
{
    public string Status { get; set; } = "";
    public string? Token { get; set; }
    public string? User { get; set; }
    public string? DeviceId { get; set; }
    public string? Reason { get; set; }
}
