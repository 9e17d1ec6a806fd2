/*
 * Lets the user pick one or more people from the CRM entries in App._UserEntries. Each company
 * contributes its main contact, if one is named, plus every named employee. These become
 * WhoContact items, sorted by company and then by name. The list is built once in the constructor.
 * Typing in the search box re-filters that snapshot. Confirming copies the list's current
 * selection into SelectedContacts and closes with DialogResult true. Callers read
 * SelectedContacts, or SelectedContact for the first pick, after the dialog returns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LittleHelper.Prompts
{
    public partial class Who_AddContactPopup : Window
    {
        /// <summary>
        /// Returns null when nothing was confirmed, because SelectedContacts then stays empty.
        /// </summary>
        public WhoContact SelectedContact => SelectedContacts.FirstOrDefault();
        public List<WhoContact> SelectedContacts { get; private set; } = new List<WhoContact>();
        private List<WhoContact> _allContacts = new List<WhoContact>();
        /// <summary>
        /// Tracks whether the toggle button last selected everything. It decides whether the next
        /// click selects all or clears all.
        /// </summary>
        private bool _selectAllActive;

        public Who_AddContactPopup()
        {
            InitializeComponent();
            BuildContactList();
            Refresh("");
        }

        private void BuildContactList()
        {
            _allContacts.Clear();

            foreach (var company in App._UserEntries.cRMEntries)
            {
                // A main contact is stored only as a name, so its email, phone and position are
                // left empty.
                if (!string.IsNullOrWhiteSpace(company.MainContact))
                {
                    _allContacts.Add(new WhoContact
                    {
                        SourceCompanyName = company.CompanyName ?? "",
                        SourceEmployeeName = company.MainContact,
                        DisplayName = company.MainContact,
                        CompanyName = company.CompanyName ?? "",
                        Email = "",
                        Phone = "",
                        Position = ""
                    });
                }

                foreach (var emp in company.Employees)
                {
                    // Employees with blank names are skipped. The same person can still appear
                    // twice if they are both the main contact and an employee.
                    if (string.IsNullOrWhiteSpace(emp.Name)) continue;
                    _allContacts.Add(new WhoContact
                    {
                        SourceCompanyName = company.CompanyName ?? "",
                        SourceEmployeeName = emp.Name,
                        DisplayName = emp.Name,
                        CompanyName = company.CompanyName ?? "",
                        Email = emp.Email ?? "",
                        Phone = emp.Phone ?? "",
                        Position = emp.Position ?? ""
                    });
                }
            }

            // Sorting is case-insensitive. For example, "acme"/"Bob" sorts before "Acme"/"carl",
            // because the companies compare equal and "Bob" comes before "carl".
            _allContacts = _allContacts
                .OrderBy(c => c.CompanyName, System.StringComparer.OrdinalIgnoreCase)
                .ThenBy(c => c.DisplayName, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private void Refresh(string query)
        {
            string q = query.Trim();
            // An empty or whitespace-only query shows every contact. Otherwise a contact matches
            // if the query appears anywhere in its name, company, email or position, ignoring
            // case. Phone numbers are not searched.
            var filtered = string.IsNullOrEmpty(q)
                ? _allContacts
                : _allContacts.Where(c =>
                    (c.DisplayName ?? "").IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (c.CompanyName ?? "").IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (c.Email ?? "").IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (c.Position ?? "").IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0
                ).ToList();

            ResultsList.ItemsSource = filtered;
            RefreshSummary();
            // Every new filter resets the toggle, so the button offers "Select All" again for the
            // new result set.
            _selectAllActive = false;
            btnSelectAll.Content = "Select All";
        }

        private void RefreshSummary()
        {
            int count = ResultsList.SelectedItems.Count;
            txtSummary.Text = count switch
            {
                0 => "No contacts selected",
                1 => "1 contact selected",
                _ => $"{count} contacts selected"
            };
            // Confirming needs at least one selected contact.
            SelectBtn.IsEnabled = count > 0;
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Refresh trims the text, so a query of only spaces behaves like an empty search.
            Refresh(SearchBox.Text);
            btnClearSearch.Visibility = string.IsNullOrEmpty(SearchBox.Text)
                ? Visibility.Collapsed : Visibility.Visible;
        }

        private void btnClearSearch_Click(object sender, RoutedEventArgs e)
        {
            // Setting the text raises TextChanged, which re-runs the filter and hides the clear
            // button.
            SearchBox.Text = "";
            SearchBox.Focus();
        }

        private void btnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // The toggle follows its own flag rather than the list's real selection. If the user
            // deselects items by hand after Select All, the next click still clears everything.
            if (_selectAllActive)
            {
                ResultsList.UnselectAll();
                btnSelectAll.Content = "Select All";
                _selectAllActive = false;
            }
            else
            {
                ResultsList.SelectAll();
                btnSelectAll.Content = "Clear All";
                _selectAllActive = true;
            }
            RefreshSummary();
        }

        private void ResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshSummary();
        }

        private void SelectBtn_Click(object sender, RoutedEventArgs e)
        {
            TryConfirm();
        }

        private void ResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            TryConfirm();
        }

        private void TryConfirm()
        {
            // Only contacts selected in the currently filtered list are taken. A double-click with
            // nothing selected does nothing.
            var selected = ResultsList.SelectedItems
                .Cast<WhoContact>()
                .ToList();
            if (selected.Count == 0) return;
            SelectedContacts = selected;
            DialogResult = true;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }
    }
}
