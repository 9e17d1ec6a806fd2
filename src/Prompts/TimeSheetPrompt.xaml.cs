/*
 * Holds the field state and small shared helpers of a WPF window whose controls, grouped by the
 * section comments, cover timesheet, tasks, project, company, CRM, settings and account areas.
 * Drag, pan, zoom, Gantt, forecast and resource-grid state live here as private fields that the
 * window's handlers share across calls, so each drag or edit is a sequence of handler calls
 * reading and writing the same fields. The constructor only loads the markup. The company database
 * behind Repo is created on the first read that finds a valid folder, and that instance is then
 * reused. ShowLoading and HideLoading switch one overlay, OpenFolderInExplorer checks a path
 * before passing it on, and Win32 imports read key state and cursor position directly.
 */
using LittleHelper.Data;
using LittleHelper.Scripts;
using Google.Cloud.Firestore;
using Microsoft.Web.WebView2.Core;
using Ookii.Dialogs.Wpf;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content.Objects;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Dynamic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using WinForms = global::System.Windows.Forms;

namespace LittleHelper.Prompts
{
    public partial class TimeSheetPrompt : Window
    {
        // ── Resourcing ────────────────────────────────────────────────────────
        private DateTime _resourcingWeekStart;
        private LittleHelper.Scripts.TeamRecord? _editableResourcingTeam;
        private LittleHelper.Scripts.ResourcingWeekData? _resourcingWeekData;
        private bool _resourcingIsDirty;
        private DateTime _loadedResourcingWeek;
        private int _resourcingLoadSeq;

        // ── Deliverables Gantt ────────────────────────────────────────────────
        private const double GANTT_DAY_W = 32.0;
        /// <summary>
        /// With GANTT_DAY_W at 32, a seven-day span measures 7 × 32 = 224 across. One row plus its
        /// gap is 26 + 3 = 29, and a 16-high bar leaves 10 of the 26-high row unfilled.
        /// </summary>
        private const double GANTT_ROW_H = 26.0;
        private const double GANTT_ROW_GAP = 3.0;
        private const double GANTT_BAR_H = 16.0;
        private const double GANTT_HANDLE = 8.0;
        /// <summary>
        /// WPF measures layout in units of 1/96 inch, so output at 150 DPI carries 150 / 96 =
        /// 1.5625 pixels per unit; a canvas 320 units wide, for example, comes out 500 pixels wide.
        /// </summary>
        private const double GANTT_EXPORT_DPI = 150.0;

        private DeliverableItem? _delivDragItem;
        private System.Windows.Point _delivDragStart;
        private DispatcherTimer? _delivScrollTimer;
        private double _delivScrollDirection;
        private int _delivLastMouseZ;
        private bool _delivWheelScrolling;

        /// <summary>
        /// Holds None, the first and therefore zero value of GanttDragMode, until something assigns
        /// it, because the field has no initializer.
        /// </summary>
        private GanttDragMode _ganttDragMode;
        private DeliverableItem? _ganttDragItem;
        private DateTime _ganttDragOriginDate;
        private double _ganttDragOriginX;
        private DateTime _ganttStart;
        private DispatcherTimer? _buildGanttDebounce;

        /// <summary>
        /// Starts as an empty list rather than null, so enumerating or counting it before anything
        /// fills it yields nothing instead of throwing.
        /// </summary>
        private List<DeliverableItem> _allItemsCache = new();

        private DeliverableItem? _ganttTargetDragItem;
        private double _ganttTargetDragOriginX;
        private DateTime _ganttTargetDragOriginDate;
        /// <summary>
        /// The tuple elements are unnamed, so code reading the two dates must use Item1 and Item2.
        /// The field stays null until a dictionary is assigned.
        /// </summary>
        private Dictionary<string, (DateTime, DateTime)>? _ganttCtrlDragSnapshot;
        private DateTime _ganttBuiltStart;
        private DateTime _ganttBuiltEnd;
        private bool _ganttCanvasChromeBuilt;

        /// <summary>
        /// Public and mutable: any other type holding this window can add to, clear or replace
        /// these lists, so no invariant on their contents can rest on this class alone.
        /// </summary>
        public List<TaskInfo> taskInfoEntries = new List<TaskInfo>();
        public List<LineInfo> lineInfoEntries = new List<LineInfo>();

        public List<TaskInfo> OLD_taskInfoEntries = new List<TaskInfo>();
        public List<LineInfo> OLD_lineInfoEntries = new List<LineInfo>();
        public List<RectangleInfo> OLD_rectangleInfoEntries = new List<RectangleInfo>();

