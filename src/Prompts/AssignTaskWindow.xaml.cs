/*
 * Lets the current user send a task assignment, with optional file or folder links, to another
 * member of one of their teams, or in gate-submission mode to a Phase Gate's fixed reviewer. The
 * constructor reads the database folder and the user's resource id from App._UserPreferences and
 * then takes one of three setups. A missing setting stops with a message. A gate hides the pickers
 * and resolves the reviewer. Otherwise task-type tags and the user's teams are loaded, and
 * selecting a team fills the recipient list. Links collect in _links, which both the list control
 * and the email body read. btnSend_Click validates the input, builds a TeamAssignmentRecord and
 * passes it with a copy of the links to TeamService.SendAssignment, and only then optionally
 * prepares the review email.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using LittleHelper.Data;
using LittleHelper.Scripts;
using LittleHelper.Services;

namespace LittleHelper.Prompts
{
    public partial class AssignTaskWindow : Window
    {
        private readonly ProjectListInfo _project;
        private readonly string _dbFolder;
        private readonly string _myResourceId;
        // Gate-submission mode: assigns to a Phase Gate's reviewer team, locked, instead of a normal team picker.
        private readonly ForecastGate? _gate;
        /// <summary>
        /// Filled only in gate mode when both settings are present. btnSend_Click treats a null
        /// value as missing setup.
        /// </summary>
        private TeamMemberRecord? _gateReviewer;
        /// <summary>
        /// Shared by the link list display, SendAssignment and the email's Attachments / Links row,
        /// so links added or removed before sending show up in all three.
        /// </summary>
        private readonly ObservableCollection<AssignmentLinkRecord> _links = new();

        /// <summary>
        /// Empty when the project has no main folder path. In that case Directory.Exists is false
        /// and the browse dialogs open at their default location.
        /// </summary>
        private string ProjectFolder => _project?.JobMainFolderPath ?? "";

        public AssignTaskWindow(ProjectListInfo project) : this(project, null) { }

        public AssignTaskWindow(ProjectListInfo project, ForecastGate? gate)
        {
            InitializeComponent();
            _project = project ?? throw new ArgumentNullException(nameof(project));
            _gate = gate;
            _dbFolder     = App._UserPreferences?.CompanyDbFolderPath ?? "";
            _myResourceId = App._UserPreferences?.MyResourceId        ?? "";

            txtJobNumber.Text      = project.JobNumber;
            txtJobDescription.Text = project.JobDescription;

            // Every later database call needs both settings, so without them nothing is loaded and
            // only the link list is bound.
            if (string.IsNullOrWhiteSpace(_dbFolder) || string.IsNullOrWhiteSpace(_myResourceId))
            {
                txtStatus.Text = "You need to set up the company database and identify yourself (\"Who are you?\") before assigning tasks.";
                lstLinks.ItemsSource = _links;
                return;
            }

            // Gate-submission mode: locked to the gate's Reviewer Team / Reviewer, scope from gate label.
            if (_gate != null)
            {
                Title = "Submit for Review";
                pnlTeamPicker.Visibility     = Visibility.Collapsed;
                pnlRecipientPicker.Visibility = Visibility.Collapsed;
                pnlTaskTypePicker.Visibility  = Visibility.Collapsed;
                pnlGateReviewer.Visibility    = Visibility.Visible;
                txtGateReviewer.Text = $"To: {_gate.ReviewerName}" + (string.IsNullOrWhiteSpace(_gate.Notes) ? "" : $"  •  {_gate.Notes}");
                txtScope.Text = _gate.Label;
                try
                {
                    var team = TeamService.GetTeamMembers(_dbFolder, _gate.ReviewerTeamId);
                    // The reviewer is looked up by id, ignoring case, in the gate's reviewer team.
                    // If the reviewer is absent, or the lookup throws, a record is built from the
                    // gate's reviewer id and name alone, with no ResourceEmail set here, so the
                    // review email's to list depends on that property's default.
                    _gateReviewer = team?.FirstOrDefault(m => m.ResourceId.Equals(_gate.ReviewerResourceId, StringComparison.OrdinalIgnoreCase))
                        ?? new TeamMemberRecord { ResourceId = _gate.ReviewerResourceId, ResourceName = _gate.ReviewerName };
                }
                catch { _gateReviewer = new TeamMemberRecord { ResourceId = _gate.ReviewerResourceId, ResourceName = _gate.ReviewerName }; }
                lstLinks.ItemsSource = _links;
                return;
            }

            // Load TaskType tags
            try
            {
                // Tag loading failures are ignored. No task type is then selected, and the record
                // gets empty TaskTypeId and TaskTypeLabel.
                var tagTable = new LittleHelper.Data.CompanyRepository(_dbFolder).GetTags("TaskType");
                cmbTaskType.ItemsSource = tagTable;
                if (tagTable.Count > 0)
                    cmbTaskType.SelectedIndex = 0;
            }
            catch { }

            try
            {
                var myTeams = TeamService.GetTeamsForResource(_dbFolder, _myResourceId);
                if (myTeams == null || myTeams.Count == 0)
                {
                    txtStatus.Text = "You're not a member of any team yet.";
                }
                else
                {
                    cmbTeam.ItemsSource = myTeams;
                    // Setting the index raises SelectionChanged, which runs RefreshRecipients for
                    // the first team.
                    cmbTeam.SelectedIndex = 0;
                    // SelectionChanged will refresh recipients.
                }
            }
            catch (Exception ex) { txtStatus.Text = $"Could not load teams: {ex.Message}"; }

            lstLinks.ItemsSource = _links;
        }

        private void cmbTeam_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            => RefreshRecipients();

        /// <summary>
        /// Clears the list first so a team change never leaves the previous team's members
        /// selectable. The current user is filtered out by a case-insensitive id match.
        /// </summary>
        private void RefreshRecipients()
        {
            cmbRecipient.ItemsSource = null;
            if (cmbTeam.SelectedItem is not TeamRecord team) return;
            try
            {
                var members = TeamService.GetTeamMembers(_dbFolder, team.TeamId)
                    .Where(m => !m.ResourceId.Equals(_myResourceId, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (members.Count == 0)
                {
                    // The recipient list stays empty here, so btnSend_Click will reject the send
                    // with "Please select a recipient."
                    txtStatus.Text = "No other members in this team yet.";
                    return;
                }
                cmbRecipient.ItemsSource = members;
                cmbRecipient.SelectedIndex = 0;
                txtStatus.Text = "";
            }
            catch (Exception ex) { txtStatus.Text = $"Could not load members: {ex.Message}"; }
        }

        /// <summary>
        /// Tries a file first and falls back to a folder picker only when the file dialog is not
        /// confirmed. Either choice fills the label only if the user has not typed one.
        /// </summary>
        private void btnBrowseLink_Click(object sender, RoutedEventArgs e)
        {
            using (var dlg = new System.Windows.Forms.OpenFileDialog())
            {
                dlg.Title  = "Select a file to link";
                dlg.Filter = "All files (*.*)|*.*";
                if (Directory.Exists(ProjectFolder)) dlg.InitialDirectory = ProjectFolder;
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    txtLinkPath.Text = dlg.FileName;
                    if (string.IsNullOrWhiteSpace(txtLinkLabel.Text))
                        txtLinkLabel.Text = Path.GetFileName(dlg.FileName);
                    return;
                }
            }
            // If the OpenFileDialog was cancelled, offer a folder picker too.
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "Or select a folder to link";
                if (Directory.Exists(ProjectFolder)) dlg.SelectedPath = ProjectFolder;
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    txtLinkPath.Text = dlg.SelectedPath;
                    if (string.IsNullOrWhiteSpace(txtLinkLabel.Text))
                        txtLinkLabel.Text = Path.GetFileName(dlg.SelectedPath.TrimEnd('\\'));
                }
            }
        }

        private void btnAddLink_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtLinkPath.Text))
            {
                txtStatus.Text = "Enter or browse to a path before adding.";
                return;
            }
            // Surrounding whitespace and then double quotes are stripped, so a quoted pasted path
            // such as "C:\a\b.pdf" is stored as C:\a\b.pdf.
            var path  = txtLinkPath.Text.Trim().Trim('"');
            // Each link is stored with kind Request. A blank label falls back to the last path
            // segment, using the same backslash trimming as the browse handler.
            _links.Add(new AssignmentLinkRecord
            {
                LinkKind = "Request",
                Label    = string.IsNullOrWhiteSpace(txtLinkLabel.Text) ? Path.GetFileName(path.TrimEnd('\\')) : txtLinkLabel.Text.Trim(),
                Path     = path
            });
            txtLinkLabel.Clear();
            txtLinkPath.Clear();
            txtStatus.Text = "";
        }

        private void btnRemoveLink_Click(object sender, RoutedEventArgs e)
        {
            // The record to drop comes from the clicked element's Tag. Anything else in the Tag
            // leaves the list unchanged.
            if ((sender as FrameworkElement)?.Tag is AssignmentLinkRecord rec) _links.Remove(rec);
        }

        private async void btnSend_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in this order: gate reviewer, or team and then recipient, followed by a
            // non-blank scope. Each failure writes txtStatus and returns before anything is sent.
            bool gateMode = _gate != null;
            string teamId;
            TeamMemberRecord recipient;
            if (gateMode)
            {
                teamId    = _gate!.ReviewerTeamId;
                if (_gateReviewer == null)
                { txtStatus.Text = "You need to set up the company database and identify yourself (\"Who are you?\") before assigning tasks."; return; }
                recipient = _gateReviewer;
            }
            else
            {
                if (cmbTeam.SelectedItem is not TeamRecord team)
                { txtStatus.Text = "Please select a team."; return; }
                if (cmbRecipient.SelectedItem is not TeamMemberRecord member)
                { txtStatus.Text = "Please select a recipient."; return; }
                teamId    = team.TeamId;
                recipient = member;
            }
            if (string.IsNullOrWhiteSpace(txtScope.Text))
            { txtStatus.Text = "Please enter a Scope / Reason."; return; }

            // In gate mode the task type, kind and GateId come from the gate. Otherwise the
            // selected tag, if any, supplies the type, and GateId is empty.
            var selectedTaskType = gateMode ? null : cmbTaskType.SelectedItem as CompanyTag;
            var record = new TeamAssignmentRecord
            {
                TeamId         = teamId,
                FromResourceId = _myResourceId,
                ToResourceId   = recipient.ResourceId,
                JobNumber      = _project.JobNumber,
                JobDescription = _project.JobDescription,
                JobFolderPath  = _project.JobMainFolderPath ?? "",
                TaskTypeId     = gateMode ? _gate!.TaskTypeId    : (selectedTaskType?.Id   ?? ""),
                TaskTypeLabel  = gateMode ? _gate!.TaskTypeLabel : (selectedTaskType?.Name ?? ""),
                Kind           = gateMode ? "Gate"        : "Task",
                GateId         = gateMode ? _gate!.Id     : "",
                Scope          = txtScope.Text.Trim(),
                Notes          = txtNotes.Text.Trim()
            };
            bool generateEmail = chkGenerateEmail.IsChecked == true;
            btnSend.IsEnabled = false;
            var originalContent = btnSend.Content;
            try
            {
                // ToList passes a snapshot of the links. The record and links are stored before
                // any email work, so they remain even if email creation fails.
                TeamService.SendAssignment(_dbFolder, record, _links.ToList());

                if (generateEmail)
                {
                    btnSend.Content = "Preparing email…";
                    // Email errors are caught and shown inside GenerateReviewEmailAsync, so the
                    // "Sent" message and the close still follow.
                    await GenerateReviewEmailAsync(record, recipient);
                }

                MessageBox.Show(this, $"Assignment sent to {recipient.ResourceName}.",
                    "Sent", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Only a failure from SendAssignment lands here. The window keeps its inputs and
                // links so the user can try again.
                txtStatus.Text = $"Failed to send: {ex.Message}";
            }
            finally
            {
                btnSend.IsEnabled = true;
                btnSend.Content   = originalContent;
            }
        }

        /// <summary>
        /// The subject adds Scope after the job number and description. The to list holds the
        /// recipient's trimmed email, or is empty when none is set, and cc is always empty.
        /// </summary>
        private async Task GenerateReviewEmailAsync(TeamAssignmentRecord assignment, TeamMemberRecord? recipient)
        {
            string subject = $"Task Assignment: {assignment.JobNumber} – {assignment.JobDescription} – {assignment.Scope}";
            string body = BuildReviewEmailBody(assignment, recipient);
            var to = string.IsNullOrWhiteSpace(recipient?.ResourceEmail)
                ? Array.Empty<string>()
                : new[] { recipient!.ResourceEmail.Trim() };
            var cc = Array.Empty<string>();
            try
            {
                await EmailTemplateHelper.RunOnStaThreadAsync(() =>
                {
                    RalreNia.CreateCustomEmail(to, cc, subject, body, null, null);
                }, 10000);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"The assignment was sent, but the review email could not be created:\n\n{ex.Message}",
                    "Email Not Created", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private string BuildReviewEmailBody(TeamAssignmentRecord assignment, TeamMemberRecord? recipient)
        {
            var fields = new StringBuilder();
            string toName = recipient?.ResourceName ?? "there";
            fields.Append(
                $"<div style=\"font-size:14px;color:#1A2030;margin-bottom:22px;\">" +
                $"Hi {WebUtility.HtmlEncode(toName)},<br>" +
                $"You've been assigned the following task:</div>");

            fields.Append(RalreNia.BuildEmailFieldRow(
                "Job", $"{WebUtility.HtmlEncode(assignment.JobNumber)} – {WebUtility.HtmlEncode(assignment.JobDescription)}"));

            fields.Append(RalreNia.BuildEmailFieldRow("Scope / Reason", WebUtility.HtmlEncode(assignment.Scope)));

            if (!string.IsNullOrWhiteSpace(assignment.Notes))
                fields.Append(RalreNia.BuildEmailFieldRow("Notes", WebUtility.HtmlEncode(assignment.Notes).Replace("\n", "<br>")));

            if (!string.IsNullOrWhiteSpace(assignment.JobFolderPath))
                fields.Append(RalreNia.BuildEmailFieldRow("Job Folder", RalreNia.BuildEmailButtonLink("Open Job Folder", assignment.JobFolderPath)));

            // Reads the window's current _links rather than the record, so the emailed list
            // matches what was passed to SendAssignment. This links row is the only one passed
            // lastRow: true.
            if (_links.Count > 0)
            {
                var linksBody = new StringBuilder();
                foreach (var link in _links)
                    linksBody.Append(RalreNia.BuildEmailLinkListRow(link.Label, link.Path));
                fields.Append(RalreNia.BuildEmailFieldRow("Attachments / Links", linksBody.ToString(), lastRow: true));
            }

            return RalreNia.BuildBrandedEmailShell(
                "Task Assignment",
                $"{assignment.JobNumber} – {assignment.JobDescription}",
                fields.ToString());
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    }
}
