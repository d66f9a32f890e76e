/*
 * Tests that assemble a throwaway setup folder, run its Install.ps1 and the installed
 * Uninstall.ps1 under PowerShell, and check exit codes, standard error and the files left behind.
 * Each test gets its own temporary root, which Dispose removes. RunInstall builds a payload zip,
 * copies every .ps1 from the repository's setup folder and writes a manifest carrying the version
 * under test. RunScript starts pwsh and returns the exit code and the trimmed standard error.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace CalsaTra.BoxScan.Setup.Tests;

/// <summary>
/// The setup's scripts, run through pwsh (the pinned dotnet tool) as the setup runs them, with the
/// user's data folder moved into a temporary folder.
/// </summary>
public sealed class InstallScriptTests : IDisposable
{
    private static readonly string Repository = FindRepository();
    private readonly string _root = Directory.CreateTempSubdirectory("boxscan-setup-").FullName;

    /// <summary>
    /// The install target lies under _root/data because RunScript points XDG_DATA_HOME there, and
    /// the tests rely on the scripts resolving the per-user data folder from it.
    /// </summary>
    private string InstallDir => Path.Combine(_root, "data", "Programs", "CalsaTra", "BoxScan Standard R5");

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void InstallsThePayloadWithItsScriptsAndUninstallKeepsTheSettings()
    {
        var settings = Path.Combine(_root, "data", "CalsaTra", "BoxScan Standard R5", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
        File.WriteAllText(settings, "{}");

        // (0, "") means exit code zero and nothing written to standard error.
        Assert.Equal((0, ""), RunInstall("5.2.1"));
        foreach (var file in new[] { "CalsaTra.BoxScan.Standard.R5.exe", "CalsaTra.BoxScan.Standard.R5.dll", "Uninstall.ps1", "R5Maintenance.ps1" })
            Assert.True(File.Exists(Path.Combine(InstallDir, file)), file);

        Assert.Equal((0, ""), RunScript(Path.Combine(InstallDir, "Uninstall.ps1")));
        Assert.False(Directory.Exists(InstallDir));
        Assert.True(File.Exists(settings));
    }

    [Fact]
    public void RefusesToReplaceANewerInstalledVersion()
    {
        // Against the manifest's 5.2.0, the copied assembly counts as newer, so Install.ps1 must
        // stop with exit code 25 before it writes any script.
        Directory.CreateDirectory(InstallDir);
        // Any assembly of this build carries the build's version, 5.2.1.
        File.Copy(typeof(InstallScriptTests).Assembly.Location, Path.Combine(InstallDir, "CalsaTra.BoxScan.Standard.R5.dll"));

        var (exitCode, error) = RunInstall("5.2.0");

        Assert.Equal(25, exitCode);
        Assert.Contains("더 높은 버전", error);
        Assert.False(File.Exists(Path.Combine(InstallDir, "Uninstall.ps1")));
    }

    [Fact]
    public void WaitsForASetupThatHoldsTheMutex()
    {
        // While this named mutex is held by the test process, Install.ps1 sees a setup already
        // running and must give up with exit code 24 without creating the install folder.
        using var mutex = new Mutex(true, "CalsaTraBoxScanR5Setup");

        var (exitCode, error) = RunInstall("5.2.1");

        Assert.Equal(24, exitCode);
        Assert.Contains("진행 중", error);
        Assert.False(Directory.Exists(InstallDir));
    }

    private (int ExitCode, string Error) RunInstall(string version)
    {
        var setup = Path.Combine(_root, "CalsaTraBoxScanR5-Setup-test");
        var payload = Path.Combine(_root, "payload");
        Directory.CreateDirectory(payload);
        // The exe only has to exist; its two bytes of content are never run.
        File.WriteAllText(Path.Combine(payload, "CalsaTra.BoxScan.Standard.R5.exe"), "MZ");
        File.Copy(typeof(InstallScriptTests).Assembly.Location, Path.Combine(payload, "CalsaTra.BoxScan.Standard.R5.dll"), true);
        Directory.CreateDirectory(setup);
        ZipFile.CreateFromDirectory(payload, Path.Combine(setup, "BoxScanPayload.zip"));
        foreach (var script in Directory.GetFiles(Path.Combine(Repository, "001_part", "setup"), "*.ps1"))
            File.Copy(script, Path.Combine(setup, Path.GetFileName(script)));
        // The $$ raw string uses {{version}} for interpolation, so the single braces stay literal
        // JSON.
        File.WriteAllText(Path.Combine(setup, "InstallManifest.json"), $$"""{"version":"{{version}}","executable":"CalsaTra.BoxScan.Standard.R5.exe"}""");
        return RunScript(Path.Combine(setup, "Install.ps1"), "-Payload", Path.Combine(setup, "BoxScanPayload.zip"), "-Manifest", Path.Combine(setup, "InstallManifest.json"));
    }

    private (int ExitCode, string Error) RunScript(string script, params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet", ["tool", "run", "pwsh", "--", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script, .. arguments])
        {
            WorkingDirectory = Repository,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };
        // On Unix, .NET resolves LocalApplicationData from XDG_DATA_HOME, so this keeps the
        // scripts away from the real user's data folder.
        start.Environment["XDG_DATA_HOME"] = Path.Combine(_root, "data");
        using var process = Process.Start(start)!;
        // Standard error is read asynchronously while standard output is drained, so a full pipe
        // on either stream cannot stall the child before WaitForExit.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, error.Result.Trim());
    }

    /// <summary>
    /// Walks up from the test output folder until it finds the solution file, whose folder is taken
    /// as the repository root.
    /// </summary>
    private static string FindRepository()
    {
        var directory = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(directory, "CalsaTra.BoxScan.sln"))) directory = Path.GetDirectoryName(directory)!;
        return directory;
    }
}