        /// <summary>
        /// None of these path strings has an initializer, so each holds null until assigned, even
        /// though the declared type is a non-nullable string.
        /// </summary>
        private string timesheetFilePath; // Declare at class level
        private string ProjectFilePath; // Declare at class level
        private string crmFilePath; // Declare at class level
        private string taskFilePath;
        private string taskLinesFilePath;

        private const string MANUAL_BACKUP_SUFFIX = ".manual_backup";

        /// <summary>
        /// Also null until assigned, like the drag-related CRM references that follow.
        /// </summary>
        private CRMListInfo _currentCompany;


        // ── CRM ───────────────────────────────────────────────────────────────
        private EmployeeInfo _draggedEmployee;
        private CRMListInfo _draggedEmployeeParent;
        private Border _draggedEmployeeBorder;

        public Color status_1_colour = Colors.Transparent;
        private bool currentlyTiming = false;



        public jobInfo _currentJobInfo = null;


        private DateTime _currentWeekStart;

        private TextBlock WeekDisplayTextBlock; // Declare at class level for direct access



        // ── Timesheet Sorting ─────────────────────────────────────────────────
        private GridViewColumnHeader listViewSortCol = null;
        private SortAdorner listViewSortAdorner = null;

        // ── Live ICollectionView references
        private ICollectionView _jobView;
        private ICollectionView _crmView;


        // ── Kanban Board ──────────────────────────────────────────────────────
        private bool _isInitializingStatusPickers = false;




        private bool _jobTaskIsPanning = false;
        private System.Windows.Point _jobTaskPanStartPoint;
        private System.Windows.Point _jobTaskPanScrollStart;

        private Border activeRect = null;
        private System.Windows.Point dragStartOffset;

        // ── Zoom constants ────────────────────────────────────────────────────
        private const double zoomStep = 0.1;
        /// <summary>
        /// Stepping by zoomStep covers the range from 0.5 to 3.0 in (3.0 − 0.5) / 0.1 = 25 steps.
        /// Repeated addition of 0.1 in double arithmetic does not land exactly on these limits, so
        /// a comparison against zoomMin or zoomMax needs clamping rather than an equality test.
        /// </summary>
        private const double zoomMin = 0.5;
        private const double zoomMax = 3.0;
        private DispatcherTimer? _teamPollTimer;

        private bool isPanning = false;
        private System.Windows.Point panStartPoint;
        private System.Windows.Point scrollStartOffset;

        // Drawing state
        private System.Windows.Point? _startPoint = null;

        /// <summary>
        /// Line, Rectangle and Ellipse in these fields are the WPF shape types brought in by the
        /// System.Windows.Shapes import. Each preview and selected field starts null.
        /// </summary>
        private Line _previewLine = null;

        private Line _selectedLine = null;

        private Rectangle _previewRectangle = null;

        private Rectangle _selectedRectangle = null;

        private Ellipse _previewEllipse = null;

        private Ellipse _selectedEllipse = null;

        // Shape move state
        private bool _isMovingShape = false;
        private System.Windows.Point _shapeStartPoint;
        private System.Windows.Point _shapeDragOffset;

        // Arrow state
        private Border _arrowSourceBorder = null;

        private Ellipse _activeHandle = null;
        private bool _isResizing = false;
        private const double HANDLE_SIZE = 10;


        /// <summary>
        /// Holds only a file name with no folder, so any use has to combine it with a directory;
        /// DB_FILE_NAME below is the same.
        /// </summary>
        private const string TEMPLATES_FILENAME = "DeliverableTemplates.json";


        private bool _suppressPropagation;

        private int _delivCurrentDepth = 0;








        private const string DB_FILE_NAME = "projects.db";

        /// <summary>
        /// Row height, row gap, bar height and handle size repeat the Gantt values 26, 3, 16 and 8.
        /// The horizontal unit is 80 per week here, against 32 per day there, so a week is 80 wide
        /// in this layout but 224 in the Gantt.
        /// </summary>
        private const double FC_WEEK_W = 80.0;
        private const double FC_ROW_H = 26.0;
        private const double FC_ROW_GAP = 3.0;
        private const double FC_BAR_H = 16.0;
        private const double FC_HANDLE = 8.0;

        private bool _companyTabInitialised;
        private bool _companyDbConnecting;

