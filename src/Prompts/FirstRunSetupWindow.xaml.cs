/*
 * Collects first-run settings: the user's name, the computer username prefilled from
 * Environment.UserName, a local save folder and a list of project roots added or edited through
 * AddEditProjectRootWindow. Every text edit and list change re-runs validation silently, which
 * enables Continue and fills the status text. Continue validates again, this time showing the
 * first error, then creates the save folder and closes with DialogResult true. Callers read the
 * public properties after the dialog returns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LittleHelper.Scripts;


namespace LittleHelper.Prompts
{
    public partial class FirstRunSetupWindow : Window
    {
        /// <summary>
        /// Text is trimmed, and a null Text becomes "", so the whitespace checks in validation see
        /// an empty string.
        /// </summary>
        public string UserNameEntered => txtName.Text?.Trim() ?? "";
        public string ComputerUsername => txtUsername.Text?.Trim() ?? "";
        public string LocalSaveLocation => txtLocalSaveLocation.Text?.Trim() ?? "";

        /// <summary>
        /// ToList returns a new list on each read, but it holds the same ProjectRoot objects as the
        /// window.
        /// </summary>
        public List<ProjectRoot> ProjectRoots => _roots.ToList();

        private readonly ObservableCollection<ProjectRoot> _roots = new ObservableCollection<ProjectRoot>();

        public FirstRunSetupWindow(SetupDefaults defaults = null)
        {
            InitializeComponent();

            // The username field is not checked by ValidateInputs and has no TextChanged handler,
            // so editing it never changes the Continue state.
            txtUsername.Text = Environment.UserName;
            txtStatus.Text = "Fill in your details and add at least one project directory.";

            // Defaults to a "Little Helper Local" folder under Documents; the folder is only
            // created when Continue succeeds.
            txtLocalSaveLocation.Text = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal),
                "Little Helper Local"
            );

            lstRoots.ItemsSource = _roots;
            // Adds and removes revalidate through this handler, but editing a root's properties
            // does not raise it, so the edit handler calls UpdateValidationUI itself.
            _roots.CollectionChanged += (s, e) => UpdateValidationUI();

            txtName.TextChanged += AnyFieldChanged;
            txtLocalSaveLocation.TextChanged += AnyFieldChanged;

            this.Loaded += (s, e) => txtName.Focus();

            // The CollectionChanged handler is already attached here, so each seeded root also
            // triggers a validation pass.
            if (defaults?.ProjectRoots != null)
            {
                foreach (var root in defaults.ProjectRoots)
                    _roots.Add(root);
            }

            // Sets the button and status text for the case where no default roots were added.
            UpdateValidationUI();
        }

        private void btnAddRoot_Click(object sender, RoutedEventArgs e)
        {
            var newRoot = PromptForNewRoot();
            if (newRoot != null)
            {
                _roots.Add(newRoot);
                UpdateValidationUI();
            }
        }

        private void btnEditRoot_Click(object sender, RoutedEventArgs e)
        {
            // Each row's Edit button carries its ProjectRoot in Tag; a missing or wrong Tag makes
            // the click do nothing.
            if (!((sender as Button)?.Tag is ProjectRoot root)) return;

            var updated = PromptForNewRoot(root);
            if (updated != null)
            {
                // Copies the values into the existing object, so its place in the list is kept;
                // the collection reports no change, so the list is refreshed by hand to redraw the
                // row.
                root.Directory = updated.Directory;
                root.ExampleJobFolder = updated.ExampleJobFolder;
                root.MaxIndexDepth = updated.MaxIndexDepth;
                lstRoots.Items.Refresh();
                UpdateValidationUI();
            }
        }

        private void btnRemoveRoot_Click(object sender, RoutedEventArgs e)
        {
            // The Contains check ignores a Tag whose root is no longer in the list.
            if ((sender as Button)?.Tag is ProjectRoot root && _roots.Contains(root))
            {
                _roots.Remove(root);
                UpdateValidationUI();
            }
        }

        private void lstRoots_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private ProjectRoot PromptForNewRoot(ProjectRoot existing = null)
        {
            var dlg = new AddEditProjectRootWindow(existing) { Owner = this };
            // ShowDialog returns a nullable bool; only true yields Result, so a cancel or close
            // returns null and callers change nothing.
            return dlg.ShowDialog() == true ? dlg.Result : null;
        }

        // ========================================================
        // BROWSE BUTTONS 
        // ========================================================

        private void BtnBrowseLocalSaveLocation_Click(object sender, RoutedEventArgs e)
        {
            // An empty result from a cancel or a failed browse leaves the current text unchanged.
            var path = BrowseForFolder("Select Local Save Location", LocalSaveLocation);
            if (!string.IsNullOrWhiteSpace(path))
            {
                txtLocalSaveLocation.Text = path;
                UpdateValidationUI();
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            // Shows a message box only for the first rule that fails, then keeps the window open.
            if (!ValidateInputs(showErrors: true)) return;

            try
            {
                // CreateDirectory also succeeds when the folder already exists; any exception
                // keeps the dialog open.
                Directory.CreateDirectory(LocalSaveLocation);
            }
            catch (Exception ex)
            {
                ShowError("Could not create save location folder:\n" + ex.Message);
                return;
            }

            DialogResult = true;
            Close();
        }


        private void AnyFieldChanged(object sender, TextChangedEventArgs e) => UpdateValidationUI();

        private void UpdateValidationUI()
        {
            // Runs on every keystroke and checks Directory.Exists for each root each time.
            btnContinue.IsEnabled = ValidateInputs(showErrors: false);
            txtStatus.Text = btnContinue.IsEnabled ? "Ready to continue." : GetMissingFieldsSummary();
        }

        private bool ValidateInputs(bool showErrors)
        {
            if (string.IsNullOrWhiteSpace(UserNameEntered))
            {
                if (showErrors) ShowError("Name is required.");
                return false;
            }

            if (_roots.Count == 0)
            {
                if (showErrors) ShowError("Please add at least one Project Directory.");
                return false;
            }

            foreach (var root in _roots)
            {
                // A root with depth 0 or below fails even if its directory exists.
                if (string.IsNullOrWhiteSpace(root.Directory) || !Directory.Exists(root.Directory))
                {
                    if (showErrors) ShowError($"Project directory does not exist:\n{root.Directory}");
                    return false;
                }

                if (root.MaxIndexDepth <= 0)
                {
                    if (showErrors) ShowError($"Index depth could not be calculated for:\n{root.Directory}");
                    return false;
                }
            }

            if (string.IsNullOrWhiteSpace(LocalSaveLocation))
            {
                if (showErrors) ShowError("Please choose a valid Local Save Location.");
                return false;
            }

            // A path that does not exist yet passes, because Continue creates it; only an existing
            // file is rejected.
            if (File.Exists(LocalSaveLocation))
            {
                if (showErrors) ShowError("Local Save Location path points to a file, not a folder.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lists every problem instead of stopping at the first. It skips the
        /// file-instead-of-folder check, so when that is the only failure the summary is empty and
        /// the fallback text "Select folders to get started." appears while Continue stays
        /// disabled.
        /// </summary>
        private string GetMissingFieldsSummary()
        {
            string summary = "";
            if (string.IsNullOrWhiteSpace(UserNameEntered)) summary += "• Name is required.\n";

            if (_roots.Count == 0)
                summary += "• Add at least one Project Directory.\n";
            else
            {
                foreach (var root in _roots)
                {
                    if (string.IsNullOrWhiteSpace(root.Directory) || !Directory.Exists(root.Directory))
                        summary += $"• Directory not found: {root.Directory}\n";
                    else if (root.MaxIndexDepth <= 0)
                        summary += $"• Depth invalid for: {root.Directory}\n";
                }
            }

            if (string.IsNullOrWhiteSpace(LocalSaveLocation)) summary += "• Select a valid Local Save Location.\n";
            // TrimEnd drops the final newline left by the last bullet.
            return string.IsNullOrWhiteSpace(summary) ? "Select folders to get started." : summary.TrimEnd();
        }

        private string BrowseForFolder(string title, string initialPath)
        {
            try
            {
                // Falls back to Documents when the current path is blank or missing.
                var start = (!string.IsNullOrWhiteSpace(initialPath) && Directory.Exists(initialPath))
                    ? initialPath
                    : Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                // A non-empty pick is passed through DrivePathResolver.ResolveToUNC before it is
                // returned. Cancel, or an exception (reported to the user), returns "".
                var picked = RalreNia.BrowseForFolder(title, start, this);
                if (!string.IsNullOrWhiteSpace(picked))
                    return DrivePathResolver.ResolveToUNC(picked);
            }
            catch (Exception ex)
            {
                ShowError("Folder selection failed:\n" + ex.Message);
            }
            return "";
        }

        private void ShowError(string message)
        {
            // Passing this as owner keeps the message box in front of the setup window.
            MessageBox.Show(this, message, "Setup", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
    }
}
