/*
 * Runs a modal dialog for one Outlook mail item that lets the user pick an action and, for saving,
 * builds a destination folder under a job's incoming folder. The constructor fills the email
 * summary, tries to match a job from the subject, falls back to the main window's current job
 * number, then scans the body for download links. Typed lookups, the picker menu, description
 * results and subject matching all end in TryResolveFromProjectList or TryResolveFromArchiveList.
 * Those set _resolvedJobInfo and drive the area combo, the path preview and both button states.
 * Links download one at a time into the Downloads folder and are moved into the job folder only
 * when Save is pressed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LittleHelper.Prompts
{
    public partial class EmailActionDialog : Window
    {
        /// <summary>
        /// Mail item the dialog reads its subject, sender, recipients, sent time and bodies from;
        /// the shown code only reads it.
        /// </summary>
        private readonly Microsoft.Office.Interop.Outlook.MailItem _mail;
        /// <summary>
        /// The currently matched job, or null when there is none. Only the two TryResolve methods
        /// set it, and a manual edit of the job number box clears it. Saving, starting downloads,
        /// the path preview and ResolvedSavePath all depend on it, together with its
        /// incomingFolderPath.
        /// </summary>
        private jobInfo _resolvedJobInfo;
        /// <summary>
        /// True only while the description results panel is showing. ShowDescriptionResults sets it
        /// and HideDescriptionResults clears it, so TextChanged knows whether there is a panel to
        /// dismiss.
        /// </summary>
        private bool _lastLookupWasDescriptionSearch;

        // Guards the area combo events from firing while we're still populating it
        private bool _suppressAreaEvents;

        // Guards txtJobNumber_TextChanged from firing when we programmatically set it
        // from the project picker or description search (we don't want to clear
        // description results or wipe the resolved job in that case).
        private bool _suppressJobNumberChanged;

        // Used to cancel an in-flight download wait if the user closes the dialog
        private CancellationTokenSource _downloadCts;

        // True while the sequential download loop is running, so the Save button
        // can refuse/warn instead of racing against it
        private bool _downloadSequenceRunning;

        // The link currently being processed (waiting for a download to appear) -
        // lets the "I've done it / check now" button target the right row
        private DetectedLink _pendingLink;
        /// <summary>
        /// Wake-up signal for the current row's wait loop. A new one with a maximum count of 1 is
        /// created for each link just before waiting and is disposed and nulled when that wait
        /// ends, so it is null between links and when no download sequence is running.
        /// </summary>
        private SemaphoreSlim _pendingCheckSignal;

        /// <summary>
        /// Tells the caller which button closed the dialog; None means it was cancelled.
        /// </summary>
        public enum EmailAction { None, SaveToProject, ExtractContact, OpenEmail }

        /// <summary>
        /// Set immediately before DialogResult in every button handler, so the caller can read it
        /// after ShowDialog returns.
        /// </summary>
        public EmailAction SelectedAction { get; private set; } = EmailAction.None;

        // Links found in the email body while analysing it for downloads
        private readonly List<DetectedLink> _detectedLinks = new List<DetectedLink>();

        /// <summary>
        /// The order of the calls below matters. A subject match inside LoadEmailSummary may
        /// already resolve a job, and only when it does not is the main window's job number tried.
        /// Links are detected last, and the download button state is computed once the rows exist.
        /// </summary>
        public EmailActionDialog(Microsoft.Office.Interop.Outlook.MailItem mail)
        {
            InitializeComponent();
            _mail = mail;

            // Hook into the ComboBox's internal edit box so we get its TextChanged events too.
            // WPF ComboBox doesn't expose an EditTextChanged on the control itself.
            cmbArea.Loaded += (s, e) =>
            {
                // The combo's inner text box exists only after its template is applied, which is
                // why this waits for Loaded. Typing a new area name then refreshes the path
                // preview on every keystroke, not only on selection.
                if (cmbArea.Template?.FindName("PART_EditableTextBox", cmbArea) is TextBox editBox)
                    editBox.TextChanged += (_, _) => RefreshPathPreview();
            };

            // Reading the mail fills the summary fields and runs subject matching, which may set
            // _resolvedJobInfo.
            LoadEmailSummary();

            // Falls back to the job number in the main window only when the subject produced no
            // match, so an auto-match is never overwritten.
            if (_resolvedJobInfo == null)
                PreloadCurrentJobNumber();

            // Runs after job resolution; it only adds link rows and does not depend on the
            // resolved job.
            DetectLinksInEmail();

            // Sets the initial enabled state and hint text of the Start Downloads button from the
            // resolved job and the (initially unticked) link rows.
            UpdateStartDownloadsButtonState();
        }

        #region Email summary

        private void LoadEmailSummary()
        {
            try
            {
                txtSubject.Text = _mail.Subject;
                txtFrom.Text = $"{_mail.SenderName}  <{_mail.SenderEmailAddress}>";
                // The sent time is shown in the local format of the mail item's SentOn value.
                txtSent.Text = _mail.SentOn.ToString("dd MMM yyyy  h:mm tt");
                txtTo.Text = _mail.To;
                // Pre-fills the new folder name with the sent date as a six-digit year, month, day
                // prefix followed by " - ", leaving the user to type the rest.
                txtFolderName.Text = _mail.SentOn.ToString("yyMMdd") + " - ";

                // Attempt to auto-match a job from the subject
                TryAutoMatchFromSubject(_mail.Subject);
            }
            catch
            {
                // Any failure reading the mail, including one thrown during subject matching,
                // lands here. The folder prefix then falls back to today's date in the same
                // six-digit form.
                txtSubject.Text = "Could not read email details.";
                txtFolderName.Text = DateTime.Today.ToString("yyMMdd") + " - ";
            }
        }

        private void PreloadCurrentJobNumber()
        {
            // Reads the job number currently shown in the main window. A missing main window or
            // textbox yields an empty string, and nothing is done.
            string currentJobNumber = App.main?.MainTextbox?.Text?.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(currentJobNumber))
            {
                // The suppress flag keeps txtJobNumber_TextChanged from clearing state while the
                // text is set from code. It is reset straight after so later user edits are
                // handled again.
                _suppressJobNumberChanged = true;
                txtJobNumber.Text = currentJobNumber;
                _suppressJobNumberChanged = false;

                // Try both project list and archive list immediately
                if (!TryResolveFromProjectList(currentJobNumber))
                    TryResolveFromArchiveList(currentJobNumber);
            }
        }

        #endregion

        #region Job number lookup

        private void txtJobNumber_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Ignore events triggered by our own programmatic updates
            if (_suppressJobNumberChanged) return;

            // Only hide description results if they are currently showing -
            // hiding them unconditionally would wipe out a just-completed
            // description search the moment txtJobNumber was auto-populated
            // with its first result, which caused that first result to appear
            // to do nothing when clicked (its pending match was erased before
            // SetJobNumberAndResolve could use it).
            if (_lastLookupWasDescriptionSearch)
                HideDescriptionResults();

            // Reset resolved state when the user edits manually
            if (_resolvedJobInfo != null)
            {
                // A manual edit invalidates the match. The area list and the save button go back
                // to their disabled state until the next successful lookup, and UpdateSaveButton
                // also refreshes the download button.
                _resolvedJobInfo = null;
                ClearAreaCombo();
                UpdateSaveButton(enabled: false, incomingPath: null);
            }
        }

        private void txtJobNumber_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Marking Return as handled stops it from also being processed by other handlers
                // after the lookup.
                e.Handled = true;
                DoLookup();
            }
        }

        private void btnLookup_Click(object sender, RoutedEventArgs e) => DoLookup();

        private void DoLookup()
        {
            // Whitespace is trimmed, so a blank or all-space entry only shows an error and changes
            // no state.
            string input = txtJobNumber.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(input))
            {
                ShowStatus("Please enter a job number or description.", isError: true);
                return;
            }

            // Any earlier description results are cleared before the new lookup, so stale result
            // buttons cannot resolve an old query.
            HideDescriptionResults();

            // Step 1: exact job number match (project list)
            if (TryResolveFromProjectList(input)) return;

            // Step 2: exact job number match (archive)
            if (TryResolveFromArchiveList(input)) return;

            // Step 3: description / partial match search
            DoDescriptionSearch(input);
        }

        private void DoDescriptionSearch(string query)
        {
            // Holds at most three hits. Project list entries come first in list order, then
            // archive entries fill the remaining slots. A job present in both lists can appear
            // twice, once marked as archive.
            var results = new List<(string Number, string Description, bool IsArchive)>();

            // Search project list
            var projectEntries = App.main?.TimeSheetInstance?.projectListInfo;
            if (projectEntries != null)
            {
                foreach (ProjectListInfo proj in projectEntries)
                {
                    // Stops as soon as three hits are collected. For example, a query matching
                    // five projects returns the first three, and the archive is not searched at
                    // all.
                    if (results.Count >= 3) break;
                    // With a null JobNumber the null-conditional gives null, and null >= 0 is
                    // false, so entries without a number or description simply do not match on
                    // that field.
                    bool matchNumber = proj.JobNumber?.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
                    bool matchDesc = proj.JobDescription?.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (matchNumber || matchDesc)
                        results.Add((proj.JobNumber ?? "", proj.JobDescription ?? "", false));
                }
            }

            // Search archive list (fill remaining slots up to 3 total)
            if (results.Count < 3)
            {
                var archiveEntries = App._UserEntries?.ArchivedProjectEntries;
                if (archiveEntries != null)
                {
                    foreach (ProjectListInfo proj in archiveEntries)
                    {
                        if (results.Count >= 3) break;
                        bool matchNumber = proj.JobNumber?.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
                        bool matchDesc = proj.JobDescription?.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
                        if (matchNumber || matchDesc)
                            results.Add((proj.JobNumber ?? "", proj.JobDescription ?? "", true));
                    }
                }
            }

            // With no hits the save button is disabled. Any previously resolved job stays in
            // _resolvedJobInfo, because only TextChanged or a new resolve replaces it.
            if (results.Count == 0)
            {
                ShowStatus($"'{query}' was not found in your project list or archive.", isError: true);
                UpdateSaveButton(enabled: false, incomingPath: null);
                return;
            }

            // Show description results panel
            ShowDescriptionResults(results);
        }

        private void ShowDescriptionResults(List<(string Number, string Description, bool IsArchive)> results)
        {
            // The panel is rebuilt from scratch on each search, so result buttons from an earlier
            // query do not accumulate.
            DescriptionResultsPanel.Children.Clear();

            // Header label
            var header = new TextBlock
            {
                Text = $"{results.Count} result{(results.Count == 1 ? "" : "s")} found — select to load:",
                Foreground = new SolidColorBrush(Color.FromRgb(107, 127, 163)),
                FontSize = 10,
                Margin = new Thickness(8, 6, 8, 4)
            };
            DescriptionResultsPanel.Children.Add(header);

            foreach (var (jobNumber, description, isArchive) in results)
            {
                // For example, number "J100" with description "Harbour Bridge" from the archive
                // becomes "J100  —  Harbour Bridge  [Archive]". A blank description shows just the
                // number.
                string label = string.IsNullOrWhiteSpace(description) ? jobNumber : $"{jobNumber}  —  {description}";
                if (isArchive) label += "  [Archive]";

                // The Tag carries the job number and which list it came from, so the click handler
                // resolves against the same list the hit was found in.
                var item = new Button
                {
                    Content = label,
                    Tag = (jobNumber, isArchive),
                    Background = new SolidColorBrush(Color.FromRgb(26, 34, 51)),
                    Foreground = new SolidColorBrush(isArchive ? Color.FromRgb(160, 168, 184) : Color.FromRgb(237, 237, 237)),
                    BorderThickness = new Thickness(0),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(8, 6, 8, 6),
                    Margin = new Thickness(4, 2, 4, 2),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    FontSize = 12
                };
                item.Click += DescriptionResultItem_Click;
                DescriptionResultsPanel.Children.Add(item);
            }

            DescriptionResultsBorder.Visibility = Visibility.Visible;
            // Recorded so that a later manual edit in the job number box hides this panel.
            _lastLookupWasDescriptionSearch = true;
        }

        private void HideDescriptionResults()
        {
            DescriptionResultsBorder.Visibility = Visibility.Collapsed;
            DescriptionResultsPanel.Children.Clear();
            _lastLookupWasDescriptionSearch = false;
        }

        private void DescriptionResultItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            // The positional pattern accepts only a two-element tuple of string and bool, as
            // stored in the Tag above; anything else is ignored.
            if (btn.Tag is not (string jobNumber, bool isArchive)) return;

            HideDescriptionResults();

            // Set text via flag so TextChanged doesn't wipe the pending resolve
            _suppressJobNumberChanged = true;
            // The caret is moved to the end so further typing appends to the chosen number.
            txtJobNumber.Text = jobNumber;
            txtJobNumber.CaretIndex = jobNumber.Length;
            _suppressJobNumberChanged = false;

            // The result is not checked. The number came from that list moments earlier, and if it
            // has gone, nothing is resolved and the status line is left unchanged.
            if (isArchive)
                TryResolveFromArchiveList(jobNumber);
            else
                TryResolveFromProjectList(jobNumber);
        }

        /// <summary>
        /// Finds the first project list entry whose trimmed job number equals the trimmed input,
        /// ignoring case, and turns it into a jobInfo. It returns false only when the list is
        /// missing, empty or has no such entry. A match without an incoming folder still returns
        /// true, so callers such as DoLookup stop searching and do not fall through to the archive.
        /// The jobNumber argument must not be null, because Trim is called on it.
        /// </summary>
        private bool TryResolveFromProjectList(string jobNumber)
        {
            var projectEntries = App.main?.TimeSheetInstance?.projectListInfo;
            if (projectEntries == null || projectEntries.Count == 0) return false;

            var match = projectEntries
                .FirstOrDefault(p => p.JobNumber != null &&
                                     p.JobNumber.Trim().Equals(jobNumber.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match == null) return false;

            var info = new jobInfo
            {
                jobNumber = match.JobNumber,
                mainFolderPath = match.JobMainFolderPath,
                jobNumberAndJobAddress = match.JobDescription,
                Valid = true
            };

            // Incoming folder precedence: the entry's own IncomingFolderPath, then the main folder
            // combined with the user's relative incoming folder preference. Otherwise it is empty,
            // which blocks saving.
            string incomingPath = null;
            if (!string.IsNullOrWhiteSpace(match.IncomingFolderPath))
                incomingPath = match.IncomingFolderPath;
            else if (!string.IsNullOrWhiteSpace(info.mainFolderPath))
            {
                if (!string.IsNullOrWhiteSpace(App._UserPreferences?.IncomingFolderPath))
                    incomingPath = Path.Combine(info.mainFolderPath, App._UserPreferences.IncomingFolderPath.TrimStart('\\', '/'));
            }
            info.incomingFolderPath = incomingPath ?? "";

            // Stored before the UI updates below, because UpdateSaveButton and the path preview
            // read it.
            _resolvedJobInfo = info;

            string statusDesc = string.IsNullOrWhiteSpace(match.JobDescription) ? match.JobNumber : match.JobDescription;
            // The job is still kept as resolved, but with the area list cleared and save disabled.
            // UpdateStartDownloadsButtonState also sees the empty incoming path and keeps
            // downloads disabled.
            if (string.IsNullOrWhiteSpace(info.incomingFolderPath))
            {
                ShowStatus($"Found: {statusDesc}" + "\n⚠  No incoming folder configured for this job.", isError: true);
                UpdateSaveButton(enabled: false, incomingPath: null);
                ClearAreaCombo();
            }
            else
            {
                ShowStatus($"✓  {statusDesc}", isError: false);
                // The area list is loaded before UpdateSaveButton, so the path it shows uses the
                // freshly reset (empty) area text.
                LoadAreaSubfolders(info.incomingFolderPath);
                UpdateSaveButton(enabled: true, incomingPath: info.incomingFolderPath);
            }
            return true;
        }

        /// <summary>
        /// Same resolution as TryResolveFromProjectList, but against the user's archived entries,
        /// with "[Archive]" added to the status text.
        /// </summary>
        private bool TryResolveFromArchiveList(string jobNumber)
        {
            var archiveEntries = App._UserEntries?.ArchivedProjectEntries;
            // An archive that is missing or empty returns false, so DoLookup goes on to the
            // description search.
            if (archiveEntries == null || archiveEntries.Count == 0) return false;

            var match = archiveEntries
                .FirstOrDefault(p => p.JobNumber != null &&
                                     p.JobNumber.Trim().Equals(jobNumber.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match == null) return false;

            var info = new jobInfo
            {
                jobNumber = match.JobNumber,
                mainFolderPath = match.JobMainFolderPath,
                jobNumberAndJobAddress = match.JobDescription,
                Valid = true
            };

            string incomingPath = null;
            if (!string.IsNullOrWhiteSpace(match.IncomingFolderPath))
                incomingPath = match.IncomingFolderPath;
            else if (!string.IsNullOrWhiteSpace(info.mainFolderPath))
            {
                if (!string.IsNullOrWhiteSpace(App._UserPreferences?.IncomingFolderPath))
                    incomingPath = Path.Combine(info.mainFolderPath, App._UserPreferences.IncomingFolderPath.TrimStart('\\', '/'));
            }
            info.incomingFolderPath = incomingPath ?? "";

            _resolvedJobInfo = info;

            string statusDesc = string.IsNullOrWhiteSpace(match.JobDescription) ? match.JobNumber : match.JobDescription;
            if (string.IsNullOrWhiteSpace(info.incomingFolderPath))
            {
                ShowStatus($"[Archive]  {statusDesc}" + "\n⚠  No incoming folder configured for this job.", isError: true);
                UpdateSaveButton(enabled: false, incomingPath: null);
                ClearAreaCombo();
            }
            else
            {
                ShowStatus($"✓  {statusDesc}  [Archive]", isError: false);
                LoadAreaSubfolders(info.incomingFolderPath);
                UpdateSaveButton(enabled: true, incomingPath: info.incomingFolderPath);
            }
            return true;
        }

        /// <summary>
        /// Shows a one- or multi-line status under the job box, using the error or the success
        /// colour. A new brush is created on every call.
        /// </summary>
        private void ShowStatus(string message, bool isError)
        {
            txtJobStatus.Text = message;
            txtJobStatus.Foreground = isError
                ? new SolidColorBrush(Color.FromRgb(244, 129, 122))
                : new SolidColorBrush(Color.FromRgb(126, 200, 152));
            txtJobStatus.Visibility = Visibility.Visible;
        }

        #endregion

        #region Area subfolders

        /// <summary>
        /// Fills the area combo with the immediate subfolders of the incoming folder, sorted by
        /// name, leaving out those that start with a long digit run. Events are suppressed
        /// throughout, and the finally block guarantees the flag is reset even when reading the
        /// directory throws.
        /// </summary>
        private void LoadAreaSubfolders(string incomingPath)
        {
            _suppressAreaEvents = true;
            try
            {
                cmbArea.Items.Clear();
                cmbArea.Text = "";
                // The combo is enabled even when the incoming folder does not exist yet, so the
                // user can still type a new area name that becomes part of the path.
                cmbArea.IsEnabled = true;
                btnClearArea.IsEnabled = true;

                if (!Directory.Exists(incomingPath))
                    return;

                // Path.GetFileName turns each full directory path into its last segment, which is
                // what the combo shows and what BuildFinalPath later combines.
                var subfolders = Directory.GetDirectories(incomingPath)
                    .Select(Path.GetFileName)
                    .Where(name => !IsDatePrefixedFolder(name))
                    .OrderBy(name => name);

                foreach (string name in subfolders)
                    cmbArea.Items.Add(name);
            }
            finally
            {
                _suppressAreaEvents = false;
            }
        }

        // A folder is treated as date-prefixed if it starts with MORE than
        // 3 digits (e.g. a YYMMdd prefix). This deliberately does NOT treat
        // things like "1 - IFA" or "2 - REPORTS" as date folders - those
        // ARE legitimate area subfolders a user may want to save into.
        private bool IsDatePrefixedFolder(string folderName)
        {
            // A null or blank name is never treated as date-prefixed.
            if (string.IsNullOrWhiteSpace(folderName)) return false;

            int digitRunLength = 0;
            foreach (char c in folderName)
            {
                if (!char.IsDigit(c)) break;
                digitRunLength++;
            }

            // Counts only the leading digits. For example, "240315 - Plans" has a run of 6 and is
            // hidden, "123 Main" has 3 and is kept, and "2024" has 4 and is hidden.
            return digitRunLength > 3;
        }

        /// <summary>
        /// Used whenever no incoming folder is known. Unlike LoadAreaSubfolders it also disables
        /// the combo and its clear button.
        /// </summary>
        private void ClearAreaCombo()
        {
            _suppressAreaEvents = true;
            cmbArea.Items.Clear();
            cmbArea.Text = "";
            cmbArea.IsEnabled = false;
            btnClearArea.IsEnabled = false;
            _suppressAreaEvents = false;
        }

        /// <summary>
        /// Ignored while the list is being refilled or cleared from code; otherwise the preview
        /// follows the selection.
        /// </summary>
        private void cmbArea_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressAreaEvents) return;
            RefreshPathPreview();
        }

        /// <summary>
        /// Key presses update the preview as well, in addition to the inner text box hook set up in
        /// the constructor.
        /// </summary>
        private void cmbArea_KeyUp(object sender, KeyEventArgs e)
        {
            if (_suppressAreaEvents) return;
            RefreshPathPreview();
        }

        /// <summary>
        /// Clears the selection, the combo text and the inner edit box with events suppressed, then
        /// refreshes once. The inner box is cleared explicitly because BuildFinalPath reads from it
        /// first.
        /// </summary>
        private void btnClearArea_Click(object sender, RoutedEventArgs e)
        {
            _suppressAreaEvents = true;
            cmbArea.SelectedIndex = -1;
            cmbArea.Text = "";
            if (cmbArea.Template?.FindName("PART_EditableTextBox", cmbArea) is TextBox editBox)
                editBox.Text = "";
            _suppressAreaEvents = false;
            RefreshPathPreview();
        }

        private void txtFolderName_TextChanged(object sender, TextChangedEventArgs e) => RefreshPathPreview();

        /// <summary>
        /// Hides the preview when no job or incoming folder is known; otherwise it rebuilds the
        /// full target path from the current area and folder name text.
        /// </summary>
        private void RefreshPathPreview()
        {
            if (_resolvedJobInfo == null || string.IsNullOrWhiteSpace(_resolvedJobInfo.incomingFolderPath))
            {
                SavePathBorder.Visibility = Visibility.Collapsed;
                return;
            }

            string path = BuildFinalPath(_resolvedJobInfo.incomingFolderPath);
            txtResolvedPath.Text = path;
            SavePathBorder.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Sets the save button, its hint and the path preview together. A path is shown only when
        /// enabling with a non-blank incoming path. It always finishes by recomputing the download
        /// button, since both depend on the resolved job.
        /// </summary>
        private void UpdateSaveButton(bool enabled, string incomingPath)
        {
            btnSaveToProject.IsEnabled = enabled;
            if (enabled && !string.IsNullOrWhiteSpace(incomingPath))
            {
                txtSaveHint.Text = "Ready to save";
                txtResolvedPath.Text = BuildFinalPath(incomingPath);
                SavePathBorder.Visibility = Visibility.Visible;
            }
            else
            {
                txtSaveHint.Text = "Enter a job number above to enable";
                SavePathBorder.Visibility = Visibility.Collapsed;
            }

            UpdateStartDownloadsButtonState();
        }

        /// <summary>
        /// Joins the incoming folder, the optional area and the optional folder name, with each
        /// part's invalid file name characters replaced by underscores. For example, area
        /// "Drawings" and folder "0401 - Plans/Rev" give &lt;incoming&gt;\Drawings\0401 -
        /// Plans_Rev. A blank area or name is skipped rather than adding an empty segment, and a
        /// blank incoming path returns an empty string.
        /// </summary>
        private string BuildFinalPath(string incomingPath)
        {
            if (string.IsNullOrWhiteSpace(incomingPath)) return "";

            string area = "";
            // The inner edit box is preferred because it holds the typed text even before it is
            // committed to the combo's Text.
            if (cmbArea.Template?.FindName("PART_EditableTextBox", cmbArea) is TextBox editBox)
                area = editBox.Text?.Trim() ?? "";
            else
                area = cmbArea.Text?.Trim() ?? "";

            // Path separators count as invalid file name characters, so an area or folder name can
            // never add extra directory levels.
            foreach (char c in Path.GetInvalidFileNameChars())
                area = area.Replace(c, '_');

            string folderName = txtFolderName.Text?.Trim() ?? "";
            foreach (char c in Path.GetInvalidFileNameChars())
                folderName = folderName.Replace(c, '_');

            string finalPath = incomingPath;
            if (!string.IsNullOrWhiteSpace(area))
                finalPath = Path.Combine(finalPath, area);
            if (!string.IsNullOrWhiteSpace(folderName))
                finalPath = Path.Combine(finalPath, folderName);

            return finalPath;
        }

        #endregion

        #region Project picker

        /// <summary>
        /// The menu is rebuilt on every open from the current job box text. Non-blank text filters
        /// both lists by a case-insensitive substring of the number or the description. Up to 25
        /// projects are shown, then up to 15 matching archive entries after a separator.
        /// </summary>
        private void ProjectPickerMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu menu) return;

            // Clearing first stops items from earlier openings from piling up.
            menu.Items.Clear();

            var projectEntries = App.main?.TimeSheetInstance?.projectListInfo;
            bool hasProjects = projectEntries != null && projectEntries.Count > 0;

            string filter = txtJobNumber.Text?.Trim() ?? "";

            if (hasProjects)
            {
                IEnumerable<ProjectListInfo> projects;
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    projects = projectEntries.Where(p =>
                        (p.JobNumber != null && p.JobNumber.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (p.JobDescription != null && p.JobDescription.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0));
                }
                else
                {
                    projects = projectEntries;
                }

                bool anyMatched = false;
                // Take(25) caps the menu; anyMatched tells an empty filtered result apart from an
                // empty project list.
                foreach (var proj in projects.Take(25))
                {
                    anyMatched = true;
                    string num = proj.JobNumber ?? "";
                    string desc = proj.JobDescription ?? "";
                    string displayText = string.IsNullOrWhiteSpace(desc) ? num : $"{num}  —  {desc}";

                    var item = new MenuItem
                    {
                        Header = displayText,
                        Tag = num,
                        Background = new SolidColorBrush(Color.FromRgb(26, 34, 51)),
                        Foreground = new SolidColorBrush(Color.FromRgb(237, 237, 237))
                    };
                    item.Click += ProjectPickerItem_Click;
                    menu.Items.Add(item);
                }

                // Shown only when there are projects but none pass the filter; the archive section
                // below is still added.
                if (!anyMatched)
                {
                    menu.Items.Add(new MenuItem
                    {
                        Header = $"No matches for '{filter}'",
                        IsEnabled = false,
                        Foreground = new SolidColorBrush(Color.FromRgb(107, 127, 163))
                    });
                }
            }
            else
            {
                menu.Items.Add(new MenuItem
                {
                    Header = "No projects found",
                    IsEnabled = false,
                    Foreground = new SolidColorBrush(Color.FromRgb(107, 127, 163))
                });
            }

            // Append matching archived entries below a separator
            var archiveEntries = App._UserEntries?.ArchivedProjectEntries;
            if (archiveEntries != null && archiveEntries.Count > 0)
            {
                IEnumerable<ProjectListInfo> archived;
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    archived = archiveEntries.Where(p =>
                        (p.JobNumber != null && p.JobNumber.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (p.JobDescription != null && p.JobDescription.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0));
                }
                else
                {
                    archived = archiveEntries;
                }

                // Materialised so the count can decide whether the separator and heading appear at
                // all. An archive with no matches adds nothing, not even a "no matches" line.
                var archivedList = archived.ToList();
                if (archivedList.Count > 0)
                {
                    menu.Items.Add(new Separator());

                    var archiveHeader = new MenuItem
                    {
                        Header = "— Archive —",
                        IsEnabled = false,
                        Foreground = new SolidColorBrush(Color.FromRgb(107, 127, 163))
                    };
                    menu.Items.Add(archiveHeader);

                    // Archive items use a dimmer foreground and route to ArchivePickerItem_Click,
                    // so they resolve against the archive list.
                    foreach (var proj in archivedList.Take(15))
                    {
                        string num = proj.JobNumber ?? "";
                        string desc = proj.JobDescription ?? "";
                        string displayText = string.IsNullOrWhiteSpace(desc) ? num : $"{num}  —  {desc}";

                        var item = new MenuItem
                        {
                            Header = displayText,
                            Tag = num,
                            Background = new SolidColorBrush(Color.FromRgb(26, 34, 51)),
                            Foreground = new SolidColorBrush(Color.FromRgb(160, 168, 184))
                        };
                        item.Click += ArchivePickerItem_Click;
                        menu.Items.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Tries progressively looser ways to pick a job from the subject, stopping at the first
        /// success. The order is: an exact job number token in projects, then in the archive; a
        /// description starting with a token in projects, then in the archive; and finally the best
        /// word-overlap score, projects before archive. Each success goes through
        /// SetJobNumberAndResolve or its archive variant, which also records the reason in the
        /// status.
        /// </summary>
        private void TryAutoMatchFromSubject(string subject)
        {
            if (string.IsNullOrWhiteSpace(subject)) return;

            var projectEntries = App.main?.TimeSheetInstance?.projectListInfo;
            var archiveEntries = App._UserEntries?.ArchivedProjectEntries;

            bool hasProjects = projectEntries != null && projectEntries.Count > 0;
            bool hasArchive = archiveEntries != null && archiveEntries.Count > 0;
            if (!hasProjects && !hasArchive) return;

            // Splits on spaces and common punctuation, so a subject such as "RE: J100 - Site
            // plans" yields "RE", "J100", "Site" and "plans".
            var tokens = subject.Split(new[] { ' ', '-', '_', '/', '\\', ':', ',', '.', '[', ']', '(', ')' },
                                       StringSplitOptions.RemoveEmptyEntries);

            if (hasProjects)
            {
                // 1. prioritize exact job number match
                foreach (var token in tokens)
                {
                    var match = projectEntries.FirstOrDefault(p =>
                        p.JobNumber != null &&
                        p.JobNumber.Trim().Equals(token.Trim(), StringComparison.OrdinalIgnoreCase));

                    if (match != null)
                    {
                        SetJobNumberAndResolve(match.JobNumber, "Auto-matched from subject (job number)");
                        return;
                    }
                }
            }

            if (hasArchive)
            {
                foreach (var token in tokens)
                {
                    var match = archiveEntries.FirstOrDefault(p =>
                        p.JobNumber != null &&
                        p.JobNumber.Trim().Equals(token.Trim(), StringComparison.OrdinalIgnoreCase));

                    if (match != null)
                    {
                        SetJobNumberAndResolveFromArchive(match.JobNumber, "Auto-matched from subject (job number, archive)");
                        return;
                    }
                }
            }

            if (hasProjects)
            {
                // 2. leading-identifier + description exact start match
                foreach (var token in tokens)
                {
                    // Single-character tokens are skipped, because almost any description would
                    // start with one.
                    if (token.Length < 2) continue;

                    var match = projectEntries.FirstOrDefault(p =>
                        !string.IsNullOrWhiteSpace(p.JobDescription) &&
                        p.JobDescription.TrimStart().StartsWith(token, StringComparison.OrdinalIgnoreCase));

                    if (match != null)
                    {
                        string lower = token.ToLowerInvariant();
                        // Here the filler words are checked only after a description matched. A
                        // filler that matched is skipped in favour of the next token, which ends
                        // the same way as the pre-check in the archive pass.
                        if (lower == "re" || lower == "fw" || lower == "fwd" || lower == "the" || lower == "a" || lower == "an")
                            continue;

                        SetJobNumberAndResolve(match.JobNumber, $"Auto-matched from subject (leading identifier '{token}')");
                        return;
                    }
                }
            }

            if (hasArchive)
            {
                foreach (var token in tokens)
                {
                    if (token.Length < 2) continue;

                    // In the archive pass the filler words are rejected before searching, so they
                    // never reach the lookup.
                    string lower = token.ToLowerInvariant();
                    if (lower == "re" || lower == "fw" || lower == "fwd" || lower == "the" || lower == "a" || lower == "an")
                        continue;

                    var match = archiveEntries.FirstOrDefault(p =>
                        !string.IsNullOrWhiteSpace(p.JobDescription) &&
                        p.JobDescription.TrimStart().StartsWith(token, StringComparison.OrdinalIgnoreCase));

                    if (match != null)
                    {
                        SetJobNumberAndResolveFromArchive(match.JobNumber, $"Auto-matched from subject (leading identifier '{token}', archive)");
                        return;
                    }
                }
            }

            // 3. token overlap match with stoplists
            var subjectWords = TokeniseWords(subject);
            // A subject made only of short or stop words cannot be scored, so matching ends here
            // with nothing resolved.
            if (subjectWords.Count == 0) return;

            // A description must share at least 40% of its words with the subject, or the subject
            // 40% of its words with the description, to count as a match.
            const double matchThreshold = 0.40;

            if (hasProjects)
            {
                ProjectListInfo bestMatch = null;
                double bestScore = 0;

                foreach (var project in projectEntries)
                {
                    if (string.IsNullOrWhiteSpace(project.JobDescription)) continue;

                    // The job number is removed from the start of the description first, so it
                    // does not count as a shared word.
                    string cleanDesc = StripJobNumberPrefix(project.JobDescription, project.JobNumber);
                    // Descriptions shorter than five characters after stripping are skipped,
                    // because they give too little to compare.
                    if (string.IsNullOrWhiteSpace(cleanDesc) || cleanDesc.Length < 5) continue;

                    var descWords = TokeniseWords(cleanDesc);
                    if (descWords.Count == 0) continue;

                    // Worked example: description words {harbour, bridge, upgrade} and subject
                    // words {harbour, bridge, drawings, attached} share 2. Forward is 2/3 = 0.667,
                    // reverse is 2/4 = 0.5, and the score is 0.667, shown as 67%.
                    int overlapCount = descWords.Count(w => subjectWords.Contains(w));
                    double forwardSimilarity = (double)overlapCount / descWords.Count;
                    double reverseSimilarity = subjectWords.Count > 0 ? (double)overlapCount / subjectWords.Count : 0;

                    double score = Math.Max(forwardSimilarity, reverseSimilarity);
                    // A strict comparison means that on equal scores the earlier entry in the list
                    // wins.
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestMatch = project;
                    }
                }

                // The archive is scored only when no project reaches the threshold, so a weaker
                // project match at or above 40% beats a stronger archive one.
                if (bestMatch != null && bestScore >= matchThreshold)
                {
                    int pct = (int)Math.Round(bestScore * 100);
                    SetJobNumberAndResolve(bestMatch.JobNumber, $"Auto-matched from subject (description, {pct}% word match)");
                    return;
                }
            }

            if (hasArchive)
            {
                ProjectListInfo bestArchiveMatch = null;
                double bestArchiveScore = 0;

                foreach (var project in archiveEntries)
                {
                    if (string.IsNullOrWhiteSpace(project.JobDescription)) continue;

                    string cleanDesc = StripJobNumberPrefix(project.JobDescription, project.JobNumber);
                    if (string.IsNullOrWhiteSpace(cleanDesc) || cleanDesc.Length < 5) continue;

                    var descWords = TokeniseWords(cleanDesc);
                    if (descWords.Count == 0) continue;

                    int overlapCount = descWords.Count(w => subjectWords.Contains(w));
                    double forwardSimilarity = (double)overlapCount / descWords.Count;
                    double reverseSimilarity = subjectWords.Count > 0 ? (double)overlapCount / subjectWords.Count : 0;

                    double score = Math.Max(forwardSimilarity, reverseSimilarity);
                    if (score > bestArchiveScore)
                    {
                        bestArchiveScore = score;
                        bestArchiveMatch = project;
                    }
                }

                if (bestArchiveMatch != null && bestArchiveScore >= matchThreshold)
                {
                    int pct = (int)Math.Round(bestArchiveScore * 100);
                    SetJobNumberAndResolveFromArchive(bestArchiveMatch.JobNumber, $"Auto-matched from subject (description, {pct}% word match, archive)");
                }
            }
        }

        /// <summary>
        /// Splits on the same separators plus '&amp;', lower-cases each piece and keeps only words
        /// of three or more characters that are not stop words. Being a case-insensitive set, a
        /// repeated word counts once in the overlap maths.
        /// </summary>
        private static HashSet<string> TokeniseWords(string text)
        {
            // Filler, email and construction-document words that would otherwise make unrelated
            // subjects and descriptions look similar. The set is built on each call.
            var stopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "a", "an", "the", "and", "or", "of", "to", "in", "at", "by", "for", "on", "with",
                "re", "fw", "fwd", "no", "lot", "unit", "suite", "level", "floor", "stage", "phase",
                "building", "project", "works", "work", "construction", "development", "design", "architectural",
                "architecture", "structural", "civil", "mechanical", "electrical", "hydraulic", "landscape",
                "issue", "issued", "review", "report", "submission", "document", "revision", "amendment",
                "draft", "final", "preliminary", "approved", "tender", "contract", "proposal", "quote", "fee"
            };

            var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            char[] splitChars = { ' ', '-', '_', '/', '\\', ':', ',', '.', '&', '[', ']', '(', ')' };

            foreach (var raw in text.Split(splitChars, StringSplitOptions.RemoveEmptyEntries))
            {
                string cleaned = raw.Trim().ToLowerInvariant();
                // Drops short pieces such as "re", "no" or two-digit numbers before the stop word
                // check.
                if (cleaned.Length < 3) continue;
                if (stopWords.Contains(cleaned)) continue;
                words.Add(cleaned);
            }

            return words;
        }

        /// <summary>
        /// Removes a leading job number and the separators after it. For example, "J100 - Harbour
        /// Bridge" with job "J100" becomes "Harbour Bridge". A blank description or job number is
        /// returned as is, even when null.
        /// </summary>
        private string StripJobNumberPrefix(string description, string jobNumber)
        {
            if (string.IsNullOrWhiteSpace(description) || string.IsNullOrWhiteSpace(jobNumber))
                return description;

            string cleaned = description.Trim();
            if (cleaned.StartsWith(jobNumber, StringComparison.OrdinalIgnoreCase))
            {
                cleaned = cleaned.Substring(jobNumber.Length)
                                 .TrimStart(' ', '-', '_', '/', '\\', ':');
            }

            return cleaned.Trim();
        }

        /// <summary>
        /// Fills the job box without triggering TextChanged, then resolves from the project list.
        /// The match reason is appended to the status that the resolve just wrote, and only when
        /// the resolve succeeded.
        /// </summary>
        private void SetJobNumberAndResolve(string jobNumber, string matchReason)
        {
            _suppressJobNumberChanged = true;
            txtJobNumber.Text = jobNumber;
            txtJobNumber.CaretIndex = jobNumber.Length;
            _suppressJobNumberChanged = false;

            // TryResolveFromProjectList rewrites txtJobStatus through ShowStatus, so the reason
            // has to be appended after it returns, not before.
            if (TryResolveFromProjectList(jobNumber))
            {
                txtJobStatus.Text = txtJobStatus.Text + "\n🔍  " + matchReason;
                txtJobStatus.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Archive counterpart of SetJobNumberAndResolve, used by the subject passes that search
        /// the archive.
        /// </summary>
        private void SetJobNumberAndResolveFromArchive(string jobNumber, string matchReason)
        {
            _suppressJobNumberChanged = true;
            txtJobNumber.Text = jobNumber;
            txtJobNumber.CaretIndex = jobNumber.Length;
            _suppressJobNumberChanged = false;

            if (TryResolveFromArchiveList(jobNumber))
            {
                txtJobStatus.Text = txtJobStatus.Text + "\n🔍  " + matchReason;
                txtJobStatus.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Unlike the other code paths, this sets the text without the suppress flag. TextChanged
        /// therefore runs first, hiding any description results and clearing the old match, and
        /// then the chosen number is resolved.
        /// </summary>
        private void ProjectPickerItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item && item.Tag is string jobNumber)
            {
                txtJobNumber.Text = jobNumber;
                txtJobNumber.CaretIndex = jobNumber.Length;
                TryResolveFromProjectList(jobNumber);
            }
        }

        /// <summary>
        /// Same as ProjectPickerItem_Click, but resolves against the archive list.
        /// </summary>
        private void ArchivePickerItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item && item.Tag is string jobNumber)
            {
                txtJobNumber.Text = jobNumber;
                txtJobNumber.CaretIndex = jobNumber.Length;
                TryResolveFromArchiveList(jobNumber);
            }
        }

        #endregion

        #region Dialog buttons

        /// <summary>
        /// Refuses to save while downloads are running. It warns about ticked links that have no
        /// downloaded file yet, then moves each downloaded file into the final folder on a worker
        /// thread with the overlay showing. Per-file failures are reported and skipped. The dialog
        /// then closes with SaveToProject whatever the individual moves did.
        /// </summary>
        private async void btnSaveToProject_Click(object sender, RoutedEventArgs e)
        {
            // Saving in the middle of a sequence could read DownloadedFilePath while the loop is
            // still filling it in, so the user is told to wait or cancel.
            if (_downloadSequenceRunning)
            {
                MessageBox.Show(
                    "Downloads are still in progress. Wait for them to finish (or cancel) before saving.",
                    "Little Helper", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Any ticked link whose download hasn't completed yet -
            // warn rather than silently saving without it.
            var unsaved = _detectedLinks
                .Where(l => l.Checkbox.IsChecked == true && string.IsNullOrEmpty(l.DownloadedFilePath))
                .ToList();

            if (unsaved.Count > 0)
            {
                var warn = MessageBox.Show(
                    $"{unsaved.Count} selected link(s) haven't finished downloading yet. " +
                    "Save the job without them?",
                    "Little Helper", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (warn != MessageBoxResult.Yes) return;
            }

            // Only ticked rows with a recorded file are moved. Unticked rows keep their files in
            // the Downloads folder.
            var toSave = _detectedLinks
                .Where(l => l.Checkbox.IsChecked == true && !string.IsNullOrEmpty(l.DownloadedFilePath))
                .ToList();

            if (toSave.Count > 0)
            {
                // The destination is computed once from the current area and folder name, so every
                // file lands in the same folder.
                string destFolder = BuildFinalPath(_resolvedJobInfo.incomingFolderPath);
                btnSaveToProject.IsEnabled = false;
                ShowLoadingOverlay("Saving…");

                int index = 0;
                foreach (var link in toSave)
                {
                    index++;
                    string fileName = Path.GetFileName(link.DownloadedFilePath);
                    SetLoadingOverlayStatus($"Saving {fileName}…  ({index} of {toSave.Count})");

                    try
                    {
                        string sourcePath = link.DownloadedFilePath;
                        // The move runs off the UI thread. The awaits return to the UI thread, so
                        // the status updates below touch controls safely.
                        string finalPath = await Task.Run(() => MoveFileIntoFolder(sourcePath, destFolder));
                        // Clearing the path means a row already saved is not moved again if the
                        // handler runs a second time.
                        link.DownloadedFilePath = null; // already saved - don't save again
                        SetLinkStatus(link, $"✓  Saved as {Path.GetFileName(finalPath)}", isError: false);
                    }
                    catch (Exception ex)
                    {
                        // A failed move leaves DownloadedFilePath set and the file where it was,
                        // so the next rows are still attempted.
                        SetLinkStatus(link, $"⚠  Could not save file: {ex.Message}", isError: true);
                        MessageBox.Show($"Could not save downloaded file '{fileName}':\n{ex.Message}",
                            "Little Helper", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }

                HideLoadingOverlay();
                btnSaveToProject.IsEnabled = true;
            }

            // Setting DialogResult closes a window shown with ShowDialog, and the caller then
            // reads the properties below.
            SelectedAction = EmailAction.SaveToProject;
            DialogResult = true;
        }

        private void btnExtractContact_Click(object sender, RoutedEventArgs e)
        {
            SelectedAction = EmailAction.ExtractContact;
            DialogResult = true;
        }

        private void btnOpenEmail_Click(object sender, RoutedEventArgs e)
        {
            SelectedAction = EmailAction.OpenEmail;
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancels any running download wait, which ends the sequence loop at its next
            // cancellation check.
            _downloadCts?.Cancel();
            SelectedAction = EmailAction.None;
            DialogResult = false;
        }

        #endregion

        #region Loading overlay

        private void ShowLoadingOverlay(string status)
        {
            txtLoadingStatus.Text = status;
            LoadingOverlay.Visibility = Visibility.Visible;
            // The spinner storyboard comes from the window's resources. It is started as
            // controllable with this window, so that HideLoadingOverlay can stop it with the same
            // object.
            if (this.FindResource("SpinnerStoryboard") is System.Windows.Media.Animation.Storyboard sb)
                sb.Begin(this, isControllable: true);
        }

        private void SetLoadingOverlayStatus(string status) => txtLoadingStatus.Text = status;

        private void HideLoadingOverlay()
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
            if (this.FindResource("SpinnerStoryboard") is System.Windows.Media.Animation.Storyboard sb)
                sb.Stop(this);
        }

        #endregion

        #region Link detection & downloads

        /// <summary>
        /// One detected link row: the unwrapped URL, its host, the row's checkbox and status text,
        /// and the downloaded file once found.
        /// </summary>
        private class DetectedLink
        {
            public string Url;
            public string Host;
            public CheckBox Checkbox;
            public TextBlock StatusText;

            // Set once the linked file appears in the Downloads folder, so the
            // final save can move it into the job folder after the user hits Save
            public string DownloadedFilePath;
        }

        // Case-insensitive host suffix match - "dropbox.com" here covers
        // www.dropbox.com as well
        private static readonly string[] LinkHostAllowList = new[]
        {
            "dropbox.com",
            "sharepoint.com",
            "onedrive.live.com",
            "1drv.ms",
            "drive.google.com",
            "docs.google.com",
            "wetransfer.com",
            "we.tl",
            "box.com",
            "hightail.com",
            "filemail.com",
            "smartvault.com",
            "egnyte.com"
        };

        /// <summary>
        /// Known folder identifier passed to SHGetKnownFolderPath in GetDownloadsFolderPath.
        /// </summary>
        private static readonly Guid DownloadsFolderGuid = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        /// <summary>
        /// Win32 call that returns an HRESULT (0 on success) and a string allocated with
        /// CoTaskMemAlloc, which the caller must free.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
            uint dwFlags,
            IntPtr hToken,
            out IntPtr pszPath);

        /// <summary>
        /// Collects links from the mail body and adds a row for each unique http or https link
        /// whose host ends with an allowed name or whose text mentions "download". The panel is
        /// shown only when at least one row was added. Any failure is swallowed, so some rows may
        /// be present and others not.
        /// </summary>
        private void DetectLinksInEmail()
        {
            try
            {
                var rawLinks = new List<(string url, string displayText)>();

                // 1. HTML <a href=...> anchors
                string htmlBody = null;
                // Reading the HTML body through interop can throw; that is treated the same as an
                // empty body.
                try { htmlBody = _mail.HTMLBody; } catch { }

                if (!string.IsNullOrWhiteSpace(htmlBody))
                {
                    // Captures the quoted href and the anchor's inner markup. Singleline lets the
                    // inner part span line breaks, and the lazy .*? stops at the first closing
                    // anchor tag.
                    var anchorRegex = new Regex(
                        "<a\\s+[^>]*href=[\"']([^\"']+)[\"'][^>]*>(.*?)</a>",
                        RegexOptions.IgnoreCase | RegexOptions.Singleline);

                    foreach (Match m in anchorRegex.Matches(htmlBody))
                    {
                        string href = System.Net.WebUtility.HtmlDecode(m.Groups[1].Value.Trim());
                        // Tags inside the anchor are stripped and entities decoded, so the visible
                        // text can be tested for "download".
                        string inner = Regex.Replace(m.Groups[2].Value, "<.*?>", "").Trim();
                        inner = System.Net.WebUtility.HtmlDecode(inner);
                        rawLinks.Add((href, inner));
                    }
                }

                // 2. Plain text URLs - only needed if the HTML yielded nothing,
                // otherwise the same URL would be added twice once the anchor
                // whose display text was a bare URL was already picked up above.
                if (rawLinks.Count == 0)
                {
                    string plainBody = null;
                    try { plainBody = _mail.Body; } catch { }

                    if (!string.IsNullOrWhiteSpace(plainBody))
                    {
                        var urlRegex = new Regex(@"https?://[^\s<>""]+");
                        foreach (Match m in urlRegex.Matches(plainBody))
                        {
                            rawLinks.Add((m.Value, m.Value));
                        }
                    }
                }

                // De-duplication is keyed on the unwrapped URL, ignoring case, so several wrapped
                // forms of the same target give one row.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var (rawUrl, displayText) in rawLinks)
                {
                    // Unwrapping comes before validation, so the host test below runs on the real
                    // destination, not on the wrapper's host.
                    string url = UnwrapSafeLink(rawUrl);
                    if (string.IsNullOrWhiteSpace(url)) continue;
                    if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) continue;
                    // Only absolute web URLs are kept; mailto and other schemes are dropped.
                    if (uri.Scheme != "http" && uri.Scheme != "https") continue;

                    // Allow-list match (case-insensitive host suffix), or
                    // displayed text clearly says "Download" regardless of host
                    bool hostMatch = LinkHostAllowList.Any(h =>
                        uri.Host.EndsWith(h, StringComparison.OrdinalIgnoreCase));
                    bool downloadTextMatch = !string.IsNullOrWhiteSpace(displayText) &&
                        displayText.IndexOf("download", StringComparison.OrdinalIgnoreCase) >= 0;

                    if (!hostMatch && !downloadTextMatch) continue;
                    if (!seen.Add(url)) continue;

                    // When the anchor had no visible text, the URL itself is passed as the display
                    // text.
                    AddDetectedLinkRow(url, string.IsNullOrWhiteSpace(displayText) ? url : displayText, uri.Host);
                }

                // A body with links that all fail the filters leaves the links panel hidden.
                if (_detectedLinks.Count > 0)
                    LinksFoundBorder.Visibility = Visibility.Visible;
            }
            catch
            {
                // Link detection should never block the dialog from loading
            }
        }

        // Microsoft wraps links for safety - unwrap to the real destination
        private string UnwrapSafeLink(string url)
        {
            // Returns the input unchanged unless it contains the Outlook safe-links host and a
            // url= parameter. It then takes everything after the first "url=" up to "&data=", if
            // present, and percent-decodes it, so %3A%2F%2F becomes ://. Any failure while
            // decoding returns the original URL.
            if (string.IsNullOrWhiteSpace(url)) return url;
            try
            {
                if (url.IndexOf("safelinks.protection.outlook.com", StringComparison.OrdinalIgnoreCase) < 0)
                    return url;

                int urlParamIndex = url.IndexOf("url=", StringComparison.OrdinalIgnoreCase);
                if (urlParamIndex < 0) return url;

                // The offset of 4 skips the "url=" text itself.
                string encoded = url.Substring(urlParamIndex + 4);
                int ampIndex = encoded.IndexOf("&data=", StringComparison.OrdinalIgnoreCase);
                if (ampIndex >= 0) encoded = encoded.Substring(0, ampIndex);

                return Uri.UnescapeDataString(encoded);
            }
            catch
            {
                return url;
            }
        }

        /// <summary>
        /// Builds a two-column row: a checkbox on the left, and the display text, the host and a
        /// hidden status line on the right. It registers the row in _detectedLinks, and ticking or
        /// unticking re-evaluates the download button.
        /// </summary>
        private void AddDetectedLinkRow(string url, string displayText, string host)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var checkbox = new CheckBox
            {
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 8, 0)
            };
            // TryFindResource returns null instead of throwing, so the default checkbox look is
            // used when the style is missing.
            if (TryFindResource("ModernCheckBox") is Style cbStyle)
                checkbox.Style = cbStyle;
            Grid.SetColumn(checkbox, 0);

            var textStack = new StackPanel();
            Grid.SetColumn(textStack, 1);

            // When the display text is blank or just repeats the URL, the host is shown instead,
            // to avoid printing long URLs.
            var displayBlock = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(displayText) || displayText == url ? host : displayText,
                Foreground = new SolidColorBrush(Color.FromRgb(237, 237, 237)),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };

            var hostBlock = new TextBlock
            {
                Text = host,
                Foreground = new SolidColorBrush(Color.FromRgb(107, 127, 163)),
                FontSize = 10
            };

            var statusBlock = new TextBlock
            {
                Text = "",
                FontSize = 10,
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed
            };

            textStack.Children.Add(displayBlock);
            textStack.Children.Add(hostBlock);
            textStack.Children.Add(statusBlock);

            row.Children.Add(checkbox);
            row.Children.Add(textStack);
            LinksFoundPanel.Children.Add(row);

            var entry = new DetectedLink
            {
                Url = url,
                Host = host,
                Checkbox = checkbox,
                StatusText = statusBlock
            };

            // The list order is the panel order, which is also the order btnStartDownloads_Click
            // processes the rows in.
            _detectedLinks.Add(entry);

            checkbox.Checked += (s, e) => UpdateStartDownloadsButtonState();
            checkbox.Unchecked += (s, e) => UpdateStartDownloadsButtonState();
        }

        private void UpdateStartDownloadsButtonState()
        {
            // Guard against controls that don't exist yet.
            if (LinksFoundBorder == null) return;

            // Downloads need a resolved job with an incoming folder, at least one ticked row, and
            // no sequence already running.
            bool saveReady = _resolvedJobInfo != null && !string.IsNullOrWhiteSpace(_resolvedJobInfo.incomingFolderPath);
            bool anyChecked = _detectedLinks.Any(l => l.Checkbox.IsChecked == true);

            btnStartDownloads.IsEnabled = saveReady && anyChecked && !_downloadSequenceRunning;

            if (!saveReady)
                txtDownloadHint.Text = "Enter a job number above to enable downloads";
            else if (!anyChecked)
                txtDownloadHint.Text = "Select one or more links to download";
            else
                txtDownloadHint.Text = "";

            txtDownloadHint.Visibility = string.IsNullOrEmpty(txtDownloadHint.Text)
                ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Processes the ticked rows one at a time. For each it snapshots the Downloads folder,
        /// opens the link, then waits up to five minutes for a new, fully written file. Failures
        /// and timeouts mark the row and move on, while cancellation stops the whole loop. The run
        /// flag and the token source are reset afterwards, and the button state is recomputed.
        /// </summary>
        private async void btnStartDownloads_Click(object sender, RoutedEventArgs e)
        {
            // Re-entry guard: a second click while a sequence runs does nothing.
            if (_downloadSequenceRunning) return;
            if (_resolvedJobInfo == null || string.IsNullOrWhiteSpace(_resolvedJobInfo.incomingFolderPath)) return;

            var selected = _detectedLinks.Where(l => l.Checkbox.IsChecked == true).ToList();
            if (selected.Count == 0) return;

            // Set before any await so that Save and the button state logic see the sequence as
            // running straight away.
            _downloadSequenceRunning = true;
            _downloadCts = new CancellationTokenSource();
            btnStartDownloads.IsEnabled = false;

            // One row at a time - show the "download done, check now" button,
            // enabled only while a download is in flight for the current row
            btnCheckNow.Visibility = Visibility.Visible;
            btnCheckNow.IsEnabled = false;

            // Resolved once for the whole sequence.
            string downloadsFolder = GetDownloadsFolderPath();

            foreach (var link in selected)
            {
                if (_downloadCts.IsCancellationRequested) break;

                SetLinkStatus(link, "Opening link…", isError: false);

                // Overlay while we snapshot the Downloads folder, so a very
                // large existing files list can't look like a freeze.
                ShowLoadingOverlay("Checking Downloads folder…");

                HashSet<string> beforeFiles;
                try
                {
                    // The snapshot is retaken for every link, so a file downloaded for an earlier
                    // row is already "existing" and cannot be picked up again for this one.
                    beforeFiles = await Task.Run(() => new HashSet<string>(
                        Directory.GetFiles(downloadsFolder), StringComparer.OrdinalIgnoreCase));
                }
                catch
                {
                    HideLoadingOverlay();
                    SetLinkStatus(link, "⚠  Could not access Downloads folder", isError: true);
                    continue;
                }

                SetLoadingOverlayStatus("Opening link…");
                try
                {
                    // Opening is handed to RalreNia.OpenURL. An exception marks only this row and
                    // moves on to the next.
                    RalreNia.OpenURL(link.Url);
                }
                catch
                {
                    HideLoadingOverlay();
                    SetLinkStatus(link, "⚠  Could not open link", isError: true);
                    continue;
                }

                HideLoadingOverlay();
                SetLinkStatus(link, "Waiting for download…", isError: false);

                // These two fields let btnCheckNow_Click and Window_Activated reach the row and
                // the wait currently in progress.
                _pendingLink = link;
                _pendingCheckSignal = new SemaphoreSlim(0, 1);
                btnCheckNow.IsEnabled = true;

                string downloadedFile;
                try
                {
                    // Returns the new file's full path, or null after five minutes. Cancellation
                    // through _downloadCts surfaces as OperationCanceledException.
                    downloadedFile = await WaitForNewDownloadAsync(downloadsFolder, beforeFiles, _downloadCts.Token, TimeSpan.FromMinutes(5), _pendingCheckSignal);
                }
                catch (OperationCanceledException)
                {
                    SetLinkStatus(link, "Cancelled", isError: true);
                    break;
                }
                finally
                {
                    // Always runs, so the signal is disposed and the Check Now button disabled
                    // whether the wait found a file, timed out or was cancelled.
                    _pendingLink = null;
                    _pendingCheckSignal?.Dispose();
                    _pendingCheckSignal = null;
                    btnCheckNow.IsEnabled = false;
                }

                if (downloadedFile == null)
                {
                    SetLinkStatus(link, "⚠  Timed out — save manually if needed", isError: true);
                    continue;
                }

                // Record the downloaded file now but DON'T move it into the
                // job folder yet - that happens when the user hits Save.
                link.DownloadedFilePath = downloadedFile;
                // The file stays in the Downloads folder until Save moves it.
                SetLinkStatus(link, $"✓  Downloaded — will save with job ({Path.GetFileName(downloadedFile)})", isError: false);
            }

            // Reached after the last row or a cancel. Clearing _downloadCts means a later Cancel
            // click has nothing to cancel.
            btnCheckNow.Visibility = Visibility.Collapsed;
            btnCheckNow.IsEnabled = false;
            _downloadSequenceRunning = false;
            _downloadCts = null;
            UpdateStartDownloadsButtonState();
        }

        /// <summary>
        /// Wakes WaitForNewDownloadAsync for the current row so it does an
        /// immediate Downloads folder check, instead of waiting for the next
        /// background 750ms polling tick.
        /// </summary>
        private void NudgePendingCheck()
        {
            // Copied to a local first, because the download loop may null the field between the
            // check and the release.
            var signal = _pendingCheckSignal;
            if (signal == null) return;
            try
            {
                // Releases only when the count is 0, keeping at most one pending nudge. The
                // catches cover the signal being disposed, or filled by another nudge, between
                // these steps.
                if (signal.CurrentCount == 0)
                    signal.Release();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SemaphoreFullException)
            {
            }
        }

        /// <summary>
        /// Called whenever the dialog regains focus (e.g. the user switches
        /// back from their browser) - triggers a near-instant Downloads check
        /// instead of waiting on the polling interval.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e) => NudgePendingCheck();

        /// <summary>
        /// Shows "Checking…" on the waiting row before nudging; the row text changes again only
        /// when the wait ends.
        /// </summary>
        private void btnCheckNow_Click(object sender, RoutedEventArgs e)
        {
            if (_pendingLink != null)
                SetLinkStatus(_pendingLink, "Checking…", isError: false);
            NudgePendingCheck();
        }

        /// <summary>
        /// Sets the row's status text and colour; empty text hides the status line.
        /// </summary>
        private void SetLinkStatus(DetectedLink link, string text, bool isError)
        {
            link.StatusText.Text = text;
            link.StatusText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            link.StatusText.Foreground = new SolidColorBrush(isError
                ? Color.FromRgb(244, 129, 122)
                : Color.FromRgb(126, 200, 152));
        }

        /// <summary>
        /// Polls the folder for a file that is absent from the snapshot, has no in-progress
        /// download extension and can be opened exclusively with a non-zero length. It returns the
        /// first such file found, or null once the deadline passes. Between polls it waits 750 ms
        /// or until the signal is released.
        /// </summary>
        private async Task<string> WaitForNewDownloadAsync(string downloadsFolder, HashSet<string> existingFiles, CancellationToken token, TimeSpan timeout, SemaphoreSlim checkSignal)
        {
            // Partial-download extensions are skipped so a file still being written under a
            // temporary name is never taken.
            var tempExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".crdownload", ".part", ".tmp", ".download", ".partial"
            };

            // The deadline uses UTC, so local clock changes such as daylight saving do not stretch
            // or cut the wait.
            var deadline = DateTime.UtcNow + timeout;

            while (DateTime.UtcNow < deadline)
            {
                // Cancellation is checked at the top of each round. This is also where a cancel
                // that only completed the delay task turns into an exception, because Task.WhenAny
                // itself does not throw.
                token.ThrowIfCancellationRequested();

                string newFile = await Task.Run(() =>
                {
                    string[] files;
                    // A folder that cannot be listed counts as "nothing yet" for this round, not
                    // as a failure.
                    try { files = Directory.GetFiles(downloadsFolder); }
                    catch { return (string)null; }

                    foreach (var file in files)
                    {
                        // Paths are compared ignoring case, matching how the snapshot set was
                        // built.
                        if (existingFiles.Contains(file)) continue;

                        string ext = Path.GetExtension(file);
                        if (tempExtensions.Contains(ext)) continue;

                        if (IsFileReady(file))
                            return file;
                    }
                    return (string)null;
                }, token);

                if (newFile != null) return newFile;

                // Wait for either the poll interval OR a manual nudge from the
                // "Check now" button / window re-activation - whichever comes
                // first - so the user can skip the remaining wait.
                var delayTask = Task.Delay(750, token);
                var signalTask = checkSignal.WaitAsync(token);
                // Whichever finishes first ends the pause; the loop then re-checks the deadline
                // before polling again.
                await Task.WhenAny(delayTask, signalTask);
            }

            return null;
        }

        /// <summary>
        /// A file counts as ready only if it can be opened with no sharing, meaning no other
        /// process has it open, and it is not empty. Any failure counts as not ready.
        /// </summary>
        private bool IsFileReady(string path)
        {
            try
            {
                using var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None);
                return fs.Length > 0;
            }
            catch (IOException)
            {
                return false; // still being written / locked
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the whole destination chain, including the area and folder name levels, then
        /// moves the file under a name that does not clash. It returns the path actually used.
        /// </summary>
        private static string MoveFileIntoFolder(string sourcePath, string destFolder)
        {
            Directory.CreateDirectory(destFolder);
            string fileName = Path.GetFileName(sourcePath);
            string destPath = GetNonConflictingPath(Path.Combine(destFolder, fileName));
            File.Move(sourcePath, destPath);
            return destPath;
        }

        /// <summary>
        /// Returns the path unchanged when it is free; otherwise it numbers from 2 upward. For
        /// example, with plan.pdf and plan (2).pdf taken, it returns plan (3).pdf.
        /// </summary>
        private static string GetNonConflictingPath(string path)
        {
            if (!File.Exists(path)) return path;

            string dir = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);

            int n = 2;
            string candidate;
            do
            {
                candidate = Path.Combine(dir, $"{name} ({n}){ext}");
                n++;
            } while (File.Exists(candidate));

            return candidate;
        }

        /// <summary>
        /// Asks the shell for the known folder path, and uses it only when the call succeeds and
        /// the directory exists. Otherwise it falls back to a Downloads folder under the user
        /// profile.
        /// </summary>
        private static string GetDownloadsFolderPath()
        {
            try
            {
                if (SHGetKnownFolderPath(DownloadsFolderGuid, 0, IntPtr.Zero, out IntPtr pathPtr) == 0 && pathPtr != IntPtr.Zero)
                {
                    string path = Marshal.PtrToStringUni(pathPtr);
                    // The shell allocated this string, so it is freed with FreeCoTaskMem once it
                    // has been copied into a managed string.
                    Marshal.FreeCoTaskMem(pathPtr);
                    if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                        return path;
                }
            }
            catch { }

            // This fallback is returned without checking that it exists; an unreadable folder is
            // reported per row when the snapshot fails.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        #endregion

        #region Title bar & drag

        /// <summary>
        /// A left-button press that reaches the window starts a drag of the whole window.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        #endregion

        #region Public properties for the caller to read after ShowDialog

        /// <summary>
        /// Computed when read, from the current area and folder name controls, so it reflects what
        /// the user last typed before the dialog closed.
        /// </summary>
        public string ResolvedSavePath => _resolvedJobInfo == null
            ? ""
            : BuildFinalPath(_resolvedJobInfo.incomingFolderPath);

        /// <summary>
        /// Null when no job was resolved. The incomingFolderPath may still be empty when the match
        /// had no incoming folder.
        /// </summary>
        public jobInfo ResolvedJobInfo => _resolvedJobInfo;

        #endregion
    }
}