        /// <summary>
        /// Backing field for the Repo property below. It stays null until Repo finds an existing
        /// folder, and once set it is never cleared in this file.
        /// </summary>
        private LittleHelper.Data.CompanyRepository? _repo;
        private bool _showArchived;
        private LittleHelper.Scripts.ProjectRecord? _editingProject;
        private bool _isNewProposal;
        private bool _dbEditorShowingResources;
        private bool _companyDbUnreachable;
        private LittleHelper.Scripts.ProjectRecord? _forecastProject;
        private LittleHelper.Scripts.ForecastData? _forecastData;
        private LittleHelper.Scripts.ForecastPhase? _forecastActivePhase;
        private LittleHelper.Scripts.ForecastSubPhase? _forecastActiveSubPhase;

        // ── Forecast drag state ───────────────────────────────────────────────
        private FcDragMode _fcDragMode = FcDragMode.None;
        private LittleHelper.Scripts.ForecastSubPhase? _fcDragSubPhase;
        private double _fcDragOriginX;
        private int _fcDragOriginWeek;

        private bool _timeTabLoaded;
        private const double COST_BAR_TOTAL_WIDTH = 400.0;
        private const string NoTemplateOption = "— None (no template) —";

        // ── DB Editor Settings panel ──────────────────────────────────────
        private LittleHelper.Scripts.ResourceRecord? _dbSettingsPendingResource;

        private bool _resourcesTabLoaded;

        // ── panel state ──────────────────────────────────────────────────
        private ResourceGridMode _resourceGridMode = ResourceGridMode.Week;
        private DateTime _resourceGridWeekStart;
        private DateTime _resourceGridDay;

        private DateTime? _pendingBookingStart;
        private DateTime? _pendingBookingEnd;
        private string? _pendingBookingColumnResourceId;

        private ScrollViewer? _resourceGridScroller;
        private Border? _resBookingFormHost;

        // ── time slot geometry ────────────────────────────────────────────
        private const double RES_ROW_H = 24.0;   // px per 30-min slot
        /// <summary>
        /// With a 56-wide time column and 130 per resource column, a row of five resource columns
        /// measures 56 + 5 × 130 = 706 across. At 24 per 30-minute slot, a whole day of 48 slots
        /// stands 1152 high below the 32-high header.
        /// </summary>
        private const double RES_TIME_COL_W = 56.0;   // px for the time label column
        private const double RES_COL_W = 130.0;  // px per resource column
        private const double RES_HEADER_H = 32.0;   // px for column name header
        /// <summary>
        /// A booking from 9:00 to 10:30 spans 90 / 30 = 3 slots, which is 3 × RES_ROW_H = 72 high.
        /// Times that do not fall on a 30-minute boundary do not map to a whole slot.
        /// </summary>
        private const int RES_SLOT_MINUTES = 30;

        private Button? _clearSelectionBtn;
        private Border? _resourceLoadingOverlay;

        // ── Config tab (Company Forecasting Gantt) ────────────────────────────
        private const double CFG_COL_W = 80.0;   // px per weekly column
        /// <summary>
        /// At CFG_COL_W = 80 per weekly column, thirteen weeks measure 13 × 80 = 1040 across, not
        /// counting the 240-wide label column.
        /// </summary>
        private const double CFG_ROW_H = 44.0;
        private const double CFG_HEADER_H = 48.0;
        private const double CFG_LABEL_W = 240.0;
        private const double CFG_TOTAL_W = 80.0;
        private const double CFG_MONTH_TOT = 70.0;
        private const double CFG_FOOTER_H = 36.0;
        private const int CFG_OVER_DAYS = 20;

        /// <summary>
        /// Defaults to Project, the first member of CfgViewMode; _resourceGridMode above likewise
        /// defaults to Week.
        /// </summary>
        private CfgViewMode _cfgViewMode = CfgViewMode.Project;
        private LittleHelper.Scripts.CompanyForecastResult? _cfgResult;
        private bool _cfgLoaded;
        /// <summary>
        /// Unlike the lists above, this set has no initializer and is null until assigned, so code
        /// reading it has to allow for null.
        /// </summary>
        private HashSet<string> _cfgResourceFilter;
        private DispatcherTimer? _cfgRenderDebounce;

        private double _cfgHeaderOffset;
        private bool _jobTaskIsDragging;
        private Border? _jobTaskDraggedBorder;
        private System.Windows.Point _jobTaskDragOffset;

        /// <summary>
        /// Null until assigned, as this field has no initializer.
        /// </summary>
        private LocalTimesheetRepository _localTsRepo;

        // ── Settings ──────────────────────────────────────────────────────────
        private bool _loadingSettingsColours;


        private bool _isLoadingSettings = true; // Set to true initially
        private LittleHelper.Scripts.ContactProfile? _currentProfile;
        private bool _isLoadingProfile;

        private System.Windows.Point _dragStartPoint;
        private bool _isMouseDown;
        private ProjectListInfo _dragItem;

