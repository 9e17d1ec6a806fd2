/*
 * Backs the settings and account tab of the timesheet hub. When the tab loads, it fills the folder
 * boxes and the account lines and then lists the devices. Folder and tree edits write straight
 * into the shared preferences and save them at once; loading a company profile also rebuilds the
 * job index. The account part shows or hides sections by the paid flag, lists and removes devices
 * through the licence client, and cancels the subscription at period end, redrawing the account
 * lines after each change.
 */
using LittleHelper.Scripts;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace LittleHelper.Prompts
{
    /// <summary>
    /// The "Settings and account" tab: company profile, manual backups and integrity checks, the job folder
    /// paths, the Form 15 tree text, and the signed-in account with its plan, devices and subscription.
    /// </summary>
    public partial class TimeSheetPrompt
    {
        private async void AccountTab_Loaded(object sender, RoutedEventArgs e)
        {
            // The folder boxes and account lines fill at once. The device list follows after the
            // awaited call, and a failure there brings no upgrade prompt because the user did not
            // ask.
            ShowFolderPrefs();
            ShowAccount();
            await LoadDevicesAsync(false);
        }

        private void ExportProfile_Click(object sender, RoutedEventArgs e) => CompanyProfileHandler.Export(App._UserPreferences);

        private async void LoadProfile_Click(object sender, RoutedEventArgs e)
        {
            // A load that returns false ends here: nothing is saved and the index is left alone.
            if (!CompanyProfileHandler.Load(App._UserPreferences)) return;
            App._SaveAndLoadHandler.SaveUserPreferences();
            // The profile may bring other project roots, so the index is rebuilt as the load message says.
            App.AppServices.RecreateJobCache();
            // Awaited, so indexing runs over the cache that was just recreated.
            await IndexingProgressWindow.ShowAndRefreshAllJobsAsync(App.AppServices.JobCache);
        }

        private void ManualBackup_Click(object sender, RoutedEventArgs e)
        {
            App._SaveAndLoadHandler.CreateManualPreferencesBackup();
            App._SaveAndLoadHandler.CreateManualEntriesBackup(App.entriesSaveLocation);
            MessageBox.Show("A dated copy of the preferences and of the entries was written beside each file.",
                "Manual Backup", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void CheckIntegrity_Click(object sender, RoutedEventArgs e)
        {
            // Both checks run before the message, so one report covers both files; the icon turns
            // to a warning if either check fails.
            bool prefs = App._SaveAndLoadHandler.VerifyPreferencesIntegrity();
            bool entries = App._SaveAndLoadHandler.VerifyEntriesIntegrity(App.entriesSaveLocation);
            MessageBox.Show($"Preferences file: {(prefs ? "OK" : "missing or damaged")}\nEntries file: {(entries ? "OK" : "missing or damaged")}",
                "Integrity Check", MessageBoxButton.OK, prefs && entries ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        /// <summary>
        /// Fills the folder path boxes from the preferences.
        /// </summary>
        private void ShowFolderPrefs()
        {
            var prefs = App._UserPreferences;
            ConstructionSubPathBox.Text = prefs.ConstructionSubPath;
            CorrespondenceSubPathBox.Text = prefs.CorrespondenceSubPath;
            IssuedSubPathBox.Text = prefs.IssuedSubPath;
            MarkupsSubPathBox.Text = prefs.MarkupsSubPath;
            IncomingFolderPathBox.Text = prefs.IncomingFolderPath;
            QAPathBox.Text = prefs.QASubPath;
            ProjectFolderTemplatePathBox.Text = prefs.ProjectFolderTemplatePath;
        }

        /// <summary>
        /// Saves a folder path box when it loses focus. All the folder boxes share this handler, so it
        /// tells the box from the sender.
        /// </summary>
        private void updateFolderPref(object sender, RoutedEventArgs e)
        {
            var prefs = App._UserPreferences;
            string value = ((System.Windows.Controls.TextBox)sender).Text;
            // Each box is compared by reference. A sender that matches none of them changes
            // nothing, but the preferences are still saved.
            if (sender == ConstructionSubPathBox)
            {
                prefs.ConstructionSubPath = value;
            }
            else if (sender == CorrespondenceSubPathBox)
            {
                prefs.CorrespondenceSubPath = value;
            }
            else if (sender == IssuedSubPathBox)
            {
                prefs.IssuedSubPath = value;
            }
            else if (sender == MarkupsSubPathBox)
            {
                prefs.MarkupsSubPath = value;
            }
            else if (sender == IncomingFolderPathBox)
            {
                prefs.IncomingFolderPath = value;
            }
            else if (sender == QAPathBox)
            {
                prefs.QASubPath = value;
            }
            else if (sender == ProjectFolderTemplatePathBox)
            {
                prefs.ProjectFolderTemplatePath = value;
            }
            App._SaveAndLoadHandler.SaveUserPreferences();
        }

        private void MassEdit_Click(object sender, RoutedEventArgs e)
        {
            var win = new MassEditWindow(App._UserPreferences.Form15TreeText) { Owner = this };
            // Only a close with OK replaces the tree text.
            if (win.ShowDialog() != true) return;
            App._UserPreferences.Form15TreeText = win.EditedText;
            App._SaveAndLoadHandler.SaveUserPreferences();
        }

        private void ShowAccount()
        {
            AccountInfo a = App.CurrentAccount;
            // The UTC date is converted to local time before formatting, so 23:30 UTC on the 3rd
            // shows as the 4th in a zone ahead of UTC. It shows "-" when there is no account or no
            // date.
            string paidUntil = a?.PaidUntilUtc?.ToLocalTime().ToString("yyyy-MM-dd") ?? "-";
            Account_EmailText.Text = "Email: " + (a?.Email ?? "not signed in");
            Account_UidText.Text = "User id: " + (a?.Uid ?? "-");
            // Shows "free" when no account is loaded; the " (Pro)" suffix comes from FeatureGate's
            // paid flag, not from the account text.
            Account_PlanText.Text = "Plan: " + (a?.Plan ?? "free") + (FeatureGate.IsPaid ? " (Pro)" : "");
            Account_StatusText.Text = "Status: " + (a?.Status ?? "-");
            Account_PaidUntilText.Text = "Paid until: " + paidUntil;
            // The paid flag decides which section shows: the upgrade section or the cancel
            // section.
            Account_TierSection.Visibility = FeatureGate.IsPaid ? Visibility.Collapsed : Visibility.Visible;
            Account_CancelSection.Visibility = FeatureGate.IsPaid ? Visibility.Visible : Visibility.Collapsed;
            // Once a period-end cancel is set, the line shows the end date and the cancel button
            // is disabled, so it cannot be requested twice.
            Account_CancelInfoText.Text = a?.CancelAtPeriodEnd == true ? $"Ends on {paidUntil}." : "Renews at the end of each period.";
            Account_CancelButton.IsEnabled = a?.CancelAtPeriodEnd != true;
        }

        private void ShowAccountMessage(string text)
        {
            Account_MessageText.Text = text;
            Account_MessageBorder.Visibility = Visibility.Visible;
        }

        private async void Account_RefreshDevices_Click(object sender, RoutedEventArgs e) => await LoadDevicesAsync(true);

        /// <summary>
        /// Lists the account's devices. The licence server refuses a free account; asked for by the user,
        /// that refusal is explained with the upgrade prompt.
        /// </summary>
        private async Task LoadDevicesAsync(bool askedByUser)
        {
            try
            {
                // A null token is passed on when no one is signed in; the server refusing it lands
                // in the catch below.
                DevicesResponse r = await DeviceLicenseClient.ListDevicesAsync(App.CurrentAuth?.IdToken);
                // The server's device records are copied into view objects for the list.
                Account_DevicesListView.ItemsSource = r.Devices.Select(d => new DeviceInfoView
                {
                    Id = d.Id, Name = d.Name, WindowsUser = d.WindowsUser, WindowsDomain = d.WindowsDomain, LastSeenUtc = d.LastSeenUtc
                }).ToList();
                // For example, "Devices: 2 of 3".
                Account_DeviceSummaryText.Text = $"Devices: {r.DeviceCount} of {r.DeviceLimit}";
            }
            catch (Exception ex)
            {
                Account_DeviceSummaryText.Text = "Devices: not available";
                ShowAccountMessage("Could not load devices:\n" + ex.Message);
                // The upgrade prompt shows only for a refresh the user asked for on a free plan,
                // so opening the tab never raises it.
                if (askedByUser && !FeatureGate.IsPaid) FeatureGate.ShowUpgradePrompt("Managing your devices");
            }
        }

        /// <summary>
        /// Removes the selected device as ManageDevicesWindow does, then lists the devices again.
        /// </summary>
        private async void Account_DeactivateDevice_Click(object sender, RoutedEventArgs e)
        {
            if (!(Account_DevicesListView.SelectedItem is DeviceInfoView selected))
            {
                ShowAccountMessage("Please select a device to deactivate.");
                return;
            }
            if (MessageBox.Show($"Deactivate this device?\n\n{selected.Name}\n{selected.WindowsDomain}\\{selected.WindowsUser}",
                    "Deactivate Device", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            try
            {
                await DeviceLicenseClient.RemoveDeviceAsync(App.CurrentAuth?.IdToken, selected.Id);
                ShowAccountMessage("Device deactivated.");
                // The list is reloaded only after a removal succeeds; a failure leaves the old
                // list showing.
                await LoadDevicesAsync(false);
            }
            catch (Exception ex)
            {
                ShowAccountMessage("Failed to deactivate:\n" + ex.Message);
            }
        }

        private async void Account_Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Cancel your subscription at the end of the current period?", "Cancel Subscription",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            try
            {
                await StripeSubscriptionClient.CancelAtPeriodEndAsync(App.CurrentAuth?.IdToken);
                // The account is marked locally, so the redraw shows the end date and disables the
                // button without fetching the account again.
                App.CurrentAccount.CancelAtPeriodEnd = true;
                ShowAccount();
                ShowAccountMessage("Your subscription will end at the close of the current period.");
            }
            catch (Exception ex)
            {
                ShowAccountMessage("Could not cancel the subscription:\n" + ex.Message);
            }
        }

        private async void Account_Upgrade_Click(object sender, RoutedEventArgs e)
        {
            await App.RunSubscribeFlowFromApp(App.CurrentAuth?.IdToken);
            // The account lines are redrawn after the flow returns, whatever its outcome.
            ShowAccount();
        }

        private void Account_Logout_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Log out? You will be asked to sign in when Little Helper next starts.", "Log Out",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // Only the saved login is cleared; the current session continues until the next start.
            RalreNia.ClearSavedLogin();
            ShowAccountMessage("Logged out. Sign in again when Little Helper next starts.");
        }
    }
}
