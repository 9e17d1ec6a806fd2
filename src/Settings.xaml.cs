/*
 * Edits the website and spreadsheet link lists held as static collections on MainWindow, writes
 * colour and feature choices into App._UserPreferences, and asks the main window to refresh after
 * each appearance change. Both list boxes bind to those shared collections in the constructor, so
 * an add or remove here changes what every other reader of the lists sees. The close button hides
 * the window so the same instance can be shown again. Switching to site tools opens the new window
 * before closing this one and the main window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;


namespace LittleHelper
{
    public partial class Settings : Window
    {
        public Settings()
        {
            InitializeComponent();
            //set data for web and spreadsheet listboxes

            WebsiteListBox.DataContext = MainWindow.websiteList;
            SpreadsheetListBox.DataContext = MainWindow.spreadsheetList;
        }

        public void LoadUI()
        {
        }

        private void CloseButton_MouseDown(object sender, RoutedEventArgs e)
        {
            // Hide keeps the window object alive for the next time it is shown, because a WPF
            // window that has been closed cannot be shown again.
            Hide();
        }

        private void AddWebsite_Click(object sender, RoutedEventArgs e)
        {
            WebsiteInfo websiteItem = new WebsiteInfo();
            websiteItem.label = websiteLabelInput.Text;
            websiteItem.websiteURL = websiteURLInput.Text;

            // Validate the label and the URL
            if (websiteItem.label != "" && Uri.IsWellFormedUriString(websiteItem.websiteURL, UriKind.Absolute))
            {
                MainWindow.websiteList.Add(websiteItem);
            }
            else
            {
                // Display an error message for invalid input
                System.Windows.MessageBox.Show("Please try again");
            }

            // Clear the input fields
            websiteURLInput.Text = "http://";
            // Both inputs are reset whatever the outcome, so a rejected entry must be typed again,
            // and the URL box is refilled with the scheme prefix.
            websiteLabelInput.Text = "";
        }

        private void RemoveWebsite_Click(object sender, RoutedEventArgs e)
        {
            // The label match is exact and case-sensitive, and every item with that label is
            // removed, so duplicate labels all go at once; found records whether any matched.
            bool found = false;
            if (websiteLabelInput.Text != "" && websiteLabelInput.Text != null)
            {
                // ToList iterates over a copy, so removing from the live list inside the loop does
                // not change the collection being enumerated, which would throw.
                foreach (WebsiteInfo item in MainWindow.websiteList.ToList())
                {
                    if (item.label == websiteLabelInput.Text)
                    {
                        MainWindow.websiteList.Remove(item);
                        found = true;
                    }
                }
            }
            else
            {
                System.Windows.MessageBox.Show("Please enter label to delete");
                return;
            }

            // When nothing matched, the label is left in the box so the user can correct it.
            if (!found)
            {
                System.Windows.MessageBox.Show("Please Check Label");
                return;
            }


            // Clear the input fields
            websiteLabelInput.Text = "";
        }
        private void SpreadsheetFileDialog_Click(object sender, RoutedEventArgs e)
        {
            // Only the chosen file's full path is copied into the box; the file is not opened or
            // checked, and cancelling leaves the box unchanged.
            System.Windows.Forms.OpenFileDialog file = new System.Windows.Forms.OpenFileDialog();
            file.Multiselect = false;
            if (file.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Get the filename of the selected file
                spreadsheetURLInput.Text = file.FileName;
            }
        }

        private void AddSpreadsheet_Click(object sender, RoutedEventArgs e)
        {
            // Both fields only need to be non-empty; the path is not checked against the file
            // system, and both boxes are cleared afterwards whether or not the item was added.
            if (spreadsheetLabelInput.Text != "" && spreadsheetURLInput.Text != "")
                MainWindow.spreadsheetList.Add(new QuickFileLink { label = spreadsheetLabelInput.Text, path = spreadsheetURLInput.Text });
            else
                System.Windows.MessageBox.Show("Please try again");
            spreadsheetLabelInput.Text = spreadsheetURLInput.Text = "";
        }

        private void RemoveSpreadsheet_Click(object sender, RoutedEventArgs e)
        {
            // Matches are collected with ToList before any removal; an empty or unmatched label
            // removes nothing and shows no message.
            foreach (QuickFileLink item in MainWindow.spreadsheetList.Where(i => i.label == spreadsheetLabelInput.Text).ToList())
                MainWindow.spreadsheetList.Remove(item);
            spreadsheetLabelInput.Text = "";
        }
        private void ColorBackground_Changed(object sender, RoutedPropertyChangedEventArgs<Color?> e)
        {
            System.Windows.Media.Color selectedBackgroundColor = (System.Windows.Media.Color)BackgroundColorPicker.SelectedColor;
            // The colour becomes a #RRGGBB string with alpha dropped, and X2 gives two uppercase
            // hex digits per channel. For example, R=255, G=128, B=10 gives "#FF800A".
            string hexValue = "#" + selectedBackgroundColor.R.ToString("X2") + selectedBackgroundColor.G.ToString("X2") + selectedBackgroundColor.B.ToString("X2");
            App._UserPreferences.backgroundColour = hexValue;

            // The preference is stored before the main window is asked to update, so the update
            // runs with the new value already in place.
            MainWindow.MainWindowInstance.UpdateAppearance();
        }
        private void ColorForeground_Changed(object sender, RoutedPropertyChangedEventArgs<Color?> e)
        {
            System.Windows.Media.Color selectedForegroundColor = (System.Windows.Media.Color)ForegrounddColorPicker.SelectedColor;
            // This uses the same conversion as the background handler, so alpha is discarded here
            // too.
            string hexValue = "#" + selectedForegroundColor.R.ToString("X2") + selectedForegroundColor.G.ToString("X2") + selectedForegroundColor.B.ToString("X2");
            App._UserPreferences.foregroundColour = hexValue;
            MainWindow.MainWindowInstance.UpdateAppearance();
        }

        private void changeToSiteTool_BTN_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.DialogResult dialogResult = System.Windows.Forms.MessageBox.Show("Would you like to change to site tool?", "Check", System.Windows.Forms.MessageBoxButtons.YesNo);
            if (dialogResult == System.Windows.Forms.DialogResult.Yes)
            {
                RalreNia.SetEnviroment(App.userInfoText, "SiteTools");

                // Open the window
                SiteToolsWindow siteToolsWindow = new SiteToolsWindow();
                siteToolsWindow.Show();
                // Making the new window Application.Current.MainWindow before the two old windows
                // close keeps the application pointing at an open main window; under
                // ShutdownMode.OnMainWindowClose this stops the app from exiting.
                Application.Current.MainWindow = siteToolsWindow;

                // This settings window closes first, then the main window is closed through its
                // static instance.
                this.Close();
                MainWindow.MainWindowInstance.Close();
            }
        }

        // A toggle's place in its panel is its index in FeatureEnabled.
        private void FeatureCB_Click(object sender, RoutedEventArgs e)
        {
            CheckBox toggle = (CheckBox)sender;
            // For example, the third checkbox in the panel writes FeatureEnabled[2]. The IsChecked
            // == true test maps both unchecked and indeterminate (null) to false. FeatureEnabled
            // must have at least as many entries as the panel has children.
            App._UserPreferences.FeatureEnabled[((Panel)toggle.Parent).Children.IndexOf(toggle)] = toggle.IsChecked == true;
            MainWindow.MainWindowInstance.UpdateAppearance();
        }

        private void Border_Loaded(object sender, RoutedEventArgs e)
        {
            // This reverses FeatureCB_Click: the first child of ShortcutCanvas is taken as the
            // toggle panel, and checkbox i is set from FeatureEnabled[i]. Every child must be a
            // CheckBox, in the same order FeatureCB_Click relies on.
            var toggles = ((Panel)ShortcutCanvas.Children[0]).Children;
            for (int i = 0; i < toggles.Count; i++)
                ((CheckBox)toggles[i]).IsChecked = App._UserPreferences.FeatureEnabled[i];
        }
        private void OnNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            RalreNia.OpenURL(e.Uri.AbsoluteUri);
            // Marking the event handled stops further routing after RalreNia.OpenURL has been
            // given the absolute URI.
            e.Handled = true;
        }

        private void OpenManual_BTN_Click(object sender, RoutedEventArgs e)
        {
            string manualPath = @"G:\\Little Helper\\Little Helper Manual and FAQ.pdf";
            // The manual is opened through the shell, as RalreNia opens files; false means it is not there.
            if (!RalreNia.OpenFolder(manualPath))
            {
                // The message includes the path exactly as written, so the user can see where the
                // manual was looked for.
                System.Windows.MessageBox.Show("Could not find the manual at " + manualPath);
            }
        }
    }
}