        private System.Windows.Point _panStart;
        private bool _isPanning;

        private System.Windows.Point _subtaskDragStart;
        private ListSortDirection _statusSortDir = ListSortDirection.Ascending;

        private System.ComponentModel.ICollectionView _archiveView;

        private ListSortDirection _crmSortDir = ListSortDirection.Ascending;

        private System.Windows.Point _varDefDragStart;
        private System.Windows.Point _shortcutDragStart;
        private ProjectListInfo _draggedProject;
        private bool _dragFromHandle;
        private Border? _currentDropHighlight;

        // ── Window chrome ─────────────────────────────────────────────────────
        internal Button minimize_Btn;
        /// <summary>
        /// These internal control fields, like all those that follow, are visible to any type in
        /// the same assembly. Each holds null until something assigns it.
        /// </summary>
        internal Button maximize_Btn;
        internal Button Close_Btn;
        internal RadioButton Timesheet_RB;
        internal Border Overlay_CompanyTab;
        internal Button ConnectionToggle;
        internal Button Backup_BTN;
        internal Button Restore_BTN;

        // ── Timesheet tab ─────────────────────────────────────────────────────
        internal Grid Timesheet_Tab;
        internal Button PrevWeek_Btn;
        internal Button WeekList_Btn;
        internal Button Today_Btn;
        internal Button PublishWeek_BTN;
        internal Button NextWeek_Btn;
        internal TextBlock Mon_Header_Day;
        internal TextBlock Mon_Header_Date;
        internal TextBlock Tue_Header_Day;
        internal TextBlock Tue_Header_Date;
        internal TextBlock Wed_Header_Day;
        internal TextBlock Wed_Header_Date;
        internal TextBlock Thu_Header_Day;
        internal TextBlock Thu_Header_Date;
        internal TextBlock Fri_Header_Day;
        internal TextBlock Fri_Header_Date;
        internal TextBlock Sat_Header_Day;
        internal TextBlock Sat_Header_Date;
        internal TextBlock Sun_Header_Day;
        internal TextBlock Sun_Header_Date;
        internal Button AddLine_Btn;

        // ── Tasks tab ─────────────────────────────────────────────────────────
        internal Grid Tasks_Tab;
        internal Button HowToUse_BTN;
        internal Popup HowToUse_Popup;
        internal Button View1Button;
        internal Button View2Button;
        internal Button View3Button;
        internal Button View4Button;
        internal ToggleButton ToggleLineDrawing;
        internal ToggleButton ToggleBorderDrawing;
        internal ToggleButton ToggleFilledRectangleDrawing;
        internal ToggleButton ToggleEllipseDrawing;
        internal ToggleButton ToggleTitlePlacement;
        internal ToggleButton ToggleArrowLinking;
        internal Border CurrentColor_Swatch;

        // ── Project tab ───────────────────────────────────────────────────────
        internal Grid Project_Tab;
        internal RadioButton TabProjects;
        internal Grid ProjectListPanel;
        internal ToggleButton ViewToggleButton;
        internal Button SaveProject_BTN;
        internal Button ExportProjectList_BTN;
        internal TextBox txtFilter;
        internal TextBox DescriptionFilter;
        internal Button ClearFilter_BTN;
        internal Button StatusHeaderButton;
        internal TextBlock StatusSortArrow;
        internal Border FilterActiveBanner;
        internal ListView InlineArchiveListView;
        internal ScrollViewer KanbanBoardContainer;
        internal ItemsControl KanbanItemsControl;
        internal Grid ArchivePanel;
        internal TextBox ArchiveSearchBox;
        internal ListView ArchiveListView;
        internal Grid ProjectAreaLoading_Grid;
        internal TextBlock ProjectAreaLoading_TB;
        internal ProgressBar ProjectAreaLoading_PB;

