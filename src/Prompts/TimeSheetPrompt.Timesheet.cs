/*
 * Shows one week of job lines, loading them from the local timesheet repository and writing the
 * whole week back after every change: an added line, edited hours or a stopped timer. The week is
 * keyed by its start date. Each loaded or added entry is wired to its own Start and Stop buttons
 * and tick timer, while the window-wide currentlyTiming flag lets only one line be timed at a
 * time. Running timers are stopped before any reload, restore or sync, so their time is saved
 * before the rows are replaced. Publish, backup, restore and sync act on the same repository, and
 * the Projects tab supplies the jobs the week's lines are picked from.
 */
using LittleHelper.Data;
using LittleHelper.Scripts;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LittleHelper.Prompts
{
    public partial class TimeSheetPrompt
    {
        // ── Timesheet tab: the shown week, read from and saved to Timesheet.db ──
        private readonly ObservableCollection<TimeSheetEntry> _weekEntries = new ObservableCollection<TimeSheetEntry>();
        /// <summary>
        /// Invariant culture keeps the digits and separators fixed under any locale, so the key
        /// matches the ParseExact in WeekList_Click and the keys already saved.
        /// </summary>
        private string WeekIso => _currentWeekStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        private void TimesheetTab_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded comes again each time the tab is shown; the week is loaded once.
            if (_localTsRepo != null) return;
            // The repository is built once from the entries save location; its null state is what
            // marks the first Loaded.
            timesheetFilePath = App.entriesSaveLocation;
            _localTsRepo = new LocalTimesheetRepository(timesheetFilePath);
            // The list binds once to the observable collection, so later Clear and Add calls
            // update it without resetting ItemsSource.
            TimesheetListView.ItemsSource = _weekEntries;
            LoadTimesheetWeek(new TimesheetViewModel().CurrentWeekStart);
        }

        private void LoadTimesheetWeek(DateTime weekStart)
        {
            // This must run before _currentWeekStart changes: StopTiming saves through WeekIso, so
            // a running timer's time lands in the week it was started in, not the week being
            // opened.
            StopTimers();
            _currentWeekStart = weekStart;
            // A throwaway view model is used only to format the heading for the given start date.
            WeekDisplay_TB.Text = new TimesheetViewModel { CurrentWeekStart = weekStart }.WeekDisplayText;
            // The rows are rebuilt from the stored records, with hours converted to float. Each
            // row is wired so its buttons and timer work.
            _weekEntries.Clear();
            foreach (var r in _localTsRepo.GetEntriesForWeek(WeekIso))
                _weekEntries.Add(WireEntry(new TimeSheetEntry
                {
                    EntryID = r.EntryID, JobNumber = r.JobNumber, JobDescription = r.JobDescription, PhaseId = r.PhaseId,
                    PhaseName = r.PhaseName, WeekStartDate = weekStart, Mon_Time = (float)r.Mon, Tue_Time = (float)r.Tue,
                    Wed_Time = (float)r.Wed, Thu_Time = (float)r.Thu, Fri_Time = (float)r.Fri, Sat_Time = (float)r.Sat,
                    Sun_Time = (float)r.Sun, TotalTime = (float)r.TotalTime
                }));
            RefreshTimesheetSummary();
        }

        private void SaveTimesheetWeek()
        {
            string now = DateTime.UtcNow.ToString("o");
            // The whole week is written in one call. Null job numbers and descriptions are stored
            // as empty strings, and every record gets the same UTC round-trip "o" timestamp.
            _localTsRepo.SaveEntriesForWeek(WeekIso, _weekEntries.Select(x => new LocalTimesheetRecord
            {
                EntryID = x.EntryID, JobNumber = x.JobNumber ?? "", JobDescription = x.JobDescription ?? "", WeekStart = WeekIso,
                PhaseId = x.PhaseId, PhaseName = x.PhaseName, Mon = x.Mon_Time, Tue = x.Tue_Time, Wed = x.Wed_Time,
                Thu = x.Thu_Time, Fri = x.Fri_Time, Sat = x.Sat_Time, Sun = x.Sun_Time, TotalTime = x.TotalTime, LastSaved = now
            }).ToList());
            // This refresh lets the totals and the Draft/Published status follow the save.
            RefreshTimesheetSummary();
        }

        /// <summary>Day and week totals, the free-limit banner and the week's draft/published state.</summary>
        private void RefreshTimesheetSummary()
        {
            // "0.##" drops trailing zeros: 8 shows "8", 7.5 shows "7.5" and 2.333 shows "2.33". No
            // culture is passed, so the decimal separator follows the user's locale.
            Mon_Total_TB.Text = _weekEntries.Sum(x => x.Mon_Time).ToString("0.##");
            Tue_Total_TB.Text = _weekEntries.Sum(x => x.Tue_Time).ToString("0.##");
            Wed_Total_TB.Text = _weekEntries.Sum(x => x.Wed_Time).ToString("0.##");
            Thu_Total_TB.Text = _weekEntries.Sum(x => x.Thu_Time).ToString("0.##");
            Fri_Total_TB.Text = _weekEntries.Sum(x => x.Fri_Time).ToString("0.##");
            Sat_Total_TB.Text = _weekEntries.Sum(x => x.Sat_Time).ToString("0.##");
            Sun_Total_TB.Text = _weekEntries.Sum(x => x.Sun_Time).ToString("0.##");
            Week_Total_TB.Text = _weekEntries.Sum(x => x.TotalTime).ToString("0.##");
            // The banner shows when the gate would refuse one more line at the current count.
            Timesheet_FreeLimitBanner.Visibility = FeatureGate.CanAddTimesheetEntry(_weekEntries.Count) ? Visibility.Collapsed : Visibility.Visible;
            // The status is read from the saved records because the published flag exists only
            // there. No records gives a blank status, and one unpublished record makes the week
            // Draft.
            var saved = _localTsRepo.GetEntriesForWeek(WeekIso);
            WeekStatus_TB.Text = saved.Count == 0 ? "" : saved.All(r => r.IsPublished == 1) ? "Published" : "Draft";
        }

        /// <summary>
        /// Stepping seven days from the shown start keeps each week aligned to the same weekday.
        /// </summary>
        private void PrevWeek_Click(object sender, RoutedEventArgs e) => LoadTimesheetWeek(_currentWeekStart.AddDays(-7));

        private void NextWeek_Click(object sender, RoutedEventArgs e) => LoadTimesheetWeek(_currentWeekStart.AddDays(7));

        private void Today_Click(object sender, RoutedEventArgs e) => LoadTimesheetWeek(new TimesheetViewModel().CurrentWeekStart);

        /// <summary>
        /// The menu lists the weeks the repository holds. Each key is parsed back with WeekIso's
        /// format, and ParseExact throws a FormatException for a key in any other shape. Each item
        /// captures its own date.
        /// </summary>
        private void WeekList_Click(object sender, RoutedEventArgs e) =>
            ShowPickMenu((Button)sender, _localTsRepo.GetAvailableWeeks().Select(w => DateTime.ParseExact(w, "yyyy-MM-dd", CultureInfo.InvariantCulture))
                .Select(d => (new TimesheetViewModel { CurrentWeekStart = d }.WeekDisplayText, (Action)(() => LoadTimesheetWeek(d)))));

        private void AddLine_Btn_Click(object sender, RoutedEventArgs e)
        {
            // The plan limit is checked before the project list, so a user at the limit sees the
            // upgrade prompt even with no projects.
            if (!FeatureGate.CanAddTimesheetEntry(_weekEntries.Count))
            {
                FeatureGate.ShowUpgradePrompt($"More than {FeatureGate.FreeTimesheetEntriesPerWeek} job lines a week");
                return;
            }
            if (projectListInfo.Count == 0) { MessageBox.Show("Add the job to the Projects tab first.", "Add job line"); return; }
            // Picking a project adds a line with no hours and saves at once, so the line persists
            // before any hours are typed. The same project can be picked more than once.
            ShowPickMenu((Button)sender, projectListInfo.Select(p => ($"{p.JobNumber}  {p.JobDescription}", (Action)(() =>
            {
                _weekEntries.Add(WireEntry(new TimeSheetEntry { JobNumber = p.JobNumber, JobDescription = p.JobDescription, WeekStartDate = _currentWeekStart }));
                SaveTimesheetWeek();
            }))));
        }

        private static void ShowPickMenu(Button target, IEnumerable<(string Label, Action Pick)> items)
        {
            var menu = new ContextMenu { PlacementTarget = target };
            foreach (var (label, pick) in items)
            {
                // A TextBlock header shows the label literally. A plain string header would have
                // its first underscore taken as an access key and hidden.
                var item = new MenuItem { Header = new TextBlock { Text = label } };
                item.Click += (s, a) => pick();
                menu.Items.Add(item);
            }
            // Opening the menu at once leaves it placed by its PlacementTarget.
            menu.IsOpen = true;
        }

        private void TimesheetHours_LostFocus(object sender, RoutedEventArgs e)
        {
            // The hours boxes bind with an explicit trigger, so the week is saved only when a box was edited.
            var box = (TextBox)sender;
            var binding = box.GetBindingExpression(TextBox.TextProperty);
            // Nothing is saved when there is no binding, when the text is unedited, or when the
            // box is not in an entry row.
            if (binding == null || !binding.IsDirty || box.DataContext is not TimeSheetEntry entry) return;
            binding.UpdateSource();
            // The row total is recomputed before the refresh, so the total cell shows the new sum.
            entry.UpdateTimeSheetRowTotal();
            // ContainerFromElement finds the list item holding the box, and RefreshRow re-reads
            // every binding inside it.
            RefreshRow(TimesheetListView.ContainerFromElement(box));
            SaveTimesheetWeek();
        }

        /// <summary>Re-reads one row's bound texts: TimeSheetEntry raises no change notifications.</summary>
        private static void RefreshRow(DependencyObject d)
        {
            // A null container, such as a row not generated by the list, ends the walk. Otherwise
            // the method descends the whole visual subtree.
            if (d == null) return;
            (d as TextBlock)?.GetBindingExpression(TextBlock.TextProperty)?.UpdateTarget();
            (d as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++) RefreshRow(VisualTreeHelper.GetChild(d, i));
        }

        // ── Per-row timer: one line timed at a time ─────────────────────────
        private TimeSheetEntry WireEntry(TimeSheetEntry entry)
        {
            // The buttons belong to the entry itself and only get their labels and handlers here.
            entry.StartButton.Content = "Start";
            entry.StopButton.Content = "Stop";
            entry.StartButton.Click += (s, a) => StartTiming(entry);
            entry.StopButton.Click += (s, a) => StopTiming(entry);
            entry.Timer.Tick += entry.Timer_Tick;
            // The container is looked up on every tick, so a row without a generated container is
            // skipped quietly.
            entry.Timer.Tick += (s, a) => RefreshRow(TimesheetListView.ItemContainerGenerator.ContainerFromItem(entry));
            return entry;
        }

        private void StartTiming(TimeSheetEntry entry)
        {
            // currentlyTiming is one flag for the whole window, so Start on any second line is
            // refused.
            if (currentlyTiming) { MessageBox.Show("Another line is being timed; stop it first.", "Timesheet"); return; }
            currentlyTiming = entry.IsTiming = true;
            entry.StartTime = DateTime.Now;
            entry.StartButton.IsEnabled = false;
            entry.StopButton.IsEnabled = true;
            entry.Timer.Start();
        }

        private void StopTiming(TimeSheetEntry entry)
        {
            entry.Timer.Stop();
            currentlyTiming = entry.IsTiming = false;
            entry.StartButton.IsEnabled = true;
            entry.StopButton.IsEnabled = false;
            // Rounding works out as follows: 22 minutes gives 1.47 quarters, rounded to 1, so 15
            // minutes; 23 minutes gives 1.53, so 30. Math.Round rounds halves to even, so 7.5
            // minutes credits 0 and 22.5 minutes credits 30.
            entry.ElapsedTimeDisplay = "";
            // The time run is credited to today, rounded to the nearest quarter hour.
            entry.UpdateElapsedTime(TimeSpan.FromMinutes(Math.Round((DateTime.Now - entry.StartTime).TotalMinutes / 15) * 15));
            entry.UpdateTimeSheetRowTotal();
            RefreshRow(TimesheetListView.ItemContainerGenerator.ContainerFromItem(entry));
            SaveTimesheetWeek();
        }

        private void StopTimers()
        {
            // The timing lines are copied to a list first, so StopTiming's changes to IsTiming do
            // not alter the sequence being walked.
            foreach (var entry in _weekEntries.Where(x => x.IsTiming).ToList()) StopTiming(entry);
        }

        // ── Publish, back up, restore, sync ─────────────────────────────────
        private void PublishWeek_Click(object sender, RoutedEventArgs e)
        {
            string resourceId = App._UserPreferences.MyResourceId;
            try
            {
                // Publishing needs both a linked company repository and a chosen resource id.
                if (Repo == null || string.IsNullOrWhiteSpace(resourceId))
                {
                    MessageBox.Show("Link a company database and choose your resource in the Company tab first.", "Publish week");
                    return;
                }
                // The summary refresh reads the published flags back, so the status becomes
                // Published.
                _localTsRepo.PublishWeek(WeekIso, Repo, resourceId);
                RefreshTimesheetSummary();
            }
            catch (Exception ex) { MessageBox.Show("Could not publish the week:\n" + ex.Message, "Publish week"); }
        }

        private void Backup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each backup overwrites the previous one at the same suffixed path, so only one
                // backup is kept.
                File.Copy(_localTsRepo.DbPath, _localTsRepo.DbPath + MANUAL_BACKUP_SUFFIX, overwrite: true);
                MessageBox.Show("Timesheet backed up to:\n" + _localTsRepo.DbPath + MANUAL_BACKUP_SUFFIX, "Back up");
            }
            catch (Exception ex) { MessageBox.Show("Backup failed:\n" + ex.Message, "Back up"); }
        }

        private void Restore_BTN_Click(object sender, RoutedEventArgs e)
        {
            string backup = _localTsRepo.DbPath + MANUAL_BACKUP_SUFFIX;
            if (!File.Exists(backup)) { MessageBox.Show("No backup found:\n" + backup, "Restore"); return; }
            if (MessageBox.Show("Replace the timesheet with the backup?", "Restore", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // Timers are stopped first so none can later save the old in-memory rows over the
            // restored file. The time they save now is then replaced by the copy.
            StopTimers();
            File.Copy(backup, _localTsRepo.DbPath, overwrite: true);
            // Reloading shows the restored file's rows for the same week.
            LoadTimesheetWeek(_currentWeekStart);
        }

        /// <summary>"Sync with...": merges Timesheet.db with another copy the user picks; the newer save of an entry wins.</summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The filter admits only files named Timesheet.db. The repository is then built from
            // that file's folder.
            var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Pick the other Timesheet.db", Filter = "Timesheet.db|Timesheet.db" };
            if (dlg.ShowDialog(this) != true) return;
            StopTimers();
            try { _localTsRepo.SyncWith(new LocalTimesheetRepository(Path.GetDirectoryName(dlg.FileName))); }
            catch (Exception ex) { MessageBox.Show("Sync failed:\n" + ex.Message, "Sync"); }
            // The reload also runs after a failed sync, so the view shows whatever the file now
            // holds.
            LoadTimesheetWeek(_currentWeekStart);
        }

        // ── Projects tab: the user's project list ───────────────────────────
        private void ProjectsTab_Loaded(object sender, RoutedEventArgs e)
        {
            JobList_ListView.ItemsSource = projectListInfo;
            // The banner mirrors the project limit at the current count.
            Project_FreeLimitBanner.Visibility = FeatureGate.CanAddProject(projectListInfo.Count) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ProjectsAddLine_Btn_Click(object sender, RoutedEventArgs e)
        {
            if (!FeatureGate.CanAddProject(projectListInfo.Count))
            {
                Project_FreeLimitBanner.Visibility = Visibility.Visible;
                FeatureGate.ShowUpgradePrompt($"More than {FeatureGate.FreeProjectEntries} projects");
                return;
            }
            var win = new AddProjectLineWindow { Owner = this };
            if (win.ShowDialog() != true) return;
            // The project is added in memory only; it is written when Save is pressed.
            projectListInfo.Add(new ProjectListInfo { JobNumber = win.JobNumber, JobDescription = win.JobDescription, JobMainFolderPath = win.JobMainFolderPath });
            // Calling Loaded again refreshes the banner for the new count.
            ProjectsTab_Loaded(sender, e);
        }

        private void SaveProject_BTN_Click(object sender, RoutedEventArgs e) =>
            App._SaveAndLoadHandler.SaveUserEntries(App.entriesSaveLocation);
    }
}
