/*
 * Records a project assignment for a chosen team member and, when the email checkbox is ticked,
 * prepares a review email addressed to them. The caller supplies the candidate list, the job
 * folder path and a TeamRepository. Send_Click builds a TeamAssignmentRecord and inserts it with
 * an empty link list. It then optionally builds the HTML body and passes it to
 * RalreNia.CreateCustomEmail through EmailTemplateHelper.RunOnStaThreadAsync. Assigned and
 * DialogResult become true only after the insert succeeds, so a caller can read either one to
 * learn whether a record was written.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using LittleHelper.Data;
using LittleHelper.Scripts;

namespace LittleHelper.Prompts
{
    /// <summary>
    /// One row of the assignee picker. ToString gives its display text: just ResourceName when
    /// TeamName is blank, otherwise ResourceName and TeamName joined by a dash.
    /// </summary>
    public class AssigneeOption
    {
        public string ResourceId { get; set; } = "";
        public string ResourceName { get; set; } = "";
        public string ResourceEmail { get; set; } = "";
        public string TeamId { get; set; } = "";
        public string TeamName { get; set; } = "";
        public override string ToString()
            => string.IsNullOrWhiteSpace(TeamName) ? ResourceName : $"{ResourceName} — {TeamName}";
    }

    /// <summary>
    /// Lightweight picker to assign a Project to a team member.
    /// </summary>
    public partial class AssignProjectWindow : Window
    {
        private readonly ProjectRecord   _project;
        private readonly TeamRepository  _teamRepo;
        private readonly string          _jobFolderPath;
        private readonly string          _myResourceId;
        private readonly string          _myResourceName;

        /// <summary>
        /// Set only after the record has been inserted. It stays false when the dialog is cancelled
        /// or the insert throws.
        /// </summary>
        public bool Assigned { get; private set; }

        public AssignProjectWindow(
            ProjectRecord               project,
            List<AssigneeOption>        candidates,
            string                      jobFolderPath,
            bool                        usedFallback,
            TeamRepository              teamRepo,
            string                      myResourceId,
            string                      myResourceName)
        {
            InitializeComponent();

            _project       = project;
            _teamRepo      = teamRepo;
            _jobFolderPath = jobFolderPath;
            _myResourceId  = myResourceId;
            _myResourceName = myResourceName;

            Header_Title.Text = $"Assign Project — {project.JobNumber}";
            Header_Sub.Text   = project.JobName;

            FallbackNotice_TB.Visibility = usedFallback ? Visibility.Visible : Visibility.Collapsed;

            Member_CB.ItemsSource = candidates;
            // With an empty candidate list nothing is selected, so Send_Click stops at its "Please
            // select" message and inserts nothing.
            if (candidates.Count > 0) Member_CB.SelectedIndex = 0;
        }

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            SetStatus("");
            if (Member_CB.SelectedItem is not AssigneeOption member)
            {
                SetStatus("Please select who to assign this to.");
                return;
            }

            bool generateEmail = GenerateEmail_CB.IsChecked == true;
            Send_BTN.IsEnabled = false;
            // Kept so the finally block can restore the caption after the "Preparing email…" text
            // replaces it.
            var originalContent = Send_BTN.Content;
            try
            {
                // The Trim only matters at the end here: with JobNumber 1001 and an empty JobName,
                // "Project assignment: 1001 " loses its trailing space.
                var record = new TeamAssignmentRecord
                {
                    TeamId         = member.TeamId,
                    FromResourceId = _myResourceId,
                    ToResourceId   = member.ResourceId,
                    Kind           = "Project",
                    JobNumber      = _project.JobNumber,
                    JobDescription = _project.JobName,
                    JobFolderPath  = _jobFolderPath,
                    Scope          = ($"Project assignment: {_project.JobNumber} {_project.JobName}").Trim(),
                    Notes          = (Notes_TB.Text ?? "").Trim()
                };
                // The record is written before any email work, so it persists even if email
                // creation fails later. Project assignments carry no links, hence the empty list.
                _teamRepo.InsertAssignment(record, new List<AssignmentLinkRecord>());

                if (generateEmail)
                {
                    Send_BTN.Content = "Preparing email…";
                    // GenerateReviewEmailAsync catches its own errors and shows them in a message
                    // box, so a failed email still lets the dialog close as assigned.
                    await GenerateReviewEmailAsync(record, member);
                }
                Assigned = true;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Reached when building or inserting the record throws. The window stays open with
                // Assigned false so the user can try again.
                SetStatus($"Error: {ex.Message}");
            }
            finally
            {
                Send_BTN.IsEnabled = true;
                Send_BTN.Content   = originalContent;
            }
        }

        /// <summary>
        /// The to list holds the recipient's trimmed ResourceEmail, or is empty when that is blank;
        /// cc is always empty.
        /// </summary>
        private async Task GenerateReviewEmailAsync(TeamAssignmentRecord assignment, AssigneeOption? recipient)
        {
            string subject = $"Project Assignment: {assignment.JobNumber} – {_project.JobName}";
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
                MessageBox.Show(this, $"The project was assigned, but the review email could not be created:\n\n{ex.Message}",
                    "Email Not Created", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private string BuildReviewEmailBody(TeamAssignmentRecord assignment, AssigneeOption? recipient)
        {
            var fields = new System.Text.StringBuilder();
            // A null recipient produces the greeting "Hi there,".
            string toName = recipient?.ResourceName ?? "there";
            fields.Append(
                "<div style=\"font-size:14px;color:#1A2030;margin-bottom:22px;\">" +
                $"Hi {WebUtility.HtmlEncode(toName)},<br>" +
                "You've been assigned the following project:</div>");

            fields.Append(RalreNia.BuildEmailFieldRow(
                "Job",
                $"{WebUtility.HtmlEncode(assignment.JobNumber)} – {WebUtility.HtmlEncode(assignment.JobDescription)}"));

            bool hasNotes = !string.IsNullOrWhiteSpace(assignment.Notes);
            // Notes are HTML-encoded before newlines become <br>, so the inserted tags survive
            // while any markup typed in the notes is shown as text.
            if (hasNotes)
                fields.Append(RalreNia.BuildEmailFieldRow(
                    "Notes", WebUtility.HtmlEncode(assignment.Notes).Replace("\n", "<br>")));

            bool hasFolder = !string.IsNullOrWhiteSpace(assignment.JobFolderPath);
            if (hasFolder)
                fields.Append(RalreNia.BuildEmailFieldRow(
                    "Job Folder",
                    RalreNia.BuildEmailButtonLink("Open Job Folder", assignment.JobFolderPath),
                    lastRow: true));

            return RalreNia.BuildBrandedEmailShell(
                "Project Assignment",
                $"{assignment.JobNumber} – {_project.JobName}",
                fields.ToString());
        }

        /// <summary>
        /// An empty or whitespace message collapses the status block; Send_Click uses this at the
        /// start of each attempt to clear an earlier error.
        /// </summary>
        private void SetStatus(string msg)
        {
            Status_TB.Text       = msg;
            Status_TB.Visibility = string.IsNullOrWhiteSpace(msg) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    }
}
