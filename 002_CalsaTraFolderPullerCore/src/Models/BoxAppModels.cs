/*
 * Holds the client-side state of a session with a device's box app, and the JSON shapes of its
 * replies. BoxAppSessionState keeps the device address, scheme, exclusive-access value, cookies
 * and the box currently logged in. It has two reset levels: one drops only the box login, and the
 * other also forgets the device. Its setters are internal, so code outside this assembly can only
 * read the state. The two file-list item types convert to MailboxDocument the same way, except for
 * how they default the type.
 */
using System.Net;
using System.Text.Json.Serialization;

namespace CalsaTra.FolderPuller.Core.Models;

public sealed class BoxAppSessionState
{
    public string DeviceIp { get; internal set; } = "";
    public string Scheme { get; internal set; } = "";
    public string HashValue { get; internal set; } = "";
    public string XWuiExclusive { get; internal set; } = "";
    public int? BoxNum { get; internal set; }
    /// <summary>
    /// Set once by the constructor and not touched by ClearAll, so the cookies outlive a reset of
    /// the other fields.
    /// </summary>
    public CookieContainer CookieContainer { get; }
    public DateTimeOffset? AuthenticatedAt { get; internal set; }
    public DateTimeOffset? LastAccessAt { get; internal set; }
    public bool Started { get; internal set; }

    public BoxAppSessionState(CookieContainer cookieContainer)
    {
        CookieContainer = cookieContainer;
    }

    /// <summary>
    /// True only when a login time is recorded and it belongs to the box asked for; after logging
    /// in to box 3, asking for box 5 gives false.
    /// </summary>
    public bool IsAuthenticatedFor(int boxNum)
        => AuthenticatedAt.HasValue && BoxNum == boxNum;

    /// <summary>
    /// Drops only the per-box login and keeps the device fields, so another box can be opened on
    /// the same device.
    /// </summary>
    internal void ClearBoxState()
    {
        BoxNum = null;
        HashValue = "";
        AuthenticatedAt = null;
    }

    internal void ClearAll()
    {
        DeviceIp = "";
        Scheme = "";
        XWuiExclusive = "";
        LastAccessAt = null;
        Started = false;
        ClearBoxState();
    }
}

public sealed class BoxAuthRequest
{
    public int BoxNum { get; set; }
    public string Password { get; set; } = "";
}

public sealed class BoxAuthResponse
{
    public string Result { get; set; } = "";
}

public sealed class BoxFileListResponse
{
    public bool Supported { get; set; }
    public string Result { get; set; } = "";
    public string ClockSw { get; set; } = "";
    public string DateTimeFormat { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so a reply with no BoxFiles property still gives a list to iterate.
    /// </summary>
    public List<BoxFileItem> BoxFiles { get; set; } = [];
}

public sealed class BoxFileItem
{
    public int FileNum { get; set; }
    public string Type { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTimeOffset? CreationDate { get; set; }
    public int PageCount { get; set; }
    public bool HighCompressionAvailable { get; set; }
    public bool SearchableTextAvailable { get; set; }
    public bool NColorAvailable { get; set; }
    public bool AutoRotateAvailable { get; set; }
    public bool SkewCorrectionAvailable { get; set; }
    [JsonPropertyName("BWInfo")]
    public string BWInfo { get; set; } = "";

    /// <summary>
    /// A blank name becomes file- plus the number, so file 7 shows as file-7. The creation time is
    /// shifted to local time and formatted, or left empty when it is absent. A blank type falls
    /// back to SCAN.
    /// </summary>
    public MailboxDocument ToMailboxDocument()
    {
        return new MailboxDocument
        {
            DocumentNumber = FileNum,
            DocumentName = string.IsNullOrWhiteSpace(Name) ? $"file-{FileNum}" : Name,
            RegisteredAtRaw = CreationDate?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "",
            PageCount = PageCount,
            CompressionName = "Box App",
            JobName = string.IsNullOrWhiteSpace(Type) ? "SCAN" : Type
        };
    }
}

public sealed class BoxAppFilesResponse
{
    public string? DateTimeFormat { get; set; }
    public List<BoxAppDocument> BoxFiles { get; set; } = [];
}

public sealed class BoxAppDocument
{
    public int FileNum { get; set; }
    public string? Type { get; set; }
    public string? Name { get; set; }
    public DateTimeOffset? CreationDate { get; set; }
    public int PageCount { get; set; }
    public bool HighCompressionAvailable { get; set; }
    public bool SearchableTextAvailable { get; set; }
    public bool NColorAvailable { get; set; }
    public bool AutoRotateAvailable { get; set; }
    public bool SkewCorrectionAvailable { get; set; }
    [JsonPropertyName("BWInfo")]
    public string? BWInfo { get; set; }

    /// <summary>
    /// Unlike BoxFileItem, only a null Type falls back to SCAN; an empty or whitespace Type passes
    /// through unchanged.
    /// </summary>
    public MailboxDocument ToMailboxDocument()
    {
        return new MailboxDocument
        {
            DocumentNumber = FileNum,
            DocumentName = string.IsNullOrWhiteSpace(Name) ? $"file-{FileNum}" : Name,
            RegisteredAtRaw = CreationDate?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "",
            PageCount = PageCount,
            CompressionName = "Box App",
            JobName = Type ?? "SCAN"
        };
    }
}

public sealed class BoxAppMakeLinksResponse
{
    public List<BoxAppRetrievalLink> RetrievalLinks { get; set; } = [];
    public string Result { get; set; } = "";
}

public sealed class BoxAppRetrievalLink
{
    public string FileName { get; set; } = "";
    public string FileLink { get; set; } = "";
}
