/*
 * Coordinates pulling scanned documents from a device mailbox into a local folder, choosing
 * between a box-app client and a legacy client for each call. Each public operation first resolves
 * which engine answers, using the preferred engine or probing in a fixed order, then lists
 * documents and downloads the ones a per-folder history store has not yet recorded. Duplicate file
 * names are resolved before download, failed downloads are retried up to the configured count, and
 * PDFs may be queued for OCR. Log lines are sanitized before they reach the caller's callback or
 * the log store.
 */
using CalsaTra.FolderPuller.Core.Models;

namespace CalsaTra.FolderPuller.Core.Services;

public sealed class FolderPullerService
{
    private readonly FujiXeroxMailboxClient _legacyClient;
    private readonly BoxAppClient _boxAppClient;
    private readonly string? _applicationDataFolder;
    private readonly bool _migrateLegacyData;

    public FolderPullerService(
        FujiXeroxMailboxClient legacyClient,
        BoxAppClient? boxAppClient = null,
        string? applicationDataFolder = null,
        bool migrateLegacyData = true)
    {
        _legacyClient = legacyClient;
        // A box-app client is always present, so engine probing and error reporting can read its
        // detection state without null checks.
        _boxAppClient = boxAppClient ?? new BoxAppClient();
        // The data folder and migration flag are only handed to the history and log stores that
        // each download batch creates.
        _applicationDataFolder = applicationDataFolder;
        _migrateLegacyData = migrateLegacyData;
        OcrTrial.Resume();
    }

    /// <summary>
    /// Optional sink for engine-resolution diagnostics; messages are sanitized before invocation.
    /// </summary>
    public Action<string>? DiagnosticLog { get; set; }

    /// <summary>
    /// A connection counts as working when any engine resolves, so this runs the same probes as a
    /// download.
    /// </summary>
    public async Task<bool> TestConnectionAsync(PullerSettings settings, CancellationToken cancellationToken = default)
        => await ResolveEngineAsync(settings, cancellationToken) != PullEngine.Unknown;

    public async Task<MailboxListResult> GetDocumentsAsync(PullerSettings settings, CancellationToken cancellationToken = default)
    {
        var engine = await ResolveEngineAsync(settings, cancellationToken);
        LogEngineDiagnostic("GetDocuments", settings, engine);
        return engine switch
        {
            PullEngine.LegacyCentreWare or PullEngine.FolderScanCentreWare => await _legacyClient.GetMailboxDocumentsAsync(settings, cancellationToken),
            PullEngine.BoxApp => await _boxAppClient.GetMailboxDocumentsAsync(settings, cancellationToken),
            _ => throw CreateEngineDetectionException(settings)
        };
    }

    /// <summary>
    /// Passing int.MaxValue as the batch size means every document not already in history is
    /// downloaded in one call.
    /// </summary>
    public Task<IReadOnlyList<DownloadRecord>> DownloadNewDocumentsAsync(
        PullerSettings settings,
        Action<string>? log = null,
        CancellationToken cancellationToken = default)
        => DownloadBatchAsync(settings, int.MaxValue, null, log, cancellationToken);

