using System;
using System.IO;
using System.Text.Json;

namespace CalsaTra.BoxScan.Standard.Wpf.Services;

public sealed record DemoLicenseState(bool CanCollect, int RemainingDays, string ExpiryDateText, bool ClockIssueDetected);

/// <summary>
/// The R5 beta's trial: collection is allowed for TrialDaysLimit days from the first run. The first
/// run and the last time seen are kept in the settings folder; a clock earlier than the last time
/// seen blocks collection, and so does a trial record that cannot be read.
/// </summary>
public sealed class DemoLicenseService
{
	private readonly string _path = Path.Combine(BuildIdentity.GetSettingsDirectory(), "trial.json");

	public static bool IsEnabled => BuildIdentity.IsR5;

	public static string EditionLabel => "R5 베타 체험판";

	public static int TrialDaysLimit => 30;

	public DemoLicenseState GetState()
	{
		DateTime now = DateTime.UtcNow;
		TrialRecord record;
		try
		{
			record = File.Exists(_path) ? JsonSerializer.Deserialize<TrialRecord>(File.ReadAllText(_path)) : new TrialRecord(now, now);
		}
		catch (Exception ex) when (ex is JsonException || ex is IOException)
		{
			record = null;
		}
		if (record == null)
		{
			return new DemoLicenseState(CanCollect: false, 0, "-", ClockIssueDetected: false);
		}
		DateTime expiry = record.FirstRunUtc.AddDays(TrialDaysLimit);
		bool clockIssue = now < record.LastSeenUtc;
		if (!clockIssue)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(_path));
			File.WriteAllText(_path, JsonSerializer.Serialize(record with { LastSeenUtc = now }));
		}
		int remainingDays = Math.Max(0, (int)Math.Ceiling((expiry - now).TotalDays));
		return new DemoLicenseState(!clockIssue && now < expiry, remainingDays, expiry.ToLocalTime().ToString("yyyy-MM-dd"), clockIssue);
	}

	private sealed record TrialRecord(DateTime FirstRunUtc, DateTime LastSeenUtc);
}
