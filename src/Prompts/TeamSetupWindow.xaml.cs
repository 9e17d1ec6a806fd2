/*
 * Manages teams in a dialog. The list box binds to an observable collection of rows, and
 * ReloadTeams rebuilds those rows from a TeamRepository opened on the company database folder set
 * in user preferences. Add and edit open AddEditTeamWindow as an owned modal dialog and reload
 * only when it returns true. Remove asks for confirmation, deletes through the repository and then
 * reloads. Every outcome, including load and delete failures, is reported in the status text
 * instead of being thrown.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using LittleHelper.Data;
using LittleHelper.Scripts;

namespace LittleHelper.Prompts
{
    /// <summary>
    /// Team Setup dialog — lists existing Teams, lets the user add, edit and remove them.
    /// </summary>
    public partial class TeamSetupWindow : Window
    {
        /// <summary>
        /// This is read on every use, so a folder changed while the dialog is open takes effect on
        /// the next reload. Missing preferences give an empty string, which ReloadTeams treats as
        /// "not set".
        /// </summary>
        private static string DbFolder => App._UserPreferences?.CompanyDbFolderPath ?? "";
        private readonly ObservableCollection<TeamListItem> _teams = new ObservableCollection<TeamListItem>();

        public TeamSetupWindow()
        {
            InitializeComponent();
            // Bound once. ReloadTeams clears and refills this same collection, so the list updates
            // without rebinding.
            lstTeams.ItemsSource = _teams;
            ReloadTeams();
        }

        private void ReloadTeams()
        {
            // Cleared before the folder check, so an unset folder shows an empty list rather than
            // stale rows.
            _teams.Clear();
            var folder = DbFolder;
            if (string.IsNullOrWhiteSpace(folder))
            {
                txtStatus.Text = "Set the company database folder first (Company tab).";
                return;
            }
            try
            {
                var repo = new TeamRepository(folder);
                var teams = repo.GetAllTeams();
                foreach (var team in teams)
                {
                    // Member counts come from a separate repository query for each team.
                    var memberCount = repo.GetTeamMembers(team.TeamId).Count();
                    _teams.Add(new TeamListItem { Team = team, MemberCount = memberCount });
                }
                // With no teams a hint is shown; otherwise the count is shown, for example "3
                // team(s)."
                txtStatus.Text = _teams.Count == 0 ? "No teams yet — create one to get started." : $"{_teams.Count} team(s).";
            }
            catch (Exception ex)
            {
                txtStatus.Text = "Could not load teams: " + ex.Message;
            }
        }

        private void btnAddTeam_Click(object sender, RoutedEventArgs e)
        {
            var window = new AddEditTeamWindow(null) { Owner = this };
            if (window.ShowDialog() == true)
            {
                ReloadTeams();
                // Set after ReloadTeams because the reload writes its own count message, and this
                // confirmation must replace it.
                txtStatus.Text = "Team created.";
            }
        }

        private void btnEditTeam_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button carries its TeamListItem in Tag. A click without one, or a row
            // without a team, is ignored.
            if ((sender as System.Windows.Controls.Button)?.Tag is not TeamListItem item || item.Team == null) return;
            var window = new AddEditTeamWindow(item.Team) { Owner = this };
            if (window.ShowDialog() == true)
            {
                ReloadTeams();
                txtStatus.Text = "Team updated.";
            }
        }

        private void btnRemoveTeam_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as System.Windows.Controls.Button)?.Tag is not TeamListItem item || item.Team == null) return;
            var confirm = MessageBox.Show(this,
                $"Delete \"{item.TeamName}\"?\n\nThis permanently removes the team, its members, master statuses, and all resourcing/assignment data for it. This cannot be undone.",
                "Delete Team", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Anything other than Yes, including closing the message box, cancels the delete.
            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                var repo = new TeamRepository(DbFolder);
                repo.DeleteTeam(item.Team.TeamId);
                ReloadTeams();
                txtStatus.Text = "Team deleted.";
            }
            catch (Exception ex)
            {
                // On failure the list is not reloaded, so it keeps the rows it showed before the
                // attempt.
                txtStatus.Text = "Could not delete team: " + ex.Message;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // The Close button always reports true to whoever called ShowDialog.
            DialogResult = true;
            Close();
        }

        /// <summary>Row wrapper pairing a team with its live member count for display.</summary>
        public class TeamListItem
        {
            public TeamRecord? Team { get; set; }
            public int MemberCount { get; set; }
            public string TeamName => Team?.TeamName ?? "(unnamed team)";
            /// <summary>
            /// For example, 1 gives "1 member", while 0 and 3 give "0 members" and "3 members".
            /// </summary>
            public string MemberSummary => MemberCount == 1 ? "1 member" : $"{MemberCount} members";
        }
    }
}
