// Replacement for Extended.Wpf.Toolkit (not served): ColorPicker and DateTimePicker.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
namespace Xceed.Wpf.Toolkit
{
    public class ColorPicker : System.Windows.Controls.Control
    {
        public Color? SelectedColor { get; set; }
        public event RoutedPropertyChangedEventHandler<Color?> SelectedColorChanged;
    }
    public class DateTimePicker : System.Windows.Controls.Control
    {
        public DateTime? Value { get; set; }
    }
}

