/*
 * Lets the user pick a company's employees and an email template, then opens emails through
 * RalreNia.CreateCustomEmail. The constructor builds one checklist item per employee, all checked
 * by default. It also loads the templates and selects a default To contact. Each item's check
 * change triggers a refresh of the missing-email warning. On Send, the checked items that have an
 * address go either into one email (one To plus CC) or into one email per person. In both cases
 * the template's CC entries are added.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LittleHelper.Scripts;

namespace LittleHelper.Prompts
{
    // ─── Checklist item for one employee ──────────────────────────────
    public class CRMEmployeeCheckItem : INotifyPropertyChanged
    {
        public string Name     { get; set; }
        public string Position { get; set; }
        public string Email    { get; set; }   // may be empty

        /// <summary>
        /// Whitespace-only addresses count as missing, so such people are left out of every send
        /// and trigger the warning if checked.
        /// </summary>
        public bool HasEmail => !string.IsNullOrWhiteSpace(Email);

        // Display: the email address, or "(no email)"
        public string EmailDisplay => HasEmail ? Email : "(no email)";

        /// <summary>
        /// Items start checked, so everyone is a recipient until the user unticks them.
        /// </summary>
        private bool _isChecked = true;
        public bool IsChecked
        {
            get => _isChecked;
            set { _isChecked = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string p = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }

    // ─── Main dialog ──────────────────────────────────────────────────
    public partial class CRMEmailSendDialog : Window
    {
        /// <summary>
        /// Kept as a reference to the company passed in; the checklist itself is built from its
        /// Employees in the constructor.
        /// </summary>
        private readonly CRMListInfo                   _company;
        /// <summary>
        /// Single source for the checklist, the To dropdown and the recipient filter, all of which
        /// query it with LINQ.
        /// </summary>
        private readonly ObservableCollection<CRMEmployeeCheckItem> _items = new ObservableCollection<CRMEmployeeCheckItem>();

        public CRMEmailSendDialog(CRMListInfo company)
        {
            InitializeComponent();
            _company = company;

            CompanyNameLabel.Text = company.CompanyName;

            // Populate employee checklist
            if (company.Employees != null)
                foreach (var emp in company.Employees)
                    _items.Add(new CRMEmployeeCheckItem
                    {
                        Name     = emp.Name     ?? "",
                        Position = emp.Position ?? "",
                        Email    = emp.Email    ?? "",
                        IsChecked = true
                    });

            // Nulls in name, position or email were replaced by empty strings above, so bindings
            // and HasEmail never see null.
            EmployeeChecklist.ItemsSource = _items;

            // Populate templates
            var templates = MainWindow.customEmailList;
            // With no templates the combo stays empty, and SendBtn_Click then refuses to send with
            // the "No Template" message.
            if (templates != null && templates.Count > 0)
            {
                TemplateCombo.ItemsSource  = templates;
                TemplateCombo.SelectedIndex = 0;
            }

            // Populate default recipient dropdown (first person with email)
            RefreshToCombo();

            // Wire checklist changes to warning update
            foreach (CRMEmployeeCheckItem item in _items)
                item.PropertyChanged += (s, e) => RefreshWarning();

            // Sets the initial warning state; the handlers above only fire on later check changes.
            RefreshWarning();
        }

        // ──────────────────────────────────────────────────────────────
        //  Helpers
        // ──────────────────────────────────────────────────────────────

        private void RefreshToCombo()
        {
            // Lists every item with an address, whether checked or not; the first one becomes the
            // default To choice.
            var withEmail = _items.Where(i => i.HasEmail).ToList();
            ToRecipientCombo.ItemsSource = withEmail;
            if (withEmail.Count > 0)
                ToRecipientCombo.SelectedIndex = 0;
        }

        private void RefreshWarning()
        {
            // The warning shows only when someone is checked but has no address, since that person
            // would be silently skipped.
            bool anyMissing = _items.Any(i => i.IsChecked && !i.HasEmail);
            NoEmailWarning.Visibility = anyMissing ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds the actual recipient list used by SendBtn_Click: checked and holding an address,
        /// in checklist order.
        /// </summary>
        private List<CRMEmployeeCheckItem> CheckedWithEmail()
            => _items.Where(i => i.IsChecked && i.HasEmail).ToList();

        // ──────────────────────────────────────────────────────────────
        //  Window chrome
        // ──────────────────────────────────────────────────────────────

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        { if (e.ChangedButton == MouseButton.Left) DragMove(); }

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Each IsChecked change raises PropertyChanged, which already runs RefreshWarning
            // through the constructor's handlers.
            foreach (CRMEmployeeCheckItem i in _items) i.IsChecked = true;
            RefreshToCombo();
        }

        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            // Unchecking everyone hides the warning, since no checked item can lack an address.
            foreach (CRMEmployeeCheckItem i in _items) i.IsChecked = false;
            RefreshWarning();
        }

        private void TemplateCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The preview is the subject plus the first message line. For example, a 100-character
            // first line shows as its first 80 characters followed by "…".
            if (TemplateCombo.SelectedItem is CustomEmailInfo ci)
            {
                string preview = ci.subjectLine ?? "";
                if (!string.IsNullOrWhiteSpace(ci.message))
                {
                    // Splitting on '\n' and then trimming also removes a trailing '\r' from CRLF
                    // text.
                    string firstLine = ci.message.Split('\n')[0].Trim();
                    if (firstLine.Length > 80) firstLine = firstLine.Substring(0, 80) + "…";
                    if (!string.IsNullOrEmpty(firstLine))
                        preview += "\n" + firstLine;
                }
                TemplatePreviewLabel.Text = preview;
            }
        }

        private void SendMode_Changed(object sender, RoutedEventArgs e)
        {
            // The null checks guard against this handler firing during InitializeComponent, before
            // every named element is assigned.
            bool single = SingleEmailRadio?.IsChecked == true;
            if (CCRow != null)               CCRow.Visibility               = single ? Visibility.Visible  : Visibility.Collapsed;
            if (IndividualModeNote != null)  IndividualModeNote.Visibility  = single ? Visibility.Collapsed : Visibility.Visible;
        }

        private async void SendBtn_Click(object sender, RoutedEventArgs e)
        {
            // Both checks run before the button is disabled, so an early return leaves the dialog
            // fully usable.
            var template = TemplateCombo.SelectedItem as CustomEmailInfo;
            if (template == null)
            {
                MessageBox.Show("Please select an email template.", "No Template",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var recipients = CheckedWithEmail();
            if (recipients.Count == 0)
            {
                MessageBox.Show("No checked recipients have an email address.\nPlease check at least one person with a valid email.",
                    "No Recipients", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The button is disabled while emails are being created so a second click cannot start
            // another send.
            SendBtn.IsEnabled = false;
            SendBtn.Content   = "Opening…";

            try
            {
                if (SingleEmailRadio.IsChecked == true)
                {
                    await SendSingleEmail(template, recipients);
                }
                else
                {
                    await SendIndividualEmails(template, recipients);
                }

                // The dialog closes only after every email call has completed; on an exception it
                // stays open and shows the message instead.
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating email:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The button is restored even after Close, so a failed attempt can be retried.
                SendBtn.IsEnabled = true;
                SendBtn.Content   = "✉  Send";
            }
        }

        // ─── Single email with all recipients ─────────────────────────
        private async Task SendSingleEmail(CustomEmailInfo template,
                                           List<CRMEmployeeCheckItem> recipients)
        {
            // To: use the chosen primary contact, or fall back to first recipient
            CRMEmployeeCheckItem primaryRecipient = null;
            // The dropdown choice wins. For example, with recipients A, B and C and B chosen, To
            // is B and CC is A and C.
            if (ToRecipientCombo.SelectedItem is CRMEmployeeCheckItem chosen)
                primaryRecipient = chosen;
            else
                primaryRecipient = recipients[0];

            string[] toList = new[] { primaryRecipient.Email };

            // CC: all other checked recipients + template's configured CC field
            var ccSet = new List<string>();
            // Recipient emails are added without checking for duplicates between them; only
            // template CC entries are checked against the list.
            foreach (CRMEmployeeCheckItem r in recipients.Where(r => r != primaryRecipient))
                ccSet.Add(r.Email);

            if (!string.IsNullOrWhiteSpace(template.cc))
            {
                // The template CC is split on ';' or ',', trimmed, and blanks are dropped. For
                // example, "a; ,b" yields two entries. Each is added only if no case-insensitive
                // match is already present.
                foreach (string cc in template.cc.Split(new[] { ';', ',' },
                    StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim())
                    .Where(s => !string.IsNullOrWhiteSpace(s)))
                {
                    if (!ccSet.Contains(cc, StringComparer.OrdinalIgnoreCase))
                        ccSet.Add(cc);
                }
            }

            string[] ccList = ccSet.ToArray();

            // Creation is handed to EmailTemplateHelper.RunOnStaThreadAsync and awaited, so any
            // exception from it reaches SendBtn_Click's catch.
            await EmailTemplateHelper.RunOnStaThreadAsync(() =>
                RalreNia.CreateCustomEmail(
                    toList,
                    ccList,
                    template.subjectLine,
                    template.message,
                    MainWindow.MainWindowInstance?.currentJobInfo));
        }

        // ─── Individual emails — one per recipient ────────────────────
        private async Task SendIndividualEmails(CustomEmailInfo template,
                                                List<CRMEmployeeCheckItem> recipients)
        {
            // Template CC still applied to every individual email
            string[] templateCc = string.IsNullOrWhiteSpace(template.cc)
                ? Array.Empty<string>()
                : template.cc.Split(new[] { ';', ',' },
                    StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .ToArray();

            foreach (CRMEmployeeCheckItem r in recipients)
            {
                // A fresh array per iteration means each queued call keeps its own recipient.
                string[] toList = new[] { r.Email };

                // Small pause between windows so Outlook can keep up
                if (recipients.IndexOf(r) > 0)
                    await Task.Delay(600);

                // Emails are created one after another, each awaited before the next, so at most
                // one is in progress.
                await EmailTemplateHelper.RunOnStaThreadAsync(() =>
                    RalreNia.CreateCustomEmail(
                        toList,
                        templateCc,
                        template.subjectLine,
                        template.message,
                        MainWindow.MainWindowInstance?.currentJobInfo));
            }
        }
    }
}
