/*
 * Turns a bound string into a Visibility, hiding the element when the text is null, empty or
 * whitespace.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LittleHelper.Prompts;

/// <summary>
/// Converts a string to Collapsed when null/empty/whitespace, Visible otherwise.
/// </summary>
public class NullOrEmptyToCollapsedConverter : IValueConverter
{
    public static readonly NullOrEmptyToCollapsedConverter Instance = new();

    /// <summary>
    /// A value that is not a string is treated as null, so it also collapses.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
