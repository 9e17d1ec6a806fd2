/*
 * Holds the state for one job, resolved from the number the user types. StartUpAsync checks that
 * number and looks it up in the shared job cache, refreshing that job's slice and retrying once on
 * a miss. It then records the job's main folder and derives the folder label, the description and
 * each preference-configured sub-folder path under it. The folder-structure methods read the disk
 * below mainFolderPath, so StartUpAsync must have set it first. Helpers parse folder names, split
 * numeric job numbers and map builder codes to names; nested classes carry binding data, a debug
 * message switch and a standalone locator that repeats the cache-then-refresh lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using LittleHelper.Prompts;
using LittleHelper.Scripts;
namespace LittleHelper
{
    public class jobInfo
    {
        
        /// <summary>
        /// Must be set before StartUpAsync runs, which reads it both for the length check and as
        /// the cache key; splitJobNumber also recomputes from it on every read.
        /// </summary>
        public string jobNumber = string.Empty;
        public string mainFolderPath = String.Empty;
        public string typeOfFolderStructure = string.Empty;
        public string departmentReference = string.Empty;
        public string folderNameWithoutJN = String.Empty;
        public string jobScope = String.Empty;
        public string jobClient = String.Empty;
        /// <summary>
        /// Filled by StartUpAsync with the last segment of the resolved main folder path, i.e. the
        /// folder's own name.
        /// </summary>
        public string jobNumberAndJobAddress = String.Empty;

        public string department = String.Empty;
        /// <summary>
        /// Only the exact value "Normal" selects the divide-by-10000 split in
        /// SplitInputtedJobNumber; any other value, including the empty default, takes the other
        /// branch.
        /// </summary>
        public string jobNumberType = String.Empty;
        /// <summary>
        /// Only rejects job numbers shorter than four characters, so the empty default fails; it
        /// does not check that the characters are digits.
        /// </summary>
        private bool VerifyInput(string enteredJobNumber)
        {
            bool check = true;
            if (enteredJobNumber.Length < 4) { check = false; }

            return check;
        }

        /// <summary>
        /// Starts true and nothing in this class changes it; Valid below is the flag StartUpAsync
        /// sets.
        /// </summary>
        public bool validated = true;
        public string jobAddress = String.Empty;
        public string jobName = String.Empty;
        public string jobPostcode = String.Empty;
        public string jobLotAddress = String.Empty;
        public string jobCouncil = String.Empty;
        public string F15Scope { get; set; } = String.Empty;
        public string F12Scope { get; set; } = String.Empty;
        public string F15Standards { get; set; } = String.Empty;
        public string F15ReferencedDoc { get; set; } = String.Empty;
        //RECOURSE FOLDERPATHS//
        public string constructionFolderPath = String.Empty;
        public string currentDrawingsFolderPath = string.Empty;
        public string currentDrawingsFolderPathCivil = string.Empty;
        public string currentDrawingsFolderPathStructural = string.Empty;
        public string IssuedFolderPath = string.Empty;
        public string correspondenceFolderPath = String.Empty;
        public string QAFolderPath = String.Empty;
        public string currentFolderPath = String.Empty;
        public string markupsFolderPath = String.Empty;
        public string incomingFolderPath = string.Empty;
        public string CustomField1 { get; set; } = string.Empty;
        public string CustomField2 { get; set; } = string.Empty;
        public string CustomField3 { get; set; } = string.Empty;
        public string CustomField4 { get; set; } = string.Empty;
        public string CustomField5 { get; set; } = string.Empty;
        public string WebInfoData { get; set; } = string.Empty;
        public string CustomVarData { get; set; } = string.Empty;

        public List<ProjectSpecificShortcut> ProjectShortcuts { get; set; } = new List<ProjectSpecificShortcut>();
        public List<SubTaskInfo> SubTasks { get; set; } = new();
        public List<JobTaskInfo> JobTasks { get; set; } = new();

        public List<WhoCategory> WhoCategories { get; set; } = new();
        public List<DeliverableItem> Deliverables { get; set; } = new();
        public List<IssuedDrawingRecord> IssuedDrawings { get; set; } = new();
        public List<jobInfo> testlist;

        /// <summary>
        /// Left false until StartUpAsync finds an existing folder for the job number, then set
        /// true; a failed lookup does not reset a previous true.
        /// </summary>
        public bool Valid;
        /// <summary>
        /// Computed on each access rather than stored, so it always reflects the current jobNumber
        /// and jobNumberType.
        /// </summary>
        public string[] splitJobNumber => SplitInputtedJobNumber(jobNumber, jobNumberType);

        // Clean properties for binding
        public ProjectInfo Project { get; set; }
        public ClientInfo Client { get; set; }
        public TeamInfo Team { get; set; }
        public FinancialsInfo Financials { get; set; }
        public RawInfo Raw { get; set; }
        public int ProgressAmount { get; set; }
        public int Status { get; set; }
        public DateTime? DueDate { get; set; }



        /// <summary>
        /// This and the other nested info classes are plain property bags with no logic; no method
        /// in this class assigns Project, Client, Team, Financials or Raw.
        /// </summary>
        public class ProjectInfo
        {
            public string Id { get; set; }
            public string IdShort { get; set; }
            public string Name { get; set; }      // short name
            public string LongName { get; set; }  // long name
            public string Category { get; set; }
        }

        public class ClientInfo
        {
            public string Name { get; set; }
            public string Address { get; set; }
            public ContactInfo PrimaryContact { get; set; }
        }

        public class ContactInfo
        {
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string FullName { get; set; }
        }

        public class TeamInfo
        {
            public PersonInfo ProjectManager { get; set; }
            public PersonInfo Principal { get; set; }
            public PersonInfo Supervisor { get; set; }
            public PersonInfo Biller { get; set; }
            public PersonInfo ProposalManager { get; set; }
        }

        public class PersonInfo
        {
            public string Name { get; set; }
            public string Email { get; set; }
        }

        public class FinancialsInfo
        {
            public decimal Revenue { get; set; }
            public string Currency { get; set; }
        }

        public class RawInfo
        {
            public int Index { get; set; }
            public int Count { get; set; }
        }


        /// <summary>
        /// Lists only the immediate subfolders of mainFolderPath, and for each also records its own
        /// immediate subfolders so a view can expand one level. Directory.GetDirectories throws
        /// when mainFolderPath is still empty, so StartUpAsync must succeed first.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<FolderLevelStrip> GetFirstFolderStructure()
        {
            // Create a new folder structure collection.
            var folderStructure = new System.Collections.ObjectModel.ObservableCollection<FolderLevelStrip>();

            // Loop through each directory directly under the main folder.
            foreach (var subPath in Directory.GetDirectories(mainFolderPath, "*", SearchOption.TopDirectoryOnly))
            {
                // Create a new level, and add the path and filename.
                var myLevel = new FolderLevelStrip();
                myLevel.folderPath = subPath;
                // The label is whatever follows the last backslash, e.g. "D:\Jobs\1234 Smith\5.
                // Construction" gives "5. Construction".
                var split = subPath.Split('\\');
                myLevel.label = split.Last();

                myLevel.childFolderPaths = Directory.GetDirectories(myLevel.folderPath, "*", SearchOption.TopDirectoryOnly);

                // Now add the level to the folderStructure.
                folderStructure.Add(myLevel);
            }

            // Return the created folderStructure.
            return folderStructure;
        }
        /// <summary>
        /// Turns a preference sub-path into a full path under the job folder, or returns null when
        /// either input is blank or the sub-path is absolute. Example: main "D:\Jobs\1234 Smith"
        /// with " 5. Construction/Site " is trimmed, has its slash turned into a backslash, and
        /// becomes "D:\Jobs\1234 Smith\5. Construction\Site".
        /// </summary>
        private static string ResolveUnderMain(string mainFolderPath, string userRelativeSubPath)
        {
            if (string.IsNullOrWhiteSpace(mainFolderPath)) return null;
            if (string.IsNullOrWhiteSpace(userRelativeSubPath)) return null;

            // Expect values like "5. Construction" (no drive/UNC root)
            var sub = userRelativeSubPath.Trim().Replace('/', '\\');

            // Prevent absolute paths like "C:\..." or "\\server\share\..."
            sub = sub.TrimStart('\\');

            // Path.IsPathRooted still catches drive-qualified values such as "C:\x"; without this
            // check Path.Combine would discard mainFolderPath and return the absolute path
            // unchanged.
            if (Path.IsPathRooted(sub))
                return null; // absolute paths are not allowed

            return Path.Combine(mainFolderPath, sub);
        }

        /// <summary>
        /// Unlike GetFirstFolderStructure this walks every depth into one flat list and leaves
        /// childFolderPaths unset, so on large job folders it touches far more directories.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<FolderLevelStrip> GetAllFolderStructure() 
        {
            // Create a new folder structure collection.
            var folderStructure = new System.Collections.ObjectModel.ObservableCollection<FolderLevelStrip>();

            // Loop through every directory below the main folder.
            foreach (var subPath in Directory.GetDirectories(mainFolderPath, "*", SearchOption.AllDirectories))
            {
                // Create a new level, and add the path and filename.
                var myLevel = new FolderLevelStrip();
                myLevel.folderPath = subPath;
                var split = subPath.Split('\\');
                myLevel.label = split.Last();

                // Now add the level to the folderStructure.
                folderStructure.Add(myLevel);
            }

            // Return the created folderStructure.
            return folderStructure;
        }
        



        /// <summary>
        /// When the user has inputed a valid job number, we need to set up all the paths and folder structure stuff
        /// </summary>
        public async Task<bool> StartUpAsync()
        {
            // The try/finally ensures the loading overlay is hidden on every exit path, including
            // the early false returns for a bad or unknown job number.
            try
            {
                // Show loading overlay for entire job setup process
                App.main?.TimeSheetInstance.ShowLoading("Loading job...");

                // Yielding lets the caller's UI thread continue and paint the overlay before the
                // synchronous cache work below starts.
                await Task.Yield();
            Console.WriteLine("Firing JV Rout");
            if (VerifyInput(jobNumber) == true)
            { } else { MessageBox.Show("Check Job Number"); return false; }

            // Job search via the job cache
            App.AppServices.EnsureJobCacheCreated();

            string? pathFromCache = App.AppServices.JobCache.FindOrDedupe(
                jobNumber,
                log: msg => { /* optional debug logging */ }
            );

            // A cached path is treated as a miss both when it is blank and when the folder no
            // longer exists on disk, so a stale entry also triggers a refresh.
            if (string.IsNullOrWhiteSpace(pathFromCache) || !Directory.Exists(pathFromCache))
            {
                // Cache doesn't contain it → refresh for this job number and retry
                await App.AppServices.JobCacheRunner.RefreshForJobNumberWithProgressWindowAsync(jobNumber);

                // This second lookup runs only once; if the refresh still yields nothing usable,
                // the check below reports the job as not found.
                pathFromCache = App.AppServices.JobCache.FindOrDedupe(
                    jobNumber,
                    log: _ => { }
                );
            }

            if (string.IsNullOrWhiteSpace(pathFromCache) || !Directory.Exists(pathFromCache))
            {
                MessageBox.Show("Job number not found");
                return false;
            }

            // Everything after this point derives from the main folder, so it is assigned before
            // the description and sub-folder paths are built.
            mainFolderPath = pathFromCache;

            Valid = true;
            
            jobNumberAndJobAddress = System.IO.Path.GetFileName(mainFolderPath);
            // The address is cleared rather than parsed; GetJobAddressFromFolderPath is not called
            // here.
            jobAddress = "";

            folderNameWithoutJN = GetFolderDescription(jobNumberAndJobAddress, jobNumber);
            // GetJobInfoFromFolderPath returns three empty strings, so jobScope and jobClient end
            // up empty; calling it twice builds the same tuple each time.
            jobScope = GetJobInfoFromFolderPath(mainFolderPath).Item2;
            jobClient = GetJobInfoFromFolderPath(mainFolderPath).Item3;
            
            // GET SUBPATHS 
            LittleHelper.Scripts.UserPreferences userPreferences = App._UserPreferences;

            // Helper: build fullPath = mainFolderPath + "\" + userInputSubPath, but ONLY allow relative under main
            correspondenceFolderPath = ResolveUnderMain(mainFolderPath, userPreferences?.CorrespondenceSubPath);
            // Each sub-folder path is null when the user's preferences are missing, its setting is
            // blank, or the setting is an absolute path; callers must handle null, not just empty.
            currentFolderPath = ResolveUnderMain(mainFolderPath, userPreferences?.CurrentSubPath);

            markupsFolderPath = ResolveUnderMain(mainFolderPath, userPreferences?.MarkupsSubPath);
            IssuedFolderPath = ResolveUnderMain(mainFolderPath, userPreferences?.IssuedSubPath);
            QAFolderPath = ResolveUnderMain(mainFolderPath, userPreferences?.QASubPath);
            constructionFolderPath = ResolveUnderMain(mainFolderPath, userPreferences?.ConstructionSubPath);
            incomingFolderPath = ResolveUnderMain(mainFolderPath, userPreferences?.IncomingFolderPath);

                return true;
            }
            finally
            {
                // Always hide loading overlay, even if there was an error
                App.main?.TimeSheetInstance.HideLoading();
            }
        }



        // ---------------------------------------------------------------------
        // Cached folder-path pulling functions
        // --------------------------------------------------------------------- 
        #region getPath
        /// <summary>
        /// Returns the trailing "description" part of a folder name:
        /// "3950VWE Carlton Lot 2- Consent Plans (P4)" -> "Carlton Lot 2- Consent Plans (P4)"
        /// </summary>
        public static string GetFolderDescription(string folderName, string jobNumber)
        {
            // Blank folder names come back as "" or trimmed, and a blank job number returns the
            // trimmed folder name untouched.
            if (string.IsNullOrWhiteSpace(folderName) || string.IsNullOrWhiteSpace(jobNumber))
                return folderName?.Trim() ?? "";

            // Trimming first means leading spaces in the folder name do not stop the prefix match
            // below.
            folderName = folderName.Trim();

            // must start with jobNumber (case-insensitive)
            if (!folderName.StartsWith(jobNumber, StringComparison.OrdinalIgnoreCase))
                return folderName;

            // splice out the job number prefix
            var rest = folderName.Substring(jobNumber.Length);

            // trim common separators / leading whitespace
            return rest.TrimStart(' ', '-', '_', '|', ':', '.', '–', '—').Trim();
        }

        /// <summary>
        /// Always returns three empty strings whatever the path, so callers receive no parsed
        /// values from it.
        /// </summary>
        private (string jobNumbernew, string jobScope, string jobClient) GetJobInfoFromFolderPath(string folderPath)
            {
            string jobNumbernew = "";
            string jobScope = "";
            string jobClient = "";
            return (jobNumbernew, jobScope, jobClient);
        }
        /// <summary>
        /// Splits the folder name on hyphens: with exactly three parts it rejoins the second and
        /// third, e.g. "1234-Smith St-Lot 2" gives "Smith St-Lot 2"; otherwise it takes only the
        /// second part. A name with no hyphen throws on index 1, which the catch turns into "".
        /// </summary>
        private string GetJobAddressFromFolderPath(string folderPath)
        {
            string jobAddress = "";
            try
            {
                var folderName = System.IO.Path.GetFileName(folderPath);
                char[] chars = { '-' };
                var splitFolderName = folderName.Split(chars);
                if (splitFolderName.Length == 3)
                {
                    jobAddress = splitFolderName[1] + "-" + splitFolderName[2];
                }
                else
                {
                    jobAddress = splitFolderName[1];
                }
            }
            catch
            {

            }
            return jobAddress;
        }

        /// <summary>
        /// Concatenates the search directory and year with no separator, so
        /// directoryInWhichToSearch must already end in a backslash. Every entry whose name
        /// contains the job number is visited and the last one wins; any I/O error leaves the
        /// result "".
        /// </summary>
        private string GetFolderPathOfJobNumber(string jobNumber, string yearReference, string directoryInWhichToSearch)
        {
            string folderPath = "";
            try
            {
                var yearFolder = Path.Combine(yearReference);
                System.IO.DirectoryInfo yearDirectory = new DirectoryInfo(directoryInWhichToSearch + yearFolder);
                foreach (var item in yearDirectory.GetFileSystemInfos("*" + jobNumber + "*"))
                {
                    folderPath = item.FullName;
                }
            }
            catch
            {

            }
            return folderPath;
        }
        #endregion










        #region Arrays/Dictionaries
        /// <summary>
        /// Housing and Forensic look the builder code up in the matching code array and read the
        /// name at the same index, so each code array must line up with its names array. Any other
        /// department, listed or not, yields "".
        /// </summary>
        private string GetBuilderReference(string departmentReference, string builderCode, string[] forensicBuilderCodes, string[] forensicBuilderNames, string[] housingBuildingCodes, string[] housingBuilderNames)
        {
            string builderReference = "";
            switch (departmentReference)
            {
                case "Housing":
                    builderReference = housingBuilderNames[CompareTwoStringArrays(builderCode, housingBuildingCodes, housingBuilderNames)];
                    break;
                case "Forensic":
                    builderReference = forensicBuilderNames[CompareTwoStringArrays(builderCode, forensicBuilderCodes, forensicBuilderNames)];
                    break;
                case "General Job":
                    builderReference = "";
                    break;
                case "Quote":
                    builderReference = "";
                    break;
            }

            return builderReference;
        }

        /// <summary>
        /// Scans the whole array without stopping, so with duplicate codes the last matching index
        /// is returned; no match returns -1. The second array is not read.
        /// </summary>
        private int CompareTwoStringArrays(string input, string[] a, string[] b)
        {
            int reference = -1;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] == input)
                {
                    reference = i;
                }
            }

            return reference;
        }
        #endregion

        /// <summary>
        /// Parses the job number as an int, falling back to 0 when parsing fails, so non-numeric
        /// input yields "0" parts. For "Normal", 12345 gives ["1", "2345"]: the first part is the
        /// number divided by 10000, the second is the remainder. The other branch divides by 1000
        /// and subtracts 200 for the first part, then subtracts that part times 10000 from the
        /// number.
        /// </summary>
        private string[] SplitInputtedJobNumber(string jobNumber, string jobNumberType)
        {
            string[] outputArray = new string[2];
            int numericJobNumber;
            try
            {
                numericJobNumber = int.Parse(jobNumber);
            }
            catch
            {
                numericJobNumber = 0;
            }
            if (jobNumberType == "Normal")
            {
                outputArray[0] = (numericJobNumber / 10000).ToString();
                outputArray[1] = (numericJobNumber - (int.Parse(outputArray[0]) * 10000)).ToString();
            }
            else
            {
                outputArray[0] = (numericJobNumber / 1000 - 200).ToString();
                outputArray[1] = (numericJobNumber - (int.Parse(outputArray[0]) * 10000)).ToString();
            }
            return outputArray;
        }
        /// <summary>
        /// Classifies by character count only: "1234567" (seven characters) gives "Old", while
        /// "123456" gives "New".
        /// </summary>
        private string DetermineFolderType(string jobNumber)
        {
            string workingValue = "";
            if (jobNumber.Length > 6)
            {
                workingValue = "Old";
            }
            else
            {
                workingValue = "New";
            }
            return workingValue;
        }
        
        /// <summary>
        /// A process-wide switch shared by all callers; ShowMessages defaults to false, so Info and
        /// Warn do nothing until something turns it on.
        /// </summary>
        public static class IndexDebug
        {
            
            public static bool ShowMessages { get; set; }
            

            public static void Info(string message)
            {
                if (!ShowMessages) return;
                MessageBox.Show(message, "Job Index", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            public static void Warn(string message)
            {
                if (!ShowMessages) return;
                MessageBox.Show(message, "Job Index", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Repeats the cache lookup from StartUpAsync as a reusable object, reporting each step
        /// through an optional log delegate and optional message boxes.
        /// </summary>
        public sealed class JobFolderLocator
        {
            private readonly Action<string>? _log;
            private readonly bool _showMessages;

            public JobFolderLocator(Action<string>? log = null, bool showMessages = true)
            {
                _log = log;
                _showMessages = showMessages;
            }

            /// <summary>
            /// The log delegate is called before the dialog, so logging still happens when
            /// showMessages is false.
            /// </summary>
            private void Msg(string text, string title = "Job Folder Lookup")
            {
                _log?.Invoke(text);
                if (_showMessages)
                    MessageBox.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Information);
            }

            /// <summary>
            /// Builds the whole cache first when its file is missing or it holds no containers,
            /// then looks up once, refreshes only this job number's slice on a miss, and retries
            /// once. Returns the found path, or "" when both attempts fail.
            /// </summary>
            public async Task<string> GetMainFolderPathAsync(string jobNumber)
            {
                App.AppServices.EnsureJobCacheCreated();

                // If cache missing or empty, build it (with progress)
                if (!App.AppServices.JobCache.CacheFileExists() || App.AppServices.JobCache.ContainerCount == 0)
                {
                    Msg("Cache missing or empty.\n\nBuilding container cache now…");
                    await App.AppServices.JobCacheRunner.BuildCacheWithProgressWindowAsync();
                    Msg("✅ Cache build complete.\n\nTrying lookup again…");
                }

                // First attempt
                var first = App.AppServices.JobCache.FindOrDedupe(jobNumber, log: _log);
                // Unlike StartUpAsync this accepts any non-empty result without checking that the
                // directory still exists.
                if (!string.IsNullOrEmpty(first))
                {
                    Msg($"✅ Job folder found:\n\n{first}", "FOUND");
                    return first;
                }

                // Miss → refresh ONLY that container slice
                Msg("⚠ Job not found.\n\nRefreshing cache and searching again…");
                await App.AppServices.JobCacheRunner.RefreshForJobNumberWithProgressWindowAsync(jobNumber);

                // Retry once
                var second = App.AppServices.JobCache.FindOrDedupe(jobNumber, log: _log);
                if (!string.IsNullOrEmpty(second))
                {
                    Msg($"✅ Job folder found after refresh:\n\n{second}", "FOUND");
                    return second;
                }

                Msg($"❌ Job number not found.\n\nNo matching folder located.", "NOT FOUND");
                // An empty string rather than null signals failure, so callers should test with
                // string.IsNullOrEmpty.
                return "";
            }
        }

    }
}
