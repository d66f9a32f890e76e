using System.Net;
using CalsaTra.FolderPuller.Core.Models;
using CalsaTra.FolderPuller.Core.Services;

namespace CalsaTra.FolderPuller.Core.Tests;

/// <summary>The pull jobs, through FolderPullerService as the app builds it, against the device stand-in.</summary>
[Collection("OcrTrial")]
public sealed class PullJobTests
{
    /// <summary>
    /// Builds a fresh service with new clients on every call. The optional legacy client lets a
    /// test inject an HttpClient whose handler fails requests on purpose, as the retry test does.
    /// </summary>
    private static FolderPullerService Service(FujiXeroxMailboxClient? legacyClient = null)
        => new(legacyClient ?? new FujiXeroxMailboxClient(), new BoxAppClient());

    [Theory]
    [InlineData("legacy", PullEngine.LegacyCentreWare)]
    [InlineData("folderscan", PullEngine.FolderScanCentreWare)]
    [InlineData("boxapp", PullEngine.BoxApp)]
    public async Task DetectsTheEngineOfEachModeAndListsTheBox(string mode, PullEngine expected)
    {
        await using var device = await StandInDevice.StartAsync(mode);
        var settings = device.Settings();

        // Detection and listing use separate service instances, so GetDocumentsAsync has to
        // resolve the engine itself instead of reusing this result.
        Assert.Equal(expected, await Service().ResolveEngineAsync(settings));
        var mailbox = await Service().GetDocumentsAsync(settings);

        // Document numbers are sorted before comparing, so the test holds whatever order an engine
        // returns them in.
        Assert.Equal([1, 2, 3], mailbox.Documents.Select(document => document.DocumentNumber).Order());
        Assert.Equal("scan2", mailbox.Documents.Single(document => document.DocumentNumber == 2).DocumentName);
        // Every engine must supply a registration time, checked here on whichever document comes
        // first.
        Assert.NotNull(mailbox.Documents[0].RegisteredAt);
    }

    [Fact]
    public async Task DownloadsNewDocumentsOnceAndRecordsThemInHistory()
    {
        await using var device = await StandInDevice.StartAsync("legacy");
        var settings = device.Settings();
        // The date and time tokens give yyyy-MM-dd and a six-digit time, and the box number is
        // padded to 001; the regex below expects exactly this.
        settings.FileNamePattern = "{date}_{time}_BOX{box}_{docNo}";
        var service = Service();

        var first = await service.DownloadNewDocumentsAsync(settings);
        var log = new List<string>();
        // Runs again on the same service with a log callback; the history written by the first run
        // must make this run download nothing.
        var second = await service.DownloadNewDocumentsAsync(settings, log.Add);

        Assert.Equal(3, first.Count);
        foreach (var record in first)
        {
            Assert.Matches($@"^\d{{4}}-\d\d-\d\d_\d{{6}}_BOX001_{record.DocumentNumber}\.pdf$", Path.GetFileName(record.OutputPath));
            Assert.Equal(File.ReadAllBytes(Path.Combine(device.BoxFolder, $"scan{record.DocumentNumber}.pdf")), File.ReadAllBytes(record.OutputPath));
        }
        Assert.Empty(second);
        Assert.Contains("새 문서 없음", log);
        // A separate store reading the save folder proves the three records were written to disk,
        // not only kept in memory.
        var history = new DownloadHistoryStore(device.SaveFolder);
        await history.LoadAsync();
        Assert.Equal(3, history.Records.Count);
    }

    [Theory]
    [InlineData(DuplicateFileHandling.RenameWithSequence, "BOX001_1_1.pdf", "old")]
    [InlineData(DuplicateFileHandling.Overwrite, "BOX001_1.pdf", "%PDF-1.4\n% document 1\n")]
    [InlineData(DuplicateFileHandling.Skip, null, "old")]
    public async Task HandlesAnExistingFileAsSet(DuplicateFileHandling handling, string? savedAs, string existingContent)
    {
        // One document, so only BOX001_1.pdf can collide with the planted file.
        await using var device = await StandInDevice.StartAsync("boxapp", documents: 1);
        var settings = device.Settings();
        settings.DuplicateFileHandling = handling;
        Directory.CreateDirectory(device.SaveFolder);
        var existing = Path.Combine(device.SaveFolder, "BOX001_1.pdf");
        File.WriteAllText(existing, "old");

        var records = await Service().DownloadNewDocumentsAsync(settings);

        // An empty result maps to null, which is the expected name in the skip case.
        Assert.Equal(savedAs, records.SingleOrDefault() is { } record ? Path.GetFileName(record.OutputPath) : null);
        Assert.Equal(existingContent, File.ReadAllText(existing));
        var history = new DownloadHistoryStore(device.SaveFolder);
        await history.LoadAsync();
        // Even a skipped document is recorded in history, so later runs do not offer it again.
        Assert.True(history.Contains(settings, PullEngine.BoxApp, 1));
    }

