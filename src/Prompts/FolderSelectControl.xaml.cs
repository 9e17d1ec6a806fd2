/*
 * Two one-way WPF value converters turn a bound folder path into control state. A null, empty,
 * whitespace-only or non-string value gives disabled and 0.3 opacity, and any other text gives
 * enabled and full opacity.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace LittleHelper.Prompts
{
    public class FolderPathToEnabledConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => !string.IsNullOrWhiteSpace(value as string);

        /// <summary>
        /// Binding.DoNothing leaves the source untouched, so changes in the control never write a
        /// path back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }

    public class FolderPathToOpacityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => string.IsNullOrWhiteSpace(value as string) ? 0.3 : 1.0;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