    public async Task<IReadOnlyList<DownloadRecord>> DownloadBatchAsync(
        PullerSettings settings,
        int batchSize,
        Action<string, int>? mailboxListed,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        // A zero or negative size is rejected because the loop compares an increasing counter to
        // it for equality.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(batchSize);
        Directory.CreateDirectory(settings.SaveFolder);
        var history = new DownloadHistoryStore(settings.SaveFolder, _applicationDataFolder, _migrateLegacyData);
        var logStore = new LogStore(settings.SaveFolder, _applicationDataFolder);
        // Sanitizes once so the callback and the log store receive the same text.
        async Task WriteLogAsync(string message)
        {
            var sanitized = LogSanitizer.Sanitize(message);
            log?.Invoke(sanitized);
            await logStore.WriteAsync(sanitized, cancellationToken);
        }
        // History must be loaded before the counting and skip checks below, or every listed
        // document would look new.
        await history.LoadAsync(cancellationToken);
        var engine = await ResolveEngineAsync(settings, cancellationToken);
        // Unknown is rejected here, because the listing call below would otherwise fall through to
        // the legacy client.
        if (engine == PullEngine.Unknown)
        {
            LogEngineDiagnostic("DownloadNewDocuments", settings, engine);
            throw CreateEngineDetectionException(settings);
        }

        LogEngineDiagnostic("DownloadNewDocuments", settings, engine);
        var mailbox = engine == PullEngine.BoxApp
            ? await _boxAppClient.GetMailboxDocumentsAsync(settings, cancellationToken)
            : await _legacyClient.GetMailboxDocumentsAsync(settings, cancellationToken);
        await WriteLogAsync($"박스 {settings.MailboxDisplayNumber} 문서 {mailbox.Documents.Count}개 조회");
        var downloaded = new List<DownloadRecord>();
        // The query is lazy, so the count below and the loop each enumerate it in document-number
        // order.
        var ordered = mailbox.Documents.OrderBy(item => item.DocumentNumber);
        // Reports how many listed documents are new before any download, using the same history
        // check as the loop.
        mailboxListed?.Invoke(mailbox.MailboxName, ordered.Count(item => !history.Contains(settings, engine, item.DocumentNumber)));

        int processed = 0;
        foreach (var document in ordered)
        {
            // Only new documents count toward the batch: with a size of 2 and documents 1 to 5
            // where 1 is in history, 2 and 3 are downloaded and the loop stops before 4.
            if (processed == batchSize) break;
            cancellationToken.ThrowIfCancellationRequested();
            if (history.Contains(settings, engine, document.DocumentNumber))
            {
                await WriteLogAsync($"건너뜀: 문서 {document.DocumentNumber} 이미 처리됨");
                continue;
            }
            processed++;

            // Local time drives the date folder and file name; the record stores it converted to
            // UTC.
            var downloadedAt = DateTime.Now;
            var targetDirectory = settings.CreateDateFolder
                ? Path.Combine(settings.SaveFolder, downloadedAt.ToString("yyyy-MM-dd"))
                : settings.SaveFolder;
            Directory.CreateDirectory(targetDirectory);
            var fileName = FileNameBuilder.Build(settings, document, downloadedAt);
            var requestedPath = Path.Combine(targetDirectory, fileName);
            var destination = ResolveDestinationPath(requestedPath, settings.DuplicateFileHandling);
            // Null means Skip mode met an existing file; that file's length is recorded so the
            // document counts as handled and is not offered again, but it is not returned as
            // downloaded.
            if (destination is null)
            {
                var existingRecord = CreateRecord(settings, engine, document, requestedPath, new FileInfo(requestedPath).Length, downloadedAt);
                await history.AddAsync(existingRecord, cancellationToken);
                await WriteLogAsync("중복 파일 건너뜀: " + fileName);
                continue;
            }
            var resolvedFileName = Path.GetFileName(destination);
            // Disposed at the end of each iteration; null in every mode other than Overwrite,
            // where the download writes over an existing path.
            using var destinationLock = settings.DuplicateFileHandling == DuplicateFileHandling.Overwrite
                ? await OcrTrial.LockOverwriteAsync(cancellationToken)
                : null;
            var length = await DownloadWithRetryAsync(settings, engine, document, destination, resolvedFileName, WriteLogAsync, cancellationToken);
            var record = CreateRecord(settings, engine, document, destination, length, downloadedAt);
            // Not cancellable, so a file already written is still recorded even if cancellation
            // arrives at this point.
            await history.AddAsync(record, CancellationToken.None);
            downloaded.Add(record);
            if (settings.OcrEnabled && Path.GetExtension(destination).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                // A queueing failure is logged and swallowed, because the file and its history
                // record are already saved.
                try { await OcrTrial.EnqueueAsync(destination); }
                catch (Exception ex) { await WriteLogAsync("OCR 대기열 등록 실패 · 원본 저장됨: " + ex.Message); }
            }
            await WriteLogAsync($"다운로드 완료: {resolvedFileName} ({length:N0} bytes)");
        }

        // Also logged when every listed document was skipped or had a duplicate name.
        if (downloaded.Count == 0) await WriteLogAsync("새 문서 없음");
        return downloaded;
    }

    public async Task<PullEngine> ResolveEngineAsync(PullerSettings settings, CancellationToken cancellationToken = default)
    {
        // An explicit preference probes only that engine; a failed probe yields Unknown instead of
        // trying the others.
        if (settings.PreferredEngine == PullEngine.BoxApp)
            return await _boxAppClient.DetectAsync(settings, cancellationToken) ? PullEngine.BoxApp : PullEngine.Unknown;
        if (settings.PreferredEngine == PullEngine.LegacyCentreWare)
            return await _legacyClient.TestConnectionAsync(settings, cancellationToken) ? PullEngine.LegacyCentreWare : PullEngine.Unknown;
        if (settings.PreferredEngine == PullEngine.FolderScanCentreWare)
            return await _legacyClient.DetectFolderScanAsync(settings, cancellationToken) ? PullEngine.FolderScanCentreWare : PullEngine.Unknown;

        if (await _boxAppClient.DetectAsync(settings, cancellationToken)) return PullEngine.BoxApp;
        // Automatic detection tries the box app first; when its last probe says not to fall back,
        // the legacy probes are skipped.
        if (_boxAppClient.LastDetectionStopsFallback) return PullEngine.Unknown;
        if (await _legacyClient.DetectFolderScanAsync(settings, cancellationToken))
            return PullEngine.FolderScanCentreWare;
        if (await _legacyClient.TestConnectionAsync(settings, cancellationToken))
            return PullEngine.LegacyCentreWare;
        return PullEngine.Unknown;
    }

