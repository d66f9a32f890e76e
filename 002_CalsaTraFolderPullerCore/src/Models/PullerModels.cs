using System.Globalization;
using System.Text.Json.Serialization;

namespace CalsaTra.FolderPuller.Core.Models;

public enum PullEngine
{
    Auto,
    None,
    Unknown = None,
    BoxApp,
    LegacyCentreWare,
    FolderScanCentreWare
}

public enum DuplicateFileHandling
{
    RenameWithSequence,
    Overwrite,
    Skip
}

public sealed class PullerSettings
{
    public string DeviceIp { get; set; } = "";
    public int MailboxNumber { get; set; } = 1;
    public bool UsePassword { get; set; }
    public bool RememberPassword { get; set; }

    /// <summary>The typed box password. Never written to a settings file.</summary>
    [JsonIgnore]
    public string PasswordToken { get; set; } = "";

    public string WuiExclusiveToken { get; set; } = "";
    public string SaveFolder { get; set; } = "";
    public string OutputFormat { get; set; } = "PDF";
    public int PollIntervalSeconds { get; set; } = 30;
    public string FileNamePattern { get; set; } = "{date}_{time}_BOX{box}_{docNo}";
    public bool OcrEnabled { get; set; }
    public bool CreateDateFolder { get; set; }
    public DuplicateFileHandling DuplicateFileHandling { get; set; }
    public int RetryCount { get; set; } = 3;
    public bool RunAtWindowsStartup { get; set; }
    public bool StartCollectionOnLaunch { get; set; }
    public bool MultiPcOptimizationEnabled { get; set; }
    public PullEngine PreferredEngine { get; set; }
    public PullEngine LastSuccessfulEngine { get; set; }
    public string LastSuccessfulDeviceHost { get; set; } = "";
    public int LastSuccessfulMailboxNumber { get; set; }
    public bool DeleteOriginalAfterDownload { get; set; }
    public string UserAgent { get; set; } = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) CalsaTraBoxScan/5";

    /// <summary>DeviceIp without scheme and trailing slash, e.g. "http://10.0.0.5/" gives "10.0.0.5".</summary>
    [JsonIgnore]
    public string DeviceHost
    {
        get
        {
            var host = DeviceIp.Trim().TrimEnd('/');
            foreach (var scheme in new[] { "http://", "https://" })
            {
                if (host.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)) return host[scheme.Length..];
            }
            return host;
        }
    }

    /// <summary>A DeviceIp with a scheme is the only candidate; a bare host tries http, then https.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> CandidateBaseUrls
    {
        get
        {
            var trimmed = DeviceIp.Trim().TrimEnd('/');
            if (trimmed.Contains("://", StringComparison.Ordinal)) return [trimmed];
            return ["http://" + DeviceHost, "https://" + DeviceHost];
        }
    }

    /// <summary>The base URL a probe found answering; null until one does.</summary>
    [JsonIgnore]
    public string? ResolvedBaseUrl { get; set; }

    [JsonIgnore]
    public string NormalizedBaseUrl => ResolvedBaseUrl ?? CandidateBaseUrls[0];

    [JsonIgnore]
    public string MailboxDisplayNumber => MailboxNumber.ToString("000", CultureInfo.InvariantCulture);
}

public sealed class MailboxDocument
{
    private static readonly string[] RegisteredAtFormats = ["yyyy/MM/dd HH:mm", "yyyy-MM-dd HH:mm:ss"];

    public int DocumentNumber { get; set; }
    public string DocumentName { get; set; } = "";
    public string RegisteredAtRaw { get; set; } = "";
    public int CompressionCode { get; set; }
    public string CompressionName { get; set; } = "";
    public int PageCount { get; set; }
    public int JobCode { get; set; }
    public string JobName { get; set; } = "";

    /// <summary>The device's "yyyy/MM/dd HH:mm" or Box App's "yyyy-MM-dd HH:mm:ss"; null when neither fits.</summary>
    public DateTime? RegisteredAt => DateTime.TryParseExact(
        RegisteredAtRaw, RegisteredAtFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
        ? value
        : null;
}

public sealed class MailboxListResult
{
    public int MailboxNumber { get; set; }
    public string PasswordToken { get; set; } = "";
    public string Order { get; set; } = "";
    public string MailboxName { get; set; } = "";
    public IReadOnlyDictionary<int, string> CompressionNames { get; set; } = new Dictionary<int, string>();
    public IReadOnlyDictionary<int, string> JobNames { get; set; } = new Dictionary<int, string>();
    public IReadOnlyDictionary<string, string> OutputFormats { get; set; } = new Dictionary<string, string>();
    public IReadOnlyList<MailboxDocument> Documents { get; set; } = [];
}

public sealed class DownloadRecord
{
    public string DeviceHost { get; set; } = "";
    public PullEngine Engine { get; set; }
    public int MailboxNumber { get; set; }
    public int DocumentNumber { get; set; }
    public string DocumentName { get; set; } = "";
    public string RegisteredAtRaw { get; set; } = "";
    public string OutputFormat { get; set; } = "";
    public string OutputPath { get; set; } = "";
    public long FileLength { get; set; }
    public bool OcrRequested { get; set; }
    public DateTime DownloadedAtUtc { get; set; }
    public bool IsRead { get; set; }

    [JsonIgnore]
    public string Key => string.Join(
        "|", DeviceHost, MailboxNumber, Engine, DocumentNumber, DownloadedAtUtc.ToString("O", CultureInfo.InvariantCulture));

    /// <summary>The file's length now (OCR may have rewritten it), else the length recorded at download.</summary>
    public long CurrentFileLength() => File.Exists(OutputPath) ? new FileInfo(OutputPath).Length : FileLength;
}

public sealed record DownloadLinkResult(Uri DownloadUri, Uri Referrer);
