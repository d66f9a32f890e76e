using CalsaTra.FolderPuller.Core.Models;

namespace CalsaTra.FolderPuller.Core.Services;

public static class FileNameBuilder
{
    private static readonly char[] InvalidFileNameChars =
        ['<', '>', ':', '"', '/', '\\', '|', '?', '*', .. Enumerable.Range(0, 32).Select(code => (char)code)];

    /// <summary>
    /// Fills {date} (yyyy-MM-dd), {time} (HHmmss), {box}, {docNo} and {docName}, turns characters
    /// that Windows forbids in file names into _, and adds the extension of the output format, e.g.
    /// 2026-06-18_140731_BOX001_258.pdf.
    /// </summary>
    public static string Build(PullerSettings settings, MailboxDocument document, DateTime downloadedAt)
    {
        var name = settings.FileNamePattern
            .Replace("{date}", downloadedAt.ToString("yyyy-MM-dd"))
            .Replace("{time}", downloadedAt.ToString("HHmmss"))
            .Replace("{box}", settings.MailboxDisplayNumber)
            .Replace("{docNo}", document.DocumentNumber.ToString())
            .Replace("{docName}", document.DocumentName);
        name = string.Concat(name.Select(character => InvalidFileNameChars.Contains(character) ? '_' : character));
        var extension = settings.OutputFormat.ToUpperInvariant() switch
        {
            "TIFJPG" => ".tif",
            var format => "." + format.ToLowerInvariant()
        };
        return name + extension;
    }
}
