using CalsaTra.FolderPuller.Core.Models;
using Microsoft.AspNetCore.Builder;

namespace CalsaTra.FolderPuller.Core.Tests;

/// <summary>The device stand-in on a free loopback port, serving a box folder of PDFs, and a save folder.</summary>
public sealed class StandInDevice : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StandInDevice(WebApplication app, string root)
    {
        _app = app;
        Root = root;
    }

    public string Root { get; }

    public string BoxFolder => Path.Combine(Root, "box");

    public string SaveFolder => Path.Combine(Root, "save");

    /// <summary>
    /// Port 0 lets the OS choose the port, so the real address is known only after StartAsync.
    /// </summary>
    public string Url => _app.Urls.First();

    /// <summary>
    /// Writes scan1.pdf to scanN.pdf, each with text naming its number, so tests can tell the files
    /// apart.
    /// </summary>
    public static async Task<StandInDevice> StartAsync(string mode, string password = "", int documents = 3)
    {
        var root = Directory.CreateTempSubdirectory("boxscan-test-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "box"));
        for (var number = 1; number <= documents; number++)
            File.WriteAllText(Path.Combine(root, "box", $"scan{number}.pdf"), $"%PDF-1.4\n% document {number}\n");
        var app = DeviceStandIn.Build(["--mode", mode, "--folder", Path.Combine(root, "box"), "--address", "127.0.0.1:0", "--password", password]);
        await app.StartAsync();
        return new StandInDevice(app, root);
    }

    /// <summary>
    /// UsePassword is set only when a non-empty password is passed.
    /// </summary>
    public PullerSettings Settings(string password = "") => new()
    {
        DeviceIp = Url,
        MailboxNumber = 1,
        SaveFolder = SaveFolder,
        UsePassword = password.Length > 0,
        PasswordToken = password,
        FileNamePattern = "BOX{box}_{docNo}"
    };

    public async ValueTask DisposeAsync()
    {
        // The app is stopped before the folder is deleted, so the files it serves are no longer in
        // use.
        await _app.DisposeAsync();
        Directory.Delete(Root, true);
    }
}
