/*
 * Installs an application by showing a license and progress dialog, then extracting embedded
 * scripts and a payload to a uniquely named temp folder and running a PowerShell script on them.
 * Main calls RunR5Setup, which reads the installed executable's file version and the assembly's
 * own version, and builds R5SetupDialog with InstallR5 as its install callback. The dialog runs
 * that callback on a BackgroundWorker and turns the script's exit code into messages, and only
 * exit code 0 counts as done. If the dialog closes with OK and the launch box is checked, the
 * installed executable is started.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

internal static class InstallerHost
{
    [STAThread]
    private static int Main()
    {
        try
        {
            // Returns 0 whenever the dialog closes normally, even after a failed or cancelled
            // install. Only an exception escaping setup shows the error box and yields 1.
            return RunR5Setup();
        }
        catch (Exception error)
        {
            ShowFailure(error.Message);
            return 1;
        }
    }

    /// <summary>
    /// Runs Windows PowerShell from the System folder with profiles skipped and execution policy
    /// bypassed for this process only, passing the extracted script, payload and manifest paths.
    /// Stdout is not redirected. The script's exit code and stderr text become the SetupResult.
    /// </summary>
    private static SetupResult RunInstaller(string directory)
    {
        var powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
        var arguments = "-NoProfile -NonInteractive -WindowStyle Hidden -ExecutionPolicy Bypass -File " + Quote(Path.Combine(directory, "Install.ps1")) + " -Payload " + Quote(Path.Combine(directory, "BoxScanPayload.zip")) + " -Manifest " + Quote(Path.Combine(directory, "InstallManifest.json"));
        var startInfo = new ProcessStartInfo
        {
            FileName = powershell,
            Arguments = arguments,
            WorkingDirectory = directory,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardError = true
        };

        using (var process = Process.Start(startInfo))
        {
            // Stderr is read to the end before WaitForExit, so the child cannot stall on a full
            // stderr pipe while this thread waits for it to exit.
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return new SetupResult(process.ExitCode, error);
        }
    }

    /// <summary>
    /// Names must match manifest resource names exactly. A missing one throws InvalidDataException,
    /// which either aborts InstallR5 or, for the license, reaches Main.
    /// </summary>
    private static Stream OpenResource(string name)
    {
        var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        if (stream == null) throw new InvalidDataException("설치 리소스를 찾을 수 없습니다: " + name);
        return stream;
    }

    private static int RunR5Setup()
    {
        Application.EnableVisualStyles();
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Per-user install location. Whether this file exists decides if the dialog treats the run
        // as a first install or a replacement.
        var applicationPath = Path.Combine(localAppData, @"Programs\CalsaTra\BoxScan Standard R5\CalsaTra.BoxScan.Standard.R5.exe");
        var currentVersion = File.Exists(applicationPath) ? FileVersionOf(applicationPath) : null;
        // The version being installed is this assembly's own version. The dialog compares it
        // against the file version found above.
        var targetVersion = Assembly.GetExecutingAssembly().GetName().Version;

        using (var licenseStream = OpenResource("BoxScanBetaEULA.txt"))
        using (var licenseReader = new StreamReader(licenseStream, Encoding.UTF8))
        using (var dialog = new R5SetupDialog(licenseReader.ReadToEnd(), currentVersion, targetVersion, InstallR5))
        {
            // The delegate runs only when the dialog ends with OK after a successful install and
            // the launch box is ticked. A start failure only shows a warning, because installation
            // has already finished.
            dialog.ShowAndLaunch(delegate
            {
                try
                {
                    var startInfo = new ProcessStartInfo(applicationPath);
                    startInfo.WorkingDirectory = Path.GetDirectoryName(applicationPath);
                    // Disposing the Process right away releases its handle without waiting for the
                    // application.
                    using (Process.Start(startInfo)) { }
                }
                catch (Exception error)
                {
                    MessageBox.Show("설치는 완료되었습니다. 시작 메뉴에서 BoxScan R5를 실행하세요.\r\n\r\n" + error.Message, "BoxScan R5 실행", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            });
        }
        return 0;
    }

    private static Version FileVersionOf(string path)
    {
        var info = FileVersionInfo.GetVersionInfo(path);
        return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
    }

    private static SetupResult InstallR5()
    {
        // GUID format "N" gives 32 hex digits without hyphens, so each run extracts into its own
        // folder.
        var temporaryDirectory = Path.Combine(Path.GetTempPath(), "CalsaTraBoxScanR5-Setup-" + Guid.NewGuid().ToString("N"));
        // Only three of these files are named on the PowerShell command line. The other two sit in
        // the same folder, which is the script's working directory.
        var resourceNames = new[] { "Install.ps1", "Uninstall.ps1", "R5Maintenance.ps1", "InstallManifest.json", "BoxScanPayload.zip" };
        Directory.CreateDirectory(temporaryDirectory);
        try
        {
            foreach (var name in resourceNames)
            {
                using (var resourceStream = OpenResource(name))
                using (var output = File.Create(Path.Combine(temporaryDirectory, name)))
                {
                    resourceStream.CopyTo(output);
                }
            }
            return RunInstaller(temporaryDirectory);
        }
        finally
        {
            // Cleanup deletes only the known file names and ignores IO and permission errors. If a
            // file is still locked, the non-recursive Directory.Delete fails quietly and the
            // folder stays behind.
            foreach (var name in resourceNames)
            {
                try { File.Delete(Path.Combine(temporaryDirectory, name)); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            try { Directory.Delete(temporaryDirectory); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private static string Quote(string value)
    {
        // Wraps the value in double quotes and backslash-escapes any embedded quote, so paths with
        // spaces reach PowerShell as one argument.
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    private static void ShowFailure(string details)
    {
        var body = "설치를 완료하지 못했습니다.";
        // Details are appended after a blank line only when they contain non-whitespace text.
        if (!string.IsNullOrWhiteSpace(details)) body += Environment.NewLine + Environment.NewLine + details.Trim();
        MessageBox.Show(body, "CalsaTra BoxScan 설치", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}

/// <summary>
/// Immutable pair of exit code and error text. The dialog treats 0 as success and gives 23, 24 and
/// 25 their own messages.
/// </summary>
internal sealed class SetupResult
{
    public SetupResult(int exitCode, string error)
    {
        ExitCode = exitCode;
        Error = error;
    }

    public int ExitCode { get; private set; }
    public string Error { get; private set; }
}

/// <summary>
/// Wizard-style form with a license view that becomes a status and progress area. It drives one
/// install attempt at a time and can retry until the install succeeds or the dialog is closed.
/// </summary>
internal sealed class R5SetupDialog : Form
{
    private static readonly Color Accent = Color.FromArgb(8, 112, 64);
    private readonly Func<SetupResult> install;
    private readonly string operation;
    private readonly bool replacing;
    private readonly Label heading;
    private readonly Label description;
    private readonly TextBox license;
    private readonly Label status;
    private readonly ProgressBar progress;
    private readonly CheckBox launch;
    private readonly Button primary;
    private readonly Button cancel;
    /// <summary>
    /// installing blocks closing while the worker runs. completed turns the primary button from
    /// install into finish.
    /// </summary>
    private bool installing;
    private bool completed;

    public R5SetupDialog(string licenseText, Version current, Version target, Func<SetupResult> install)
    {
        this.install = install;
        // replacing is true when an installed version was found, and noAction when that version is
        // newer. For example, installed 5.1 against target 5.2 gives update, equal versions give
        // reinstall, and installed 5.3 hides the primary button.
        this.replacing = current != null;
        var noAction = replacing && current > target;
        this.operation = !replacing ? "설치" : current == target ? "재설치" : "업데이트";

        Text = "CalsaTra BoxScan R5 설치";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(686, 522);
        MinimumSize = new Size(645, 490);
        MaximizeBox = false;
        MinimizeBox = false;
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.White;
        // Scales the fixed pixel sizes above with the screen DPI.
        AutoScaleMode = AutoScaleMode.Dpi;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 105));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));

        var header = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(28, 14, 28, 8) };
        heading = new Label { Dock = DockStyle.Top, Height = 42, ForeColor = Color.FromArgb(21, 33, 28), Font = new Font(Font.FontFamily, 18, FontStyle.Bold) };
        heading.Text = noAction ? "더 높은 버전의 R5가 설치되어 있습니다" : "BoxScan R5 " + operation;
        description = new Label { Dock = DockStyle.Top, Height = 40, ForeColor = Color.FromArgb(69, 81, 76) };
        description.Text = replacing
            ? string.Format("설치된 R5 {0}  ·  설치 파일 {1}\r\n{2}", current.ToString(3), target.ToString(3), noAction ? "현재 버전을 계속 사용하세요." : "R5 설정, 수집 이력 및 저장한 PDF를 보존합니다.")
            : "사용권 계약을 읽고 동의하면 설치를 시작합니다.";
        // Docked controls added later are laid out first, so adding heading last puts it at the
        // very top with description below it.
        header.Controls.Add(description);
        header.Controls.Add(heading);

        var body = new Panel { Dock = DockStyle.Fill, Margin = new Padding(28, 0, 28, 16) };
        license = new TextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            Multiline = true,
            WordWrap = true,
            TabStop = true,
            BackColor = Color.FromArgb(247, 249, 248),
            ForeColor = Color.FromArgb(32, 44, 39),
            ScrollBars = ScrollBars.Vertical,
            Text = NormalizeLicense(licenseText)
        };
        status = new Label { Dock = DockStyle.Top, Height = 68, Padding = new Padding(0, 14, 0, 0), Visible = false };
        progress = new ProgressBar { Dock = DockStyle.Top, Height = 14, Style = ProgressBarStyle.Marquee, Visible = false };
        // license fills what remains after the two hidden top-docked controls. status is added
        // last, so it docks above progress once both become visible.
        body.Controls.Add(license);
        body.Controls.Add(progress);
        body.Controls.Add(status);

        var footer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = new Padding(28, 0, 24, 0),
            BackColor = Color.FromArgb(244, 247, 245),
            ColumnCount = 2,
            RowCount = 1
        };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        launch = new CheckBox { Text = "설치 후 BoxScan 실행", Checked = true, AutoSize = true, Anchor = AnchorStyles.Left, Visible = false };
        footer.Controls.Add(launch, 0, 0);

        var actions = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right, WrapContents = false };
        primary = new Button { Text = "동의 및 " + operation, Visible = !noAction, MinimumSize = new Size(116, 36), AutoSize = true, BackColor = Accent, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        primary.FlatAppearance.BorderSize = 0;
        primary.Click += OnPrimaryClick;
        // Together with CancelButton, Esc and this button close the form with Cancel, which
        // ShowAndLaunch treats as no launch.
        cancel = new Button { Text = noAction ? "닫기" : "취소", DialogResult = DialogResult.Cancel, MinimumSize = new Size(84, 36), AutoSize = true };
        actions.Controls.Add(primary);
        actions.Controls.Add(cancel);
        footer.Controls.Add(actions, 1, 0);

        layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(body, 0, 1);
        layout.Controls.Add(footer, 0, 2);
        Controls.Add(layout);
        CancelButton = cancel;

        Shown += delegate { license.Focus(); license.Select(0, 0); };
        // Cancels every close attempt during installation, including the title bar close button.
        FormClosing += delegate(object sender, FormClosingEventArgs args) { if (installing) args.Cancel = true; };
    }

    public bool LaunchAfterInstall { get { return completed && launch.Checked; } }

    public void ShowAndLaunch(Action launchApplication)
    {
        if (ShowDialog() == DialogResult.OK && LaunchAfterInstall) launchApplication();
    }

    internal static string NormalizeLicense(string text)
    {
        // CRLF is collapsed to LF first so it is not doubled, then lone CR becomes LF, then every
        // LF becomes CRLF for the multiline TextBox. For example, "a\rb\nc\r\nd" becomes
        // "a\r\nb\r\nc\r\nd".
        return text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");
    }

    private void OnPrimaryClick(object sender, EventArgs args)
    {
        // After success the same button reads finish and ends the dialog with OK.
        if (completed)
        {
            DialogResult = DialogResult.OK;
            Close();
            return;
        }

        installing = true;
        primary.Enabled = false;
        cancel.Enabled = false;
        license.Visible = false;
        status.Text = "설치 파일과 기존 R5 상태를 확인하는 중입니다.";
        status.Visible = true;
        progress.Visible = true;

        var worker = new System.ComponentModel.BackgroundWorker();
        // install runs on a worker thread and touches no controls. Its result travels back through
        // work.Result.
        worker.DoWork += delegate(object source, System.ComponentModel.DoWorkEventArgs work) { work.Result = install(); };
        // The completion handler runs back on the UI thread, because the worker was started from
        // it, so it can update controls directly.
        worker.RunWorkerCompleted += OnInstallFinished;
        worker.RunWorkerAsync();
    }

    private void OnInstallFinished(object sender, System.ComponentModel.RunWorkerCompletedEventArgs args)
    {
        ((System.ComponentModel.BackgroundWorker)sender).Dispose();
        installing = false;
        progress.Visible = false;
        primary.Enabled = true;
        cancel.Enabled = true;

        // An exception from install, such as a missing resource or a PowerShell start failure,
        // becomes exit code 1 with its message. Result is read only when Error is null, because
        // reading it otherwise throws.
        var result = args.Error == null ? (SetupResult)args.Result : new SetupResult(1, args.Error.Message);
        if (result.ExitCode == 0)
        {
            completed = true;
            heading.Text = "BoxScan R5 " + operation + " 완료";
            description.Text = "시작 메뉴에서 CalsaTra BoxScan Standard R5를 실행할 수 있습니다.";
            status.Text = replacing ? "기존 설정, 수집 이력 및 PDF를 보존했습니다." : "BoxScan R5를 사용할 준비가 되었습니다.";
            launch.Visible = true;
            primary.Text = "완료";
            cancel.Visible = false;
            // Removing CancelButton stops Esc from closing the form, and AcceptButton lets Enter
            // finish.
            CancelButton = null;
            AcceptButton = primary;
            primary.Focus();
            return;
        }

        // Every failure path leaves completed false, so clicking again starts a fresh install
        // attempt through the same handler.
        primary.Text = "다시 시도";
        if (result.ExitCode == 23)
        {
            heading.Text = "BoxScan R5가 실행 중입니다";
            status.Text = "알림 영역의 BoxScan R5에서 종료를 선택한 뒤 이 창에서 다시 시도를 누르세요.";
        }
        else if (result.ExitCode == 25)
        {
            // Exit code 25 hides retry and leaves only the close button, matching the noAction
            // layout from the constructor.
            heading.Text = "더 높은 버전의 R5가 설치되어 있습니다";
            status.Text = "현재 버전을 계속 사용하세요.";
            primary.Visible = false;
            cancel.Text = "닫기";
        }
        else if (result.ExitCode == 24)
        {
            heading.Text = "다른 R5 설치 또는 제거가 진행 중입니다";
            status.Text = "다른 작업이 끝나면 다시 시도를 누르세요.";
        }
        else
        {
            heading.Text = "설치를 완료하지 못했습니다";
            status.Text = string.IsNullOrWhiteSpace(result.Error) ? "설치 파일을 확인한 뒤 다시 시도하세요." : result.Error.Trim();
        }
        // Failure messages go in heading and status, so the version line in description is
        // cleared.
        description.Text = "";
    }
}
