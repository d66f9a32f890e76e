using System.Windows;
using System.Windows.Controls;

namespace CalsaTra.BoxScan.Standard.Wpf;

/// <summary>Shows the build's title, version and diagnostic text.</summary>
public sealed class AboutDialog : Window
{
	public AboutDialog()
	{
		Title = "프로그램 정보";
		Width = 480;
		SizeToContent = SizeToContent.Height;
		ResizeMode = ResizeMode.NoResize;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		ShowInTaskbar = false;
		Button close = new Button
		{
			Content = "확인",
			Width = 90,
			Margin = new Thickness(0, 16, 0, 0),
			HorizontalAlignment = HorizontalAlignment.Right,
			IsDefault = true,
			IsCancel = true
		};
		close.Click += (_, _) => Close();
		Content = new StackPanel
		{
			Margin = new Thickness(20),
			Children =
			{
				new TextBlock { Text = BuildIdentity.WindowTitle, FontSize = 16, FontWeight = FontWeights.SemiBold },
				new TextBlock { Text = "버전 " + BuildIdentity.Version, Margin = new Thickness(0, 4, 0, 12) },
				new TextBox { Text = BuildIdentity.DiagnosticText, IsReadOnly = true, TextWrapping = TextWrapping.Wrap },
				close
			}
		};
	}
}
