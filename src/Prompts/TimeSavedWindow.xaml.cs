/*
 * Shows how much time the user saved over a chosen period. Usage events from RalreNia since a
 * cutoff are grouped by key, and each group's count is multiplied by that key's weight in seconds.
 * The total drives an animated headline in hours, and the weighted groups become a bar chart
 * sorted by time saved. The period pills pass their Tag to LoadAndRender, and Loaded triggers the
 * first render with Month. Every render clears and rebuilds the chart and starts a new headline
 * animation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LittleHelper.Prompts
{
    public partial class TimeSavedWindow : Window
    {
        // Pixel width of the bar track inside a chart row's Grid cell. The bar itself is
        // sized by width (not ScaleTransform).
        private const double BarTrackWidth = 380.0;

        public TimeSavedWindow()
        {
            InitializeComponent();
        }

        private void TimeSavedWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Month is the default period; its Checked event fires before Loaded and is
            // ignored there, so trigger the initial load explicitly here.
            LoadAndRender("Month");
        }

        private void PeriodPill_Checked(object sender, RoutedEventArgs e)
        {
            // InitializeComponent can raise Checked before Loaded has fired.
            if (!IsLoaded) return;

            // The pill's Tag carries the period name that LoadAndRender switches on. A pill
            // without a string Tag is ignored.
            if (sender is not RadioButton rb) return;
            var period = rb.Tag as string;
            if (period == null) return;
            LoadAndRender(period);
        }

        private void LoadAndRender(string period)
        {
            // Week and Month are measured back from the current UTC time. Any other tag gives
            // null, which is passed to GetUsageEvents unchanged.
            DateTime? since = period switch
            {
                "Week"  => DateTime.UtcNow.AddDays(-7),
                "Month" => DateTime.UtcNow.AddMonths(-1),
                _       => (DateTime?)null
            };

            List<UsageEventInfo> events = RalreNia.GetUsageEvents(since);

            // Keys without a weight contribute nothing to the headline and are left out
            // of the chart, but still count toward the action total.
            List<(string EventKey, int Count, double SecondsSaved)> groups = events
                .GroupBy(ev => ev.EventKey)
                .Select(g => (
                    EventKey: g.Key,
                    Count: g.Count(),
                    SecondsSaved: g.Count() * GetWeight(g.Key)))
                .OrderByDescending(g => g.SecondsSaved)
                .ToList();

            // For example, 3 events of a key weighted 30 give 90 seconds. With 2 more events of an
            // unweighted key, totalSeconds is 90 and totalCount is 5.
            double totalSeconds = groups.Sum(g => g.SecondsSaved);
            int totalCount = events.Count;

            // Converted to hours, so 5400 seconds animates up to 1.5.
            AnimateHeadline(totalSeconds / 3600.0);
            SubText_TB.Text = totalCount == 1 ? "from 1 action" : $"from {totalCount} actions";

            // The groups are already sorted by seconds saved, largest first, so the longest bar is
            // at the top.
            BuildChart(groups.Select(g => (g.EventKey, g.Count, g.SecondsSaved)).ToList());

            // Shown only when there are no events at all. If every event's key lacks a weight,
            // this stays hidden while the chart is empty.
            EmptyState_TB.Visibility = totalCount == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A key missing from the weight table weighs 0, which gives it 0 seconds and drops it from
        /// the chart.
        /// </summary>
        private static double GetWeight(string eventKey) =>
            RalreNia.AnalyticsTimeWeights.TryGetValue(eventKey, out var w) ? w : 0;

        /// <summary>
        /// Falls back to the raw key when no label is defined for it.
        /// </summary>
        private static string GetLabel(string eventKey) =>
            RalreNia.AnalyticsEventLabels.TryGetValue(eventKey, out var label) ? label : eventKey;

        private void BuildChart(List<(string EventKey, int Count, double SecondsSaved)> rows)
        {
            // Cleared first so that switching periods does not stack rows from earlier renders.
            ChartPanel_Stack.Children.Clear();

            var used = rows.Where(r => r.SecondsSaved > 0).ToList();
            if (used.Count == 0) return;

            // Bars are scaled against the largest group, whose bar fills the whole track. The max
            // is positive because the used rows all have values above 0.
            double max = used.Max(r => r.SecondsSaved);
            foreach (var row in used)
            {
                ChartPanel_Stack.Children.Add(BuildBarRow(row.EventKey, row.Count, row.SecondsSaved, max));
            }
        }

        /// <summary>
        /// One chart row: label / track+bar / count+duration, laid out in a
        /// fixed/fixed/star Grid.
        /// The bar is sized by .Width directly (BarTrackWidth in px, not ScaleTransform).
        /// </summary>
        private UIElement BuildBarRow(string eventKey, int count, double secondsSaved, double maxSeconds)
        {
            var grid = new Grid { Margin = new System.Windows.Thickness(0, 6, 0, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(BarTrackWidth) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // FindResource throws if the key cannot be found from this window's resource lookup.
            // The same applies to the two brushes below.
            var label = new TextBlock
            {
                Text = GetLabel(eventKey),
                Foreground = (System.Windows.Media.Brush)FindResource("MutedTextBrush"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(label, 0);

            double fraction = maxSeconds > 0 ? secondsSaved / maxSeconds : 0;
            // The 4-pixel floor keeps small values visible. With a max of 3600 and a row of 10
            // seconds, 380 × 10 / 3600 is about 1.06 px, which becomes 4.
            double barWidth = Math.Max(4, BarTrackWidth * fraction);

            var bar = new Border
            {
                Background = (System.Windows.Media.Brush)FindResource("AccentBrush"),
                CornerRadius = new System.Windows.CornerRadius(5),
                Height = 10,
                Width = barWidth,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            // The bar is left-aligned inside this border, so the track shows across the fixed
            // 380-pixel column behind it.
            var track = new Border
            {
                Background = (System.Windows.Media.Brush)FindResource("BarTrackBrush"),
                CornerRadius = new System.Windows.CornerRadius(5),
                Height = 10,
                VerticalAlignment = VerticalAlignment.Center,
                Child = bar
            };
            Grid.SetColumn(track, 1);

            var detail = new TextBlock
            {
                Text = $"{FormatDuration(secondsSaved)}  ·  {count}×",
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 11,
                Margin = new System.Windows.Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(detail, 2);

            grid.Children.Add(label);
            grid.Children.Add(track);
            grid.Children.Add(detail);
            return grid;
        }

        private static string FormatDuration(double seconds)
        {
            // For example, 5400 seconds gives "1.5 hrs", 90 gives "1.5 min" and 42.4 gives "42
            // sec". Exactly 3600 reads "1 hrs".
            if (seconds >= 3600) return $"{seconds / 3600.0:0.#} hrs";
            if (seconds >= 60) return $"{seconds / 60.0:0.#} min";
            return $"{seconds:0} sec";
        }

        /// <summary>
        /// Counts the Headline up from 0 to the target hours — ~380ms, ease-out,
        /// via a 16ms DispatcherTimer. Runs on every load, including period-pill switches.
        /// </summary>
        private void AnimateHeadline(double toHours)
        {
            const int totalMs = 384;
            const int stepMs = 16;
            // 384 / 16 gives 24 ticks.
            int steps = totalMs / stepMs;
            int step = 0;

            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(stepMs) };
            timer.Tick += (s, e) =>
            {
                step++;
                // For example, at step 12, t is 0.5 and eased is 1 − 0.125 = 0.875, so a 4-hour
                // target shows 3.5.
                double t = Math.Min(1.0, step / (double)steps);
                // Ease-out cubic: fast at first, settles gently.
                double eased = 1.0 - Math.Pow(1.0 - t, 3);
                HeadlineNumber_TB.Text = (toHours * eased).ToString("0.#");
                if (t >= 1.0)
                {
                    HeadlineNumber_TB.Text = toHours.ToString("0.#");
                    // Stopping at t = 1 ends the ticks, so the closure and timer do no further
                    // work.
                    timer.Stop();
                }
            };
            timer.Start();
        }

        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only the left button starts a drag, because DragMove throws
            // InvalidOperationException unless the left button is pressed.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                DragMove();
        }

        private void Close_Btn_Click(object sender, RoutedEventArgs e) => Close();
    }
}
