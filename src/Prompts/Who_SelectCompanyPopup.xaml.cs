/*
 * Lets the user pick a single company from App._UserEntries. The list is built once, when the
 * dialog opens, from the CRM entries that have a company name, sorted case-insensitively. Search
 * text filters it on name, street or city/state. Confirming, by button or double-click, stores the
 * picked entry in SelectedCompany and closes with DialogResult true. Cancel closes with false and
 * leaves SelectedCompany null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LittleHelper.Prompts
{
    public partial class Who_SelectCompanyPopup : Window
    {
        public CRMListInfo SelectedCompany { get; private set; }
        private List<CRMListInfo> _allCompanies = new List<CRMListInfo>();

        public Who_SelectCompanyPopup()
        {
            InitializeComponent();
            BuildList();
            Refresh("");
        }

        private void BuildList()
        {
            // Entries with a blank company name are left out, so they can never be found or
            // selected.
            _allCompanies = App._UserEntries.cRMEntries
                .Where(c => !string.IsNullOrWhiteSpace(c.CompanyName))
                .OrderBy(c => c.CompanyName, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private void Refresh(string query)
        {
            string q = query.Trim();
            // A blank query shows all companies. Otherwise the query can appear anywhere in the
            // name, street or city/state, ignoring case.
            var filtered = string.IsNullOrEmpty(q)
                ? _allCompanies
                : _allCompanies.Where(c =>
                    (c.CompanyName ?? "").IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (c.Street ?? "").IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (c.CityState ?? "").IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0
                ).ToList();

            ResultsList.ItemsSource = filtered;
            RefreshSummary();
        }

        private void RefreshSummary()
        {
            bool hasSelection = ResultsList.SelectedItem != null;
            // The summary names the selected company, for example "Acme selected".
            txtSummary.Text = hasSelection
                ? ((CRMListInfo)ResultsList.SelectedItem).CompanyName + " selected"
                : "No company selected";
            SelectBtn.IsEnabled = hasSelection;
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            Refresh(SearchBox.Text);
            btnClearSearch.Visibility = string.IsNullOrEmpty(SearchBox.Text)
                ? Visibility.Collapsed : Visibility.Visible;
        }

        private void btnClearSearch_Click(object sender, RoutedEventArgs e)
        {
            SearchBox.Text = "";
            SearchBox.Focus();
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
            // The pattern match stops a confirm when nothing is selected, such as a double-click
            // on an empty area.
            if (ResultsList.SelectedItem is not CRMListInfo picked) return;
            SelectedCompany = picked;
            DialogResult = true;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Only left-button presses start a window drag.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }
    }
}