        // ── Project space ─────────────────────────────────────────────────────
        internal Grid ProjectSpace_Grid;
        internal TextBox PI_JobNumber_TB;
        internal TextBox PI_JobName_TB;
        internal TextBox PI_JobClient_TB;
        internal TextBox PI_Department_TB;
        internal TextBox PI_MainFolderPath_TB;
        internal TextBox PI_ConstructionFolder_TB;
        internal TextBox PI_CurrentDrawings_TB;
        internal TextBox PI_Correspondence_TB;
        internal TextBox PI_CurrentFolder_TB;
        internal TextBox PI_MarkupsFolder_TB;
        internal TextBox PI_IncomingFolder_TB;
        internal TextBox PI_QASubfolder_TB;
        internal ScrollViewer JobTask_ScrollViewer;
        internal Canvas JobTask_Canvas;
        internal Button PI_OpenInMap_BTN;
        internal StackPanel QuickTools_ProButtons;
        internal Button Who_SendEmail_BTN;
        internal Border Overlay_QuickTools;
        internal DataGrid PI_ProjectShortcutsGrid;
        internal TextBox PI_NewShortcutLabelBox;
        internal TextBox PI_NewShortcutGroupBox;
        internal TextBox PI_NewShortcutPathBox;
        internal TextBlock PI_SubShortcuts_Empty;
        internal ItemsControl PI_SubShortcuts_List;
        internal TextBlock PI_CustomVars_Empty;
        internal ItemsControl PI_CustomVars_List;
        internal TextBlock PI_WebVars_Empty;
        internal ItemsControl PI_WebVars_List;
        internal RowDefinition Deliv_GanttRow;
        internal RowDefinition Deliv_SplitterRow;
        internal RowDefinition Deliv_ListRow;
        internal Button Deliv_Add_BTN;
        internal ToggleButton Deliv_ListToggle_BTN;
        internal CheckBox Deliv_ShowFullLabels_CB;
        internal TextBlock Deliv_Status_TB;
        internal ComboBox Deliv_Template_CMB;
        internal ScrollViewer Gantt_MonthScroller;
        internal Canvas Gantt_MonthHeader;
        internal ScrollViewer Gantt_DayScroller;
        internal Canvas Gantt_DayHeader;
        internal ScrollViewer Gantt_ScrollViewer;
        internal Grid Gantt_InnerGrid;
        internal Canvas Gantt_Canvas;
        internal ScrollViewer Deliv_ListScrollViewer;
        internal ItemsControl Deliv_ItemsControl;
        internal TextBox Who_Client_BusinessNo_TB;
        internal TextBox Who_Client_Phone_TB;
        internal TextBox Who_Client_Email_TB;
        internal TextBox Who_Client_Street_TB;
        internal TextBox Who_Client_CityState_TB;
        internal TextBox Who_Client_Postcode_TB;
        internal ItemsControl Who_KeyContactsPanel;

        // ── Company tab ───────────────────────────────────────────────────────
        internal Grid Company_Loading_Grid;
        internal TextBlock Company_Loading_TB;
        internal RadioButton CompanyTab_Forecast_RB;
        internal WrapPanel Company_DeptFilter_Panel;
        internal WrapPanel Company_TypeFilter_Panel;
        internal WrapPanel Company_TeamFilter_Panel;
        internal Grid CompanyContent_Forecast;
        internal Button Cfg_ProjectView_BTN;
        internal Button Cfg_ResourceView_BTN;
        internal Button Cfg_ResourceFilter_BTN;
        internal Button Cfg_JumpToToday_BTN;
        internal TextBox Cfg_Search_TB;
        internal WrapPanel Cfg_DeptFilter_Panel;
        internal WrapPanel Cfg_TypeFilter_Panel;
        internal WrapPanel Cfg_TeamFilter_Panel;
        internal Canvas Cfg_Header_Canvas;
        internal StackPanel Cfg_Loading_Panel;
        internal StackPanel Cfg_Empty_Panel;
        internal ScrollViewer Cfg_Canvas_ScrollViewer;
        internal Canvas Cfg_Canvas;
        internal Canvas Cfg_Footer_Canvas;
        internal Popup Cfg_ResourceFilter_Popup;
        internal StackPanel Cfg_ResourceFilter_Stack;
        internal WrapPanel ResourceType_Filter_Panel;

