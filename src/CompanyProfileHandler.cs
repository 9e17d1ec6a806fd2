/*
 * Copies a company's shared workspace settings between the live UserPreferences and a JSON file,
 * leaving personal settings alone. Export builds a CompanyProfile snapshot from the preferences
 * plus the WebFieldConfig.json in the install folder, asks for a save path, and writes indented
 * JSON. Load shows an open dialog and passes the path to LoadFromPath, which reads and
 * deserializes the file, asks the user to confirm, then writes the profile into the preferences
 * and writes its web-field sites back to disk. Failures in the file steps are reported in message
 * boxes and returned as false rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Newtonsoft.Json;
using LittleHelper.Scripts;

namespace LittleHelper
{
    public static class CompanyProfileHandler
    {
        /// <summary>
        /// Built from App.installedFolder on every access; export reads this file into the profile
        /// and load writes it back, so both sides use the same location.
        /// </summary>
        private static string WebFieldConfigPath
        {
            get
            {
                return System.IO.Path.Combine(App.installedFolder, "WebFieldConfig.json");
            }
        }

        /// <summary>
        /// Each filter entry is a display text and a pattern separated by '|'; the first entry is
        /// selected by default, so both dialogs open showing *.companyprofile.json files.
        /// </summary>
        private const string FILE_FILTER = "Company Profile (*.companyprofile.json)|*.companyprofile.json" +
                                           "|JSON files (*.json)|*.json" +
                                           "|All files (*.*)|*.*";
        /// <summary>
        /// Used as DefaultExt and appended to the suggested name, e.g. company "North/West" gives
        /// "North_West.companyprofile.json" after SanitiseFileName.
        /// </summary>
        private const string DEFAULT_EXT = ".companyprofile.json";
        /// <summary>
        /// Stamped into every exported profile; LoadFromPath does not read it back.
        /// </summary>
        private const string SCHEMA_VERSION = "1.0";

        /// <summary>
        /// Returns true only after the file has been written; returns false if the user cancels or
        /// the write fails. A null prefs throws before any dialog opens.
        /// </summary>
        public static bool Export(UserPreferences prefs)
        {
            if (prefs == null)
                throw new ArgumentNullException(nameof(prefs));

            // The snapshot is taken before the dialog because the suggested file name comes from
            // the profile name.
            CompanyProfile profile = SnapshotFromPreferences(prefs);

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export Company Profile",
                Filter = FILE_FILTER,
                DefaultExt = DEFAULT_EXT,
                FileName = SanitiseFileName(profile.ProfileName) + DEFAULT_EXT,
                OverwritePrompt = true
            };

            // ShowDialog returns bool?, so comparing with true treats both false and null as a
            // cancel.
            if (dlg.ShowDialog() != true)
                return false;

            try
            {
                // Indented output keeps the exported file readable and editable by hand.
                string json = JsonConvert.SerializeObject(profile, Formatting.Indented);
                File.WriteAllText(dlg.FileName, json);

                System.Windows.MessageBox.Show(
                    $"Company profile exported successfully.\n\n{dlg.FileName}",
                    "Export Complete",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);

                return true;
            }
            catch (Exception ex)
            {
                // Any serialization or file-system error, such as a locked or read-only target,
                // ends here and the method returns false.
                System.Windows.MessageBox.Show(
                    $"Failed to export company profile:\n\n{ex.Message}",
                    "Export Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Cancelling the dialog returns false before the preferences are touched.
        /// </summary>
        public static bool Load(UserPreferences prefs)
        {
            if (prefs == null)
                throw new ArgumentNullException(nameof(prefs));

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Load Company Profile",
                Filter = FILE_FILTER
            };

            if (dlg.ShowDialog() != true)
                return false;

            return LoadFromPath(prefs, dlg.FileName);
        }

        /// <summary>
        /// Can be called without a dialog. A null or blank path returns false with no message,
        /// while a missing, empty or unreadable file shows a message first.
        /// </summary>
        public static bool LoadFromPath(UserPreferences prefs, string filePath)
        {
            if (prefs == null)
                throw new ArgumentNullException(nameof(prefs));

            if (string.IsNullOrWhiteSpace(filePath))
                return false;

            try
            {
                if (!File.Exists(filePath))
                {
                    System.Windows.MessageBox.Show(
                        $"Profile file not found:\n\n{filePath}",
                        "Load Error",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                    return false;
                }

                string json = File.ReadAllText(filePath);
                if (string.IsNullOrWhiteSpace(json))
                {
                    System.Windows.MessageBox.Show("The selected file is empty.", "Load Error",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return false;
                }

                // DeserializeObject returns null for a file whose content is the JSON literal
                // null, which the next check handles.
                CompanyProfile profile = JsonConvert.DeserializeObject<CompanyProfile>(json);
                if (profile == null)
                {
                    System.Windows.MessageBox.Show("Could not read the company profile — file may be corrupt.",
                        "Load Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return false;
                }

                // Counts sites only to extend the confirmation text, e.g. 3 sites adds "•
                // WebFieldCapture: 3 site profile(s)"; a null or empty list adds nothing, which
                // matches ApplyWebFieldConfig skipping such configs.
                int webFieldSiteCount = profile.WebFieldConfig?.Sites?.Count ?? 0;
                string webFieldSuffix = webFieldSiteCount > 0
                    ? $"\n• WebFieldCapture: {webFieldSiteCount} site profile(s)"
                    : "";

                var confirm = System.Windows.MessageBox.Show(
                    "Load company profile \"" + profile.ProfileName + "\"?\n\n" +
                    "This will overwrite your current workspace settings:\n" +
                    "• Project roots & folder paths\n" +
                    "• Subfolder shortcuts (right-click menu)\n" +
                    "• Custom variable definitions\n" +
                    "• Status colours & labels\n" +
                    "• Contact profiles, web links, quick-file links" + webFieldSuffix + "\n\n" +
                    "Personal information (name, login, save locations) will NOT be changed.\n\nContinue?",
                    "Load Company Profile",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question);

                // No, or closing the box, aborts here, before any preference has been changed.
                if (confirm != System.Windows.MessageBoxResult.Yes)
                    return false;

                // Preferences are applied before the web-field file is written. A failure writing
                // that file is reported inside ApplyWebFieldConfig and does not undo the applied
                // preferences or change the true result.
                ApplyToPreferences(profile, prefs);
                ApplyWebFieldConfig(profile);

                System.Windows.MessageBox.Show(
                    $"Company profile \"{profile.ProfileName}\" loaded successfully.\n\n" +
                    "Settings have been applied. The project index will now rebuild.",
                    "Profile Loaded",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);

                return true;
            }
            catch (JsonException ex)
            {
                // This catch must stay ahead of the general one so that malformed JSON gets its
                // own message.
                System.Windows.MessageBox.Show(
                    $"The file does not appear to be a valid company profile:\n\n{ex.Message}",
                    "Load Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
                return false;
            }
            catch (Exception ex)
            {
                // Catches any other failure, e.g. access denied while reading, or an exception
                // thrown while the settings are being applied.
                System.Windows.MessageBox.Show(
                    $"Failed to load company profile:\n\n{ex.Message}",
                    "Load Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Lists are copied into new collections, so later changes to the preferences' lists do not
        /// alter the snapshot; the elements themselves are shared references. Null strings become
        /// "", null lists become empty, and status colours and labels are copied as they are. A
        /// blank CompanyName falls back to "Company Profile".
        /// </summary>
        private static CompanyProfile SnapshotFromPreferences(UserPreferences p)
        {
            return new CompanyProfile
            {
                ProfileName = string.IsNullOrWhiteSpace(p.CompanyName)
                                    ? "Company Profile"
                                    : p.CompanyName,
                ProfileDescription = "",
                SchemaVersion = SCHEMA_VERSION,
                ProjectRoots = p.ProjectRoots != null
                                    ? new List<ProjectRoot>(p.ProjectRoots)
                                    : new List<ProjectRoot>(),
                GeneratorFolderPath = p.GeneratorFolderPath ?? "",
                ConstructionSubPath = p.ConstructionSubPath ?? "",
                CorrespondenceSubPath = p.CorrespondenceSubPath ?? "",
                CurrentSubPath = p.CurrentSubPath ?? "",
                MarkupsSubPath = p.MarkupsSubPath ?? "",
                QASubPath = p.QASubPath ?? "",
                IncomingFolderPath = p.IncomingFolderPath ?? "",
                TemplateFolderPath = p.TemplateFolderPath ?? "",
                CustomVarDefinitions = p.CustomVarDefinitions != null
                                    ? new List<CustomVarDefinition>(p.CustomVarDefinitions)
                                    : new List<CustomVarDefinition>(),
                SubFolderShortcuts = p.SubFolderShortcuts != null
                                    ? new List<SubFolderShortcutDefinition>(p.SubFolderShortcuts)
                                    : new List<SubFolderShortcutDefinition>(),
                Status0Color = p.Status0Color,
                Status1Color = p.Status1Color,
                Status2Color = p.Status2Color,
                Status3Color = p.Status3Color,
                Status4Color = p.Status4Color,
                Status5Color = p.Status5Color,
                Status6Color = p.Status6Color,
                Status7Color = p.Status7Color,
                Status8Color = p.Status8Color,
                Status9Color = p.Status9Color,
                Status10Color = p.Status10Color,
                Status0Label = p.Status0Label,
                Status1Label = p.Status1Label,
                Status2Label = p.Status2Label,
                Status3Label = p.Status3Label,
                Status4Label = p.Status4Label,
                Status5Label = p.Status5Label,
                Status6Label = p.Status6Label,
                Status7Label = p.Status7Label,
                Status8Label = p.Status8Label,
                Status9Label = p.Status9Label,
                Status10Label = p.Status10Label,
                Form15TreeText = p.Form15TreeText ?? "",
                ContactProfiles = p.ContactProfiles != null
                                    ? new ObservableCollection<ContactProfile>(p.ContactProfiles)
                                    : new ObservableCollection<ContactProfile>(),
                websiteList = p.websiteList != null
                                    ? new ObservableCollection<WebsiteInfo>(p.websiteList)
                                    : new ObservableCollection<WebsiteInfo>(),
                spreadsheetList = p.spreadsheetList != null
                                    ? new ObservableCollection<QuickFileLink>(p.spreadsheetList)
                                    : new ObservableCollection<QuickFileLink>(),
                customEmailList = p.customEmailList != null
                                    ? new ObservableCollection<CustomEmailInfo>(p.customEmailList)
                                    : new ObservableCollection<CustomEmailInfo>(),
                WebFieldConfig = LoadWebFieldConfigFromDisk()
            };
        }

        /// <summary>
        /// A missing, empty or unparsable file, a JSON null, or any read error each produce a new
        /// empty WebFieldConfig, so export never fails because of this file.
        /// </summary>
        private static WebFieldConfig LoadWebFieldConfigFromDisk()
        {
            try
            {
                string path = WebFieldConfigPath;
                if (!File.Exists(path)) return new WebFieldConfig();
                string json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json)) return new WebFieldConfig();
                return JsonConvert.DeserializeObject<WebFieldConfig>(json) ?? new WebFieldConfig();
            }
            catch (Exception) { return new WebFieldConfig(); }
        }

        /// <summary>
        /// A profile with no sites leaves the existing local WebFieldConfig.json untouched instead
        /// of replacing it with an empty one.
        /// </summary>
        private static void ApplyWebFieldConfig(CompanyProfile profile)
        {
            var config = profile.WebFieldConfig;
            if (config == null || config.Sites == null || config.Sites.Count == 0) return;
            try
            {
                string path = WebFieldConfigPath;
                // CreateDirectory does nothing if the folder already exists, and it ensures the
                // write below has a target folder.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(config, Formatting.Indented));
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Company profile loaded, but WebFieldCapture settings could not be written:\n\n{ex.Message}\n\nAll other settings have been applied successfully.",
                    "WebField Warning",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Overwrites only workspace fields; name, login and save locations are not assigned here.
        /// ProjectRoots, CustomVarDefinitions and SubFolderShortcuts take the profile's list
        /// instances directly, and path strings are assigned without the "" fallback that the
        /// snapshot uses.
        /// </summary>
        private static void ApplyToPreferences(CompanyProfile profile, UserPreferences p)
        {
            p.ProjectRoots = profile.ProjectRoots ?? new List<ProjectRoot>();
            p.GeneratorFolderPath = profile.GeneratorFolderPath;
            p.ConstructionSubPath = profile.ConstructionSubPath;
            p.CorrespondenceSubPath = profile.CorrespondenceSubPath;
            p.CurrentSubPath = profile.CurrentSubPath;
            p.MarkupsSubPath = profile.MarkupsSubPath;
            p.QASubPath = profile.QASubPath;
            p.IncomingFolderPath = profile.IncomingFolderPath;
            p.TemplateFolderPath = profile.TemplateFolderPath;
            p.CustomVarDefinitions = profile.CustomVarDefinitions ?? new List<CustomVarDefinition>();
            p.SubFolderShortcuts = profile.SubFolderShortcuts ?? new List<SubFolderShortcutDefinition>();
            p.Status0Color = profile.Status0Color;
            p.Status1Color = profile.Status1Color;
            p.Status2Color = profile.Status2Color;
            p.Status3Color = profile.Status3Color;
            p.Status4Color = profile.Status4Color;
            p.Status5Color = profile.Status5Color;
            p.Status6Color = profile.Status6Color;
            p.Status7Color = profile.Status7Color;
            p.Status8Color = profile.Status8Color;
            p.Status9Color = profile.Status9Color;
            p.Status10Color = profile.Status10Color;
            p.Status0Label = profile.Status0Label;
            p.Status1Label = profile.Status1Label;
            p.Status2Label = profile.Status2Label;
            p.Status3Label = profile.Status3Label;
            p.Status4Label = profile.Status4Label;
            p.Status5Label = profile.Status5Label;
            p.Status6Label = profile.Status6Label;
            p.Status7Label = profile.Status7Label;
            p.Status8Label = profile.Status8Label;
            p.Status9Label = profile.Status9Label;
            p.Status10Label = profile.Status10Label;
            p.Form15TreeText = profile.Form15TreeText ?? "";

            // Replace contacts collection contents in-place so INotifyPropertyChanged bindings
            // stay connected to the same collection instance.
            if (p.ContactProfiles == null)
            {
                p.ContactProfiles = new ObservableCollection<ContactProfile>();
            }
            p.ContactProfiles.Clear();
            if (profile.ContactProfiles != null)
            {
                foreach (var cp in profile.ContactProfiles)
                    p.ContactProfiles.Add(cp);
            }
            // Reset because the previous index may point past the end of the replaced contact
            // list; it is set to 0 even when the list is empty.
            p.ActiveContactProfileIndex = 0;

            // websiteList
            if (p.websiteList == null)
            {
                // A new collection is created only when none exists; otherwise the bound instance
                // is cleared and refilled, as with contacts.
                p.websiteList = new ObservableCollection<WebsiteInfo>();
            }
            p.websiteList.Clear();
            if (profile.websiteList != null)
            {
                foreach (var w in profile.websiteList)
                    p.websiteList.Add(w);
            }

            // spreadsheetList
            if (p.spreadsheetList == null)
            {
                // Same in-place replacement as the other lists, so bindings stay on the same
                // collection.
                p.spreadsheetList = new ObservableCollection<QuickFileLink>();
            }
            p.spreadsheetList.Clear();
            if (profile.spreadsheetList != null)
            {
                foreach (var f in profile.spreadsheetList)
                    p.spreadsheetList.Add(f);
            }

            // customEmailList
            if (p.customEmailList == null)
            {
                // Same in-place replacement as the other lists; an absent list in the profile
                // leaves this one empty.
                p.customEmailList = new ObservableCollection<CustomEmailInfo>();
            }
            p.customEmailList.Clear();
            if (profile.customEmailList != null)
            {
                foreach (var e in profile.customEmailList)
                    p.customEmailList.Add(e);
            }
        }

        /// <summary>
        /// Replaces each character that is invalid in a Windows file name with '_', e.g. "A:B"
        /// becomes "A_B". Export never passes a blank name, because the snapshot already
        /// substitutes "Company Profile".
        /// </summary>
        private static string SanitiseFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return string.IsNullOrWhiteSpace(name) ? "CompanyProfile" : name;
        }
    }
}
