/*
 * Holds one company's settings: project roots, folder paths, custom variable and sub-folder
 * shortcut definitions, eleven paired status colours and labels, contact profiles, and lists of
 * websites, spreadsheets and custom emails, plus a web field config. Every property has a public
 * setter and a non-null default, so a newly constructed instance can be used before any values are
 * assigned, and no member here validates or links the values to each other.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LittleHelper.Scripts
    {
    public class CompanyProfile
        {
        public string ProfileName { get; set; } = "Company Profile";
        public string ProfileDescription { get; set; } = "";
        public string SchemaVersion { get; set; } = "1.0";

        public List<ProjectRoot> ProjectRoots { get; set; } = new List<ProjectRoot>();

        // Folder structure
        public string GeneratorFolderPath { get; set; } = "";
        /// <summary>
        /// The sub-paths are stored apart from the generator folder path and nothing here joins
        /// them, so callers decide how they combine.
        /// </summary>
        public string ConstructionSubPath { get; set; } = "";
        public string CorrespondenceSubPath { get; set; } = "";
        public string CurrentSubPath { get; set; } = "";
        public string MarkupsSubPath { get; set; } = "";
        public string QASubPath { get; set; } = "";
        public string IncomingFolderPath { get; set; } = "";
        public string TemplateFolderPath { get; set; } = "";

        // Custom variables
        public List<CustomVarDefinition> CustomVarDefinitions { get; set; } = new List<CustomVarDefinition>();

        // Sub-folder shortcuts
        public List<SubFolderShortcutDefinition> SubFolderShortcuts { get; set; } = new List<SubFolderShortcutDefinition>();

        // Status colors
        public string Status0Color { get; set; } = "#FFD3D3D3";
        /// <summary>
        /// Colours are eight-digit hex strings with the alpha byte first; each StatusNColor pairs
        /// with the StatusNLabel of the same index, covering indexes 0 to 10.
        /// </summary>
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

        // Status labels
        public string Status0Label { get; set; } = "Status 0";
        /// <summary>
        /// Labels default to "Status N" with the same index as their colour, so an unedited profile
        /// shows plain numbered statuses.
        /// </summary>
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

        public string Form15TreeText { get; set; } = "";

        /// <summary>
        /// These four collections raise change notifications on add and remove, unlike the List
        /// properties above; the lower-case names are kept as they stand.
        /// </summary>
        public ObservableCollection<ContactProfile> ContactProfiles { get; set; } = new ObservableCollection<ContactProfile>();
        public ObservableCollection<WebsiteInfo> websiteList { get; set; } = new ObservableCollection<WebsiteInfo>();
        public ObservableCollection<QuickFileLink> spreadsheetList { get; set; } = new ObservableCollection<QuickFileLink>();
        public ObservableCollection<CustomEmailInfo> customEmailList { get; set; } = new ObservableCollection<CustomEmailInfo>();
        public WebFieldConfig WebFieldConfig { get; set; } = new WebFieldConfig();
        }
    }