        // ── Company project space ─────────────────────────────────────────────
        internal Border ProjectSpace_StatusBadge;
        internal TextBlock ProjectSpace_StatusBadge_TB;
        internal TabControl ProjectSpace_TabControl;
        internal StackPanel Forecast_PhaseList_Panel;
        internal StackPanel Forecast_Allocation_Panel;
        internal ScrollViewer Forecast_HeaderScroller;
        internal Canvas Forecast_WeekHeader;
        internal ScrollViewer Forecast_ScrollViewer;
        internal Grid Forecast_InnerGrid;
        internal Canvas Forecast_Canvas;
        internal StackPanel Forecast_Summary_Panel;
        internal TextBlock TimeTab_Summary_TB;
        internal CheckBox TimeTab_ShowDraft_CB;
        internal StackPanel CostRollup_Panel;
        internal TextBlock CostRollup_NoForecast_TB;
        internal StackPanel TimeLog_ListView;
        internal StackPanel TimeTab_Totals_Panel;
        internal TextBlock InternalHistory_Summary_TB;
        internal WrapPanel InternalHistory_FilterPanel;
        internal StackPanel InternalHistory_ListPanel;
        internal TextBlock DrawingHistory_Summary_TB;
        internal StackPanel DrawingHistory_ListPanel;
        internal Button AddToLocalProjects_BTN;
        internal Grid AddToLocal_Overlay;
        internal TextBlock AddToLocal_JobNumber_TB;
        internal TextBlock AddToLocal_JobName_TB;
        internal RadioButton AddToLocal_UseExisting_RB;
        internal RadioButton AddToLocal_CreateNew_RB;
        internal StackPanel AddToLocal_ExistingPanel;
        internal TextBox AddToLocal_ExistingPath_TB;
        internal TextBlock AddToLocal_FindStatus_TB;
        internal StackPanel AddToLocal_CreatePanel;
        internal TextBox AddToLocal_ParentPath_TB;
        internal TextBox AddToLocal_FolderName_TB;
        internal ComboBox AddToLocal_Template_CB;
        internal TextBlock AddToLocal_TemplateHint_TB;
        internal TextBlock AddToLocal_Status_TB;
        internal Button AddToLocal_Confirm_BTN;
        internal Grid ProjectSpace_Saving_Grid;
        internal TextBlock ProjectSpace_Saving_TB;

        // ── DB editor ─────────────────────────────────────────────────────────
        internal RadioButton DbEditor_TaskType_RB;

        // ── CRM tab ───────────────────────────────────────────────────────────
        internal Grid CRM_Tab;
        internal Button CrmCompanyNameHeaderBtn;
        internal TextBlock CrmCompanyNameSortArrow;
        internal Button CrmMainContactHeaderBtn;
        internal TextBlock CrmMainContactSortArrow;
        internal Button CrmHeatHeaderBtn;
        internal TextBlock CrmHeatSortArrow;
        internal Button CrmContactDateHeaderBtn;
        internal TextBlock CrmContactDateSortArrow;
        internal Button CrmStatusHeaderBtn;
        internal TextBlock CrmStatusSortArrow;
        internal Border FilterCRMActiveBanner;
        internal Button ExportCRM_BTN;
        internal Button ImportCRM_BTN;
        internal Button ImportCRMInfo_BTN;
        internal TextBox CRMCompanyNameFilter;
        internal TextBox CRMEmployeeNameFilter;
        internal Button ClearCRMFilters_BTN;
        internal Grid CompanySpace_Grid;
        internal TextBlock CS_HeaderCompanyName;
        internal TextBox CS_CompanyName_TB;
        internal TextBox CS_BusinessNo_TB;
        internal TextBox CS_Phone_TB;
        internal TextBox CS_EmailDomain_TB;
        internal TextBox CS_ContactEmail_TB;
        internal TextBox CS_MainContact_TB;
        internal ComboBox CS_Status_CB;
        internal Slider CS_Heat_Slider;
        internal TextBox CS_Street_TB;
        internal TextBox CS_CityState_TB;
        internal TextBox CS_Postcode_TB;
        internal TextBox CS_Notes_TB;
        internal ItemsControl CS_EmployeeList;

