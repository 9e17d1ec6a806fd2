/*
 * Keeps a local list of site inspections, each a folder under Documents\Little Helper\Inspections
 * with an InspectionInfo.txt. Folders are read into open and completed collections that back two
 * list views. A job code typed in MainTextBox is looked up through SetJobInfo before an inspection
 * is added or a job folder opened. Starting the selected inspection sets currentInspectionInfo,
 * and while it is non-null the selection handlers and Window_MouseDown leave the selection alone.
 * Finishing moves the inspection to the completed list, and uploading sends each completed one to
 * its job folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using LittleHelper.Prompts;


namespace LittleHelper
{
    public partial class SiteToolsWindow : Window
    {

        /// <summary>
        /// Root folder under the user's Documents; Settings_Click opens it, and it is passed to
        /// CreateNewInspection.
        /// </summary>
        string installedFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + @"\Little Helper";
        /// <summary>
        /// Holds one subfolder per inspection; it is built in the constructor from installedFolder.
        /// </summary>
        string inspectionFolder;

        /// <summary>
        /// Result of the last SetJobInfo call; it is null when the typed code was too short.
        /// </summary>
        jobInfo currentJobInfo;
        /// <summary>
        /// The inspection in progress, or null when none is running; several handlers test this
        /// null to know whether an inspection is active.
        /// </summary>
        inspectionInfo currentInspectionInfo;

        /// <summary>
        /// Last entry picked in the open list; Start and Remove act on it.
        /// </summary>
        inspectionInfo selectedInspectionInfo;
        inspectionInfo selectedCompletedInspectionInfo;

        /// <summary>
        /// These collections are set as the list views' DataContext, so adding and removing here
        /// updates the views.
        /// </summary>
        ObservableCollection<inspectionInfo> currentInspectionList = new ObservableCollection<inspectionInfo>();
        ObservableCollection<inspectionInfo> currentCompletedInspectionList = new ObservableCollection<inspectionInfo>();

        public SiteToolsWindow()
        {

            // Built here rather than in a field initializer, because C# does not let one instance
            // field initializer read another.
            inspectionFolder = installedFolder + @"\Inspections";
            InitializeComponent();
            // The inspection's standard recipient lists are read from the server.
            App.serverString = RalreNia.GetServerString(App.userInfoText);

            // Creating the folder first keeps Directory.GetDirectories in LoadExistingInspections
            // from failing on a first run.
            if (!Directory.Exists(inspectionFolder)) { Directory.CreateDirectory(inspectionFolder); }

            Inspection_ListView.DataContext = currentInspectionList;
            CompletedInspection_ListView.DataContext = currentCompletedInspectionList;

            LoadExistingInspections();

        }

        private void LoadExistingInspections()
        {

            // Both lists are cleared so that a repeated load does not list the same inspections
            // twice.
            currentInspectionList.Clear();
            currentCompletedInspectionList.Clear();

            foreach (string inspections in Directory.GetDirectories(inspectionFolder))
            {

                inspectionInfo i = new inspectionInfo();

                // A subfolder counts as an inspection only if it holds this file; otherwise the
                // user gets an error box and the folder is skipped.
                string currentInspectionInfoPath = inspections + @"\InspectionInfo.txt";

                if (File.Exists(currentInspectionInfoPath))
                {

                    i.GetInspectionInfo(currentInspectionInfoPath);

                    // The completed flag read from the file decides which list the inspection
                    // joins.
                    if (!i.inspectionCompleted) { currentInspectionList.Add(i); } else { currentCompletedInspectionList.Add(i); }

                }
                else { MessageBox.Show("Inspection File Error. Check Directory."); }


            }

        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the window background clears the selection and disables Start, but only
            // when no inspection is running.
            if (currentInspectionInfo == null) { Inspection_ListView.UnselectAll(); CurrentInspectionButton_Start.IsEnabled = false; SelectedTextBlock.Text = ""; }
            if (e.LeftButton == MouseButtonState.Pressed) { DragMove(); }
        }

        private void CloseButton_MouseDown(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void AddInspection_Click(object sender, RoutedEventArgs e)
        {

            await SetJobInfo();
            // A null or invalid job lookup ends the click quietly, without a message.
            if (currentJobInfo == null || !currentJobInfo.Valid) { return; }

            inspectionInfo i = new inspectionInfo();
            i.CreateNewInspection(currentJobInfo, installedFolder, inspectionFolder);
            // A null jobNumber after creation is treated as the inspection not having been made,
            // so nothing is listed.
            if (i.jobNumber != null) { currentInspectionList.Add(i); }

        }

        private async void OpenJobFolder_Click(object sender, RoutedEventArgs e)
        {

            await SetJobInfo();
            if (currentJobInfo == null || !currentJobInfo.Valid) { return; }

            RalreNia.OpenFolder(currentJobInfo.mainFolderPath);


        }

        private void OpenCamera_Click(object sender, RoutedEventArgs e)
        {

            // UseShellExecute lets the shell resolve the camera protocol URI, which cannot be
            // launched as a plain executable.
            Process.Start(new ProcessStartInfo("microsoft.windows.camera:") { UseShellExecute = true });


        }

        private void RemoveInspetion_Click(object sender, RoutedEventArgs e)
        {
            if (selectedInspectionInfo != null)
            {

                // The loop walks a copy because Remove changes the collection during the loop.
                // Only the selected entry is matched, so other inspections of the same job keep
                // their folders.
                foreach (inspectionInfo c in currentInspectionList.ToList())
                {
                    // Reference equality is used, so only the exact selected object matches.
                    if (c == selectedInspectionInfo)
                    {
                        System.Windows.Forms.DialogResult d = System.Windows.Forms.MessageBox.Show("Are you sure you want to delete " + selectedInspectionInfo.address + ".", "Check", System.Windows.Forms.MessageBoxButtons.YesNo);
                        if (d == System.Windows.Forms.DialogResult.Yes)
                        {
                            currentInspectionList.Remove(c);
                            // The recursive delete removes the inspection folder together with
                            // everything inside it.
                            Directory.Delete(c.localInspectionFolder, true);
                        }
                        else if (d == System.Windows.Forms.DialogResult.No) { return; }
                        
                    }
                }
            }


        }

        public async System.Threading.Tasks.Task SetJobInfo()
        {

            currentJobInfo = null;
            // Codes of five or more characters are looked up; "1234" leaves currentJobInfo null,
            // and callers then return early.
            if (MainTextBox.Text.Length > 4) { currentJobInfo = await RalreNia.getJobInfoFromJobCode(MainTextBox.Text); }

        }

       

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // Typed command words in MainTextBox switch the action; any other text opens the two
            // folders below.
            if (MainTextBox.Text == "SetAsNormal")
            {

                RalreNia.SetEnviroment(App.userInfoText, "Normal");
                MainWindow w = new MainWindow();
                w.Show();
                Close();

                return;

            }
            else if (MainTextBox.Text == "CheckServer") { RalreNia.CheckServerString(); return; }
            

            RalreNia.OpenFolder(installedFolder);
            // The Camera Roll under Pictures is opened alongside the tool's own folder.
            RalreNia.OpenFolder(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + @"\Camera Roll");
        }

        private void StartButton_Click(object sender, RoutedEventArgs e)
        {

            if (selectedInspectionInfo != null)
            {

                // Setting this field locks the selection, because both SelectionChanged handlers
                // ignore changes while it is non-null.
                currentInspectionInfo = selectedInspectionInfo;

                // The list stops taking focus, and only the in-progress buttons are enabled, until
                // Finish or Exit reverses this.
                Inspection_ListView.Focusable = false;
                CurrentInspectionButton_Start.IsEnabled = false;
                CurrentInspectionButton_OpenFolder.IsEnabled = true;
                CurrentInspectionButton_OpenCamera.IsEnabled = true;
                CurrentInspectionButton_FinishInspection.IsEnabled = true;
                CurrentInspectionButton_ExitInspection.IsEnabled = true;

                currentInspectionInfo.OpenInspectionDocuments();

            }



        }

        private void FinishButton_Click(object sender, RoutedEventArgs e)
        {

            System.Windows.Forms.DialogResult d = System.Windows.Forms.MessageBox.Show("The inspection is complete at " + currentInspectionInfo.address + ".", "Check", System.Windows.Forms.MessageBoxButtons.YesNo);
            if (d != System.Windows.Forms.DialogResult.Yes) { return; }

            string inspectionScope;
            bool loop = false;
            // The scope dialog is shown again until it returns a non-empty scope, which is then
            // stored on the inspection.
            while (!loop)
            {

                InspectedItemsWindow w = new InspectedItemsWindow();
                w.ShowDialog();

                inspectionScope = w.inspectionScope;
                if (string.IsNullOrEmpty(inspectionScope)) { MessageBox.Show("Please enter scope of inspection to continue"); }
                else { loop = true; currentInspectionInfo.scope = inspectionScope; }

            }


            // Photos are fetched before FinishInspection, so the finished inspection has them.
            currentInspectionInfo.FetchPhotos();
            // Finishing ends in the inspection email; Outlook's errors are shown, the inspection stays finished.
            try { currentInspectionInfo.FinishInspection(); }
            catch (System.Runtime.InteropServices.COMException ex) { MessageBox.Show("Outlook Error: " + ex.Message); }
            // The inspection moves from the open list to the completed list even if the Outlook
            // step failed.
            currentInspectionList.Remove(currentInspectionInfo);
            currentCompletedInspectionList.Add(currentInspectionInfo);


            Inspection_ListView.Focusable = true;
            CurrentInspectionButton_Start.IsEnabled = false;
            CurrentInspectionButton_OpenFolder.IsEnabled = false;
            CurrentInspectionButton_OpenCamera.IsEnabled = false;
            CurrentInspectionButton_FinishInspection.IsEnabled = false;
            CurrentInspectionButton_ExitInspection.IsEnabled = false;
            SelectedTextBlock.Text = "";
            // This is cleared last, which lets selection work again.
            currentInspectionInfo = null;

        }

        private void InspectionView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            ListView s = sender as ListView;
            if (s.SelectedItems.Count > 0 && currentInspectionInfo == null)
            {
                selectedInspectionInfo = (inspectionInfo)s.SelectedItems[0];
                // The label shows the job number and scope, for example "J100, Roof".
                SelectedTextBlock.Text = selectedInspectionInfo.jobNumber + ", " + selectedInspectionInfo.scope;
                CurrentInspectionButton_Start.IsEnabled = true;
            }


        }

        private void ExitInspectionButton_Click(object sender, RoutedEventArgs e)
        {

            // Leaving without finishing still gathers photos; Start stays enabled because
            // selectedInspectionInfo is kept.
            currentInspectionInfo.FetchPhotos();
            currentInspectionInfo = null;
            Inspection_ListView.Focusable = true;
            CurrentInspectionButton_Start.IsEnabled = true;
            CurrentInspectionButton_OpenFolder.IsEnabled = false;
            CurrentInspectionButton_OpenCamera.IsEnabled = false;
            CurrentInspectionButton_FinishInspection.IsEnabled = false;
            CurrentInspectionButton_ExitInspection.IsEnabled = false;
            SelectedTextBlock.Text = "";

        }

        private void OpenInspectionJobFolder_Click(object sender, RoutedEventArgs e)
        {

            RalreNia.OpenFolder(currentInspectionInfo.localInspectionFolder);

        }

        private async void UploadInspections_Click(object sender, RoutedEventArgs e)
        {

            // A copy is looped over because entries are removed as they upload; lookups run one
            // after another.
            foreach (inspectionInfo cci in currentCompletedInspectionList.ToList())
            {

                jobInfo jobInfo = await RalreNia.getJobInfoFromJobCode(cci.jobNumber);

                // Only jobs whose main folder can be reached are uploaded and removed; others stay
                // listed for a later try.
                if (Directory.Exists(jobInfo.mainFolderPath))
                {

                    cci.UploadInspection(jobInfo);
                    currentCompletedInspectionList.Remove(cci);

                    MessageBox.Show(jobInfo.jobNumberAndJobAddress + " Inspection Uploaded.");

                }
                else { MessageBox.Show("Error, Please check server connection"); }

                
            }

            

        }

        private void CompletedInspectionView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            
            ListView s = sender as ListView;
            // Picking a completed inspection only updates the label; no button depends on it.
            if (s.SelectedItems.Count > 0 && currentInspectionInfo == null)
            {
                selectedCompletedInspectionInfo = (inspectionInfo)s.SelectedItems[0];
                SelectedTextBlock.Text = selectedCompletedInspectionInfo.jobNumber + ", " + selectedCompletedInspectionInfo.scope;
            }

        }

        private void MainWindowSwitch_Click(object sender, RoutedEventArgs e)
        {

            System.Windows.Forms.DialogResult d = System.Windows.Forms.MessageBox.Show("Would you like to change to main window?", "Check", System.Windows.Forms.MessageBoxButtons.YesNo);
            if (d == System.Windows.Forms.DialogResult.Yes)
            {

                // The same switch as the "SetAsNormal" command in Settings_Click, here after a Yes
                // answer.
                RalreNia.SetEnviroment(App.userInfoText, "Normal");
                MainWindow w = new MainWindow();
                w.Show();
                Close();

                return;

            }

        }
    }
}
