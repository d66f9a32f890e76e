using System.Windows;

namespace CalsaTra.BoxScan.Duo;

/// <summary>A Segoe MDL2 Assets glyph that the app's Button look shows beside the content.</summary>
public static class ButtonIcon
{
	public static readonly DependencyProperty ValueProperty = DependencyProperty.RegisterAttached("Value", typeof(string), typeof(ButtonIcon));

	public static string GetValue(DependencyObject element)
	{
		return (string)element.GetValue(ValueProperty);
	}

	public static void SetValue(DependencyObject element, string value)
	{
		element.SetValue(ValueProperty, value);
	}
}
