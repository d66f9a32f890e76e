/*
 * Unit-tests the rules the pull jobs rest on. These are HTML list parsing and download-link
 * extraction, file-name patterns, log masking, history migration and read flags, certificate
 * acceptance, and how settings derive device addresses. No device or network is involved: each
 * test feeds literal input or temp folders and checks the exact result.
 */
using System.Net.Security;
using CalsaTra.FolderPuller.Core.Models;
using CalsaTra.FolderPuller.Core.Services;

namespace CalsaTra.FolderPuller.Core.Tests;

/// <summary>The rules the pull jobs rest on: list parsing, file names, log masking, history and certificates.</summary>
public sealed class RuleTests
{
    [Fact]
    public void ParserReadsBoxValuesAndRowsNewestFirst()
    {
        // The rows show the parser's rules. Row 1 maps compression 1 to "MMR" and job 0 to "Scan"
        // and decodes &amp;. Row 2's compression 5 and job 9 fall outside the cmp and job arrays,
        // so the raw numbers are kept. Row 3 has a space after its number and is not read as a
        // row. Row 4 has an unparsable date but is kept.
        const string html = """
            <script>var box=[7,'TOK%2A1','DD',3,'회계'];
            var cmp=['MH','MMR'];
            var job=['Scan'];
            var fmt=[['DocuWorks','XDW'],['PDF 문서','PDF'],['HTML','HTM']];
            [1,'2024/01/05 09:00',1,2,0,'a&amp;b',0,0,0]
            [2,'2024/01/06 10:30',5,1,9,'second',0,0,0]
            [3, '2024/01/07 10:30',0,1,0,'spaced',0,0,0]
            [4,'not a date',0,1,0,'undated',0,0,0]</script>
            """;

        var result = new MailboxHtmlParser().ParseList(html);

        // The password token is kept as written, still URL-escaped.
        Assert.Equal((7, "TOK%2A1", "DD", "회계"), (result.MailboxNumber, result.PasswordToken, result.Order, result.MailboxName));
        // Newest first: document 2 (Jan 6) comes before document 1 (Jan 5), and the undated
        // document 4 comes last.
        Assert.Equal([2, 1, 4], result.Documents.Select(document => document.DocumentNumber));
        Assert.Equal(("5", "9"), (result.Documents[0].CompressionName, result.Documents[0].JobName));
        Assert.Equal(("MMR", "Scan", "a&b"), (result.Documents[1].CompressionName, result.Documents[1].JobName, result.Documents[1].DocumentName));
        Assert.Equal(new DateTime(2024, 1, 6, 10, 30, 0), result.Documents[0].RegisteredAt);
        // Only the PDF and XDW entries of fmt become output formats; HTM is not kept.
        Assert.Equal(["PDF", "XDW"], result.OutputFormats.Keys.Order());
        Assert.Equal("PDF 문서", result.OutputFormats["PDF"]);
    }

    [Fact]
    public void ParserFallsBackToDefaultsAndFindsTheDownloadLink()
    {
        var parser = new MailboxHtmlParser();

        // A page with no script data gives box 0, an empty token, order "DD", no documents and the
        // two default output formats.
        var empty = parser.ParseList("<html></html>");

        Assert.Equal((0, "", "DD", 0), (empty.MailboxNumber, empty.PasswordToken, empty.Order, empty.Documents.Count));
        Assert.Equal(new Dictionary<string, string> { ["PDF"] = "PDF", ["TIFJPG"] = "TIFF / JPEG" }, empty.OutputFormats);
        // When several paths match, the first /box/ path with the requested extension wins; the
        // format is matched regardless of case.
        Assert.Equal("/box/001/7.pdf", parser.ExtractDownloadPath("<a href='/box/001/7.pdf'>x</a> /box/001/8.pdf", "pdf"));
        // TIFJPG accepts a .JPG link, and the &amp; entity in the href is decoded.
        Assert.Equal("/box/a&b/7.JPG", parser.ExtractDownloadPath("href=\"/box/a&amp;b/7.JPG\"", "TIFJPG"));
        // A link with no matching extension throws rather than returning null.
        Assert.Throws<InvalidOperationException>(() => parser.ExtractDownloadPath("/box/001/7.xps", "PDF"));
    }

    [Theory]
    [InlineData("{date}_{time}_BOX{box}_{docNo}", "PDF", "2026-06-18_140731_BOX001_258.pdf")]
    [InlineData("{date}_{time}_{docName}", "PDF", "2026-06-18_140731_스캔_문서_.pdf")]
    [InlineData("BOX{box}_{docNo}_{docName}", "TIFJPG", "BOX001_258_스캔_문서_.tif")]
    [InlineData("BOX{box}_{docNo}", "XDW", "BOX001_258.xdw")]
    public void FileNamesFollowThePattern(string pattern, string format, string expected)
    {
        var settings = new PullerSettings { FileNamePattern = pattern, OutputFormat = format };
        var document = new MailboxDocument { DocumentNumber = 258, DocumentName = "스캔/문서?" };

        // The name "스캔/문서?" becomes 스캔_문서_ because '/' and '?' are replaced by '_'. The default
        // mailbox number renders as 001, and the extension follows the format: .pdf, .tif or .xdw.
        Assert.Equal(expected, FileNameBuilder.Build(settings, document, new DateTime(2026, 6, 18, 14, 7, 31)));
    }

