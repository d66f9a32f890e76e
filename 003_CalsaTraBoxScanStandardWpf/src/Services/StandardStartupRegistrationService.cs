using System;
using Microsoft.Win32;

namespace CalsaTra.BoxScan.Standard.Wpf.Services;

/// <summary>Runs the app at Windows sign-in through the current user's Run registry key.</summary>
public static class StandardStartupRegistrationService
{
	private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

	public static void SetEnabled(bool enabled)
	{
		using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey);
		if (enabled)
		{
			key.SetValue(BuildIdentity.WindowTitle, "\"" + Environment.ProcessPath + "\"");
		}
		else
		{
			key.DeleteValue(BuildIdentity.WindowTitle, throwOnMissingValue: false);
		}
	}
}
