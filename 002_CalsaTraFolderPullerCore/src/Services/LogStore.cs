/*
 * Appends sanitized, timestamped lines to one log file per local day, named yyyyMMdd.log. The
 * folder is logs under the application data folder when one is given, or logs inside
 * .calsatra-folder-puller under the save folder; every write creates it if needed.
 */
namespace CalsaTra.FolderPuller.Core.Services;

public sealed class LogStore
{
    private readonly string _logFolder;

    public LogStore(string saveFolder, string? applicationDataFolder = null)
    {
        _logFolder = string.IsNullOrWhiteSpace(applicationDataFolder)
            ? Path.Combine(saveFolder, ".calsatra-folder-puller", "logs")
            : Path.Combine(applicationDataFolder, "logs");
    }

    public async Task WriteAsync(string message, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_logFolder);
        var path = Path.Combine(_logFolder, $"{DateTime.Now:yyyyMMdd}.log");
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {LogSanitizer.Sanitize(message)}{Environment.NewLine}";
        await File.AppendAllTextAsync(path, line, cancellationToken);
    }
}
