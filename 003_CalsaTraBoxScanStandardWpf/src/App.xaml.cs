using System;
using System.Threading;
using System.Windows;

namespace CalsaTra.BoxScan.Standard.Wpf;

/// <summary>
/// The start: one instance per user. A second launch signals the first, which brings its window
/// back from the tray, and exits.
/// </summary>
public partial class App : Application
{
	private Mutex _instanceMutex;

	private EventWaitHandle _showEvent;

	protected override void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);
		string name = "Local\\CalsaTraBoxScanStandardR5-" + Environment.UserName;
		_instanceMutex = new Mutex(initiallyOwned: true, name, out bool firstInstance);
		_showEvent = new EventWaitHandle(initialState: false, EventResetMode.AutoReset, name + "-Show");
		if (!firstInstance)
		{
			_showEvent.Set();
			Shutdown();
			return;
		}
		MainWindow window = new MainWindow();
		MainWindow = window;
		window.Show();
		new Thread(() =>
		{
			while (_showEvent.WaitOne())
			{
				Dispatcher.Invoke(window.RestoreFromSecondaryLaunch);
			}
		})
		{
			IsBackground = true
		}.Start();
	}

	protected override void OnExit(ExitEventArgs e)
	{
		_instanceMutex?.Dispose();
		base.OnExit(e);
	}
}
