/*
 * Maps a numeric status level to the user's label for that level, read from App._UserPreferences
 * at each conversion. The same file defines plain data shapes for canvas items: text tasks, lines,
 * rectangles, ellipses, and connectors that refer to tasks by id. Tasks, rectangles and ellipses
 * each get a fresh id on construction, which connectors can point at.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace LittleHelper.Prompts
{
    public class StatusToLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return "";
            // A value whose string form is not an integer is returned as that string, so text that
            // already reads as a label shows unchanged.
            if (!int.TryParse(value.ToString(), out int lvl)) return value.ToString();

            // Levels 0 to 10 read the current preference on every call, so a renamed label appears
            // the next time the binding converts. Any other integer, such as 11 or -1, falls back
            // to text like "Status 11".
            return lvl switch
            {
                0 => App._UserPreferences.Status0Label,
                1 => App._UserPreferences.Status1Label,
                2 => App._UserPreferences.Status2Label,
                3 => App._UserPreferences.Status3Label,
                4 => App._UserPreferences.Status4Label,
                5 => App._UserPreferences.Status5Label,
                6 => App._UserPreferences.Status6Label,
                7 => App._UserPreferences.Status7Label,
                8 => App._UserPreferences.Status8Label,
                9 => App._UserPreferences.Status9Label,
                10 => App._UserPreferences.Status10Label,
                _ => $"Status {lvl}"
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }

    public class TaskInfo
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes. Each new instance starts unique, and
        /// a deserializer that sets Id afterwards replaces this value.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Text { get; set; }
        public string BackgroundColor { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>
        /// Marks a task that is drawn as a title rather than as an ordinary item.
        /// </summary>
        public bool IsTitle { get; set; } = false;
    }

    public class LineInfo
    {
        public double StartX { get; set; }
        public double StartY { get; set; }
        public double EndX { get; set; }
        public double EndY { get; set; }
        public string StrokeColor { get; set; }
        public double StrokeThickness { get; set; }
    }
    public class RectangleInfo
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string StrokeColor { get; set; }
        public string FillColor { get; set; }
        public double StrokeThickness { get; set; }
    }

    public class EllipseInfo
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string StrokeColor { get; set; }
        public string FillColor { get; set; }
        public double StrokeThickness { get; set; }
    }

    /// <summary>
    /// An arrow linking two tasks by their ids.
    /// </summary>
    public class ConnectorInfo
    {
        /// <summary>
        /// Holds the Id of a TaskInfo. Nothing here checks that the id exists.
        /// </summary>
        public string SourceId { get; set; }
        public string TargetId { get; set; }
        public string StrokeColor { get; set; }
        public double StrokeThickness { get; set; }
    }
}
