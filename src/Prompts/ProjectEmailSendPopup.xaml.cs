/*
 * A WPF dialog that lets the user pick an email template and choose recipients from job contacts,
 * then passes the assembled addresses, subject and body to RalreNia.CreateCustomEmail. Call
 * Initialise after construction: it turns the categories into one row per contact, binds the rows
 * and the shared MainWindow.customEmailList, and selects the first template. Each template change,
 * checkbox change or edit of an extra-address box reruns RefreshPreview and UpdateSendButton,
 * which rebuild the recipient lists from _rows, the extra boxes and the template fields. Sending
 * builds the lists again, trims them and removes duplicates, then awaits email creation with a
 * ten-second timeout and reports the result in Footer_Status or a message box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LittleHelper.Scripts;

namespace LittleHelper.Prompts
{
    // =========================================================================
    //  ProjectEmailSendPopup
    //  Two-column ToCC layout with one To and one CC checkbox per contact.
    // =========================================================================
    public partial class ProjectEmailSendPopup : Window
    {
        /// <summary>
        /// Set by Initialise and passed unchanged to CreateCustomEmail; it can be null, because
        /// Initialise does not reject a null job.
        /// </summary>
        private jobInfo _jobInfo;
        /// <summary>
        /// Follows TemplateListBox.SelectedItem and is null when nothing is selected, which keeps
        /// Send disabled.
        /// </summary>
        private CustomEmailInfo _selectedTemplate;
        /// <summary>
        /// Holds one row per contact per category, so a contact listed in two categories appears
        /// twice; it is the panel's ItemsSource, so Clear and Add show up in the UI.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<WhoContactSendRow> _rows
            = new System.Collections.ObjectModel.ObservableCollection<WhoContactSendRow>();

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // DragMove needs the left button to be held down, which is true inside this handler,
            // so clicking any part of the window that does not handle the click starts a drag.
            DragMove();
        }

        public ProjectEmailSendPopup()
        {
            InitializeComponent();
        }

        // -----------------------------------------------------------------------
        //  Initialise
        // -----------------------------------------------------------------------
        public void Initialise(jobInfo ji, List<WhoCategory> categories)
        {
            _jobInfo = ji;

            // With a null name the address is shown instead; with a null job the text becomes "Job
            // –  ".
            Header_JobText.Text = $"Job {ji?.jobNumber}  –  {ji?.jobName ?? ji?.jobAddress}";

            // Clearing first means Initialise can be called again without adding duplicate rows.
            _rows.Clear();
            // A null list leaves the contact panel empty, but each category's Contacts must be
            // non-null.
            if (categories != null)
                foreach (var cat in categories)
                    foreach (var ct in cat.Contacts)
                        _rows.Add(new WhoContactSendRow { Contact = ct, CategoryName = cat.CategoryName });

            WhoContactsPanel.ItemsSource = _rows;

            TemplateListBox.ItemsSource = MainWindow.customEmailList;
            // Setting SelectedIndex raises SelectionChanged, which fills _selectedTemplate and
            // updates the Send button; with an empty template list both stay in their "no
            // template" state.
            if (TemplateListBox.Items.Count > 0)
                TemplateListBox.SelectedIndex = 0;

            // This call covers the case where no template was selected above, so the preview still
            // shows the selected contacts.
            RefreshPreview();
        }

        // -----------------------------------------------------------------------
        //  Template selection
        // -----------------------------------------------------------------------
        private void TemplateListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The "as" cast gives null for anything that is not a CustomEmailInfo.
            _selectedTemplate = TemplateListBox.SelectedItem as CustomEmailInfo;
            RefreshPreview();
            UpdateSendButton();
        }

        // -----------------------------------------------------------------------
        //  ToCC toggle — plain Checked/Unchecked
        // -----------------------------------------------------------------------
        private void ToCC_Changed(object sender, RoutedEventArgs e)
        {
            // Only a checkbox bound to a row enforces exclusivity; any other sender just
            // refreshes.
            if (sender is CheckBox cb && cb.DataContext is WhoContactSendRow row)
            {
                // Enforce exclusivity: if this checkbox just got ticked, un-tick the other one
                if (cb.IsChecked == true && cb.Parent is Grid grid)
                {
                    // The checkbox's grid column tells To (0) from CC (1); unticking never changes
                    // the partner box, and other columns change nothing.
                    int col = Grid.GetColumn(cb);
                    if (col == 0) row.IsCc = false;  // ticked To, untick Cc
                    if (col == 1) row.IsTo = false;  // ticked Cc, untick To
                }
            }

            RefreshPreview();
            UpdateSendButton();
        }

        // -----------------------------------------------------------------------
        //  Extra address boxes
        // -----------------------------------------------------------------------
        private void ExtraAddress_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            RefreshPreview();
            // The guard covers TextChanged firing before SendBtn or Footer_Status exist, which
            // UpdateSendButton would otherwise dereference.
            if (SendBtn != null && Footer_Status != null)
                UpdateSendButton();
        }

        // -----------------------------------------------------------------------
        //  Preview
        // -----------------------------------------------------------------------
        private void RefreshPreview()
        {
            // Ticked To / CC contacts + extra addresses
            var toList = _rows.Where(r => r.IsTo && !string.IsNullOrWhiteSpace(r.Contact.Email))
                              .Select(r => r.Contact.Email).ToList();
            // A ticked contact with a blank email is skipped silently.
            var ccList = _rows.Where(r => r.IsCc && !string.IsNullOrWhiteSpace(r.Contact.Email))
                              .Select(r => r.Contact.Email).ToList();

            var extraTo = SplitEmails(Extra_To_TB?.Text ?? "");
            var extraCc = SplitEmails(Extra_CC_TB?.Text ?? "");

            // The preview keeps duplicates and leaves out template addresses, which appear
            // separately in Preview_TemplateAddresses.
            toList.AddRange(extraTo);
            ccList.AddRange(extraCc);

            // For example, ticked contacts A and B plus an extra To text "C;" show as "A; B; C".
            Preview_To.Text = toList.Count > 0
                ? string.Join("; ", toList)
                : "(none selected)";

            Preview_CC.Text = ccList.Count > 0
                ? string.Join("; ", ccList)
                : "(none)";

            // Template info
            if (_selectedTemplate != null)
            {
                Preview_Subject.Text = _selectedTemplate.subjectLine ?? "";
                Preview_Template.Text = _selectedTemplate.label;

                var tTo = SplitEmails(_selectedTemplate.to ?? "");
                var tCc = SplitEmails(_selectedTemplate.cc ?? "");

                var parts = new List<string>();
                if (tTo.Length > 0) parts.Add("Template To: " + string.Join("; ", tTo));
                if (tCc.Length > 0) parts.Add("Template CC: " + string.Join("; ", tCc));

                // For example, a template with to "X" and no cc shows "Template To: X" followed by
                // the merge note.
                Preview_TemplateAddresses.Text = parts.Count > 0
                    ? string.Join("\n", parts) + "\n(merged with Who selections above)"
                    : "No addresses hard-coded in template.";
            }
            else
            {
                Preview_Subject.Text = "";
                Preview_Template.Text = "(no template selected)";
                Preview_TemplateAddresses.Text = "";
            }
        }

        private void UpdateSendButton()
        {
            // Send needs a template and at least one To address from ticked contacts, the extra To
            // box or the template; CC addresses alone never enable it.
            bool hasTemplate = _selectedTemplate != null;
            var to = _rows.Where(r => r.IsTo && !string.IsNullOrWhiteSpace(r.Contact.Email))
                          .Select(r => r.Contact.Email).ToList();
            to.AddRange(SplitEmails(Extra_To_TB?.Text ?? ""));
            to.AddRange(SplitEmails(_selectedTemplate?.to ?? ""));

            SendBtn.IsEnabled = hasTemplate && to.Count > 0;
            Footer_Status.Text = !hasTemplate
                ? "Select a template to continue."
                : to.Count == 0
                    ? "Tick at least one To recipient or the template must have a To address."
                    : "";
        }

        // -----------------------------------------------------------------------
        //  SEND
        //
        //  RalreNia.CreateCustomEmail runs on an STA thread with a timeout.
        //  Any exception is handled so the button is never left permanently dead.
        // -----------------------------------------------------------------------
        private async void SendBtn_Click(object sender, RoutedEventArgs e)
        {
            // Send should already be disabled without a template, so this return is only a
            // fallback.
            if (_selectedTemplate == null) return;

            // Disabling the button before the await stops a second click from creating a second
            // email while the first is still pending.
            SendBtn.IsEnabled = false;
            Footer_Status.Text = "Creating email…";

            try
            {
                // Assemble final lists
                var toList = _rows.Where(r => r.IsTo && !string.IsNullOrWhiteSpace(r.Contact.Email))
                                  .Select(r => r.Contact.Email).ToList();
                // The order here (contacts, template, extra box) differs from the preview;
                // Distinct keeps the first occurrence, so this order decides which spelling
                // survives.
                toList.AddRange(SplitEmails(_selectedTemplate.to ?? ""));
                toList.AddRange(SplitEmails(Extra_To_TB.Text ?? ""));

                var ccList = _rows.Where(r => r.IsCc && !string.IsNullOrWhiteSpace(r.Contact.Email))
                                  .Select(r => r.Contact.Email).ToList();
                ccList.AddRange(SplitEmails(_selectedTemplate.cc ?? ""));
                ccList.AddRange(SplitEmails(Extra_CC_TB.Text ?? ""));

                // Remove blanks / duplicates
                toList = toList.Select(s => s.Trim()).Where(s => !string.IsNullOrWhiteSpace(s))
                               .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                ccList = ccList.Select(s => s.Trim()).Where(s => !string.IsNullOrWhiteSpace(s))
                               .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                string subject = _selectedTemplate.subjectLine ?? "";
                string body = _selectedTemplate.message ?? "";

                // If the call times out after 10 000 ms, the TimeoutException is handled by the
                // first catch below.
                await Scripts.EmailTemplateHelper.RunOnStaThreadAsync(
                    () => RalreNia.CreateCustomEmail(
                              toList.ToArray(),
                              ccList.ToArray(),
                              subject,
                              body,
                              _jobInfo,
                              null),
                    timeoutMs: 10_000);

                Footer_Status.Text = "✓ Email created — check your email client.";
                SendBtn.IsEnabled = true;
            }
            catch (System.TimeoutException)
            {
                // Both catch blocks clear the status and re-enable Send so the user can retry.
                Footer_Status.Text = "";
                SendBtn.IsEnabled = true;
                MessageBox.Show(
                    "Outlook took too long to respond.\n\nTip: Outlook may be showing a prompt behind other windows.",
                    "Timeout", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                Footer_Status.Text = "";
                SendBtn.IsEnabled = true;
                MessageBox.Show(
                    $"Could not create email:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // -----------------------------------------------------------------------
        //  Close
        // -----------------------------------------------------------------------
        private void CloseBtn_Click(object sender, RoutedEventArgs e) => this.Close();

        // -----------------------------------------------------------------------
        //  Helpers
        // -----------------------------------------------------------------------
        private static string[] SplitEmails(string raw)
            => (raw ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                          .Select(s => s.Trim())
                          .Where(s => !string.IsNullOrWhiteSpace(s))
                          .ToArray();
    }
}