        // ── Settings tab ──────────────────────────────────────────────────────
        internal Grid Settings_Tab;
        internal TextBlock NavAnchor_Features;
        internal CheckBox Briefcase_Feature_Toggle;
        internal CheckBox Folder_Feature_Toggle;
        internal CheckBox Clipboard_Feature_Toggle;
        internal CheckBox Email_Feature_Toggle;
        internal CheckBox RefLib_Feature_Toggle;
        internal CheckBox Phone_Feature_Toggle;
        internal CheckBox Calander_Feature_Toggle;
        internal CheckBox Other_Feature_Toggle;
        internal Border Overlay_FeatureToggles;
        internal TextBlock NavAnchor_Appearance;
        /// <summary>
        /// Xceed.Wpf.Toolkit types are written with their full names throughout because the file
        /// has no using directive for that namespace.
        /// </summary>
        internal Xceed.Wpf.Toolkit.ColorPicker BackgroundColorPicker;
        internal Xceed.Wpf.Toolkit.ColorPicker ForegrounddColorPicker;
        internal Xceed.Wpf.Toolkit.ColorPicker IconColorPicker;
        internal Border Overlay_Appearance;
        internal TextBlock NavAnchor_AppPresets;
        internal Button UpdatePresets_BTN;
        internal Border Overlay_Presets;
        internal TextBlock NavAnchor_FolderPaths;
        internal Border Overlay_FolderPaths;
        internal DataGrid ProjectShortcutPresetsGrid;
        internal TextBox NewPresetLabelBox;
        internal TextBox NewPresetGroupBox;
        internal TextBox NewPresetPathBox;
        internal DataGrid SubFolderShortcutsGrid;
        internal TextBox NewShortcutLabelBox;
        internal TextBox NewShortcutGroupBox;
        internal TextBox NewShortcutPathBox;
        internal Button AddSubFolderShortcut_BTN;
        internal Border Overlay_SubfolderShortcuts;
        internal TextBlock NavAnchor_CustomVars;
        internal DataGrid CustomVarDefsGrid;
        internal TextBox NewVarNameBox;
        internal TextBox NewVarDefaultBox;
        internal TextBox NewVarDescBox;
        internal Border Overlay_CustomVars;
        internal TextBlock NavAnchor_CrmStatusColours;
        /// <summary>
        /// The CRM status fields run from 0 to 7, which gives eight label and picker pairs.
        /// </summary>
        internal TextBox CrmStatus0LabelBox;
        internal Xceed.Wpf.Toolkit.ColorPicker CrmStatus0Picker;
        internal TextBox CrmStatus1LabelBox;
        internal Xceed.Wpf.Toolkit.ColorPicker CrmStatus1Picker;
        internal TextBox CrmStatus2LabelBox;
        internal Xceed.Wpf.Toolkit.ColorPicker CrmStatus2Picker;
        internal TextBox CrmStatus3LabelBox;
        internal Xceed.Wpf.Toolkit.ColorPicker CrmStatus3Picker;
        internal TextBox CrmStatus4LabelBox;
        internal Xceed.Wpf.Toolkit.ColorPicker CrmStatus4Picker;
        internal TextBox CrmStatus5LabelBox;
        internal Xceed.Wpf.Toolkit.ColorPicker CrmStatus5Picker;
        internal TextBox CrmStatus6LabelBox;
        internal Xceed.Wpf.Toolkit.ColorPicker CrmStatus6Picker;
        internal TextBox CrmStatus7LabelBox;
        internal Xceed.Wpf.Toolkit.ColorPicker CrmStatus7Picker;
        internal TextBlock NavAnchor_StatusColours;
        /// <summary>
        /// These project status fields run from 0 to 10, which gives eleven label and picker pairs,
        /// three more than the CRM set.
        /// </summary>
        internal TextBox Status0LabelBox;
        internal Xceed.Wpf.Toolkit.ColorPicker Status0Picker;
        internal TextBox Status1LabelBox;
        internal Xceed.Wpf.Toolkit.ColorPicker Status1Picker;
        internal TextBox Status2LabelBox;
        internal Xceed.Wpf.Toolkit.ColorPicker Status2Picker;
        internal TextBox Status3LabelBox;
        internal Xceed.Wpf.Toolkit.ColorPicker Status3Picker;
        internal TextBox Status4LabelBox;
        internal Xceed.Wpf.Toolkit.ColorPicker Status4Picker;
        internal TextBox Status5LabelBox;
        internal Xceed.Wpf.Toolkit.ColorPicker Status5Picker;
        internal TextBox Status6LabelBox;
        internal Xceed.Wpf.Toolkit.ColorPicker Status6Picker;
        internal TextBox Status7LabelBox;
        internal Xceed.Wpf.Toolkit.ColorPicker Status7Picker;
        internal TextBox Status8LabelBox;
        internal Xceed.Wpf.Toolkit.ColorPicker Status8Picker;
        internal TextBox Status9LabelBox;
        internal Xceed.Wpf.Toolkit.ColorPicker Status9Picker;
        internal TextBox Status10LabelBox;
        internal Xceed.Wpf.Toolkit.ColorPicker Status10Picker;
        internal Border Overlay_StatusColours;
        internal TreeView Tree;
        internal TextBox AreaBox;
        internal Button AddAreaButton;
        internal TextBox ScopeBox;
        internal Button AddScopeButton;
        internal TextBox StandardBox;
        internal Button AddStandardButton;
        internal TextBlock AreaValue;
        internal TextBlock ScopeValue;
        internal TextBlock StandardValue;
        internal Border Overlay_Form15;
        internal TextBlock NavAnchor_UserInfo;
        internal ComboBox ContactProfileComboBox;
        internal Button AddProfileButton;
        internal Button RenameProfileButton;
        internal Button DeleteProfileButton;
        internal Border Overlay_UserInfo;
        internal TextBox txtContactNameFull;
        internal TextBox txtCompanyName;
        internal TextBox txtContactPerson;
        internal TextBox txtBusinessPhone;
        internal TextBox txtMobile;
        internal TextBox txtEmail;
        internal TextBox txtPostalAddress;
        internal TextBox txtSuburbLocality;
        internal TextBox txtState;
        internal TextBox txtPostcode;
        internal TextBox txtLicenceClassOrRegType;
        internal TextBox txtLicenceOrRegNumber;
        internal Border Overlay_ContactInfo;
        internal TextBox TemplateFolderPathBox;
        internal Border Overlay_TemplateFolder;
        internal Button OpenManual_BTN;

