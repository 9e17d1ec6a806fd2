/*
 * Edits the Pomodoro settings held in App._UserPreferences.Pomodoro through a dialog. The
 * constructor copies every stored value into the controls, and the checkbox and digit-filter
 * handlers keep the inputs consistent while the dialog is open. Colour swatches are picked through
 * a Windows Forms colour dialog. Nothing is written back until Save_Click, which parses the
 * fields, turns the swatch backgrounds into hex strings, saves the preferences and then asks any
 * open PomodoroTimerWindow to redraw from them.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LittleHelper.Scripts;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using TextBox = System.Windows.Controls.TextBox;
using MessageBox = System.Windows.MessageBox;

namespace LittleHelper.Prompts
{
    public partial class PomodoroSettingsPrompt : Window
    {
        public PomodoroSettingsPrompt()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because it writes into the named controls that
            // call creates.
            LoadFromPreferences();
        }

        private void LoadFromPreferences()
        {
            PomodoroSettings s = App._UserPreferences.Pomodoro;

            WorkMinutesBox.Text = s.WorkMinutes.ToString();
            RestMinutesBox.Text = s.RestMinutes.ToString();

            EnableLongBreakBox.IsChecked = s.EnableLongBreak;
            LongBreakEveryBox.Text = s.LongBreakEveryNSessions.ToString();
            LongBreakMinutesBox.Text = s.LongBreakMinutes.ToString();
            // Greys out the long-break fields to match the stored flag; EnableLongBreakBox_Changed
            // keeps them in sync afterwards.
            LongBreakOptionsGrid.IsEnabled = s.EnableLongBreak;

            DisplayTimeBox.IsChecked = s.DisplayTimeInBox;
            AutoStartBox.IsChecked = s.AutoStartNextPhase;
            PlaySoundBox.IsChecked = s.PlaySoundOnFinish;
            ShowNotificationBox.IsChecked = s.ShowNotificationOnFinish;
            OpenOnStartupBox.IsChecked = s.OpenOnStartup;

            DailyGoalBox.Text = s.DailySessionGoal.ToString();

            ApplySwatchColour(WorkColourSwatch, s.WorkColour);
            ApplySwatchColour(RestColourSwatch, s.RestColour);
        }

        /// <summary>
        /// Paints a swatch from a stored colour string; a string BrushConverter cannot parse
        /// throws, and the swatch turns gray instead of the load failing.
        /// </summary>
        private void ApplySwatchColour(System.Windows.Controls.Button swatch, string hex)
        {
            try
            {
                BrushConverter conv = new BrushConverter();
                swatch.Background = (Brush)conv.ConvertFromString(hex);
            }
            catch
            {
                swatch.Background = Brushes.Gray;
            }
        }

        private void EnableLongBreakBox_Changed(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing to true treats the indeterminate null
            // state as unchecked.
            LongBreakOptionsGrid.IsEnabled = EnableLongBreakBox.IsChecked == true;
        }

        private void NumericOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the input handled discards it, so only text that is exactly one digit
            // reaches the numeric boxes; letters, signs and decimal points are dropped.
            e.Handled = !Regex.IsMatch(e.Text, "^[0-9]$");
        }

        private void WorkColourSwatch_Click(object sender, RoutedEventArgs e)
        {
            PickColour(WorkColourSwatch);
        }

        private void RestColourSwatch_Click(object sender, RoutedEventArgs e)
        {
            PickColour(RestColourSwatch);
        }

        /// <summary>
        /// Seeds the dialog with the swatch's current colour when it is a solid brush, and changes
        /// the swatch only if the user confirms with OK.
        /// </summary>
        private void PickColour(System.Windows.Controls.Button swatch)
        {
            using (System.Windows.Forms.ColorDialog dlg = new System.Windows.Forms.ColorDialog())
            {
                if (swatch.Background is SolidColorBrush b)
                {
                    dlg.Color = System.Drawing.Color.FromArgb(b.Color.A, b.Color.R, b.Color.G, b.Color.B);
                }

                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    System.Drawing.Color final = dlg.Color;
                    // Alpha is dropped and six hex digits are written; for example R=255, G=128,
                    // B=0 gives "#FF8000".
                    string hex = string.Format("#{0:X2}{1:X2}{2:X2}", final.R, final.G, final.B);
                    BrushConverter conv = new BrushConverter();
                    swatch.Background = (Brush)conv.ConvertFromString(hex);
                }
            }
        }

        /// <summary>
        /// Returns the parsed number only when it is an integer of at least min, and fallback
        /// otherwise; with fallback 25, "0" and "abc" both give 25, while "30" gives 30.
        /// </summary>
        private static int ParseIntOrDefault(string text, int fallback, int min = 1)
        {
            if (int.TryParse(text, out int value) && value >= min)
            {
                return value;
            }
            return fallback;
        }

        private static string BrushToHexLocal(Brush brush)
        {
            if (brush is SolidColorBrush sb)
            {
                // WPF Color.ToString gives an eight-digit #AARRGGBB string that includes alpha,
                // and the converters used on load and in the timer accept that form.
                return sb.Color.ToString();
            }
            return "#3CB043";
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            PomodoroSettings s = App._UserPreferences.Pomodoro;

            // Each numeric field falls back to its current stored value, so an empty or zero box
            // leaves that setting unchanged.
            s.WorkMinutes = ParseIntOrDefault(WorkMinutesBox.Text, s.WorkMinutes);
            s.RestMinutes = ParseIntOrDefault(RestMinutesBox.Text, s.RestMinutes);

            s.EnableLongBreak = EnableLongBreakBox.IsChecked == true;
            s.LongBreakEveryNSessions = ParseIntOrDefault(LongBreakEveryBox.Text, s.LongBreakEveryNSessions);
            s.LongBreakMinutes = ParseIntOrDefault(LongBreakMinutesBox.Text, s.LongBreakMinutes);

            s.DisplayTimeInBox = DisplayTimeBox.IsChecked == true;
            s.AutoStartNextPhase = AutoStartBox.IsChecked == true;
            s.PlaySoundOnFinish = PlaySoundBox.IsChecked == true;
            s.ShowNotificationOnFinish = ShowNotificationBox.IsChecked == true;
            s.OpenOnStartup = OpenOnStartupBox.IsChecked == true;

            s.DailySessionGoal = ParseIntOrDefault(DailyGoalBox.Text, s.DailySessionGoal);

            s.WorkColour = BrushToHexLocal(WorkColourSwatch.Background);
            s.RestColour = BrushToHexLocal(RestColourSwatch.Background);

            // Preferences are persisted before the timer refresh, so the timer redraws from values
            // that are already saved.
            App._SaveAndLoadHandler.SaveUserPreferences();

            PomodoroTimerWindow active = PomodoroTimerWindow.ActiveInstance;
            if (active != null)
            {
                // Only the window registered as ActiveInstance is refreshed; if no timer is open,
                // the saved values are read when one is next created.
                active.RefreshFromSettings();
            }

            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so this check guards it.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
