using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalsaTra.FolderPuller.Core.Services;

namespace CalsaTra.BoxScan.Standard.Wpf.Services;

/// <summary>Start-up steps, appended to startup.log in the settings folder.</summary>
public static class StartupDiagnostics
{
	public static void Write(string message)
	{
		DiagnosticFile.Append(Path.Combine(BuildIdentity.GetSettingsDirectory(), "startup.log"), message);
	}
}

/// <summary>The compatibility builds' Box App diagnostics, one file per day under diagnostics/.</summary>
public static class BoxAppDiagnosticLog
{
	public static string DirectoryPath => Path.Combine(BuildIdentity.GetSettingsDirectory(), "diagnostics");

	public static void Write(string message)
	{
		DiagnosticFile.Append(Path.Combine(DirectoryPath, $"boxapp-{DateTime.Now:yyyyMMdd}.log"), message);
	}

	public static void WriteBoxAppDiagnostic(string message)
	{
		Write(message);
	}
}

/// <summary>Extra Box App origins for compatibility tests, one a line in BoxApp404TestOrigins.txt.</summary>
public static class BoxApp404TestConfiguration
{
	public static IReadOnlyList<string> ReadOrigins(string directory)
	{
		string path = Path.Combine(directory, "BoxApp404TestOrigins.txt");
		if (!File.Exists(path))
		{
			return Array.Empty<string>();
		}
		return File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith('#')).ToList();
	}
}

internal static class DiagnosticFile
{
	/// <summary>Appends one sanitised, timed line; a diagnostic that cannot be written is dropped.</summary>
	public static void Append(string path, string message)
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {LogSanitizer.Sanitize(message)}{Environment.NewLine}");
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
		}
	}
}