    [Fact]
    public async Task SavesIntoADateFolderWhenAsked()
    {
        await using var device = await StandInDevice.StartAsync("folderscan", documents: 1);
        var settings = device.Settings();
        settings.CreateDateFolder = true;

        var record = Assert.Single(await Service().DownloadNewDocumentsAsync(settings));

        // The folder name comes from the record's own timestamp in local time, not the clock at
        // assert time, so a run near midnight cannot make this flaky.
        Assert.Equal(Path.Combine(device.SaveFolder, record.DownloadedAtUtc.ToLocalTime().ToString("yyyy-MM-dd")), Path.GetDirectoryName(record.OutputPath));
    }

    [Theory]
    [InlineData("legacy")]
    [InlineData("boxapp")]
    public async Task AProtectedBoxAsksForItsPasswordAndRejectsAWrongOne(string mode)
    {
        await using var device = await StandInDevice.StartAsync(mode, password: "1234");

        // Settings() without an argument leaves UsePassword false.
        var missing = await Assert.ThrowsAnyAsync<InvalidOperationException>(() => Service().GetDocumentsAsync(device.Settings()));
        var wrong = await Assert.ThrowsAnyAsync<InvalidOperationException>(() => Service().GetDocumentsAsync(device.Settings("4321")));
        var records = await Service().DownloadNewDocumentsAsync(device.Settings("1234"));

        Assert.Contains("비밀번호가 필요합니다", missing.Message);
        Assert.Contains("비밀번호가 올바르지 않습니다", wrong.Message);
        // Either exception shape is accepted, so the same assertions cover both engines.
        Assert.True(missing is MailboxAuthenticationException { Failure: MailboxAuthenticationFailure.PasswordRequired }
            or BoxAppException { Code: BoxAppErrorCode.PasswordRequired, RequiresAuthentication: true });
        Assert.True(wrong is MailboxAuthenticationException { Failure: MailboxAuthenticationFailure.PasswordRejected }
            or BoxAppException { Code: BoxAppErrorCode.PasswordRejected, RequiresAuthentication: true });
        // With the right password the same box downloads all three documents.
        Assert.Equal(3, records.Count);
    }

    [Fact]
    public async Task AnAddressWithoutADeviceEndsInTheDetectionFailure()
    {
        // Nothing is expected to listen on loopback port 1, so every detection attempt fails.
        var settings = new PullerSettings { DeviceIp = "127.0.0.1:1", SaveFolder = Path.GetTempPath() };

        // ThrowsAsync requires exactly InvalidOperationException, unlike the ThrowsAnyAsync used
        // for the password errors above.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Service().GetDocumentsAsync(settings));

        Assert.Equal("지원 가능한 장비 방식을 찾지 못했습니다.", error.Message);
    }

    [Fact]
    public async Task ABoxAppSessionTakenByAnotherClientIsStartedAgain()
    {
        await using var device = await StandInDevice.StartAsync("boxapp");
        var settings = device.Settings();
        using var client = new BoxAppClient();
        Assert.True(await client.DetectAsync(settings));

        // The device keeps one exclusive session; another client's session ends this one.
        using var other = new BoxAppClient();
        // The second client's detection takes over the device session, so the first client's next
        // request has to start a new session.
        Assert.True(await other.DetectAsync(device.Settings()));
        var mailbox = await client.GetMailboxDocumentsAsync(settings);

        Assert.Equal(3, mailbox.Documents.Count);
        // The client reports that the file list was present in the answer after it restarted the
        // session.
        Assert.Equal("Present", client.LastFilesFieldState);
    }

    [Fact]
    public async Task RetriesAFailedDownloadUpToRetryCount()
    {
        await using var device = await StandInDevice.StartAsync("legacy", documents: 1);
        // The first three requests under /box/ fail with 503. With RetryCount 1 each run makes two
        // tries: run one uses up failures 3 and 2 and throws, and run two fails once more, then
        // succeeds. Each run logs one "retry 1/1" line, giving the two counted below.
        var failing = new FailFirstDownloads(3);
        var service = Service(new FujiXeroxMailboxClient(new HttpClient(failing), new MailboxHtmlParser()));
        var settings = device.Settings();
        settings.RetryCount = 1;
        var log = new List<string>();

        await Assert.ThrowsAsync<HttpRequestException>(() => service.DownloadNewDocumentsAsync(settings, log.Add));
        var records = await service.DownloadNewDocumentsAsync(settings, log.Add);

        Assert.Single(records);
        Assert.Equal(2, log.Count(line => line.StartsWith("다운로드 실패, 재시도 1/1")));
    }

    /// <summary>
    /// The primary-constructor parameter is mutable state shared by all requests through this
    /// handler.
    /// </summary>
    private sealed class FailFirstDownloads(int failures) : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Because of the short-circuit, only requests under /box/ use up the failure count, so
        /// detection and listing requests pass through to the real handler.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => request.RequestUri!.AbsolutePath.StartsWith("/box/") && failures-- > 0
                ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable))
                : base.SendAsync(request, cancellationToken);
    }
}
