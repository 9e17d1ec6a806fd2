/*
 * Saves and loads two JSON files held in static App fields: user preferences in
 * App.UserInfoFolderLocation and user entries in a folder given by the caller. Each save
 * serializes the data, writes a .tmp file, reads it back, copies the current main file to .backup,
 * copies the temp file over the main file and deletes the temp file. If a save fails after the
 * main file was overwritten, the backup is copied back. Each load tries the main file, then the
 * backup (asking whether to keep it), then asks the user to start fresh or stop. Entries saves are
 * refused until a load or a fresh start sets _entriesLoadedSuccessfully, so LoadUserEntries must
 * run on the same instance before SaveUserEntries.
 */
using System;
using System.IO;
using System.Windows;
using Newtonsoft.Json;
using LittleHelper.Scripts;

namespace LittleHelper
{
    /// <summary>
    /// Holds one piece of instance state, the entries save gate, so loading and saving entries must
    /// go through the same instance for saves to be allowed.
    /// </summary>
    public class SaveAndLoadHandler
    {
        #region Constants

        private const string USER_PREFS_FILENAME = "UserPreferences.json";
        /// <summary>
        /// Existing files on disk are found only by this exact name, so changing the string would
        /// leave earlier saved entries unread.
        /// </summary>
        private const string USER_ENTRIES_FILENAME = "UserEntires.json";
        /// <summary>
        /// Appended to the full main file name, so the preferences backup is
        /// UserPreferences.json.backup and, by the same rule, the temp file is
        /// UserPreferences.json.tmp.
        /// </summary>
        private const string BACKUP_SUFFIX = ".backup";
        private const string TEMP_SUFFIX = ".tmp";

        #endregion

        // ============================================================
        // USER PREFERENCES - IMPROVED WITH BACKUPS
        // ============================================================

