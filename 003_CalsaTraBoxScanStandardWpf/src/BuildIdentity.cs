using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CalsaTra.FolderPuller.Core.Models;

namespace CalsaTra.BoxScan.Standard.Wpf;

/// <summary>
/// What this build is, read from the assembly: its version and the Channel, BuildDate and Commit
/// metadata that the project file sets. Channel "R5" is the R5 release; "R4…" channels are the
/// compatibility builds, "R4-B" the B-group test that always uses Box App.
/// </summary>
public static class BuildIdentity
{
	private static readonly Assembly Assembly = typeof(BuildIdentity).Assembly;

	public static string Version => Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

	public static string Channel => Metadata("Channel");

	public static string BuildDate => Metadata("BuildDate");

	public static string Commit => Metadata("Commit");

	public static bool IsR5 => Channel == "R5";

	public static bool IsCompatibilityBuild => Channel.StartsWith("R4", StringComparison.Ordinal);

	public static bool IsBGroupTest => Channel == "R4-B";

	public static string SettingsStoreName => IsR5 ? "BoxScan Standard R5" : "BoxScan Standard";

	public static string WindowTitle => "CalsaTra BoxScan Standard " + Channel;

	public static string FooterLabel => $"{Channel} {Version}";

	public static PullEngine PreferredEngine => IsBGroupTest ? PullEngine.BoxApp : PullEngine.Auto;

	public static string DefaultSaveFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CalsaTra BoxScan");

	/// <summary>True when running from the folder the R5 setup installs into.</summary>
	public static bool IsR5Installed => IsR5 && AppContext.BaseDirectory.StartsWith(
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "CalsaTra", "BoxScan Standard R5"),
		StringComparison.OrdinalIgnoreCase);

	public static string DiagnosticText => string.Join(Environment.NewLine,
		WindowTitle,
		"버전: " + Version,
		"채널: " + Channel,
		"빌드 날짜: " + BuildDate,
		"커밋: " + Commit,
		"실행 파일: " + Environment.ProcessPath,
		"설정 폴더: " + GetSettingsDirectory());

	public static string GetSettingsDirectory()
	{
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalsaTra", SettingsStoreName);
	}

	internal static string Metadata(string key)
	{
		return Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(attribute => attribute.Key == key)?.Value ?? "";
	}
}
