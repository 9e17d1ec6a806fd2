using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LittleHelper.Prompts;

/// <summary>
/// Converts a boolean value to WPF Visibility: true → Visible, false → Collapsed.
/// </summary>
public class BoolToVisibilityConverter : IValueConverter
{
    public static readonly BoolToVisibilityConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or any non-boolean value collapses the element rather than throwing, so an unset
        // binding hides the content.
        bool visible = value is bool b && b;
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
