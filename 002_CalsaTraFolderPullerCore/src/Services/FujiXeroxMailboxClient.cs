/*
 * Talks to a multifunction device's web pages over HTTP to find which base URL answers, list the
 * documents in a mailbox, build a download link for one document and save that file to disk.
 * Listing goes through GetMailboxDocumentsAsync, which either posts the password form or posts the
 * public list form. The password path caches the token the device returns, together with the base
 * URL and mailbox number it belongs to, under one lock. The URL builders read that cached token,
 * so for a password mailbox a successful list call must come before CreateDownloadLinkAsync, whose
 * two returned URIs then feed DownloadAsync. Responses are decoded by charset and checked for
 * password and error pages, which become MailboxAuthenticationException values and usually clear
 * the cache.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CalsaTra.FolderPuller.Core.Models;

namespace CalsaTra.FolderPuller.Core.Services;

public sealed class FujiXeroxMailboxClient : IDisposable
{
    /// <summary>
    /// Owned by this instance: Dispose disposes it even when the caller passed it in through the
    /// second constructor.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly MailboxHtmlParser _parser;
    /// <summary>
    /// Guards the three cached-authentication fields below, which are only read or written under
    /// this lock and always as a group.
    /// </summary>
    private readonly object _authenticationSync = new();
    /// <summary>
    /// A null token means nothing is cached, and a mailbox number of 0 goes with that empty state.
    /// </summary>
    private string? _authenticatedBaseUrl;
    private int _authenticatedMailboxNumber;
    private string? _authenticatedPasswordToken;

    /// <summary>
    /// Registers the code-page encodings so that ReadHtmlAsync can get euc-kr from
    /// Encoding.GetEncoding; without this, .NET Core throws for that name and the page falls back
    /// to UTF-8.
    /// </summary>
    static FujiXeroxMailboxClient()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Cookies are kept, so a session cookie the device sets carries over to later requests made by
    /// this client; redirects are followed automatically.
    /// </summary>
    public FujiXeroxMailboxClient()
        : this(
            new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = true,
                UseCookies = true,
                ServerCertificateCustomValidationCallback = DeviceNetworkPolicy.ValidateCertificate
            }),
            new MailboxHtmlParser())
    {
    }

    public FujiXeroxMailboxClient(HttpClient httpClient, MailboxHtmlParser parser)
    {
        _httpClient = httpClient;
        _parser = parser;
    }

    /// <summary>
    /// Receives each diagnostic line after LogSanitizer has run on it; only traffic for password
    /// mailboxes is reported.
    /// </summary>
    public Action<string>? DiagnosticLog { get; set; }

    /// <summary>
    /// Counts as connected when scan.htm returns a success status at any candidate URL.
    /// </summary>
    public async Task<bool> TestConnectionAsync(PullerSettings settings, CancellationToken cancellationToken = default)
    {
        return await ProbeEndpointAsync(settings, "scan.htm", cancellationToken);
    }

    public async Task<bool> DetectFolderScanAsync(PullerSettings settings, CancellationToken cancellationToken = default)
    {
        return await ProbeEndpointAsync(settings, "hdscan.htm", cancellationToken);
    }

    /// <summary>
    /// Tries each candidate base URL in order and stops at the first one that returns a success
    /// status. A non-success status, the per-candidate timeout or a connection error only moves on
    /// to the next candidate.
    /// </summary>
    private async Task<bool> ProbeEndpointAsync(PullerSettings settings, string endpoint, CancellationToken cancellationToken)
    {
        foreach (var candidateBaseUrl in settings.CandidateBaseUrls)
        {
            // Written before the request, so on success the candidate that answered is the one
            // left in settings.
            settings.ResolvedBaseUrl = candidateBaseUrl;
            try
            {
                using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Each candidate gets at most 10 seconds, and the caller's token can still cancel
                // it sooner.
                probeCts.CancelAfter(TimeSpan.FromSeconds(10));
                using var request = CreateRequest(HttpMethod.Get, settings.NormalizedBaseUrl + "/" + endpoint, settings);
                using var response = await _httpClient.SendAsync(request, probeCts.Token);
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // 이 후보는 응답이 없어 실패했습니다. 다음 후보 URL을 시도합니다.
            }
            catch when (!cancellationToken.IsCancellationRequested)
            {
                // 이 후보는 연결할 수 없었습니다. 다음 후보 URL을 시도합니다.
            }
        }

        // Clearing the value keeps a failed probe from leaving the last tried candidate in place.
        // Cancellation by the caller is excluded by the catch filters, so it propagates instead of
        // reaching this point.
        settings.ResolvedBaseUrl = null;
        return false;
    }

    public async Task<MailboxListResult> GetMailboxDocumentsAsync(PullerSettings settings, CancellationToken cancellationToken = default)
    {
        // Drops a cached token that belongs to another URL or mailbox before a path is chosen.
        EnsureAuthenticationScope(settings);

        if (settings.UsePassword)
        {
            // A password mailbox with a blank token fails at once, without any request, and loses
            // any cached token.
            if (string.IsNullOrWhiteSpace(settings.PasswordToken))
            {
                ResetAuthentication();
                throw new MailboxAuthenticationException(settings.MailboxNumber, MailboxAuthenticationFailure.PasswordRequired);
            }

            // Posting the password also returns the list page, so no second list request is made.
            return await AuthenticateMailboxAsync(settings, cancellationToken);
        }

        // A public mailbox needs no token, so any cached one is discarded.
        ResetAuthentication();

        return await GetPublicMailboxDocumentsAsync(settings, cancellationToken);
    }

    public void ResetAuthentication()
    {
        lock (_authenticationSync)
        {
            _authenticatedBaseUrl = null;
            _authenticatedMailboxNumber = 0;
            _authenticatedPasswordToken = null;
        }
    }

    /// <summary>
    /// True only when a non-blank token is cached for this exact mailbox number and base URL; the
    /// URL is compared without regard to case.
    /// </summary>
    public bool IsAuthenticatedFor(PullerSettings settings)
    {
        lock (_authenticationSync)
        {
            return !string.IsNullOrWhiteSpace(_authenticatedPasswordToken)
                && _authenticatedMailboxNumber == settings.MailboxNumber
                && string.Equals(_authenticatedBaseUrl, settings.NormalizedBaseUrl, StringComparison.OrdinalIgnoreCase);
        }
    }

    public async Task<DownloadLinkResult> CreateDownloadLinkAsync(
        PullerSettings settings,
        MailboxDocument document,
        CancellationToken cancellationToken = default)
    {
        // Throws PasswordRequired before any request when a password mailbox has no cached token
        // in scope.
        var linkUrl = BuildDownloadLinkUrl(settings, document.DocumentNumber, settings.OutputFormat);
        using var request = CreateRequest(HttpMethod.Get, linkUrl, settings);
        // The referrer names the page the list came from: the password form for protected
        // mailboxes, the list page otherwise.
        request.Headers.Referrer = settings.UsePassword
            ? new Uri(settings.NormalizedBaseUrl + "/PBPWD.cmd")
            : new Uri(settings.NormalizedBaseUrl + "/PBDOCLST.cmd");

        var html = await SendForHtmlAsync(request, "문서 추출 링크 생성", settings, cancellationToken);
        // The device answers with an HTML page, and the parser pulls from it the path of the file
        // in the chosen format; that path is then appended to the base URL.
        var downloadPath = _parser.ExtractDownloadPath(html, settings.OutputFormat);

        // The link URL is returned as well so DownloadAsync can send it as the referrer.
        return new DownloadLinkResult(
            new Uri(settings.NormalizedBaseUrl + downloadPath),
            new Uri(linkUrl));
    }

    public async Task<long> DownloadAsync(
        PullerSettings settings,
        Uri downloadUri,
        Uri referrer,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        // Runs before the request, so even a request that fails has already removed any earlier
        // .tmp for this destination.
        var tmpPath = PrepareDownload(destinationPath);

        using var request = CreateRequest(HttpMethod.Get, downloadUri.ToString(), settings);
        request.Headers.Referrer = referrer;
        // ResponseHeadersRead lets the body stream straight to disk instead of being buffered in
        // memory first.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // A failure status throws before the .tmp file is created.
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"PDF 다운로드에 실패했습니다. 복합기 응답: HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
        }

        return await SaveDownloadAsync(response.Content, tmpPath, destinationPath, cancellationToken);
    }

    /// <summary>
    /// Makes the destination's folder and removes a .tmp left by an earlier attempt, before the
    /// request is sent, and returns the .tmp path. The Box App client downloads by the same rules.
    /// </summary>
    internal static string PrepareDownload(string destinationPath)
    {
        // The result of GetDirectoryName is taken as non-null, so destinationPath must have a
        // parent folder.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);

        // The .tmp file sits beside the destination, so the later File.Move stays within one
        // folder.
        var tmpPath = destinationPath + ".tmp";
        if (File.Exists(tmpPath))
        {
            File.Delete(tmpPath);
        }

        return tmpPath;
    }

    /// <summary>
    /// Streams a successful response into the .tmp file and moves it over the destination only
    /// when it is not empty.
    /// </summary>
    internal static async Task<long> SaveDownloadAsync(HttpContent content, string tmpPath, string destinationPath, CancellationToken cancellationToken)
    {
        // The using blocks close both streams before the size is read, so FileInfo sees the full
        // written length.
        await using (var input = await content.ReadAsStreamAsync(cancellationToken))
        await using (var output = File.Create(tmpPath))
        {
            await input.CopyToAsync(output, cancellationToken);
        }

        var fileSize = new FileInfo(tmpPath).Length;
        // An empty body throws and leaves the .tmp file in place; the next PrepareDownload for the
        // same destination deletes it.
        if (fileSize == 0)
        {
            throw new InvalidOperationException("다운로드된 파일 크기가 0입니다.");
        }

        // File.Move without overwrite throws when the target exists, so an earlier copy is deleted
        // first; the destination is briefly absent between the two steps.
        if (File.Exists(destinationPath))
        {
            File.Delete(destinationPath);
        }

        File.Move(tmpPath, destinationPath);

        return fileSize;
    }

    /// <summary>
    /// For a password mailbox this throws PasswordRequired unless a list call has cached a token
    /// for the same URL and mailbox.
    /// </summary>
    public string BuildListUrl(PullerSettings settings)
    {
        var passwordToken = GetPasswordTokenForRequest(settings);
        return BuildListUrl(settings, passwordToken);
    }

    public string BuildDownloadLinkUrl(PullerSettings settings, int documentNumber, string outputFormat)
    {
        var passwordToken = GetPasswordTokenForRequest(settings);
        // The document number is sent with a trailing slash and then escaped, so document 12
        // becomes 12%2F. The format is uppercased, so pdf becomes PDF.
        var doc = Uri.EscapeDataString($"{documentNumber}/");
        var form = Uri.EscapeDataString(outputFormat.ToUpperInvariant());
        return $"{settings.NormalizedBaseUrl}/PBDOCLNK.cmd?BOX={settings.MailboxNumber}&PWD={EncodePwd(passwordToken)}&ORD=DD&DGACNT=&GACNT=&ACNTUID=&DOC={doc}&FORM={form}&PAGE=&SMNL=0&HCMP=0&ICMP=0&NCOLOR=false";
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }

    /// <summary>
    /// Every request carries the configured User-Agent and accepts any media type.
    /// </summary>
    private static HttpRequestMessage CreateRequest(HttpMethod method, string url, PullerSettings settings)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.UserAgent.ParseAdd(settings.UserAgent);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
        return request;
    }

    /// <summary>
    /// Requests a single page: LTOP=1, LNUM=100 and PAGE=1, so at most the first 100 entries are
    /// asked for.
    /// </summary>
    private async Task<MailboxListResult> GetPublicMailboxDocumentsAsync(PullerSettings settings, CancellationToken cancellationToken)
    {
        using var request = CreateFormRequest(
            settings.NormalizedBaseUrl + "/PBDOCLST.cmd",
            settings,
            [
                new KeyValuePair<string, string>("BOX", settings.MailboxNumber.ToString()),
                new KeyValuePair<string, string>("ORD", "DD"),
                new KeyValuePair<string, string>("SET", "1"),
                new KeyValuePair<string, string>("LTOP", "1"),
                new KeyValuePair<string, string>("LNUM", "100"),
                new KeyValuePair<string, string>("PAGE", "1")
            ]);
        request.Headers.Referrer = new Uri(settings.NormalizedBaseUrl + "/scpblst.htm");

        var html = await SendForHtmlAsync(request, "박스 폴더 문서 목록 조회", settings, cancellationToken);
        return ParseMailboxList(settings, html);
    }

    /// <summary>
    /// Sends the password the user entered rather than a cached token. It has its own send path
    /// instead of SendForHtmlAsync, so a 503 password error page maps to PasswordRejected rather
    /// than SessionExpired.
    /// </summary>
    private async Task<MailboxListResult> AuthenticateMailboxAsync(PullerSettings settings, CancellationToken cancellationToken)
    {
        using var request = CreateFormRequest(
            settings.NormalizedBaseUrl + "/PBPWD.cmd",
            settings,
            [
                new KeyValuePair<string, string>("PWD", settings.PasswordToken),
                new KeyValuePair<string, string>("SET", "1"),
                new KeyValuePair<string, string>("BOX", settings.MailboxNumber.ToString()),
                new KeyValuePair<string, string>("ORD", "DD")
            ]);
        request.Headers.Referrer = new Uri(settings.NormalizedBaseUrl + "/PBDOCLST.cmd");
        // The form summary is built by hand with the password already replaced, so the real value
        // never reaches the log.
        LogLegacyRequest(settings, "AuthenticateMailbox", request, true, $"PWD=[REDACTED];SET=1;BOX={settings.MailboxNumber};ORD=DD");

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var html = await ReadHtmlAsync(response.Content, cancellationToken);
        LogLegacyResponse(settings, "AuthenticateMailbox", response, html, !response.IsSuccessStatusCode);

        if (!response.IsSuccessStatusCode)
        {
            if (response.StatusCode == HttpStatusCode.ServiceUnavailable && IsPasswordErrorPage(html))
            {
                ResetAuthentication();
                throw new MailboxAuthenticationException(settings.MailboxNumber, MailboxAuthenticationFailure.PasswordRejected);
            }

            throw CreateHttpFailure("박스 비밀번호 인증", response);
        }

        var result = ParseMailboxList(settings, html);
        // A success status alone is not enough: a response that carries no token is treated as a
        // rejected password.
        if (string.IsNullOrWhiteSpace(result.PasswordToken))
        {
            ResetAuthentication();
            throw new MailboxAuthenticationException(settings.MailboxNumber, MailboxAuthenticationFailure.PasswordRejected);
        }

        LogLegacyDiagnostic(
            "LegacyDiag Step=AuthenticateMailbox Status=OK BoxDisplay=" + settings.MailboxDisplayNumber + " " +
            $"BoxRequestValue={settings.MailboxNumber} PasswordTokenReceived=True");
        // The token cached here is the one the device returned, not the one typed in; the URL
        // builders later send it as PWD.
        SetAuthenticatedPasswordToken(settings, result.PasswordToken);
        return result;
    }

    /// <summary>
    /// Sends an already-obtained token in a GET to the list URL. A token in the response replaces
    /// the cached one, and any authentication failure clears the cache before it is rethrown.
    /// </summary>
    private async Task<MailboxListResult> GetAuthenticatedMailboxDocumentsAsync(
        PullerSettings settings,
        string passwordToken,
        CancellationToken cancellationToken)
    {
        var listUrl = BuildListUrl(settings, passwordToken);
        using var request = CreateRequest(HttpMethod.Get, listUrl, settings);
        request.Headers.Referrer = new Uri(settings.NormalizedBaseUrl + "/PBPWD.cmd");

        try
        {
            var html = await SendForHtmlAsync(request, "보호된 박스 문서 목록 조회", settings, cancellationToken);
            var result = ParseMailboxList(settings, html);
            if (!string.IsNullOrWhiteSpace(result.PasswordToken))
            {
                SetAuthenticatedPasswordToken(settings, result.PasswordToken);
            }

            return result;
        }
        catch (MailboxAuthenticationException)
        {
            ResetAuthentication();
            throw;
        }
    }

    /// <summary>
    /// A page that yields neither a mailbox number nor any document is treated as unreadable; a
    /// mailbox number with zero documents is still a valid empty list.
    /// </summary>
    private MailboxListResult ParseMailboxList(PullerSettings settings, string html)
    {
        var result = _parser.ParseList(html);
        if (result.MailboxNumber == 0 && result.Documents.Count == 0)
        {
            throw new InvalidOperationException(
                "박스 " + settings.MailboxDisplayNumber + "의 문서 목록을 읽지 못했습니다. 박스 번호와 복합기 상태를 확인하세요.");
        }

        return result;
    }

    /// <summary>
    /// Shared send path for list and link pages. A 503 with a password error page means the cached
    /// token no longer works, so the cache is cleared and SessionExpired is thrown; other failure
    /// statuses become HttpRequestException. A successful response that looks like a password form
    /// throws PasswordRequired but leaves the cache as it is.
    /// </summary>
    private async Task<string> SendForHtmlAsync(
        HttpRequestMessage request,
        string operation,
        PullerSettings settings,
        CancellationToken cancellationToken)
    {
        LogLegacyRequest(settings, operation, request, settings.UsePassword);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var html = await ReadHtmlAsync(response.Content, cancellationToken);
        // The response preview is added when the status fails or the body looks like a password
        // form.
        LogLegacyResponse(settings, operation, response, html, !response.IsSuccessStatusCode || IsPasswordEntryPage(html));

        if (!response.IsSuccessStatusCode)
        {
            if (response.StatusCode == HttpStatusCode.ServiceUnavailable && IsPasswordErrorPage(html))
            {
                ResetAuthentication();
                throw new MailboxAuthenticationException(settings.MailboxNumber, MailboxAuthenticationFailure.SessionExpired);
            }

            throw CreateHttpFailure(operation, response);
        }

        if (IsPasswordEntryPage(html))
        {
            throw new MailboxAuthenticationException(settings.MailboxNumber, MailboxAuthenticationFailure.PasswordRequired);
        }

        return html;
    }

    /// <summary>
    /// Does nothing for public mailboxes. The URL, referrer and form are each sanitized here, and
    /// LogLegacyDiagnostic sanitizes the whole line again.
    /// </summary>
    private void LogLegacyRequest(
        PullerSettings settings,
        string step,
        HttpRequestMessage request,
        bool passwordUsed,
        string? formSummary = null)
    {
        if (!settings.UsePassword)
        {
            return;
        }

        var referrer = request.Headers.Referrer is null ? "" : " Referrer=" + CreateSafeUrlForLog(request.Headers.Referrer);
        var form = string.IsNullOrWhiteSpace(formSummary) ? "" : " Form=" + LogSanitizer.Sanitize(formSummary);
        // Any engine value other than FolderScanCentreWare is logged under the legacy engine name.
        var engine = settings.PreferredEngine == PullEngine.FolderScanCentreWare
            ? PullEngine.FolderScanCentreWare.ToString()
            : PullEngine.LegacyCentreWare.ToString();
        LogLegacyDiagnostic(
            $"LegacyDiag Engine={engine} Client=FujiXeroxMailboxClient Step={NormalizeStep(step)} " +
            $"Method={request.Method.Method} Url={CreateSafeUrlForLog(request.RequestUri)} " +
            $"BoxDisplay={settings.MailboxDisplayNumber} BoxRequestValue={settings.MailboxNumber} " +
            $"PasswordUsed={passwordUsed}{referrer}{form}");
    }

    private void LogLegacyResponse(
        PullerSettings settings,
        string step,
        HttpResponseMessage response,
        string html,
        bool includePreview)
    {
        if (!settings.UsePassword)
        {
            return;
        }

        LogLegacyDiagnostic(
            $"LegacyDiag Step={NormalizeStep(step)} StatusCode={(int)response.StatusCode} " +
            $"Reason={response.ReasonPhrase ?? ""} BoxDisplay={settings.MailboxDisplayNumber} " +
            $"BoxRequestValue={settings.MailboxNumber}");

        if (includePreview)
        {
            LogLegacyDiagnostic("LegacyDiag Step=" + NormalizeStep(step) + " ResponsePreview=" + CreateResponsePreview(html));
        }
    }

    private void LogLegacyDiagnostic(string message)
    {
        DiagnosticLog?.Invoke(LogSanitizer.Sanitize(message));
    }

    /// <summary>
    /// The values become a URL-encoded POST body, with the same headers that CreateRequest sets.
    /// </summary>
    private static HttpRequestMessage CreateFormRequest(
        string url,
        PullerSettings settings,
        IEnumerable<KeyValuePair<string, string>> formValues)
    {
        var request = CreateRequest(HttpMethod.Post, url, settings);
        request.Content = new FormUrlEncodedContent(formValues);
        return request;
    }

    /// <summary>
    /// Keeps the cache only while it matches the base URL (compared without regard to case) and the
    /// mailbox number in settings; a change to either clears all three fields. When nothing is
    /// cached it does nothing.
    /// </summary>
    private void EnsureAuthenticationScope(PullerSettings settings)
    {
        lock (_authenticationSync)
        {
            if (_authenticatedPasswordToken is null)
            {
                return;
            }

            if (!string.Equals(_authenticatedBaseUrl, settings.NormalizedBaseUrl, StringComparison.OrdinalIgnoreCase)
                || _authenticatedMailboxNumber != settings.MailboxNumber)
            {
                _authenticatedBaseUrl = null;
                _authenticatedMailboxNumber = 0;
                _authenticatedPasswordToken = null;
            }
        }
    }

    /// <summary>
    /// Returns the token only when both the URL and the mailbox match, so a token cached for one
    /// mailbox is not sent for another.
    /// </summary>
    private string? GetAuthenticatedPasswordToken(PullerSettings settings)
    {
        lock (_authenticationSync)
        {
            return string.Equals(_authenticatedBaseUrl, settings.NormalizedBaseUrl, StringComparison.OrdinalIgnoreCase)
                && _authenticatedMailboxNumber == settings.MailboxNumber
                ? _authenticatedPasswordToken
                : null;
        }
    }

    private void SetAuthenticatedPasswordToken(PullerSettings settings, string passwordToken)
    {
        lock (_authenticationSync)
        {
            _authenticatedBaseUrl = settings.NormalizedBaseUrl;
            _authenticatedMailboxNumber = settings.MailboxNumber;
            _authenticatedPasswordToken = passwordToken;
        }
    }

    /// <summary>
    /// Public mailboxes send an empty PWD. Password mailboxes need a cached token in scope, or
    /// PasswordRequired is thrown.
    /// </summary>
    private string GetPasswordTokenForRequest(PullerSettings settings)
    {
        if (!settings.UsePassword)
        {
            return "";
        }

        EnsureAuthenticationScope(settings);
        return GetAuthenticatedPasswordToken(settings)
            ?? throw new MailboxAuthenticationException(settings.MailboxNumber, MailboxAuthenticationFailure.PasswordRequired);
    }

    private static string BuildListUrl(PullerSettings settings, string passwordToken)
    {
        return $"{settings.NormalizedBaseUrl}/PBDOCLST.cmd?BOX={settings.MailboxNumber}&PWD={EncodePwd(passwordToken)}&ORD=DD&DGACNT=&GACNT=&ACNTUID=";
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so any page that mentions PBPWD.cmd counts, while a page
    /// with a PWD input counts only if it lacks "var box=". For example, a list page with both a
    /// PWD field and "var box=" is not treated as a password form.
    /// </summary>
    private static bool IsPasswordEntryPage(string html)
    {
        return html.Contains("PBPWD.cmd", StringComparison.OrdinalIgnoreCase)
            || html.Contains("name=\"PWD\"", StringComparison.OrdinalIgnoreCase)
            && !html.Contains("var box=", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRequestErrorPage(string html)
    {
        return html.Contains("REQUEST: ERROR", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Needs the request-error marker plus the password word in Korean, matched exactly, or in
    /// English, matched without regard to case.
    /// </summary>
    private static bool IsPasswordErrorPage(string html)
    {
        return IsRequestErrorPage(html)
            && (html.Contains("비밀번호", StringComparison.Ordinal)
                || html.Contains("password", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The Content-Type charset takes priority, with surrounding quotes removed. Without one, the
    /// raw bytes are scanned as ASCII for a charset=EUC-KR declaration. An unknown charset name
    /// makes GetEncoding throw ArgumentException, and the bytes are then read as UTF-8, just as
    /// when no charset is found.
    /// </summary>
    private static async Task<string> ReadHtmlAsync(HttpContent content, CancellationToken cancellationToken)
    {
        var bytes = await content.ReadAsByteArrayAsync(cancellationToken);
        var charset = content.Headers.ContentType?.CharSet?.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(charset)
            && Encoding.ASCII.GetString(bytes).Contains("charset=EUC-KR", StringComparison.OrdinalIgnoreCase))
        {
            charset = "euc-kr";
        }

        if (!string.IsNullOrWhiteSpace(charset))
        {
            try
            {
                return Encoding.GetEncoding(charset).GetString(bytes);
            }
            catch (ArgumentException)
            {
                // 알 수 없는 문자셋이면 UTF-8로 읽습니다.
            }
        }

        return Encoding.UTF8.GetString(bytes);
    }

    private static HttpRequestException CreateHttpFailure(string operation, HttpResponseMessage response)
    {
        return new HttpRequestException(
            $"{operation}에 실패했습니다. 복합기 응답: HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
    }

    /// <summary>
    /// A null URI gives an empty string, so the log line is still built.
    /// </summary>
    private static string CreateSafeUrlForLog(Uri? uri)
    {
        if (uri is null)
        {
            return "";
        }

        return LogSanitizer.Sanitize(uri.ToString());
    }

    /// <summary>
    /// Maps the Korean operation labels that callers pass to fixed English step names. Any other
    /// label keeps its text with spaces turned into underscores, and a blank one becomes Unknown.
    /// </summary>
    private static string NormalizeStep(string? step)
    {
        if (string.IsNullOrWhiteSpace(step))
        {
            return "Unknown";
        }

        return step switch
        {
            "박스 폴더 문서 목록 조회" => "PublicListCheck",
            "보호된 박스 문서 목록 조회" => "ProtectedListCheck",
            "문서 추출 링크 생성" => "CreateDownloadLink",
            "박스 비밀번호 인증" => "AuthenticateMailbox",
            _ => step.Replace(' ', '_')
        };
    }

    /// <summary>
    /// Builds a one-line excerpt: script blocks are removed first, then all tags, then entities are
    /// decoded, whitespace is collapsed, and the result is sanitized and cut to 180 characters plus
    /// "...". For example, &lt;p&gt;Box&amp;nbsp;5&lt;/p&gt; gives "Box 5".
    /// </summary>
    private static string CreateResponsePreview(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return "(empty)";
        }

        var decoded = WebUtility.HtmlDecode(
            System.Text.RegularExpressions.Regex.Replace(
                System.Text.RegularExpressions.Regex.Replace(
                    html,
                    "<script[\\s\\S]*?</script>",
                    " ",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant),
                "<[^>]+>",
                " ",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant));
        var collapsed = System.Text.RegularExpressions.Regex.Replace(
            decoded,
            "\\s+",
            " ",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant)
            .Trim();
        var sanitized = LogSanitizer.Sanitize(collapsed);
        if (sanitized.Length > 180)
        {
            return sanitized[..180] + "...";
        }

        return sanitized;
    }

    /// <summary>
    /// A token that contains '%' is taken as already escaped and is unescaped first, so it is not
    /// escaped twice: a%2Bb becomes a+b and then a%2Bb again. EscapeDataString turns '*' into %2A,
    /// which is then put back as '*', so x*y is sent unchanged.
    /// </summary>
    private static string EncodePwd(string passwordToken)
    {
        var raw = passwordToken.Contains('%', StringComparison.Ordinal)
            ? Uri.UnescapeDataString(passwordToken)
            : passwordToken;
        return Uri.EscapeDataString(raw).Replace("%2A", "*", StringComparison.OrdinalIgnoreCase);
    }
}
