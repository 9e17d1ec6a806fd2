/*
 * Builds case-insensitive dictionaries of placeholder values and substitutes them into text. Each
 * public builder starts with the current date and time, then adds job or project-list fields, then
 * the user's preference details. Most keys are written with the indexer, so a later step replaces
 * an earlier step's value for the same key. The project-list and user steps both read the shared
 * App._UserPreferences object. ApplyPlaceholders swaps {Name} and [Name] tokens for the values,
 * and GetAvailablePlaceholders returns the fixed key names in sorted order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LittleHelper.Scripts
{
    /// <summary>
    /// Builds placeholder dictionaries from job/project data and user preferences
    /// Combines all available data sources into a unified dictionary for template replacement
    /// </summary>
    public static class PlaceholderBuilder
    {
        /// <summary>
        /// Creates a complete placeholder dictionary from job info and user preferences
        /// </summary>
        public static Dictionary<string, string> FromJob(jobInfo job, bool includeUserInfo = true)
        {
            // OrdinalIgnoreCase makes "jobnumber" and "JobNumber" one key, so later writes replace
            // earlier ones whatever their case, and the ContainsKey checks in the decoded merges
            // ignore case too.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            
            // Date/Time placeholders
            AddDateTimePlaceholders(dict);
            
            // Job Info placeholders
            if (job != null)
            {
                // With a null job the job keys are absent rather than empty, so ApplyPlaceholders
                // leaves tokens such as {JobNumber} in the text.
                AddJobInfoPlaceholders(dict, job);
            }

            // User Info placeholders
            if (includeUserInfo)
            {
                // User keys are written last by indexer, so a decoded WebInfoData or CustomVarData
                // pair named MyName is replaced here when preferences exist.
                AddUserInfoPlaceholders(dict);
            }

            return dict;
        }

        /// <summary>
        /// Creates a placeholder dictionary from ProjectListInfo and user preferences
        /// </summary>
        public static Dictionary<string, string> FromProjectListInfo(Prompts.ProjectListInfo project, bool includeUserInfo = true)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            
            AddDateTimePlaceholders(dict);
            
            if (project != null)
            {
                // The project-list step also writes empty strings for keys it has no data for, so
                // job-style tokens in a template are cleared rather than left behind.
                AddProjectListPlaceholders(dict, project);
            }

            if (includeUserInfo)
            {
                AddUserInfoPlaceholders(dict);
            }

            return dict;
        }

        /// <summary>
        /// Creates a placeholder dictionary from both jobInfo and ProjectListInfo sources.
        /// ProjectListInfo is added first; jobInfo values are added afterwards.
        /// </summary>
        public static Dictionary<string, string> FromBoth(jobInfo job, Prompts.ProjectListInfo project, bool includeUserInfo = true)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            
            AddDateTimePlaceholders(dict);
            
            if (project != null)
            {
                AddProjectListPlaceholders(dict, project);
            }
            
            if (job != null)
            {
                // Fixed job keys overwrite the project values even when the job field is null,
                // e.g. project JobNumber "123" with a null jobNumber ends as "". JobDescription is
                // not written by the job step, so the project value stays. Keys the project step
                // already added, including empty defined extra vars, block WebInfoData pairs of
                // the same name, and only CustomVarData can fill those empty ones.
                AddJobInfoPlaceholders(dict, job);
            }

            if (includeUserInfo)
            {
                AddUserInfoPlaceholders(dict);
            }

            return dict;
        }

        /// <summary>
        /// Each entry reads DateTime.Now separately from the local clock. Month and day names and
        /// the AM/PM designator follow the current culture, and "/" and ":" in these formats are
        /// the culture's date and time separators.
        /// </summary>
        private static void AddDateTimePlaceholders(Dictionary<string, string> dict)
        {
            dict["Today"] = DateTime.Now.ToString("dd/MM/yyyy");
            dict["TodayLong"] = DateTime.Now.ToString("dddd, dd MMMM yyyy");
            dict["TodayShort"] = DateTime.Now.ToString("dd/MM/yy");
            dict["Year"] = DateTime.Now.Year.ToString();
            dict["Month"] = DateTime.Now.ToString("MMMM");
            dict["MonthShort"] = DateTime.Now.ToString("MMM");
            dict["Day"] = DateTime.Now.Day.ToString();
            dict["DayName"] = DateTime.Now.ToString("dddd");
            dict["Time"] = DateTime.Now.ToString("HH:mm");
            // "h" gives the hour with no leading zero on a 12-hour clock, and "tt" may be empty in
            // cultures without an AM/PM designator.
            dict["Time12"] = DateTime.Now.ToString("h:mm tt");
            dict["DateTime"] = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
        }

        /// <summary>
        /// After this call every fixed job key exists, with null fields mapped to "". Two encoded
        /// name/value strings are merged in, and the subtasks are rendered in three text layouts
        /// plus summary counts.
        /// </summary>
        private static void AddJobInfoPlaceholders(Dictionary<string, string> dict, jobInfo j)
        {
            dict["JobNumber"] = j.jobNumber ?? "";
            dict["JobName"] = j.jobName ?? "";
            dict["JobAddress"] = j.jobAddress ?? "";
            dict["JobPostcode"] = j.jobPostcode ?? "";
            // JobLot and JobLotAddress carry the same value, as do MainFolder/JobFolder and
            // DrawingsFolder/CurrentDrawingsFolder below, so templates may use either name.
            dict["JobLot"] = j.jobLotAddress ?? "";
            dict["JobLotAddress"] = j.jobLotAddress ?? "";
            dict["JobCouncil"] = j.jobCouncil ?? "";
            dict["JobClient"] = j.jobClient ?? "";
            dict["JobScope"] = j.jobScope ?? "";
            dict["Department"] = j.department ?? "";
            dict["JobType"] = j.jobNumberType ?? "";
            
            // Folder placeholders
            dict["MainFolder"] = j.mainFolderPath ?? "";
            dict["JobFolder"] = j.mainFolderPath ?? "";
            dict["FolderDescription"] = j.folderNameWithoutJN ?? "";
            dict["ConstructionFolder"] = j.constructionFolderPath ?? "";
            dict["DrawingsFolder"] = j.currentDrawingsFolderPath ?? "";
            dict["CurrentDrawingsFolder"] = j.currentDrawingsFolderPath ?? "";
            dict["CorrespondenceFolder"] = j.correspondenceFolderPath ?? "";
            dict["CurrentFolder"] = j.currentFolderPath ?? "";
            dict["MarkupsFolder"] = j.markupsFolderPath ?? "";
            
            // Custom fields from jobInfo
            dict["CustomField1"] = j.CustomField1 ?? "";
            dict["CustomField2"] = j.CustomField2 ?? "";
            dict["CustomField3"] = j.CustomField3 ?? "";
            dict["CustomField4"] = j.CustomField4 ?? "";
            dict["CustomField5"] = j.CustomField5 ?? "";

            // Decode WebInfoData and merge — does NOT overwrite existing keys
            if (!string.IsNullOrWhiteSpace(j.WebInfoData))
            {
                // Decoded pairs only add names not already present. Because the date and fixed job
                // keys are written first, a decoded "JobNumber" or "jobnumber" is dropped, and if
                // the decoded data repeats a name, the first occurrence wins.
                foreach (var (key, value) in WebInfoDataHelper.Decode(j.WebInfoData))
                {
                    if (!dict.ContainsKey(key))
                        dict[key] = value;
                }
            }

            // Decode CustomVarData (user-defined named extra vars) and merge — does NOT overwrite existing non-empty values
            if (!string.IsNullOrWhiteSpace(j.CustomVarData))
            {
                // Runs after WebInfoData, so a name present in both keeps a non-empty WebInfoData value.
                foreach (var (key, value) in WebInfoDataHelper.Decode(j.CustomVarData))
                {
                    // Fills names that are missing or hold an empty string. If WebInfoData gave
                    // Foo="" and CustomVarData has Foo="x", Foo becomes "x", but a WebInfoData
                    // Foo="y" stays. An empty fixed key such as CustomField1 can also be filled
                    // here.
                    if (!dict.ContainsKey(key) || string.IsNullOrEmpty(dict[key]))
                        dict[key] = value;
                }
            }
            
            // F15/F12 placeholders from jobInfo
            dict["F15Scope"] = j.F15Scope ?? "";
            // These keys and every key assigned below use the indexer after the decoded merges, so
            // a decoded pair named F15Scope, Status, ClientName and the like is replaced by the
            // job's own value.
            dict["F15Standards"] = j.F15Standards ?? "";
            dict["F15ReferencedDoc"] = j.F15ReferencedDoc ?? "";
            dict["F12Scope"] = j.F12Scope ?? "";
            
            // Status/Progress placeholders from jobInfo
            dict["Progress"] = j.ProgressAmount.ToString();
            dict["Status"] = j.Status.ToString();
            // A null DueDate gives an empty string rather than a formatted date.
            dict["DueDate"] = j.DueDate?.ToString("dd/MM/yyyy") ?? "";
            
            // SubTasks placeholders
            if (j.SubTasks != null && j.SubTasks.Count > 0)
            {
                // Format subtasks as readable lists
                var subTasksList = j.SubTasks.Select((st, index) =>
                {
                    // Example: second subtask "Survey", done, progress 7, with a due date gives
                    // "2. Survey ✓ (7/10) - Due: dd/MM/yyyy". A progress of 0 or no due date drops
                    // that part.
                    var status = st.IsDone ? " ✓" : "";
                    var progress = st.Progress > 0 ? $" ({st.Progress}/10)" : "";
                    var dueDate = st.DueDate.HasValue ? $" - Due: {st.DueDate.Value:dd/MM/yyyy}" : "";
                    return $"{index + 1}. {st.Description}{status}{progress}{dueDate}";
                }).ToList();
                dict["SubTasksList"] = string.Join("\n", subTasksList);
                
                // Format as detailed text
                var subTasksDetailed = j.SubTasks.Select((st, index) =>
                {
                    var sb = new StringBuilder();
                    // Each block ends in "\n" and blocks are joined with "\n", so a blank line
                    // separates consecutive subtasks.
                    sb.AppendFormat("{0}. {1}\n", index + 1, st.Description);
                    
                    if (st.IsDone)
                        sb.Append("   Status: Completed ✓\n");
                    else
                        sb.Append("   Status: Pending\n");
                    
                    if (st.Progress > 0)
                        sb.AppendFormat("   Progress: {0}/10\n", st.Progress);
                    
                    if (st.DueDate.HasValue)
                        sb.AppendFormat("   Due: {0:dd/MM/yyyy}\n", st.DueDate.Value);
                    
                    // Scope is only printed when it has non-whitespace text.
                    if (!string.IsNullOrWhiteSpace(st.Scope))
                        sb.Append($"   Scope: {st.Scope}\n");
                    
                    return sb.ToString();
                }).ToList();
                dict["SubTasksDetailed"] = string.Join("\n", subTasksDetailed);
                
                // Tab-delimited format for tables
                var subTasksTable = j.SubTasks.Select((st, index) =>
                    $"{index + 1}\t{st.Description}\t{(st.IsDone ? "✓" : "")}\t{st.Progress}/10\t" +
                    $"{(st.DueDate.HasValue ? st.DueDate.Value.ToString("dd/MM/yyyy") : "")}"
                ).ToList();
                // Every row has five tab-separated columns even when the tick or date is blank,
                // and progress always prints, e.g. "0/10", unlike the list layout.
                dict["SubTasksTable"] = string.Join("\n", subTasksTable);
                
                // Summary counts
                dict["SubTasksCount"] = j.SubTasks.Count.ToString();
                // Completed and pending together always equal SubTasksCount, because each subtask
                // is either done or not.
                dict["SubTasksCompleted"] = j.SubTasks.Count(st => st.IsDone).ToString();
                dict["SubTasksPending"] = j.SubTasks.Count(st => !st.IsDone).ToString();
                
                // Average progress
                var avgProgress = j.SubTasks.Count > 0 
                    ? (int)j.SubTasks.Average(st => st.Progress) 
                    : 0;
                // The cast drops the fraction of the mean, e.g. progress 3, 4 and 4 average 3.67
                // and give "3".
                dict["SubTasksAvgProgress"] = avgProgress.ToString();
                
                // Next due subtask
                var nextDue = j.SubTasks
                    .Where(st => !st.IsDone && st.DueDate.HasValue)
                    .OrderBy(st => st.DueDate)
                    .FirstOrDefault();
                // Takes the earliest due date among unfinished subtasks that have one. Ties keep
                // list order, and the value is empty when no unfinished subtask has a date.
                dict["SubTasksNextDue"] = nextDue?.DueDate?.ToString("dd/MM/yyyy") ?? "";
            }
            else
            {
                // No SubTasks - set empty placeholders
                dict["SubTasksList"] = "";
                // The same SubTasks keys are written with empty text or "0", so their tokens are
                // still cleared when the job has no subtasks or a null list.
                dict["SubTasksDetailed"] = "";
                dict["SubTasksTable"] = "";
                dict["SubTasksCount"] = "0";
                dict["SubTasksCompleted"] = "0";
                dict["SubTasksPending"] = "0";
                dict["SubTasksAvgProgress"] = "0";
                dict["SubTasksNextDue"] = "";
            }
            
            // Project placeholders from embedded ProjectListInfo
            dict["ProjectId"] = j.Project?.Id ?? "";
            // The null-conditional chains give "" whenever Project, Client, Team or a nested
            // contact or member is null.
            dict["ProjectIdShort"] = j.Project?.IdShort ?? "";
            dict["ProjectName"] = j.Project?.Name ?? "";
            dict["ProjectLongName"] = j.Project?.LongName ?? "";
            dict["ProjectCategory"] = j.Project?.Category ?? "";
            
            // Client placeholders
            dict["ClientName"] = j.Client?.Name ?? "";
            dict["ClientAddress"] = j.Client?.Address ?? "";
            dict["ClientContactFirstName"] = j.Client?.PrimaryContact?.FirstName ?? "";
            dict["ClientContactLastName"] = j.Client?.PrimaryContact?.LastName ?? "";
            dict["ClientContactFullName"] = j.Client?.PrimaryContact?.FullName ?? "";
            
            // Team placeholders
            dict["ProjectManagerName"] = j.Team?.ProjectManager?.Name ?? "";
            dict["ProjectManagerEmail"] = j.Team?.ProjectManager?.Email ?? "";
            dict["PrincipalName"] = j.Team?.Principal?.Name ?? "";
            dict["PrincipalEmail"] = j.Team?.Principal?.Email ?? "";
            dict["SupervisorName"] = j.Team?.Supervisor?.Name ?? "";
            dict["SupervisorEmail"] = j.Team?.Supervisor?.Email ?? "";
            
            // Financials placeholders
            dict["Revenue"] = j.Financials?.Revenue.ToString("N2") ?? "";
            // Revenue above uses "N2": two decimals with the culture's group separator, so 1234.5
            // becomes "1,234.50" under an English culture. With no Financials, both Revenue and
            // Currency are empty.
            dict["Currency"] = j.Financials?.Currency ?? "";
        }

        /// <summary>
        /// Writes the same fixed key set as the job step plus JobDescription. Fields that
        /// ProjectListInfo lacks are set to "", so these keys are always present afterwards.
        /// </summary>
        private static void AddProjectListPlaceholders(Dictionary<string, string> dict, Prompts.ProjectListInfo p)
        {
            dict["JobNumber"] = p.JobNumber ?? "";
            dict["JobDescription"] = p.JobDescription ?? "";
            dict["JobScope"] = p.Scope ?? "";
            dict["JobClient"] = p.JobClient ?? "";
            dict["Department"] = p.Department ?? "";
            dict["MainFolder"] = p.JobMainFolderPath ?? "";
            dict["JobFolder"] = p.JobMainFolderPath ?? "";
            
            // Fields that ProjectListInfo doesn't have - set empty
            dict["JobName"] = "";
            dict["JobAddress"] = "";
            dict["JobPostcode"] = "";
            dict["JobLot"] = "";
            dict["JobLotAddress"] = "";
            dict["JobCouncil"] = "";
            dict["FolderDescription"] = "";
            dict["JobType"] = "";
            
            // Folder placeholders
            dict["ConstructionFolder"] = p.ConstructionFolderPath ?? "";
            dict["DrawingsFolder"] = p.CurrentDrawingsFolderPath ?? "";
            dict["CurrentDrawingsFolder"] = p.CurrentDrawingsFolderPath ?? "";
            dict["CorrespondenceFolder"] = p.CorrespondenceFolderPath ?? "";
            dict["CurrentFolder"] = p.CurrentFolderPath ?? "";
            dict["MarkupsFolder"] = p.MarkupsFolderPath ?? "";
            
            // Custom fields
            dict["CustomField1"] = p.CustomField1 ?? "";
            dict["CustomField2"] = p.CustomField2 ?? "";
            dict["CustomField3"] = p.CustomField3 ?? "";
            dict["CustomField4"] = p.CustomField4 ?? "";
            dict["CustomField5"] = p.CustomField5 ?? "";

            // Populate any user-defined named extra vars with empty strings so they
            // don't leak through as unreplaced literal tokens.
            var definedVars = App._UserPreferences?.CustomVarDefinitions;
            // Preferences are read here even when the caller passed includeUserInfo false, because
            // this only adds empty defined names.
            if (definedVars != null)
            {
                foreach (var def in definedVars)
                {
                    // Blank names are skipped, and since the comparer ignores case a definition
                    // named "jobnumber" does not clear the existing JobNumber value.
                    if (!string.IsNullOrWhiteSpace(def.Name) && !dict.ContainsKey(def.Name))
                        dict[def.Name] = "";
                }
            }
            
            // F15/F12 placeholders - ProjectListInfo doesn't have these, set empty
            dict["F15Scope"] = "";
            dict["F15Standards"] = "";
            dict["F15ReferencedDoc"] = "";
            dict["F12Scope"] = "";
            
            // Status/Progress placeholders
            dict["Progress"] = p.ProgressAmount.ToString();
            dict["Status"] = p.Status.ToString();
            dict["DueDate"] = p.DueDate?.ToString("dd/MM/yyyy") ?? "";
            
            // Project placeholders - ProjectListInfo doesn't have embedded Project object
            // These are empty strings since ProjectListInfo is a flat list
            dict["ProjectId"] = "";
            dict["ProjectIdShort"] = "";
            dict["ProjectName"] = "";
            dict["ProjectLongName"] = "";
            dict["ProjectCategory"] = "";
            
            // Client placeholders - ProjectListInfo doesn't have embedded Client object
            dict["ClientName"] = "";
            dict["ClientAddress"] = "";
            dict["ClientContactFirstName"] = "";
            dict["ClientContactLastName"] = "";
            dict["ClientContactFullName"] = "";
            
            // Team placeholders - ProjectListInfo doesn't have embedded Team object
            dict["ProjectManagerName"] = "";
            dict["ProjectManagerEmail"] = "";
            dict["PrincipalName"] = "";
            dict["PrincipalEmail"] = "";
            dict["SupervisorName"] = "";
            dict["SupervisorEmail"] = "";
            
            // Financials - ProjectListInfo doesn't have embedded Financials object
            dict["Revenue"] = "";
            dict["Currency"] = "";
        }

        /// <summary>
        /// With null preferences no My* keys are added, so their tokens stay in the text.
        /// </summary>
        private static void AddUserInfoPlaceholders(Dictionary<string, string> dict)
        {
            var prefs = App._UserPreferences;
            if (prefs == null) return;

            // "??" only skips nulls, so an empty ContactNameFull is used as "" rather than falling
            // back to Name; the same holds for CompanyName.
            dict["MyName"] = prefs.ContactNameFull ?? prefs.Name ?? "";
            dict["MyCompany"] = prefs.CompanyName ?? prefs.Company ?? "";
            dict["MyPhone"] = prefs.BusinessPhone ?? "";
            dict["MyMobile"] = prefs.Mobile ?? "";
            dict["MyEmail"] = prefs.EmailAddress ?? "";
            dict["MyAddress"] = prefs.PostalAddress ?? "";
            dict["MySuburb"] = prefs.SuburbLocality ?? "";
            dict["MyState"] = prefs.State ?? "";
            dict["MyPostcode"] = prefs.Postcode ?? "";
            dict["MyLicenceClass"] = prefs.LicenceClassOrRegistrationType ?? "";
            dict["MyLicenceNumber"] = prefs.LicenceOrRegistrationNumber ?? "";
            // MyPosition has no preference source and is always empty, which still clears a
            // {MyPosition} token.
            dict["MyPosition"] = "";
        }

        /// <summary>
        /// Applies placeholder replacement to a text string
        /// </summary>
        public static string ApplyPlaceholders(string input, Dictionary<string, string> placeholders)
        {
            // Null or empty input, or a null dictionary, is returned unchanged.
            if (string.IsNullOrEmpty(input) || placeholders == null)
                return input;

            foreach (var kvp in placeholders)
            {
                // Support both {} and [] bracket styles
                input = input.Replace($"{{{kvp.Key}}}", kvp.Value ?? "");
                input = input.Replace($"[{kvp.Key}]", kvp.Value ?? "");
            }

            return input;
        }

        /// <summary>
        /// Gets a list of all available placeholder names
        /// </summary>
        public static List<string> GetAvailablePlaceholders(bool includeUserInfo = true)
        {
            // Only fixed key names are listed. SubTasks keys, JobDescription and decoded or
            // defined extra names are not in it.
            var placeholders = new List<string>
            {
                // DateTime
                "Today", "TodayLong", "TodayShort", "Year", "Month", "MonthShort", 
                "Day", "DayName", "Time", "Time12", "DateTime",
                
                // Job Info
                "JobNumber", "JobName", "JobAddress", "JobPostcode", "JobLot", 
                "JobLotAddress", "JobCouncil", "JobClient", "JobScope", "Department", "JobType",
                
                // Folders
                "MainFolder", "JobFolder", "FolderDescription", "ConstructionFolder",
                "DrawingsFolder", "CurrentDrawingsFolder", "CorrespondenceFolder", 
                "CurrentFolder", "MarkupsFolder",
                
                // Custom
                "CustomField1", "CustomField2", "CustomField3", "CustomField4", "CustomField5",
                
                // F15/F12
                "F15Scope", "F15Standards", "F15ReferencedDoc", "F12Scope",

                // Project (embedded)
                "ProjectId", "ProjectIdShort", "ProjectName", "ProjectLongName", "ProjectCategory",

                // Client (embedded)
                "ClientName", "ClientAddress", "ClientContactFirstName", "ClientContactLastName", "ClientContactFullName",

                // Team (embedded)
                "ProjectManagerName", "ProjectManagerEmail",
                "PrincipalName", "PrincipalEmail",
                "SupervisorName", "SupervisorEmail",

                // Financials (embedded)
                "Revenue", "Currency",

                // Status/Progress
                "Progress", "Status", "DueDate"
            };

            if (includeUserInfo)
            {
                placeholders.AddRange(new[] {
                    "MyName", "MyCompany", "MyPhone", "MyMobile", "MyEmail",
                    "MyAddress", "MySuburb", "MyState", "MyPostcode",
                    "MyLicenceClass", "MyLicenceNumber", "MyPosition"
                });
            }

            // Sorted with the default culture-aware string comparison, so the groups above are not
            // kept together.
            return placeholders.OrderBy(p => p).ToList();
        }
    }
}
