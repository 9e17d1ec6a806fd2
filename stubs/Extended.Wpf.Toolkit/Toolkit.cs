// Replacement for Extended.Wpf.Toolkit (not served): ColorPicker and DateTimePicker.
// Works over plain WPF controls (ComboBox, TextBox, DatePicker), built in code so that no generic.xaml is needed.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Shows a preview square, a ComboBox of 14 fixed swatches and a hex TextBox. The toolkit's
    /// ColorPicker instead opens a drop-down with available, standard and recent colours and an
    /// advanced colour canvas, none of which exist here.
    /// </summary>
    public class ColorPicker : Control
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            nameof(SelectedColor), typeof(Color?), typeof(ColorPicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedColorChanged));
        public static readonly RoutedEvent SelectedColorChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(SelectedColorChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<Color?>), typeof(ColorPicker));

        private static readonly Color[] Swatches =
        {
            Colors.White, Colors.Silver, Colors.Gray, Colors.Black, Colors.Red, Colors.Orange, Colors.Gold,
            Colors.Green, Colors.Teal, Colors.DodgerBlue, Colors.Navy, Colors.Purple, Colors.HotPink, Colors.SaddleBrown
        };
        private readonly StackPanel _root = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly Border _preview = new Border { Width = 22, Height = 22, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 4, 0) };
        private readonly ComboBox _swatches = new ComboBox { Width = 52, Margin = new Thickness(0, 0, 4, 0), ToolTip = "Colours" };
        private readonly TextBox _hex = new TextBox { Width = 84, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "#RRGGBB or #AARRGGBB" };

        public ColorPicker()
        {
            Focusable = false;   // focus goes to the inner boxes
            foreach (var c in Swatches)
                _swatches.Items.Add(new Border { Width = 24, Height = 14, Background = new SolidColorBrush(c), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Tag = c, ToolTip = c.ToString() });
            _swatches.SelectionChanged += (s, e) => { if (_swatches.SelectedItem is Border b) SelectedColor = (Color)b.Tag; };
            _hex.LostFocus += (s, e) => ApplyHex();
            _hex.KeyDown += (s, e) => { if (e.Key == Key.Enter) ApplyHex(); };
            _root.Children.Add(_preview);
            _root.Children.Add(_swatches);
            _root.Children.Add(_hex);
            AddVisualChild(_root);
        }

        public Color? SelectedColor { get => (Color?)GetValue(SelectedColorProperty); set => SetValue(SelectedColorProperty, value); }
        public event RoutedPropertyChangedEventHandler<Color?> SelectedColorChanged
        {
            add => AddHandler(SelectedColorChangedEvent, value);
            remove => RemoveHandler(SelectedColorChangedEvent, value);
        }

        // Raised for every change, also when the colour is set from code.
        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (ColorPicker)d;
            var color = (Color?)e.NewValue;
            picker._preview.Background = color == null ? Brushes.Transparent : new SolidColorBrush(color.Value);
            picker._hex.Text = color?.ToString() ?? "";
            picker._swatches.SelectedIndex = color == null ? -1 : Array.IndexOf(Swatches, color.Value);
            picker.RaiseEvent(new RoutedPropertyChangedEventArgs<Color?>((Color?)e.OldValue, color, SelectedColorChangedEvent));
        }

        // A typed colour is taken when it parses; otherwise the box shows the current colour again.
        private void ApplyHex()
        {
            Color? parsed = null;
            try { if (!string.IsNullOrWhiteSpace(_hex.Text)) parsed = (Color)ColorConverter.ConvertFromString(_hex.Text.Trim()); }
            catch (FormatException) { }
            if (parsed != null) SelectedColor = parsed;
            _hex.Text = SelectedColor?.ToString() ?? "";
        }

        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => _root;
        protected override Size MeasureOverride(Size constraint) { _root.Measure(constraint); return _root.DesiredSize; }
        protected override Size ArrangeOverride(Size arrangeBounds) { _root.Arrange(new Rect(arrangeBounds)); return arrangeBounds; }
    }

    /// <summary>
    /// Splits the value into a DatePicker and a time box that holds only hours and minutes, so any
    /// seconds in Value are dropped once either part is edited. The toolkit's DateTimePicker is a
    /// single formatted text field with a calendar and time drop-down, and offers Format, Minimum,
    /// Maximum and ValueChanged, which are not defined here.
    /// </summary>
    public class DateTimePicker : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(DateTime?), typeof(DateTimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        private static readonly string[] TimeFormats = { "H:mm", "HH:mm", "h:mm tt", "h:mmtt", "H" };
        private readonly Grid _root = new Grid();
        private readonly DatePicker _date = new DatePicker();
        private readonly TextBox _time = new TextBox { Width = 56, Margin = new Thickness(4, 0, 0, 0), VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Time (HH:mm)" };
        private bool _syncing;

        public DateTimePicker()
        {
            Focusable = false;
            _root.ColumnDefinitions.Add(new ColumnDefinition());
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(_time, 1);
            _root.Children.Add(_date);
            _root.Children.Add(_time);
            _date.SelectedDateChanged += (s, e) => FromControls();
            _time.LostFocus += (s, e) => FromControls();
            _time.KeyDown += (s, e) => { if (e.Key == Key.Enter) FromControls(); };
            AddVisualChild(_root);
        }

        public DateTime? Value { get => (DateTime?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((DateTimePicker)d).ToControls();

        private void ToControls()
        {
            _syncing = true;
            _date.SelectedDate = Value?.Date;
            _time.Text = Value?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? "";
            _syncing = false;
        }

        // Date from the DatePicker plus the typed time; a time that does not parse keeps the old one.
        private void FromControls()
        {
            if (_syncing) return;
            if (_date.SelectedDate is not DateTime date) { Value = null; return; }
            var time = Value?.TimeOfDay ?? TimeSpan.Zero;
            if (DateTime.TryParseExact(_time.Text.Trim(), TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
                time = t.TimeOfDay;
            else if (_time.Text.Trim().Length == 0)
                time = TimeSpan.Zero;
            Value = date.Date + time;
            ToControls();
        }

        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => _root;
        protected override Size MeasureOverride(Size constraint) { _root.Measure(constraint); return _root.DesiredSize; }
        protected override Size ArrangeOverride(Size arrangeBounds) { _root.Arrange(new Rect(arrangeBounds)); return arrangeBounds; }
    }
}
