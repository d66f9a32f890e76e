// Pulls the documents of one device box into a folder, as the desktop app does:
//   dotnet run --project 002_CalsaTraFolderPullerCore/example -- <device address> <box number> <save folder> [password]
using CalsaTra.FolderPuller.Core.Models;
using CalsaTra.FolderPuller.Core.Services;

if (args.Length < 3 || !int.TryParse(args[1], out var box))
{
    Console.Error.WriteLine("usage: example <device address> <box number> <save folder> [password]");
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