        public void SaveUserPreferences()
        {
            // Any failure before the main file is replaced leaves that file untouched, so the
            // catch only logs the error and reports it.
            bool mainOverwritten = false;
            try
            {
                // Runs before the null check, so the folder is created even when nothing ends up
                // being saved.
                Directory.CreateDirectory(App.UserInfoFolderLocation);

                // Returns without a message, so callers get no sign that nothing was written.
                if (App._UserPreferences == null)
                {
                    // Don't save null preferences - this was causing the blank file issue
                    return;
                }

                string mainPath = Path.Combine(App.UserInfoFolderLocation, USER_PREFS_FILENAME);
                string tempPath = mainPath + TEMP_SUFFIX;
                string backupPath = mainPath + BACKUP_SUFFIX;

                // Serialize to JSON
                string jsonContent = JsonConvert.SerializeObject(App._UserPreferences, Formatting.Indented);

                // Validate JSON before saving
                if (string.IsNullOrWhiteSpace(jsonContent) || jsonContent.Length < 10)
                {
                    // Thrown inside the try, so it reaches the catch with mainOverwritten still
                    // false: the error is logged and shown, and no file is changed.
                    throw new InvalidOperationException("Generated preferences JSON is invalid or too small");
                }

                // Write to temporary file first
                File.WriteAllText(tempPath, jsonContent);

                // Verify temp file was written correctly
                if (!File.Exists(tempPath))
                {
                    throw new IOException("Failed to write temporary preferences file");
                }

                // Reads the temp file back so that a write which left it blank or under 10
                // characters is caught before the main file is touched.
                string tempContent = File.ReadAllText(tempPath);
                if (string.IsNullOrWhiteSpace(tempContent) || tempContent.Length < 10)
                {
                    throw new IOException("Temporary preferences file is empty or corrupted");
                }

                // If main file exists, create backup
                if (File.Exists(mainPath))
                {
                    try
                    {
                        // Overwrites the previous backup on every save, so only one generation is
                        // kept: the main file as it was just before this save.
                        File.Copy(mainPath, backupPath, overwrite: true);
                    }
                    catch (Exception)
                    {
                        // Backup failure is non-critical, continue
                    }
                }

                // Copy temp file to main location
                mainOverwritten = true;
                // A copy rather than a move, so the temp file stays until the delete below; if
                // this copy throws, the catch restores from the backup.
                File.Copy(tempPath, mainPath, overwrite: true);

                // Final verification
                if (string.IsNullOrWhiteSpace(File.ReadAllText(mainPath)))
                {
                    // The main file is checked only for blank content here, not for the
                    // 10-character minimum applied to the temp file.
                    throw new IOException("Saved preferences file is empty");
                }

                // Clean up temp file
                try { File.Delete(tempPath); } catch { }
            }
            catch (Exception ex)
            {
                // Log the error with details
                LogError("SaveUserPreferences", ex);

                // Show user-friendly message
                string backupPath = Path.Combine(App.UserInfoFolderLocation, USER_PREFS_FILENAME) + BACKUP_SUFFIX;

                // Recovery copies the backup over main only when main was already being overwritten.
                if (mainOverwritten && File.Exists(backupPath))
                {
                    try
                    {
                        // Try to restore from backup
                        string mainPath = Path.Combine(App.UserInfoFolderLocation, USER_PREFS_FILENAME);
                        File.Copy(backupPath, mainPath, overwrite: true);

                        // In-memory App._UserPreferences still holds the values that failed to
                        // save; only the file on disk goes back to the earlier version.
                        MessageBox.Show(
                            "Failed to save preferences. Previous version restored from backup.",
                            "Save Warning",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                    catch
                    {
                        MessageBox.Show(
                            $"Failed to save preferences and could not restore backup.\n\nError: {ex.Message}",
                            "Save Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                }
                else
                {
                    // Reached when the failure came before the main file was replaced, or when no
                    // backup file exists to restore.
                    MessageBox.Show(
                        $"Failed to save preferences:\n\n{ex.Message}",
                        "Save Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Tries in order: with neither file present it writes defaults; a valid main file wins; a
        /// valid backup is loaded into memory and then either written over main or replaced by
        /// defaults; otherwise the user is asked what to do.
        /// </summary>
        public void LoadUserPreferences()
        {
            try
            {
                // Ensure directory exists
                Directory.CreateDirectory(App.UserInfoFolderLocation);

                string mainPath = Path.Combine(App.UserInfoFolderLocation, USER_PREFS_FILENAME);
                string backupPath = mainPath + BACKUP_SUFFIX;

                // FIRST RUN - No files exist at all
                if (!File.Exists(mainPath) && !File.Exists(backupPath))
                {
                    CreateFreshPreferences();
                    SaveUserPreferences(); // Create the initial file
                    return;
                }

                // Try to load from main file first
                if (TryLoadPreferencesFromFile(mainPath))
                {
                    return; // Success!
                }

                // Main file failed, try backup
                if (File.Exists(backupPath))
                {
                    // TryLoadPreferencesFromFile assigns App._UserPreferences on success, so the
                    // backup's values are already in memory before the user answers.
                    if (TryLoadPreferencesFromFile(backupPath))
                    {
                        // Backup worked! Restore it to main location
                        var result = MessageBox.Show(
                            "Your preferences file was corrupted, but a backup was found.\n\n" +
                            "Would you like to restore from the backup?\n\n" +
                            "Click Yes to restore, or No to start fresh.",
                            "Preferences Recovery",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);

                        if (result == MessageBoxResult.Yes)
                        {
                            // The save copies the current main file, which just failed to load,
                            // over the .backup file before writing the backup's values to main.
                            SaveUserPreferences(); // This will copy backup to main location
                            MessageBox.Show(
                                "Preferences restored from backup successfully.",
                                "Recovery Complete",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                        }
                        else
                        {
                            // Replaces the backup values already loaded into memory with defaults
                            // and saves them over the main file.
                            CreateFreshPreferences();
                        }
                        return;
                    }
                }

                // Both files failed - prompt user
                PromptForPreferencesRecovery(mainPath, backupPath);
            }
            catch (Exception ex)
            {
                // Log the error
                LogError("LoadUserPreferences", ex);

                // Check if it's a first run scenario
                string mainPath = Path.Combine(App.UserInfoFolderLocation, USER_PREFS_FILENAME);
                string backupPath = mainPath + BACKUP_SUFFIX;

                // An exception anywhere above falls back to the same first-run or recovery choice,
                // decided only by whether either file exists on disk.
                if (!File.Exists(mainPath) && !File.Exists(backupPath))
                {
                    // This is a first run - just create fresh preferences
                    CreateFreshPreferences();
                    SaveUserPreferences();
                }
                else
                {
                    // Actual corruption scenario
                    PromptForPreferencesRecovery(mainPath, backupPath);
                }
            }
        }

        /// <summary>
        /// Attempts to load preferences from a file and validates the content
        /// </summary>
        private bool TryLoadPreferencesFromFile(string filePath)
        {
            // Every failure returns false instead of throwing, so LoadUserPreferences can go on to
            // the backup; App._UserPreferences is changed only when true is returned.
            try
            {
                if (!File.Exists(filePath))
                    return false;

                // Read the file
                string content = File.ReadAllText(filePath);

                // Check if content is valid
                if (string.IsNullOrWhiteSpace(content))
                    return false;

                // Basic validation - should have more than just {}
                if (content.Length < 10)
                    return false;

                // Try to deserialize
                var loadedPrefs = JsonConvert.DeserializeObject<UserPreferences>(content);

                // Newtonsoft returns null for a JSON null literal, so this keeps a null from being
                // assigned as the preferences.
                if (loadedPrefs == null)
                    return false;

                // Additional validation - once first run is done, check if it has reasonable content
                // This ensures we're not just getting an empty object back. A fresh file saved
                // before first-run setup holds only the defaults and is still valid.
                if (loadedPrefs.HasCompletedFirstRun &&
                    string.IsNullOrWhiteSpace(loadedPrefs.ProjectDirectory) &&
                    string.IsNullOrWhiteSpace(loadedPrefs.Company) &&
                    string.IsNullOrWhiteSpace(loadedPrefs.userName) &&
                    string.IsNullOrWhiteSpace(loadedPrefs.LastLoginEmail))
                {
                    // All critical fields are empty - probably not a valid save
                    return false;
                }

                // Success! Assign it
                App._UserPreferences = loadedPrefs;
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Prompts user what to do when preferences are corrupted
        /// </summary>
        private void PromptForPreferencesRecovery(string mainPath, string backupPath)
        {
            // Unlike the entries prompt, choosing No here ends the application instead of carrying
            // on with empty data.
            var result = MessageBox.Show(
                "Your preferences file is missing or corrupted.\n\n" +
                "This usually happens if the file was deleted or the app crashed during save.\n\n" +
                "Would you like to:\n" +
                "• YES - Start fresh with new preferences\n" +
                "• NO - Exit and manually fix the issue\n\n" +
                "Note: If you had important settings, choosing NO will let you recover them manually.",
                "Preferences Recovery Required",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                // Writes the defaults over the main file at once, so the corrupted content is
                // replaced and the old main file is copied to .backup by that save.
                CreateFreshPreferences();
                MessageBox.Show(
                    $"New preferences file created.\n\n" +
                    $"You'll need to set up your preferences again.",
                    "Fresh Start",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                // Don't overwrite anything - let user manually fix it
                MessageBox.Show(
                    $"Application will exit.\n\n" +
                    $"Preferences file location:\n{mainPath}\n\n" +
                    $"Backup location (if exists):\n{backupPath}",
                    "Manual Recovery Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Nothing has been written to either file on this path, so both remain as they
                // were for manual recovery.
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Creates a fresh preferences file with defaults
        /// </summary>
        private void CreateFreshPreferences()
        {
            // The two-field default passes the save size check, and TryLoadPreferencesFromFile
            // skips its blank-field check until first run is completed.
            App._UserPreferences = new UserPreferences
            {
                HasCompletedFirstRun = false,
                MaxIndexDepth = 3
            };

            // Writing at once means a later load finds a main file and does not take the first-run
            // path again.
            SaveUserPreferences();
        }

        /// <summary>
        /// Validates that preferences file is readable and contains valid data
        /// </summary>
        public bool VerifyPreferencesIntegrity()
        {
            // Applies the same existence, size and parse checks as TryLoadPreferencesFromFile, but
            // skips the blank-field check and the backup and never changes App._UserPreferences.
            try
            {
                string filePath = Path.Combine(App.UserInfoFolderLocation, USER_PREFS_FILENAME);

                if (!File.Exists(filePath))
                    return false;

                string content = File.ReadAllText(filePath);

                if (string.IsNullOrWhiteSpace(content) || content.Length < 10)
                    return false;

                var prefs = JsonConvert.DeserializeObject<UserPreferences>(content);

                return prefs != null;
            }
            catch
            {
                return false;
            }
        }


        // ============================================================
        // USER ENTRIES - IMPROVED WITH BACKUPS
        // ============================================================

        // Track whether the entries pointer file loaded cleanly. If it didn't, we must NOT save over
        // it later (e.g. on the first-run "add the pointer" path) or we'd destroy whatever is there.
        private bool _entriesLoadedSuccessfully = false;

        /// <summary>
        /// Follows the same temp, verify, backup and copy sequence as SaveUserPreferences, but in a
        /// folder given by the caller and behind the _entriesLoadedSuccessfully gate.
        /// </summary>
        public void SaveUserEntries(string saveLocation)
        {
            bool mainOverwritten = false;
            try
            {
                // Checked before anything else, so a refused save does not even create the folder,
                // and it shows a warning on every call while the gate is closed.
                if (!_entriesLoadedSuccessfully)
                {
                    MessageBox.Show(
                        "Entries haven't finished loading successfully, so this save was skipped to avoid overwriting your saved data.\n\n" +
                        "If this keeps happening, restart Little Helper and check the connection to your save location.",
                        "Save Skipped",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                if (!Directory.Exists(saveLocation))
                {
                    Directory.CreateDirectory(saveLocation);
                }

                // Returns silently after the folder has already been created, leaving any existing
                // file untouched.
                if (App._UserEntries == null)
                {
                    return;
                }

                string mainPath = Path.Combine(saveLocation, USER_ENTRIES_FILENAME);
                string tempPath = mainPath + TEMP_SUFFIX;
                string backupPath = mainPath + BACKUP_SUFFIX;

                // Serialize to JSON
                string jsonContent = JsonConvert.SerializeObject(App._UserEntries, Formatting.Indented);

                // Validate JSON before saving
                if (string.IsNullOrWhiteSpace(jsonContent) || jsonContent.Length < 10)
                {
                    // Thrown before any file is written, so the catch logs and reports it with
                    // mainOverwritten false and no restore.
                    throw new InvalidOperationException("Generated entries JSON is invalid or too small");
                }

                // Write to temporary file first
                File.WriteAllText(tempPath, jsonContent);

                // Verify temp file was written correctly
                if (!File.Exists(tempPath))
                {
                    throw new IOException("Failed to write temporary entries file");
                }

                // The read-back check catches a blank or very short temp file before the main
                // entries file is changed.
                string tempContent = File.ReadAllText(tempPath);
                if (string.IsNullOrWhiteSpace(tempContent) || tempContent.Length < 10)
                {
                    throw new IOException("Temporary entries file is empty or corrupted");
                }

                // If main file exists, create backup
                if (File.Exists(mainPath))
                {
                    try
                    {
                        // Keeps one previous generation only; every successful save replaces the
                        // .backup with the main file as it was just before.
                        File.Copy(mainPath, backupPath, overwrite: true);
                    }
                    catch (Exception)
                    {
                        // Backup failure is non-critical, continue
                    }
                }

                // Copy temp file to main location
                mainOverwritten = true;
                // If this copy throws partway through, mainOverwritten is already true, so the
                // catch copies the backup back over the main file.
                File.Copy(tempPath, mainPath, overwrite: true);

                // Final verification
                if (string.IsNullOrWhiteSpace(File.ReadAllText(mainPath)))
                {
                    throw new IOException("Saved entries file is empty");
                }

                // Clean up temp file
                try { File.Delete(tempPath); } catch { }
            }
            catch (Exception ex)
            {
                // Log the error
                LogError("SaveUserEntries", ex);

                // Show user-friendly message
                string backupPath = Path.Combine(saveLocation, USER_ENTRIES_FILENAME) + BACKUP_SUFFIX;

                // Main is restored from the backup only when it was already being overwritten.
                if (mainOverwritten && File.Exists(backupPath))
                {
                    try
                    {
                        // Try to restore from backup
                        string mainPath = Path.Combine(saveLocation, USER_ENTRIES_FILENAME);
                        // Restores only the file on disk; App._UserEntries in memory still holds
                        // the entries that failed to save.
                        File.Copy(backupPath, mainPath, overwrite: true);

                        MessageBox.Show(
                            "Failed to save entries. Previous version restored from backup.",
                            "Save Warning",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                    catch
                    {
                        MessageBox.Show(
                            $"Failed to save entries and could not restore backup.\n\nError: {ex.Message}",
                            "Save Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                }
                else
                {
                    MessageBox.Show(
                        $"Failed to save entries:\n\n{ex.Message}",
                        "Save Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Differs from LoadUserPreferences in that a first run only builds empty entries in memory
        /// and opens the save gate, leaving the first SaveUserEntries to create the file.
        /// </summary>
        public void LoadUserEntries(string loadLocation)
        {
            try
            {
                System.IO.Directory.CreateDirectory(loadLocation);

                string mainPath = Path.Combine(loadLocation, USER_ENTRIES_FILENAME);
                string backupPath = mainPath + BACKUP_SUFFIX;

                if (!File.Exists(mainPath) && !File.Exists(backupPath))
                {
                    CreateFreshEntries();
                    return;
                }

                // A successful load opens the save gate inside TryLoadEntriesFromFile.
                if (TryLoadEntriesFromFile(mainPath))
                {
                    return;
                }

                if (File.Exists(backupPath))
                {
                    if (TryLoadEntriesFromFile(backupPath))
                    {
                        var result = MessageBox.Show(
                            "Your entries file was corrupted, but a backup was found.\n\n" +
                            "Would you like to restore from the backup?\n\n" +
                            "Click Yes to restore, or No to start fresh.",
                            "Entries Recovery",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);

                        if (result == MessageBoxResult.Yes)
                        {
                            // Allowed because the successful backup load has already opened the
                            // save gate; the main file that failed to load is copied to .backup
                            // before the backup's entries are written over main.
                            SaveUserEntries(loadLocation);
                            MessageBox.Show(
                                "Entries restored from backup successfully.",
                                "Recovery Complete",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                        }
                        else
                        {
                            // Replaces the loaded backup entries with an empty list in memory
                            // only; nothing is written until the next SaveUserEntries, which would
                            // then overwrite the main file.
                            CreateFreshEntries();
                        }
                        return;
                    }
                }

                PromptForEntriesRecovery(mainPath, backupPath);
            }
            catch (Exception ex)
            {
                // Falls back on file existence alone: with neither file present the user gets
                // empty entries with saving allowed, otherwise the user is asked to choose.
                LogError("LoadUserEntries", ex);

                string mainPath = Path.Combine(loadLocation, USER_ENTRIES_FILENAME);
                string backupPath = mainPath + BACKUP_SUFFIX;
                if (!File.Exists(mainPath) && !File.Exists(backupPath))
                {
                    CreateFreshEntries();
                }
                else
                {
                    PromptForEntriesRecovery(mainPath, backupPath);
                }
            }
        }

        /// <summary>
        /// Besides CreateFreshEntries, the only place that opens the save gate; unlike the
        /// preferences check, any non-null object from content of 10 or more characters is
        /// accepted.
        /// </summary>
        private bool TryLoadEntriesFromFile(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                    return false;

                string content = File.ReadAllText(filePath);

                if (string.IsNullOrWhiteSpace(content))
                    return false;

                // Basic validation
                if (content.Length < 10)
                    return false;

                // Try to deserialize
                var loadedEntries = JsonConvert.DeserializeObject<UserEntries>(content);

                // Returning false here leaves both App._UserEntries and the save gate as they
                // were.
                if (loadedEntries == null)
                    return false;

                // Success!
                App._UserEntries = loadedEntries;
                _entriesLoadedSuccessfully = true;
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void CreateFreshEntries()
        {
            App._UserEntries = new UserEntries();
            // New, fresh empty list - safe to save over the (missing/empty) pointer file from here on.
            _entriesLoadedSuccessfully = true;
        }

        private void PromptForEntriesRecovery(string mainPath, string backupPath)
        {
            // Unlike the preferences prompt, choosing No keeps the application running with
            // entries held only in memory.
            var result = MessageBox.Show(
                "Your job/user entries file is missing or corrupted, and no valid backup could be found.\n\n" +
                "This usually happens if the file was deleted, or there was a problem reading it " +
                "from the save location (e.g. a network drive that wasn't connected yet).\n\n" +
                "Would you like to:\n" +
                "• YES - Start fresh with new (empty) entries\n" +
                "• NO - Skip loading for now so you can investigate or restore the file manually\n\n" +
                "Note: Choosing NO disables saving entries for this session, so nothing will be overwritten " +
                "until you resolve this and restart.",
                "Entries Recovery Required",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                // Opens the save gate with an empty list, so the next SaveUserEntries writes it
                // over the main file and moves the old main file to .backup.
                CreateFreshEntries();

                MessageBox.Show(
                    $"New entries file will be created.\n\n" +
                    $"You'll need to re-add your job entries.",
                    "Fresh Start",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                // DON'T overwrite or create anything - let user manually fix it
                // Use an empty in-memory list for this session only. _entriesLoadedSuccessfully stays
                // false, so SaveUserEntries will refuse to write this empty list (preventing data loss).
                App._UserEntries = App._UserEntries ?? new UserEntries();

                MessageBox.Show(
                    $"Entries were not loaded. Saving has been disabled for this session to protect your data.\n\n" +
                    $"Main file location:\n{mainPath}\n\n" +
                    $"Backup location (if it exists):\n{backupPath}\n\n" +
                    $"Restart Little Helper once the issue is resolved (e.g. reconnect the network drive), " +
                    $"or manually restore a backup to the main file location above.",
                    "Manual Recovery Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Validates that entries file is readable and contains valid data
        /// </summary>
        public bool VerifyEntriesIntegrity(string loadLocation)
        {
            // Read-only check of the main entries file alone; it ignores the backup and leaves
            // App._UserEntries and the save gate unchanged.
            try
            {
                string filePath = Path.Combine(loadLocation, USER_ENTRIES_FILENAME);

                if (!File.Exists(filePath))
                    return false;

                string content = File.ReadAllText(filePath);

                if (string.IsNullOrWhiteSpace(content) || content.Length < 10)
                    return false;

                var entries = JsonConvert.DeserializeObject<UserEntries>(content);

                return entries != null;
            }
            catch
            {
                // Any read or parse error counts as a failed check rather than reaching the
                // caller.
                return false;
            }
        }

        /// <summary>
        /// Creates a manual backup of current preferences
        /// </summary>
        public void CreateManualPreferencesBackup()
        {
            try
            {
                // Does nothing when the main file is missing, so no empty backup is ever created.
                string mainPath = Path.Combine(App.UserInfoFolderLocation, USER_PREFS_FILENAME);
                if (File.Exists(mainPath))
                {
                    // The timestamp, to the second, gives each call a new name; with overwrite
                    // false, a second call within the same second throws, the error is swallowed
                    // and the first copy is kept.
                    string backupPath = mainPath + $".manual_{DateTime.Now:yyyyMMdd_HHmmss}.backup";
                    File.Copy(mainPath, backupPath, overwrite: false);
                }
            }
            catch (Exception)
            {
                // Non-critical, just skip
            }
        }

        /// <summary>
        /// Creates a manual backup of current entries
        /// </summary>
        public void CreateManualEntriesBackup(string saveLocation)
        {
            try
            {
                string mainPath = Path.Combine(saveLocation, USER_ENTRIES_FILENAME);
                if (File.Exists(mainPath))
                {
                    // Uses the same naming and same-second rule as the preferences copy; these
                    // timestamped copies build up, because nothing in this handler deletes them.
                    string backupPath = mainPath + $".manual_{DateTime.Now:yyyyMMdd_HHmmss}.backup";
                    File.Copy(mainPath, backupPath, overwrite: false);
                }
            }
            catch (Exception)
            {
                // Non-critical, just skip
            }
        }

        #region Error Logging

        /// <summary>
        /// Logs errors to a file for diagnostics
        /// </summary>
        private void LogError(string context, Exception ex)
        {
            try
            {
                // The log goes to App.installedFolder, apart from both data folders, and each
                // entry is appended, so the file keeps growing across runs.
                string logPath = Path.Combine(App.installedFolder, "saveload_errors.log");
                string logEntry = $"========================================\r\n" +
                                  $"[{context}] {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n" +
                                  $"========================================\r\n" +
                                  $"Message: {ex.Message}\r\n" +
                                  $"Type: {ex.GetType().FullName}\r\n\r\n" +
                                  $"Stack Trace:\r\n{ex.StackTrace}\r\n\r\n" +
                                  $"Inner Exception:\r\n{ex.InnerException?.Message ?? "None"}\r\n\r\n\r\n";

                // The directory of logPath is App.installedFolder, created if missing; any failure
                // here is swallowed, so logging never throws from inside the callers' catch
                // blocks.
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                File.AppendAllText(logPath, logEntry);
            }
            catch
            {
                // If logging fails, we don't want to crash the app over it
            }
        }

        #endregion
    }
}
