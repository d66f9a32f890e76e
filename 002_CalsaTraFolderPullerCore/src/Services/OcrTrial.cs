/*
 * Manages an optional OCR runtime and a job queue kept as files in a folder, which an external
 * Python process works through. InstallAsync builds a verified runtime in a staging folder and
 * swaps it in. EnqueueAsync and RetryFailed put .job records into the queue folder. Each of the
 * three ends by calling Resume, which starts at most one background pump; the pump is guarded by
 * Gate, tracked in _pump, and reruns the worker until no .job file is left.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalsaTra.FolderPuller.Core.Services;

public static class OcrTrial
{
    private static readonly object Gate = new();
    /// <summary>
    /// Null or completed means no pump is running, so Resume may start one.
    /// </summary>
    private static Task? _pump;
    internal static string? TestRoot { get; set; }
    /// <summary>
    /// On macOS the data lives under Library/Application Support in the user profile, elsewhere
    /// under the local application data folder; TestRoot replaces the whole base path.
    /// </summary>
    private static string Base => TestRoot ?? Path.Combine(
        OperatingSystem.IsMacOS() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support") : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CalsaTra", "BoxScanOCR");
    private static string Runtime => Path.Combine(Base, "pack-1");
    private static string Queue => Path.Combine(Base, "queue");
    private static string Python(string directory) => Path.Combine(
        directory,
        OperatingSystem.IsMacOS() ? "python/bin/python3.12" : "python/python.exe");
    /// <summary>
    /// Needs both the ready marker, which installation writes last, and the interpreter, so a
    /// half-replaced runtime reads as not installed.
    /// </summary>
    public static bool Installed => File.Exists(Path.Combine(Runtime, "ready")) && File.Exists(Python(Runtime));
    public static string ActionLabel => !Installed ? "OCR 팩 설치…" : FailedJobs().Any() ? "OCR 실패 다시 시도" : "OCR 팩 설치됨";

    private static IEnumerable<string> FailedJobs() => Directory.Exists(Queue) ? Directory.EnumerateFiles(Queue, "*.failed") : [];
    private static Stream? Resource(string name) => typeof(OcrTrial).Assembly.GetManifestResourceStream("BoxScan.Ocr." + name);

    /// <summary>
    /// Returns null when nothing is installed. Otherwise the caller owns the returned exclusive
    /// stream and holds the lock until it disposes the stream.
    /// </summary>
    internal static async Task<FileStream?> LockOverwriteAsync(CancellationToken token)
    {
        if (!Installed) return null;
        var lockPath = Path.Combine(Base, "replace.lock");
        // Retries every 100 ms while another holder keeps the file open. From attempt 300, about
        // 30 seconds in, the IOException is no longer caught and reaches the caller.
        for (var attempt = 0; ; attempt++)
        {
            token.ThrowIfCancellationRequested();
            try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 300) { await Task.Delay(100, token); }
        }
    }

    /// <summary>
    /// Installs a .boxocr pack: each component of its components.json is taken from the pack or
    /// from this library's own resources into a staging folder and checked against its SHA-256.
    /// Only a pack whose every component matches replaces the runtime; "ready" is written last.
    /// </summary>
    public static async Task InstallAsync(string pack)
    {
        var staging = Runtime + ".staging";
        // Removes a staging folder left by an earlier run, so no stale file gets mixed into the
        // new runtime.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);
        try
        {
            using (var archive = ZipFile.OpenRead(pack))
            {
                var list = archive.GetEntry("components.json") ?? throw new InvalidDataException("OCR 팩에 구성 목록이 없습니다.");
                Component[] components;
                await using (var stream = list.Open())
                    components = await JsonSerializer.DeserializeAsync<Component[]>(stream).ConfigureAwait(false) ?? [];
                foreach (var component in components)
                {
                    var target = Path.Combine(staging, component.target);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // Kind pack takes the named entry from the archive; any other kind reads the
                    // embedded resource with that name.
                    if (component.kind == "pack")
                    {
                        // ExtractToFile keeps the entry's Unix permissions, so the runtime stays executable.
                        (archive.GetEntry(component.name) ?? throw new InvalidDataException("OCR 팩 구성 요소가 없습니다: " + component.name))
                            .ExtractToFile(target, true);
                    }
                    else
                    {
                        await using var resource = Resource(component.name) ?? throw new InvalidDataException("OCR 구성 요소를 찾을 수 없습니다: " + component.name);
                        await using var output = File.Create(target);
                        await resource.CopyToAsync(output).ConfigureAwait(false);
                    }
                    // The hash is taken from the file as written to staging, whichever source it
                    // came from.
                    await using var written = File.OpenRead(target);
                    var hash = Convert.ToHexString(await SHA256.HashDataAsync(written).ConfigureAwait(false));
                    if (!hash.Equals(component.sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("OCR 팩이 손상되었거나 변경되었습니다: " + component.name);
                }
            }
            // Reached only when every component matched. The old runtime is deleted before the
            // move, and Installed stays false until ready is written.
            if (Directory.Exists(Runtime)) Directory.Delete(Runtime, true);
            Directory.Move(staging, Runtime);
            await File.WriteAllTextAsync(Path.Combine(Runtime, "ready"), DateTime.UtcNow.ToString("O")).ConfigureAwait(false);
        }
        finally
        {
            // After a successful move the staging folder no longer exists, so this only removes
            // what a failed install left behind.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
        Resume();
    }

    public static async Task EnqueueAsync(string path)
    {
        if (!Installed) throw new InvalidOperationException("문서함 설정에서 OCR 팩을 설치하세요.");
        Directory.CreateDirectory(Queue);
        var id = Guid.NewGuid().ToString("N");
        var temp = Path.Combine(Queue, id + ".tmp");
        try
        {
            await using var input = File.OpenRead(path);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(input).ConfigureAwait(false));
            var record = JsonSerializer.Serialize(new { path = Path.GetFullPath(path), hash });
            await File.WriteAllTextAsync(temp, record).ConfigureAwait(false);
            // Only .job files count as queued, so the record is written under .tmp and renamed
            // once it is complete.
            File.Move(temp, Path.ChangeExtension(temp, "job"));
        }
        finally { File.Delete(temp); }
        Resume();
    }

    public static void RetryFailed()
    {
        foreach (var failed in FailedJobs())
        {
            // A file already moved by another caller is skipped; otherwise its .error companion is
            // removed along with it.
            try { File.Move(failed, Path.ChangeExtension(failed, "job")); }
            catch (FileNotFoundException) { continue; }
            File.Delete(Path.ChangeExtension(failed, "error"));
        }
        Resume();
    }

    public static void Resume()
    {
        if (!Installed || !Directory.Exists(Queue)) return;
        lock (Gate)
        {
            // A running pump picks up new jobs itself, and an empty queue needs no pump.
            if (_pump is { IsCompleted: false } || !Directory.EnumerateFiles(Queue, "*.job").Any()) return;
            _pump = Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        // -I runs Python in isolated mode and -B stops it writing bytecode files.
                        // The loop repeats after each run of the worker exits.
                        await RunAsync(Python(Runtime), ["-I", "-B", Path.Combine(Runtime, "worker.py"), "--queue", Queue]).ConfigureAwait(false);
                        // The job check and the clearing of _pump happen under the same lock
                        // Resume takes, so a job enqueued after this check finds _pump null and
                        // starts a new pump.
                        lock (Gate) if (!Directory.EnumerateFiles(Queue, "*.job").Any()) { _pump = null; return; }
                        await Task.Delay(1000).ConfigureAwait(false);
                    }
                }
                catch (Exception exception)
                {
                    // Any failure is logged and ends the pump; queued jobs stay on disk until the
                    // next Resume.
                    Trace.TraceError("BoxScan OCR: {0}", exception.Message);
                    lock (Gate) _pump = null;
                }
            });
        }
    }

    private static async Task RunAsync(string executable, string[] arguments)
    {
        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo) ?? throw new IOException("OCR 프로세스를 실행할 수 없습니다.");
        // Reading standard error starts before waiting for exit, so a full pipe cannot block the
        // process.
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync().ConfigureAwait(false);
        var stderr = await error.ConfigureAwait(false);
        // A non-zero exit code becomes an IOException carrying the trimmed error output, and that
        // ends the pump loop.
        if (process.ExitCode != 0) throw new IOException("OCR 실행 실패: " + stderr.Trim());
    }

    /// <summary>
    /// Parameter names match the lower-case keys in components.json, because the deserializer runs
    /// with default case-sensitive options.
    /// </summary>
    private sealed record Component(string target, string kind, string name, string sha256);
}
