using LittleHelper.Scripts;
using LittleHelper.Services;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace LittleHelper.Prompts
{
    /// <summary>
    /// The team assignments panel of the timesheet hub: inbox, outbox, returned items and withdrawn notices.
    /// </summary>
    public partial class AssignedPanel : UserControl
    {
        private string _dbFolder = "";
        private string _myResourceId = "";

        /// <summary>Raised after the lists change, so the owner can refresh its unread badge.</summary>
        public event EventHandler Changed;

        public AssignedPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loads the lists of every team, not only the user's: someone in no team may assign to any team's
        /// member, and the badge counts across all teams. Then marks the inbox seen.
        /// </summary>
        public void Load(string dbFolder, string myResourceId)
        {
            _dbFolder = dbFolder;
            _myResourceId = myResourceId;
            var inbox = new List<TeamAssignmentRecord>();
            var outbox = new List<TeamAssignmentRecord>();
            var returned = new List<TeamAssignmentRecord>();
            var withdrawn = new List<TeamAssignmentRecord>();
            foreach (var team in TeamService.GetAllTeams(dbFolder))
            {
                inbox.AddRange(TeamService.LoadInbox(dbFolder, team.TeamId, myResourceId));
                outbox.AddRange(TeamService.LoadOutboxPending(dbFolder, team.TeamId, myResourceId));
                returned.AddRange(TeamService.LoadReturnedItems(dbFolder, team.TeamId, myResourceId));
                withdrawn.AddRange(TeamService.LoadWithdrawnNotices(dbFolder, team.TeamId, myResourceId));
                TeamService.MarkInboxSeen(dbFolder, team.TeamId, myResourceId);
            }
            Inbox_IC.ItemsSource = inbox;
            Outbox_IC.ItemsSource = outbox;
            Returned_IC.ItemsSource = returned;
            Withdrawn_IC.ItemsSource = withdrawn;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        private void Respond(object sender, AssignmentStatus response)
        {
            if ((sender as Button)?.Tag is not TeamAssignmentRecord a) return;
            TeamService.RecordResponse(_dbFolder, a, response, ResponseNotes_TB.Text.Trim(), null,
                RalreNia.TryReadProjectQaFolderPath(a.JobFolderPath, a.JobNumber));
            ResponseNotes_TB.Text = "";
            Load(_dbFolder, _myResourceId);
        }

        private void Approve_Click(object sender, RoutedEventArgs e) => Respond(sender, AssignmentStatus.Approved);
        private void Decline_Click(object sender, RoutedEventArgs e) => Respond(sender, AssignmentStatus.Declined);

        private void Withdraw_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is not TeamAssignmentRecord a) return;
            TeamService.WithdrawAssignment(_dbFolder, a.Id);
            Load(_dbFolder, _myResourceId);
        }

        private void Acknowledge_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is not TeamAssignmentRecord a) return;
            TeamService.AcknowledgeReturnedItem(_dbFolder, a.Id);
            Load(_dbFolder, _myResourceId);
        }
    }
}
