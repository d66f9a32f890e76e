/*
 * Main window of a desktop tool that checks a configured device box for documents and downloads
 * new ones into a local save folder, either once on request or in a polling loop until stopped.
 * Every operation first turns the form controls into a PullerSettings through ReadSettings and
 * saves it. It then asks the puller service which pull engine works, trying the last successful
 * engine first, and runs the download behind a one-slot queue before reloading the
 * recent-documents list from the download history. Shared state ties the handlers together:
 * _watchCts marks a running loop, two flags keep change handlers quiet while code writes to
 * controls, and three fields cache the last working engine, host and box. Closing the window only
 * hides it to the tray; the tray's exit item performs the real shutdown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CalsaTra.BoxScan.Duo;
using CalsaTra.BoxScan.Standard.Wpf.Services;
using CalsaTra.FolderPuller.Core.Models;
using CalsaTra.FolderPuller.Core.Services;
using Microsoft.Win32;
using WdForms = System.Windows.Forms;
namespace CalsaTra.BoxScan.Standard.Wpf;

public partial class MainWindow : Window
{
	private const double CompactLayoutBreakpoint = 900.0;

	private readonly FujiXeroxMailboxClient _legacyClient;

	private readonly BoxAppClient _boxAppClient;

	private readonly FolderPullerService _pullerService;

	private readonly StandardSettingsStore _settingsStore;

	private readonly StandardCredentialStore _credentialStore;

	private readonly DemoLicenseService _demoLicenseService;

	private readonly AnnouncementService _announcementService;

	private readonly string _applicationDataFolder;

	private readonly ObservableCollection<RecentDocumentItem> _recentDocuments;

	/// <summary>
	/// Holds one slot, so a manual download and an automatic cycle never download at the same time;
	/// the second waits in RunQueuedImportAsync.
	/// </summary>
	private readonly SemaphoreSlim _importQueueGate;

	private readonly Random _multiPcDelayRandom;

	/// <summary>
	/// Engine, host and box of the last successful resolution; TryUseLastSuccessfulEngine reuses
	/// the engine only when host and box still match the current settings.
	/// </summary>
	private PullEngine _lastResolvedEngine;

	private string _lastResolvedDeviceHost;

	private int _lastResolvedMailboxNumber;

	private readonly WdForms.NotifyIcon _notifyIcon;

	private readonly WdForms.ToolStripMenuItem _trayStartMenuItem;

	private readonly WdForms.ToolStripMenuItem _trayStopMenuItem;

	/// <summary>
	/// Settings as last loaded or saved; supplies UserAgent to new settings and the fallback box
	/// number when the box field cannot be parsed.
	/// </summary>
	private PullerSettings _loadedSettings;

	/// <summary>
	/// Non-null exactly while StartMonitoringAsync runs its loop; button and tray-menu enabling and
	/// the device-settings guard all read it as the "monitoring" flag.
	/// </summary>
	private CancellationTokenSource _watchCts;

	private Icon _notifyIconImage;

	/// <summary>
	/// Starts true so change events raised while the XAML loads cannot save half-filled controls;
	/// LoadSettings clears it when it finishes.
	/// </summary>
	private bool _isLoadingSettings = true;

	/// <summary>
	/// Set while code itself writes the password controls, so their change handlers do not reset
	/// sessions, delete the stored credential or save.
	/// </summary>
	private bool _suppressPasswordEvents;

	/// <summary>
	/// Stays false until the tray exit item sets it; until then MainWindow_Closing cancels the
	/// close and hides the window instead.
	/// </summary>
	private bool _allowClose;

	private readonly DispatcherTimer _noticeTimer;

	/// <summary>
	/// Keeps the timer tick and the manual button from running two announcement checks at once; all
	/// callers run on the UI thread, so a plain bool is enough.
	/// </summary>
	private bool _checkingNotice;

	private BoxScanAnnouncement _activeAnnouncement;

	public MainWindow()
	{
		_legacyClient = new FujiXeroxMailboxClient();
		// The client is configured before it is shared, because FolderPullerService takes it in
		// the constructor below.
		BoxAppClient boxAppClient = new BoxAppClient();
		if (BuildIdentity.IsR5)
		{
			boxAppClient.CompatibilityTestOrigins = BoxApp404TestConfiguration.ReadOrigins(BuildIdentity.IsR5Installed ? BuildIdentity.GetSettingsDirectory() : AppContext.BaseDirectory);
		}
		_boxAppClient = boxAppClient;
		_settingsStore = new StandardSettingsStore(null);
		_credentialStore = new StandardCredentialStore();
		_demoLicenseService = new DemoLicenseService();
		_announcementService = new AnnouncementService();
		_applicationDataFolder = BuildIdentity.GetSettingsDirectory();
		_recentDocuments = new ObservableCollection<RecentDocumentItem>();
		_importQueueGate = new SemaphoreSlim(1, 1);
		_multiPcDelayRandom = new Random();
		_lastResolvedEngine = PullEngine.None;
		_lastResolvedDeviceHost = "";
		_notifyIcon = new WdForms.NotifyIcon();
		_trayStartMenuItem = new WdForms.ToolStripMenuItem("자동 가져오기 시작");
		_trayStopMenuItem = new WdForms.ToolStripMenuItem("자동 가져오기 중지");
		_loadedSettings = new PullerSettings();
		_noticeTimer = new DispatcherTimer
		{
			Interval = TimeSpan.FromMinutes(1.0)
		};
		// In the designer only the controls and the grid binding are created; diagnostics,
		// settings, tray icon and timers are skipped.
		if (DesignerProperties.GetIsInDesignMode(this))
		{
			InitializeComponent();
			_pullerService = new FolderPullerService(_legacyClient, _boxAppClient, _applicationDataFolder, false);
			RecentDocumentsGrid.ItemsSource = _recentDocuments;
			return;
		}
		StartupDiagnostics.Write("MainWindow constructor start");
		InitializeComponent();
		if (BuildIdentity.IsR5)
		{
			NoticeCheckButton.Visibility = Visibility.Visible;
			_noticeTimer.Tick += NoticeTimer_Tick;
		}
		Title = BuildIdentity.WindowTitle;
		VersionTextBlock.Text = BuildIdentity.FooterLabel;
		VersionTextBlock.ToolTip = BuildIdentity.DiagnosticText;
		StartupDiagnostics.Write("MainWindow InitializeComponent completed");
		// Diagnostic messages may come from background threads, so they are sent to the UI thread
		// with a blocking Invoke before touching the footer.
		_legacyClient.DiagnosticLog = delegate(string message)
		{
			Dispatcher.Invoke((Action)delegate
			{
				SetDiagnosticFooter(message);
			});
		};
		_pullerService = new FolderPullerService(_legacyClient, _boxAppClient, _applicationDataFolder, !BuildIdentity.IsR5);
		_pullerService.DiagnosticLog = delegate(string message)
		{
			Dispatcher.Invoke((Action)delegate
			{
				SetDiagnosticFooter(message);
			});
		};
		if (BuildIdentity.IsCompatibilityBuild)
		{
			_boxAppClient.DiagnosticLog = BoxAppDiagnosticLog.WriteBoxAppDiagnostic;
			BoxAppDiagnosticLog.Write($"Version={BuildIdentity.Version} Channel={BuildIdentity.Channel} BuildDate={BuildIdentity.BuildDate} Commit={BuildIdentity.Commit} BoxApp404TestAddressCount={_boxAppClient.CompatibilityTestOrigins.Count}");
		}
		RecentDocumentsGrid.ItemsSource = _recentDocuments;
		// Applies the column widths once for the initial width; later changes arrive through
		// MainWindow_SizeChanged.
		ApplyResponsiveLayout(Width);
		EnsureDefaultSaveFolder();
		StartupDiagnostics.Write("Default save folder checked");
		// Must run after InitializeComponent because it writes to the named controls, and before
		// the tray icon so the first status reflects loaded settings.
		LoadSettings();
		StartupDiagnostics.Write("Settings loaded");
		InitializeTrayIcon();
		SetStatus("대기 중", "#667085", "#F2F4F7");
		SetFooter("설정 위치: CalsaTra\\" + BuildIdentity.SettingsStoreName);
		UpdateDemoLicenseFooter();
		StartupDiagnostics.Write("MainWindow constructor completed");
	}

	/// <summary>
	/// On first show with no device IP, the device settings dialog is opened at ContextIdle
	/// priority so the main window finishes appearing behind it. When start-on-launch is checked,
	/// this handler stays suspended inside the monitoring loop until it stops.
	/// </summary>
	private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
	{
		StartupDiagnostics.Write("MainWindow loaded");
		if (IsDeviceConfigurationMissing())
		{
			ShowInitialConfigurationRequiredState();
			await Dispatcher.InvokeAsync((Action)delegate
			{
				DeviceSettingsButton_Click(DeviceSettingsButton, new RoutedEventArgs());
			}, DispatcherPriority.ContextIdle);
			// The dialog may have been cancelled, so the missing-configuration status is shown
			// again if the IP is still empty.
			if (IsDeviceConfigurationMissing())
			{
				ShowInitialConfigurationRequiredState();
			}
		}
		else if (StartCollectionOnLaunchCheckBox.IsChecked == true)
		{
			await StartMonitoringAsync();
		}
	}

	/// <summary>
	/// The banner first shows the cached announcement without waiting for the network, then a
	/// background check runs for every build, while the one-minute timer only starts in R5 builds.
	/// </summary>
	private async void MainWindow_ContentRendered(object sender, EventArgs e)
	{
		StartupDiagnostics.Write("MainWindow content rendered");
		if (BuildIdentity.IsR5)
		{
			ShowAnnouncement(_announcementService.CachedAnnouncement());
			_noticeTimer.Start();
		}
		// Deliberately not awaited, so loading the recent-documents list does not wait on the
		// announcement server.
		_ = CheckAnnouncementSafelyAsync();
		await RefreshRecentDocumentsAsync();
		if (IsDeviceConfigurationMissing())
		{
			ShowInitialConfigurationRequiredState();
		}
		else if (StartCollectionOnLaunchCheckBox.IsChecked != true)
		{
			SetStatus("대기 중", "#667085", "#F2F4F7");
			SetFooter("복합기 안 문서 조회 또는 자동 가져오기 시작을 눌러 복합기 상태를 확인하세요.");
		}
	}

	private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
	{
		ApplyResponsiveLayout(e.NewSize.Width);
	}

	/// <summary>
	/// Real shutdown happens only after the tray exit item set _allowClose; then the loop is
	/// cancelled, settings are saved and every owned resource is disposed.
	/// </summary>
	private void MainWindow_Closing(object sender, CancelEventArgs e)
	{
		if (!_allowClose)
		{
			e.Cancel = true;
			HideToTray();
			return;
		}
		CancellationTokenSource watchCts = _watchCts;
		if (watchCts != null)
		{
			watchCts.Cancel();
		}
		SaveSettings();
		_notifyIcon.Visible = false;
		_notifyIcon.Dispose();
		Icon notifyIconImage = _notifyIconImage;
		if (notifyIconImage != null)
		{
			notifyIconImage.Dispose();
		}
		_legacyClient.Dispose();
		_boxAppClient.Dispose();
		_noticeTimer.Stop();
		_announcementService.Dispose();
	}

	private async void NoticeTimer_Tick(object sender, EventArgs e)
	{
		await CheckAnnouncementSafelyAsync();
	}

	private async void NoticeCheckButton_Click(object sender, RoutedEventArgs e)
	{
		await CheckAnnouncementSafelyAsync(manual: true);
	}

	/// <summary>
	/// manual selects the footer feedback: the timer path updates the banner silently, while the
	/// button also reports failure, no new notice, or success.
	/// </summary>
	private async Task CheckAnnouncementSafelyAsync(bool manual = false)
	{
		if (_checkingNotice)
		{
			return;
		}
		_checkingNotice = true;
		NoticeCheckButton.IsEnabled = false;
		try
		{
			var (notice, failed) = await _announcementService.CheckAsync(manual);
			ShowAnnouncement(notice);
			if (manual)
			{
				// Examples of the branch: failed=true gives the connection message, failed=false
				// with notice null gives "no new notice", otherwise the "checked latest notice"
				// text.
				SetFooter(failed ? "공지 서버에 연결하거나 응답을 확인하지 못했습니다." : (notice == null) ? "표시할 새 공지가 없습니다." : "최신 공지를 확인했습니다.");
			}
		}
		finally
		{
			NoticeCheckButton.IsEnabled = true;
			_checkingNotice = false;
		}
	}

	/// <summary>
	/// A null notice clears the text and collapses the banner; a non-null one becomes the target of
	/// the details and close buttons.
	/// </summary>
	private void ShowAnnouncement(BoxScanAnnouncement notice)
	{
		_activeAnnouncement = notice;
		AnnouncementMessageTextBlock.Text = notice?.Message ?? "";
		AnnouncementDetailsButton.Content = notice?.ButtonText;
		AnnouncementBannerBorder.Visibility = ((notice == null) ? Visibility.Collapsed : Visibility.Visible);
	}

	private void AnnouncementDetailsButton_Click(object sender, RoutedEventArgs e)
	{
		if (_activeAnnouncement == null)
		{
			return;
		}
		// Any failure to launch the browser for the notice link is ignored without a message.
		try
		{
			Process.Start(new ProcessStartInfo(_activeAnnouncement.Url.AbsoluteUri)
			{
				UseShellExecute = true
			});
		}
		catch
		{
		}
	}

	private void AnnouncementCloseButton_Click(object sender, RoutedEventArgs e)
	{
		if (_activeAnnouncement != null)
		{
			// Dismissing goes through the service by id, so the same notice can be filtered out by
			// later checks.
			_announcementService.Dismiss(_activeAnnouncement.Id);
		}
		_activeAnnouncement = null;
		AnnouncementBannerBorder.Visibility = Visibility.Collapsed;
	}

	/// <summary>
	/// Only the IP field decides whether the device is configured; the box number is checked later
	/// by ReadSettings.
	/// </summary>
	private bool IsDeviceConfigurationMissing()
	{
		return string.IsNullOrWhiteSpace(DeviceIpTextBox.Text);
	}

	/// <summary>
	/// Opens the device settings dialog modally when the IP is empty and returns true only if the
	/// dialog left a non-empty IP behind.
	/// </summary>
	private bool EnsureDeviceConfigurationAvailable()
	{
		if (!IsDeviceConfigurationMissing())
		{
			return true;
		}
		ShowInitialConfigurationRequiredState();
		DeviceSettingsButton_Click(DeviceSettingsButton, new RoutedEventArgs());
		if (IsDeviceConfigurationMissing())
		{
			ShowInitialConfigurationRequiredState();
			return false;
		}
		return true;
	}

	private void ShowInitialConfigurationRequiredState()
	{
		SetStatus("설정 필요", "#B7791F", "#FFF4DD");
		SetFooter("처음 사용할 복합기 IP와 BOX 번호를 확인한 뒤 설정을 적용하세요.");
	}

	/// <summary>
	/// Two thresholds adapt the layout: at width 700 the first preferences column is 126 and the
	/// grid column 119; at 740 they are 126 and 142; at 800 they are 165 and 142. The null check
	/// covers calls before the preferences grid exists.
	/// </summary>
	private void ApplyResponsiveLayout(double width)
	{
		if (Preferences != null)
		{
			Preferences.ColumnDefinitions[0].Width = new GridLength((width < 760.0) ? 126 : 165);
			RecentDocumentsGrid.Columns[1].Width = ((width < 720.0) ? 119.0 : 142.0);
		}
	}

	/// <summary>
	/// Connection test: saves the form, resolves an engine, and on success caches it and stores the
	/// password if "remember" is on.
	/// </summary>
	private async void TestButton_Click(object sender, RoutedEventArgs e)
	{
		await RunUiTaskAsync(async delegate(CancellationToken token)
		{
			PullerSettings settings = ReadSettings();
			SaveSettings(settings);
			SetStatus("연결 확인 중", "#2563EB", "#EAF2FF");
			// PullEngine.None means no engine answered for this device and box; any thrown error
			// goes to RunUiTaskAsync's handlers instead.
			PullEngine pullEngine = await _pullerService.ResolveEngineAsync(settings, token);
			if (pullEngine == PullEngine.None)
			{
				SetStatus("네트워크 오류", "#C62828", "#FDECEC");
				SetFooter(BuildIdentity.IsCompatibilityBuild ? "복합기 탐지 실패. " + GetBoxAppDiagnosticHint() : "연결 가능한 복합기 방식을 찾지 못했습니다.");
				return;
			}
			RememberSuccessfulEngine(settings, pullEngine);
			PersistCredentialIfRequested(settings);
			SetStatus("연결됨", "#079447", "#E7F5ED");
			SetFooter("연결 확인 완료: BOX " + settings.MailboxDisplayNumber);
		});
	}

	/// <summary>
	/// Lists the box once to show its name and document count, without downloading anything.
	/// </summary>
	private async void RefreshBoxButton_Click(object sender, RoutedEventArgs e)
	{
		await RunUiTaskAsync(async delegate(CancellationToken token)
		{
			PullerSettings settings = ReadSettings();
			SaveSettings(settings);
			await RefreshBoxSummaryAsync(settings, token);
		});
	}

	private async void DownloadButton_Click(object sender, RoutedEventArgs e)
	{
		if (EnsureDeviceConfigurationAvailable())
		{
			await RunDownloadOnceAsync();
		}
	}

	private async void StartButton_Click(object sender, RoutedEventArgs e)
	{
		if (EnsureDeviceConfigurationAvailable())
		{
			await StartMonitoringAsync();
		}
	}

	/// <summary>
	/// Only requests cancellation; the loop itself clears _watchCts and resets the buttons when it
	/// unwinds.
	/// </summary>
	private void StopButton_Click(object sender, RoutedEventArgs e)
	{
		CancellationTokenSource watchCts = _watchCts;
		if (watchCts != null)
		{
			watchCts.Cancel();
		}
	}

	private void BrowseFolderButton_Click(object sender, RoutedEventArgs e)
	{
		WdForms.FolderBrowserDialog folderBrowserDialog = new WdForms.FolderBrowserDialog
		{
			Description = "스캔 파일 저장 폴더 선택",
			UseDescriptionForTitle = true,
			SelectedPath = SaveFolderTextBox.Text
		};
		using WdForms.FolderBrowserDialog folderBrowserDialog2 = folderBrowserDialog;
		// On OK the folder is saved and the recent list reloaded from that folder's history,
		// without awaiting the reload.
		if (folderBrowserDialog2.ShowDialog() == WdForms.DialogResult.OK)
		{
			SaveFolderTextBox.Text = folderBrowserDialog2.SelectedPath;
			SaveSettings();
			_ = RefreshRecentDocumentsAsync();
		}
	}

	/// <summary>
	/// Ignored while monitoring runs. The dialog receives the current values and a validation
	/// callback; the callback builds candidate settings from the dialog and lists the box, and only
	/// a successful listing records the candidate and its result for use after the dialog closes.
	/// </summary>
	private void DeviceSettingsButton_Click(object sender, RoutedEventArgs e)
	{
		if (_watchCts != null)
		{
			return;
		}
		PullerSettings validatedSettings = null;
		MailboxListResult validatedMailbox = null;
		// Falls back to the saved box number when the field is not a number from 1 to 999.
		int num = (TryGetMailboxNumber(out var candidate) ? candidate : _loadedSettings.MailboxNumber);
		DeviceBoxSettingsDialog deviceBoxSettingsDialog = new DeviceBoxSettingsDialog(DeviceIpTextBox.Text.Trim(), num, UsePasswordCheckBox.IsChecked == true, PasswordInputBox.Password, RememberPasswordCheckBox.IsChecked == true, SaveFolderTextBox.Text.Trim(), async delegate(DeviceBoxSettingsRequest request, CancellationToken token)
		{
			BeginBoxAppDiagnosticOperation("DeviceSettings");
			try
			{
				PullerSettings candidate2 = CreateSettingsFromDeviceRequest(request);
				MailboxListResult result = await _pullerService.GetDocumentsAsync(candidate2, token);
				validatedSettings = candidate2;
				validatedMailbox = result;
				// The validation outcome drives the dialog: RequiresPassword true asks the user
				// for a password, and the message is shown on failure.
				return new DeviceBoxValidationResult(Success: true, "", RequiresPassword: false);
			}
			catch (MailboxAuthenticationException ex)
			{
				return new DeviceBoxValidationResult(Success: false, ex.Message, RequiresPassword: true);
			}
			catch (BoxAppException ex)
			{
				return new DeviceBoxValidationResult(Success: false, BuildIdentity.IsCompatibilityBuild ? (ex.Message + " " + GetBoxAppDiagnosticHint()) : ex.Message, ex.RequiresAuthentication);
			}
			catch (Exception ex)
			{
				return new DeviceBoxValidationResult(Success: false, LogSanitizer.Sanitize(ex.Message), RequiresPassword: false);
			}
		})
		{
			Owner = this
		};
		// Nothing is applied unless the dialog returned true and a validation succeeded, so
		// cancelling leaves every field as it was.
		if (deviceBoxSettingsDialog.ShowDialog() != true || deviceBoxSettingsDialog.AppliedSettings == null || validatedSettings == null || validatedMailbox == null)
		{
			SetFooter("장비 및 박스 설정 취소: 기존 설정 유지");
			return;
		}
		// A stored password belongs to one host and box; when either changes, the old credential
		// is removed before the new settings are saved.
		string b = NormalizeDeviceHost(DeviceIpTextBox.Text);
		int num2 = num;
		if (!string.Equals(b, validatedSettings.DeviceHost, StringComparison.OrdinalIgnoreCase) || num2 != validatedSettings.MailboxNumber)
		{
			TryDeleteStoredCredential();
		}
		ApplyValidatedDeviceSettings(validatedSettings, deviceBoxSettingsDialog.AppliedSettings, validatedMailbox);
		SaveSettings(validatedSettings);
		PersistCredentialIfRequested(validatedSettings);
		SetStatus("연결됨", "#079447", "#E7F5ED");
		SetFooter($"설정 적용 완료: {validatedSettings.DeviceHost} / BOX {validatedSettings.MailboxDisplayNumber}");
	}

	/// <summary>
	/// Any change to "use password" drops the current sessions of both clients so the next request
	/// authenticates again. Turning it off also empties the password, unticks "remember" under
	/// suppression so those writes raise no nested handling, and deletes the stored credential.
	/// </summary>
	private void UsePasswordCheckBox_Changed(object sender, RoutedEventArgs e)
	{
		if (!_isLoadingSettings && !_suppressPasswordEvents)
		{
			_legacyClient.ResetAuthentication();
			_boxAppClient.ResetSession();
			if (UsePasswordCheckBox.IsChecked != true)
			{
				_suppressPasswordEvents = true;
				try
				{
					PasswordInputBox.Clear();
					RememberPasswordCheckBox.IsChecked = false;
				}
				finally
				{
					_suppressPasswordEvents = false;
				}
				TryDeleteStoredCredential();
			}
			UpdatePasswordInputState();
			SaveSettings();
		}
	}

	/// <summary>
	/// Editing the password only resets sessions; it is not saved here, but later by SaveSettings
	/// or PersistCredentialIfRequested.
	/// </summary>
	private void PasswordInputBox_PasswordChanged(object sender, RoutedEventArgs e)
	{
		if (!_isLoadingSettings && !_suppressPasswordEvents)
		{
			_legacyClient.ResetAuthentication();
			_boxAppClient.ResetSession();
		}
	}

	/// <summary>
	/// Unticking "remember" removes the stored password right away; ticking it stores the password
	/// on the next save.
	/// </summary>
	private void RememberPasswordCheckBox_Changed(object sender, RoutedEventArgs e)
	{
		if (!_isLoadingSettings && !_suppressPasswordEvents)
		{
			if (RememberPasswordCheckBox.IsChecked != true)
			{
				TryDeleteStoredCredential();
			}
			SaveSettings();
		}
	}

	private void SettingsCheckBox_Changed(object sender, RoutedEventArgs e)
	{
		if (!_isLoadingSettings)
		{
			SaveSettings();
		}
	}

	private void SettingsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (!_isLoadingSettings)
		{
			SaveSettings();
		}
	}

	/// <summary>
	/// The preview is refreshed even while loading, so the example matches the pattern chosen by
	/// LoadSettings.
	/// </summary>
	private void FileNamePatternComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		UpdateFileNamePreview();
		if (!_isLoadingSettings)
		{
			SaveSettings();
		}
	}

	/// <summary>
	/// One-shot download. The trial check runs before any network work, and the whole job runs
	/// under RunUiTaskAsync's five-minute limit and error handling.
	/// </summary>
	private async Task RunDownloadOnceAsync()
	{
		if (IsDeviceConfigurationMissing())
		{
			ShowInitialConfigurationRequiredState();
			return;
		}
		if (!EnsureDemoCollectionAllowed())
		{
			return;
		}
		await RunUiTaskAsync(async delegate(CancellationToken token)
		{
			PullerSettings settings = ReadSettings();
			SaveSettings(settings);
			SetStatus("시작 준비 중", "#2563EB", "#EAF2FF");
			SetFooter("복합기 연결과 BOX 인증을 확인하고 있습니다.");
			settings = await ResolveSettingsForImportAsync(settings, token);
			SetStatus("가져오는 중", "#0F766E", "#E6F7F5");
			// Waits its turn if an automatic cycle is already downloading.
			IReadOnlyList<DownloadRecord> downloaded = await RunQueuedImportAsync(settings, "즉시 다운로드", token);
			PersistCredentialIfRequested(settings);
			await RefreshRecentDocumentsAsync(settings);
			MarkLastCheck();
			SetStatus("가져오기 완료", "#079447", "#E7F5ED");
			// Examples: 0 records gives "no new documents"; 4 records gives "4 documents
			// downloaded".
			SetFooter((downloaded.Count == 0) ? "새 문서가 없습니다." : $"{downloaded.Count}개 문서를 다운로드했습니다.");
		});
	}

	/// <summary>
	/// Chooses the engine for one import: B-group test builds force BoxApp, other builds first try
	/// the cached engine when host and box match, and if that engine fails the settings fall back
	/// to Auto for a second, full resolution. Throws when both attempts return None.
	/// </summary>
	private async Task<PullerSettings> ResolveSettingsForImportAsync(PullerSettings settings, CancellationToken token)
	{
		BeginBoxAppDiagnosticOperation("Import");
		if (BuildIdentity.IsBGroupTest)
		{
			settings.PreferredEngine = PullEngine.BoxApp;
		}
		bool triedCachedEngine = TryUseLastSuccessfulEngine(settings);
		PullEngine pullEngine = await _pullerService.ResolveEngineAsync(settings, token);
		if (pullEngine == PullEngine.None && triedCachedEngine)
		{
			settings.PreferredEngine = PullEngine.Auto;
			pullEngine = await _pullerService.ResolveEngineAsync(settings, token);
		}
		if (pullEngine == PullEngine.None)
		{
			throw new InvalidOperationException("연결 가능한 복합기 방식을 찾지 못했습니다.");
		}
		// The resolved engine is written into the settings so the download uses it instead of
		// resolving again.
		settings.PreferredEngine = pullEngine;
		RememberSuccessfulEngine(settings, pullEngine);
		SetFooter("가져오기 방식 확인 완료: BOX " + settings.MailboxDisplayNumber);
		return settings;
	}

	/// <summary>
	/// Returns true only when it set PreferredEngine from the cache. The in-memory engine wins over
	/// the saved one unless it is Auto or None; host and box likewise fall back to the saved values
	/// when the memory is empty or zero.
	/// </summary>
	private bool TryUseLastSuccessfulEngine(PullerSettings settings)
	{
		if (BuildIdentity.IsBGroupTest)
		{
			return false;
		}
		PullEngine preferredEngine = ((_lastResolvedEngine == PullEngine.Auto || _lastResolvedEngine == PullEngine.None) ? settings.LastSuccessfulEngine : _lastResolvedEngine);
		if (preferredEngine == PullEngine.Auto || preferredEngine == PullEngine.None)
		{
			return false;
		}
		string text = (string.IsNullOrWhiteSpace(_lastResolvedDeviceHost) ? settings.LastSuccessfulDeviceHost : _lastResolvedDeviceHost);
		int num = ((_lastResolvedMailboxNumber > 0) ? _lastResolvedMailboxNumber : settings.LastSuccessfulMailboxNumber);
		// Example: cache says host "printer-a" box 5, form says "PRINTER-A" box 5, so the match
		// holds because host comparison ignores case; box 6 would reject the cache.
		if (!string.Equals(text, settings.DeviceHost, StringComparison.OrdinalIgnoreCase) || num != settings.MailboxNumber)
		{
			return false;
		}
		settings.PreferredEngine = preferredEngine;
		SetFooter("이전에 성공한 복합기 방식으로 먼저 확인합니다.");
		return true;
	}

	/// <summary>
	/// Updates the in-memory cache and the settings copy together and writes them straight to the
	/// store, so a restart can start from the same engine.
	/// </summary>
	private void RememberSuccessfulEngine(PullerSettings settings, PullEngine engine)
	{
		_lastResolvedEngine = engine;
		_lastResolvedDeviceHost = settings.DeviceHost;
		_lastResolvedMailboxNumber = settings.MailboxNumber;
		settings.LastSuccessfulEngine = engine;
		settings.LastSuccessfulDeviceHost = settings.DeviceHost;
		settings.LastSuccessfulMailboxNumber = settings.MailboxNumber;
		_settingsStore.Save(settings);
	}

	/// <summary>
	/// WaitAsync(0) takes the slot at once when it is free; otherwise the footer tells the user the
	/// request is queued and the call waits. The slot is released in finally only after it was
	/// actually taken, because a cancelled wait throws before the try block.
	/// </summary>
	private async Task<IReadOnlyList<DownloadRecord>> RunQueuedImportAsync(PullerSettings settings, string requestName, CancellationToken token)
	{
		if (!(await _importQueueGate.WaitAsync(0, token)))
		{
			SetFooter(requestName + " 대기 중: 현재 가져오기 작업이 끝나면 순서대로 실행합니다.");
			await _importQueueGate.WaitAsync(token);
		}
		try
		{
			SetFooter(requestName + " 확인 중");
			// Progress messages from the service are sent to the UI thread before updating the
			// footer.
			return await _pullerService.DownloadNewDocumentsAsync(settings, delegate(string message)
			{
				Dispatcher.Invoke((Action)delegate
				{
					SetFooter(message);
				});
			}, token);
		}
		finally
		{
			_importQueueGate.Release();
		}
	}

	/// <summary>
	/// Automatic import: one cycle every PollIntervalSeconds until Stop cancels it. A failed cycle is
	/// shown and the next one still runs; an authentication failure stops the loop, since every
	/// later cycle would fail the same way until the password is entered.
	/// </summary>
	private async Task StartMonitoringAsync()
	{
		if (_watchCts != null)
		{
			return;
		}
		if (IsDeviceConfigurationMissing())
		{
			ShowInitialConfigurationRequiredState();
			return;
		}
		if (!EnsureDemoCollectionAllowed())
		{
			return;
		}
		using CancellationTokenSource watchCts = new CancellationTokenSource();
		// Assigned before SetRunningState, which reads _watchCts to enable the tray items.
		_watchCts = watchCts;
		SetRunningState(running: true);
		try
		{
			while (!watchCts.IsCancellationRequested)
			{
				// Used when reading the settings fails, so an invalid form still waits 30 seconds
				// before retrying.
				int pollIntervalSeconds = 30;
				try
				{
					PullerSettings settings = ReadSettings();
					SaveSettings(settings);
					pollIntervalSeconds = settings.PollIntervalSeconds;
					SetAutoImportRunningStatus(settings);
					// When enabled, this random delay comes before resolution, so several PCs on
					// the same box do not all query it at the same moment.
					await ApplyMultiPcOptimizationDelayAsync(settings, watchCts.Token);
					settings = await ResolveSettingsForImportAsync(settings, watchCts.Token);
					IReadOnlyList<DownloadRecord> downloaded = await RunQueuedImportAsync(settings, "자동 가져오기", watchCts.Token);
					PersistCredentialIfRequested(settings);
					await RefreshRecentDocumentsAsync(settings);
					MarkLastCheck();
					SetAutoImportRunningStatus(settings);
					if (downloaded.Count > 0)
					{
						SetFooter($"{downloaded.Count}개 문서를 가져왔습니다. {settings.PollIntervalSeconds}초 뒤 다시 확인합니다.");
					}
				}
				catch (OperationCanceledException) when (watchCts.IsCancellationRequested)
				{
					break;
				}
				catch (Exception ex) when (ex is MailboxAuthenticationException || ex is BoxAppException { RequiresAuthentication: true })
				{
					// The stop message reads the password box before HandleAuthenticationRequired
					// checks "use password".
					string stopMessage = BuildAuthenticationStopMessage();
					HandleAuthenticationRequired(ex.Message);
					SetFooter(stopMessage + " " + LogSanitizer.Sanitize(ex.Message));
					return;
				}
				catch (Exception ex)
				{
					SetStatus("자동 가져오기 오류", "#C62828", "#FDECEC");
					SetFooter("자동 가져오기 실패, 다음 주기에 다시 시도합니다: " + LogSanitizer.Sanitize(ex.Message) + (BuildIdentity.IsCompatibilityBuild ? (" " + GetBoxAppDiagnosticHint()) : ""));
				}
				try
				{
					// The wait uses the new interval read in this cycle, so a changed interval
					// takes effect after the current cycle.
					await Task.Delay(TimeSpan.FromSeconds(pollIntervalSeconds), watchCts.Token);
				}
				catch (OperationCanceledException)
				{
					break;
				}
				// The trial is checked again before every later cycle; an expired trial stops the loop.
				if (!EnsureDemoCollectionAllowed())
				{
					break;
				}
			}
			// After a trial-expiry break the token is not cancelled, so the expiry status set by
			// the license check stays on screen.
			if (watchCts.IsCancellationRequested)
			{
				SetStatus("대기 중", "#667085", "#F2F4F7");
				SetFooter("자동 가져오기를 중지했습니다.");
			}
		}
		finally
		{
			_watchCts = null;
			SetRunningState(running: false);
		}
	}

	/// <summary>
	/// Used by the double-click handler to learn whether the click landed inside a button or a row.
	/// </summary>
	private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
	{
		// Walks up the visual tree from the clicked element; null when no ancestor is a T.
		for (DependencyObject current = child; current != null; current = (current is Visual || current is System.Windows.Media.Media3D.Visual3D) ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
		{
			if (current is T found)
			{
				return found;
			}
		}
		return null;
	}

	/// <summary>
	/// The random wait is 1 to N seconds inclusive, where N is the poll interval clamped to 3..15.
	/// Examples: interval 30 gives N 15, so 1–15 seconds; interval 5 gives 1–5 seconds.
	/// </summary>
	private async Task ApplyMultiPcOptimizationDelayAsync(PullerSettings settings, CancellationToken token)
	{
		if (settings.MultiPcOptimizationEnabled)
		{
			int upperBoundSeconds = Math.Clamp(settings.PollIntervalSeconds, 3, 15);
			// Next's upper bound is exclusive, hence the +1 so N itself can be drawn.
			int delaySeconds = _multiPcDelayRandom.Next(1, upperBoundSeconds + 1);
			SetFooter($"여러 PC 최적화: {delaySeconds}초 뒤 새 문서를 확인합니다.");
			await Task.Delay(TimeSpan.FromSeconds(delaySeconds), token);
		}
	}

	private void UpdateDemoLicenseFooter()
	{
		UpdateDemoLicenseDisplay(writeFooter: true);
	}

	private bool EnsureDemoCollectionAllowed()
	{
		return UpdateDemoLicenseDisplay(writeFooter: true);
	}

	/// <summary>
	/// Returns whether downloads may proceed. With the trial disabled the badge is hidden and the
	/// answer is always true. Otherwise the badge shows days left on green, or on red either a
	/// clock-moved-back message or the expiry message, and also sets the expired status.
	/// </summary>
	private bool UpdateDemoLicenseDisplay(bool writeFooter)
	{
		if (!DemoLicenseService.IsEnabled)
		{
			LicenseBadgeBorder.Visibility = Visibility.Collapsed;
			return true;
		}
		DemoLicenseState state = _demoLicenseService.GetState();
		LicenseBadgeBorder.Visibility = Visibility.Visible;
		if (state.CanCollect)
		{
			string text = $"{DemoLicenseService.EditionLabel}: {state.RemainingDays}일 남음 / 만료일 {state.ExpiryDateText}";
			LicenseStatusTextBlock.Text = text;
			LicenseBadgeBorder.Background = BrushFromHex("#DFF5E8");
			LicenseStatusTextBlock.Foreground = BrushFromHex("#04783A");
			if (writeFooter)
			{
				SetFooter(text);
			}
			return true;
		}
		string text2 = (state.ClockIssueDetected ? (DemoLicenseService.EditionLabel + ": PC 시간이 이전 실행 기록보다 과거입니다. 자동 가져오기와 다운로드가 제한됩니다.") : $"{DemoLicenseService.EditionLabel}: {DemoLicenseService.TrialDaysLimit}일 사용 기간이 만료되어 자동 가져오기와 다운로드가 제한됩니다.");
		LicenseStatusTextBlock.Text = text2;
		LicenseBadgeBorder.Background = BrushFromHex("#FDECEC");
		LicenseStatusTextBlock.Foreground = BrushFromHex("#C62828");
		SetStatus("체험 만료", "#C62828", "#FDECEC");
		if (writeFooter)
		{
			SetFooter(state.ClockIssueDetected ? "PC 시간이 변경되어 자동 가져오기와 다운로드가 제한됩니다. 문서 조회는 가능합니다." : $"{DemoLicenseService.TrialDaysLimit}일 사용 기간이 만료되어 자동 가져오기와 다운로드가 제한됩니다. 문서 조회는 가능합니다.");
		}
		return false;
	}

	/// <summary>
	/// Listing variant that reports any error in the footer instead of throwing.
	/// </summary>
	private async Task RefreshBoxSummaryAsync()
	{
		try
		{
			await RefreshBoxSummaryAsync(ReadSettings(), CancellationToken.None);
		}
		catch (Exception ex)
		{
			SetFooter(LogSanitizer.Sanitize(ex.Message));
		}
	}

	/// <summary>
	/// Throws on failure, leaving the error handling to the caller. The footer reports the document
	/// count and the recent-list count, except in compatibility builds when the client saw the
	/// files field as "Missing", where it says the box may not really be empty.
	/// </summary>
	private async Task RefreshBoxSummaryAsync(PullerSettings settings, CancellationToken token)
	{
		SetStatus("조회 중", "#2563EB", "#EAF2FF");
		MailboxListResult result = await _pullerService.GetDocumentsAsync(settings, token);
		PersistCredentialIfRequested(settings);
		MailboxNameTextBox.Text = (string.IsNullOrWhiteSpace(result.MailboxName) ? "이름 없음" : result.MailboxName);
		UpdateSettingsSummary();
		LastCheckTextBlock.Text = $"마지막 확인: {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
		SetStatus("연결됨", "#079447", "#E7F5ED");
		SetFooter((BuildIdentity.IsCompatibilityBuild && _boxAppClient.LastFilesFieldState == "Missing") ? ("BOX " + settings.MailboxDisplayNumber + ": BoxFiles 필드 누락 — 빈 문서함 여부 미확정. " + GetBoxAppDiagnosticHint()) : $"BOX {settings.MailboxDisplayNumber} 문서 {result.Documents.Count}건 / 최근 가져온 문서 {_recentDocuments.Count}건");
	}

	/// <summary>
	/// Shared wrapper for manual actions: disables the buttons, gives the action a five-minute
	/// token, and turns errors into UI feedback. A timeout becomes a footer message, an
	/// authentication error goes to HandleAuthenticationRequired, and anything else shows an error
	/// dialog.
	/// </summary>
	private async Task RunUiTaskAsync(Func<CancellationToken, Task> action)
	{
		BeginBoxAppDiagnosticOperation("ManualCheck");
		SetBusyState(busy: true);
		try
		{
			using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromMinutes(5.0));
			await action(cts.Token);
		}
		catch (OperationCanceledException)
		{
			SetFooter("작업 시간이 초과되었습니다.");
		}
		catch (MailboxAuthenticationException ex)
		{
			HandleAuthenticationRequired(ex.Message);
		}
		catch (BoxAppException ex) when (ex.RequiresAuthentication)
		{
			HandleAuthenticationRequired(ex.Message);
		}
		catch (Exception ex)
		{
			SetStatus("오류", "#C62828", "#FDECEC");
			ShowError(LogSanitizer.Sanitize(ex.Message) + (BuildIdentity.IsCompatibilityBuild ? (" " + GetBoxAppDiagnosticHint()) : ""));
		}
		finally
		{
			SetBusyState(busy: false);
		}
	}

	/// <summary>
	/// Turns the form into settings and throws with a user message on a bad IP, a box outside
	/// 1–999, or a required password that is still empty. Side effects: an invalid interval is
	/// rewritten to "30" in the box, a saved password may be loaded into the password box, and the
	/// save folder is created.
	/// </summary>
	private PullerSettings ReadSettings()
	{
		string text = DeviceIpTextBox.Text.Trim();
		if (string.IsNullOrWhiteSpace(text))
		{
			throw new InvalidOperationException("복합기 IP를 입력하세요.");
		}
		if (!int.TryParse(MailboxNumberTextBox.Text.Trim(), out var result) || result < 1 || result > 999)
		{
			throw new InvalidOperationException("BOX 번호는 1~999 사이로 입력하세요.");
		}
		// Values below 5 are not accepted; "3", "abc" and empty all become 30.
		if (!int.TryParse(PollIntervalTextBox.Text.Trim(), out var result2) || result2 < 5)
		{
			result2 = 30;
			PollIntervalTextBox.Text = "30";
		}
		if (!Enum.TryParse<DuplicateFileHandling>(GetSelectedTag(DuplicateFileHandlingComboBox, DuplicateFileHandling.RenameWithSequence.ToString()), out var result3))
		{
			result3 = DuplicateFileHandling.RenameWithSequence;
		}
		// Only 1, 3, 5 or 10 are kept: a tag "7" normalizes to 3, which differs from 7, so 3 is
		// used.
		if (!int.TryParse(GetSelectedTag(RetryCountComboBox, "3"), out var result4) || NormalizeRetryCount(result4) != result4)
		{
			result4 = 3;
		}
		bool usePassword = UsePasswordCheckBox.IsChecked == true;
		// An empty password box with "remember" ticked tries the stored credential for this host
		// and box before deciding the password is missing.
		if (usePassword && string.IsNullOrWhiteSpace(PasswordInputBox.Password) && RememberPasswordCheckBox.IsChecked == true)
		{
			TryRestoreSavedCredential(NormalizeDeviceHost(text), result);
		}
		if (usePassword && string.IsNullOrWhiteSpace(PasswordInputBox.Password))
		{
			throw new InvalidOperationException("비밀번호를 입력하거나 설정에서 비밀번호를 확인하세요.");
		}
		// An empty folder field falls back to the default folder, which is created here if needed.
		string text2 = (string.IsNullOrWhiteSpace(SaveFolderTextBox.Text) ? BuildIdentity.DefaultSaveFolder : SaveFolderTextBox.Text.Trim());
		Directory.CreateDirectory(text2);
		return new PullerSettings
		{
			DeviceIp = text,
			MailboxNumber = result,
			UsePassword = usePassword,
			RememberPassword = (usePassword && RememberPasswordCheckBox.IsChecked == true),
			PasswordToken = (usePassword ? PasswordInputBox.Password : ""),
			WuiExclusiveToken = "",
			SaveFolder = text2,
			OutputFormat = GetSelectedTag(OutputFormatComboBox, "PDF"),
			PollIntervalSeconds = result2,
			FileNamePattern = GetSelectedTag(FileNamePatternComboBox, "{date}_{time}_BOX{box}_{docNo}"),
			OcrEnabled = (MailboxOcr.IsChecked == true),
			CreateDateFolder = (CreateDateFolderCheckBox.IsChecked == true),
			DuplicateFileHandling = result3,
			RetryCount = result4,
			RunAtWindowsStartup = (RunAtWindowsStartupCheckBox.IsChecked == true),
			StartCollectionOnLaunch = (StartCollectionOnLaunchCheckBox.IsChecked == true),
			MultiPcOptimizationEnabled = (MultiPcOptimizationCheckBox.IsChecked == true),
			PreferredEngine = BuildIdentity.PreferredEngine,
			LastSuccessfulEngine = _lastResolvedEngine,
			LastSuccessfulDeviceHost = _lastResolvedDeviceHost,
			LastSuccessfulMailboxNumber = _lastResolvedMailboxNumber,
			DeleteOriginalAfterDownload = false,
			UserAgent = _loadedSettings.UserAgent
		};
	}

	/// <summary>
	/// Same shape as ReadSettings, but host, box, password and folder come from the dialog request
	/// while the other options come from the form; the request's host and box are not checked here.
	/// </summary>
	private PullerSettings CreateSettingsFromDeviceRequest(DeviceBoxSettingsRequest request)
	{
		if (!int.TryParse(PollIntervalTextBox.Text.Trim(), out var result) || result < 5)
		{
			result = 30;
			PollIntervalTextBox.Text = "30";
		}
		if (!Enum.TryParse<DuplicateFileHandling>(GetSelectedTag(DuplicateFileHandlingComboBox, DuplicateFileHandling.RenameWithSequence.ToString()), out var result2))
		{
			result2 = DuplicateFileHandling.RenameWithSequence;
		}
		if (!int.TryParse(GetSelectedTag(RetryCountComboBox, "3"), out var result3) || NormalizeRetryCount(result3) != result3)
		{
			result3 = 3;
		}
		string text = (string.IsNullOrWhiteSpace(request.SaveFolder) ? BuildIdentity.DefaultSaveFolder : request.SaveFolder.Trim());
		Directory.CreateDirectory(text);
		return new PullerSettings
		{
			DeviceIp = request.DeviceIp,
			MailboxNumber = request.MailboxNumber,
			UsePassword = request.UsePassword,
			RememberPassword = (request.UsePassword && request.RememberPassword),
			PasswordToken = (request.UsePassword ? request.Password : ""),
			WuiExclusiveToken = "",
			SaveFolder = text,
			OutputFormat = GetSelectedTag(OutputFormatComboBox, "PDF"),
			PollIntervalSeconds = result,
			FileNamePattern = GetSelectedTag(FileNamePatternComboBox, "{date}_{time}_BOX{box}_{docNo}"),
			OcrEnabled = (MailboxOcr.IsChecked == true),
			CreateDateFolder = (CreateDateFolderCheckBox.IsChecked == true),
			DuplicateFileHandling = result2,
			RetryCount = result3,
			RunAtWindowsStartup = (RunAtWindowsStartupCheckBox.IsChecked == true),
			StartCollectionOnLaunch = (StartCollectionOnLaunchCheckBox.IsChecked == true),
			MultiPcOptimizationEnabled = (MultiPcOptimizationCheckBox.IsChecked == true),
			PreferredEngine = BuildIdentity.PreferredEngine,
			LastSuccessfulEngine = _lastResolvedEngine,
			LastSuccessfulDeviceHost = _lastResolvedDeviceHost,
			LastSuccessfulMailboxNumber = _lastResolvedMailboxNumber,
			DeleteOriginalAfterDownload = false,
			UserAgent = _loadedSettings.UserAgent
		};
	}

	/// <summary>
	/// Copies validated dialog values into the form under password suppression, so these writes do
	/// not reset sessions or delete the credential. The box is shown with three digits, for example
	/// 7 as "007".
	/// </summary>
	private void ApplyValidatedDeviceSettings(PullerSettings settings, DeviceBoxSettingsRequest request, MailboxListResult mailbox)
	{
		_suppressPasswordEvents = true;
		try
		{
			DeviceIpTextBox.Text = settings.DeviceIp;
			MailboxNumberTextBox.Text = settings.MailboxNumber.ToString("000");
			UsePasswordCheckBox.IsChecked = settings.UsePassword;
			PasswordInputBox.Password = (settings.UsePassword ? request.Password : "");
			RememberPasswordCheckBox.IsChecked = settings.UsePassword && settings.RememberPassword;
			SaveFolderTextBox.Text = settings.SaveFolder;
		}
		finally
		{
			_suppressPasswordEvents = false;
		}
		MailboxNameTextBox.Text = (string.IsNullOrWhiteSpace(mailbox.MailboxName) ? "이름 없음" : mailbox.MailboxName);
		LastCheckTextBlock.Text = $"마지막 확인: {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
		UpdatePasswordInputState();
		UpdateSettingsSummary();
	}

	/// <summary>
	/// Fills every control from the store under _isLoadingSettings so no change handler saves
	/// midway. The password checkboxes are set before RestoreSavedCredential, which needs them, and
	/// the cached engine is loaded so the first import can reuse it.
	/// </summary>
	private void LoadSettings()
	{
		_isLoadingSettings = true;
		try
		{
			_loadedSettings = _settingsStore.Load();
			DeviceIpTextBox.Text = _loadedSettings.DeviceIp;
			MailboxNumberTextBox.Text = _loadedSettings.MailboxNumber.ToString("000");
			MailboxNameTextBox.Text = "조회 후 자동 표시";
			SaveFolderTextBox.Text = _loadedSettings.SaveFolder;
			PollIntervalTextBox.Text = _loadedSettings.PollIntervalSeconds.ToString();
			UsePasswordCheckBox.IsChecked = _loadedSettings.UsePassword;
			// "Remember" is shown ticked only when a password is used at all.
			RememberPasswordCheckBox.IsChecked = _loadedSettings.UsePassword && _loadedSettings.RememberPassword;
			RunAtWindowsStartupCheckBox.IsChecked = _loadedSettings.RunAtWindowsStartup;
			StartCollectionOnLaunchCheckBox.IsChecked = _loadedSettings.StartCollectionOnLaunch;
			MultiPcOptimizationCheckBox.IsChecked = _loadedSettings.MultiPcOptimizationEnabled;
			CreateDateFolderCheckBox.IsChecked = _loadedSettings.CreateDateFolder;
			MailboxOcr.IsChecked = _loadedSettings.OcrEnabled;
			RefreshOcr();
			SelectComboItemByTag(OutputFormatComboBox, _loadedSettings.OutputFormat);
			SelectComboItemByTag(FileNamePatternComboBox, NormalizeFileNamePattern(_loadedSettings.FileNamePattern));
			SelectComboItemByTag(DuplicateFileHandlingComboBox, _loadedSettings.DuplicateFileHandling.ToString());
			SelectComboItemByTag(RetryCountComboBox, NormalizeRetryCount(_loadedSettings.RetryCount).ToString());
			RestoreSavedCredential();
			UpdatePasswordInputState();
			UpdateFileNamePreview();
			_lastResolvedEngine = _loadedSettings.LastSuccessfulEngine;
			_lastResolvedDeviceHost = _loadedSettings.LastSuccessfulDeviceHost;
			_lastResolvedMailboxNumber = _loadedSettings.LastSuccessfulMailboxNumber;
			UpdateSettingsSummary();
		}
		finally
		{
			_isLoadingSettings = false;
		}
	}

	/// <summary>
	/// Saves silently: when the form fails validation nothing is written and no message appears, so
	/// partial input while typing is never persisted.
	/// </summary>
	private void SaveSettings()
	{
		try
		{
			SaveSettings(ReadSettings());
		}
		catch
		{
		}
	}

	/// <summary>
	/// Writes the settings, applies the start-with-Windows option, and keeps the credential store
	/// in step: the password is saved when use and remember are on and the box is not empty,
	/// otherwise the stored one is deleted.
	/// </summary>
	private void SaveSettings(PullerSettings settings)
	{
		_loadedSettings = settings;
		_settingsStore.Save(settings);
		try
		{
			StandardStartupRegistrationService.SetEnabled(settings.RunAtWindowsStartup);
		}
		catch (Exception ex)
		{
			SetFooter("Windows 자동 실행 설정 실패: " + LogSanitizer.Sanitize(ex.Message));
		}
		if (settings.UsePassword && settings.RememberPassword && !string.IsNullOrEmpty(PasswordInputBox.Password))
		{
			try
			{
				_credentialStore.Save(settings.DeviceHost, settings.MailboxNumber, PasswordInputBox.Password);
			}
			catch (Exception ex)
			{
				SetFooter("비밀번호 안전 저장 실패: " + ex.GetType().Name);
			}
		}
		else
		{
			TryDeleteStoredCredential();
		}
		UpdateSettingsSummary();
	}

	/// <summary>
	/// Reloads the list for the folder in the form and ignores any error.
	/// </summary>
	private async Task RefreshRecentDocumentsAsync()
	{
		try
		{
			await RefreshRecentDocumentsAsync(GetCurrentSaveFolder());
		}
		catch
		{
		}
	}

	private async Task RefreshRecentDocumentsAsync(PullerSettings settings)
	{
		await RefreshRecentDocumentsAsync(settings.SaveFolder);
	}

	/// <summary>
	/// The badge counts unread records in the whole history, while the grid lists only the 20
	/// newest. Example: 25 records with 3 unread among the 5 oldest shows a badge of 3 while none
	/// of the 20 rows is new.
	/// </summary>
	private async Task RefreshRecentDocumentsAsync(string saveFolder)
	{
		DownloadHistoryStore history = CreateHistoryStore(saveFolder);
		await history.LoadAsync();
		int unreadCount = history.Records.Count((DownloadRecord item) => !item.IsRead);
		_recentDocuments.Clear();
		foreach (DownloadRecord item in history.Records.OrderByDescending((DownloadRecord record) => record.DownloadedAtUtc).Take(20))
		{
			_recentDocuments.Add(new RecentDocumentItem(item));
		}
		UpdateNewDocumentBadge(unreadCount);
	}

	/// <summary>
	/// The badge and the "mark all read" button appear only when at least one record is unread.
	/// </summary>
	private void UpdateNewDocumentBadge(int unreadCount)
	{
		TotalUnread.Text = unreadCount.ToString();
		bool flag = unreadCount > 0;
		NewDocumentCountTextBlock.Text = $"새 문서 {unreadCount}";
		NewDocumentBadge.Visibility = (flag ? Visibility.Visible : Visibility.Collapsed);
		MarkAllReadButton.Visibility = (flag ? Visibility.Visible : Visibility.Collapsed);
	}

	private async void RefreshRecentDocumentsButton_Click(object sender, RoutedEventArgs e)
	{
		await RefreshRecentDocumentsAsync();
	}

	/// <summary>
	/// Marks every record in the current folder's history as read and reloads the list; failures
	/// are reported in the footer.
	/// </summary>
	private async void MarkAllReadButton_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			string saveFolder = GetCurrentSaveFolder();
			DownloadHistoryStore history = CreateHistoryStore(saveFolder);
			await history.LoadAsync();
			await history.MarkAllReadAsync();
			await RefreshRecentDocumentsAsync(saveFolder);
			SetFooter("최근 가져온 문서를 모두 확인됨 처리했습니다.");
		}
		catch (Exception ex)
		{
			SetFooter("문서 확인 처리에 실패했습니다: " + LogSanitizer.Sanitize(ex.Message));
		}
	}

	/// <summary>
	/// Called during loading. When the saved settings ask for a remembered password but the store
	/// cannot return it, the stored entry is deleted, "remember" is turned off in the form and the
	/// settings, and those settings are written straight to the store.
	/// </summary>
	private void RestoreSavedCredential()
	{
		if (!_loadedSettings.UsePassword || !_loadedSettings.RememberPassword)
		{
			return;
		}
		StandardCredentialLoadResult standardCredentialLoadResult = _credentialStore.Load(_loadedSettings.DeviceHost, _loadedSettings.MailboxNumber);
		if (standardCredentialLoadResult.Status == StandardCredentialLoadStatus.Success)
		{
			_suppressPasswordEvents = true;
			try
			{
				PasswordInputBox.Password = standardCredentialLoadResult.Password;
				RememberPasswordCheckBox.IsChecked = true;
				// The finally block still clears the suppression flag after this return.
				return;
			}
			finally
			{
				_suppressPasswordEvents = false;
			}
		}
		TryDeleteStoredCredential();
		_loadedSettings.RememberPassword = false;
		_suppressPasswordEvents = true;
		try
		{
			RememberPasswordCheckBox.IsChecked = false;
			PasswordInputBox.Clear();
		}
		finally
		{
			_suppressPasswordEvents = false;
		}
		_settingsStore.Save(_loadedSettings);
	}

	/// <summary>
	/// Loads the stored password for the given host and box into the box; on failure nothing in the
	/// form changes.
	/// </summary>
	private bool TryRestoreSavedCredential(string deviceHost, int mailboxNumber)
	{
		StandardCredentialLoadResult standardCredentialLoadResult = _credentialStore.Load(deviceHost, mailboxNumber);
		if (standardCredentialLoadResult.Status != StandardCredentialLoadStatus.Success)
		{
			return false;
		}
		_suppressPasswordEvents = true;
		try
		{
			PasswordInputBox.Password = standardCredentialLoadResult.Password;
			RememberPasswordCheckBox.IsChecked = true;
		}
		finally
		{
			_suppressPasswordEvents = false;
		}
		return true;
	}

	/// <summary>
	/// Saves the password from the box, not from the settings token; a save error is reported only
	/// by exception type, keeping details out of the footer.
	/// </summary>
	private void PersistCredentialIfRequested(PullerSettings settings)
	{
		if (!settings.UsePassword || !settings.RememberPassword || string.IsNullOrEmpty(PasswordInputBox.Password))
		{
			return;
		}
		try
		{
			_credentialStore.Save(settings.DeviceHost, settings.MailboxNumber, PasswordInputBox.Password);
		}
		catch (Exception ex)
		{
			SetFooter("비밀번호 안전 저장 실패: " + ex.GetType().Name);
		}
	}

	/// <summary>
	/// Reads whether a password was supplied before forcing "use password" on. That forced change
	/// raises the checkbox handler, which resets sessions and tries to save.
	/// </summary>
	private void HandleAuthenticationRequired(string message)
	{
		bool passwordWasProvided = UsePasswordCheckBox.IsChecked == true && !string.IsNullOrWhiteSpace(PasswordInputBox.Password);
		SetStatus(passwordWasProvided ? "비밀번호 인증 실패" : "비밀번호 필요", "#C62828", "#FDECEC");
		UsePasswordCheckBox.IsChecked = true;
		UpdatePasswordInputState();
		PasswordInputBox.Focus();
		SetFooter(passwordWasProvided ? ("입력한 비밀번호로 인증하지 못했습니다. 설정에서 비밀번호를 다시 확인하세요. " + LogSanitizer.Sanitize(message)) : LogSanitizer.Sanitize(message));
	}

	/// <summary>
	/// Chooses between "password needed" and "password rejected" from the current password
	/// controls.
	/// </summary>
	private string BuildAuthenticationStopMessage()
	{
		if (UsePasswordCheckBox.IsChecked != true || string.IsNullOrWhiteSpace(PasswordInputBox.Password))
		{
			return "비밀번호 입력이 필요해 자동 가져오기를 중지했습니다.";
		}
		return "입력한 비밀번호로 인증하지 못해 자동 가져오기를 중지했습니다.";
	}

	private void UpdatePasswordInputState()
	{
		bool flag = UsePasswordCheckBox.IsChecked == true;
		PasswordInputBox.IsEnabled = flag;
		RememberPasswordCheckBox.IsEnabled = flag;
	}

	/// <summary>
	/// Shows a fixed example name for each of the three patterns; any other tag shows the default
	/// pattern's example. The null check covers selection events raised before the preview block
	/// exists.
	/// </summary>
	private void UpdateFileNamePreview()
	{
		if (FileNamePreviewTextBlock != null)
		{
			string selectedTag = GetSelectedTag(FileNamePatternComboBox, "{date}_{time}_BOX{box}_{docNo}");
			TextBlock fileNamePreviewTextBlock = FileNamePreviewTextBlock;
			string text;
			switch (selectedTag)
			{
			default:
				text = "예: 2026-06-18_140731_BOX001_258.pdf";
				break;
			case "{date}_{time}_{docName}":
				text = "예: 2026-06-18_140731_스캔문서.pdf";
				break;
			case "BOX{box}_{docNo}_{docName}":
				text = "예: BOX001_258_스캔문서.pdf";
				break;
			}
			fileNamePreviewTextBlock.Text = text;
		}
	}

	private void SetAutoImportRunningStatus(PullerSettings settings)
	{
		SetStatus("자동 가져오기 중", "#0F766E", "#E6F7F5");
		string text = (settings.MultiPcOptimizationEnabled ? " / 여러 PC 최적화" : "");
		SetFooter($"{settings.PollIntervalSeconds}초 주기로 새 문서를 확인합니다.{text}");
	}

	private void MarkLastCheck()
	{
		LastCheckTextBlock.Text = $"마지막 확인: {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
	}

	/// <summary>
	/// Mirrors the form into the summary panel; box number and name show "-" when there is no IP or
	/// no valid number. The null check covers calls before the panel exists.
	/// </summary>
	private void UpdateSettingsSummary()
	{
		if (SummaryDeviceIpTextBlock == null)
		{
			return;
		}
		bool flag = !string.IsNullOrWhiteSpace(DeviceIpTextBox.Text);
		SummaryDeviceIpTextBlock.Text = (flag ? DeviceIpTextBox.Text.Trim() : "미설정");
		if (flag && TryGetMailboxNumber(out var mailboxNumber))
		{
			SummaryBoxNumberTextBlock.Text = mailboxNumber.ToString("000");
		}
		else
		{
			SummaryBoxNumberTextBlock.Text = "-";
		}
		SummaryBoxNameTextBlock.Text = ((!flag || string.IsNullOrWhiteSpace(MailboxNameTextBox.Text)) ? "-" : MailboxNameTextBox.Text.Trim());
		SummaryPasswordTextBlock.Text = ((UsePasswordCheckBox.IsChecked == true) ? ((RememberPasswordCheckBox.IsChecked == true) ? "사용 중 / 안전 저장" : "사용 중") : "사용 안 함");
		UpdateStatusSaveLocation();
	}

	/// <summary>
	/// With date folders on, the shown path gets today's folder in yyyy-MM-dd form, for example
	/// "Scan" becomes "Scan\yyyy-MM-dd" with today's values.
	/// </summary>
	private void UpdateStatusSaveLocation()
	{
		if (StatusSaveLocationTextBlock == null)
		{
			return;
		}
		string text = (string.IsNullOrWhiteSpace(SaveFolderTextBox.Text) ? BuildIdentity.DefaultSaveFolder : SaveFolderTextBox.Text.Trim());
		string text2 = ((CreateDateFolderCheckBox.IsChecked == true) ? Path.Combine(text, DateTime.Now.ToString("yyyy-MM-dd")) : text);
		StatusSaveLocationTextBlock.Text = "파일 저장 위치: " + text2;
	}

	/// <summary>
	/// Builds the same path as the status line and creates it first, so the file browser opens an
	/// existing folder.
	/// </summary>
	private void OpenSaveFolderButton_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			string text = (string.IsNullOrWhiteSpace(SaveFolderTextBox.Text) ? BuildIdentity.DefaultSaveFolder : SaveFolderTextBox.Text.Trim());
			string text2 = ((CreateDateFolderCheckBox.IsChecked == true) ? Path.Combine(text, DateTime.Now.ToString("yyyy-MM-dd")) : text);
			Directory.CreateDirectory(text2);
			Process.Start(new ProcessStartInfo
			{
				FileName = "explorer.exe",
				Arguments = "\"" + text2 + "\"",
				UseShellExecute = true
			});
		}
		catch (Exception ex)
		{
			SetFooter("저장 폴더를 열 수 없습니다: " + LogSanitizer.Sanitize(ex.Message));
		}
	}

	private async void OpenRecentDocumentButton_Click(object sender, RoutedEventArgs e)
	{
		if (!(sender is FrameworkElement { DataContext: RecentDocumentItem item }))
		{
			return;
		}
		await OpenRecentDocumentAsync(item);
	}

	/// <summary>
	/// Opens only when the double-click lands inside a row and not on a button in that row, so
	/// clicks on headers, blank space or a row's own button are ignored.
	/// </summary>
	private async void RecentDocumentsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
	{
		if (!(e.OriginalSource is DependencyObject start) || FindVisualParent<Button>(start) != null || FindVisualParent<DataGridRow>(start) == null || !(RecentDocumentsGrid.SelectedItem is RecentDocumentItem item))
		{
			return;
		}
		await OpenRecentDocumentAsync(item);
	}

	/// <summary>
	/// Enter opens the selected document in either list control; marking it handled stops the
	/// grid's default Enter handling.
	/// </summary>
	private async void RecentDocumentsControl_KeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Return)
		{
			return;
		}
		RecentDocumentItem recentDocumentItem = sender switch
		{
			DataGrid dataGrid => dataGrid.SelectedItem as RecentDocumentItem,
			ListBox listBox => listBox.SelectedItem as RecentDocumentItem,
			_ => null
		};
		if (recentDocumentItem != null)
		{
			e.Handled = true;
			await OpenRecentDocumentAsync(recentDocumentItem);
		}
	}

	/// <summary>
	/// A missing file gives a footer message and stays unread; a file that opens is then marked
	/// read.
	/// </summary>
	private async Task OpenRecentDocumentAsync(RecentDocumentItem item)
	{
		try
		{
			if (!File.Exists(item.OutputPath))
			{
				SetFooter("파일을 찾을 수 없습니다. 저장 폴더를 확인하세요.");
				return;
			}
			Process.Start(new ProcessStartInfo
			{
				FileName = item.OutputPath,
				UseShellExecute = true
			});
			await MarkRecentDocumentReadAsync(item);
		}
		catch (Exception ex)
		{
			SetFooter("파일을 열 수 없습니다: " + LogSanitizer.Sanitize(ex.Message));
		}
	}

	/// <summary>
	/// Looks the record up by key in the history of the folder currently in the form, then reloads
	/// the list.
	/// </summary>
	private async Task MarkRecentDocumentReadAsync(RecentDocumentItem item)
	{
		if (!item.IsRead)
		{
			string saveFolder = GetCurrentSaveFolder();
			DownloadHistoryStore history = CreateHistoryStore(saveFolder);
			await history.LoadAsync();
			await history.MarkReadAsync(item.Key);
			await RefreshRecentDocumentsAsync(saveFolder);
		}
	}

	private string GetCurrentSaveFolder()
	{
		if (!string.IsNullOrWhiteSpace(SaveFolderTextBox.Text))
		{
			return SaveFolderTextBox.Text.Trim();
		}
		return BuildIdentity.DefaultSaveFolder;
	}

	private DownloadHistoryStore CreateHistoryStore(string saveFolder)
	{
		return new DownloadHistoryStore(saveFolder, _applicationDataFolder, !BuildIdentity.IsR5);
	}

	/// <summary>
	/// Tries the embedded icon at 16×16, then the icon of the running executable, then the default
	/// application icon. The tray menu holds open, start, stop and exit, and starting and stopping
	/// go through the same code as the window buttons.
	/// </summary>
	private void InitializeTrayIcon()
	{
		try
		{
			System.Windows.Resources.StreamResourceInfo resourceStream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/BoxScan.ico", UriKind.Absolute));
			if (resourceStream != null)
			{
				using Stream stream = resourceStream.Stream;
				using Icon icon = new Icon(stream);
				_notifyIconImage = new Icon(icon, new System.Drawing.Size(16, 16));
			}
		}
		catch
		{
			try
			{
				string processPath = Environment.ProcessPath;
				if (!string.IsNullOrWhiteSpace(processPath))
				{
					_notifyIconImage = System.Drawing.Icon.ExtractAssociatedIcon(processPath);
				}
			}
			catch
			{
			}
		}
		_notifyIcon.Text = BuildIdentity.WindowTitle;
		_notifyIcon.Icon = _notifyIconImage ?? SystemIcons.Application;
		_notifyIcon.Visible = true;
		_notifyIcon.DoubleClick += delegate
		{
			ShowFromTray();
		};
		WdForms.ToolStripMenuItem toolStripMenuItem = new WdForms.ToolStripMenuItem("열기");
		toolStripMenuItem.Click += delegate
		{
			ShowFromTray();
		};
		_trayStartMenuItem.Click += delegate
		{
			// Invoke returns the monitoring task without waiting for it, so the menu click returns
			// while the loop keeps running.
			Dispatcher.Invoke((Func<Task>)async delegate
			{
				await StartMonitoringAsync();
			});
		};
		_trayStopMenuItem.Click += delegate
		{
			Dispatcher.Invoke((Action)delegate
			{
				CancellationTokenSource watchCts = _watchCts;
				if (watchCts != null)
				{
					watchCts.Cancel();
				}
			});
		};
		WdForms.ToolStripMenuItem toolStripMenuItem2 = new WdForms.ToolStripMenuItem("종료");
		toolStripMenuItem2.Click += delegate
		{
			Dispatcher.Invoke((Action)delegate
			{
				// Set before Close so the Closing handler performs the real shutdown instead of
				// hiding.
				_allowClose = true;
				Close();
			});
		};
		_notifyIcon.ContextMenuStrip = new WdForms.ContextMenuStrip();
		_notifyIcon.ContextMenuStrip.Items.Add(toolStripMenuItem);
		_notifyIcon.ContextMenuStrip.Items.Add(new WdForms.ToolStripSeparator());
		_notifyIcon.ContextMenuStrip.Items.Add(_trayStartMenuItem);
		_notifyIcon.ContextMenuStrip.Items.Add(_trayStopMenuItem);
		_notifyIcon.ContextMenuStrip.Items.Add(new WdForms.ToolStripSeparator());
		_notifyIcon.ContextMenuStrip.Items.Add(toolStripMenuItem2);
		UpdateTrayMenuState();
	}

	private void HideToTray()
	{
		Hide();
		_notifyIcon.Visible = true;
		_notifyIcon.Text = BuildIdentity.WindowTitle;
	}

	/// <summary>
	/// Setting Topmost on and then off brings the window in front of others without keeping it
	/// above them.
	/// </summary>
	private void ShowFromTray()
	{
		Show();
		WindowState = WindowState.Normal;
		Activate();
		Topmost = true;
		Topmost = false;
		Focus();
	}

	internal void RestoreFromSecondaryLaunch()
	{
		ShowFromTray();
		SetFooter("이미 실행 중인 BoxScan 창을 표시했습니다.");
	}

	private void UpdateTrayMenuState()
	{
		_trayStartMenuItem.Enabled = _watchCts == null;
		_trayStopMenuItem.Enabled = _watchCts != null;
	}

	/// <summary>
	/// While monitoring runs, device settings and start stay disabled even after a manual task
	/// ends; stop is enabled exactly when a loop is running.
	/// </summary>
	private void SetBusyState(bool busy)
	{
		DeviceSettingsButton.IsEnabled = !busy && _watchCts == null;
		StartButton.IsEnabled = !busy && _watchCts == null;
		StopButton.IsEnabled = _watchCts != null;
		UpdateTrayMenuState();
	}

	/// <summary>
	/// The running look uses resource references, and ClearValue returns the controls to their
	/// style values when stopped.
	/// </summary>
	private void SetRunningState(bool running)
	{
		MonitoringLabel.Text = (running ? "자동 감시 중" : "중지");
		if (running)
		{
			MonitoringSummary.SetResourceReference(Border.BackgroundProperty, "MonitoringSummaryBackgroundBrush");
			MonitoringSummary.SetResourceReference(Border.BorderBrushProperty, "MonitoringSummaryBorderBrush");
			MonitoringLabel.SetResourceReference(TextBlock.ForegroundProperty, "MonitoringSummaryTextBrush");
		}
		else
		{
			MonitoringSummary.ClearValue(Border.BackgroundProperty);
			MonitoringSummary.ClearValue(Border.BorderBrushProperty);
			MonitoringLabel.ClearValue(TextBlock.ForegroundProperty);
		}
		DeviceSettingsButton.IsEnabled = !running;
		StartButton.Visibility = (running ? Visibility.Collapsed : Visibility.Visible);
		StopButton.Visibility = (running ? Visibility.Visible : Visibility.Collapsed);
		StartButton.IsEnabled = !running;
		StopButton.IsEnabled = running;
		UpdateTrayMenuState();
	}

	/// <summary>
	/// One colour is used for the text, the dot and the card border, and the second one fills the
	/// card.
	/// </summary>
	private void SetStatus(string text, string foreground, string background)
	{
		SolidColorBrush foregroundBrush = BrushFromHex(foreground);
		SolidColorBrush backgroundBrush = BrushFromHex(background);
		StatusTextBlock.Text = text;
		StatusTextBlock.Foreground = foregroundBrush;
		StatusEllipse.Fill = foregroundBrush;
		StatusCardBorder.Background = backgroundBrush;
		StatusCardBorder.BorderBrush = foregroundBrush;
	}

	/// <summary>
	/// Expects a colour string such as "#RRGGBB"; ConvertFromString throws on text it cannot parse.
	/// </summary>
	private static SolidColorBrush BrushFromHex(string color)
	{
		return new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
	}

	/// <summary>
	/// Compatibility builds also write every message to the diagnostic log. In the footer,
	/// "EngineDiag " messages become a short summary, "LegacyDiag " messages are not shown, and the
	/// rest appear sanitized.
	/// </summary>
	private void SetDiagnosticFooter(string message)
	{
		if (BuildIdentity.IsCompatibilityBuild)
		{
			BoxAppDiagnosticLog.Write(message);
		}
		if (message.StartsWith("EngineDiag ", StringComparison.OrdinalIgnoreCase))
		{
			SetFooter(BuildIdentity.IsBGroupTest ? "B그룹 · BoxApp 고정 시험 중 (R4)" : "복합기 방식 확인 완료");
		}
		else if (!message.StartsWith("LegacyDiag ", StringComparison.OrdinalIgnoreCase))
		{
			SetFooter(LogSanitizer.Sanitize(message));
		}
	}

	private void BeginBoxAppDiagnosticOperation(string operation)
	{
		if (BuildIdentity.IsCompatibilityBuild)
		{
			_boxAppClient.BeginDiagnosticOperation(operation);
		}
	}

	private string GetBoxAppDiagnosticHint()
	{
		return _boxAppClient.LastDiagnosticFailure + " 진단 로그: " + BoxAppDiagnosticLog.DirectoryPath;
	}

	private void SetFooter(string message)
	{
		FooterTextBlock.Text = message;
	}

	private void CopyVersionInfoButton_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			System.Windows.Clipboard.SetText(BuildIdentity.DiagnosticText);
			SetFooter("버전 및 실행 경로 정보를 클립보드에 복사했습니다.");
		}
		catch (Exception ex)
		{
			SetFooter("버전 정보를 복사하지 못했습니다: " + ex.GetType().Name);
		}
	}

	private void AboutButton_Click(object sender, RoutedEventArgs e)
	{
		new AboutDialog
		{
			Owner = this
		}.ShowDialog();
	}

	/// <summary>
	/// Deletion errors of the I/O or access kind are reported and give false; other exception types
	/// propagate.
	/// </summary>
	private bool TryDeleteStoredCredential()
	{
		try
		{
			_credentialStore.Delete();
			return true;
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
			SetFooter("저장된 비밀번호 삭제 실패: " + ex.GetType().Name);
			return false;
		}
	}

	private void EnsureDefaultSaveFolder()
	{
		try
		{
			Directory.CreateDirectory(BuildIdentity.DefaultSaveFolder);
		}
		catch (Exception ex)
		{
			SetFooter("기본 저장 폴더 생성 실패: " + LogSanitizer.Sanitize(ex.Message));
		}
	}

	/// <summary>
	/// Returns the fallback when nothing is selected or the item has no tag.
	/// </summary>
	private static string GetSelectedTag(ComboBox comboBox, string fallback)
	{
		return (comboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? fallback;
	}

	/// <summary>
	/// True only for a whole number from 1 to 999; "0", "1000" and "abc" give false.
	/// </summary>
	private bool TryGetMailboxNumber(out int mailboxNumber)
	{
		if (int.TryParse(MailboxNumberTextBox.Text.Trim(), out mailboxNumber))
		{
			if (mailboxNumber >= 1)
			{
				return mailboxNumber <= 999;
			}
			return false;
		}
		return false;
	}

	private static string NormalizeDeviceHost(string deviceIp)
	{
		string text = deviceIp.Trim().TrimEnd('/');
		if (text.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
		{
			return text.Substring("http://".Length);
		}
		if (text.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
		{
			return text.Substring("https://".Length);
		}
		return text;
	}

	private static int NormalizeRetryCount(int retryCount)
	{
		return retryCount switch
		{
			1 or 3 or 5 or 10 => retryCount, 
			_ => 3, 
		};
	}

	/// <summary>
	/// Any pattern other than the two alternatives, including null, maps to the default pattern.
	/// </summary>
	private static string NormalizeFileNamePattern(string pattern)
	{
		return (pattern == "{date}_{time}_{docName}" || pattern == "BOX{box}_{docNo}_{docName}") ? pattern : "{date}_{time}_BOX{box}_{docNo}";
	}

	/// <summary>
	/// Matches tags ignoring case and selects the first item when none match; every item must be a
	/// ComboBoxItem, because the loop casts each one.
	/// </summary>
	private static void SelectComboItemByTag(ComboBox comboBox, string tag)
	{
		foreach (ComboBoxItem item in (IEnumerable)comboBox.Items)
		{
			if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
			{
				comboBox.SelectedItem = item;
				return;
			}
		}
		if (comboBox.Items.Count > 0)
		{
			comboBox.SelectedIndex = 0;
		}
	}

	private static void ShowError(string message)
	{
		MessageBox.Show(message, "CalsaTra BoxScan Standard", MessageBoxButton.OK, MessageBoxImage.Exclamation);
	}

	/// <summary>
	/// Swaps the dashboard and the preferences panel and changes the button's label and icon to
	/// match; on opening preferences with no page chosen, the first page is selected.
	/// </summary>
	private void TogglePreferences(object sender, RoutedEventArgs e)
	{
		RefreshOcr();
		bool flag = Preferences.Visibility != Visibility.Visible;
		DashboardScroll.Visibility = (flag ? Visibility.Collapsed : Visibility.Visible);
		Preferences.Visibility = (flag ? Visibility.Visible : Visibility.Collapsed);
		PreferencesButton.Content = (flag ? "대시보드" : "환경설정");
		ButtonIcon.SetValue(PreferencesButton, flag ? "\ue72b" : "\ue713");
		if (flag && Nav0.IsChecked != true && Nav1.IsChecked != true && Nav2.IsChecked != true && Nav3.IsChecked != true)
		{
			Nav0.IsChecked = true;
		}
	}

	/// <summary>
	/// The radio button's tag gives the page index: "2" shows Page2 and hides the others, while an
	/// index outside 0–3 hides all four.
	/// </summary>
	private void SelectPreferencesPage(object sender, RoutedEventArgs e)
	{
		if (sender is RadioButton { Tag: string s } && int.TryParse(s, out var index))
		{
			StackPanel[] array = new StackPanel[4] { Page0, Page1, Page2, Page3 };
			for (int num = 0; num < array.Length; num++)
			{
				array[num].Visibility = ((num == index) ? Visibility.Visible : Visibility.Collapsed);
			}
		}
	}

	private void RefreshOcr()
	{
		MailboxOcr.IsEnabled = OcrTrial.Installed;
		InstallOcr.Content = OcrTrial.ActionLabel;
	}

	/// <summary>
	/// With OCR installed the button retries failed work; otherwise the user picks a pack file,
	/// which is installed on a worker thread while the button is disabled and then restored
	/// whatever the outcome.
	/// </summary>
	private async void InstallOcrClick(object sender, RoutedEventArgs e)
	{
		if (OcrTrial.Installed)
		{
			OcrTrial.RetryFailed();
			RefreshOcr();
			return;
		}
		OpenFileDialog openFileDialog = new OpenFileDialog
		{
			Filter = "BoxScan Windows OCR 팩|*.boxocr"
		};
		if (openFileDialog.ShowDialog(this) != true)
		{
			return;
		}
		string pack = openFileDialog.FileName;
		InstallOcr.IsEnabled = false;
		InstallOcr.Content = "설치 중…";
		try
		{
			await Task.Run(() => OcrTrial.InstallAsync(pack));
		}
		catch (Exception ex)
		{
			SetFooter(ex.Message);
		}
		finally
		{
			InstallOcr.IsEnabled = true;
			RefreshOcr();
		}
	}

	/// <summary>
	/// Saves when the interval box loses focus, so an invalid value is rewritten to 30 by
	/// ReadSettings.
	/// </summary>
	private void IntervalChanged(object sender, KeyboardFocusChangedEventArgs e)
	{
		if (!_isLoadingSettings)
		{
			SaveSettings();
		}
	}

	/// <summary>
	/// Runs only when the folder text differs from the saved one. A path that is not fully
	/// qualified, for example "Scans", or any save error puts the previous folder back and reports
	/// the message.
	/// </summary>
	private async void FolderChanged(object sender, KeyboardFocusChangedEventArgs e)
	{
		if (!_isLoadingSettings && !(SaveFolderTextBox.Text.Trim() == _loadedSettings.SaveFolder))
		{
			string previous = _loadedSettings.SaveFolder;
			try
			{
				if (!Path.IsPathFullyQualified(SaveFolderTextBox.Text.Trim()))
				{
					throw new ArgumentException("저장 폴더의 전체 경로를 입력하세요.");
				}
				SaveSettings(ReadSettings());
				await RefreshRecentDocumentsAsync();
			}
			catch (Exception ex)
			{
				SaveFolderTextBox.Text = previous;
				UpdateSettingsSummary();
				SetFooter(LogSanitizer.Sanitize(ex.Message));
			}
		}
	}

	/// <summary>
	/// Read-only snapshot of one history record for the list; a read-state change needs a history
	/// reload and new items.
	/// </summary>
	private sealed class RecentDocumentItem
	{
		/// <summary>
		/// Shared across all items; only the read state chooses between the two colour pairs.
		/// </summary>
		private static readonly System.Windows.Media.Brush NewDocumentBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(7, 148, 71));

		private static readonly System.Windows.Media.Brush NewDocumentBackgroundBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(231, 245, 237));

		private static readonly System.Windows.Media.Brush ReadDocumentBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(102, 112, 133));

		private static readonly System.Windows.Media.Brush ReadDocumentBackgroundBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(242, 244, 247));

		public string Key { get; }

		public string FileName { get; }

		/// <summary>
		/// Upper-cased extension without the dot: "a.pdf" gives "PDF", and a name without an
		/// extension gives an empty string.
		/// </summary>
		public string FileType => Path.GetExtension(FileName).TrimStart('.').ToUpperInvariant();

		public string Folder { get; }

		public string OutputPath { get; }

		public bool IsRead { get; }

		public string StatusText { get; }

		public string StatusIcon { get; }

		public System.Windows.Media.Brush StatusBrush { get; }

		public System.Windows.Media.Brush StatusBackgroundBrush { get; }

		public string DownloadedAtText { get; }

		public string FileLengthText { get; }

		public RecentDocumentItem(DownloadRecord record)
		{
			Key = record.Key;
			FileName = Path.GetFileName(record.OutputPath);
			Folder = Path.GetDirectoryName(record.OutputPath) ?? "";
			OutputPath = record.OutputPath;
			IsRead = record.IsRead;
			DateTime downloadedAtUtc = record.DownloadedAtUtc;
			downloadedAtUtc = downloadedAtUtc.ToLocalTime();
			DownloadedAtText = downloadedAtUtc.ToString("yyyy-MM-dd HH:mm");
			// The length is shown in kilobytes with one decimal, for example 2048 bytes as "2.0
			// KB" with the current culture's separators.
			FileLengthText = $"{(double)record.CurrentFileLength() / 1024.0:N1} KB";
			StatusText = (record.IsRead ? "확인됨" : "새 문서");
			StatusIcon = (record.IsRead ? "✓" : "●");
			StatusBrush = (record.IsRead ? ReadDocumentBrush : NewDocumentBrush);
			StatusBackgroundBrush = (record.IsRead ? ReadDocumentBackgroundBrush : NewDocumentBackgroundBrush);
		}
	}
}
