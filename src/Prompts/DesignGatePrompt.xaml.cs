/*
 * Collects the settings for one review gate and writes them onto a ForecastGate only when Save
 * passes its checks. The constructor reads the shared user preferences, finds the current user
 * among the reviewer candidates, loads the task-type tags, and then either fills the form from an
 * existing gate or preselects a reviewer for a new one. The Save handler validates the form,
 * copies it onto Gate and closes with DialogResult true. Cancel closes with false and writes
 * nothing, so callers should read Gate only after a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LittleHelper.Data;
using LittleHelper.Scripts;

namespace LittleHelper.Prompts
{
    /// <summary>
    /// Create or edit a single <see cref="ForecastGate"/>: a review stage,
    /// optionally typed and optionally a hard block. Reviewer defaults to
    /// the current user.
    /// </summary>
    public partial class DesignGatePrompt : Window
    {
        /// <summary>
        /// Empty when no preferences are loaded; it is stamped as the creator on gates that do not
        /// yet have one.
        /// </summary>
        private readonly string _myResourceId;
        private string _myResourceName;
        
        private readonly List<AssigneeOption> _reviewerCandidates;

        public ForecastGate Gate { get; private set; }
        
        public DesignGatePrompt(List<AssigneeOption> reviewerCandidates, ForecastGate existingGate = null)
        {
            InitializeComponent();

            string companyDbFolderPath = App._UserPreferences?.CompanyDbFolderPath ?? "";
            _myResourceId = App._UserPreferences?.MyResourceId ?? "";
            _myResourceName = App._UserPreferences?.userName ?? "You";

            _reviewerCandidates = reviewerCandidates ?? new List<AssigneeOption>();

            // The user's name from the candidate list replaces the preference user name, so the
            // creator name matches the name shown in the reviewer list.
            var me = _reviewerCandidates.FirstOrDefault(c => c.ResourceId.Equals(_myResourceId, StringComparison.OrdinalIgnoreCase));
            if (me != null && !string.IsNullOrWhiteSpace(me.ResourceName)) _myResourceName = me.ResourceName;

            cmbReviewer.ItemsSource = _reviewerCandidates;

            // If the repository cannot be built or read, the task-type box gets no items and the
            // dialog still opens.
            try
            {
                var repo = new CompanyRepository(companyDbFolderPath);
                cmbTaskType.ItemsSource = repo.GetTags("TaskType");
            }
            catch 
            {
            }

            if (existingGate != null)
            {
                // The caller's own object is kept and changed in place on Save; Cancel leaves it
                // untouched, because fields are written only in the Save handler.
                Gate = existingGate;
                Title = "Edit Design Gate";
                txtLabel.Text = existingGate.Label;
                txtNotes.Text = existingGate.Notes;
                chkHardBlock.IsChecked = existingGate.IsHardBlock;
                // The check also covers a failed tag load, since ItemsSource then stays null and
                // no task type is selected.
                if (cmbTaskType.ItemsSource is List<CompanyTag> tags)
                    cmbTaskType.SelectedItem = tags.FirstOrDefault(t => t.Id == existingGate.TaskTypeId);
                // A reviewer matches only when both resource and team ids agree, so the same
                // person listed under another team is not selected.
                var match = _reviewerCandidates.FirstOrDefault(c =>
                    c.ResourceId.Equals(existingGate.ReviewerResourceId, StringComparison.OrdinalIgnoreCase) &&
                    c.TeamId.Equals(existingGate.ReviewerTeamId, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    cmbReviewer.SelectedItem = match;
                }
                else
                {
                    // If the saved reviewer is no longer in the list, say who it
                    // currently is rather than silently dropping it.
                    txtCurrentReviewerFallback.Text = "Currently set to " + existingGate.ReviewerName +
                        ", who isn't in the list below (may have left the team) — pick a replacement, or Cancel to leave it as-is.";
                    txtCurrentReviewerFallback.Visibility = Visibility.Visible;
                }
            }
            else
            {
                Title = "New Design Gate";
                // The current user is preferred, then the first candidate; with an empty list this
                // stays null.
                cmbReviewer.SelectedItem = me ?? _reviewerCandidates.FirstOrDefault();
            }

            // With no candidates, Save stays disabled, because it requires a selected reviewer.
            if (_reviewerCandidates.Count == 0)
            {
                txtStatus.Text = "No team members found to set as reviewer. Set up teams first (DB Editor → Team).";
                btnSave.IsEnabled = false;
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtLabel.Text))
            {
                txtStatus.Text = "Enter a name for this gate.";
                return;
            }
            if (!(cmbReviewer.SelectedItem is AssigneeOption reviewer))
            {
                txtStatus.Text = "Select who this gate is for.";
                return;
            }

            // The task type is optional; a null selection is saved as empty id and label.
            var taskType = cmbTaskType.SelectedItem as CompanyTag;

            if (Gate == null)
                Gate = new ForecastGate();

            Gate.Label = txtLabel.Text.Trim();
            Gate.Notes = txtNotes.Text.Trim();
            Gate.TaskTypeId = taskType?.Id ?? "";
            Gate.TaskTypeLabel = taskType?.Name ?? "";
            // IsChecked is nullable, and comparing with true treats an unset box as not a hard
            // block.
            Gate.IsHardBlock = chkHardBlock.IsChecked == true;
            Gate.ReviewerResourceId = reviewer.ResourceId;
            Gate.ReviewerTeamId = reviewer.TeamId;
            Gate.ReviewerName = reviewer.ResourceName;

            // The creator is set only once, so editing someone else's gate keeps the original
            // creator.
            if (string.IsNullOrWhiteSpace(Gate.CreatedByResourceId))
            {
                Gate.CreatedByResourceId = _myResourceId;
                Gate.CreatedByName = _myResourceName;
            }

            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
