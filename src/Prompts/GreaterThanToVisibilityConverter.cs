/*
 * Shows an element only when the bound value, parsed from its string form as a double, is greater
 * than the converter parameter, which defaults to 0.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LittleHelper.Prompts
{
    public class GreaterThanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return Visibility.Collapsed;
            // A null or non-numeric value collapses the element rather than throwing.
            if (!double.TryParse(value.ToString(), out double num)) return Visibility.Collapsed;

            double compareTo = 0;
            if (parameter != null)
                double.TryParse(parameter.ToString(), out compareTo);

            return num > compareTo ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
