namespace CalsaTra.FolderPuller.Core.Services;

public enum BoxAppErrorCode
{
    SessionRejected,
    PasswordRequired,
    PasswordRejected,
    SessionExpired,
    NotSupported,
    InvalidResponse,
    Http
}

/// <summary>
/// A failure of the device's Box App interface. RequiresAuthentication tells callers to ask for the
/// password again; IsRetryable marks failures that a later attempt may get past.
/// </summary>
public sealed class BoxAppException : InvalidOperationException
{
    public BoxAppException(BoxAppErrorCode code, int mailboxNumber, string? detail, int? statusCode)
        : base(CreateMessage(code, mailboxNumber, detail, statusCode))
    {
        Code = code;
        MailboxNumber = mailboxNumber;
        StatusCode = statusCode;
    }

    public BoxAppErrorCode Code { get; }

    public int MailboxNumber { get; }

    public int? StatusCode { get; }

    public bool RequiresAuthentication => Code is BoxAppErrorCode.PasswordRequired or BoxAppErrorCode.PasswordRejected;

    public bool IsRetryable => Code == BoxAppErrorCode.SessionExpired
        || Code == BoxAppErrorCode.Http && (StatusCode is null or >= 500);

    private static string CreateMessage(BoxAppErrorCode code, int mailboxNumber, string? detail, int? statusCode)
    {
        var message = code switch
        {
            BoxAppErrorCode.SessionRejected => "복합기가 Box App 연결을 거부했습니다.",
            BoxAppErrorCode.PasswordRequired => $"박스 {mailboxNumber:000}은 비밀번호가 필요합니다. 비밀번호를 입력한 뒤 다시 조회하세요.",
            BoxAppErrorCode.PasswordRejected => $"박스 {mailboxNumber:000}의 비밀번호가 올바르지 않습니다. 비밀번호를 다시 입력해 주세요.",
            BoxAppErrorCode.SessionExpired => $"박스 {mailboxNumber:000}의 Box App 세션이 만료되었습니다. 다시 시도해 주세요.",
            BoxAppErrorCode.NotSupported => "이 복합기는 Box App 문서 목록을 지원하지 않습니다.",
            BoxAppErrorCode.InvalidResponse => "복합기의 Box App 응답을 해석하지 못했습니다.",
            _ => "복합기 Box App 요청에 실패했습니다."
        };
        if (statusCode is { } status) message += $" (HTTP {status})";
        return string.IsNullOrWhiteSpace(detail) ? message : message + " " + detail;
    }
}
