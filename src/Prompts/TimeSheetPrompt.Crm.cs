/*
 * Runs the CRM tab. The list view is bound to the CRM collection of the loaded user entries. New
 * companies are added only within the free-plan entry limit. Outlook emails dropped on the list
 * become contacts: the mail goes through the extractor, then CrmImportDialog where the user ticks
 * contacts, then CrmImport.Merge. Merge writes into the same observable collection the list shows,
 * so new rows appear without rebinding. Adding a line and importing both end in SaveCrm, which
 * writes all user entries and not only the CRM ones.
 */
using LittleHelper.Scripts;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace LittleHelper.Prompts
{
    public partial class TimeSheetPrompt
    {
        private void CrmTab_Loaded(object sender, RoutedEventArgs e)
        {
            CRM_ListView.ItemsSource = App._UserEntries.cRMEntries;
            // The banner's visibility is set from the current count on load. It is already showing
            // when FeatureGate would refuse one more entry, before the user tries to add.
            CRM_FreeLimitBanner.Visibility = FeatureGate.CanAddCrmEntry(App._UserEntries.cRMEntries.Count) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SaveCrm() => App._SaveAndLoadHandler.SaveUserEntries(App.entriesSaveLocation);

        private void CRMAddLine_Btn_Click(object sender, RoutedEventArgs e)
        {
            var crm = App._UserEntries.cRMEntries;
            // The count is checked before adding. A refused add shows the banner and the upgrade
            // prompt and leaves the list unchanged.
            if (!FeatureGate.CanAddCrmEntry(crm.Count))
            {
                CRM_FreeLimitBanner.Visibility = Visibility.Visible;
                FeatureGate.ShowUpgradePrompt($"More than {FeatureGate.FreeCrmEntries} CRM entries");
                return;
            }
            crm.Add(new CRMListInfo { CompanyName = "New company" });
            // Selects the new last row so the placeholder company can be edited at once.
            CRM_ListView.SelectedIndex = crm.Count - 1;
            SaveCrm();
        }

        private void CrmSave_Click(object sender, RoutedEventArgs e) => SaveCrm();

        private void CRM_SendEmail_Click(object sender, RoutedEventArgs e)
        {
            if (CRM_ListView.SelectedItem is CRMListInfo company) new CRMEmailSendDialog(company) { Owner = this }.ShowDialog();
            else MessageBox.Show("Select a company first.", "CRM email");
        }

        private void CRM_ListView_DragOver(object sender, DragEventArgs e)
        {
            // Only Outlook email data gets the Copy effect and anything else is refused. Marking
            // the event handled keeps this effect.
            e.Effects = OutlookEmailExtractor.IsOutlookEmail(e.Data) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void CRM_ListView_Drop(object sender, DragEventArgs e)
        {
            // The data is checked again here, because DragOver only sets the cursor effect.
            if (!OutlookEmailExtractor.IsOutlookEmail(e.Data)) return;
            Microsoft.Office.Interop.Outlook.MailItem mail;
            // A failing extraction is reported with its message and ends the import with nothing
            // changed.
            try { mail = OutlookEmailExtractor.GetMailItemFromDrop(e.Data); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Import contacts"); return; }
            var crm = App._UserEntries.cRMEntries;
            var dlg = new CrmImportDialog(mail, crm) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // CanAddCrmEntry is passed as the check, so Merge applies the same free-plan limit to
            // each new company against the growing count.
            var (added, skipped) = CrmImport.Merge(dlg.CompanyGroups, crm, FeatureGate.CanAddCrmEntry);
            SaveCrm();
            MessageBox.Show($"{added} contact(s) imported." + (skipped > 0 ? $" {skipped} new company(ies) left out: free plan limit of {FeatureGate.FreeCrmEntries} CRM entries." : ""), "Import contacts");
        }
    }

    /// <summary>Merges the contacts ticked in CrmImportDialog into the CRM.</summary>
    public static class CrmImport
    {
        /// <summary>
        /// A matched group's contacts join the CRM company of its email domain; an unmatched group becomes a new
        /// company, when canAddCompany allows one more entry. Returns the contacts added and the companies left out.
        /// </summary>
        public static (int Added, int SkippedCompanies) Merge(IEnumerable<CrmCompanyGroup> groups, ObservableCollection<CRMListInfo> crm, Func<int, bool> canAddCompany)
        {
            int added = 0, skipped = 0;
            foreach (var g in groups)
            {
                // Unticked contacts are dropped. A group with none ticked is skipped and neither
                // adds contacts nor counts as left out.
                var picked = g.Contacts.Where(c => c.IsSelected).ToList();
                if (picked.Count == 0) continue;
                // Compares the CRM entry's trimmed email domain with the group's domain, ignoring
                // case. A group that has no company yet, or whose domain is not found, falls
                // through to creating one.
                var company = g.IsMatched ? crm.FirstOrDefault(c => string.Equals((c.EmailDomain ?? "").Trim(), g.Domain, StringComparison.OrdinalIgnoreCase)) : null;
                if (company == null)
                {
                    // The limit is asked with the count before this add. If canAddCompany allows
                    // counts below 5, a CRM of 5 skips the group and all its ticked contacts. The
                    // skipped total counts companies, not contacts.
                    if (!canAddCompany(crm.Count)) { skipped++; continue; }
                    crm.Add(company = new CRMListInfo { CompanyName = g.CompanyName, EmailDomain = g.Domain });
                }
                foreach (var c in picked) company.Employees.Add(new EmployeeInfo { Name = c.Name, Position = c.Position, Email = c.Email });
                added += picked.Count;
            }
            return (added, skipped);
        }
    }
}