    [Fact]
    public void SanitizerMasksSecretsHeadersAndFileLinks()
    {
        // Masking covers query parameters, JSON properties, the session header value up to the
        // line end, and any URL to a /box/ file; null gives an empty string.
        Assert.Equal("PWD=[REDACTED]&BOX=1", LogSanitizer.Sanitize("PWD=s3cret&BOX=1"));
        Assert.Equal("{\"Password\":\"[REDACTED]\",\"BoxNum\":1}", LogSanitizer.Sanitize("{\"Password\":\"s3cret\",\"BoxNum\":1}"));
        Assert.Equal("X-Wui-Exclusive: [REDACTED]", LogSanitizer.Sanitize("X-Wui-Exclusive: abc def"));
        Assert.Equal("Url=[REDACTED_FILE_LINK] done", LogSanitizer.Sanitize("Url=http://10.0.0.5/box/001/7.pdf done"));
        Assert.Equal("", LogSanitizer.Sanitize(null));
    }

    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 0)]
    public async Task HistoryMovesFromTheSaveFolderOnlyWhenMigrating(bool migrate, int expected)
    {
        var root = Directory.CreateTempSubdirectory("boxscan-history-").FullName;
        var saveFolder = Path.Combine(root, "save");
        var appData = Path.Combine(root, "app");
        var settings = new PullerSettings { DeviceIp = "http://10.0.0.5/", SaveFolder = saveFolder };
        // Writes one record into history stored in the save folder itself.
        await new DownloadHistoryStore(saveFolder).AddAsync(new DownloadRecord { DeviceHost = "10.0.0.5", MailboxNumber = 1, DocumentNumber = 9, Engine = PullEngine.BoxApp });

        // The store is given an app-data folder. With migration on, the save-folder history moves
        // into app/history and its record is found. With it off, that history is not read and no
        // file appears under app/history.
        var history = new DownloadHistoryStore(saveFolder, appData, migrate);
        await history.LoadAsync();

        Assert.Equal(expected, history.Records.Count);
        Assert.Equal(migrate, history.Contains(settings, PullEngine.BoxApp, 9));
        Assert.Equal(migrate ? 1 : 0, Directory.Exists(Path.Combine(appData, "history")) ? Directory.GetFiles(Path.Combine(appData, "history")).Length : 0);
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task HistoryMarksRecordsRead()
    {
        var root = Directory.CreateTempSubdirectory("boxscan-history-").FullName;
        var history = new DownloadHistoryStore(root);
        await history.AddAsync(new DownloadRecord { DocumentNumber = 1, DownloadedAtUtc = DateTime.UtcNow });
        await history.AddAsync(new DownloadRecord { DocumentNumber = 2, DownloadedAtUtc = DateTime.UtcNow });

        // The read flag is persisted: a fresh store loading the folder sees the first record read
        // and the second unread, in the order they were added.
        await history.MarkReadAsync(history.Records[0].Key);
        var reloaded = new DownloadHistoryStore(root);
        await reloaded.LoadAsync();
        Assert.Equal([true, false], reloaded.Records.Select(record => record.IsRead));
        await reloaded.MarkAllReadAsync();
        Assert.All(reloaded.Records, record => Assert.True(record.IsRead));
        Directory.Delete(root, true);
    }

    [Theory]
    [InlineData("https://192.168.0.20/", SslPolicyErrors.RemoteCertificateChainErrors, true)]
    [InlineData("https://printer/", SslPolicyErrors.RemoteCertificateNameMismatch, true)]
    [InlineData("https://127.0.0.1:8443/", SslPolicyErrors.RemoteCertificateChainErrors, true)]
    [InlineData("https://8.8.8.8/", SslPolicyErrors.RemoteCertificateChainErrors, false)]
    [InlineData("https://device.example.com/", SslPolicyErrors.RemoteCertificateChainErrors, false)]
    [InlineData("https://device.example.com/", SslPolicyErrors.None, true)]
    public void CertificateErrorsPassOnlyForLocalDevices(string url, SslPolicyErrors errors, bool expected)
    {
        // Certificate errors are accepted for a private address, a single-label name and loopback.
        // They are rejected for a public IP or a dotted public name. A certificate without errors
        // passes for any host, even with null certificate and chain.
        Assert.Equal(expected, DeviceNetworkPolicy.ValidateCertificate(new HttpRequestMessage(HttpMethod.Get, url), null, null, errors));
    }

    [Fact]
    public void SettingsDeriveTheDeviceAddresses()
    {
        // DeviceIp is trimmed and loses its trailing slash. MailboxNumber 7 pads to "007".
        var bare = new PullerSettings { DeviceIp = " 10.0.0.5/ ", MailboxNumber = 7 };
        var withScheme = new PullerSettings { DeviceIp = "https://10.0.0.5:8443/" };

        Assert.Equal(("10.0.0.5", "007"), (bare.DeviceHost, bare.MailboxDisplayNumber));
        // A bare host yields http before https, and the first one is the normalized URL; an
        // explicit scheme and port are kept as given.
        Assert.Equal(["http://10.0.0.5", "https://10.0.0.5"], bare.CandidateBaseUrls);
        Assert.Equal("http://10.0.0.5", bare.NormalizedBaseUrl);
        Assert.Equal(("10.0.0.5:8443", "https://10.0.0.5:8443"), (withScheme.DeviceHost, withScheme.NormalizedBaseUrl));
        // Serialized settings must not contain PasswordToken.
        Assert.DoesNotContain("PasswordToken", System.Text.Json.JsonSerializer.Serialize(new PullerSettings { PasswordToken = "x" }));
    }
}
