/*
 * Runs the main bar window. At start-up it loads the user's entries, the server string and the
 * saved window position; on closing it saves the position, preferences and entries. Most job
 * buttons first resolve the job box text through JobAsync, which caches the last job found in
 * currentJobInfo and shares it with the single long-lived timesheet window. They then open a
 * dialog, menu, folder or email for that job. Many handlers pass through ProAllowed first, which
 * shows the upgrade prompt and stops the handler when the plan lacks the feature. A tray icon
 * lives as long as the window and carries balloon notifications.
 */
using LittleHelper.Prompts;
using LittleHelper.Scripts;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace LittleHelper
{
    /// <summary>
    /// The main bar: the job box and one control for each top-level job.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set in the constructor, so other windows can reach the bar statically; it holds
        /// whichever instance was constructed last.
        /// </summary>
        public static MainWindow MainWindowInstance { get; private set; }

        // The lists live in the preferences, which a reload replaces whole, so these forward to them.
        public static ObservableCollection<WebsiteInfo> websiteList => App._UserPreferences.websiteList ??= new ObservableCollection<WebsiteInfo>();
        /// <summary>
        /// Forwards the same way as websiteList: on first read, a null list in the preferences is
        /// replaced by an empty one and stored, so callers such as the links menu never see null.
        /// </summary>
        public static ObservableCollection<QuickFileLink> spreadsheetList => App._UserPreferences.spreadsheetList ??= new ObservableCollection<QuickFileLink>();
        public static ObservableCollection<CustomEmailInfo> customEmailList => App._UserPreferences.customEmailList ??= new ObservableCollection<CustomEmailInfo>();

        /// <summary>
        /// Created once in the constructor and kept for the window's lifetime; JobAsync writes each
        /// newly found job into it.
        /// </summary>
        public TimeSheetPrompt TimeSheetInstance;
        /// <summary>
        /// The last job JobAsync found. It is reused while the job box still holds its job number,
        /// so repeated clicks skip the lookup.
        /// </summary>
        public jobInfo currentJobInfo;
        /// <summary>
        /// Shown in the tray from construction until Window_Closing disposes it.
        /// </summary>
        private readonly WinForms.NotifyIcon _trayIcon;
        /// <summary>
        /// Set only when the bar closes. Until then the timesheet's Closing handler cancels every
        /// close and hides the window; once this is true, that window can really close during
        /// shutdown.
        /// </summary>
        private bool _exiting;

        public MainWindow()
        {
            InitializeComponent();
            // The static references are published before anything else in the constructor runs.
            MainWindowInstance = this;
            App.main = this;
            Application.Current.MainWindow = this;

            // The entries load before the timesheet window is created. The server string is
            // derived from the user info text right after.
            App._SaveAndLoadHandler.LoadUserEntries(App.entriesSaveLocation);
            App.serverString = RalreNia.GetServerString(App.userInfoText);
            TimeSheetInstance = new TimeSheetPrompt();
            // Job lookups reach TimeSheetInstance at any time, so closing it only hides it.
            TimeSheetInstance.Closing += (s, e) => { e.Cancel = !_exiting; TimeSheetInstance.Hide(); };
            // Uses a stock application icon. Visible must be true for the balloon tips of
            // ShowTrayNotification to appear.
            _trayIcon = new WinForms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = "Little Helper", Visible = true };
            // Colours and feature visibility are applied before the window first shows.
            UpdateAppearance();

            // Restores the position that Window_Closing stored in the preferences.
            Left = App._UserPreferences.xlocation;
            Top = App._UserPreferences.ylocation;
            // The check waits for Loaded. If the saved position is not on screen, the bar moves to
            // 100, 100.
            Loaded += (s, e) => { if (!RalreNia.IsOnScreen(this)) { Left = 100; Top = 100; } };
            // CanUseExtras is checked here as well as in the handler, so a free plan with the
            // startup option set opens nothing and shows no upgrade prompt at start-up.
            if (App._UserPreferences.Pomodoro.OpenOnStartup && FeatureGate.CanUseExtras) Pomodoro_BTN_Click(null, null);
        }

        /// <summary>Colours and the feature toggles of Settings.</summary>
        public void UpdateAppearance()
        {
            // Both colours are read as hex strings from the preferences on every call, so Settings
            // can call this again to restyle the bar.
            MainBorder.Background = new SolidColorBrush(ColorHex.FromHex(App._UserPreferences.backgroundColour));
            // The foreground is set as an inherited attached property on the border, so text
            // inside it takes the colour unless it sets its own.
            System.Windows.Documents.TextElement.SetForeground(MainBorder, new SolidColorBrush(ColorHex.FromHex(App._UserPreferences.foregroundColour)));
            // A missing toggle list is filled with eight true values and stored, so every feature
            // starts visible. The index into this list is the number held in a child's Tag.
            var enabled = App._UserPreferences.FeatureEnabled ??= Enumerable.Repeat(true, 8).ToList();
            // Only children whose Tag is a string are toggled. The Tag must parse as an index
            // inside the list: Tag "3" reads enabled[3], while a Tag that is not a number or lies
            // past the end throws.
            foreach (FrameworkElement c in Bar_Panel.Children)
                if (c.Tag is string i) c.Visibility = enabled[int.Parse(i)] ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Writes the preferences first, then the entries; both files are written on every call.
        /// </summary>
        public void RunSave()
        {
            App._SaveAndLoadHandler.SaveUserPreferences();
            App._SaveAndLoadHandler.SaveUserEntries(App.entriesSaveLocation);
        }

        public void ShowTrayNotification(string title, string message, WinForms.ToolTipIcon icon)
        {
            // Passes 5000 ms as the balloon timeout.
            _trayIcon.ShowBalloonTip(5000, title, message, icon);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Set before anything else, so the hidden timesheet window can close instead of hiding
            // again while the application shuts down.
            _exiting = true;
            // The position is truncated to whole pixels for the preferences: 120.6 is stored as
            // 120.
            App._UserPreferences.xlocation = (int)Left;
            App._UserPreferences.ylocation = (int)Top;
            // Runs after the position is copied into the preferences, so the new position is
            // written with them.
            RunSave();
            // Disposing the icon takes it out of the tray.
            _trayIcon.Dispose();
        }

        // ---------- Job box ----------

        /// <summary>
        /// The job of the job box, looked up when its text changed; null (after jobInfo's own
        /// message) when it is not found.
        /// </summary>
        private async Task<jobInfo> JobAsync()
        {
            // Whitespace around the typed job number is ignored, so " 1234 " matches a cached
            // "1234".
            string text = MainTextbox.Text.Trim();
            // On a cache hit there is no lookup. With no cached job, the null job number never
            // equals the text, so a lookup follows.
            if (currentJobInfo?.jobNumber == text) return currentJobInfo;
            var ji = await RalreNia.getJobInfoFromJobCode(text);
            // A job that is not found returns null but keeps the previous currentJobInfo, so the
            // cache still holds the last good job.
            if (!ji.Valid) return null;
            // Project shortcuts are seeded only on a fresh lookup, before the job is shared; cache
            // hits skip this.
            RalreNia.SeedProjectShortcuts(ji);
            // The bar and the timesheet window hold the same job object, so a change one makes
            // through it is visible to the other.
            currentJobInfo = TimeSheetInstance._currentJobInfo = ji;
            return ji;
        }

        /// <summary>
        /// Logs the cached job number at call time, or null when no job has been found yet. Callers
        /// therefore track after JobAsync to log the job they just resolved.
        /// </summary>
        private void Track(string key) => RalreNia.TrackEvent(key, currentJobInfo?.jobNumber);

        private async void MainTextbox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter only runs the lookup: a bad number shows its message, and a good one is cached
            // for the buttons.
            if (e.Key == Key.Enter) await JobAsync();
        }

        private async void Folder_BTN_Click(object sender, RoutedEventArgs e)
        {
            // The "is not jobInfo" pattern also matches null, so a job that is not found ends the
            // click.
            if (await JobAsync() is not jobInfo j) return;
            Track("Folder_BTN");
            OpenJobFolder(j.mainFolderPath);
        }

        /// <summary>RalreNia.OpenFolder returns false for a missing path and leaves the message to its caller.</summary>
        private void OpenJobFolder(string path)
        {
            if (!RalreNia.OpenFolder(path))
            {
                MessageBox.Show("Incorrect folder path:\n" + path, "Little Helper");
            }
        }

        /// <summary>Sub-folder shortcuts of the preferences and the job's own shortcuts, grouped.</summary>
        private async void Folder_BTN_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (await JobAsync() is not jobInfo j) return;
            // Each item captures its own path. A click logs under the folder button's key and
            // opens the path with the same missing-path message as the button.
            WinForms.ToolStripMenuItem Item(string label, string path) => new WinForms.ToolStripMenuItem(label, null, (s, a) => { Track("Folder_BTN"); OpenJobFolder(path); });
            // Preference shortcuts are relative to the job's main folder: RelativePath "Drawings"
            // under "C:\Jobs\1234" opens "C:\Jobs\1234\Drawings". The job's own shortcuts already
            // hold full paths. Both kinds become (label, group, item) tuples in one list.
            var nodes = App._UserPreferences.SubFolderShortcuts.Select(s => (s.Label, s.ParentGroup, Item(s.Label, Path.Combine(j.mainFolderPath, s.RelativePath))))
                .Concat(j.ProjectShortcuts.Select(s => (s.Label, s.ParentGroup, Item(s.Label, s.FullPath)))).ToList();
            RalreNia.InjectMissingGroupHeaders(nodes);
            var menu = new WinForms.ContextMenuStrip();
            // The menu items are built from the node list, with the empty string passed as the
            // starting group.
            RalreNia.BuildRecursiveStripItems(menu.Items, nodes, "");
            // A Windows Forms menu is shown at the screen cursor position rather than anchored to
            // the WPF button.
            menu.Show(WinForms.Cursor.Position);
        }

        /// <summary>Copy path or copy job info; the button's name is its analytics key.</summary>
        private async void Copy_Click(object sender, RoutedEventArgs e)
        {
            if (await JobAsync() is not jobInfo j) return;
            // The sender's control name is the analytics key, so renaming a button in the XAML
            // changes what is logged.
            Track(((Button)sender).Name);
            // Clipboard_BTN copies the main folder path; any other sender copies the job number
            // and address.
            Clipboard.SetText(sender == Clipboard_BTN ? j.mainFolderPath : j.jobNumberAndJobAddress);
        }

        /// <summary>
        /// The Email, Phone and Other groups are Pro features; on the free plan the upgrade prompt shows and
        /// the button stops.
        /// </summary>
        private static bool ProAllowed(bool allowed, string feature)
        {
            if (!allowed)
            {
                FeatureGate.ShowUpgradePrompt(feature);
            }
            // Returns the flag unchanged, so callers can write "if (!ProAllowed(...)) return".
            return allowed;
        }

        // ---------- Email ----------

        private async void Email_BTN_Click(object sender, RoutedEventArgs e)
        {
            // The plan check comes before the job lookup, so a free user sees only the upgrade
            // prompt, with no lookup and no not-found message.
            if (!ProAllowed(FeatureGate.CanUseEmail, "Email")) return;
            if (await JobAsync() is not jobInfo j) return;
            Track("Email_BTN");
            var popup = new ProjectEmailSendPopup { Owner = this };
            popup.Initialise(j, j.WhoCategories);
            // Modal, so the handler waits here until the popup closes.
            popup.ShowDialog();
        }

        private void EmailTemplates_BTN_Click(object sender, RoutedEventArgs e)
        {
            if (!ProAllowed(FeatureGate.CanUseEmail, "Email")) return;
            new CustomEmailPrompt { Owner = this, mainWindowInstance = this }.ShowDialog();
        }

        private void StandardEmails_BTN_Click(object sender, RoutedEventArgs e)
        {
            if (!ProAllowed(FeatureGate.CanUseEmail, "Email")) return;
            // An exception thrown while the list window is built or shown is reported in a message
            // box instead of leaving the click handler.
            try { new StandardEmailListPrompt().Show(); }
            catch (Exception ex) { MessageBox.Show("Could not reach the email lists on the server:\n" + ex.Message); }
        }

        /// <summary>An Outlook email dropped on the bar: save it to a job, take its contacts into the CRM, or open it.</summary>
        private void Window_Drop(object sender, DragEventArgs e)
        {
            // Anything dropped that is not an email is ignored.
            if (!OutlookEmailExtractor.IsOutlookEmail(e.Data)) return;
            try
            {
                var mail = OutlookEmailExtractor.GetMailItemFromDrop(e.Data);
                var dialog = new EmailActionDialog(mail) { Owner = this };
                // Cancelling the action dialog ends the drop with nothing done.
                if (dialog.ShowDialog() != true) return;
                // The three actions are tested one after another, but SelectedAction holds one
                // value, so at most one branch runs.
                if (dialog.SelectedAction == EmailActionDialog.EmailAction.OpenEmail) mail.Display();
                if (dialog.SelectedAction == EmailActionDialog.EmailAction.SaveToProject)
                {
                    // Creates the target folder if it is missing, including any missing parents.
                    Directory.CreateDirectory(dialog.ResolvedSavePath);
                    // Characters that are not allowed in a file name are removed by splitting on
                    // them and joining the pieces: "RE: Job 12/3" becomes "RE Job 123". A null
                    // subject falls back to "Email".
                    string name = string.Concat((mail.Subject ?? "Email").Split(Path.GetInvalidFileNameChars()));
                    mail.SaveAs(Path.Combine(dialog.ResolvedSavePath, name + ".msg"));
                }
                if (dialog.SelectedAction == EmailActionDialog.EmailAction.ExtractContact)
                {
                    var import = new CrmImportDialog(mail, App._UserEntries.cRMEntries) { Owner = this };
                    // Cancelling the import leaves the CRM list as it was and skips the save.
                    if (import.ShowDialog() != true) return;
                    // Merge receives the plan's flag for adding entries. A positive skipped count
                    // shows the upgrade prompt, naming the free entry limit.
                    if (CrmImport.Merge(import.CompanyGroups, App._UserEntries.cRMEntries, FeatureGate.CanAddCrmEntry).SkippedCompanies > 0)
                        FeatureGate.ShowUpgradePrompt($"More than {FeatureGate.FreeCrmEntries} CRM entries");
                    // Saves even when some companies were skipped, so the merged ones are written.
                    RunSave();
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Little Helper"); }
        }

        // ---------- Phone, calendar, timesheet ----------

        /// <summary>A saved phone message or note goes out as an email about the job in the job box, if any.</summary>
        private async void Phone_BTN_Click(object sender, RoutedEventArgs e)
        {
            if (!ProAllowed(FeatureGate.CanUsePhone, "Phone messages")) return;
            var prompt = new PhoneMessagePrompt { Owner = this };
            prompt.ShowDialog();
            // Nothing is sent unless the prompt set its save flag.
            if (!prompt.toSaveOrNotToSave) return;
            // A job box job that is not found (jobInfo shows its message) leaves the subject without a job,
            // so the typed note is not lost.
            jobInfo j = null;
            // An empty job box skips the lookup entirely, so no not-found message appears.
            if (MainTextbox.Text.Trim() != "")
            {
                j = await JobAsync();
            }
            // The typed note is plain text: encoded, with its line breaks kept, for the HTML body.
            string body = System.Net.WebUtility.HtmlEncode(prompt.phoneDescription).Replace("\n", "<br>");
            // Both address arrays are empty. With no job, the subject is just the note type
            // followed by a colon and a space.
            try { RalreNia.CreateEmail(new string[0], new string[0], $"{prompt.SelectedNoteType}: {j?.jobNumberAndJobAddress}", body); }
            catch (Exception ex) { MessageBox.Show("Could not start the email in Outlook:\n" + ex.Message); }
        }

        private void Appointment_BTN_Click(object sender, RoutedEventArgs e)
        {
            Track("Appointment_BTN");
            // Each click opens a new appointment window.
            new AddAppointmentPrompt().Show();
        }

        private void Availability_BTN_Click(object sender, RoutedEventArgs e)
        {
            Track("Availability_BTN");
            new availabilityPrompt().Show();
        }

        private void Timesheet_BTN_Click(object sender, RoutedEventArgs e)
        {
            Track("Timesheet_BTN");
            // Show followed by Activate brings the one shared timesheet window forward, whether it
            // was hidden by its Closing handler or sitting behind other windows.
            TimeSheetInstance.Show();
            TimeSheetInstance.Activate();
        }

        // ---------- PDF and documents ----------

        private void Drawing_BTN_Click(object sender, RoutedEventArgs e)
        {
            // A left click opens the button's own context menu; PlacementTarget is set so the menu
            // opens at the button.
            Drawing_BTN.ContextMenu.PlacementTarget = Drawing_BTN;
            Drawing_BTN.ContextMenu.IsOpen = true;
        }

        private async void Pdf_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's Tag picks the tool. Any Tag other than the first three runs the
            // civil drawings lookup.
            string tool = (string)((MenuItem)sender).Tag;
            jobInfo j = null;
            // Only the two drawing lookups need a job, and a failed lookup stops here. Combine and
            // Lighten leave j null.
            if ((tool == "Structural" || tool == "Civil") && (j = await JobAsync()) == null) return;
            Track("Drawing_BTN");
            string path = tool switch
            {
                "Combine" => RalreNia.CombinePDF(),
                "Lighten" => RalreNia.LightenPDF(),
                "Structural" => RalreNia.GetCurrentStructuralDrawings(j),
                _ => RalreNia.GetCurrentCivilDrawings(j)
            };
            // With a job, a null path means no current drawings were found. Without a job, a null
            // path from Combine or Lighten skips this message.
            if (j != null && path == null)
            {
                MessageBox.Show("No current drawings were found for job " + j.jobNumber + ".", "Little Helper");
                return;
            }
            // OpenFolder runs even for a null path; the message appears only when a non-null path
            // could not be opened.
            if (!RalreNia.OpenFolder(path) && path != null) MessageBox.Show("Could not open " + path);
        }

        private void Bluebeam_BTN_Click(object sender, RoutedEventArgs e)
        {
            new BluebeamExtractor().Show();
        }

        /// <summary>The chosen templates are copied into the job's correspondence folder and filled.</summary>
        private async void GenerateDocs_BTN_Click(object sender, RoutedEventArgs e)
        {
            if (await JobAsync() is not jobInfo j) return;
            var w = new GenerateTemplateWindow(j) { Owner = this };
            if (w.ShowDialog() != true) return;
            // Falls back to the main folder when the job has no correspondence folder, so the
            // copies always have a target.
            string folder = string.IsNullOrWhiteSpace(j.correspondenceFolderPath) ? j.mainFolderPath : j.correspondenceFolderPath;
            // Every selected template path and the custom field values go to the filler in one
            // call.
            var result = TemplateFiller.FillCopies(w.SelectedTemplates.Select(t => t.FilePath), folder, w.CustomFields);
            // Only errors bring up the message. The folder opens in either case, so the copies can
            // be checked.
            if (result.Errors.Count > 0) MessageBox.Show(result.ToString());
            RalreNia.OpenFolder(folder);
        }

        private async void DocGenerator_BTN_Click(object sender, RoutedEventArgs e)
        {
            if (await JobAsync() is not jobInfo j) return;
            // Opens non-modal, so the bar stays usable while the generator is open.
            new DocumentGeneratorWindow(j) { Owner = this }.Show();
        }

        private async void Form15_BTN_Click(object sender, RoutedEventArgs e)
        {
            if (await JobAsync() is not jobInfo j) return;
            // The window writes its results into j (F15Scope, F12Scope, F15Standards, F15ReferencedDoc).
            var w = new GenerateForm15Window(j.F15Scope, j.F15ReferencedDoc, j, TimeSheetPrompt.ParseForm15Areas(App._UserPreferences.Form15TreeText), j.F15Standards) { Owner = this };
            // The job file is saved only when the window closes with OK.
            if (w.ShowDialog() == true) RalreNia.SaveProjectJobInfo(j);
        }

        // ---------- Job data ----------

        private async void WebInfo_BTN_Click(object sender, RoutedEventArgs e)
        {
            if (!ProAllowed(FeatureGate.CanUseExtras, "Extras")) return;
            if (await JobAsync() is not jobInfo j) return;
            var v = new WebInfoViewer { Owner = this };
            // The callback writes the viewer's data back onto the job and saves the job file each
            // time it runs, which can be long after this handler has returned.
            v.Load(j.jobNumberAndJobAddress, j.WebInfoData, data => { j.WebInfoData = data; RalreNia.SaveProjectJobInfo(j); });
            v.Show();
        }

        private async void CustomVars_BTN_Click(object sender, RoutedEventArgs e)
        {
            if (!ProAllowed(FeatureGate.CanUseExtras, "Extras")) return;
            if (await JobAsync() is not jobInfo j) return;
            // Runs before the viewer is loaded, so the viewer receives the seeded CustomVarData.
            RalreNia.SeedCustomVarData(j);
            var v = new CustomVarViewer { Owner = this };
            v.Load(j.jobNumberAndJobAddress, j.CustomVarData, data => { j.CustomVarData = data; RalreNia.SaveProjectJobInfo(j); });
            v.Show();
        }

        /// <summary>An empty job box creates a Deltek project; a job number grabs that project's data.</summary>
        private async void Deltek_BTN_Click(object sender, RoutedEventArgs e)
        {
            if (!ProAllowed(FeatureGate.CanUseExtras, "Extras")) return;
            var prompt = new DeltekViewerPrompt { DeltekTarget = "Create" };
            if (MainTextbox.Text.Trim() != "")
            {
                // A job number that is not found ends the click; it does not fall back to creating
                // a project.
                if (await JobAsync() is not jobInfo j) return;
                prompt.DeltekTarget = "Grab";
                prompt.jobNumberRef = j.jobNumber;
                prompt.sentJobFolderLocation = j.mainFolderPath;
            }
            prompt.Show();
        }

        // ---------- Other ----------

        /// <summary>The website and spreadsheet links kept in Settings.</summary>
        private void Links_BTN_Click(object sender, RoutedEventArgs e)
        {
            if (!ProAllowed(FeatureGate.CanUseExtras, "Extras")) return;
            // The menu is rebuilt on each click from the current preference lists, so edits made
            // in Settings show at once.
            var menu = new ContextMenu { PlacementTarget = Links_BTN };
            foreach (var w in websiteList)
            {
                var item = new MenuItem { Header = w.label };
                // Each handler captures its own list entry, so every item opens its own URL.
                item.Click += (s, a) => RalreNia.OpenURL(w.websiteURL);
                menu.Items.Add(item);
            }
            foreach (var q in spreadsheetList)
            {
                var item = new MenuItem { Header = q.label };
                // Spreadsheet links open through OpenFolder with their stored path.
                item.Click += (s, a) => RalreNia.OpenFolder(q.path);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        private void Pomodoro_BTN_Click(object sender, RoutedEventArgs e)
        {
            if (!ProAllowed(FeatureGate.CanUseExtras, "Extras")) return;
            // Reuses the open timer window if there is one, so repeated clicks do not create a
            // second timer.
            var timer = PomodoroTimerWindow.ActiveInstance ?? new PomodoroTimerWindow();
            timer.Show();
            timer.Activate();
        }

        private void TimeSaved_BTN_Click(object sender, RoutedEventArgs e)
        {
            if (!ProAllowed(FeatureGate.CanUseExtras, "Extras")) return;
            new TimeSavedWindow { Owner = this }.Show();
        }

        private void Settings_BTN_Click(object sender, RoutedEventArgs e)
        {
            new Settings { Owner = this }.Show();
        }

        private void Preferences_BTN_Click(object sender, RoutedEventArgs e)
        {
            // The preferences are saved only when the editor closes with OK.
            if (new EditPreferencesWindow { Owner = this }.ShowDialog() == true) App._SaveAndLoadHandler.SaveUserPreferences();
        }
    }
}
