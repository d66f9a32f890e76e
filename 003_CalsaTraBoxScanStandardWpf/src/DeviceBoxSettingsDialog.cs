/*
 * Collects the device IP, mailbox number, optional password and save folder for a scan box, checks
 * them locally and then hands them to a caller-supplied async validator before closing with a
 * result. Apply builds a request, disables the inputs, and awaits the validator under a
 * cancellation source shared with Cancel and window closing. Only a successful validation sets
 * AppliedSettings and closes the dialog with true. A failed validation leaves the dialog open with
 * a message, and a password demand turns the password input on.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace CalsaTra.BoxScan.Standard.Wpf;

public partial class DeviceBoxSettingsDialog : Window
{
    /// <summary>
    /// Called once per Apply; it receives the built request and a token that Cancel, closing or a
    /// two-minute timeout can trigger.
    /// </summary>
    private readonly Func<DeviceBoxSettingsRequest, CancellationToken, Task<DeviceBoxValidationResult>> _validator;
    /// <summary>
    /// Holds the source for the validation in progress; it is replaced on each Apply and cancelled
    /// by Cancel and by closing.
    /// </summary>
    private CancellationTokenSource? _validationCts;

    public DeviceBoxSettingsDialog(
        string deviceIp,
        int mailboxNumber,
        bool usePassword,
        string password,
        bool rememberPassword,
        string saveFolder,
        Func<DeviceBoxSettingsRequest, CancellationToken, Task<DeviceBoxValidationResult>> validator)
    {
        InitializeComponent();
        // FindResource throws if a brush key is missing, so these application brushes must exist
        // before the dialog is built.
        Resources["DeviceDialogBackground"] = FindResource("LightBackgroundBrush");
        Resources["DeviceDialogAccent"] = FindResource("BrandBrush");
        _validator = validator;
        DeviceIpTextBox.Text = deviceIp;
        // Pads to three digits, so mailbox 5 shows as "005".
        MailboxNumberTextBox.Text = mailboxNumber.ToString("000");
        SaveFolderTextBox.Text = saveFolder;
        UsePasswordCheckBox.IsChecked = usePassword;
        PasswordInputBox.Password = password;
        // The remember flag is kept only when a password is in use.
        RememberPasswordCheckBox.IsChecked = usePassword && rememberPassword;
        UpdatePasswordState();

        // Closing the window another way (Alt+F4) cancels a running validation too.
        Closed += (_, _) => _validationCts?.Cancel();
        Loaded += (_, _) =>
        {
            DeviceIpTextBox.Focus();
            DeviceIpTextBox.SelectAll();
        };
    }

    /// <summary>
    /// Stays null unless the validator reports success.
    /// </summary>
    public DeviceBoxSettingsRequest? AppliedSettings { get; private set; }

    private async void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        var deviceIp = DeviceIpTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(deviceIp))
        {
            ShowValidationMessage("복합기 IP를 입력하세요.");
            DeviceIpTextBox.Focus();
            return;
        }

        // Accepts only whole numbers 1 through 999; "007" parses to 7, while "0", "1000" or
        // letters are rejected.
        if (!int.TryParse(MailboxNumberTextBox.Text.Trim(), out var mailboxNumber) || mailboxNumber is < 1 or > 999)
        {
            ShowValidationMessage("박스 번호는 1~999 숫자로 입력하세요.");
            MailboxNumberTextBox.Focus();
            MailboxNumberTextBox.SelectAll();
            return;
        }

        var usePassword = UsePasswordCheckBox.IsChecked == true;
        var request = new DeviceBoxSettingsRequest(
            deviceIp,
            mailboxNumber,
            usePassword,
            usePassword ? PasswordInputBox.Password : "",
            usePassword && RememberPasswordCheckBox.IsChecked == true,
            SaveFolderTextBox.Text.Trim());

        SetBusy(true);
        // Any earlier validation is cancelled before its source is disposed, so it cannot still be
        // running on a disposed token.
        _validationCts?.Cancel();
        _validationCts?.Dispose();
        // The two-minute timeout cancels the same token, so a hung validator ends in the
        // cancellation branch.
        _validationCts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        try
        {
            var result = await _validator(request, _validationCts.Token);
            // A Cancel or timeout that came while the validator ran wins over its result, because
            // Cancel has already closed the dialog.
            _validationCts.Token.ThrowIfCancellationRequested();
            if (result.Success)
            {
                AppliedSettings = request;
                // Setting DialogResult closes the modal window and returns true to the caller.
                DialogResult = true;
                return;
            }

            // Turns the password input on and focuses it, so the user can add the missing password
            // and press Apply again.
            if (result.RequiresPassword)
            {
                UsePasswordCheckBox.IsChecked = true;
                UpdatePasswordState();
                PasswordInputBox.Focus();
            }

            ShowValidationMessage(string.IsNullOrWhiteSpace(result.Message)
                ? "새 설정을 확인하지 못했습니다."
                : result.Message);
        }
        catch (OperationCanceledException)
        {
            // Reached on a timeout, on Cancel, or on closing the window mid-validation.
            ShowValidationMessage("설정 확인이 취소되었거나 시간이 초과되었습니다.");
        }
        finally
        {
            // Runs on every path, so the inputs come back even after a failure or cancellation.
            SetBusy(false);
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Cancels first so the awaiting Apply handler sees the token cancelled once it resumes.
        _validationCts?.Cancel();
        DialogResult = false;
    }

    private void UsePasswordCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        UpdatePasswordState();
    }

    private void BrowseFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // The browser opens at the folder currently typed, and the text box changes only when the
        // user confirms with OK.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "스캔 파일 저장 폴더 선택",
            SelectedPath = SaveFolderTextBox.Text.Trim(),
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            SaveFolderTextBox.Text = dialog.SelectedPath;
        }
    }

    private void UpdatePasswordState()
    {
        // Returns without doing anything when either control is still null, so an early call does
        // no harm.
        if (PasswordInputBox is null || RememberPasswordCheckBox is null)
        {
            return;
        }

        var enabled = UsePasswordCheckBox.IsChecked == true;
        PasswordInputBox.IsEnabled = enabled;
        RememberPasswordCheckBox.IsEnabled = enabled;
        if (!enabled)
        {
            // Turning the password off clears it and the remember flag, so no stale password is
            // sent later.
            PasswordInputBox.Clear();
            RememberPasswordCheckBox.IsChecked = false;
        }
    }

    private void ShowValidationMessage(string message)
    {
        ValidationMessageTextBlock.Text = message;
        ValidationMessageBorder.Visibility = Visibility.Visible;
    }

    private void SetBusy(bool busy)
    {
        ApplyButton.IsEnabled = !busy;
        DeviceIpTextBox.IsEnabled = !busy;
        MailboxNumberTextBox.IsEnabled = !busy;
        SaveFolderTextBox.IsEnabled = !busy;
        BrowseFolderButton.IsEnabled = !busy;
        UsePasswordCheckBox.IsEnabled = !busy;
        // Mirrors UpdatePasswordState, so leaving busy mode re-enables the password inputs only if
        // the checkbox is checked.
        PasswordInputBox.IsEnabled = !busy && UsePasswordCheckBox.IsChecked == true;
        RememberPasswordCheckBox.IsEnabled = !busy && UsePasswordCheckBox.IsChecked == true;
        ApplyButton.Content = busy ? "확인 중..." : "확인 및 적용";
    }

    private void MailboxNumberTextBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Rejects typed text that is not an integer, so letters never reach the mailbox box.
        e.Handled = !int.TryParse(e.Text, out _);
    }
}
