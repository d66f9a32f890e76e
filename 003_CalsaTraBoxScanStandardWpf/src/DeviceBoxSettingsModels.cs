/*
 * Two records carry the settings entered for a device box and the result of validating them, which
 * can also say that a password is required.
 */
namespace CalsaTra.BoxScan.Standard.Wpf;

public sealed record DeviceBoxSettingsRequest(string DeviceIp, int MailboxNumber, bool UsePassword, string Password, bool RememberPassword, string SaveFolder);

public sealed record DeviceBoxValidationResult(bool Success, string Message, bool RequiresPassword);
