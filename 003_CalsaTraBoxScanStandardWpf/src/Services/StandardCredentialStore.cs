/*
 * Keeps one password for one host and mailbox pair. Save serialises the three values to JSON,
 * encrypts them with DPAPI for the current user and the fixed entropy, and overwrites
 * credential.bin, so saving for another box replaces the earlier entry. Load decrypts the file and
 * gives the password only when both host and box match; otherwise a status says why it did not.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalsaTra.BoxScan.Standard.Wpf.Services;

public enum StandardCredentialLoadStatus
{
	Success,
	NotFound,
	Mismatch,
	Unreadable
}

public sealed record StandardCredentialLoadResult(StandardCredentialLoadStatus Status, string Password);

/// <summary>
/// The one remembered box password, with the host and box it belongs to, protected with DPAPI for
/// the current Windows user.
/// </summary>
public sealed class StandardCredentialStore
{
	/// <summary>
	/// Protect and Unprotect must be given the same entropy; with a different value, every saved
	/// file would load as Unreadable.
	/// </summary>
	private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CalsaTra.BoxScan.Standard.Credential");

	private readonly string _path = Path.Combine(BuildIdentity.GetSettingsDirectory(), "credential.bin");

	public void Save(string deviceHost, int mailboxNumber, string password)
	{
		byte[] plain = JsonSerializer.SerializeToUtf8Bytes(new StoredCredential(deviceHost, mailboxNumber, password));
		Directory.CreateDirectory(Path.GetDirectoryName(_path));
		File.WriteAllBytes(_path, ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
	}

	public StandardCredentialLoadResult Load(string deviceHost, int mailboxNumber)
	{
		if (!File.Exists(_path))
		{
			return new StandardCredentialLoadResult(StandardCredentialLoadStatus.NotFound, "");
		}
		StoredCredential stored;
		try
		{
			stored = JsonSerializer.Deserialize<StoredCredential>(ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser));
		}
		catch (Exception ex) when (ex is CryptographicException || ex is JsonException || ex is IOException)
		{
			return new StandardCredentialLoadResult(StandardCredentialLoadStatus.Unreadable, "");
		}
		// Example: after saving for host "HOST-A" and box 3, Load("host-a", 3) gives Success,
		// because the host comparison ignores case, while Load("host-a", 4) gives Mismatch with an
		// empty password.
		return string.Equals(stored?.DeviceHost, deviceHost, StringComparison.OrdinalIgnoreCase) && stored.MailboxNumber == mailboxNumber
			? new StandardCredentialLoadResult(StandardCredentialLoadStatus.Success, stored.Password)
			: new StandardCredentialLoadResult(StandardCredentialLoadStatus.Mismatch, "");
	}

	public void Delete()
	{
		File.Delete(_path);
	}

	private sealed record StoredCredential(string DeviceHost, int MailboxNumber, string Password);
}
