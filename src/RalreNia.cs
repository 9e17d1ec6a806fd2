/*
 * Collects static helpers for a job-tracking desktop tool. A per-user SQLite usage log is written
 * on background tasks and read back synchronously. Job lookup builds a jobInfo from the in-memory
 * project list and overlays JSON saved in the job's folder; if the list has no usable row it falls
 * back to a full startup load. HTML email fragments are composed into Outlook interop messages,
 * PDFs are merged or lightened into files in the temp folder, and '@'-separated text settings
 * files are read and rewritten by line position. Exchange public-folder calendar lookups,
 * menu-tree building, input prompts and screen geometry make up the rest. CreateUserInfoText must
 * run before the settings getters and setters, because it sets the file paths they use and writes
 * the line layout they index into.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Dapper;
using Google.Cloud.Firestore;
using LittleHelper.Prompts;
using LittleHelper.Scripts;
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ookii.Dialogs.Wpf;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Tasks = System.Threading.Tasks;
using MessageBox = System.Windows.MessageBox;
using MailItem = Microsoft.Office.Interop.Outlook.MailItem;
using OlItemType = Microsoft.Office.Interop.Outlook.OlItemType;
using OlMailRecipientType = Microsoft.Office.Interop.Outlook.OlMailRecipientType;
using Recipient = Microsoft.Office.Interop.Outlook.Recipient;

namespace LittleHelper
{
    #region RalreNia

    /// <summary>
    /// Holds only static members and carries no instance state. Shared state lives in the analytics
    /// fields below and in App's static preferences, session and path fields.
    /// </summary>
    internal class RalreNia
    {

        // ==================== ANALYTICS LOG ====================

        /// <summary>
        /// Per-user usage event log stored at %LocalAppData%\LittleHelper\analytics.db.
        /// Each row is one JobViewer access event.
        /// </summary>
        public static string AnalyticsDbPath
        {
            get
            {
                // The path is computed lazily without a lock. Two threads racing here compute the
                // same string from the same inputs, so either assignment leaves the same value.
                if (_analyticsDbPath == null)
                {
                    string folder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "LittleHelper");
                    // For example, this resolves to
                    // <LocalApplicationData>\LittleHelper\analytics.db. The folder part is created
                    // later by EnsureAnalyticsDbExists, not here.
                    _analyticsDbPath = Path.Combine(folder, "analytics.db");
                }
                return _analyticsDbPath;
            }
        }
        /// <summary>
        /// Cache for AnalyticsDbPath. It stays null until the getter first runs.
        /// </summary>
        private static string _analyticsDbPath;

        /// <summary>
        /// Human-friendly event labels used for grouping in the viewer.
        /// </summary>
        public static readonly Dictionary<string, string> AnalyticsEventLabels = new Dictionary<string, string>
        {
            { "Folder_BTN",       "Folder Opens" },
            { "Clipboard_BTN",    "Path Copies" },
            { "JobInfo_BTN",      "Job Info Copies" },
            { "Email_BTN",        "Emails Started" },
            { "Drawing_BTN",      "PDF Tools" },
            { "Availability_BTN", "Availability Checks" },
            { "Appointment_BTN",  "Calendar Opens" },
            { "Timesheet_BTN",    "Timesheet Entries" },
        };


        /// <summary>
        /// Indicative "minutes saved" weight per event type. Used by the dashboard
        /// to estimate time saved, without misrepresenting the counter numbers themselves.
        /// Edit these weights to match how long you think each action saves in practice.
        /// </summary>
        public static readonly Dictionary<string, double> AnalyticsTimeWeights = new Dictionary<string, double>
        {
            { "Folder_BTN",       11.0  },
            { "Clipboard_BTN",     5.0  },
            { "JobInfo_BTN",      10.0  },
            { "Email_BTN",        10.0   },
            { "Drawing_BTN",      30.0  },
            { "Availability_BTN", 20.0  },
            { "Appointment_BTN",  10.0   },
            { "Timesheet_BTN",    10.0   },
        };

        /// <summary>
        /// Guards the one-time schema setup in EnsureAnalyticsDbExists. _analyticsDbReady becomes
        /// true only after the table and indexes exist, so a failed setup leaves it false and the
        /// next call tries again.
        /// </summary>
        private static readonly object _analyticsInitLock = new object();
        private static bool _analyticsDbReady = false;

        // 15 MB
        public static readonly long EmailAttachmentSizeLimitBytes = 15L * 1024 * 1024;

        /// <summary>
        /// One-time setup shared by TrackEvent and GetUsageEvents, which both call it before
        /// opening their own connections. Every statement uses IF NOT EXISTS, so running it again
        /// against an existing database changes nothing.
        /// </summary>
        private static void EnsureAnalyticsDbExists()
        {
            // Fast path taken once setup has succeeded, so later events skip the lock entirely.
            if (_analyticsDbReady) return;

            lock (_analyticsInitLock)
            {
                // Second check inside the lock, so a thread that waited behind the first
                // initialiser returns instead of repeating the setup.
                if (_analyticsDbReady) return;

                string dir = Path.GetDirectoryName(AnalyticsDbPath);
                // The connection can create the database file itself but needs its parent folder
                // to exist first, so the LittleHelper folder is made here.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                using (var connection = new SQLiteConnection($"Data Source={AnalyticsDbPath};Version=3;"))
                {
                    connection.Open();

                    // WAL mode makes concurrent writers more robust than the default
                    // rollback journal, and busy_timeout makes a brief lock wait rather
                    // than failing outright if two JobViewer windows log at once.
                    using (var pragma = connection.CreateCommand())
                    {
                        // journal_mode=WAL is recorded in the database file, so the separate
                        // connections opened later by TrackEvent and GetUsageEvents also run in
                        // WAL mode.
                        pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=3000;";
                        pragma.ExecuteNonQuery();
                    }

                    // Timestamp is TEXT holding DateTime.UtcNow in round-trip "o" form
                    // (yyyy-MM-ddTHH:mm:ss.fffffffZ). Fixed-width UTC strings sort in time order
                    // as plain text, which is what the >= filter in GetUsageEvents relies on.
                    connection.Execute(@"
                        CREATE TABLE IF NOT EXISTS UsageEvents (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            EventKey TEXT NOT NULL,
                            Timestamp TEXT NOT NULL,
                            ProjectId TEXT NULL
                        );");

                    // Index on EventKey for per-event grouping and counts in the viewer. The next
                    // index serves the Timestamp range filter.
                    connection.Execute("CREATE INDEX IF NOT EXISTS IX_UsageEvents_EventKey ON UsageEvents(EventKey);");
                    connection.Execute("CREATE INDEX IF NOT EXISTS IX_UsageEvents_Timestamp ON UsageEvents(Timestamp);");
                }

                // Set only after every statement above has succeeded. An exception skips this line
                // and leaves setup to be retried.
                _analyticsDbReady = true;
            }
        }

        /// <summary>
        /// Records a single usage event in the per-user analytics log. Runs on a
        /// background task so it never visibly slows the UI, and never throws into the
        /// caller - analytics is strictly best-effort.
        /// </summary>
        public static void TrackEvent(string eventKey, string projectId = null)
        {
            // Blank keys are dropped before any task is queued, so they cost nothing and never
            // reach the table.
            if (string.IsNullOrWhiteSpace(eventKey)) return;

            // Fire-and-forget: the returned Task is discarded and the caller returns at once.
            // Concurrent calls run on pool threads, so rows can land in a different order from the
            // calls, but each row carries its own UTC timestamp.
            _ = Tasks.Task.Run(() =>
            {
                try
                {
                    // Setup runs inside the try, so a missing LocalAppData folder or a locked
                    // database is swallowed like any other write failure.
                    EnsureAnalyticsDbExists();

                    // A fresh connection per event, opened and disposed within the task, so no
                    // connection is shared between threads.
                    using (var connection = new SQLiteConnection($"Data Source={AnalyticsDbPath};Version=3;"))
                    {
                        connection.Open();
                        // Dapper binds the anonymous object's properties by name to the @
                        // parameters. A null projectId is stored as SQL NULL, which the nullable
                        // ProjectId column allows.
                        connection.Execute(
                            "INSERT INTO UsageEvents (EventKey, Timestamp, ProjectId) VALUES (@EventKey, @Timestamp, @ProjectId);",
                            new
                            {
                                EventKey = eventKey,
                                Timestamp = DateTime.UtcNow.ToString("o"),
                                ProjectId = projectId
                            });
                    }
                }
                catch (Exception)
                {
                    // Deliberately swallowed - a failed analytics write must never
                    // interrupt a real user action.
                }
            });
        }



        /// <summary>
        /// Reads tracked events back out of the local analytics database. Unlike
        /// TrackEvent, this is a synchronous call that returns the stored events.
        /// </summary>
        public static List<UsageEventInfo> GetUsageEvents(DateTime? since = null)
        {
            // The list is created first, so any failure below still returns an empty list. Callers
            // cannot tell "no events" apart from "database unreadable".
            var results = new List<UsageEventInfo>();

            try
            {
                EnsureAnalyticsDbExists();

                using (var connection = new SQLiteConnection($"Data Source={AnalyticsDbPath};Version=3;"))
                {
                    connection.Open();

                    string sql = "SELECT Id, EventKey, Timestamp, ProjectId FROM UsageEvents";
                    // The bound value is since formatted in the same round-trip style and compared
                    // as text against the stored strings. With no since, every row is returned.
                    if (since.HasValue)
                        sql += " WHERE Timestamp >= @Since";

                    // Dapper receives null instead of a parameter object when there is no filter.
                    // There is no ORDER BY, so rows come back in whatever order SQLite returns
                    // them.
                    var rows = connection.Query(sql, since.HasValue ? new { Since = since.Value.ToString("o") } : null);

                    foreach (var row in rows)
                    {
                        // Dapper's dynamic rows carry SQLite INTEGER as long, hence the double
                        // cast for Id. DateTime.Parse turns a "...Z" string into local time, and
                        // ToUniversalTime converts it back, so Timestamp ends up UTC again.
                        results.Add(new UsageEventInfo
                        {
                            Id = (int)(long)row.Id,
                            EventKey = row.EventKey,
                            Timestamp = DateTime.Parse((string)row.Timestamp).ToUniversalTime(),
                            ProjectId = row.ProjectId
                        });
                    }
                }
            }
            catch (Exception)
            {
                // Deliberately swallowed - a failed read must never crash the caller.
            }

            return results;
        }

        #region JVMethod Definitions



        /// <summary>
        /// Clears the refresh token, the user id and the last login email from preferences, and the
        /// token in TokenStore. It then persists preferences once and drops the in-memory session
        /// last, so the saved state is already logged out when the UI sees CurrentAuth become null.
        /// </summary>
        public static void ClearSavedLogin()
        {
            // Local-only fields (Firebase refresh token + uid).
            App._UserPreferences.FirebaseRefreshToken = null;
            TokenStore.ClearRefreshToken();
            App._UserPreferences.FirebaseUid = null;

            App._UserPreferences.LastLoginEmail = null;
            // One save after all three preference fields are cleared, so they are written
            // together.
            App._SaveAndLoadHandler.SaveUserPreferences();

            // Drop the in-memory session so the UI knows we're logged out.
            App.CurrentAuth = null;
        }


        /// <summary>
        /// Hands a mailto link to the shell so the default mail handler opens a pre-filled message.
        /// If no handler can be started, the address is shown in a message box instead.
        /// </summary>
        public static void ContactSupport()
        {
            var supportEmail = "support@helpdesk.example";
            // EscapeDataString encodes spaces as %20 and the body's newlines as %0A, which mailto
            // query values need; a '+' for space would show up literally in the mail client.
            var subject = Uri.EscapeDataString("Little Helper Support Request");
            var body = Uri.EscapeDataString("Please describe your issue here.\n\nThank you for using Little Helper!");
            // Builds mailto:<address>?subject=<escaped>&body=<escaped>, with both values already
            // percent-encoded above.
            var mailto = $"mailto:{supportEmail}?subject={subject}&body={body}";

            try
            {
                Process.Start(new ProcessStartInfo(mailto) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unable to open email client. Please contact support at: {supportEmail}\n\nError details: {ex.Message}");
            }
        }



        /// <summary>
        /// Copies every file in sourceDir into destinationDir, overwriting same-named files, and
        /// creates the destination if needed. With recursive set, each subfolder is copied the same
        /// way under a same-named folder. A missing source throws DirectoryNotFoundException before
        /// anything is created.
        /// </summary>
        public static void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
        {
            // Get information about the source directory
            var dir = new DirectoryInfo(sourceDir);

            // Check if the source directory exists
            if (!dir.Exists) throw new DirectoryNotFoundException("Source directory not found: " + dir.FullName);

            // Cache directories before we start copying
            var dirs = dir.GetDirectories();

            // Create the destination directory
            Directory.CreateDirectory(destinationDir);

            // Get the files in the source directory and copy to the destination directory
            foreach (var file in dir.GetFiles())
            {
                var targetFilePath = Path.Combine(destinationDir, file.Name);
                // The true argument overwrites an existing file of the same name instead of
                // throwing.
                file.CopyTo(targetFilePath, true);
            }

            // If recursive and copying subdirectories, recursively call this method
            if (recursive)
            {
                // Iterates the subfolder list captured before the destination was created. If the
                // destination lies inside the source, the new folder is not in that list, so the
                // copy does not descend into itself.
                foreach (var subDir in dirs)
                {
                    var newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    // Passes true again, so every level below is copied. A recursive=false call
                    // copies only the top-level files.
                    CopyDirectory(subDir.FullName, newDestinationDir, true);
                }
            }
        }


        /// <summary>
        /// For any CustomVar in the user's preset list that doesn't already have a
        /// key in the project's data, writes the preset's default value so the project
        /// shows defaults pre-filled, which the user can then edit.
        /// </summary>
        public static void SeedCustomVarData(jobInfo ji)
        {
            // No job means nothing to seed. With no preset definitions the method returns before
            // touching CustomVarData.
            if (ji == null) return;
            var defs = App._UserPreferences?.CustomVarDefinitions;
            if (defs == null || defs.Count == 0) return;

            foreach (var def in defs)
            {
                // Definitions without a name are skipped, since the name is the key written into
                // CustomVarData.
                if (string.IsNullOrWhiteSpace(def.Name)) continue;

                // CustomVarData is decoded again on every pass, so a key written by an earlier
                // iteration counts as set. Two definitions whose names differ only in case
                // therefore seed one entry, using the first one's default.
                bool alreadySet = WebInfoDataHelper.Decode(ji.CustomVarData)
                    .Any(p => p.Key.Equals(def.Name, StringComparison.OrdinalIgnoreCase));
                // Only missing keys are written, so a value the user already edited is kept. A
                // null DefaultValue is stored as "".
                if (!alreadySet)
                    ji.CustomVarData = WebInfoDataHelper.Upsert(ji.CustomVarData, def.Name, def.DefaultValue ?? "");
            }
        }


        /// <summary>
        /// If the project doesn't already have any shortcuts of its own, copies
        /// the global preset list into it so they're right there to edit.
        /// Only ever fills an empty list - never overwrites, merges, or re-copies.
        /// </summary>
        public static void SeedProjectShortcuts(jobInfo ji)
        {
            // A null list is replaced with an empty one even when there are no presets, so after
            // this call ProjectShortcuts is non-null.
            if (ji.ProjectShortcuts == null)
                ji.ProjectShortcuts = new List<ProjectSpecificShortcut>();

            // The list is filled in place through the reference, so nothing needs to be assigned
            // back to ji.
            SeedProjectShortcutsInto(ji.ProjectShortcuts);
        }

        /// <summary>
        /// Same seeding, targeting a lightweight ProjectListInfo row instead of a full jobInfo.
        /// </summary>
        public static void SeedProjectShortcuts(ProjectListInfo pli)
        {
            // Same null-to-empty step as the jobInfo overload, applied to the list row.
            if (pli.ProjectShortcuts == null)
                pli.ProjectShortcuts = new List<ProjectSpecificShortcut>();

            SeedProjectShortcutsInto(pli.ProjectShortcuts);
        }

        /// <summary>
        /// Shared by both overloads. It adds to the given list in place and leaves it unchanged
        /// when there are no presets or the list already holds anything. For example, three presets
        /// and an empty list yield three entries.
        /// </summary>
        private static void SeedProjectShortcutsInto(List<ProjectSpecificShortcut> shortcuts)
        {
            var presets = App._UserPreferences?.ProjectShortcutPresets;
            if (presets == null || presets.Count == 0) return;

            // Only seed if this project has no shortcuts of its own yet.
            if (shortcuts.Count > 0) return;

            // Each preset becomes a new ProjectSpecificShortcut, so editing a project's shortcut
            // does not alter the preset object it came from.
            foreach (var p in presets)
            {
                shortcuts.Add(new ProjectSpecificShortcut
                {
                    Label = p.Label,
                    ParentGroup = p.ParentGroup,
                    FullPath = CleanPastedPath(p.FullPath)
                });
            }
        }


        /// <summary>
        /// Tidies a pasted path. Strips wrapping quote marks (Windows' Copy-as-path adds these),
        /// any file:/// URI prefix, and normalises forward slashes back to backslashes. No path
        /// existence check - a path that's been renamed or moved away should still save, not be
        /// silently dropped.
        /// </summary>
        private static string CleanPastedPath(string raw)
        {
            // Blank input becomes "" rather than null, so callers can store the result directly.
            if (string.IsNullOrWhiteSpace(raw)) return "";

            string s = raw.Trim();

            // Strip matching wrapping quotes (Windows Copy-as-path normally adds these).
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
                s = s.Substring(1, s.Length - 2).Trim();

            // Strip a file:/// URI prefix if present.
            if (s.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
                s = s.Substring("file:///".Length).Trim();

            s = s.Replace('/', '\\');
            return s;
        }

        /// <summary>
        /// Returns the second-to-last backslash-separated segment of mainFolderPath, taking the
        /// builder name from the parent folder of the job folder.
        /// </summary>
        public static string GetBuilderNameFromJobCode(jobInfo jobInfo)
        {
            string[] arrayOfWords = jobInfo.mainFolderPath.Split('\\');
            // Example: \\srv\DATA\Builder\12 Street splits to ["", "", "srv", "DATA", "Builder",
            // "12 Street"] and returns "Builder". With a trailing backslash the last segment is
            // "", so the job folder name is returned instead. A path without any backslash has one
            // segment, and the index here throws.
            return arrayOfWords[arrayOfWords.Length - 2];
        }



        //Gets the job data, preferring the loaded project list
        //Falls back to the job's own startup load if the job isn't in the list
        public static async Tasks.Task<jobInfo> getJobInfoFromJobCode(string jobNumber)
        {
            // Prefer the already-loaded ProjectList data.
            jobInfo fromList = TryGetJobInfoFromProjectList(jobNumber);
            // A hit from the loaded list is returned without running StartUpAsync, which is the
            // cheaper path.
            if (fromList != null)
                return fromList;

            // Fallback: job not in the loaded list (or not loaded yet) - the original
            // path-based load.
            jobInfo tempJobInfo = new jobInfo();
            // Only jobNumber is set before StartUpAsync, which fills the rest.
            tempJobInfo.jobNumber = jobNumber;
            // The fallback sets only the job number before the full load, so every other field
            // comes from StartUpAsync and then from what was saved in the job's folder.
            await tempJobInfo.StartUpAsync();
            // The JSON overlay runs after StartUpAsync, so non-blank values saved in the job
            // folder replace the ones StartUpAsync produced.
            ReadProjectJobInfo(tempJobInfo);
            return tempJobInfo;
        }

        /// <summary>
        /// Builds a jobInfo from the already-loaded ProjectList collection (in-memory),
        /// reading the Little Helper JSON locally when present. Returns null if the job
        /// isn't in the list or has no folder path, so the caller falls back.
        /// </summary>
        private static jobInfo TryGetJobInfoFromProjectList(string jobNumber)
        {
            // A blank job number cannot match a row, so null sends the caller straight to the
            // fallback.
            if (string.IsNullOrWhiteSpace(jobNumber)) return null;

            try
            {
                // Null-conditional access means that before the main window or its timesheet
                // exists, list is null and the method returns null.
                var ts = App.main?.TimeSheetInstance;
                var list = ts?.projectListInfo;
                if (list == null || list.Count == 0) return null;

                // Both sides are trimmed and compared case-insensitively, so " ab123 " matches
                // "AB123". With duplicate rows, the first one wins.
                var pli = list.FirstOrDefault(p =>
                    p.JobNumber != null &&
                    p.JobNumber.Trim().Equals(jobNumber.Trim(), StringComparison.OrdinalIgnoreCase));
                if (pli == null) return null;
                // A row without a main folder cannot locate the job's JSON or subfolders, so it is
                // left to the fallback.
                if (string.IsNullOrWhiteSpace(pli.JobMainFolderPath)) return null;

                // Map the core fields from the already-loaded row.
                var ji = new jobInfo
                {
                    jobNumber              = pli.JobNumber,
                    mainFolderPath         = pli.JobMainFolderPath,
                    jobNumberAndJobAddress = pli.JobDescription,
                    jobScope               = pli.Scope,
                    Valid                  = true
                };

                // Fields that only live in the project's own JSON are read locally.
                ReadProjectJobInfo(ji);

                // Everything else comes straight from the already-loaded ProjectList row.
                ji.ProgressAmount = pli.ProgressAmount;
                // Progress, status and due date are copied after ReadProjectJobInfo, and that
                // method does not set them, so these list values are what the caller sees.
                ji.Status         = pli.Status;
                ji.DueDate        = pli.DueDate;

                // A new list holding the same SubTaskInfo objects. Adding or removing subtasks on
                // ji does not change the row's list, but editing a shared item does.
                if (pli.SubTasks != null && pli.SubTasks.Count > 0)
                    ji.SubTasks = new List<SubTaskInfo>(pli.SubTasks);

                // These copies run after ReadProjectJobInfo, so a non-blank client from the list
                // row replaces one read from JSON. A blank row value leaves the JSON value in
                // place.
                if (!string.IsNullOrWhiteSpace(pli.JobClient))  ji.jobClient = pli.JobClient;
                if (!string.IsNullOrWhiteSpace(pli.Department)) ji.department = pli.Department;

                // Folder paths stored on the row win. Blank ones are filled from preference
                // subpaths below, but only when the main folder exists.
                if (!string.IsNullOrWhiteSpace(pli.ConstructionFolderPath))   ji.constructionFolderPath   = pli.ConstructionFolderPath;
                if (!string.IsNullOrWhiteSpace(pli.CurrentDrawingsFolderPath)) ji.currentDrawingsFolderPath = pli.CurrentDrawingsFolderPath;
                if (!string.IsNullOrWhiteSpace(pli.CorrespondenceFolderPath)) ji.correspondenceFolderPath   = pli.CorrespondenceFolderPath;
                if (!string.IsNullOrWhiteSpace(pli.CurrentFolderPath))        ji.currentFolderPath          = pli.CurrentFolderPath;
                if (!string.IsNullOrWhiteSpace(pli.MarkupsFolderPath))        ji.markupsFolderPath          = pli.MarkupsFolderPath;
                if (!string.IsNullOrWhiteSpace(pli.IssuedFolderPath))         ji.IssuedFolderPath           = pli.IssuedFolderPath;
                if (!string.IsNullOrWhiteSpace(pli.IncomingFolderPath))       ji.incomingFolderPath         = pli.IncomingFolderPath;
                if (!string.IsNullOrWhiteSpace(pli.QAFolderPath))             ji.QAFolderPath               = pli.QAFolderPath;

                // Custom fields follow the same non-blank-only rule, so a blank row value does not
                // clear anything.
                if (!string.IsNullOrWhiteSpace(pli.CustomField1)) ji.CustomField1 = pli.CustomField1;
                if (!string.IsNullOrWhiteSpace(pli.CustomField2)) ji.CustomField2 = pli.CustomField2;
                if (!string.IsNullOrWhiteSpace(pli.CustomField3)) ji.CustomField3 = pli.CustomField3;
                if (!string.IsNullOrWhiteSpace(pli.CustomField4)) ji.CustomField4 = pli.CustomField4;
                if (!string.IsNullOrWhiteSpace(pli.CustomField5)) ji.CustomField5 = pli.CustomField5;

                // Defaults are derived only when the main folder exists on disk. An offline server
                // leaves unfilled paths blank instead of pointing them at unreachable locations.
                if (!string.IsNullOrWhiteSpace(ji.mainFolderPath) && Directory.Exists(ji.mainFolderPath))
                {
                    // Derived from the description and job number, and only when nothing set it
                    // earlier.
                    if (string.IsNullOrWhiteSpace(ji.folderNameWithoutJN))
                        ji.folderNameWithoutJN = jobInfo.GetFolderDescription(ji.jobNumberAndJobAddress, ji.jobNumber);

                    // Without loaded preferences there are no subpaths, so blank folder paths stay
                    // blank.
                    var prefs = App._UserPreferences;
                    if (prefs != null)
                    {
                        if (string.IsNullOrWhiteSpace(ji.correspondenceFolderPath))
                            ji.correspondenceFolderPath = ResolveUnderMain(ji.mainFolderPath, prefs.CorrespondenceSubPath);
                        if (string.IsNullOrWhiteSpace(ji.currentFolderPath))
                            ji.currentFolderPath = ResolveUnderMain(ji.mainFolderPath, prefs.CurrentSubPath);
                        if (string.IsNullOrWhiteSpace(ji.markupsFolderPath))
                            ji.markupsFolderPath = ResolveUnderMain(ji.mainFolderPath, prefs.MarkupsSubPath);
                        if (string.IsNullOrWhiteSpace(ji.IssuedFolderPath))
                            ji.IssuedFolderPath = ResolveUnderMain(ji.mainFolderPath, prefs.IssuedSubPath);
                        if (string.IsNullOrWhiteSpace(ji.QAFolderPath))
                            ji.QAFolderPath = ResolveUnderMain(ji.mainFolderPath, prefs.QASubPath);
                        if (string.IsNullOrWhiteSpace(ji.constructionFolderPath))
                            ji.constructionFolderPath = ResolveUnderMain(ji.mainFolderPath, prefs.ConstructionSubPath);
                        // Note the incoming default reads IncomingFolderPath from preferences, not
                        // a property named like the other *SubPath settings.
                        if (string.IsNullOrWhiteSpace(ji.incomingFolderPath))
                            ji.incomingFolderPath = ResolveUnderMain(ji.mainFolderPath, prefs.IncomingFolderPath);
                    }
                }

                return ji;
            }
            catch (Exception)
            {
                // Any exception while mapping yields null, so the caller falls back to the full
                // path-based load instead of getting a half-built job.
                return null;
            }
        }

        /// <summary>
        /// Reads back what was saved in the job's own folder: <main>\Little Helper\<job>_JobInfo.json
        /// (SaveProjectJobInfo) and <job>_DeltekInfo.json (the Deltek viewer, on closing). Every
        /// valid job comes through here, whether the project list or the folder index found it.
        /// </summary>
        internal static void ReadProjectJobInfo(jobInfo ji)
        {
            // Nothing is read unless the main folder exists, so an unreachable server leaves every
            // field as the caller set it.
            if (!string.IsNullOrWhiteSpace(ji.mainFolderPath) && Directory.Exists(ji.mainFolderPath))
            {
                try
                {
                    // Example: main folder \\srv\Jobs\AB123 and job AB123 give
                    // \\srv\Jobs\AB123\Little Helper\AB123_JobInfo.json, the same path
                    // SaveProjectJobInfo writes.
                    string jsonPath = Path.Combine(ji.mainFolderPath, "Little Helper",
                                                   ji.jobNumber + "_JobInfo.json");
                    if (File.Exists(jsonPath))
                    {
                        // JSON values only overwrite when they are non-blank, or non-empty for
                        // lists. A partial or older file cannot wipe fields the lookup already
                        // set.
                        var fromJson = JsonConvert.DeserializeObject<jobInfo>(File.ReadAllText(jsonPath));
                        // The whole jobInfo is deserialised but only the fields below are copied.
                        // Anything else in the file, such as the folder paths, is not taken from
                        // it here.
                        if (fromJson != null)
                        {
                            if (!string.IsNullOrWhiteSpace(fromJson.jobName))    ji.jobName    = fromJson.jobName;
                            if (!string.IsNullOrWhiteSpace(fromJson.jobAddress)) ji.jobAddress = fromJson.jobAddress;
                            if (!string.IsNullOrWhiteSpace(fromJson.jobPostcode)) ji.jobPostcode = fromJson.jobPostcode;
                            if (!string.IsNullOrWhiteSpace(fromJson.jobLotAddress)) ji.jobLotAddress = fromJson.jobLotAddress;
                            if (!string.IsNullOrWhiteSpace(fromJson.jobCouncil)) ji.jobCouncil = fromJson.jobCouncil;
                            if (!string.IsNullOrWhiteSpace(fromJson.jobClient)) ji.jobClient = fromJson.jobClient;
                            if (!string.IsNullOrWhiteSpace(fromJson.CustomVarData)) ji.CustomVarData = fromJson.CustomVarData;
                            // Lists replace the current list whole rather than merging, but only
                            // when the file's list has at least one entry.
                            if (fromJson.ProjectShortcuts != null && fromJson.ProjectShortcuts.Count > 0)
                                ji.ProjectShortcuts = fromJson.ProjectShortcuts;
                            if (!string.IsNullOrWhiteSpace(fromJson.WebInfoData)) ji.WebInfoData = fromJson.WebInfoData;

                            if (!string.IsNullOrWhiteSpace(fromJson.F15Scope)) ji.F15Scope = fromJson.F15Scope;
                            if (!string.IsNullOrWhiteSpace(fromJson.F12Scope)) ji.F12Scope = fromJson.F12Scope;
                            if (!string.IsNullOrWhiteSpace(fromJson.F15Standards)) ji.F15Standards = fromJson.F15Standards;
                            if (!string.IsNullOrWhiteSpace(fromJson.F15ReferencedDoc)) ji.F15ReferencedDoc = fromJson.F15ReferencedDoc;

                            // The same whole-list replacement, applied to categories, deliverables
                            // and tasks.
                            if (fromJson.WhoCategories != null && fromJson.WhoCategories.Count > 0)
                                ji.WhoCategories = fromJson.WhoCategories;
                            if (fromJson.Deliverables != null && fromJson.Deliverables.Count > 0)
                                ji.Deliverables = fromJson.Deliverables;
                            if (fromJson.JobTasks != null && fromJson.JobTasks.Count > 0)
                                ji.JobTasks = fromJson.JobTasks;
                        }
                    }

                    // The Deltek viewer saves its project, client and team blocks as
                    // <job>_DeltekInfo.json beside it.
                    string deltekPath = Path.Combine(ji.mainFolderPath, "Little Helper",
                                                     ji.jobNumber + "_DeltekInfo.json");
                    // Unlike the JSON above, these three properties are assigned unconditionally
                    // once the file exists. A missing key yields null through ?. and clears the
                    // property. A parse failure in the first file skips this block, since both
                    // share one try.
                    if (File.Exists(deltekPath))
                    {
                        JObject deltek = JObject.Parse(File.ReadAllText(deltekPath));
                        // ToObject maps the "project" block onto the nested ProjectInfo type using
                        // Json.NET's default property matching.
                        ji.Project = deltek["project"]?.ToObject<jobInfo.ProjectInfo>();
                        ji.Client = deltek["client"]?.ToObject<jobInfo.ClientInfo>();
                        ji.Team = deltek["team"]?.ToObject<jobInfo.TeamInfo>();
                    }
                }
                catch (Exception) { /* the lookup's own values stay */ }
            }
        }




        /// <summary>
        /// Resolves a per-user (or default) relative subfolder path against a project's
        /// resolved main folder. Returns null if mainFolderPath is bad or subPath is
        /// empty/invalid.
        /// </summary>
        private static string ResolveUnderMain(string mainFolderPath, string userRelativeSubPath)
        {
            // A blank main folder or subpath gives null, which leaves the target field blank for
            // the caller's own checks.
            if (string.IsNullOrWhiteSpace(mainFolderPath)) return null;
            if (string.IsNullOrWhiteSpace(userRelativeSubPath)) return null;
            // Example: main \\srv\Jobs\AB123 with subpath "/Corr/" becomes "\Corr\", then "Corr\",
            // then combines to \\srv\Jobs\AB123\Corr\. Stripping leading backslashes turns "\Corr"
            // into a relative path.
            string trimmed = userRelativeSubPath.Trim().Replace('/', '\\').TrimStart('\\');
            // A path still rooted after trimming, such as C:\Other or C:Other, is rejected so it
            // cannot redirect outside the job folder.
            if (Path.IsPathRooted(trimmed)) return null;
            return Path.Combine(mainFolderPath, trimmed);
        }



        /// <summary>
        /// Returns false for blank input, a path that exists as neither file nor folder, or a
        /// failed shell launch. The caller shows its own message; none is raised here.
        /// </summary>
        public static bool OpenFolder(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            // Clean up: strip wrapping quotes (Copy as path adds these) and whitespace.
            path = path.Trim();
            if (path.StartsWith("\"") && path.EndsWith("\""))
                path = path.Substring(1, path.Length - 2);

            // Both checks run: Directory.Exists is false for a file and File.Exists is false for a
            // folder, so at most one is true.
            bool isFile = File.Exists(path);
            bool isDirectory = Directory.Exists(path);

            if (!isFile && !isDirectory)
                return false; // so the caller can show its own "incorrect folder path" message

            if (isFile)
            {
                try
                {
                    // Ask the shell to open the file itself (double-click equivalent) -
                    // so Windows routes each file type to its own configured default app.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = path,
                        UseShellExecute = true,
                        Verb = "open"
                    });

                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            else
            {
                try
                {
                    // For a folder, the shell's "open" verb shows it in the default file browser.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = path,
                        UseShellExecute = true,
                        Verb = "open"
                    });

                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }


        }


        /// <summary>
        /// Renders a single file or folder path as a clickable hyperlink. Uses the
        /// file:/// URI form rather than the plain path because Outlook's own smart autolinker
        /// transparently swaps any plain network/local path for its display text.
        /// An explicit anchor tag is an author directive, not an autolinker guess, so Outlook
        /// leaves it intact.
        /// </summary>
        public static string BuildEmailHyperlink(string label, string path, string style = null)
        {
            // When no label is given, the path doubles as the visible text, and either is
            // HTML-encoded before going into the markup.
            string safeLabel = WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(label) ? path : label);
            // With no path there is nothing to link, so the encoded label is returned as plain
            // text.
            if (string.IsNullOrWhiteSpace(path)) return safeLabel;

            string safePath = path.Trim().Trim('"');
            try
            {
                Uri uri = new Uri(safePath);
                // Non-file URIs such as https links keep the trimmed text as their href.
                string href = uri.IsFile ? uri.AbsoluteUri : safePath;
                string styleAttr = string.IsNullOrEmpty(style) ? "" : $" style=\"{style}\"";
                return $"<a href=\"{href}\"{styleAttr}>{safeLabel}</a>";
            }
            catch
            {
                // An unparsable path degrades to the encoded label with no link, rather than
                // failing the whole email.
                return safeLabel;
            }
        }

        /// <summary>
        /// Branded email shell. showFooter controls whether the grey disclaimer
        /// block renders - pass false for embeds where the parent email already has its own
        /// outer wrapper and its own disclaimer, which would otherwise appear twice.
        /// </summary>
        public static string BuildBrandedEmailShell(
            string title,
            string subtitle,
            string bodyHtml,
            bool showFooter = true,
            bool showBrandLabel = true)
        {
            // Title and subtitle are HTML-encoded here, but bodyHtml is inserted as is. Callers
            // pass markup already built by the row and link builders below.
            string subtitleRow = string.IsNullOrWhiteSpace(subtitle)
                ? ""
                : $@"<div style=""color:#AABBCC;font-size:12px;margin-top:4px;"">{WebUtility.HtmlEncode(subtitle)}</div>";

            string brandLabel = showBrandLabel
                ? @"<div style=""color:#3DA9FC;font-size:11px;font-weight:600;letter-spacing:1px;text-transform:uppercase;margin-bottom:4px;"">Little Helper</div>"
                : "";

            // The footer row is an empty string when showFooter is false, so the table simply
            // closes after the body row.
            string footer = showFooter
                ? $@"<tr>
      <td style=""background-color:#F7F8FA;padding:14px 28px;border-top:1px solid #E3E6EC;border-radius:0 0 8px 8px;"">
        <div style=""color:#8899AA;font-size:11px;"">This email was generated by Little Helper for your review — nothing was sent automatically.</div>
      </td>
    </tr>"
                : "";

            // The table is fixed at 600 wide with max-width and inline styles only, so clients
            // that ignore stylesheets still render the layout.
            return $@"
<div style=""background-color:#F2F4F8;padding:32px 16px;font-family:Segoe UI,Arial,sans-serif;"">
  <table role=""presentation"" width=""600"" cellpadding=""0"" cellspacing=""0"" align=""center"" style=""max-width:600px;width:100%;background-color:#FFFFFF;border:1px solid #E3E6EC;border-radius:8px;"">
    <tr>
      <td style=""background-color:#121620;padding:24px 28px;border-radius:8px 8px 0 0;"">
        {brandLabel}
        <div style=""color:#FFFFFF;font-size:18px;font-weight:600;"">{WebUtility.HtmlEncode(title)}</div>
        {subtitleRow}
      </td>
    </tr>
    <tr>
      <td style=""padding:28px;"">
        {bodyHtml}
      </td>
    </tr>
    {footer}
  </table>
</div>";
        }


        /// <summary>
        /// Label/value row inside the branded shell. valueHtml is already-safe markup
        /// (use BuildEmailHyperlink for paths so links render clickable rather than as plain text).
        /// </summary>
        public static string BuildEmailFieldRow(string label, string valueHtml, bool lastRow = false)
        {
            // The last row has no bottom margin, so no extra gap appears above the end of the body
            // cell.
            string bottomMargin = lastRow ? "0" : "18px";
            return $@"<div style=""margin-bottom:{bottomMargin};"">
  <div style=""color:#8899AA;font-size:11px;font-weight:600;letter-spacing:0.5px;text-transform:uppercase;margin-bottom:4px;"">{WebUtility.HtmlEncode(label)}</div>
  <div style=""color:#1A2030;font-size:14px;line-height:1.5;"">{valueHtml}</div>
</div>";
        }


        /// <summary>
        /// Blue button for a single prominent destination link (e.g. the main project
        /// folder). Outlook desktop ignores CSS height/padding/flex on plain links, so
        /// this uses a table-cell button. Secondary file links use the lighter list
        /// treatment in BuildEmailLinkListRow instead.
        /// </summary>
        public static string BuildEmailButtonLink(string label, string path)
        {
            // Uses the same URI rules as BuildEmailHyperlink: a blank or unparsable path returns
            // the encoded label as plain text with no button.
            string safeLabel = WebUtility.HtmlEncode(label);
            if (string.IsNullOrWhiteSpace(path)) return safeLabel;

            string safePath = path.Trim().Trim('"');
            string href;
            try
            {
                Uri uri = new Uri(safePath);
                href = uri.IsFile ? uri.AbsoluteUri : safePath;
            }
            catch { return safeLabel; }

            return $@"<table role=""presentation"" cellpadding=""0"" cellspacing=""0""><tr>
  <td bgcolor=""#3DA9FC"" style=""border-radius:5px;"">
    <a href=""{href}"" style=""display:inline-block;padding:9px 16px;color:#FFFFFF;font-size:13px;font-weight:600;text-decoration:none;font-family:Segoe UI,Arial,sans-serif;"">📁 {safeLabel}</a>
  </td>
</tr></table>";
        }


        /// <summary>
        /// Secondary-tier link row - thinner, grey-bordered container, small hyperlinked
        /// label. Visually distinct from BuildEmailButtonLink above so the main
        /// folder remains the most prominent element, but still a real hyperlink
        /// (file:/// URI inside the anchor tag).
        /// </summary>
        public static string BuildEmailLinkListRow(string label, string path)
        {
            // Delegates to BuildEmailHyperlink with an inline style, so this row shares its
            // encoding and file-URI fallbacks.
            string linkHtml = BuildEmailHyperlink(label, path, "color:#3DA9FC;text-decoration:none;font-weight:600;font-size:13px;");
            return $@"<div style=""border:1px solid #E3E6EC;border-radius:6px;padding:10px 14px;margin-bottom:8px;"">
  🔗 {linkHtml}
</div>";
        }

        public static void OpenURL(string targetURL)
        {
            // Ensure the URL has a scheme
            if (!targetURL.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !targetURL.StartsWith("https://", StringComparison.OrdinalIgnoreCase))

            {
                targetURL = "https://" + targetURL;
            }

            ProcessStartInfo processStartInfo = new ProcessStartInfo

            {

                FileName = targetURL,

                UseShellExecute = true

            };

            // Shell execution hands the URL to the default browser. Launch failures are not caught
            // here.
            Process.Start(processStartInfo);
        }

        public static void CreateEmail(string[] recipients, string[] CCList, string subject, string body)
        {
            Microsoft.Office.Interop.Outlook.Application oApp = new Microsoft.Office.Interop.Outlook.Application();

            MailItem oMsg = (MailItem)oApp.CreateItem(OlItemType.olMailItem);

            Microsoft.Office.Interop.Outlook.Recipients oRecips = oMsg.Recipients;

            // Addresses are added exactly as given, with no trimming or blank filtering, unlike
            // CreateCustomEmail.
            if (recipients != null)
            {
                foreach (string recipient in recipients)
                {
                    Recipient oRecip = oRecips.Add(recipient);
                    oRecip.Type = (int)OlMailRecipientType.olTo;
                }
            }
            if (CCList != null)
            {
                foreach (string recipientCC in CCList)
                {
                    Recipient oRecip = oRecips.Add(recipientCC);
                    oRecip.Type = (int)OlMailRecipientType.olCC;
                }
            }

            oMsg.Subject = subject;

            oMsg.Display(oMsg);
            // HTMLBody is read after the message window is shown, so content Outlook places in a
            // newly displayed message, such as the default signature, is kept, and the new body is
            // prepended above it.
            oMsg.HTMLBody = body + oMsg.HTMLBody;
            // Display(true) opens the message modally, so this call does not return until the user
            // closes the window.
            oMsg.Display(true);

        }




        /// <summary>
        /// Reads just the QAFolderPath value straight out of a project's Little Helper JSON,
        /// without going through jobInfo.StartUpAsync(). Returns "" if it can't be read.
        /// </summary>
        public static string TryReadProjectQaFolderPath(string mainFolderPath, string jobNumber)
        {
            // Reads one key without building a jobInfo. A blank argument, a missing file, a parse
            // error or a missing key all give "".
            try
            {
                if (string.IsNullOrWhiteSpace(mainFolderPath) || string.IsNullOrWhiteSpace(jobNumber)) return "";
                string jsonPath = Path.Combine(mainFolderPath, "Little Helper", jobNumber + "_JobInfo.json");
                if (!File.Exists(jsonPath)) return "";

                JObject jsonObj = JObject.Parse(File.ReadAllText(jsonPath));
                // The ?. chain turns a missing key into null, which ?? turns into "". A present
                // value is trimmed.
                return (jsonObj["QAFolderPath"])?.ToString()?.Trim() ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Writes the job's data to <main>\Little Helper\<job>_JobInfo.json, the file that
        /// TryReadProjectQaFolderPath and the job lookup (ReadProjectJobInfo) read it back from.
        /// </summary>
        public static void SaveProjectJobInfo(jobInfo ji)
        {
            // Creates the Little Helper subfolder if needed. Exceptions from writing reach the
            // caller, since there is no try here.
            string folder = Path.Combine(ji.mainFolderPath, "Little Helper");
            Directory.CreateDirectory(folder);
            // The whole object is written, overwriting any earlier file. ReadProjectJobInfo copies
            // back only a chosen subset of these fields.
            File.WriteAllText(Path.Combine(folder, ji.jobNumber + "_JobInfo.json"), JsonConvert.SerializeObject(ji, Formatting.Indented));
        }

        // ==================== DEBUG LOGGING ====================
        // Logs each step of CreateCustomEmail_Debug with a timestamp and thread id.
        private static void LogStep(Action<string> log, string step)
        {
            // With a null log delegate every step is silent. Each line reads like "HH:mm:ss.fff |
            // T<managed thread id> | <step>", so the gaps between timestamps show which Outlook
            // call took the time.
            if (log != null)
                log($"{DateTime.Now:HH:mm:ss.fff} | T{System.Threading.Thread.CurrentThread.ManagedThreadId} | {step}");
        }

        /// <summary>
        /// Instrumented version of CreateCustomEmail. Logs each step so it can be seen
        /// exactly where a slowdown happens.
        /// </summary>
        public static void CreateCustomEmail_Debug(string[] recipients, string[] cc, string subject, string body, jobInfo jinfo, Action<string> log)
        {
            // Mirrors CreateCustomEmail step by step for timing, but has no try/catch, no
            // attachments and no COM release. It also prepends the body to the existing HTMLBody
            // instead of replacing it.
            Microsoft.Office.Interop.Outlook.MailItem mailItem = null;

            LogStep(log, "New Outlook.Application()");
            var app = new Microsoft.Office.Interop.Outlook.Application();

            LogStep(log, "CreateItem(MailItem)");
            mailItem = app.CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem)
                       as Microsoft.Office.Interop.Outlook.MailItem;

            LogStep(log, "mail.Recipients");
            Microsoft.Office.Interop.Outlook.Recipients mailRecipients = mailItem.Recipients;

            LogStep(log, "Add recipients (TO)");
            if (recipients != null)
            {
                // Blank entries are skipped before Add and the rest are trimmed, so stray
                // separators in an address list do not create empty recipients.
                foreach (string recipient in recipients.Where(x => !string.IsNullOrWhiteSpace(x)))
                {
                    var r = mailRecipients.Add(recipient.Trim());
                    r.Type = (int)Microsoft.Office.Interop.Outlook.OlMailRecipientType.olTo;
                }
            }

            LogStep(log, "Add recipients (CC)");
            if (cc != null)
            {
                foreach (string recipientCC in cc.Where(x => !string.IsNullOrWhiteSpace(x)))
                {
                    var r = mailRecipients.Add(recipientCC.Trim());
                    r.Type = (int)Microsoft.Office.Interop.Outlook.OlMailRecipientType.olCC;
                }
            }

            LogStep(log, "Build placeholders");
            // Placeholders are built once from the job and reused for both subject and body.
            var placeholders = EmailTemplateHelper.BuildJobPlaceholders(jinfo);

            LogStep(log, "Apply placeholders (subject/body)");
            subject = EmailTemplateHelper.ApplyPlaceholders(subject ?? "", placeholders);
            body    = EmailTemplateHelper.ApplyPlaceholders(body    ?? "", placeholders);

            LogStep(log, "Set Subject");
            mailItem.Subject = subject;

            LogStep(log, "Set HTMLBody");
            mailItem.HTMLBody = body + mailItem.HTMLBody;

            LogStep(log, "Display(false)");
            // Display(false) is non-modal, so the method returns while the message is still open.
            mailItem.Display(false);

            LogStep(log, "DONE");
        }

        /// <summary>
        /// Builds and shows a non-modal message: recipients first, then attachments, then job
        /// placeholders applied to subject and body. Every COM object it obtains is released in
        /// finally, on both success and error.
        /// </summary>
        public static void CreateCustomEmail(string[] recipients, string[] CCList, string subject, string body, jobInfo jinfo, string[] attachments = null)
        {
            Microsoft.Office.Interop.Outlook.Application oOutlook = null;
            Microsoft.Office.Interop.Outlook.MailItem mailItem = null;
            Microsoft.Office.Interop.Outlook.Recipients mailRecipients = null;
            Microsoft.Office.Interop.Outlook.Attachments mailAttachments = null;

            try
            {
                // Create Outlook application instance
                oOutlook = new Microsoft.Office.Interop.Outlook.Application();

                // Create mail item
                mailItem = oOutlook.CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem) as Microsoft.Office.Interop.Outlook.MailItem;

                // Get recipients collection
                mailRecipients = mailItem.Recipients;

                // Add recipients with proper type specification
                if (recipients != null)
                {
                    foreach (string recipient in recipients)
                    {
                        // ?. lets null entries through as null, and the blank check then skips
                        // them along with whitespace-only ones.
                        var trimmedRecipient = recipient?.Trim();
                        if (!string.IsNullOrWhiteSpace(trimmedRecipient))
                        {
                            Microsoft.Office.Interop.Outlook.Recipient recipientObj = null;
                            try
                            {
                                recipientObj = mailRecipients.Add(trimmedRecipient);
                                recipientObj.Type = (int)Microsoft.Office.Interop.Outlook.OlMailRecipientType.olTo;
                            }
                            finally
                            {
                                // Each Recipient wrapper is released as soon as its type is set,
                                // so none are held for the rest of the method.
                                if (recipientObj != null)
                                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(recipientObj);
                            }
                        }
                    }
                }

                // Add CC recipients with proper type specification
                if (CCList != null)
                {
                    foreach (string recipientCC in CCList)
                    {
                        var trimmedRecipientCC = recipientCC?.Trim();
                        if (!string.IsNullOrWhiteSpace(trimmedRecipientCC))
                        {
                            Microsoft.Office.Interop.Outlook.Recipient recipientObj = null;
                            try
                            {
                                recipientObj = mailRecipients.Add(trimmedRecipientCC);
                                recipientObj.Type = (int)Microsoft.Office.Interop.Outlook.OlMailRecipientType.olCC;
                            }
                            finally
                            {
                                if (recipientObj != null)
                                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(recipientObj);
                            }
                        }
                    }
                }

                // Add attachments if provided
                if (attachments != null && attachments.Length > 0)
                {
                    // The Attachments collection is fetched only when there is something to
                    // attach, and is released in finally.
                    mailAttachments = mailItem.Attachments;
                    foreach (string attachmentPath in attachments)
                    {
                        // Blank or nonexistent paths are skipped silently, so one missing file
                        // does not stop the others from attaching.
                        if (!string.IsNullOrWhiteSpace(attachmentPath) && File.Exists(attachmentPath))
                        {
                            mailAttachments.Add(attachmentPath, Type.Missing, Type.Missing, Type.Missing);
                        }
                    }
                }

                // Apply job placeholders to the subject and body.
                var placeholders = EmailTemplateHelper.BuildJobPlaceholders(jinfo);
                // Null subject or body becomes "" before substitution.
                subject = EmailTemplateHelper.ApplyPlaceholders(subject ?? "", placeholders);
                body    = EmailTemplateHelper.ApplyPlaceholders(body    ?? "", placeholders);

                mailItem.Subject = subject;
                // Unlike CreateEmail and CreateInspectionEmail, the body replaces HTMLBody instead
                // of being prepended to it.
                mailItem.HTMLBody = body;
                mailItem.Display(false);
            }
            catch (System.Runtime.InteropServices.COMException comEx)
            {
                // Handle COM-specific errors with diagnostic information
                if (comEx.HResult == -2147023170) // The remote procedure call failed
                {
                    MessageBox.Show("Outlook is not responding properly.\n\n" +
                        "Please ensure Outlook is fully closed and try again.\n\n" +
                        "If the problem persists, try:\n" +
                        "1. Close all Outlook windows\n" +
                        "2. End Outlook processes in Task Manager\n" +
                        "3. Restart the application",
                        "Outlook Communication Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    // Any other COM failure shows Outlook's own message.
                    MessageBox.Show($"Outlook Error: {comEx.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Release COM objects in proper order
                if (mailAttachments != null)
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(mailAttachments);
                // Released children first (attachments, recipients), then the mail item, then the
                // Application wrapper, so no wrapper is released while a child obtained from it is
                // still held here.
                if (mailRecipients != null)
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(mailRecipients);
                if (mailItem != null)
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(mailItem);
                if (oOutlook != null)
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(oOutlook);

                // Clear references
                mailAttachments = null;
                mailRecipients = null;
                mailItem = null;
                oOutlook = null;

                // Force the released COM wrappers to be collected
                GC.Collect();
                // Collect, wait, collect: the first pass finds unreachable wrappers, the wait runs
                // their finalizers, and the second pass reclaims what those finalizers freed.
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }

        /// <summary>
        /// Shows a message with recipients and attachments, prepends the body to whatever the
        /// displayed message already holds, and then waits modally.
        /// </summary>
        public static void CreateInspectionEmail(string[] recipients, string[] CCList, string subject, string body, string[] attachments)
        {
            Microsoft.Office.Interop.Outlook.Application oOutlook = new Microsoft.Office.Interop.Outlook.Application();

            MailItem mailItem = oOutlook.CreateItem(OlItemType.olMailItem) as MailItem;

            Microsoft.Office.Interop.Outlook.Recipients mailRecipients = mailItem.Recipients;

            if (recipients != null)
            {
                foreach (string recipient in recipients)
                {
                    // Only null and "" are skipped. Whitespace-only addresses and untrimmed text
                    // are passed to Outlook as given.
                    if (recipient != null && recipient != "")
                    {
                        Recipient recipientObj = mailRecipients.Add(recipient);
                        recipientObj.Type = (int)OlMailRecipientType.olTo;
                    }
                }
            }
            if (CCList != null)
            {
                foreach (string recipientCC in CCList)
                {
                    if (recipientCC != null && recipientCC != "")
                    {
                        Recipient recipientObj = mailRecipients.Add(recipientCC);
                        recipientObj.Type = (int)OlMailRecipientType.olCC;
                    }
                }
            }
            foreach (string attachment in attachments)
            {
                // Null paths are skipped, but existence is not checked here, unlike
                // CreateCustomEmail.
                if (attachment != null)
                    mailItem.Attachments.Add(attachment, Type.Missing, Type.Missing, Type.Missing);
            }


            mailItem.Subject = subject;
            mailItem.Display(mailItem);
            // As in CreateEmail, HTMLBody is read after the window is shown, so the new body lands
            // above what Outlook already placed there.
            mailItem.HTMLBody = body + mailItem.HTMLBody;

            mailItem.Display(true);
            // Save runs only after the modal Display(true) returns, that is, after the user closes
            // the message window.
            mailItem.Save();
        }


        //Checks if a file is locked for write access
        //Done on combining file sets to ensure a file is unlocked before deleting
        private static bool IsFileLocked(string filePath)
        {
            try
            {
                // An exclusive read-write open succeeds only when no other handle is open on the
                // file, and the using block closes it at once.
                using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                // Any IOException counts as locked, including FileNotFoundException, so callers
                // check File.Exists first, as the combine methods do.
                return true;
            }
        }


        //Gets the current structural drawing for housing and jobs departments
        public static string GetCurrentStructuralDrawings(jobInfo jobInfo)
        {
            // HOUSING looks for one *_DRAWINGS* file in the current drawings folder. JOBS merges
            // every top-level PDF in the structural folder into TempStructural.pdf in the temp
            // folder. Any other departmentReference returns null, and the comparison is
            // case-sensitive.
            string temporaryFile = null;
            if (jobInfo.departmentReference == "HOUSING")
            {
                string pattern = "_DRAWINGS";
                var dirs = new DirectoryInfo(jobInfo.currentDrawingsFolderPath);
                var files = dirs.GetFiles("*" + pattern + "*.*");
                // Exactly one match is returned as is. Several matches trigger a warning and a
                // manual pick, and none gives null.
                if (files.Length == 1)
                {
                    temporaryFile = files[0].FullName;
                }
                else if (files.Length > 1)
                {
                    MessageBox.Show("More than one drawing file found");
                    temporaryFile = ChooseSinglePDFFromJobFolder(jobInfo);
                }
                else
                {
                    temporaryFile = null;
                }
            }
            else if (jobInfo.departmentReference == "JOBS")
            {

                if (!string.IsNullOrEmpty(jobInfo.currentDrawingsFolderPathStructural))
                {
                    // Only the top level is searched. Pages are merged in the order GetFiles
                    // returns the files.
                    string[] files = Directory.GetFiles(jobInfo.currentDrawingsFolderPathStructural, "*.pdf", SearchOption.TopDirectoryOnly);

                    PdfDocument docOut = new PdfDocument();
                    foreach (var pdfName in files)
                    {
                        // Import mode is what lets PdfSharp copy pages from this document into
                        // docOut.
                        PdfDocument pdf = PdfSharp.Pdf.IO.PdfReader.Open(pdfName, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                        int count = pdf.PageCount;
                        for (int idx = 0; idx < count; idx++)
                        {
                            PdfSharp.Pdf.PdfPage page = pdf.Pages[idx];
                            docOut.AddPage(page);
                        }
                    }
                    // GetTempPath ends with a separator, so plain concatenation forms a valid
                    // path. The same name is overwritten on every call.
                    temporaryFile = Path.GetTempPath() + $@"TempStructural.pdf";
                    docOut.Save(temporaryFile);
                }
            }
            return temporaryFile;
        }



        //Gets the current civil drawing for housing and jobs departments
        public static string GetCurrentCivilDrawings(jobInfo jobInfo)
        {
            string temporaryFile = null;

            // Civil drawings have no department check. A blank civil folder returns null without
            // touching the disk.
            if (!string.IsNullOrEmpty(jobInfo.currentDrawingsFolderPathCivil))
            {
                string[] files = Directory.GetFiles(jobInfo.currentDrawingsFolderPathCivil, "*.pdf", SearchOption.TopDirectoryOnly);

                PdfDocument docOut = new PdfDocument();
                foreach (var pdfName in files)
                {
                    PdfDocument pdf = PdfSharp.Pdf.IO.PdfReader.Open(pdfName, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                    int count = pdf.PageCount;
                    for (int idx = 0; idx < count; idx++)
                    {
                        PdfSharp.Pdf.PdfPage page = pdf.Pages[idx];
                        docOut.AddPage(page);
                    }
                }
                // A fixed name, so each call overwrites the previous merged civil set.
                temporaryFile = Path.GetTempPath() + $@"TempCivil.pdf";
                docOut.Save(temporaryFile);
            }
            return temporaryFile;
        }

        //Lets you choose a single pdf file from the job folder directory
        public static string ChooseSinglePDFFromJobFolder(jobInfo currentJobInfo)
        {
            // Opens at the job's main folder and allows a single selection.
            string temporaryFile = null;

            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();

            openFileDialog.InitialDirectory = currentJobInfo.mainFolderPath;

            openFileDialog.Multiselect = false;
            openFileDialog.Filter = "Pdf Files (*.pdf)|*.pdf|All files (*.*)|*.*";
            openFileDialog.ShowDialog();
            // The dialog result is not checked. A cancelled dialog leaves FileNames empty, which
            // yields null.
            if (openFileDialog.FileNames.Length > 0)
            {

                temporaryFile = openFileDialog.FileNames[0];
            }
            else
            { temporaryFile = null; }


            return temporaryFile;
        }

        //Lightens a pdf (looks grayish now)
        //Works for multiselecte files
        public static string LightenPDF()
        {
            // Merges the selected PDFs, lays a translucent white rectangle over every page, and
            // saves the result as TempLightened.pdf in the temp folder. Cancelling returns null.
            string temporaryFile = null;

            //Pdf actual looks grayish when lightened
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.Multiselect = true;
            openFileDialog.Filter = "Pdf Files (*.pdf)|*.pdf|All files (*.*)|*.*";
            openFileDialog.ShowDialog();
            if (openFileDialog.FileNames.Length > 0)
            {
                string[] pdfNames = openFileDialog.FileNames;
                PdfDocument docOut = new PdfDocument();
                foreach (var pdfName in pdfNames)
                {
                    PdfDocument pdf = PdfSharp.Pdf.IO.PdfReader.Open(pdfName, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                    int count = pdf.PageCount;
                    for (int idx = 0; idx < count; idx++)
                    {
                        PdfSharp.Pdf.PdfPage page = pdf.Pages[idx];
                        docOut.AddPage(page);
                    }
                }
                temporaryFile = Path.GetTempPath() + $@"TempLightened.pdf";

                // Runs over the merged document, so every page of every selected file gets the
                // overlay.
                for (int i = 0; i < docOut.PageCount; i++)
                {

                    // XGraphics from a PdfPage draws on top of the existing page content by
                    // default, which is how the white layer washes out the drawing beneath.
                    PdfSharp.Drawing.XGraphics gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(docOut.Pages[i]);
                    // Opacity 0.7 gives alpha Math.Round(255 * 0.7) = Math.Round(178.5) = 178,
                    // because .NET rounds halves to even. The 1 is ignored by DrawRectangle.
                    DrawRectangle(gfx, 1, 0.7f);
                }

                docOut.Save(temporaryFile);

            }
            else
            {

                temporaryFile = null;
            }
            return temporaryFile;
        }

        //Combines a pdf stack of files together
        public static string CombinePDFSetFiles(string[] fileList)
        {
            // An empty list returns null without a dialog. Any failure while opening, merging or
            // saving shows one message and returns null.
            string temporaryFile = null;
            if (fileList.Length < 1) { return temporaryFile; }
            try
            {
                PdfDocument docOut = new PdfDocument();
                foreach (var pdfName in fileList)
                {
                    PdfDocument pdf = PdfSharp.Pdf.IO.PdfReader.Open(pdfName, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                    int count = pdf.PageCount;
                    for (int idx = 0; idx < count; idx++)
                    {
                        PdfSharp.Pdf.PdfPage page = pdf.Pages[idx];
                        docOut.AddPage(page);
                    }
                }
                temporaryFile = Path.GetTempPath() + $@"TempCombined.pdf";

                // TempCombined.pdf is reused, and overwritten, when it is absent or unlocked. If
                // it is locked, _1, _2 and so on are tried until one is absent or unlocked. For
                // example, with TempCombined.pdf open in a viewer and no _1 file, the result is
                // TempCombined_1.pdf.
                if (File.Exists(temporaryFile) && IsFileLocked(temporaryFile))
                {

                    int i = 1;
                    while (File.Exists(temporaryFile) && IsFileLocked(temporaryFile))
                    {
                        temporaryFile = Path.GetTempPath() + $@"TempCombined" + $@"_{i}.pdf";
                        i++;

                    }
                }

                docOut.Save(temporaryFile);
            }
            catch
            {
                MessageBox.Show("PDF file not compatible");
                temporaryFile = null;

            }



            return temporaryFile;
        }

        //Combines pdf files together (multiselect)
        public static string CombinePDF()
        {
            // Two or more selections are merged. A single selection is returned as is, without
            // copying, and a cancel returns null.
            string temporaryFile = null;
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.Multiselect = true;
            openFileDialog.Filter = "Pdf Files (*.pdf)|*.pdf|All files (*.*)|*.*";
            openFileDialog.ShowDialog();
            if (openFileDialog.FileNames.Length > 1)
            {
                try
                {
                    string[] pdfNames = openFileDialog.FileNames;
                    PdfDocument docOut = new PdfDocument();
                    foreach (var pdfName in pdfNames)
                    {
                        PdfDocument pdf = PdfSharp.Pdf.IO.PdfReader.Open(pdfName, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                        int count = pdf.PageCount;
                        for (int idx = 0; idx < count; idx++)
                        {
                            PdfSharp.Pdf.PdfPage page = pdf.Pages[idx];
                            docOut.AddPage(page);
                        }
                    }
                    temporaryFile = Path.GetTempPath() + $@"TempCombined.pdf";


                    // Same lock-avoiding name search as CombinePDFSetFiles.
                    if (File.Exists(temporaryFile) && IsFileLocked(temporaryFile))
                    {

                        int i = 1;
                        while (File.Exists(temporaryFile) && IsFileLocked(temporaryFile))
                        {
                            temporaryFile = Path.GetTempPath() + $@"TempCombined" + $@"_{i}.pdf";
                            i++;

                        }
                    }

                    docOut.Save(temporaryFile);
                }
                catch
                {
                    MessageBox.Show("PDF file not compatible");
                    temporaryFile = null;

                }
            }
            else if (openFileDialog.FileNames.Length == 1)
            {
                // A single file needs no merge, so the original path is returned and that file is
                // what the caller will use.
                temporaryFile = openFileDialog.FileNames[0];
            }
            else
            {
                temporaryFile = null;
            }

            return temporaryFile;
        }

        /// <summary>
        /// Gets a unique temporary file path to avoid conflicts between multiple tabs
        /// </summary>
        private static string GetUniqueTempPdfPath(string baseName = "TempCombined")
        {
            // Returns the first of baseName.pdf, baseName_1.pdf, baseName_2.pdf and so on that
            // does not exist. For example, with TempCombined.pdf and TempCombined_1.pdf present it
            // returns TempCombined_2.pdf. The file is not created, so the name is free only at the
            // moment of the check.
            string tempPath = Path.GetTempPath();
            string filePath = Path.Combine(tempPath, $"{baseName}.pdf");
            int counter = 1;

            while (File.Exists(filePath))
            {
                filePath = Path.Combine(tempPath, $"{baseName}_{counter}.pdf");
                counter++;
            }
            return filePath;
        }

        //Combines pdf files together, also opens dialog at job directory for housing
        public static string CombinePDFWithStartAtFolder(jobInfo currentJobInfo)
        {
            string temporaryFile = null;

            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            // The job folder is the starting directory only when department is exactly "HOUSING",
            // case-sensitive. Otherwise the dialog picks its own default.
            if (currentJobInfo.department == "HOUSING")
                openFileDialog.InitialDirectory = currentJobInfo.mainFolderPath;

            openFileDialog.Multiselect = true;
            openFileDialog.Filter = "Pdf Files (*.pdf)|*.pdf|All files (*.*)|*.*";
            openFileDialog.ShowDialog();
            if (openFileDialog.FileNames.Length > 1)
            {
                try
                {
                    string[] pdfNames = openFileDialog.FileNames;
                    PdfDocument docOut = new PdfDocument();
                    foreach (var pdfName in pdfNames)
                    {
                        PdfDocument pdf = PdfSharp.Pdf.IO.PdfReader.Open(pdfName, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                        int count = pdf.PageCount;
                        for (int idx = 0; idx < count; idx++)
                        {
                            PdfSharp.Pdf.PdfPage page = pdf.Pages[idx];
                            docOut.AddPage(page);
                        }
                    }
                    // Same lock-avoiding name search and overwrite rule as the other combine
                    // methods.
                    temporaryFile = Path.GetTempPath() + $@"TempCombined.pdf";


                    if (File.Exists(temporaryFile) && IsFileLocked(temporaryFile))
                    {
                        int i = 1;
                        while (File.Exists(temporaryFile) && IsFileLocked(temporaryFile))
                        {
                            temporaryFile = Path.GetTempPath() + $@"TempCombined" + $@"_{i}.pdf";
                            i++;
                        }
                    }

                    docOut.Save(temporaryFile);
                }
                catch
                {
                    MessageBox.Show("PDF file not compatible");
                    temporaryFile = null;

                }
            }
            else if (openFileDialog.FileNames.Length == 1)
            {
                // One selection is returned unmerged, as in CombinePDF.
                temporaryFile = openFileDialog.FileNames[0];
            }
            else
            {
                temporaryFile = null;
            }

            return temporaryFile;
        }

        //Draws a translucent white box over the whole page, with a navy border
        //Number is unused now
        public static void DrawRectangle(XGraphics gfx, int number, float opacityAmount)
        {

            XPen pen = new XPen(XColors.Navy, Math.PI);

            //Setting the opacity
            XSolidBrush brush = new XSolidBrush(XColor.FromArgb((int)Math.Round(255 * opacityAmount), 255, 255, 255));
            // The rectangle starts at the page origin and spans the full page size, so the fill
            // covers the whole page and the navy border runs along its edges.
            gfx.DrawRectangle(pen, brush, 0, 0, gfx.PageSize.Width, gfx.PageSize.Height);


        }

        //Produces the file location of where the user information is stored for settings persistance
        public static void CreateUserInfoText()
        {
            //First we want to know if the folder exists and the file exists
            if (!Directory.Exists(App.UserInfoFolderLocation))
            {
                //create the folder first
                Directory.CreateDirectory(App.UserInfoFolderLocation);

            }

            App.userInfoText = App.UserInfoFolderLocation + @"\UserInfo.txt";
            //Check if the file exists
            if (!File.Exists(App.userInfoText))
            {
                //Then create the file with some text
                using (StreamWriter sw = File.CreateText(App.userInfoText))
                {

                    sw.WriteLine("Enviroment@enviroment@Normal");
                    sw.WriteLine("ServerString@serverstring@fileserver.example");


                }
            }

            // The path is set even when the file already exists, so the appearance getters and
            // setters can use it.
            App.userAppearanceText = App.UserInfoFolderLocation + @"\Appearance.txt";

            //Check if the file exists
            if (!File.Exists(App.userAppearanceText))
            {
                //Then create the file with some text
                using (StreamWriter sw = File.CreateText(App.userAppearanceText))
                {

                    sw.WriteLine("BackgroundColour@BackgroundColour@#222222");
                    sw.WriteLine("ForegroundColour@ForegroundColour@#FFFFFF");


                }
            }

        }

        private static String HexConverter(System.Drawing.Color c)
        {
            // Alpha is dropped. For example, Color R=255 G=128 B=0 becomes "#FF8000".
            return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        }


        //Is used to set the String for the background colours
        public static void SetBackgroundColour(string appearanceInfoText, string backgroundString)
        {
            if (File.Exists(appearanceInfoText))
            {
                var lines = File.ReadAllLines(appearanceInfoText);
                lines[0] = $@"BackgroundColour@BackgroundColour@{backgroundString}";
                File.WriteAllLines(appearanceInfoText, lines);
            }

        }

        //Is used to set the String for the foreground colour
        public static void SetForegroundColour(string appearanceInfoText, string foregroundString)
        {
            if (File.Exists(appearanceInfoText))
            {
                var lines = File.ReadAllLines(appearanceInfoText);
                lines[1] = $@"ForegroundColour@ForegroundColour@{foregroundString}";
                File.WriteAllLines(appearanceInfoText, lines);
            }

        }

        //Sets the colours based on the string found
        public static Tuple<String, String> GetAppearanceColours(string infoTextFile)
        {

            //Colour variables
            string backgroundColourString = "#222222";
            // The defaults match the values CreateUserInfoText writes, so a missing file looks the
            // same as a freshly created one.
            string foregroundColourString = "#FFFFFF";

            if (File.Exists(infoTextFile))
            {

                foreach (var line in File.ReadLines(infoTextFile))
                {

                    // Each line needs at least three '@' parts, since words[1] and words[2] are
                    // indexed directly.
                    string[] words = line.Split('@');



                    // Keys are matched case-sensitively on the middle part. If a key appears
                    // twice, the later line wins.
                    if (words[1] == "BackgroundColour")
                    {

                        backgroundColourString = words[2];
                    }
                    if (words[1] == "ForegroundColour")
                    {

                        foregroundColourString = words[2];
                    }

                }

            }

            return Tuple.Create(backgroundColourString, foregroundColourString);
        }



        public static void SetEnviroment(string infoTextFile, string environmentString)
        {
            if (File.Exists(infoTextFile))
            {
                var lines = File.ReadAllLines(infoTextFile);
                // The file is updated only when it exists, but the preference below is set and
                // saved either way.
                lines[0] = $@"Enviroment@enviroment@{environmentString}";
                File.WriteAllLines(infoTextFile, lines);
            }
            // The start window is chosen from the preferences, so the choice is kept there too.
            App._UserPreferences.startEnviroment = environmentString;
            // The lowercase "enviroment" key written above is the one GetEnviroment matches.
            App._SaveAndLoadHandler.SaveUserPreferences();
        }

        public static void SetServerString(string infoTextFile, string serverStringString)
        {
            if (File.Exists(infoTextFile))
            {
                var lines = File.ReadAllLines(infoTextFile);
                if (lines.Length == 1)
                {
                    lines = new[] { lines[0], $"ServerString@serverstring@{serverStringString}" };
                }
                else if (lines.Length == 2)
                {

                    lines[1] = $@"ServerString@serverstring@{serverStringString}";
                }


                File.WriteAllLines(infoTextFile, lines);
            }

        }


        //Simple way to get the current environment string from the infoTextFile
        public static string GetEnviroment(string infoTextFile)
        {
            // Returns null when the file or the "enviroment" key is missing. If the key appears
            // twice, the last line wins.
            string environmentString = null;
            if (File.Exists(infoTextFile))
            {

                foreach (var line in File.ReadLines(infoTextFile))
                {

                    string[] words = line.Split('@');//Second word of each line is the relavent key

                    if (words[1] == "enviroment") { environmentString = words[2]; }
                }

            }

            return environmentString;
        }


        public static string GetServerString(string infoTextFile)
        {
            // This default is returned when the file or the "serverstring" key is missing.
            string serverStringString = "fileserver.example";


            if (File.Exists(infoTextFile))
            {

                foreach (var line in File.ReadLines(infoTextFile))
                {

                    string[] words = line.Split('@');//Second word of each line is the relavent key

                    if (words[1] == "serverstring") { serverStringString = words[2]; }
                }

            }

            return serverStringString;
        }

        public static void CheckUpdate()
        {
        }



        /// <summary>
        /// Opens a Windows 10/11 folder-picker dialog (modern File Explorer UI).
        /// Much smoother and more theme-consistent than the classic FolderBrowserDialog.
        /// </summary>
        /// <param name="title">Optional title shown above the folder tree.</param>
        /// <param name="initialPath">Optional path the dialog should open to by default.</param>
        /// <param name="owner">Optional WPF window to parent the dialog to (keeps it centered and modal).</param>
        /// <returns>The chosen folder path, or null if the user cancelled.</returns>
        public static string BrowseForFolder(string title, string initialPath, Window owner = null)
        {
            var dialog = new VistaFolderBrowserDialog
            {
                Description = title,
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true
            };

            // The initial folder is used only if it exists, and it is normalised to end with
            // exactly one separator. For example, C:\Jobs\\ becomes C:\Jobs\.
            if (!string.IsNullOrWhiteSpace(initialPath) && System.IO.Directory.Exists(initialPath))
                dialog.SelectedPath = initialPath.TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;

            // A null owner shows an unowned dialog. Cancel or close returns null.
            bool? result = dialog.ShowDialog(owner);
            return result == true ? dialog.SelectedPath : null;
        }




        public static void CheckServerString()
        {
            //Checks the file server is reachable before storing it as the server string
            if (System.IO.Directory.Exists(@"\\fileserver.example\DATA"))

            {

                App.serverString = "fileserver.example";

            }

            else

            {
                MessageBox.Show("No server detected");

                return;

            }


            // Persists the confirmed server into the UserInfo file through App.userInfoText, which
            // CreateUserInfoText set.
            SetServerString(App.userInfoText, App.serverString);
        }





        //Creates exchange service object for calendar use
        public static ExchangeService GetExchangeService()
        {
            // A new ExchangeService is built on every call. Each calendar helper below calls this
            // again, so nothing is cached between lookups.
            ExchangeService service = new ExchangeService(ExchangeVersion.Exchange2013);



            service.Credentials = new WebCredentials(@"DOMAIN\USERNAME_PLACEHOLDER", "PASSWORD_PLACEHOLDER");

            service.Url = new Uri("https://mail.company.example/EWS/Exchange.asmx");
            return service;

        }

        //Adds an appointment to the calendar
        public static void AddAppointmentToCalendar(Appointment appointment, string publicFolderName)
        {



            try
            {

                FolderId publicFolderId = new FolderId(WellKnownFolderName.PublicFoldersRoot);
                // Searches up to four folder levels under the public root, with up to 100 children
                // per FindFolders call. A top-level folder matches by name alone. Deeper levels
                // also require the runtime type to be CalendarFolder, and at levels three and four
                // the parent's name must match too.
                FindFoldersResults publicFolders = Folder.Bind(GetExchangeService(), publicFolderId).FindFolders(new FolderView(100) { Traversal = FolderTraversal.Shallow });

                Folder inspectionDiaryFolder = null;
                foreach (Folder publicFolder in publicFolders)
                {

                    if (publicFolder.DisplayName == publicFolderName)
                    {
                        inspectionDiaryFolder = publicFolder; break;
                    }
                    else
                    {
                        foreach (Folder subFolder in publicFolder.FindFolders(new FolderView(100) { Traversal = FolderTraversal.Shallow }))
                        {


                            // The calendar check compares the runtime type's full name as a
                            // string.
                            if (subFolder.DisplayName == publicFolderName && subFolder.GetType().ToString() == "Microsoft.Exchange.WebServices.Data.CalendarFolder")
                            {
                                MessageBox.Show("Booking made in " + subFolder.DisplayName + ".");
                                inspectionDiaryFolder = subFolder; break;
                            }

                            //Find the rest of the subfolders
                            FindFoldersResults foldersLevel3 = subFolder.FindFolders(new FolderView(100) { Traversal = FolderTraversal.Shallow });
                            foreach (Folder subFolder2 in foldersLevel3)
                            {


                                if (subFolder2.DisplayName == publicFolderName && subFolder2.GetType().ToString() == "Microsoft.Exchange.WebServices.Data.CalendarFolder" && subFolder.DisplayName == publicFolderName)
                                {
                                    MessageBox.Show("Booking made in " + subFolder2.DisplayName + ".");
                                    inspectionDiaryFolder = subFolder2; break;
                                }


                                FindFoldersResults foldersLevel4 = subFolder2.FindFolders(new FolderView(100) { Traversal = FolderTraversal.Shallow });
                                foreach (Folder subFolder3 in foldersLevel4)
                                {


                                    if (subFolder3.DisplayName == publicFolderName && subFolder3.GetType().ToString() == "Microsoft.Exchange.WebServices.Data.CalendarFolder" && subFolder2.DisplayName == publicFolderName)
                                    {
                                        MessageBox.Show("Booking made in " + subFolder3.DisplayName + ".");
                                        inspectionDiaryFolder = subFolder3; break;
                                    }
                                }




                            }

                        }




                    }
                }
                // Save the appointment
                if (inspectionDiaryFolder != null)
                {
                    // SendToNone saves the appointment without sending invitations. If no folder
                    // matched, nothing is saved and no message is shown.
                    appointment.Save(inspectionDiaryFolder.Id, SendInvitationsMode.SendToNone);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        //May be defunct
        public static void GetOutlookCalenderItem()
        {

            try
            {
                ExchangeService service = new ExchangeService(ExchangeVersion.Exchange2013);
                // Uses the signed-in Windows account's credentials, unlike GetExchangeService.
                service.UseDefaultCredentials = true;
                service.Url = new Uri("https://mail.company.example/EWS/Exchange.asmx");
                string publicFolderName = "InspectionDiary";
                Appointment appointment = new Appointment(service);
                appointment.Subject = "Test Important Meeting";
                appointment.Start = DateTime.Now.AddHours(1);
                appointment.End = appointment.Start.AddHours(2);
                appointment.Location = "Conference Room";
                appointment.Body = "Please attend this important meeting.";

                appointment.RequiredAttendees.Add("email@example.com");
                FolderId publicFolderId = new FolderId(WellKnownFolderName.PublicFoldersRoot);
                FindFoldersResults publicFolders = Folder.Bind(service, publicFolderId).FindFolders(new FolderView(100) { Traversal = FolderTraversal.Shallow });

                Folder inspectionDiaryFolder = null;
                foreach (Folder publicFolder in publicFolders)
                {

                    if (publicFolder.DisplayName == publicFolderName)
                    {
                        inspectionDiaryFolder = publicFolder; break;
                    }
                    else
                    {
                        foreach (Folder subFolder in publicFolder.FindFolders(new FolderView(100) { Traversal = FolderTraversal.Shallow }))
                        {

                            if (subFolder.DisplayName == publicFolderName)
                            {
                                inspectionDiaryFolder = subFolder; break;
                            }

                        }




                    }
                }

                // Save the appointment
                if (inspectionDiaryFolder != null)
                {
                    appointment.Save(inspectionDiaryFolder.Id, SendInvitationsMode.SendToNone);

                    FindAppointmentsInFolder(service, inspectionDiaryFolder.Id);
                }

            }
            catch (Exception)
            {
            }
        }

        private static void GetPublicFolders(Folder folder, string folderPath)
        {
            string currentPath = folderPath == "" ? folder.DisplayName : folderPath + "\\" + folder.DisplayName;

            foreach (Folder subFolder in folder.FindFolders(new FolderView(100)))
            {
                GetPublicFolders(subFolder, currentPath);
            }

        }
        //Gets the Calendar ID folder from the public folder name
        public static FolderId GetFolderIDOfPublicFolder(string publicFolderName)
        {

            // Searches the top level and one level below, matching by display name only, with no
            // folder-type check. A name that is not found gives null, and so does an error, after
            // the full exception text is shown.
            FolderId calendarFolderId = null;
            try
            {
                FolderId publicFolderId = new FolderId(WellKnownFolderName.PublicFoldersRoot);
                Folder publicFolder = Folder.Bind(GetExchangeService(), publicFolderId);
                FindFoldersResults subfolders = publicFolder.FindFolders(new FolderView(100) { Traversal = FolderTraversal.Shallow });
                foreach (Folder folder in subfolders)
                {

                    if (folder.DisplayName == publicFolderName)
                    {

                        calendarFolderId = folder.Id;
                        break;
                    }
                    else
                    {
                        FindFoldersResults subfolders2 = folder.FindFolders(new FolderView(100) { Traversal = FolderTraversal.Shallow });
                        foreach (Folder folder2 in subfolders2)
                        {

                            if (folder2.DisplayName == publicFolderName)
                            {
                                calendarFolderId = folder2.Id;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                calendarFolderId = null;
                MessageBox.Show(ex.ToString());
            }


            return calendarFolderId;
        }



        public static (string, string) CheckUpcommingAppointmentsAndGrabContactDetailsOfJobNumber(string jobNumber, int NumberOfDays, string publicFolderName)
        {
            string jobSpokeWithPhoneNumber = null;
            string jobSpokeWithEmail = null;
            List<Microsoft.Exchange.WebServices.Data.Item> appointmentsList = null;
            // A null folder id, such as from an unknown department name, makes the list null and
            // the result (null, null).
            appointmentsList = FindAppointmentsInFolderAndMakeAList(GetExchangeService(), GetFolderIDOfPublicFolder(publicFolderName));
            if (appointmentsList == null)
            {
                return (null, null);
            }

            foreach (Microsoft.Exchange.WebServices.Data.Item appointment in appointmentsList)
            {
                // Load fetches the full item, because the view requested only the id, subject,
                // start and end, and the body is needed next.
                appointment.Load();
                // Each body must have at least five ':'-separated parts. For example,
                // "X:AB123:Y:P:E" gives [1]="AB123", [3]="P" and [4]="E".
                string[] textSplit = appointment.Body.Text.ToString().Split(':');

                // The job number is compared case-insensitively, and the first of today's
                // appointments that matches supplies both values.
                if (textSplit[1].ToLower() == jobNumber.ToLower())
                {

                    jobSpokeWithPhoneNumber = textSplit[3];
                    jobSpokeWithEmail = textSplit[4];

                    break;

                }
            }
            return (jobSpokeWithPhoneNumber, jobSpokeWithEmail);
        }

        //gets the public folder name from the department string
        public static string GetPublicFolderNameFromDepartment(string department)

        {
            string publicFolderName = null;

            // The comparison is case-sensitive, so "housing" gives null. Unknown departments also
            // give null, which leads to a null folder id and a (null, null) lookup result.
            if (department == "Housing")
            {
                publicFolderName = "InspectionDiary";

            }
            else if (department == "Forensic")
            {
                publicFolderName = "ForensicDiary";

            }
            else if (department == "Civil")
            {

                publicFolderName = "CivilDiary";

            }
            else if (department == "Structural")
            {
                publicFolderName = "StructuralDiary";
            }

            return publicFolderName;
        }

        //Queries the appointments in the folder for today.
        private static void FindAppointmentsInFolder(ExchangeService service, FolderId folderId)
        {
            // Create a time range for the appointments to retrieve
            DateTime startDate = DateTime.Today;
            // Covers local midnight today up to, but not including, the next midnight.
            DateTime endDate = startDate.AddDays(1); // Add one day to span the entire day

            // Create the item view and configure it to retrieve the desired date range
            ItemView itemView = new ItemView(30);
            itemView.PropertySet = new PropertySet(BasePropertySet.IdOnly, ItemSchema.Subject, AppointmentSchema.Start, AppointmentSchema.End);
            itemView.Traversal = ItemTraversal.Shallow;

            // Configure the search filter using the time range
            SearchFilter.SearchFilterCollection searchFilter = new SearchFilter.SearchFilterCollection(LogicalOperator.And,
                new SearchFilter.IsGreaterThanOrEqualTo(AppointmentSchema.Start, startDate),
                new SearchFilter.IsLessThan(AppointmentSchema.Start, endDate));

            // Find the appointments within the specified time range
            service.FindItems(folderId, searchFilter, itemView);
        }

        //Finds appointments in folder for today.
        private static List<Microsoft.Exchange.WebServices.Data.Item> FindAppointmentsInFolderAndMakeAList(ExchangeService service, FolderId folderId)
        {
            List<Microsoft.Exchange.WebServices.Data.Item> listOfAppointments = new List<Microsoft.Exchange.WebServices.Data.Item>();
            // A null id returns null rather than an empty list, and the caller treats that as "no
            // folder".
            if (folderId == null)
            {
                return null;
            }
            // Create a time range for the appointments to retrieve

            DateTime startDate = DateTime.Today;

            DateTime endDate = startDate.AddDays(1); // Add one day to span the entire day

            // Create the item view and configure it to retrieve the desired date range
            var itemView = new ItemView(30);
            // ItemView(30) caps one call at 30 items. Only that first page is read, so any
            // appointments beyond 30 today are not seen.
            itemView.PropertySet = new PropertySet(BasePropertySet.IdOnly, ItemSchema.Subject, AppointmentSchema.Start, AppointmentSchema.End);
            itemView.Traversal = ItemTraversal.Shallow;

            // Configure the search filter using the time range
            SearchFilter.SearchFilterCollection searchFilter = new SearchFilter.SearchFilterCollection(LogicalOperator.And,
                new SearchFilter.IsGreaterThanOrEqualTo(AppointmentSchema.Start, startDate),
                new SearchFilter.IsLessThan(AppointmentSchema.Start, endDate));

            // Find the appointments within the specified time range
            FindItemsResults<Item> results = service.FindItems(folderId, searchFilter, itemView);

            // Iterate over the retrieved appointments
            foreach (Item item in results)
            {

                // Only Appointment instances are kept. Other item types in the folder are dropped.
                if (item is Appointment appointment)
                {
                    listOfAppointments.Add(item);
                }
            }
            return listOfAppointments;
        }

        //The following methods are all for opening email template files for Outlook (eml file)
        public static string GetStandardEmailListForInspection(jobInfo inspectionJobInfo, string builderName)
        {
            string defaultEmailList = "";
            string standardEmailStringFolderPath = @"\\" + App.serverString + @"\DATA\Admin\LittleHelper Refferences\Emails";
            string miscellaneousFolderPath = @"\\" + App.serverString + @"\DATA\Admin\LittleHelper Refferences\Emails\MISCELLANEOUS";

            // For job codes "ms", "md" and "gj" with a builder name, the list comes from
            // MISCELLANEOUS\<builder>.txt. Every other case, including those codes with a null
            // builder, reads <code>.txt from the Emails folder. The comparison is case-sensitive.
            if ((inspectionJobInfo.splitJobNumber[1] == "ms" || inspectionJobInfo.splitJobNumber[1] == "md" || inspectionJobInfo.splitJobNumber[1] == "gj") && builderName != null)
            {

                string builderListPath = miscellaneousFolderPath + $@"\{builderName}.txt";


                if (!File.Exists(builderListPath))
                {
                    // A missing file gives "", the same as an empty file.
                    return defaultEmailList;

                }
                else
                {
                    using (StreamReader sr = File.OpenText(builderListPath))
                    {

                        string line = "";
                        while ((line = sr.ReadLine()) != null)
                        {
                            // Each line overwrites the last, so only the file's final line is
                            // returned.
                            defaultEmailList = line;


                        }
                    }
                }
            }
            else
            {
                string builderPath = standardEmailStringFolderPath + @"\" + inspectionJobInfo.splitJobNumber[1] + ".txt";



                if (!File.Exists(builderPath))
                {
                    return defaultEmailList;

                }
                else
                {
                    using (StreamReader sr = File.OpenText(builderPath))
                    {

                        string line = "";
                        while ((line = sr.ReadLine()) != null)
                        {
                            defaultEmailList = line;


                        }
                    }
                }
            }

            return defaultEmailList;
        }
        #endregion




        /// <summary>
        /// Checks if a form is on screen
        /// </summary>
        /// <param name="form"></param>
        /// <returns></returns>
        public static bool IsOnScreen(Window form)
        {
            // True only if the whole window rectangle fits inside one screen's working area, so a
            // window straddling two monitors returns false.
            foreach (Screen screen in Screen.AllScreens)
            {
                // The window's Left, Top, Width and Height are truncated to int before the
                // containment test.
                System.Drawing.Rectangle formRectangle = new System.Drawing.Rectangle((int)form.Left, (int)form.Top, (int)form.Width, (int)form.Height);

                if (screen.WorkingArea.Contains(formRectangle))
                {
                    return true;
                }
            }

            return false;
        }



        /// <summary>
        /// Groups are derived, not saved - many existing paths have an empty ParentGroup.
        /// Any non-empty grouping key that no node carries as its own label is synthesised
        /// into a header item so nothing gets orphaned.
        /// </summary>
        public static void InjectMissingGroupHeaders(List<(string Label, string ParentGroup, ToolStripMenuItem Item)> nodes)
        {
            // Labels are collected case-insensitively, with null treated as "". A ParentGroup
            // matching any label, in any case, needs no header.
            var knownLabels = new HashSet<string>(nodes.Select(n => n.Label ?? ""), StringComparer.OrdinalIgnoreCase);

            // Example: nodes with parent groups "Drawings" and "drawings" and no node labelled
            // either produce one header, named with the first casing seen. ToList snapshots the
            // keys, so adding to nodes inside the loop does not disturb the enumeration.
            foreach (var key in nodes.Where(n => !string.IsNullOrEmpty(n.ParentGroup) && !knownLabels.Contains(n.ParentGroup))
                                      .Select(n => n.ParentGroup)
                                      .Distinct(StringComparer.OrdinalIgnoreCase)
                                      .ToList())
            {
                var header = new ToolStripMenuItem("📁  " + key);
                // The header gets an empty ParentGroup, so it sits at the root of the tree that
                // BuildRecursiveStripItems builds.
                nodes.Add((key, "", header));
                knownLabels.Add(key);
            }
        }

        /// <summary>
        /// Recursively fills target with the items whose ParentGroup == parentGroup. An item that has
        /// children of its own becomes a branch: its text is prefixed with a folder icon and its
        /// drop-down is repopulated with those children.
        /// </summary>
        public static void BuildRecursiveStripItems(ToolStripItemCollection target, List<(string Label, string ParentGroup, ToolStripMenuItem Item)> nodes, string parentGroup)
        {
            // Start with parentGroup "" or null for the root, since both compare as "". Groups
            // must not form a cycle, because the recursion has no depth guard.
            foreach (var node in nodes.Where(n => string.Equals(n.ParentGroup ?? "", parentGroup ?? "", StringComparison.OrdinalIgnoreCase)))
            {
                // A node becomes a branch only when some node names it as its parent. Leaf items
                // keep their text and drop-down unchanged.
                if (nodes.Any(x => string.Equals(x.ParentGroup ?? "", node.Label ?? "", StringComparison.OrdinalIgnoreCase)))
                {
                    node.Item.Text = "📁  " + node.Label;
                    // Clearing first lets the tree be rebuilt repeatedly without children being
                    // added twice.
                    node.Item.DropDownItems.Clear();
                    BuildRecursiveStripItems(node.Item.DropDownItems, nodes, node.Label);
                }
                target.Add(node.Item);
            }
        }


        /// <summary>
        /// Two modal WinForms input boxes that return the entered text, or "" if the dialog is not
        /// confirmed.
        /// </summary>
        public static class Prompt
        {

            public static string ShowDialog(string text, string caption)

            {

                System.Windows.Forms.Form prompt = new System.Windows.Forms.Form()

                {

                    Width = 600,

                    Height = 200,

                    FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,

                    Text = caption,

                    StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen

                };

                System.Windows.Forms.Label textLabel = new System.Windows.Forms.Label() { Left = 50, Top = 20, Text = text, Width = 500 };

                System.Windows.Forms.TextBox textBox = new System.Windows.Forms.TextBox() { Left = 50, Top = 50, Width = 500 };

                System.Windows.Forms.Button confirmation = new System.Windows.Forms.Button()

                {

                    Text = "Ok",

                    Left = 450,

                    Width = 100,

                    Top = 100,

                    DialogResult = System.Windows.Forms.DialogResult.OK

                };

                // The button's DialogResult already ends the modal loop with OK. The Close handler
                // just closes the form as well.
                confirmation.Click += (sender, e) => { prompt.Close(); };

                prompt.Controls.Add(textBox);

                prompt.Controls.Add(confirmation);

                prompt.Controls.Add(textLabel);

                // AcceptButton makes Enter confirm. Closing with the title-bar X returns "", the
                // same as an empty entry.
                prompt.AcceptButton = confirmation;

                if (prompt.ShowDialog() != System.Windows.Forms.DialogResult.OK) return "";

                return textBox.Text;

            }

            public static string ShowComboDialog(string text, string caption, List<string> options)
            {
                System.Windows.Forms.Form prompt = new System.Windows.Forms.Form()
                {
                    Width = 600,
                    Height = 200,
                    FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
                    Text = caption,
                    StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen
                };

                System.Windows.Forms.Label textLabel = new System.Windows.Forms.Label() { Left = 50, Top = 20, Text = text, Width = 500 };
                // DropDown style allows free text, so the returned value need not be one of the
                // options. Null options give an empty list.
                System.Windows.Forms.ComboBox comboBox = new System.Windows.Forms.ComboBox() { Left = 50, Top = 50, Width = 500, DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown };
                comboBox.Items.AddRange((options ?? new List<string>()).ToArray());

                System.Windows.Forms.Button confirmation = new System.Windows.Forms.Button()
                {
                    Text = "Ok",
                    Left = 450,
                    Width = 100,
                    Top = 100,
                    DialogResult = System.Windows.Forms.DialogResult.OK
                };
                confirmation.Click += (sender, e) => { prompt.Close(); };

                prompt.Controls.Add(comboBox);
                prompt.Controls.Add(confirmation);
                prompt.Controls.Add(textLabel);

                prompt.AcceptButton = confirmation;
                // The combo box's current text is returned on OK, whether typed or picked.
                if (prompt.ShowDialog() != System.Windows.Forms.DialogResult.OK) return "";

                return comboBox.Text;
            }

        }

        /// <summary>
        /// Returns the working area of the screen that hosts the visual, in device-independent pixels.
        /// </summary>

        public static Rect GetWorkAreaInDips(System.Windows.Media.Visual visual)
        {
            // The visual must be in a shown window: the handle picks the screen, and
            // PresentationSource supplies the device-to-DIP transform.
            IntPtr hWnd = new System.Windows.Interop.WindowInteropHelper(Window.GetWindow(visual)).Handle;

            System.Drawing.Rectangle work = Screen.FromHandle(hWnd).WorkingArea;
            System.Windows.Media.Matrix fromDevice = PresentationSource.FromVisual(visual).CompositionTarget.TransformFromDevice;

            Point topLeft = fromDevice.Transform(new Point(work.Left, work.Top));
            // The size is transformed like a point, which works because that transform scales
            // without moving the origin. At 144 DPI it scales by 96/144, so a 2560x1400 pixel work
            // area becomes about 1706.67x933.33 DIPs.
            Point size = fromDevice.Transform(new Point(work.Width, work.Height));

            return new Rect(topLeft.X, topLeft.Y, size.X, size.Y);
        }


    }
    #endregion
}
