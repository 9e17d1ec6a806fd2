/*
 * A dialog for picking a project root folder and an example job folder inside it, which produces a
 * ProjectRoot holding both full paths and the number of folder levels between them. The
 * constructor pre-fills the two text boxes from an existing ProjectRoot, and every edit to either
 * box reruns UpdateUI, which calls CalculateDepth to refresh the depth box, the status text and
 * whether OK is enabled. The browse buttons go through BrowseForFolder, and choosing a root while
 * the example box is empty opens a second browser straight away. OK recomputes the depth, stores
 * Result and closes with DialogResult true.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using LittleHelper.Scripts;

namespace LittleHelper.Prompts {

    /// <summary>
    /// Add / edit a project directory (drive).
    ///   Step 1: browse and select the Project Directory.
    ///   Step 2: browse and select the Example Job Folder (inside the root).
    ///   Index depth is calculated automatically from the difference.
    /// </summary>
    public partial class AddEditProjectRootWindow : Window {

        /// <summary>
        /// Stays null unless OK passes validation, so callers should read it only after the dialog
        /// returns true.
        /// </summary>
        public ProjectRoot Result { get; private set; }

        public AddEditProjectRootWindow(ProjectRoot existing = null) {
            InitializeComponent();

            if (existing != null) {
                txtRootDirectory.Text = existing.Directory ?? "";
                txtExampleJobFolder.Text = existing.ExampleJobFolder ?? "";
            }

            // Handlers are attached after pre-filling, so the existing values do not trigger
            // UpdateUI; the explicit call at the end sets the initial status and OK state instead.
            txtRootDirectory.TextChanged += AnyFieldChanged;
            txtExampleJobFolder.TextChanged += AnyFieldChanged;

            // Focus is deferred to Loaded because the text box cannot take keyboard focus before
            // the window is shown.
            Loaded += (s, e) => txtRootDirectory.Focus();

            UpdateUI();
        }

        //-----------------------------------------------------------
        //  Browse handlers
        //-----------------------------------------------------------
        private void btnBrowseRoot_Click(object sender, RoutedEventArgs e) {
            // BrowseForFolder returns "" on both cancel and failure, so either case leaves the
            // root text unchanged.
            string path = BrowseForFolder("Select Project Directory", txtRootDirectory.Text);
            if (!string.IsNullOrWhiteSpace(path)) {
                txtRootDirectory.Text = path;

                // Only when no example is set yet does a second browser open, starting in the new
                // root, so a fresh entry takes two dialogs back to back.
                if (string.IsNullOrWhiteSpace(txtExampleJobFolder.Text)) {
                    PromptForExample(path);
                }
            }
        }

        private void btnBrowseExample_Click(object sender, RoutedEventArgs e) {
            // Start from root if set, otherwise from existing example or empty
            string initial = (!string.IsNullOrWhiteSpace(txtRootDirectory.Text) && Directory.Exists(txtRootDirectory.Text))
                ? txtRootDirectory.Text
                : txtExampleJobFolder.Text;

            string path = BrowseForFolder("Select an Example Job Folder (inside Project Directory)", initial);
            if (!string.IsNullOrWhiteSpace(path)) {
                txtExampleJobFolder.Text = path;
            }
        }

        /// <summary>
        /// Same as the example browse button, but it always starts in the given root instead of
        /// choosing a start folder.
        /// </summary>
        private void PromptForExample(string rootPath) {
            string path = BrowseForFolder("Select an Example Job Folder (inside Project Directory)", rootPath);
            if (!string.IsNullOrWhiteSpace(path)) {
                txtExampleJobFolder.Text = path;
            }
        }

        private void btnOk_Click(object sender, RoutedEventArgs e) {
            string rootPath = txtRootDirectory.Text.Trim();
            string examplePath = txtExampleJobFolder.Text.Trim();

            // The depth is recomputed at click time because folders can vanish after the last
            // UpdateUI; any result of 0 or less means the input is rejected.
            int depth = CalculateDepth(txtRootDirectory.Text, txtExampleJobFolder.Text, out string error);

            if (depth <= 0) {
                ShowError(string.IsNullOrWhiteSpace(error)
                    ? "Could not calculate index depth. Please check the folder selection."
                    : error);
                return;
            }

            // Both paths are stored fully qualified, so a relative entry typed into a box is saved
            // as an absolute path.
            Result = new ProjectRoot {
                Directory = Path.GetFullPath(rootPath),
                ExampleJobFolder = Path.GetFullPath(examplePath),
                MaxIndexDepth = depth
            };

            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e) {
            DialogResult = false;
            Close();
        }

        //-----------------------------------------------------------
        //  UI state
        //-----------------------------------------------------------
        private void AnyFieldChanged(object sender, TextChangedEventArgs e) {
            UpdateUI();
        }

        /// <summary>
        /// Runs on every keystroke in either box and checks the disk each time; OK is enabled only
        /// for a positive depth, which btnOk_Click checks again.
        /// </summary>
        private void UpdateUI() {
            int depth = CalculateDepth(txtRootDirectory.Text, txtExampleJobFolder.Text, out string error);

            if (depth > 0) {
                txtMaxDepth.Text = depth.ToString();
                txtStatus.Text = $"Index depth: {depth}. Click OK to save.";
                btnOk.IsEnabled = true;
            } else {
                txtMaxDepth.Text = "";
                txtStatus.Text = string.IsNullOrWhiteSpace(error)
                    ? "Select a root directory and an example job folder inside it."
                    : error;
                btnOk.IsEnabled = false;
            }
        }

        /// <summary>
        /// Calculate the folder depth from the root directory to the example job folder.
        /// </summary>
        private static int CalculateDepth(string rootFolder, string exampleJobFolder, out string error) {
            // Returns 0 with a message in error for every failure, otherwise the count of folder
            // levels, which is at least 1.
            error = "";

            if (string.IsNullOrWhiteSpace(rootFolder)) {
                error = "Root directory is empty.";
                return 0;
            }

            if (string.IsNullOrWhiteSpace(exampleJobFolder)) {
                error = "Example job folder is empty.";
                return 0;
            }

            // Existence is checked before any path arithmetic, so the prefix test below only ever
            // sees real folders.
            if (!Directory.Exists(rootFolder)) {
                error = "Root directory does not exist.";
                return 0;
            }

            if (!Directory.Exists(exampleJobFolder)) {
                error = "Example job folder does not exist.";
                return 0;
            }

            try {
                // Trailing separators are removed from the full path so "X:\Jobs\" and "X:\Jobs"
                // compare the same. GetFullPath can throw on illegal characters, which the catch below turns
                // into an error message.
                string root = Path.GetFullPath(rootFolder).TrimEnd('\\', '/');
                string example = Path.GetFullPath(exampleJobFolder).TrimEnd('\\', '/');

                // A plain prefix match is not enough: with root "X:\Jobs", the path "X:\JobsOld\A"
                // starts with it but has 'O' at index 7, so it is rejected, while "X:\Jobs\A" has
                // a separator there and passes.
                if (!example.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                    || (example.Length > root.Length && !root.EndsWith("\\")
                        && example[root.Length] != '\\' && example[root.Length] != '/')) {
                    error = "Example Job Folder must be inside the Project Directory.";
                    return 0;
                }

                // Removing the root prefix and any leading separator leaves only the part below
                // the root; for example, "X:\Jobs\Client\J001" gives "Client\J001".
                string relative = example.Substring(root.Length).TrimStart('\\', '/');

                if (string.IsNullOrEmpty(relative)) {
                    error = "Example job folder is the same as the root directory.";
                    return 0;
                }

                // Empty entries are dropped so doubled separators do not count as levels;
                // "Client\J001" splits into 2 parts, giving depth 2.
                string[] relParts = relative.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                return relParts.Length;
            } catch (Exception ex) {
                // Errors from GetFullPath, such as an invalid path format, are turned into a
                // message rather than escaping into UpdateUI.
                error = "Path error: " + ex.Message;
                return 0;
            }
        }

        //-----------------------------------------------------------
        //  Folder browse
        //-----------------------------------------------------------
        private string BrowseForFolder(string title, string initialPath) {
            try {
                // An empty selection is passed back as "", and a real one goes through
                // DrivePathResolver.ResolveToUNC before it fills a text box.
                string selected = RalreNia.BrowseForFolder(title, initialPath, this);
                return string.IsNullOrWhiteSpace(selected) ? "" : DrivePathResolver.ResolveToUNC(selected);
            } catch (Exception ex) {
                ShowError("Folder selection failed:\n" + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Passing this as owner keeps the message box attached to the dialog rather than to the
        /// main window.
        /// </summary>
        private void ShowError(string msg) {
            MessageBox.Show(this, msg, "Project Directory", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