    /// <summary>
    /// Reads the box-app client's last detection state, so it must be called after a resolution
    /// that probed that client; otherwise a generic error is returned.
    /// </summary>
    private Exception CreateEngineDetectionException(PullerSettings settings)
    {
        if (_boxAppClient.LastDetectionErrorCode is { } code)
            return new BoxAppException(
                code,
                settings.MailboxNumber,
                null,
                _boxAppClient.LastDetectionStatusCode);
        return new InvalidOperationException("지원 가능한 장비 방식을 찾지 못했습니다.");
    }

    private void LogEngineDiagnostic(string action, PullerSettings settings, PullEngine engine)
        => DiagnosticLog?.Invoke(LogSanitizer.Sanitize(
            $"EngineDiag Action={action} ResolvedEngine={engine} " +
            $"BaseUrl={settings.NormalizedBaseUrl} Box={settings.MailboxDisplayNumber}"));

    private async Task<long> DownloadWithRetryAsync(
        PullerSettings settings,
        PullEngine engine,
        MailboxDocument document,
        string destination,
        string fileName,
        Func<string, Task> writeLogAsync,
        CancellationToken cancellationToken)
    {
        // Negative counts become zero, giving RetryCount + 1 attempts in total.
        int retryCount = Math.Max(0, settings.RetryCount);
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                await writeLogAsync($"추출 링크 생성: 문서 {document.DocumentNumber} ({document.DocumentName})");
                // A fresh download link is created on every attempt, not reused from a failed one.
                var link = engine == PullEngine.BoxApp
                    ? await _boxAppClient.CreateDownloadLinkAsync(settings, document, cancellationToken)
                    : await _legacyClient.CreateDownloadLinkAsync(settings, document, cancellationToken);
                await writeLogAsync("다운로드 시작: " + fileName);
                return engine == PullEngine.BoxApp
                    ? await _boxAppClient.DownloadAsync(settings, link.DownloadUri, link.Referrer, destination, cancellationToken)
                    : await _legacyClient.DownloadAsync(settings, link.DownloadUri, link.Referrer, destination, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (MailboxAuthenticationException)
            {
                throw;
            }
            catch (BoxAppException ex) when (!ex.IsRetryable)
            {
                throw;
            }
            catch (Exception ex) when (attempt < retryCount)
            {
                await writeLogAsync($"다운로드 실패, 재시도 {attempt + 1}/{retryCount}: " + LogSanitizer.Sanitize(ex.Message));
                // The delay observes the token, so cancelling during the wait ends the retries.
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            }
        }
    }

    private static string? ResolveDestinationPath(string requestedPath, DuplicateFileHandling handling)
    {
        // Existing files are handled by mode: Overwrite keeps the path, Skip returns null, and any
        // other mode searches for a numbered name.
        if (!File.Exists(requestedPath)) return requestedPath;
        if (handling == DuplicateFileHandling.Overwrite) return requestedPath;
        if (handling == DuplicateFileHandling.Skip) return null;
        var directory = Path.GetDirectoryName(requestedPath)!;
        var name = Path.GetFileNameWithoutExtension(requestedPath);
        var extension = Path.GetExtension(requestedPath);
        // Tries suffixes from 1 upward, so with scan.pdf and scan_1.pdf present the result is
        // scan_2.pdf.
        for (int sequence = 1; ; sequence++)
        {
            var candidate = Path.Combine(directory, $"{name}_{sequence}{extension}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    /// <summary>
    /// OcrRequested copies the setting even for non-PDF files, and every new record starts unread.
    /// </summary>
    private static DownloadRecord CreateRecord(
        PullerSettings settings,
        PullEngine engine,
        MailboxDocument document,
        string destination,
        long length,
        DateTime downloadedAt)
        => new()
        {
            DeviceHost = settings.DeviceHost,
            Engine = engine,
            MailboxNumber = settings.MailboxNumber,
            DocumentNumber = document.DocumentNumber,
            DocumentName = document.DocumentName,
            RegisteredAtRaw = document.RegisteredAtRaw,
            OutputFormat = settings.OutputFormat,
            OutputPath = destination,
            FileLength = length,
            OcrRequested = settings.OcrEnabled,
            DownloadedAtUtc = downloadedAt.ToUniversalTime(),
            IsRead = false
        };
}
