/*
 * Dialog that records the issue of drawings for one project phase, and can also prepare a review
 * email. The user picks a discipline, which is offered from the sub-folders of the issued root,
 * and one of three modes: copy chosen files into a new dated folder, register every file already
 * in a chosen folder, or create an empty dated folder. Issue_Click checks the selection, does the
 * file work, and saves one IssuedDrawingRecord per file through the repository. It then optionally
 * builds a branded HTML email with the RalreNia helpers. _mode, _selectedFiles and
 * _selectedExistingFolder are shared between the mode and picker handlers and Issue_Click, and a
 * mode change clears the selections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LittleHelper.Data;
using LittleHelper.Scripts;
using WinForms = global::System.Windows.Forms;

namespace LittleHelper.Prompts
{
    public partial class IssueDrawingsPrompt : Window
    {
        /// <summary>
        /// Set to true only after the file work and the optional email step have both finished, so
        /// the caller can tell a completed issue from a cancel or a failure.
        /// </summary>
        public bool Issued { get; private set; }

        enum IssueMode
        {
            CreateFolder,
            ExistingFolder,
            EmptyFolder
        }

        private readonly ForecastPhase _phase;
        private readonly ProjectRecord _project;
        /// <summary>
        /// Base for the relative paths stored in each record, and the starting location of both
        /// pickers when it exists.
        /// </summary>
        private readonly string _jobFolder;
        private readonly CompanyRepository _repo;
        private readonly string _myResourceId;
        private readonly string _myResourceName;

        private IssueMode _mode = IssueMode.CreateFolder;
        private string[] _selectedFiles = Array.Empty<string>();
        private string _selectedExistingFolder = "";
        /// <summary>
        /// Root under which dated issue folders are created as discipline\yyMMdd_phase. Its direct
        /// sub-folders also supply the discipline choices.
        /// </summary>
        private readonly string _issuedRoot;

        public IssueDrawingsPrompt(ForecastPhase phase,
                                    ProjectRecord project,
                                    string jobFolder,
                                    string issuedRoot,
                                    List<IssuedDrawingRecord> history,
                                    CompanyRepository repo,
                                    string myResourceId,
                                    string myResourceName)
        {
            InitializeComponent();

            _phase        = phase;
            _project      = project;
            _jobFolder    = jobFolder;
            _issuedRoot   = issuedRoot;
            _repo         = repo;
            _myResourceId = myResourceId;
            _myResourceName = myResourceName;

            Header_PhaseTitle.Text = "Issue Drawings — " + phase.Description;
            Header_JobLabel.Text   = $"{project.JobNumber}  {project.JobName}".Trim();

            // The IssueDate values this dialog writes use yyyy-MM-dd, and in that format text
            // order is date order, so the newest issues come first.
            History_Items.ItemsSource = history.OrderByDescending(h => h.IssueDate).ToList();

            PopulateDisciplineOptions();

            // Sets create-folder as the starting mode, which matches the initial value of _mode.
            Mode_CreateFolder_RB.IsChecked = true;
        }

        // ── Discipline options from existing sub-folders ──────
        private void PopulateDisciplineOptions()
        {
            var options = new List<string>();
            if (Directory.Exists(_issuedRoot))
            {
                // Path.GetFileName returns the last segment of each directory path. Names made of
                // six digits and an underscore have the same shape as the dated sub-folders
                // Issue_Click builds, so they are left out. Duplicates that differ only by case
                // are removed.
                options = Directory.GetDirectories(_issuedRoot)
                                   .Select(Path.GetFileName)
                                   .Where(n => !Regex.IsMatch(n, @"^\d{6}_")) // exclude dated phase sub-folders
                                   .Distinct(StringComparer.OrdinalIgnoreCase)
                                   .OrderBy(n => n)
                                   .ToList();
            }

            Discipline_CB.ItemsSource = options;
            // With no sub-folders the box stays empty, and Issue_Click then uses "General".
            if (options.Count > 0) Discipline_CB.Text = options[0];
        }

        // ── Mode selection ────────────────────────────────────
        private void IssueMode_Changed(object sender, RoutedEventArgs e)
        {
            if (Mode_ExistingFolder_RB.IsChecked == true)
                _mode = IssueMode.ExistingFolder;
            else if (Mode_EmptyFolder_RB.IsChecked == true)
                _mode = IssueMode.EmptyFolder;
            else
                _mode = IssueMode.CreateFolder;

            // Selections from the previous mode are dropped, so Issue_Click cannot act on files or
            // a folder that were picked under another mode.
            _selectedFiles         = Array.Empty<string>();
            _selectedExistingFolder = "";
            Selection_TB.Text       = "";

            // Only the picker that belongs to the mode is shown. Empty-folder mode shows neither
            // picker, because it needs no selection.
            PickFiles_BTN.Visibility  = _mode == IssueMode.CreateFolder    ? Visibility.Visible : Visibility.Collapsed;
            PickFolder_BTN.Visibility = _mode == IssueMode.ExistingFolder ? Visibility.Visible : Visibility.Collapsed;
        }

        private void PickFiles_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new WinForms.OpenFileDialog
            {
                InitialDirectory = Directory.Exists(_jobFolder) ? _jobFolder : "",
                Multiselect = true,
                Filter = "All files (*.*)|*.*",
                Title = "Select drawings to issue"
            };

            // A cancel or an empty pick returns early and keeps the earlier selection.
            if (dlg.ShowDialog() != WinForms.DialogResult.OK || dlg.FileNames.Length == 0)
                return;

            _selectedFiles   = dlg.FileNames;
            Selection_TB.Text = $"{_selectedFiles.Length} file(s) selected:\n" +
                                string.Join("\n", _selectedFiles.Select(Path.GetFileName));
        }

        private void PickFolder_Click(object sender, RoutedEventArgs e)
        {
            using (var dlg = new WinForms.FolderBrowserDialog())
            {
                dlg.Description = "Select the folder that already contains the issued files";
                if (Directory.Exists(_jobFolder)) dlg.SelectedPath = _jobFolder;

                if (dlg.ShowDialog() != WinForms.DialogResult.OK) return;

                _selectedExistingFolder = dlg.SelectedPath;
                // Only files directly inside the folder are listed, not files in its sub-folders.
                // Issue_Click lists the folder again when it runs, so it registers whatever is
                // there at that moment.
                var filesInFolder = Directory.GetFiles(_selectedExistingFolder);
                Selection_TB.Text = $"{filesInFolder.Length} file(s) found in:\n{_selectedExistingFolder}\n" +
                                    string.Join("\n", filesInFolder.Select(Path.GetFileName));
            }
        }

        // ── Issue ─────────────────────────────────────────────
        private async void Issue_Click(object sender, RoutedEventArgs e)
        {
            SetStatus("");

            // The discipline is used as a folder name, so a blank value becomes "General" before
            // invalid characters are removed.
            string discipline = (Discipline_CB.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(discipline)) discipline = "General";
            discipline = SanitiseFolderName(discipline);

            string revision      = (Revision_TB.Text ?? "").Trim();
            string notes         = (Notes_TB.Text    ?? "").Trim();
            string issueDate     = DateTime.Now.ToString("yyyy-MM-dd");
            // For example, a phase called "Stage 2" gives yyMMdd_Stage 2. The date here is read
            // separately from issueDate.
            string subFolder     = $"{DateTime.Now:yyMMdd}_{SanitiseFolderName(_phase.Description)}";

            var issuedFilePaths     = new System.Collections.Generic.List<string>();
            string   issuedFolderPath   = "";

            // Validation runs before the button is disabled, so an early return leaves the dialog
            // usable. Empty-folder mode needs no selection.
            if (_mode == IssueMode.ExistingFolder && string.IsNullOrWhiteSpace(_selectedExistingFolder))
            {
                SetStatus("Please select the existing folder first.");
                return;
            }
            if (_mode == IssueMode.CreateFolder && _selectedFiles.Length == 0)
            {
                SetStatus("Please select at least one file to issue.");
                return;
            }

            bool generateEmail = GenerateEmail_CB.IsChecked == true;

            try
            {
                Issue_BTN.IsEnabled = false;

                switch (_mode)
                {
                    case IssueMode.CreateFolder:
                        string destFolder = Path.Combine(_issuedRoot, discipline, subFolder);
                        Directory.CreateDirectory(destFolder);
                        string relFolder  = RelativeToJobFolder(destFolder);
                        issuedFolderPath  = destFolder;

                        // Each file is copied, overwriting any file of the same name, and then
                        // recorded. If one copy fails, the records for the files before it stay
                        // saved, and the catch shows the error and enables the button again.
                        foreach (var src in _selectedFiles)
                        {
                            string fileName = Path.GetFileName(src);
                            string dest     = Path.Combine(destFolder, fileName);
                            File.Copy(src, dest, overwrite: true);
                            InsertRecord(discipline, relFolder, fileName, issueDate, revision, src, notes);
                            issuedFilePaths.Add(dest);
                        }
                        break;

                    case IssueMode.ExistingFolder:
                        string existingFolderPath = RelativeToJobFolder(_selectedExistingFolder);
                        issuedFolderPath    = _selectedExistingFolder;
                        // Files are not copied in this mode. The source path and the issued path
                        // are the same file, and its folder is stored relative to the job folder
                        // when it lies under it.
                        foreach (string f in Directory.GetFiles(_selectedExistingFolder))
                        {
                            string fileName = Path.GetFileName(f);
                            InsertRecord(discipline, existingFolderPath, fileName, issueDate, revision, f, notes);
                            issuedFilePaths.Add(f);
                        }
                        break;

                    case IssueMode.EmptyFolder:
                        string emptyFolderPath = Path.Combine(_issuedRoot, discipline, subFolder);
                        Directory.CreateDirectory(emptyFolderPath);
                        string emptyRelFolder  = RelativeToJobFolder(emptyFolderPath);
                        issuedFolderPath  = emptyFolderPath;

                        // A single placeholder record stands for the folder. issuedFilePaths stays
                        // empty, so any email reports that there are no files to attach.
                        InsertRecord(discipline, emptyRelFolder, "(empty folder)", issueDate, revision, "", notes);
                        break;
                }

                // ── Generate review email if requested ────────────
                if (generateEmail)
                {
                    Issue_BTN.Content = "Preparing email…";
                    await GenerateReviewEmailAsync(discipline, revision, notes, issuedFolderPath, issuedFilePaths);
                }

                // Email failures are handled inside GenerateReviewEmailAsync and never reach the
                // catch below, so the dialog still closes as issued when only the email fails.
                Issued = true;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                SetStatus("Error: " + ex.Message);
                Issue_BTN.IsEnabled = true;
            }
        }

        // ── Generate and create a review email ───────────────
        private async System.Threading.Tasks.Task GenerateReviewEmailAsync(
            string discipline,
            string revision,
            string notes,
            string issuedFolderPath,
            System.Collections.Generic.List<string> filePaths)
        {
            string revSuffix = string.IsNullOrWhiteSpace(revision) ? "" : $" (Rev {revision})";
            // For example, phase "Stage 2", revision "B", job "J100" named "Tower" gives the
            // subject "Stage 2 (Rev B), Submission for (J100) Tower".
            string subject   = $"{_phase.Description}{revSuffix}, Submission for ({_project.JobNumber}) {_project.JobName}";

            string[] attachmentsToSend;
            bool openFolder;
            string body = BuildReviewEmailBody(discipline, revision, notes, filePaths, out attachmentsToSend, out openFolder);

            try
            {
                // The email is created on an STA thread with no recipients, the built subject and
                // body, and the attachments chosen by BuildReviewEmailBody.
                await EmailTemplateHelper.RunOnStaThreadAsync(delegate
                {
                    RalreNia.CreateCustomEmail(Array.Empty<string>(), Array.Empty<string>(), subject, body, null, attachmentsToSend);
                }, 15000);

                // The folder is opened only when files existed but were too large to attach, so
                // the user can share them another way. A failure to start Explorer is ignored.
                if (openFolder && !string.IsNullOrWhiteSpace(issuedFolderPath) && Directory.Exists(issuedFolderPath))
                {
                    try { System.Diagnostics.Process.Start("explorer.exe", issuedFolderPath); }
                    catch { /* non-fatal */ }
                }
            }
            catch (Exception emailEx)
            {
                // The drawings are already recorded at this point, so the error is only reported
                // and the issue stands.
                MessageBox.Show(this,
                    "Drawings were issued, but the review email could not be created:\n\n" + emailEx.Message,
                    "Email Not Created", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ── Branded email body ──
        private string BuildReviewEmailBody(string discipline, string revision, string notes,
                                            System.Collections.Generic.List<string> filePaths,
                                            out string[] attachmentsToSend, out bool openFolder)
        {
            var inner = new System.Text.StringBuilder();

            // Opening line
            inner.Append("<div style=\"font-size:14px;color:#1A2030;margin-bottom:22px;\">" +
                         "Hi " + System.Net.WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(_project.ContactName) ? "there" : _project.ContactName) + ",<br>" +
                         "Please find our submission for <b>" + System.Net.WebUtility.HtmlEncode(_phase.Description) + "</b> below." +
                         "</div>");

            // Field rows
            inner.Append(RalreNia.BuildEmailFieldRow("Project",
                System.Net.WebUtility.HtmlEncode(_project.JobNumber) + " – " + System.Net.WebUtility.HtmlEncode(_project.JobName), false));
            inner.Append(RalreNia.BuildEmailFieldRow("Phase",
                System.Net.WebUtility.HtmlEncode(_phase.Description) +
                (string.IsNullOrWhiteSpace(revision) ? "" : $" (Rev {System.Net.WebUtility.HtmlEncode(revision)})"), false));
            // Line breaks in the notes become <br> after encoding, so they survive as line breaks
            // without letting any markup through.
            if (!string.IsNullOrWhiteSpace(notes))
                inner.Append(RalreNia.BuildEmailFieldRow("Notes",
                    System.Net.WebUtility.HtmlEncode(notes).Replace("\n", "<br>"), false));

            // Attach the documents if they're within the size limit; otherwise note it for follow-up
            long totalBytes = 0;
            var existing = new System.Collections.Generic.List<string>();
            foreach (string f in filePaths)
            {
                // Paths that no longer exist, or whose size cannot be read, are skipped without
                // error. Only the remaining files count toward the total.
                try { if (System.IO.File.Exists(f)) { totalBytes += new System.IO.FileInfo(f).Length; existing.Add(f); } } catch { }
            }
            // Files are attached all together or not at all: one total at or under the limit
            // attaches every existing file, and anything over it attaches none.
            if (existing.Count > 0 && totalBytes <= RalreNia.EmailAttachmentSizeLimitBytes)
            {
                attachmentsToSend = existing.ToArray();
                openFolder = false;
                inner.Append(RalreNia.BuildEmailFieldRow("Attached",
                    $"{existing.Count} file{(existing.Count == 1 ? "" : "s")} ({FormatBytes(totalBytes)})", true));
            }
            else
            {
                attachmentsToSend = System.Array.Empty<string>();
                // The folder is opened only if there were files. When no files existed, the note
                // says there is nothing to attach and no folder is opened.
                openFolder = existing.Count > 0;
                inner.Append(RalreNia.BuildEmailFieldRow("Files",
                    existing.Count == 0
                        ? "No files to attach."
                        : "These documents exceed our email size limit — we'll follow up separately to share them.", true));
            }

            // Wrap in the branded shell (light theme)
            return RalreNia.BuildBrandedEmailShell(
                title: _phase.Description + " – Submission",
                subtitle: _project.JobNumber + " – " + _project.JobName,
                bodyHtml: inner.ToString());
        }

        private static string FormatBytes(long bytes)
        {
            // Sizes of 1 MB or more show one optional decimal, so 1,572,864 bytes gives "1.5 MB".
            // Smaller sizes are whole kilobytes, so 512,000 bytes gives "500 KB" and 0 gives "0
            // KB".
            double mb = bytes / 1024.0 / 1024.0;
            if (mb >= 1.0) return $"{mb:0.#} MB";
            return $"{bytes / 1024.0:0} KB";
        }

        // ── Helpers ───────────────────────────────────────────
        private string RelativeToJobFolder(string fullPath)
        {
            // The check is a case-insensitive text prefix test. A path outside the job folder is
            // returned unchanged as a full path. For example, with job folder C:\Jobs\J100, the
            // path C:\Jobs\J100\Issued\Arch gives Issued\Arch.
            if (fullPath.StartsWith(_jobFolder, StringComparison.OrdinalIgnoreCase))
                return fullPath.Substring(_jobFolder.Length).TrimStart('\\', '/');
            return fullPath;
        }

        /// <summary>
        /// Calls with seven arguments bind to this overload rather than the one with the optional
        /// flag, because C# prefers a candidate that needs no default arguments. The stored path is
        /// the given folder joined with the file name.
        /// </summary>
        void InsertRecord(string discipline, string folderForFile, string fileName,
                          string issueDate, string revision, string sourcePath, string notes)
        {
            var record = new IssuedDrawingRecord
            {
                ProjectId         = _project.Id,
                JobNumber         = _project.JobNumber,
                PhaseId           = _phase.Id,
                PhaseName         = _phase.Description,
                Discipline        = discipline,
                FileName          = fileName,
                RelativePath      = Path.Combine(folderForFile, fileName),
                SourcePath        = sourcePath ?? "",
                IssueDate         = issueDate,
                Revision          = revision,
                Notes             = notes ?? "",
                IssuedByResourceId = _myResourceId,
                IssuedByName      = _myResourceName
            };
            _repo.InsertIssuedDrawing(record);
        }

        /// <summary>
        /// When relRootIsFull is false, the stored path is rebuilt as
        /// Issued\discipline\relFolder\fileName. When it is true, relFolder is used as given.
        /// </summary>
        void InsertRecord(string discipline, string relFolder, string fileName,
                          string issueDate, string revision, string sourcePath, string notes, bool relRootIsFull = false)
        {
            var record = new IssuedDrawingRecord
            {
                ProjectId          = _project.Id,
                JobNumber          = _project.JobNumber,
                PhaseId            = _phase.Id,
                PhaseName          = _phase.Description,
                Discipline         = discipline,
                FileName           = fileName,
                RelativePath       = relRootIsFull
                                         ? Path.Combine(relFolder, fileName)
                                         : Path.Combine("Issued", discipline, relFolder, fileName),
                SourcePath         = sourcePath ?? "",
                IssueDate          = issueDate,
                Revision           = revision,
                Notes              = notes ?? "",
                IssuedByResourceId = _myResourceId,
                IssuedByName       = _myResourceName
            };
            _repo.InsertIssuedDrawing(record);
        }

        static string SanitiseFolderName(string name)
        {
            // Removes characters that cannot appear in a file name, so "A/B: C" becomes "AB C". An
            // input that is blank or made only of invalid characters becomes "Phase".
            if (string.IsNullOrWhiteSpace(name)) return "Phase";
            var invalid = Path.GetInvalidFileNameChars();
            string clean = new string(name.Where(c => !invalid.Contains(c)).ToArray()).Trim();
            return string.IsNullOrWhiteSpace(clean) ? "Phase" : clean;
        }

        void SetStatus(string msg)
        {
            Status_TB.Text = msg;
            // An empty message hides the status line, which is how Issue_Click clears an earlier
            // error at the start of each attempt.
            Status_TB.Visibility = string.IsNullOrWhiteSpace(msg)
                ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing this way leaves Issued false and records nothing.
            DialogResult = false;
            Close();
        }
    }
}
