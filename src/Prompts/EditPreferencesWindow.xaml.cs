/*
 * Edits the shared App._UserPreferences object: name, company, user name, save folders and a list
 * of project roots. The roots are copied into a working collection on load and changed through
 * add, edit and remove buttons; the stored preferences get them only on Save. Save runs
 * ValidateInputs, writes every field back, rebuilds the job cache and awaits a full reindex before
 * closing with DialogResult true. If no preferences exist, a new object is created and assigned to
 * App._UserPreferences when the window opens, even if the user later cancels.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LittleHelper.Scripts;
using Ookii.Dialogs.Wpf;

namespace LittleHelper.Prompts
{
    public partial class EditPreferencesWindow : Window
    {
        /// <summary>
        /// This is the working copy bound to the list. It reaches the preferences only in
        /// btnSave_Click.
        /// </summary>
        private readonly ObservableCollection<ProjectRoot> _roots = new ObservableCollection<ProjectRoot>();

        public EditPreferencesWindow()
        {
            InitializeComponent();
            LoadExistingPreferences();
        }

        private void LoadExistingPreferences()
        {
            if (App._UserPreferences == null)
            {
                txtStatus.Text = "No preferences were found. A new preferences file will be created.";
                App._UserPreferences = new UserPreferences();
            }

            UserPreferences pr = App._UserPreferences;

            txtName.Text = pr.Name ?? "";
            txtCompany.Text = pr.Company ?? "";
            txtUsername.Text = pr.userName ?? Environment.UserName;
            txtServerSaveLocation.Text = pr.ServerSaveLocation ?? "";
            txtLocalSaveLocation.Text = pr.localSaveLocation ?? "";

            _roots.Clear();
            if (pr.ProjectRoots != null && pr.ProjectRoots.Count > 0)
            {
                // Each root is copied, so edits made here do not reach the stored roots until
                // Save.
                foreach (ProjectRoot r in pr.ProjectRoots)
                    _roots.Add(new ProjectRoot { Directory = r.Directory, ExampleJobFolder = r.ExampleJobFolder, MaxIndexDepth = r.MaxIndexDepth });
            }
            else if (!string.IsNullOrWhiteSpace(pr.ProjectDirectory))
            {
                // When no root list exists, the single ProjectDirectory, ExampleJobFolder and
                // MaxIndexDepth fields become one root.
                _roots.Add(new ProjectRoot { Directory = pr.ProjectDirectory, ExampleJobFolder = pr.ExampleJobFolder ?? "", MaxIndexDepth = pr.MaxIndexDepth });
            }

            lstRoots.ItemsSource = _roots;
            _roots.CollectionChanged += (s, e) => {};
        }

        private void btnAddRoot_Click(object sender, RoutedEventArgs e)
        {
            ProjectRoot r = PromptForRoot(null);
            if (r != null)
            {
                _roots.Add(r);
                txtStatus.Text = "Project directory added.";
            }
        }

        private void btnEditRoot_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button carries its ProjectRoot in Tag; any other sender is ignored.
            if (!((sender as System.Windows.Controls.Button)?.Tag is ProjectRoot existing)) return;
            ProjectRoot r = PromptForRoot(existing);
            if (r != null)
            {
                // Values are copied onto the existing object so it keeps its place in the list.
                // Refresh then redraws the rows.
                existing.Directory = r.Directory;
                existing.ExampleJobFolder = r.ExampleJobFolder;
                existing.MaxIndexDepth = r.MaxIndexDepth;
                lstRoots.Items.Refresh();
                txtStatus.Text = "Project directory updated.";
            }
        }

        private void btnRemoveRoot_Click(object sender, RoutedEventArgs e)
        {
            if (!((sender as System.Windows.Controls.Button)?.Tag is ProjectRoot r)) return;
            if (_roots.Contains(r))
            {
                _roots.Remove(r);
                txtStatus.Text = "Project directory removed.";
            }
        }

        private ProjectRoot PromptForRoot(ProjectRoot existing)
        {
            var w = new AddEditProjectRootWindow(existing) { Owner = this };
            bool? result = w.ShowDialog();
            // A null result means the dialog was cancelled or closed, so callers add or change
            // nothing.
            return result == true ? w.Result : null;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateInputs())
                return;

            UserPreferences pr = App._UserPreferences;

            pr.Name = txtName.Text.Trim();
            pr.Company = txtCompany.Text.Trim();
            pr.userName = txtUsername.Text.Trim();
            pr.ServerSaveLocation = txtServerSaveLocation.Text.Trim();
            pr.localSaveLocation = txtLocalSaveLocation.Text.Trim();
            // ToList takes a snapshot, so the stored roots do not track later changes to the
            // working collection.
            pr.ProjectRoots = _roots.ToList();
            pr.HasCompletedFirstRun = true;

            // The cache is rebuilt after the new roots are assigned, so indexing walks the updated
            // directories. The window stays open until the awaited reindex finishes.
            App.AppServices.RecreateJobCache();
            await IndexingProgressWindow.ShowAndRefreshAllJobsAsync(App.AppServices.JobCache);

            txtStatus.Text = "Saved successfully.";
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, whose message is shown. For example,
        /// a root with MaxIndexDepth 0 fails even when its folder exists.
        /// </summary>
        private bool ValidateInputs()
        {
            if (string.IsNullOrWhiteSpace(txtName.Text))
            {
                txtStatus.Text = "Name is required.";
                return false;
            }

            if (_roots.Count == 0)
            {
                txtStatus.Text = "At least one Project Directory is required.";
                return false;
            }
            foreach (ProjectRoot r in _roots)
            {
                if (string.IsNullOrWhiteSpace(r.Directory) || !Directory.Exists(r.Directory))
                {
                    txtStatus.Text = "Project directory not found:\n" + r.Directory;
                    return false;
                }
                if (r.MaxIndexDepth <= 0)
                {
                    txtStatus.Text = "Index depth is invalid for:\n" + r.Directory;
                    return false;
                }
            }

            if (string.IsNullOrWhiteSpace(txtLocalSaveLocation.Text) || !Directory.Exists(txtLocalSaveLocation.Text))
            {
                txtStatus.Text = "Local Save Location must be a valid folder.";
                return false;
            }

            // The server location is optional: blank passes, and only a path that is filled in but
            // missing fails.
            if (!string.IsNullOrWhiteSpace(txtServerSaveLocation.Text) &&
                !Directory.Exists(txtServerSaveLocation.Text))
            {
                txtStatus.Text = "Server Save Location path does not exist.";
                return false;
            }

            txtStatus.Text = "Looks good. Saving...";
            return true;
        }

        private void btnBrowseServerSaveLocation_Click(object sender, RoutedEventArgs e)
        {
            string picked = BrowseFolder("Select Server Save Location", txtServerSaveLocation.Text);
            if (!string.IsNullOrEmpty(picked))
            {
                txtServerSaveLocation.Text = picked;
                txtStatus.Text = "Server save location updated.";
            }
        }

        private void btnBrowseLocalSaveLocation_Click(object sender, RoutedEventArgs e)
        {
            string picked = BrowseFolder("Select Local Save Location", txtLocalSaveLocation.Text);
            if (!string.IsNullOrEmpty(picked))
            {
                txtLocalSaveLocation.Text = picked;
                txtStatus.Text = "Local save location updated.";
            }
        }

        private string BrowseFolder(string title, string initialPath)
        {
            // A blank pick returns null, so the browse handlers leave the text box unchanged.
            string selected = RalreNia.BrowseForFolder(title, initialPath, this);
            if (string.IsNullOrWhiteSpace(selected)) return null;
            return DrivePathResolver.ResolveToUNC(selected);
        }
    }
}
