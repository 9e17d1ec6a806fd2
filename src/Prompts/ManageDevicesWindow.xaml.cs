/*
 * Lists the account's registered devices, except the current one, so the user can deactivate one
 * when the device limit is reached. The constructor filters the list, and Deactivate removes the
 * selected device through DeviceLicenseClient with the stored token, then rebinds the list without
 * it. Continue closes with a true DialogResult whether or not anything was removed.
 */
using LittleHelper.Scripts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;

namespace LittleHelper.Prompts
{
    public partial class ManageDevicesWindow : Window
    {
        private readonly string _idToken;
        private readonly string _currentDeviceId;
        private readonly int _deviceLimit;

        public ManageDevicesWindow(
            string idToken,
            string currentDeviceId,
            int deviceLimit,
            List<DeviceInfo> devices)
        {
            InitializeComponent();

            _idToken = idToken;
            _currentDeviceId = currentDeviceId;
            _deviceLimit = deviceLimit;

            LimitText.Text =
                $"Device limit: {_deviceLimit}. Please remove one device to continue.";

            // Never show the current device
            DevicesList.ItemsSource = devices
                .Where(d => !string.Equals(
                    d.Id,
                    _currentDeviceId,
                    StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        private async void Deactivate_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = "";

            // ErrorText doubles as a status line: cleared first, then set to a prompt, a green
            // success note or a red failure.
            if (!(DevicesList.SelectedItem is DeviceInfo selected))
            {
                ErrorText.Text = "Please select a device to deactivate.";
                return;
            }

            if (MessageBox.Show(
                $"Deactivate this device?\n\n{selected.Name}\n{selected.WindowsDomain}\\{selected.WindowsUser}",
                "Deactivate Device",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                // The shown list changes only after this call succeeds, so on failure the device
                // stays listed.
                await DeviceLicenseClient.RemoveDeviceAsync(_idToken, selected.Id);

                // The constructor assigned a List built by ToList, so the cast normally succeeds;
                // assigning a new filtered list makes the control show the removal.
                var list = (DevicesList.ItemsSource as List<DeviceInfo>)
                           ?? new List<DeviceInfo>();

                list = list.Where(d => d.Id != selected.Id).ToList();
                DevicesList.ItemsSource = list;

                ErrorText.Text =
                    "Device deactivated. Click Continue to proceed.";
                ErrorText.Foreground =
                    System.Windows.Media.Brushes.LightGreen;
            }
            catch (Exception ex)
            {
                ErrorText.Text = "Failed to deactivate:\n" + ex.Message;
                ErrorText.Foreground =
                    System.Windows.Media.Brushes.IndianRed;
            }
        }

        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