        // ── Account tab ───────────────────────────────────────────────────────
        internal Grid Account_Tab;

        /// <summary>
        /// Field initializers run before this body, so the lists, caches and default values above
        /// already exist when InitializeComponent runs.
        /// </summary>
        public TimeSheetPrompt()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The user's project list: the project entries of the loaded user entries.
        /// </summary>
        public ObservableCollection<ProjectListInfo> projectListInfo => App._UserEntries.ProjectEntries;

        /// <summary>
        /// Both start as empty lists rather than null, so iterating them before any load finds
        /// nothing instead of throwing.
        /// </summary>
        private List<ResourceRecord> _allResources = new List<ResourceRecord>();
        private List<CompanyTag> _allTags = new List<CompanyTag>();

        /// <summary>
        /// The company database of the folder linked in the preferences, opened on first use; null while
        /// no folder is linked. The Company, Teams, Timesheet and Project space tabs all read it.
        /// </summary>
        private CompanyRepository Repo
        {
            get
            {
                // The preference is read on every access, but it only matters while _repo is null.
                // Once a repository exists it is returned as is, even if the folder setting later
                // changes or the folder disappears.
                string folder = App._UserPreferences.CompanyDbFolderPath;
                // A blank path or a folder that does not exist skips creation and returns null.
                // The check runs again on the next access, so setting the folder later makes the
                // following read succeed.
                if (_repo == null && !string.IsNullOrWhiteSpace(folder) && System.IO.Directory.Exists(folder))
                {
                    _repo = new CompanyRepository(folder);
                    // EnsureSchema runs once for each repository created here, right after
                    // construction and before any caller receives the instance.
                    _repo.EnsureSchema();
                }
                return _repo;
            }
        }

        /// <summary>
        /// The text is set before the overlay is shown. A second call while the overlay is already
        /// visible only replaces the message.
        /// </summary>
        public void ShowLoading(string message)
        {
            LoadingOverlay_TB.Text = message;
            LoadingOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Only visibility changes; the last message stays in the text block until the next
        /// ShowLoading. There is no counter, so one HideLoading after two ShowLoading calls still
        /// hides the overlay.
        /// </summary>
        public void HideLoading()
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Opens a folder in Explorer; a blank or missing path is reported under the given label.
        /// </summary>
        private void OpenFolderInExplorer(string path, string label)
        {
            // A null, blank or missing folder gets a warning whose title is the label. For
            // example, label "Markups folder" with a blank path shows "Markups folder not found:"
            // followed by an empty second line.
            if (string.IsNullOrWhiteSpace(path) || !System.IO.Directory.Exists(path))
            {
                MessageBox.Show($"{label} not found:\n{path}", label, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Reached only after both checks pass, so RalreNia.OpenFolder is called only with a
            // non-blank path of a folder that existed when checked.
            RalreNia.OpenFolder(path);
        }

        // ── Native input helpers ──────────────────────────────────────────────
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// In GetAsyncKeyState above, vKey is a Win32 virtual-key code, and the most significant
        /// bit of the returned short is set while that key is down, which makes the value negative.
        /// GetCursorPos fills the point with screen coordinates in physical pixels, not WPF units,
        /// and returns false when the call fails.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        /// <summary>
        /// Sequential layout keeps X before Y as two 32-bit integers, matching the Win32 POINT
        /// structure that the marshaller fills for GetCursorPos.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// None is the first member and therefore the zero value, so an unassigned GanttDragMode
        /// reads as None.
        /// </summary>
        private enum GanttDragMode { None, Move, ResizeStart, ResizeEnd }
        /// <summary>
        /// Has the same members as GanttDragMode but is a separate type, so values of the two enums
        /// cannot be assigned or compared with each other without a cast.
        /// </summary>
        private enum FcDragMode { None, Move, ResizeStart, ResizeEnd }
        /// <summary>
        /// Week is the zero value, which is why the unassigned default of a ResourceGridMode is
        /// Week.
        /// </summary>
        private enum ResourceGridMode { Week, Day }
        /// <summary>
        /// Project is the zero value and matches the initializer on _cfgViewMode.
        /// </summary>
        private enum CfgViewMode { Project, Resource }
    }
}
