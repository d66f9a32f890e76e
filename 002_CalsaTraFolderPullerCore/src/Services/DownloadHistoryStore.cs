using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalsaTra.FolderPuller.Core.Models;

namespace CalsaTra.FolderPuller.Core.Services;

/// <summary>
/// The list of documents already downloaded, kept as a JSON array. Without an app data folder it
/// sits beside LogStore's logs in the save folder; with one, under history/ in a file named from a
/// hash of the save folder's full path.
/// </summary>
public sealed class DownloadHistoryStore
{
    private readonly string _path;
    private readonly string _legacyPath;
    private readonly bool _migrateLegacyData;
    private List<DownloadRecord> _records = [];

    public DownloadHistoryStore(string saveFolder, string? applicationDataFolder = null, bool migrateLegacyData = true)
    {
        _legacyPath = Path.Combine(saveFolder, ".calsatra-folder-puller", "history.json");
        if (string.IsNullOrWhiteSpace(applicationDataFolder))
        {
            _path = _legacyPath;
        }
        else
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(saveFolder)));
            _path = Path.Combine(applicationDataFolder, "history", Convert.ToHexString(hash)[..16] + ".json");
        }
        _migrateLegacyData = migrateLegacyData;
    }

    public IReadOnlyList<DownloadRecord> Records => _records;

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // A save-folder history is carried over once into an app data history that does not exist
        // yet; after that the app data file alone is read.
        if (_migrateLegacyData && _path != _legacyPath && !File.Exists(_path) && File.Exists(_legacyPath))
        {
            _records = await ReadAsync(_legacyPath, cancellationToken);
            await SaveAsync(cancellationToken);
            return;
        }
        _records = File.Exists(_path) ? await ReadAsync(_path, cancellationToken) : [];
    }

    public bool Contains(PullerSettings settings, PullEngine engine, int documentNumber)
        => _records.Any(record =>
            string.Equals(record.DeviceHost, settings.DeviceHost, StringComparison.OrdinalIgnoreCase)
            && record.MailboxNumber == settings.MailboxNumber
            && record.Engine == engine
            && record.DocumentNumber == documentNumber);

    public async Task AddAsync(DownloadRecord record, CancellationToken cancellationToken = default)
    {
        _records.Add(record);
        await SaveAsync(cancellationToken);
    }

    public async Task MarkReadAsync(string key)
    {
        foreach (var record in _records.Where(record => record.Key == key)) record.IsRead = true;
        await SaveAsync(CancellationToken.None);
    }

    public async Task MarkAllReadAsync()
    {
        foreach (var record in _records) record.IsRead = true;
        await SaveAsync(CancellationToken.None);
    }

    private static async Task<List<DownloadRecord>> ReadAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<List<DownloadRecord>>(stream, cancellationToken: cancellationToken) ?? [];
    }

    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        // Written to a temporary file and moved over the old one, so a crash never leaves half a
        // history behind.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(_records), cancellationToken);
        File.Move(temp, _path, true);
    }
}
