/*
 * A modal window that lists every named employee of every CRM entry as a WhoContact and returns
 * the one the user picks. The constructor builds the full list once, putting employees of an
 * optional preferred company first, and then shows it unfiltered. Typing in the search box filters
 * that list on five fields; a selection enables the Select button, and Select or a double-click
 * confirms it. SelectedContact is set only on confirm, with DialogResult true; Cancel sets
 * DialogResult false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace LittleHelper.Prompts
{
    public partial class Who_SelectContactPopup : Window
    {
        /// <summary>
        /// Stays null unless TryConfirm runs with a selected item.
        /// </summary>
        public WhoContact SelectedContact { get; private set; }

        // ── data ──────────────────────────────────────────────
        private List<WhoContact> _allContacts = new List<WhoContact>();

        // ── constructor ───────────────────────────────────────
        public Who_SelectContactPopup(string roleLabel = "Contact",
                                      string preferredCompany = null)
        {
            InitializeComponent();

            TitleText.Text = "Select " + roleLabel;

            // A blank or whitespace preferred company shows no badge and gives no ordering
            // priority.
            if (!string.IsNullOrWhiteSpace(preferredCompany))
            {
                ClientBadge.Visibility = Visibility.Visible;
                ClientBadgeText.Text = preferredCompany;
            }

            BuildContactList(preferredCompany);
            Refresh("");
        }

        // ── build flat contact list from app data ─────────────
        private void BuildContactList(string preferredCompany)
        {
            _allContacts.Clear();

            var topGroup = new List<WhoContact>();
            var rest = new List<WhoContact>();

            foreach (var comp in App._UserEntries.cRMEntries)
            {
                // Company matching ignores case, so a preferred "abc" puts an entry named "ABC"
                // into the top group.
                var target = !string.IsNullOrWhiteSpace(preferredCompany) &&
                             string.Equals(comp.CompanyName, preferredCompany,
                                           StringComparison.OrdinalIgnoreCase)
                             ? topGroup : rest;

                foreach (var emp in comp.Employees)
                {
                    // Employees with a blank name are skipped and never listed.
                    if (string.IsNullOrWhiteSpace(emp.Name)) continue;

                    target.Add(new WhoContact
                    {
                        SourceCompanyName = comp.CompanyName ?? "",
                        SourceEmployeeName = emp.Name,
                        DisplayName = emp.Name,
                        CompanyName = comp.CompanyName ?? "",
                        Email = emp.Email ?? "",
                        Phone = emp.Phone ?? "",
                        Position = emp.Position ?? ""
                    });
                }
            }

            // The top group is sorted by name only; the rest by company, then name. For preferred
            // company B, contacts B:Zed, A:Amy and B:Al are listed as Al, Zed, Amy.
            topGroup = topGroup.OrderBy(c => c.DisplayName,
                                         StringComparer.OrdinalIgnoreCase).ToList();
            rest = rest.OrderBy(c => c.CompanyName, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase)
                        .ToList();

            _allContacts.AddRange(topGroup);
            _allContacts.AddRange(rest);
        }

        // ── filter ────────────────────────────────────────────
        private void Refresh(string query)
        {
            // Trimming makes a whitespace-only query show the full list.
            var q = query.Trim();
            // Matching is a case-insensitive substring test over name, company, email, phone and
            // position, so "55" keeps any contact whose phone contains 55.
            var filtered = string.IsNullOrEmpty(q)
                ? _allContacts
                : _allContacts.Where(c =>
                    (c.DisplayName ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (c.CompanyName ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (c.Email ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (c.Phone ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (c.Position ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                  .ToList();

            ResultsList.ItemsSource = filtered;
            // Called after the list is replaced so the summary and button match the list's current
            // selection.
            RefreshSummary();
        }

        private void RefreshSummary()
        {
            bool has = ResultsList.SelectedItem != null;
            txtSummary.Text = has
                ? ((WhoContact)ResultsList.SelectedItem).DisplayName + " selected"
                : "No contact selected";
            // Select is enabled only while an item is selected.
            SelectBtn.IsEnabled = has;
        }

        // ── events ────────────────────────────────────────────
        private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            Refresh(SearchBox.Text);
            btnClearSearch.Visibility = string.IsNullOrEmpty(SearchBox.Text)
                ? Visibility.Collapsed : Visibility.Visible;
        }

        private void btnClearSearch_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the text raises TextChanged, which restores the full list and hides this
            // button.
            SearchBox.Text = "";
            SearchBox.Focus();
        }

        private void ResultsList_SelectionChanged(object sender,
            System.Windows.Controls.SelectionChangedEventArgs e) => RefreshSummary();

        private void SelectBtn_Click(object sender, RoutedEventArgs e) => TryConfirm();

        private void ResultsList_MouseDoubleClick(object sender,
            System.Windows.Input.MouseButtonEventArgs e) => TryConfirm();

        private void TryConfirm()
        {
            // A double-click with nothing selected is ignored.
            if (!(ResultsList.SelectedItem is WhoContact selected)) return;
            SelectedContact = selected;
            DialogResult = true;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Window_MouseDown(object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            // Lets a left-button press drag the window from any area that does not handle the
            // mouse itself.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                DragMove();
        }
    }
}
