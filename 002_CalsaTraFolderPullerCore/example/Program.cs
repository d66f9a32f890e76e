// Pulls the documents of one device box into a folder, as the desktop app does; with an OCR pack,
// installs it first and waits until the downloaded PDFs have been read:
//   dotnet run --project 002_CalsaTraFolderPullerCore/example -- <device address> <box number> <save folder> [password] [--ocr-pack <pack.boxocr>]
using CalsaTra.FolderPuller.Core.Models;
using CalsaTra.FolderPuller.Core.Services;

var packAt = Array.IndexOf(args, "--ocr-pack");
var pack = packAt >= 0 && packAt + 1 < args.Length ? args[packAt + 1] : null;
if (packAt >= 0) args = args.Where((_, index) => index != packAt && index != packAt + 1).ToArray();
if (args.Length < 3 || !int.TryParse(args[1], out var box))
{
    Console.Error.WriteLine("usage: example <device address> <box number> <save folder> [password] [--ocr-pack <pack.boxocr>]");
    return 64;
}

var settings = new PullerSettings
{
    DeviceIp = args[0],
    MailboxNumber = box,
    SaveFolder = Path.GetFullPath(args[2]),
    UsePassword = args.Length > 3,
    PasswordToken = args.Length > 3 ? args[3] : ""
};
using var legacyClient = new FujiXeroxMailboxClient();
using var boxAppClient = new BoxAppClient();
var service = new FolderPullerService(legacyClient, boxAppClient);
try
{
    if (pack is not null)
    {
        await OcrTrial.InstallAsync(pack);
        settings.OcrEnabled = OcrTrial.Installed;
        Console.WriteLine("OCR: " + OcrTrial.ActionLabel);
    }

    var engine = await service.ResolveEngineAsync(settings);
    Console.WriteLine($"방식: {engine}");
    if (engine != PullEngine.Unknown) settings.PreferredEngine = engine;

    var mailbox = await service.GetDocumentsAsync(settings);
    Console.WriteLine($"박스 {settings.MailboxDisplayNumber} {mailbox.MailboxName}: 문서 {mailbox.Documents.Count}개");
    foreach (var document in mailbox.Documents)
        Console.WriteLine($"  {document.DocumentNumber,4}  {document.RegisteredAtRaw}  {document.DocumentName}");

    var records = await service.DownloadNewDocumentsAsync(settings, Console.WriteLine);
    foreach (var record in records)
        Console.WriteLine($"저장: {record.OutputPath} ({record.FileLength:N0} bytes)");
    if (settings.OcrEnabled && records.Count > 0)
    {
        // OcrTrial's worker runs in this process's pump; wait until it has emptied the queue.
        var queue = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalsaTra", "BoxScanOCR", "queue");
        Console.WriteLine("OCR 진행 중…");
        for (var waited = 0; waited < 600 && Directory.EnumerateFiles(queue, "*.job").Any(); waited++) await Task.Delay(500);
        Console.WriteLine("OCR: " + OcrTrial.ActionLabel);
    }
    return 0;
}
catch (Exception ex) when (ex is MailboxAuthenticationException or BoxAppException { RequiresAuthentication: true })
{
    Console.Error.WriteLine(ex.Message);
    return 2;
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
