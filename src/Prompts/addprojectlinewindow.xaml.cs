/*
 * Collects a job number, description and main folder path in a dialog and exposes them through
 * read-only properties once OK is pressed. When the job number box loses focus or gets Return, the
 * code looks the job up through RalreNia.getJobInfoFromJobCode and fills the description and path
 * boxes only while they are blank and not user-edited. The text-change handlers record manual
 * edits but skip while _isProgrammaticFill is set, so the code's own assignments are not taken as
 * user input. Each lookup replaces the cancellation source, so a stale result is discarded.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Controls;

namespace LittleHelper.Prompts
{
    public partial class AddProjectLineWindow : Window
    {
        /// <summary>
        /// Set by JobDescBox_TextChanged to whether the user left non-blank text; clearing the box
        /// resets it, so auto-fill can fill it again.
        /// </summary>
        private bool _descManuallyEdited;
        private bool _pathManuallyEdited;
        private bool _isProgrammaticFill;
        /// <summary>
        /// The token is not passed to the lookup call, so cancelling does not stop a running
        /// lookup; it only makes its result be ignored after the await.
        /// </summary>
        private CancellationTokenSource _lookupCts;

        public string JobNumber { get; private set; }
        public string JobDescription { get; private set; }
        public string JobMainFolderPath { get; private set; }

        public AddProjectLineWindow()
        {
            InitializeComponent();
        }

        private async void JobNumberBox_LostFocus(object sender, RoutedEventArgs e)
        {
            await TryAutoFillFromJobNumberAsync();
        }

        private async void JobNumberBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Marking the key handled stops Return from routing on to other handlers after the
                // lookup is started.
                e.Handled = true;
                await TryAutoFillFromJobNumberAsync();
            }
        }

        private void JobDescBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isProgrammaticFill) return;
            _descManuallyEdited = !string.IsNullOrWhiteSpace(JobDescBox.Text);
        }

        private void JobPathBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isProgrammaticFill) return;
            _pathManuallyEdited = !string.IsNullOrWhiteSpace(JobPathBox.Text);
        }

        private async Task TryAutoFillFromJobNumberAsync()
        {
            var jobCode = (JobNumberBox.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(jobCode)) return;

            // Cancel any in-flight lookup.
            _lookupCts?.Cancel();
            _lookupCts?.Dispose();
            _lookupCts = new CancellationTokenSource();
            var token = _lookupCts.Token;

            try
            {
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                // Suppress RalreNia' internal message dialog;
                // the wait cursor is shown instead.
                App.showCheckMessage = false;

                var jobInfo = await RalreNia.getJobInfoFromJobCode(jobCode);

                // A newer lookup cancels this token, so an older result that arrives late is
                // dropped instead of overwriting the newer one.
                if (token.IsCancellationRequested) return;
                if (jobInfo == null) return;

                _isProgrammaticFill = true;
                try
                {
                    // Both tests are needed: the flag covers user typing, while the blank test
                    // keeps text from an earlier auto-fill. If the user types "A" and then clears
                    // the box, the flag is false and the box blank, so it fills.
                    if (!_pathManuallyEdited
                        && string.IsNullOrWhiteSpace(JobPathBox.Text)
                        && !string.IsNullOrWhiteSpace(jobInfo.mainFolderPath))
                    {
                        JobPathBox.Text = Scripts.DrivePathResolver.ResolveToUNC(jobInfo.mainFolderPath);
                    }

                    if (!_descManuallyEdited
                        && string.IsNullOrWhiteSpace(JobDescBox.Text)
                        && !string.IsNullOrWhiteSpace(jobInfo.folderNameWithoutJN))
                    {
                        JobDescBox.Text = jobInfo.folderNameWithoutJN;
                    }
                }
                finally
                {
                    _isProgrammaticFill = false;
                }
            }
            catch
            {
                // Silent fallback: user can type description/path manually.
            }
            finally
            {
                // Restore the popup-message-box behavior for other callers.
                App.showCheckMessage = true;
                Mouse.OverrideCursor = null;
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // A null Text becomes an empty string, so callers reading these properties after a
            // true DialogResult get a string, not null.
            JobNumber = JobNumberBox.Text ?? "";
            JobDescription = JobDescBox.Text ?? "";
            JobMainFolderPath = JobPathBox.Text ?? "";
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Select the main folder for this job";
                dialog.ShowNewFolderButton = false;

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Raising the flag makes JobPathBox_TextChanged ignore this assignment; the
                    // choice is then marked as a manual edit directly, even when the resolved path
                    // comes back empty, so a later lookup will not replace it.
                    _isProgrammaticFill = true;
                    try
                    {
                        JobPathBox.Text = Scripts.DrivePathResolver.ResolveToUNC(dialog.SelectedPath) ?? "";
                    }
                    finally
                    {
                        _isProgrammaticFill = false;
                    }
                    _pathManuallyEdited = true;
                }
            }
        }
    }
}
