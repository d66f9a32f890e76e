/*
 * Tests of the OCR trial. Each points OcrTrial.TestRoot at a fresh temporary folder, builds a pack
 * with the repository's build-pack.sh, and drives install, enqueue and retry through OcrTrial,
 * then watches the queue folder's .job, .failed and .error files. The shared collection keeps
 * these tests from running in parallel, since TestRoot is static state that the constructor sets
 * and Dispose clears.
 */
using System.Diagnostics;
using System.IO.Compression;
using CalsaTra.FolderPuller.Core.Services;

namespace CalsaTra.FolderPuller.Core.Tests;

/// <summary>The OCR pack's install, queue and retry, under OcrTrial.TestRoot with the stand-in pack.</summary>
[Collection("OcrTrial")]
public sealed class OcrJobTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("boxscan-ocr-").FullName;

    public OcrJobTests() => OcrTrial.TestRoot = _root;

    private string Queue => Path.Combine(_root, "queue");

    public void Dispose()
    {
        OcrTrial.TestRoot = null;
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task InstallsThePackAndAddsATextLayerToDownloadedScans()
    {
        await OcrTrial.InstallAsync(BuildPack());
        Assert.True(OcrTrial.Installed);
        await using var device = await StandInDevice.StartAsync("boxapp", documents: 0);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "scanned.pdf"), Path.Combine(device.BoxFolder, "scanned.pdf"));
        var settings = device.Settings();
        settings.OcrEnabled = true;

        var record = Assert.Single(await new FolderPullerService(new FujiXeroxMailboxClient()).DownloadNewDocumentsAsync(settings));
        Assert.True(record.OcrRequested);
        // OCR runs in the background after the download, so the test waits until no .job file is
        // left, then expects the queue to be empty and pdftotext to find the text.
        await WaitUntilAsync(() => !Directory.EnumerateFiles(Queue, "*.job").Any());

        Assert.Empty(Directory.EnumerateFiles(Queue));
        Assert.Contains("INVOICE", Run("pdftotext", record.OutputPath, "-"));
    }

    [Fact]
    public async Task RefusesAPackWhoseComponentDoesNotMatchItsHash()
    {
        var pack = BuildPack();
        using (var archive = ZipFile.Open(pack, ZipArchiveMode.Update))
        {
            var list = archive.GetEntry("components.json")!;
            string json;
            using (var reader = new StreamReader(list.Open())) json = reader.ReadToEnd();
            list.Delete();
            using var writer = new StreamWriter(archive.CreateEntry("components.json").Open());
            // The regex matches the sha256 that closes the components array, sets it to 64 zeros
            // and so breaks the hash of worker.py, which the install error must name.
            writer.Write(System.Text.RegularExpressions.Regex.Replace(json, "\"sha256\":\"[0-9a-f]+\"}]", "\"sha256\":\"" + new string('0', 64) + "\"}]"));
        }

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => OcrTrial.InstallAsync(pack));

        Assert.Contains("worker.py", error.Message);
        Assert.False(OcrTrial.Installed);
        // Only the pack itself may remain under the root, so the refused install must leave
        // nothing else behind.
        Assert.Equal(["stand-in.boxocr"], Directory.EnumerateFileSystemEntries(_root).Select(Path.GetFileName));
    }

    [Fact]
    public async Task AFailedFileIsKeptWithItsErrorAndQueuedAgainOnRetry()
    {
        Assert.Equal("OCR 팩 설치…", OcrTrial.ActionLabel);
        // Before any install, enqueueing throws InvalidOperationException, and the action label
        // offers the install.
        await Assert.ThrowsAsync<InvalidOperationException>(() => OcrTrial.EnqueueAsync(BuildPack()));
        await OcrTrial.InstallAsync(BuildPack());
        var notPdf = Path.Combine(_root, "notes.txt");
        File.WriteAllText(notPdf, "not a PDF");

        // The text file is accepted into the queue but fails OCR, which leaves a .failed file with
        // an .error file beside it and switches the label to retry.
        await OcrTrial.EnqueueAsync(notPdf);
        await WaitUntilAsync(() => Directory.EnumerateFiles(Queue, "*.failed").Any());
        var failed = Directory.EnumerateFiles(Queue, "*.failed").Single();
        Assert.True(File.Exists(Path.ChangeExtension(failed, "error")));
        Assert.Equal("OCR 실패 다시 시도", OcrTrial.ActionLabel);

        OcrTrial.RetryFailed();
        Assert.False(File.Exists(Path.ChangeExtension(failed, "error")));
        // After a retry the file is back as .job, or has already been picked up and failed again,
        // so either name is accepted.
        Assert.True(File.Exists(Path.ChangeExtension(failed, "job")) || File.Exists(failed));
        await WaitUntilAsync(() => File.Exists(failed) && File.Exists(Path.ChangeExtension(failed, "error")));
        Assert.Equal("OCR 실패 다시 시도", OcrTrial.ActionLabel);
    }

    private string BuildPack()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "CalsaTra.BoxScan.sln"))) root = Path.GetDirectoryName(root)!;
        var pack = Path.Combine(_root, "stand-in.boxocr");
        Run("sh", Path.Combine(root, "stubs", "OcrPack", "build-pack.sh"), pack);
        return pack;
    }

    /// <summary>
    /// Runs an external program, fails the test on a non-zero exit code, and returns the program's
    /// standard output.
    /// </summary>
    private static string Run(string program, params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        // Polls every 100 ms; 1200 rounds make the two minutes named in the failure message.
        for (var waited = 0; !condition(); waited++)
        {
            Assert.True(waited < 1200, "OCR queue did not settle within two minutes");
            await Task.Delay(100);
        }
    }
}
