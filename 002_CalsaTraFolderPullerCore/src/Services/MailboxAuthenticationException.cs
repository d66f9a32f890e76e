/*
 * Carries which mailbox failed authentication and why, and builds the user-facing message from
 * that pair.
 */
namespace CalsaTra.FolderPuller.Core.Services;

/// <summary>
/// Derives from InvalidOperationException, so a handler for that type also catches this one and
/// must come after a handler for this type.
/// </summary>
public sealed class MailboxAuthenticationException : InvalidOperationException
{
    public MailboxAuthenticationException(int mailboxNumber, MailboxAuthenticationFailure failure)
        : base(CreateMessage(mailboxNumber, failure))
    {
        MailboxNumber = mailboxNumber;
        Failure = failure;
    }

    public int MailboxNumber { get; }

    public MailboxAuthenticationFailure Failure { get; }

    /// <summary>
    /// The mailbox number is padded to three digits, so 7 is shown as 007. SessionExpired and any
    /// other value share the expired-or-rejected message.
    /// </summary>
    private static string CreateMessage(int mailboxNumber, MailboxAuthenticationFailure failure)
    {
        return failure switch
        {
            MailboxAuthenticationFailure.PasswordRequired =>
                $"박스 {mailboxNumber:000}은 비밀번호가 필요합니다. 비밀번호를 입력한 뒤 다시 조회하세요.",
            MailboxAuthenticationFailure.PasswordRejected =>
                $"박스 {mailboxNumber:000}의 비밀번호가 올바르지 않습니다. 비밀번호를 다시 입력해 주세요.",
            _ => $"박스 {mailboxNumber:000}의 인증이 만료되었거나 거부되었습니다. 비밀번호를 다시 입력해 주세요."
        };
    }
}

public enum MailboxAuthenticationFailure
{
    PasswordRequired,
    PasswordRejected,
    SessionExpired
}
