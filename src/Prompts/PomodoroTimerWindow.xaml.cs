/*
 * Runs a Pomodoro countdown in a small box window that cycles through work, rest and long-break
 * phases, using settings from App._UserPreferences.Pomodoro. BeginPhase loads a phase's duration
 * and visuals and can start a one-second DispatcherTimer. Each tick measures the time left against
 * a stored UTC end time, and PhaseFinished chooses the next phase, counts finished work sessions
 * and begins that phase. Left-clicking the box pauses or resumes it, right-clicking resets it, and
 * a drag handle moves the window and opens a menu. The newest window is published through
 * ActiveInstance so the settings dialog can refresh it, and closing the window saves its position.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LittleHelper.Scripts;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using MenuItem = System.Windows.Controls.MenuItem;

namespace LittleHelper.Prompts
{
    public partial class PomodoroTimerWindow : Window
    {
        private enum Phase
        {
            Work = 0,
            Rest = 1,
            LongBreak = 2
        }

        private Phase _currentPhase;
        /// <summary>
        /// Time left in the phase; this is the true value while the timer is stopped, but while it
        /// runs it is only a display copy of the end-time difference.
        /// </summary>
        private TimeSpan _remaining;
        /// <summary>
        /// Meaningful only while running, and recomputed from _remaining on every start so that
        /// time spent paused never counts against the phase.
        /// </summary>
        private DateTime _phaseEndTimeUtc;
        private DispatcherTimer _tickTimer;
        /// <summary>
        /// Work sessions finished since the last long break; it is held only in memory, so it
        /// starts at zero for each new window and after FullReset.
        /// </summary>
        private int _sessionsSinceLongBreak;

        /// <summary>
        /// The constructor sets this, so the most recently opened window wins; the Closing handler
        /// clears it only if it still points at the closing window.
        /// </summary>
        public static PomodoroTimerWindow ActiveInstance { get; private set; }

        public PomodoroTimerWindow()
        {
            InitializeComponent();

            ActiveInstance = this;

            LoadPosition();
            CheckDailyReset();

            _tickTimer = new DispatcherTimer(DispatcherPriority.Normal);
            _tickTimer.Interval = TimeSpan.FromSeconds(1);
            _tickTimer.Tick += TickTimer_Tick;

            // The first work phase runs at once only when AutoStartNextPhase is on; otherwise it
            // waits paused for a left click.
            BeginPhase(Phase.Work, App._UserPreferences.Pomodoro.AutoStartNextPhase);

            Closing += PomodoroTimerWindow_Closing;
        }

        private void LoadPosition()
        {
            PomodoroSettings s = App._UserPreferences.Pomodoro;
            Left = s.xlocation;
            Top = s.ylocation;
        }

        /// <summary>
        /// Compares today's date as a yyyy-MM-dd string with the stored one and zeroes the daily
        /// count when they differ; this runs only when the window is created, so a window left open
        /// past midnight keeps adding to the earlier day's count.
        /// </summary>
        private void CheckDailyReset()
        {
            PomodoroSettings s = App._UserPreferences.Pomodoro;
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            if (s.LastSessionDate != today)
            {
                s.LastSessionDate = today;
                s.SessionsCompletedToday = 0;
            }
        }

        /// <summary>
        /// Clamps each duration to at least one minute, so a stored 0 still gives a one-minute
        /// phase.
        /// </summary>
        private int GetMinutesForPhase(Phase phase)
        {
            PomodoroSettings s = App._UserPreferences.Pomodoro;
            switch (phase)
            {
                case Phase.Work: return Math.Max(1, s.WorkMinutes);
                case Phase.Rest: return Math.Max(1, s.RestMinutes);
                case Phase.LongBreak: return Math.Max(1, s.LongBreakMinutes);
            }
            return 25;
        }

        private void BeginPhase(Phase phase, bool autoStart)
        {
            _currentPhase = phase;
            _remaining = TimeSpan.FromMinutes(GetMinutesForPhase(phase));

            UpdateBoxColour();
            UpdateTimeDisplay();
            UpdateTooltip();
            ApplyPausedVisual(!autoStart);

            if (autoStart)
            {
                // The end time is fixed against the UTC clock instead of counting ticks, so late
                // or skipped ticks do not make the countdown drift.
                _phaseEndTimeUtc = DateTime.UtcNow + _remaining;
                _tickTimer.Start();
            }
            else
            {
                _tickTimer.Stop();
            }
        }

        private void TickTimer_Tick(object sender, EventArgs e)
        {
            // For example, with the end 90.4 seconds away, left is 90.4 s and the box shows 01:30.
            TimeSpan left = _phaseEndTimeUtc - DateTime.UtcNow;
            if (left <= TimeSpan.Zero)
            {
                _remaining = TimeSpan.Zero;
                UpdateTimeDisplay();
                PhaseFinished();
            }
            else
            {
                _remaining = left;
                UpdateTimeDisplay();
            }
        }

        /// <summary>Called by the settings window after the user saves, so colours / display update live.</summary>
        public void RefreshFromSettings()
        {
            UpdateBoxColour();
            // A stopped timer, whether paused or waiting to start, is reset to the full new
            // duration of the current phase, so a partial paused countdown is replaced; a running
            // timer keeps its end time.
            if (!_tickTimer.IsEnabled)
            {
                _remaining = TimeSpan.FromMinutes(GetMinutesForPhase(_currentPhase));
            }
            UpdateTimeDisplay();
            UpdateTooltip();
        }

        private void PhaseFinished()
        {
            // Stopped first so no tick arrives while the next phase is being chosen.
            _tickTimer.Stop();
            PomodoroSettings s = App._UserPreferences.Pomodoro;
            Phase finishedPhase = _currentPhase;

            // sound
            if (s.PlaySoundOnFinish)
            {
                try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
            }

            Phase nextPhase;
            if (finishedPhase == Phase.Work)
            {
                _sessionsSinceLongBreak++;
                s.SessionsCompletedToday++;
                // Saved at once, so the daily count is kept even if the window closes before the
                // next save.
                App._SaveAndLoadHandler.SaveUserPreferences();

                // With LongBreakEveryNSessions = 4, the fourth finished work session leads to a
                // long break and zeroes the counter; with long breaks off or the setting at 0,
                // every work session leads to Rest, and Rest or LongBreak always leads back to
                // Work.
                if (s.EnableLongBreak && s.LongBreakEveryNSessions > 0 && _sessionsSinceLongBreak >= s.LongBreakEveryNSessions)
                {
                    _sessionsSinceLongBreak = 0;
                    nextPhase = Phase.LongBreak;
                }
                else
                {
                    nextPhase = Phase.Rest;
                }
            }
            else
            {
                nextPhase = Phase.Work;
            }

            if (s.ShowNotificationOnFinish)
            {
                string finishedLabel = finishedPhase == Phase.Work ? "Work session" : finishedPhase == Phase.LongBreak ? "Long break" : "Break";
                // Skipped when App.main is null.
                App.main?.ShowTrayNotification("Pomodoro Timer", finishedLabel + " finished — starting " + PhaseLabel(nextPhase) + ".", System.Windows.Forms.ToolTipIcon.Info);
            }

            BeginPhase(nextPhase, s.AutoStartNextPhase);
        }

        private static string PhaseLabel(Phase phase)
        {
            switch (phase)
            {
                case Phase.Work: return "Work";
                case Phase.LongBreak: return "Long Break";
                default: return "Rest";
            }
        }

        private void UpdateBoxColour()
        {
            PomodoroSettings s = App._UserPreferences.Pomodoro;
            // LongBreak uses the rest colour; an unparseable colour string falls back to green for
            // Work and red for the other phases.
            string hex = _currentPhase == Phase.Work ? s.WorkColour : s.RestColour;
            try
            {
                PhaseBox.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            }
            catch
            {
                PhaseBox.Background = _currentPhase == Phase.Work ? new SolidColorBrush(Colors.Green) : new SolidColorBrush(Colors.Red);
            }
        }

        private void ApplyPausedVisual(bool isPaused)
        {
            PhaseBox.Opacity = isPaused ? 0.55 : 1.0;
        }

        private void UpdateTimeDisplay()
        {
            PomodoroSettings s = App._UserPreferences.Pomodoro;
            if (!s.DisplayTimeInBox)
            {
                TimeText.Text = "";
                return;
            }
            // Minutes come from TotalMinutes truncated, so a 90-minute phase shows 90:00 instead
            // of wrapping at an hour.
            TimeText.Text = string.Format("{0:00}:{1:00}", (int)_remaining.TotalMinutes, _remaining.Seconds);
        }

        private void UpdateTooltip()
        {
            PomodoroSettings s = App._UserPreferences.Pomodoro;
            ToolTipService.SetToolTip(PhaseBox,
                string.Format("{0}  •  {1}/{2} sessions today",
                    PhaseLabel(_currentPhase),
                    s.SessionsCompletedToday,
                    s.DailySessionGoal));
        }

        // ---------------- mouse interactions on the box ----------------

        private void PhaseBox_LeftClick(object sender, MouseButtonEventArgs e)
        {
            if (_tickTimer.IsEnabled)
            {
                // Captures what is left at the moment of pausing, clamped at zero in case the end
                // time passed before a tick handled it.
                _remaining = _phaseEndTimeUtc - DateTime.UtcNow;
                if (_remaining < TimeSpan.Zero) _remaining = TimeSpan.Zero;
                _tickTimer.Stop();
                ApplyPausedVisual(true);
            }
            else
            {
                // Resuming sets a fresh end time from the saved remainder; for example, 4:10 left
                // at 12:00:00 UTC gives an end of 12:04:10.
                _phaseEndTimeUtc = DateTime.UtcNow + _remaining;
                _tickTimer.Start();
                ApplyPausedVisual(false);
            }
            e.Handled = true;
        }

        private void PhaseBox_RightClick(object sender, MouseButtonEventArgs e)
        {
            // The first click of a double right-click arrives with ClickCount 1, so
            // ResetCurrentPhase runs before FullReset.
            if (e.ClickCount >= 2)
            {
                FullReset();
            }
            else
            {
                ResetCurrentPhase();
            }
            e.Handled = true;
        }

        /// <summary>
        /// Restores the full duration of the same phase and leaves it paused; the session counters
        /// are untouched.
        /// </summary>
        private void ResetCurrentPhase()
        {
            _tickTimer.Stop();
            _remaining = TimeSpan.FromMinutes(GetMinutesForPhase(_currentPhase));
            UpdateTimeDisplay();
            ApplyPausedVisual(true);
        }

        private void FullReset()
        {
            _sessionsSinceLongBreak = 0;
            // Unlike ResetCurrentPhase, this also clears the long-break counter and returns to
            // Work, starting automatically if the setting allows; the daily count is kept.
            BeginPhase(Phase.Work, App._UserPreferences.Pomodoro.AutoStartNextPhase);
        }

        // ---------------- drag handle menu ----------------

        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void DragHandle_RightClick(object sender, MouseButtonEventArgs e)
        {
            PomodoroMenu.PlacementTarget = DragHandle;
            PomodoroMenu.IsOpen = true;
            e.Handled = true;
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            PomodoroSettingsPrompt prompt = new PomodoroSettingsPrompt();
            prompt.Owner = this;
            // Blocks until the prompt closes, and setting the owner keeps the prompt above this
            // window.
            prompt.ShowDialog();
            // RefreshFromSettings is called by the prompt on save.
        }

        private void CloseMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void PomodoroTimerWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _tickTimer?.Stop();

            // persist position
            PomodoroSettings s = App._UserPreferences.Pomodoro;
            s.xlocation = (int)Left;
            s.ylocation = (int)Top;
            App._SaveAndLoadHandler.SaveUserPreferences();

            // Checked so that closing an older window does not clear a newer one that has taken
            // over ActiveInstance.
            if (ActiveInstance == this)
            {
                ActiveInstance = null;
            }
        }
    }
}
