using System;
using System.Globalization;
using System.Windows.Data;

namespace LittleHelper.Prompts;

/// <summary>
/// Converts a boolean value to a chevron string: ▶ when false, ▼ when true.
/// </summary>
public class BoolToChevronConverter : IValueConverter
{
    public static readonly BoolToChevronConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or non-boolean value counts as collapsed, so an unset binding shows ▶.
        // ConvertBack returns DoNothing, making this one-way only.
        bool expanded = value is bool b && b;
        return expanded ? "▼" : "▶";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
