/*
 * Drives the Teams tab against the linked company folder through TeamService. It covers the teams
 * list, a team's members with editable roles and its master statuses, and the current user's
 * mapping of local statuses 0 to 10 onto those masters. It also runs the assigned-work panel with
 * its unread badge, and a weekly resourcing sheet. Most actions stop while TeamDbFolder is null,
 * that is while no company database is open. The first load of the tab starts a one-minute timer
 * that refreshes the badge and warns when the shown resourcing week was saved after it was loaded.
 * LoadResourcing sets the sheet's fields: week, editable team, masters per team, data and dirty
 * flag. Cell edits only change the loaded data until ResourcingSave_Click writes it and reloads.
 */
using LittleHelper.Data;
using LittleHelper.Scripts;
using LittleHelper.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace LittleHelper.Prompts
{
    /// <summary>
    /// The Teams tab: teams, members, roles, master statuses and my status mappings; the assignments panel
    /// with its unread badge; the weekly resourcing sheet; and assigning a company project to a member.
    /// </summary>
    public partial class TimeSheetPrompt
    {
        /// <summary>
        /// Master statuses per team id for the shown resourcing sheet, replaced on each
        /// LoadResourcing. Cell colours look up the member's team here.
        /// </summary>
        private Dictionary<string, List<TeamMasterStatusRecord>> _resourcingMasters = new();

        /// <summary>The linked company folder once its database opens, else null.</summary>
        private string TeamDbFolder => Repo != null ? App._UserPreferences.CompanyDbFolderPath : null;
        private static string MyId => App._UserPreferences.MyResourceId;

        private void TeamsTab_Loaded(object sender, RoutedEventArgs e)
        {
            if (TeamDbFolder == null) { Teams_Status_TB.Text = "Link a company database first (Company tab)."; return; }
            // Company data is loaded on first need, when no resources are known yet.
            if (_allResources.Count == 0) LoadCompanyData();
            Teams_LB.ItemsSource = TeamService.GetAllTeams(TeamDbFolder);
            RefreshAssignedBadge();
            // The timer and the panel's Changed handler are set up once. Later loads of the tab
            // stop here, so the handler is not added twice.
            if (_teamPollTimer != null) return;
            assignedPanel.Changed += (s, a) => RefreshAssignedBadge();
            _teamPollTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _teamPollTimer.Tick += (s, a) =>
            {
                // A tick does nothing while no database is linked.
                if (TeamDbFolder == null) return;
                RefreshAssignedBadge();
                // The newer-save check runs only while the sheet is visible and a week is loaded.
                // It only warns and doesn't reload, so unsaved edits stay.
                if (ResourcingPanel.IsVisible && _resourcingWeekData != null && NewerResourcingSaveExists())
                    ResourcingWeekStatus_TB.Text = "A newer save of this week exists: change the week or team to reload.";
            };
            _teamPollTimer.Start();
        }

        private void RefreshAssignedBadge()
        {
            int unread = TeamService.GetUnreadCount(TeamDbFolder, MyId);
            txtAssignedBadgeMain.Text = unread.ToString();
            bdgAssignedMain.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void TabTeams_Checked(object sender, RoutedEventArgs e) => ShowTeamsView();
        private void TabAssigned_Checked(object sender, RoutedEventArgs e) => ShowTeamsView();
        private void TabResourcing_Checked(object sender, RoutedEventArgs e) => ShowTeamsView();

        private void ShowTeamsView()
        {
            // Returns while ResourcingPanel is not yet set, since a Checked event can fire before
            // the panels exist.
            if (ResourcingPanel == null) return;
            TeamsPanel.Visibility = TabTeams.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            assignedPanel.Visibility = TabAssigned.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            ResourcingPanel.Visibility = TabResourcing.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            // Panel visibility is switched even without a database. Only loading the assigned list
            // or the resourcing teams needs one.
            if (TeamDbFolder == null) return;
            if (TabAssigned.IsChecked == true) assignedPanel.Load(TeamDbFolder, MyId);
            if (TabResourcing.IsChecked == true) ShowResourcingTeams();
        }

        private void btnManageTeams_Click(object sender, RoutedEventArgs e)
        {
            if (TeamDbFolder == null) { MessageBox.Show("Link a company database first (Company tab).", "Teams"); return; }
            new TeamSetupWindow { Owner = this }.ShowDialog();
            Teams_LB.ItemsSource = TeamService.GetAllTeams(TeamDbFolder);
        }

        // ── Teams, members, roles, statuses ──────────────────────────────────

        private void Teams_LB_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowTeam();

        private void ShowTeam()
        {
            TeamMembers_Panel.Children.Clear();
            TeamMasterStatuses_Panel.Children.Clear();
            TeamMappings_Panel.Children.Clear();
            if (Teams_LB.SelectedItem is not TeamRecord team) return;
            string folder = TeamDbFolder;
            foreach (var m in TeamService.GetTeamMembers(folder, team.TeamId))
            {
                // The role list offers an empty choice for no role. A stored role outside the
                // three choices leaves the box with no selection.
                var role = new ComboBox { ItemsSource = new[] { "", "Member", "Leader" }, SelectedItem = m.Role, Width = 100, Margin = new Thickness(0, 0, 8, 0) };
                // The handler is attached after the initial selection, so building the row writes
                // nothing. Each change writes the role straight to the database for this row's
                // member.
                role.SelectionChanged += (s, a) => TeamService.SetMemberRole(folder, team.TeamId, m.ResourceId, (string)role.SelectedItem);
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
                row.Children.Add(role);
                row.Children.Add(new TextBlock { Text = m + (m.ResourceId == MyId ? "  (you)" : ""), VerticalAlignment = VerticalAlignment.Center });
                TeamMembers_Panel.Children.Add(row);
            }
            var masters = TeamService.GetMasterStatuses(folder, team.TeamId);
            foreach (var ms in masters)
                TeamMasterStatuses_Panel.Children.Add(new Border { Background = StatusBrush(ms), Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(0, 2, 6, 0), Child = new TextBlock { Text = ms.Label } });
            // Mapping rows are built only for members of the team, because the mappings are stored
            // per member.
            bool member = TeamService.IsMember(folder, team.TeamId, MyId);
            Teams_Status_TB.Text = member ? "" : "Join the team to map your statuses to its master statuses.";
            if (!member) return;
            // A "(none)" choice with an empty id leads the list. Saving skips it, so it never
            // becomes a mapping.
            var choices = new[] { new TeamMasterStatusRecord { Id = "", Label = "(none)" } }.Concat(masters).ToList();
            var labels = new StatusToLabelConverter();
            // Eleven rows, local statuses 0 to 10 inclusive. Each shows the converter's label for
            // its index and preselects the resolved master, or "(none)" when there is none.
            for (int i = 0; i <= 10; i++)
            {
                string mapped = TeamService.ResolveMasterStatus(folder, team.TeamId, MyId, i)?.Id;
                var pick = new ComboBox { ItemsSource = choices, Tag = i, Width = 180, SelectedItem = choices.FirstOrDefault(c => c.Id == mapped) ?? choices[0] };
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
                row.Children.Add(new TextBlock { Text = (string)labels.Convert(i, typeof(string), null, null), Width = 140, VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(pick);
                TeamMappings_Panel.Children.Add(row);
            }
        }

        private static Brush StatusBrush(TeamMasterStatusRecord ms)
        {
            // An invalid or empty colour text falls back to light grey instead of throwing.
            try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(ms.ColorHex)); }
            catch { return Brushes.LightGray; }
        }

        private void TeamSaveMappings_Click(object sender, RoutedEventArgs e)
        {
            if (Teams_LB.SelectedItem is not TeamRecord team || TeamMappings_Panel.Children.Count == 0) return;
            // Takes the first combo box of each row, uses its Tag as the local status index, and
            // keeps only real master picks for this team and user.
            var mappings = TeamMappings_Panel.Children.OfType<StackPanel>().Select(r => r.Children.OfType<ComboBox>().First())
                .Where(c => c.SelectedItem is TeamMasterStatusRecord ms && ms.Id != "")
                .Select(c => new TeamStatusMappingRecord { TeamId = team.TeamId, ResourceId = MyId, LocalStatusIndex = (int)c.Tag, MasterStatusId = ((TeamMasterStatusRecord)c.SelectedItem).Id });
            TeamService.SaveStatusMappings(TeamDbFolder, team.TeamId, MyId, mappings);
            Teams_Status_TB.Text = "Mappings saved.";
        }

        private void TeamJoin_Click(object sender, RoutedEventArgs e)
        {
            if (Teams_LB.SelectedItem is not TeamRecord team) return;
            // Joining needs the user's resource id, chosen on the Company tab.
            if (string.IsNullOrWhiteSpace(MyId)) { Teams_Status_TB.Text = "Pick who you are first (Company tab)."; return; }
            TeamService.JoinTeam(TeamDbFolder, team.TeamId, MyId);
            ShowTeam();
        }

        private void TeamLeave_Click(object sender, RoutedEventArgs e)
        {
            if (Teams_LB.SelectedItem is not TeamRecord team) return;
            TeamService.LeaveTeam(TeamDbFolder, team.TeamId, MyId);
            ShowTeam();
        }

        // ── Assigning a company project ──────────────────────────────────────

        private void AssignProjectToMember(ProjectRecord p)
        {
            string folder = TeamDbFolder;
            if (string.IsNullOrWhiteSpace(MyId)) { MessageBox.Show("Pick who you are first (Edit database → Settings).", "Assign project"); return; }
            var teams = TeamService.GetTeamsForResource(folder, MyId);
            // Someone in no team can still assign, to anyone in any team.
            bool usedFallback = teams.Count == 0;
            if (usedFallback) teams = TeamService.GetAllTeams(folder);
            // The assigner is left out of the candidates. A member of several teams appears once
            // per team.
            var candidates = teams.SelectMany(t => TeamService.GetTeamMembers(folder, t.TeamId).Where(m => m.ResourceId != MyId)
                .Select(m => new AssigneeOption { ResourceId = m.ResourceId, ResourceName = m.ToString(), ResourceEmail = m.ResourceEmail ?? "", TeamId = t.TeamId, TeamName = t.TeamName })).ToList();
            // The job folder comes from the project list by job number, and is empty when the job
            // is not listed there.
            string jobFolder = projectListInfo.FirstOrDefault(x => x.JobNumber == p.JobNumber)?.JobMainFolderPath ?? "";
            var win = new AssignProjectWindow(p, candidates, jobFolder, usedFallback, new TeamRepository(folder), MyId, MyResourceName) { Owner = this };
            win.ShowDialog();
            // The badge is refreshed only when the window reports an assignment.
            if (win.Assigned) RefreshAssignedBadge();
        }

        /// <summary>This week's resourcing cells for a job, as a line of text.</summary>
        private string JobResourcingSummary(string jobNumber)
        {
            // Resource ids must be unique for ToDictionary.
            var names = _allResources.ToDictionary(r => r.Id, r => r.Name);
            string[] days = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
            // Cells are grouped by row key, and a key that is not a known resource id shows
            // "Awaiting allocation". Day names are listed once per row. Example: day indexes 0 and
            // 2 for a resource, and 0 for an unknown key, give "Name: Mon, Wed; Awaiting
            // allocation: Mon".
            var lines = TeamService.GetResourcingForJob(TeamDbFolder, jobNumber, DateTime.Today)
                .GroupBy(c => c.RowKey)
                .Select(g => $"{(names.TryGetValue(g.Key, out var n) ? n : "Awaiting allocation")}: {string.Join(", ", g.Select(c => days[c.DayIndex]).Distinct())}")
                .ToList();
            return lines.Count == 0 ? "Not resourced this week." : "Resourced this week: " + string.Join("; ", lines);
        }

        // ── Weekly resourcing sheet ──────────────────────────────────────────

        private void ShowResourcingTeams()
        {
            // Set to today only on first show, then kept while browsing. The heading uses the
            // WeekStart of the loaded data, not this field.
            if (_resourcingWeekStart == default) _resourcingWeekStart = DateTime.Today;
            var teams = TeamService.GetTeamsForResource(TeamDbFolder, MyId);
            if (teams.Count == 0) teams = TeamService.GetAllTeams(TeamDbFolder);
            // "All my teams" leads the list and gives a read-only combined sheet. Setting the
            // index loads the sheet through the SelectionChanged handler.
            cmbResourcingTeam.ItemsSource = new object[] { "All my teams" }.Concat(teams).ToList();
            cmbResourcingTeam.SelectedIndex = 0;
        }

        private void cmbResourcingTeam_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, as while the items are replaced, loads nothing.
            if (cmbResourcingTeam.SelectedItem != null) LoadResourcing();
        }

        /// <summary>
        /// Moves the week by seven days and reloads. The reload offers to save pending edits first.
        /// </summary>
        private void ResourcingPrevWeek_Click(object sender, RoutedEventArgs e) { _resourcingWeekStart = _resourcingWeekStart.AddDays(-7); LoadResourcing(); }
        private void ResourcingNextWeek_Click(object sender, RoutedEventArgs e) { _resourcingWeekStart = _resourcingWeekStart.AddDays(7); LoadResourcing(); }
        private void ResourcingToday_Click(object sender, RoutedEventArgs e) { _resourcingWeekStart = DateTime.Today; LoadResourcing(); }

        /// <summary>
        /// The single editable team, or every team in the combo box on the combined sheet. OfType
        /// skips the "All my teams" string.
        /// </summary>
        private List<TeamRecord> ResourcingTeams =>
            _editableResourcingTeam != null ? new List<TeamRecord> { _editableResourcingTeam } : cmbResourcingTeam.Items.OfType<TeamRecord>().ToList();

        private void LoadResourcing()
        {
            // Before switching, unsaved edits of an editable sheet may be saved, and answering No
            // drops them. The save goes to the team and data still loaded, because these fields
            // are replaced below.
            if (_resourcingIsDirty && _editableResourcingTeam != null
                && MessageBox.Show("Save your changes to this week first?", "Resourcing", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                TeamService.SaveResourcingWeek(TeamDbFolder, _editableResourcingTeam.TeamId, _resourcingWeekData);
            _editableResourcingTeam = cmbResourcingTeam.SelectedItem as TeamRecord;
            var ids = ResourcingTeams.Select(t => t.TeamId).ToList();
            // A picked team loads its own week. "All my teams" loads the combined week of every
            // listed team.
            _resourcingWeekData = _editableResourcingTeam != null
                ? TeamService.LoadResourcingWeek(TeamDbFolder, _editableResourcingTeam.TeamId, _resourcingWeekStart)
                : TeamService.LoadResourcingWeekForTeams(TeamDbFolder, ids, _resourcingWeekStart);
            _resourcingMasters = TeamService.GetMasterStatusesForTeams(TeamDbFolder, ids);
            // The week start and the dirty flag are reset together with the data, so the stamp
            // check and the save prompt refer to this load.
            _loadedResourcingWeek = _resourcingWeekData.WeekStart;
            _resourcingIsDirty = false;
            // Shows the seven-day range from the loaded start to six days later, with the year
            // only on the end date.
            ResourcingWeekDisplay_TB.Text = $"{_loadedResourcingWeek:d MMM} – {_loadedResourcingWeek.AddDays(6):d MMM yyyy}";
            ResourcingTeamHeader_TB.Text = _editableResourcingTeam?.TeamName ?? "All my teams";
            // The combined sheet is read-only: its banner shows and Save is disabled.
            ResourcingReadOnly_TB.Visibility = _editableResourcingTeam == null ? Visibility.Visible : Visibility.Collapsed;
            SaveResourcing_Btn.IsEnabled = _editableResourcingTeam != null;
            ResourcingWeekStatus_TB.Text = "";
            RenderResourcing();
        }

        private void RenderResourcing()
        {
            ResourcingMembersPanel.Children.Clear();
            foreach (var m in _resourcingWeekData.Members)
            {
                var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
                for (int d = 0; d < 7; d++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
                // The general row has no person, so it is shown as "Awaiting allocation" without a
                // role.
                string name = m.ResourceId == "__general__" ? "Awaiting allocation" : $"{m.DisplayName}  {m.Role}";
                // On the combined sheet each name is prefixed with its team.
                grid.Children.Add(new TextBlock { Text = _editableResourcingTeam == null ? $"{m.TeamName}: {name}" : name, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                // A team with no loaded masters leaves masters null, so its cells keep the default
                // button background.
                _resourcingMasters.TryGetValue(m.TeamId, out var masters);
                // One grid row per block, each with seven day buttons in columns 1 to 7 after the
                // name column.
                for (int b = 0; b < m.Blocks.Length; b++)
                {
                    grid.RowDefinitions.Add(new RowDefinition());
                    for (int d = 0; d < 7; d++)
                    {
                        var cell = m.Blocks[b][d];
                        var ms = masters?.FirstOrDefault(x => x.Id == cell.MasterStatusId);
                        // Cells can be clicked only on an editable sheet. The tooltip shows the
                        // cell's job number.
                        var btn = new Button { Content = cell.Label, Height = 22, Margin = new Thickness(1), IsEnabled = _editableResourcingTeam != null, ToolTip = cell.JobNumber };
                        if (ms != null) btn.Background = StatusBrush(ms);
                        // Copies the loop counters so each button edits its own cell, not the
                        // counters' final values.
                        int row = b, day = d;
                        btn.Click += (s, a) => EditResourcingCell(m, row, day, masters);
                        Grid.SetRow(btn, b);
                        Grid.SetColumn(btn, d + 1);
                        grid.Children.Add(btn);
                    }
                }
                ResourcingMembersPanel.Children.Add(grid);
            }
        }

        private void EditResourcingCell(MemberResourcingData m, int block, int day, List<TeamMasterStatusRecord> masters)
        {
            // Uses the current user's mappings for the member's team, whoever the member is.
            var mappings = TeamService.GetStatusMappings(TeamDbFolder, m.TeamId, MyId);
            var prompt = new ResourcingAssignPrompt(projectListInfo, mappings, masters, 1) { Owner = this };
            if (prompt.ShowDialog() != true) return;
            // Clear stores an empty cell. Otherwise the cell gets the picked label, job, preset
            // flag and master id, with an empty id when no master was chosen.
            m.Blocks[block][day] = prompt.ShouldClear ? new ResourcingCell() : new ResourcingCell
            {
                Label = prompt.SelectedLabel,
                JobNumber = prompt.SelectedJobNumber,
                IsPreset = prompt.IsPreset,
                MasterStatusId = prompt.SelectedMasterStatus?.Id ?? ""
            };
            // The edit stays in memory. The flag makes a later switch of week or team offer to
            // save it.
            _resourcingIsDirty = true;
            ResourcingWeekStatus_TB.Text = "Unsaved changes";
            RenderResourcing();
        }

        /// <summary>True when a team of the sheet was saved after the shown week was loaded.</summary>
        private bool NewerResourcingSaveExists() =>
            TeamService.GetResourcingWeekStamps(TeamDbFolder, ResourcingTeams.Select(t => t.TeamId), _loadedResourcingWeek).Values
                .Any(s => DateTime.TryParse(s, out var t) && t.ToUniversalTime() > _resourcingWeekData.LastModifiedUtc.ToUniversalTime());

        private void ResourcingSave_Click(object sender, RoutedEventArgs e)
        {
            if (_editableResourcingTeam == null || _resourcingWeekData == null) return;
            // Asks before overwriting a later save by someone else. Answering No keeps the local
            // edits unsaved.
            if (NewerResourcingSaveExists() && MessageBox.Show("Someone saved this week after you loaded it. Overwrite their save?",
                    "Resourcing", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            TeamService.SaveResourcingWeek(TeamDbFolder, _editableResourcingTeam.TeamId, _resourcingWeekData);
            _resourcingIsDirty = false;
            // Reloads so the data and stamp match what was just written, with no save prompt since
            // the flag is cleared. "Saved." is set afterwards because loading clears the status
            // text.
            LoadResourcing();
            ResourcingWeekStatus_TB.Text = "Saved.";
        }
    }
}
