/*
 * Defines the data shapes that hold a user's saved settings and records, built for Newtonsoft.Json
 * as the attributes on UserPreferences show. UserPreferences carries paths, shortcut lists, theme
 * colours stored as hex text, contact details, window positions and nested Pomodoro settings; its
 * three legacy properties forward to the first ProjectRoots entry and create that entry on write.
 * UserEntries gathers the user's timesheet, CRM, project, task and drawing records. ColorHex turns
 * the colour strings into WPF Colors and back, and the small shortcut and variable classes are
 * list items whose ToString falls back to "(unnamed)" for display.
 */
using LittleHelper.Prompts;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace LittleHelper.Scripts
{
    /// <summary>
    /// Property initialisers set the defaults a new user sees; as Newtonsoft.Json builds this
    /// object with its constructor and then sets only the members found in the file, a key missing
    /// from an older file keeps its default here.
    /// </summary>
    public class UserPreferences
    {
        public string Name { get; set; }
        public string Company { get; set; }
        public string userName { get; set; }

        // LEGACY FIELD - reads and writes ProjectRoots[0]
        // via the EnsureFirstRoot helper below.
        public string ProjectDirectory
        {
            // With ProjectRoots null, ProjectRoots?.Count is null and null > 0 is false, so an
            // absent or empty list yields "" rather than throwing.
            get => ProjectRoots?.Count > 0 ? ProjectRoots[0].Directory : "";
            // Writing on an empty list first adds a root, so setting ProjectDirectory alone yields
            // a one-item list; a null value is stored as "".
            set { EnsureFirstRoot(); ProjectRoots[0].Directory = value ?? ""; }
        }

        // LEGACY FIELD
        public int MaxIndexDepth
        {
            // Returns 0 when there is no root yet.
            get => ProjectRoots?.Count > 0 ? ProjectRoots[0].MaxIndexDepth : 0;
            set { EnsureFirstRoot(); ProjectRoots[0].MaxIndexDepth = value; }
        }

        // LEGACY FIELD
        public string ExampleJobFolder
        {
            get => ProjectRoots?.Count > 0 ? ProjectRoots[0].ExampleJobFolder : "";
            set { EnsureFirstRoot(); ProjectRoots[0].ExampleJobFolder = value ?? ""; }
        }

        // Ensures ProjectRoots is initialised and has at least one entry
        private void EnsureFirstRoot()
        {
            // ProjectRoots has a public setter, so it can be null after an assignment or a file
            // holding null; both the null and the empty case are covered before index 0 is
            // written.
            if (ProjectRoots == null) ProjectRoots = new List<ProjectRoot>();
            if (ProjectRoots.Count == 0) ProjectRoots.Add(new ProjectRoot());
        }
        /// <summary>
        /// Order matters: index 0 backs ProjectDirectory, MaxIndexDepth and ExampleJobFolder, so
        /// reordering or removing the first item changes what those return. A loaded file replaces the
        /// list, so the first root the legacy setters make while reading is not kept beside the saved ones.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(ObjectCreationHandling = Newtonsoft.Json.ObjectCreationHandling.Replace)]
        public List<ProjectRoot> ProjectRoots { get; set; } = new List<ProjectRoot>();

        /// <summary>
        /// These lists keep the default creation handling, which fills the list made by the
        /// initialiser; since that list starts empty, only the loaded items end up in it.
        /// </summary>
        public List<SubFolderShortcutDefinition> SubFolderShortcuts { get; set; } = new List<SubFolderShortcutDefinition>();
        public List<ProjectShortcutPreset> ProjectShortcutPresets { get; set; } = new List<ProjectShortcutPreset>();
        public string ProjectFolderTemplatePath { get; set; } = "";
        public string IssuedSubPath { get; set; } = "";
        public string IncomingFolderPath { get; set; } = "";

        /// <summary>
        /// The same handling reuses this instance when a file is loaded, so Pomodoro settings
        /// absent from the file keep the PomodoroSettings defaults.
        /// </summary>
        public PomodoroSettings Pomodoro { get; set; } = new PomodoroSettings();
        public bool HasCompletedFirstRun { get; set; }
        /// <summary>
        /// No initialiser: this and localSaveLocation stay null until set or loaded.
        /// </summary>
        public string ServerSaveLocation { get; set; }
        public string localSaveLocation { get; set; }

        // Firebase refresh token — excluded from JSON serialisation
        [Newtonsoft.Json.JsonIgnore]
        public string FirebaseRefreshToken { get; set; }

        // Firebase UID for current user
        public string FirebaseUid { get; set; }

        // Last login email
        public string LastLoginEmail { get; set; }

        // Persistent device ID
        public string DeviceId { get; set; }
        public string GeneratorFolderPath { get; set; }
        public string ConstructionSubPath { get; set; }
        public string CorrespondenceSubPath { get; set; }
        public string CurrentSubPath { get; set; }
        public string MarkupsSubPath { get; set; }
        public string QASubPath { get; set; }
        /// <summary>
        /// The four TaskView slots have no initialiser and stay null until assigned, so readers
        /// need a null check before using x, y or zoom.
        /// </summary>
        public TaskView taskViewOne { get; set; }
        public TaskView taskViewTwo { get; set; }
        public TaskView taskViewThree { get; set; }
        public TaskView taskViewFour { get; set; }

        /// <summary>
        /// Null unless a file or caller supplies it; indexing it before then throws.
        /// </summary>
        public List<bool> FeatureEnabled { get; set; }

        public List<string> LastSelectedResourcingTeamIds { get; set; } = new List<string>();
        public int ActiveContactProfileIndex { get; set; }

        public string CompanyDbFolderPath { get; set; } = "";
        public string MyResourceId { get; set; } = "";

        // Shared library / company-library folder.
        // Default blank.
        public string ReferenceLibraryFolderPath { get; set; } = "";

        // Named library locations
        public List<TemplateLibraryLocation> TemplateLibraryLocations { get; set; } = new List<TemplateLibraryLocation>();

        // Raw path to the Templates folder
        public string TemplateFolderPath { get; set; } = System.IO.Path.Combine(App.UserInfoFolderLocation, "Templates");

        // Launcher library shortcuts
        public List<LibraryShortcut> LibraryShortcuts { get; set; } = new List<LibraryShortcut>();
        #region theme stuff

        /// <summary>
        /// Theme colours are text that ColorHex.FromHex parses through WPF's ColorConverter, which
        /// accepts both six-digit "#RRGGBB" and eight-digit "#AARRGGBB" forms.
        /// </summary>
        public string backgroundColour { get; set; } = "#000000";
        public string foregroundColour { get; set; } = "#FFFFFF";
        public string iconColour { get; set; } = "#FFFFFF";
        public string BarOrientationSetting { get; set; } = "Horizontal";

        /// <summary>Bar preference only.
        /// 1.0 = 100%, 0.9 = 90%, 1.1 = 110%.</summary>
        public double BarScaleSetting { get; set; } = 1.0;

        /// <summary>
        /// Status colours 0 to 10 pair with Status labels 0 to 10, eleven of each; the leading FF
        /// in each default is a fully opaque alpha, as in "#FFD3D3D3".
        /// </summary>
        public string Status0Color { get; set; } = "#FFD3D3D3";
        public string Status1Color { get; set; } = "#FF90EE90";
        public string Status2Color { get; set; } = "#FFADD8E6";
        public string Status3Color { get; set; } = "#FFFFFFE0";
        public string Status4Color { get; set; } = "#FFF08080";
        public string Status5Color { get; set; } = "#FF20B2AA";
        public string Status6Color { get; set; } = "#FFFFB6C1";
        public string Status7Color { get; set; } = "#FFB0C4DE";
        public string Status8Color { get; set; } = "#FF9370DB";
        public string Status9Color { get; set; } = "#FFDB7093";
        public string Status10Color { get; set; } = "#FFFFFFFF";
        public string Form15TreeText { get; set; } = "";
        public string Status0Label { get; set; } = "Status 0";
        public string Status1Label { get; set; } = "Status 1";
        public string Status2Label { get; set; } = "Status 2";
        public string Status3Label { get; set; } = "Status 3";
        public string Status4Label { get; set; } = "Status 4";
        public string Status5Label { get; set; } = "Status 5";
        public string Status6Label { get; set; } = "Status 6";
        public string Status7Label { get; set; } = "Status 7";
        public string Status8Label { get; set; } = "Status 8";
        public string Status9Label { get; set; } = "Status 9";
        public string Status10Label { get; set; } = "Status 10";

        // CRM pipeline status colours (0-7)
        public string CrmStatus0Color { get; set; } = "#FFD3D3D3";
        /// <summary>
        /// CrmStatus1Color and CrmStatus5Color share the default "#FF90EE90", so Active and Closed
        /// Won look alike until one is changed.
        /// </summary>
        public string CrmStatus1Color { get; set; } = "#FF90EE90";
        public string CrmStatus2Color { get; set; } = "#FFADD8E6";
        public string CrmStatus3Color { get; set; } = "#FFFFE4B5";
        public string CrmStatus4Color { get; set; } = "#FFFFD700";
        public string CrmStatus5Color { get; set; } = "#FF90EE90";
        public string CrmStatus6Color { get; set; } = "#FFF08080";   // light red – Closed Lost
        public string CrmStatus7Color { get; set; } = "#FFE0E0E0";   // light grey – Inactive

        // CRM pipeline status labels
        public string CrmStatus0Label { get; set; } = "Lead";
        /// <summary>
        /// Eight CRM labels, 0 to 7, pair by number with the eight CrmStatus colours above.
        /// </summary>
        public string CrmStatus1Label { get; set; } = "Active";
        public string CrmStatus2Label { get; set; } = "Proposal";
        public string CrmStatus3Label { get; set; } = "Negotiating";
        public string CrmStatus4Label { get; set; } = "Dormant";
        public string CrmStatus5Label { get; set; } = "Closed Won";
        public string CrmStatus6Label { get; set; } = "Closed Lost";
        public string CrmStatus7Label { get; set; } = "Inactive";

        #endregion
        #region my contact details
        /// <summary>
        /// Contact fields default to "" rather than null, so a new user's details read as empty
        /// text.
        /// </summary>
        public string ContactNameFull { get; set; } = "";
        public string CompanyName { get; set; } = "";
        public string ContactPerson { get; set; } = "";
        public string BusinessPhone { get; set; } = "";
        public string Mobile { get; set; } = "";
        public string EmailAddress { get; set; } = "";
        public string PostalAddress { get; set; } = "";
        public string SuburbLocality { get; set; } = "";
        public string State { get; set; } = "";
        public string Postcode { get; set; } = "";
        public string LicenceClassOrRegistrationType { get; set; } = "";

        public string LicenceOrRegistrationNumber { get; set; } = "";
        #endregion

        /// <summary>
        /// Default position 100,100 until a saved value replaces it.
        /// </summary>
        public int xlocation { get; set; } = 100;
        public int ylocation { get; set; } = 100;

        public string startEnviroment { get; set; } = "Standard";

        /// <summary>
        /// ObservableCollection raises change notifications, so WPF lists bound to these update
        /// when items are added or removed.
        /// </summary>
        public ObservableCollection<WebsiteInfo> websiteList { get; set; } = new ObservableCollection<WebsiteInfo>();
        public ObservableCollection<QuickFileLink> spreadsheetList { get; set; } = new ObservableCollection<QuickFileLink>();
        public ObservableCollection<CustomEmailInfo> customEmailList { get; set; } = new ObservableCollection<CustomEmailInfo>();

        // Multi-contact profiles
        public ObservableCollection<ContactProfile> ContactProfiles { get; set; } = new ObservableCollection<ContactProfile>();

        // Generator — custom variable definitions (Name, DefaultValue, Description)
        public List<CustomVarDefinition> CustomVarDefinitions { get; set; } = new List<CustomVarDefinition>();
    }

    /// <summary>
    /// A variable definition shown in lists by Name; ToString returns "(unnamed)" for a null, empty
    /// or whitespace Name, so "   " displays as "(unnamed)".
    /// </summary>
    public class CustomVarDefinition
    {
        public string Name { get; set; } = "";
        public string DefaultValue { get; set; } = "";
        public string Description { get; set; } = "";

        public override string ToString() => string.IsNullOrWhiteSpace(Name) ? "(unnamed)" : Name;
    }

    /// <summary>
    /// Holds the user's records apart from UserPreferences; projects are kept in two separate
    /// collections, ProjectEntries and ArchivedProjectEntries.
    /// </summary>
    public class UserEntries
    {
        public ObservableCollection<TimeSheetEntry> timeSheetEntries { get; set; } = new ObservableCollection<TimeSheetEntry>();
        public ObservableCollection<CRMListInfo> cRMEntries { get; set; } = new ObservableCollection<CRMListInfo>();
        public ObservableCollection<ProjectListInfo> ProjectEntries { get; set; } = new ObservableCollection<ProjectListInfo>();
        public ObservableCollection<ProjectListInfo> ArchivedProjectEntries { get; set; } = new ObservableCollection<ProjectListInfo>();

        public List<TaskInfo> taskInfoEntries { get; set; } = new List<TaskInfo>();


        public List<LineInfo> lineInfoEntries { get; set; } = new List<LineInfo>();
        public List<EllipseInfo> ellipseInfoEntries { get; set; } = new List<EllipseInfo>();
        public List<ConnectorInfo> connectorInfoEntries { get; set; } = new List<ConnectorInfo>();
        /// <summary>
        /// A public field with no initialiser, unlike the lists above: it is null until assigned,
        /// though Newtonsoft.Json still reads and writes public fields.
        /// </summary>
        public List<RectangleInfo> rectangleInfoEntries;
    }

    /// <summary>
    /// A view position and zoom; a new TaskView has x, y and zoom all at 0.
    /// </summary>
    public class TaskView
    {
        public double x { get; set; }
        public double y { get; set; }
        public double zoom { get; set; }
    }

    public static class ColorHex
    {
        /// <summary>
        /// WPF's Color.ToString gives "#AARRGGBB", so opaque red becomes "#FFFF0000", text that
        /// FromHex reads back to the same Color.
        /// </summary>
        public static string ToHex(Color c) => c.ToString();
        /// <summary>
        /// The converter returns an object that is cast to Color; text it cannot parse raises an
        /// exception rather than giving a default colour.
        /// </summary>
        public static Color FromHex(string hex) => (Color)ColorConverter.ConvertFromString(hex);
    }

    /// <summary>
    /// Plain account fields; PaidUntilUtc is nullable so a missing date stays null instead of
    /// DateTime.MinValue.
    /// </summary>
    public class AccountInfo
    {
        public string Email { get; set; }
        public string Uid { get; set; }
        public string Plan { get; set; }
        public string Status { get; set; }
        public DateTime? PaidUntilUtc { get; set; }
        public bool CancelAtPeriodEnd { get; set; }
        public int AccessLevel { get; set; }
    }

    /// <summary>
    /// Stores a RelativePath, while ProjectSpecificShortcut and ProjectShortcutPreset store a
    /// FullPath; Label and ParentGroup are shared by all three.
    /// </summary>
    public class SubFolderShortcutDefinition
    {
        public string Label { get; set; } = "";
        public string RelativePath { get; set; } = "";
        public string ParentGroup { get; set; } = "";

        public override string ToString() => string.IsNullOrWhiteSpace(Label) ? "(unnamed)" : Label;
    }

    /// <summary>
    /// A single named, project-specific shortcut.  Stores the label, the parent group
    /// it renders under and the ABSOLUTE path to the target folder.
    /// </summary>
    public class ProjectSpecificShortcut
    {
        public string Label { get; set; } = "";

        // Which group this shortcut renders under.
        public string ParentGroup { get; set; } = "";

        // Absolute target folder
        public string FullPath { get; set; } = "";

        public override string ToString() => string.IsNullOrWhiteSpace(Label) ? "(unnamed)" : Label;
    }

    /// <summary>
    /// Same three properties as ProjectSpecificShortcut; UserPreferences.ProjectShortcutPresets
    /// holds these.
    /// </summary>
    public class ProjectShortcutPreset
    {
        public string Label { get; set; } = "";
        public string ParentGroup { get; set; } = "";
        public string FullPath { get; set; } = "";

        public override string ToString() => string.IsNullOrWhiteSpace(Label) ? "(unnamed)" : Label;
    }

    /// <summary>
    /// Defaults give 25-minute work and 5-minute rest sessions, with a 15-minute long break every 4
    /// sessions and a goal of 8 sessions.
    /// </summary>
    public class PomodoroSettings
    {
        public int WorkMinutes { get; set; } = 25;
        public int RestMinutes { get; set; } = 5;
        public bool EnableLongBreak { get; set; } = true;
        public int LongBreakEveryNSessions { get; set; } = 4;
        public int LongBreakMinutes { get; set; } = 15;
        public bool DisplayTimeInBox { get; set; } = true;
        public bool PlaySoundOnFinish { get; set; } = true;
        public bool ShowNotificationOnFinish { get; set; } = true;
        public bool AutoStartNextPhase { get; set; }
        public int DailySessionGoal { get; set; } = 8;
        public int SessionsCompletedToday { get; set; }
        public string LastSessionDate { get; set; } = "";
        /// <summary>
        /// Six-digit colours carry no alpha, and ColorConverter treats them as fully opaque.
        /// </summary>
        public string WorkColour { get; set; } = "#3CB043";
        public string RestColour { get; set; } = "#D93B3B";
        /// <summary>
        /// Separate from the window position in UserPreferences, starting at 150,150.
        /// </summary>
        public int xlocation { get; set; } = 150;
        public int ylocation { get; set; } = 150;
        public bool OpenOnStartup { get; set; }
    }
}
