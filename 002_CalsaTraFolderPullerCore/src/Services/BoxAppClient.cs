using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using CalsaTra.FolderPuller.Core.Models;

namespace CalsaTra.FolderPuller.Core.Services;

/// <summary>
/// Client for a device's Box App interface under /boxapp/v1. One session is kept per client: its
/// exclusive token is sent on every request, and the hash from a box password is kept until the
/// session or the box changes.
/// </summary>
public sealed class BoxAppClient : IDisposable
{
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };
    private readonly HttpClient _httpClient;
    private readonly BoxAppSessionState _state = new(new CookieContainer());
    private string _operation = "";

    public BoxAppClient()
    {
        _httpClient = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = true,
            UseCookies = true,
            CookieContainer = _state.CookieContainer,
            ServerCertificateCustomValidationCallback = DeviceNetworkPolicy.ValidateCertificate
        });
    }

    /// <summary>Extra origins tried after the device's own addresses, for compatibility tests.</summary>
    public IReadOnlyList<string> CompatibilityTestOrigins { get; set; } = [];

    public BoxAppErrorCode? LastDetectionErrorCode { get; private set; }

    public int? LastDetectionStatusCode { get; private set; }

    /// <summary>True when the device answered Box App detection with an error other than 404.</summary>
    public bool LastDetectionStopsFallback { get; private set; }

    /// <summary>"Present" or "Missing": whether the last file list held a BoxFiles field.</summary>
    public string LastFilesFieldState { get; private set; } = "";

    public Action<string>? DiagnosticLog { get; set; }

    public string LastDiagnosticFailure { get; private set; } = "";

    public void BeginDiagnosticOperation(string name)
    {
        _operation = name;
        LastDiagnosticFailure = "";
    }

    /// <summary>
    /// Tries each candidate base URL, then the compatibility origins, 10 seconds each. The first
    /// that starts a session becomes ResolvedBaseUrl. A 404 or no answer moves to the next; any
    /// other status is recorded and ends detection.
    /// </summary>
    public async Task<bool> DetectAsync(PullerSettings settings, CancellationToken cancellationToken = default)
    {
        LastDetectionErrorCode = null;
        LastDetectionStatusCode = null;
        LastDetectionStopsFallback = false;
        foreach (var origin in settings.CandidateBaseUrls.Concat(CompatibilityTestOrigins))
        {
            var baseUrl = origin.Trim().TrimEnd('/');
            HttpStatusCode status;
            try
            {
                using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                probeCts.CancelAfter(TimeSpan.FromSeconds(10));
                status = await StartSessionAsync(settings, baseUrl, probeCts.Token);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                continue;
            }

            if (status == HttpStatusCode.OK)
            {
                settings.ResolvedBaseUrl = baseUrl;
                return true;
            }
            if (status == HttpStatusCode.NotFound) continue;
            LastDetectionErrorCode = ErrorCodeFor(status);
            LastDetectionStatusCode = (int)status;
            LastDetectionStopsFallback = true;
            return false;
        }
        return false;
    }

    public Task<MailboxListResult> GetMailboxDocumentsAsync(PullerSettings settings, CancellationToken cancellationToken = default)
        => WithSessionAsync(settings, async () =>
        {
            var hash = await AuthenticateAsync(settings, cancellationToken);
            using var request = CreateRequest(HttpMethod.Get, BoxUrl(settings) + "/files?HashValue=" + Uri.EscapeDataString(hash), settings);
            var body = await SendForJsonAsync(request, "ListFiles", settings, cancellationToken);
            var files = Parse<BoxFileListResponse>(body, settings);
            if (!files.Supported) throw new BoxAppException(BoxAppErrorCode.NotSupported, settings.MailboxNumber, null, null);
            using (var json = JsonDocument.Parse(body))
                LastFilesFieldState = json.RootElement.TryGetProperty("BoxFiles", out _) ? "Present" : "Missing";
            return new MailboxListResult
            {
                MailboxNumber = settings.MailboxNumber,
                PasswordToken = hash,
                Order = "DD",
                Documents = files.BoxFiles.Select(file => file.ToMailboxDocument()).ToList()
            };
        }, cancellationToken);

    public Task<DownloadLinkResult> CreateDownloadLinkAsync(
        PullerSettings settings,
        MailboxDocument document,
        CancellationToken cancellationToken = default)
        => WithSessionAsync(settings, async () =>
        {
            var hash = await AuthenticateAsync(settings, cancellationToken);
            var linksUrl = BoxUrl(settings) + "/links";
            using var request = CreateRequest(HttpMethod.Post, linksUrl, settings);
            request.Content = JsonBody(new { FileNums = new[] { document.DocumentNumber }, Format = settings.OutputFormat, HashValue = hash });
            var body = await SendForJsonAsync(request, "MakeLinks", settings, cancellationToken);
            var link = Parse<BoxAppMakeLinksResponse>(body, settings).RetrievalLinks.FirstOrDefault()?.FileLink;
            if (string.IsNullOrWhiteSpace(link))
                throw new BoxAppException(BoxAppErrorCode.InvalidResponse, settings.MailboxNumber, null, null);
            return new DownloadLinkResult(new Uri(new Uri(settings.NormalizedBaseUrl + "/"), link), new Uri(linksUrl));
        }, cancellationToken);

    /// <summary>
    /// Streams into a .tmp file and replaces the destination only after a non-empty download, by
    /// the CentreWare client's rules.
    /// </summary>
    public async Task<long> DownloadAsync(
        PullerSettings settings,
        Uri downloadUri,
        Uri referrer,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        var tmpPath = FujiXeroxMailboxClient.PrepareDownload(destinationPath);
        using var request = CreateRequest(HttpMethod.Get, downloadUri.ToString(), settings);
        request.Headers.Referrer = referrer;
        using var response = await SendAsync(request, "Download", cancellationToken, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode)
            throw new BoxAppException(ErrorCodeFor(response.StatusCode), settings.MailboxNumber, null, (int)response.StatusCode);
        return await FujiXeroxMailboxClient.SaveDownloadAsync(response.Content, tmpPath, destinationPath, cancellationToken);
    }

    public void ResetSession() => _state.ClearAll();

    public void Dispose() => _httpClient.Dispose();

    /// <summary>
    /// Runs an action in a started session. When the device reports the session expired, one new
    /// session is started and the action repeated once.
    /// </summary>
    private async Task<T> WithSessionAsync<T>(PullerSettings settings, Func<Task<T>> action, CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            var baseUrl = settings.NormalizedBaseUrl;
            if (!_state.Started || !string.Equals(_state.Scheme + "://" + _state.DeviceIp, baseUrl, StringComparison.OrdinalIgnoreCase))
            {
                var status = await StartSessionAsync(settings, baseUrl, cancellationToken);
                if (status != HttpStatusCode.OK)
                    throw new BoxAppException(ErrorCodeFor(status), settings.MailboxNumber, null, (int)status);
            }
            try
            {
                return await action();
            }
            catch (BoxAppException ex) when (ex.Code == BoxAppErrorCode.SessionExpired && attempt == 0)
            {
                _state.ClearAll();
            }
        }
    }

    /// <summary>Returns OK once a session is started; a success without an exclusive token counts as no Box App (404).</summary>
    private async Task<HttpStatusCode> StartSessionAsync(PullerSettings settings, string baseUrl, CancellationToken cancellationToken)
    {
        _state.ClearAll();
        using var request = CreateRequest(HttpMethod.Post, baseUrl + "/boxapp/v1/session", settings);
        using var response = await SendAsync(request, "StartSession", cancellationToken);
        if (!response.IsSuccessStatusCode) return response.StatusCode;
        var token = response.Headers.TryGetValues("X-Wui-Exclusive", out var values) ? values.FirstOrDefault() : null;
        if (string.IsNullOrWhiteSpace(token)) return HttpStatusCode.NotFound;
        var scheme = new Uri(baseUrl).Scheme;
        _state.Scheme = scheme;
        _state.DeviceIp = baseUrl[(scheme.Length + 3)..];
        _state.XWuiExclusive = token;
        _state.Started = true;
        _state.LastAccessAt = DateTimeOffset.Now;
        return HttpStatusCode.OK;
    }

    /// <summary>
    /// For a box used with a password, authenticates once per box and returns the hash the device
    /// issued; otherwise returns an empty hash.
    /// </summary>
    private async Task<string> AuthenticateAsync(PullerSettings settings, CancellationToken cancellationToken)
    {
        if (!settings.UsePassword) return "";
        if (string.IsNullOrWhiteSpace(settings.PasswordToken))
            throw new BoxAppException(BoxAppErrorCode.PasswordRequired, settings.MailboxNumber, null, null);
        if (_state.IsAuthenticatedFor(settings.MailboxNumber)) return _state.HashValue;

        _state.ClearBoxState();
        using var request = CreateRequest(HttpMethod.Post, BoxUrl(settings) + "/auth", settings);
        request.Content = JsonBody(new BoxAuthRequest { BoxNum = settings.MailboxNumber, Password = settings.PasswordToken });
        using var response = await SendAsync(request, "Authenticate", cancellationToken);
        var body = await CheckResponseAsync(response, settings, cancellationToken);
        var hash = response.Headers.TryGetValues("X-Hash-Value", out var values) ? values.FirstOrDefault() : null;
        if (Parse<BoxAuthResponse>(body, settings).Result != "OK" || string.IsNullOrWhiteSpace(hash))
            throw new BoxAppException(BoxAppErrorCode.PasswordRejected, settings.MailboxNumber, null, null);
        _state.BoxNum = settings.MailboxNumber;
        _state.HashValue = hash;
        _state.AuthenticatedAt = DateTimeOffset.Now;
        return hash;
    }

    private async Task<string> SendForJsonAsync(HttpRequestMessage request, string step, PullerSettings settings, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(request, step, cancellationToken);
        return await CheckResponseAsync(response, settings, cancellationToken);
    }

    /// <summary>
    /// A 401 is an expired session, or, for a box listed without a password, a required password.
    /// Any other failure status is an HTTP error.
    /// </summary>
    private async Task<string> CheckResponseAsync(HttpResponseMessage response, PullerSettings settings, CancellationToken cancellationToken)
    {
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        var status = (int)response.StatusCode;
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            var code = body.Contains("AUTH_REQUIRED", StringComparison.Ordinal) && !settings.UsePassword
                ? BoxAppErrorCode.PasswordRequired
                : BoxAppErrorCode.SessionExpired;
            throw new BoxAppException(code, settings.MailboxNumber, null, status);
        }
        if (!response.IsSuccessStatusCode) throw new BoxAppException(ErrorCodeFor(response.StatusCode), settings.MailboxNumber, null, status);
        _state.LastAccessAt = DateTimeOffset.Now;
        return body;
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        string step,
        CancellationToken cancellationToken,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        var status = "NoAnswer";
        try
        {
            var response = await _httpClient.SendAsync(request, completion, cancellationToken);
            status = ((int)response.StatusCode).ToString();
            if (!response.IsSuccessStatusCode) LastDiagnosticFailure = $"Step={step} Status={status}";
            return response;
        }
        catch (Exception)
        {
            LastDiagnosticFailure = $"Step={step} Status={status}";
            throw;
        }
        finally
        {
            DiagnosticLog?.Invoke(LogSanitizer.Sanitize($"BoxAppDiag Op={_operation} Step={step} Url={request.RequestUri} Status={status}"));
        }
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string url, PullerSettings settings)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.UserAgent.ParseAdd(settings.UserAgent);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
        if (!string.IsNullOrEmpty(_state.XWuiExclusive)) request.Headers.Add("X-Wui-Exclusive", _state.XWuiExclusive);
        return request;
    }

    private static string BoxUrl(PullerSettings settings) => $"{settings.NormalizedBaseUrl}/boxapp/v1/boxes/{settings.MailboxNumber}";

    private static StringContent JsonBody(object value) => new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");

    private static T Parse<T>(string body, PullerSettings settings)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(body, ReadOptions)
                ?? throw new JsonException("empty");
        }
        catch (JsonException)
        {
            throw new BoxAppException(BoxAppErrorCode.InvalidResponse, settings.MailboxNumber, null, null);
        }
    }

    private static BoxAppErrorCode ErrorCodeFor(HttpStatusCode status)
        => status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden ? BoxAppErrorCode.SessionRejected : BoxAppErrorCode.Http;
}
