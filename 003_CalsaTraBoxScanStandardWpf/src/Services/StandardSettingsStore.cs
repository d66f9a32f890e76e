using System.IO;
using System.Text.Json;
using CalsaTra.FolderPuller.Core.Models;

namespace CalsaTra.BoxScan.Standard.Wpf.Services;

/// <summary>The settings as settings.json in the settings folder; defaults when there is none.</summary>
public sealed class StandardSettingsStore
{
	private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { WriteIndented = true };

	private readonly string _path;

	public StandardSettingsStore(string directory)
	{
		_path = Path.Combine(directory ?? BuildIdentity.GetSettingsDirectory(), "settings.json");
	}

	public PullerSettings Load()
	{
		if (!File.Exists(_path))
		{
			return new PullerSettings();
		}
		try
		{
			return JsonSerializer.Deserialize<PullerSettings>(File.ReadAllText(_path)) ?? new PullerSettings();
		}
		catch (JsonException)
		{
			// A damaged file starts over from the defaults; the next save replaces it.
			return new PullerSettings();
		}
	}

	public void Save(PullerSettings settings)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(_path));
		string temp = _path + ".tmp";
		File.WriteAllText(temp, JsonSerializer.Serialize(settings, Options));
		File.Move(temp, _path, overwrite: true);
	}
}
