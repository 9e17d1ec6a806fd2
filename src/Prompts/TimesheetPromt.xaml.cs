/*
 * Holds the window's controls as internal fields grouped by tab or panel, and WireLayout connects
 * their events to the class's handler methods. Each field starts out holding a fresh instance from
 * its initializer, so none is null. WireLayout subscribes to whatever instances the fields hold at
 * the moment it runs, so a control assigned to a field afterwards has no handlers. Calling
 * WireLayout a second time would add every subscription again, and each handler would then run
 * twice per event. Three static helpers each create a button, radio button or menu item with its
 * Click already subscribed, and OnCheckChanged sends both check directions of a toggle to one
 * handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using ColorPicker = Xceed.Wpf.Toolkit.ColorPicker;

namespace LittleHelper.Prompts
{
    public partial class TimeSheetPrompt : Window
    {
        // --- Title bar & side menu ---
        internal Button minimize_Btn = new Button(), maximize_Btn = new Button(), Close_Btn = new Button();
        /// <summary>
        /// Timesheet_RB is the only side-menu radio button held in a field. WireLayout gives it
        /// SideMenuItemClickHandler and attaches the same handler to six radio buttons it creates
        /// in two loops, so one handler receives clicks from every side-menu entry and gets the
        /// clicked button as sender.
        /// </summary>
        internal RadioButton Timesheet_RB = new RadioButton();
        /// <summary>
        /// A Border has no Click event, so WireLayout listens for MouseLeftButtonDown on this
        /// overlay to run Overlay_CompanyTab_Click.
        /// </summary>
        internal Border Overlay_CompanyTab = new Border();
        /// <summary>
        /// ConnectionToggle is a plain Button, not a ToggleButton, so it has no IsChecked property,
        /// and any on or off state it shows has to be tracked by ConnectionToggle_Click rather than
        /// by the control.
        /// </summary>
        internal Button ConnectionToggle = new Button(), Backup_BTN = new Button(), Restore_BTN = new Button();

        // --- Timesheet tab ---
        internal Grid Timesheet_Tab = new Grid();
        internal Button PrevWeek_Btn = new Button(), WeekList_Btn = new Button();
        internal TextBlock WeekDisplay_TB = new TextBlock(), WeekStatus_TB = new TextBlock();
        internal Button Today_Btn = new Button(), PublishWeek_BTN = new Button(), NextWeek_Btn = new Button();
        /// <summary>
        /// The list view's only subscription is Loaded. WPF raises Loaded each time an element
        /// joins a loaded visual tree, which can happen more than once if the element is removed
        /// and added back, so TimesheetListView_Loaded may run repeatedly over the window's life.
        /// </summary>
        internal ListView TimesheetListView = new ListView();
        /// <summary>
        /// Each day from Monday to Sunday gets a pair of header blocks, one for the day name and
        /// one for the date, which gives fourteen header fields across these seven declarations.
        /// </summary>
        internal TextBlock Mon_Header_Day = new TextBlock(), Mon_Header_Date = new TextBlock();
        internal TextBlock Tue_Header_Day = new TextBlock(), Tue_Header_Date = new TextBlock();
        internal TextBlock Wed_Header_Day = new TextBlock(), Wed_Header_Date = new TextBlock();
        internal TextBlock Thu_Header_Day = new TextBlock(), Thu_Header_Date = new TextBlock();
        internal TextBlock Fri_Header_Day = new TextBlock(), Fri_Header_Date = new TextBlock();
        internal TextBlock Sat_Header_Day = new TextBlock(), Sat_Header_Date = new TextBlock();
        internal TextBlock Sun_Header_Day = new TextBlock(), Sun_Header_Date = new TextBlock();
        internal Border Timesheet_FreeLimitBanner = new Border();
        /// <summary>
        /// There are eight totals: one per day from Monday to Sunday, plus Week_Total_TB for the
        /// whole week.
        /// </summary>
        internal TextBlock Mon_Total_TB = new TextBlock(), Tue_Total_TB = new TextBlock(), Wed_Total_TB = new TextBlock(),
            Thu_Total_TB = new TextBlock(), Fri_Total_TB = new TextBlock(), Sat_Total_TB = new TextBlock(),
            Sun_Total_TB = new TextBlock(), Week_Total_TB = new TextBlock();
        /// <summary>
        /// AddLine_Btn_Click is bound to this named button. The Button_Click, Button_Click_1 and
        /// Button_Click_2 handlers in the same block go to buttons that WireLayout creates itself.
        /// </summary>
        internal Button AddLine_Btn = new Button();

        // --- Tasks tab ---
        internal Grid Tasks_Tab = new Grid();
        internal ScrollViewer MainScrollViewer = new ScrollViewer();
        /// <summary>
        /// Task_Canvas gets five pointer and drag subscriptions: left press, drag over, move, left
        /// release and wheel. A drawing gesture therefore spans at least three handlers from press
        /// through move to release, and any state one of them sets for the next has to live on the
        /// window instance.
        /// </summary>
        internal Canvas Task_Canvas = new Canvas();
        internal Button HowToUse_BTN = new Button();
        internal Popup HowToUse_Popup = new Popup();
        /// <summary>
        /// All four view buttons share ViewButton_Click, so that handler learns from the sender
        /// which of the four was pressed. In WireLayout each view button is followed by a created
        /// menu item wired to SaveView_Click.
        /// </summary>
        internal Button View1Button = new Button(), View2Button = new Button(), View3Button = new Button(), View4Button = new Button();
        /// <summary>
        /// ToggleButton and Popup come from System.Windows.Controls.Primitives, which is why that
        /// namespace is imported alongside System.Windows.Controls.
        /// </summary>
        internal ToggleButton ToggleLineDrawing = new ToggleButton(), ToggleBorderDrawing = new ToggleButton(),
            ToggleFilledRectangleDrawing = new ToggleButton(), ToggleEllipseDrawing = new ToggleButton(),
            ToggleTitlePlacement = new ToggleButton(), ToggleArrowLinking = new ToggleButton();
        internal Button SaveTaskButton = new Button();
        internal Border CurrentColor_Swatch = new Border();

        // --- Project tab ---
        internal Grid Project_Tab = new Grid();
        /// <summary>
        /// TabProjects and TabAssigned, like TabResourcing, are wired to Checked instead of Click.
        /// Their handlers run only when a button changes to checked: clicking the one that is
        /// already checked raises nothing, and a button becoming unchecked raises nothing either.
        /// </summary>
        internal RadioButton TabProjects = new RadioButton(), TabAssigned = new RadioButton();
        internal Border bdgAssignedMain = new Border();
        internal TextBlock txtAssignedBadgeMain = new TextBlock();
        internal RadioButton TabResourcing = new RadioButton();
        internal Grid ProjectListPanel = new Grid();
        /// <summary>
        /// ViewToggleButton has separate Checked and Unchecked handlers instead of one shared
        /// handler through OnCheckChanged, so each direction runs its own method.
        /// </summary>
        internal ToggleButton ViewToggleButton = new ToggleButton();
        internal Button SaveProject_BTN = new Button(), ExportProjectList_BTN = new Button();
        /// <summary>
        /// Both filter boxes raise TextChanged on every edit, including each keystroke and any text
        /// assigned from code. Their handlers therefore run once per change, not once per finished
        /// entry.
        /// </summary>
        internal TextBox txtFilter = new TextBox(), DescriptionFilter = new TextBox();
        internal Button ClearFilter_BTN = new Button(), StatusHeaderButton = new Button();
        internal TextBlock StatusSortArrow = new TextBlock();
        internal ListView JobList_ListView = new ListView();
        internal Border FilterActiveBanner = new Border(), Project_FreeLimitBanner = new Border();
        internal ListView InlineArchiveListView = new ListView();
        /// <summary>
        /// The Kanban container takes the tunnelling Preview mouse events. These reach the
        /// container before any card or control inside it, so the board sees a press, move and
        /// release even when a child element would handle the ordinary bubbling events.
        /// </summary>
        internal ScrollViewer KanbanBoardContainer = new ScrollViewer();
        internal ItemsControl KanbanItemsControl = new ItemsControl();
        internal AssignedPanel assignedPanel = new AssignedPanel();
        internal Grid ArchivePanel = new Grid();
        internal TextBox ArchiveSearchBox = new TextBox();
        internal ListView ArchiveListView = new ListView();

        // --- Resourcing ---
        internal Grid ResourcingPanel = new Grid();
        internal ComboBox cmbResourcingTeam = new ComboBox();
        internal TextBlock ResourcingTeamHeader_TB = new TextBlock();
        internal Button ResourcingPrevWeek_Btn = new Button(), SaveResourcing_Btn = new Button();
        internal TextBlock ResourcingWeekDisplay_TB = new TextBlock(), ResourcingWeekStatus_TB = new TextBlock(), ResourcingReadOnly_TB = new TextBlock();
        internal Button ResourcingToday_Btn = new Button(), ResourcingNextWeek_Btn = new Button();
        internal StackPanel ResourcingMembersPanel = new StackPanel();
        internal Grid ProjectAreaLoading_Grid = new Grid();
        internal TextBlock ProjectAreaLoading_TB = new TextBlock();
        internal ProgressBar ProjectAreaLoading_PB = new ProgressBar();

        // --- Project space ---
        internal Grid ProjectSpace_Grid = new Grid();
        /// <summary>
        /// These nine job information boxes are the ones WireLayout hooks to LostFocus. An edit
        /// reaches UpdateJobInfo_BTN_Click when focus leaves a box, not while the user is typing.
        /// </summary>
        internal TextBox PI_JobNumber_TB = new TextBox(), PI_JobName_TB = new TextBox(), PI_JobAddress_TB = new TextBox(),
            PI_JobPostcode_TB = new TextBox(), PI_JobLot_TB = new TextBox(), PI_JobCouncil_TB = new TextBox(),
            PI_JobScope_TB = new TextBox(), PI_JobClient_TB = new TextBox(), PI_Department_TB = new TextBox();
        /// <summary>
        /// Unlike the job boxes, none of the folder path boxes gets a handler in WireLayout.
        /// Opening each folder goes through a button that WireLayout creates with its own handler,
        /// from OpenMainFolder_Click through OpenIssuedFolder_Click.
        /// </summary>
        internal TextBox PI_MainFolderPath_TB = new TextBox(), PI_ConstructionFolder_TB = new TextBox(),
            PI_CurrentDrawings_TB = new TextBox(), PI_Correspondence_TB = new TextBox();
        internal TextBox PI_CurrentFolder_TB = new TextBox(), PI_MarkupsFolder_TB = new TextBox(), PI_IncomingFolder_TB = new TextBox(),
            PI_QASubfolder_TB = new TextBox(), PI_IssuedFolder_TB = new TextBox();
        internal ScrollViewer JobTask_ScrollViewer = new ScrollViewer();
        internal Canvas JobTask_Canvas = new Canvas();
        internal Button PI_GetInfoFromOnline_BTN = new Button(), PI_OpenInMap_BTN = new Button();
        internal StackPanel QuickTools_ProButtons = new StackPanel();
        internal Button Who_SendEmail_BTN = new Button();
        internal Border Overlay_QuickTools = new Border();
        internal DataGrid PI_ProjectShortcutsGrid = new DataGrid();
        internal TextBox PI_NewShortcutLabelBox = new TextBox(), PI_NewShortcutGroupBox = new TextBox(), PI_NewShortcutPathBox = new TextBox();
        /// <summary>
        /// Each of the three lists here pairs an empty-state TextBlock with an ItemsControl: sub
        /// shortcuts, custom variables and web variables.
        /// </summary>
        internal TextBlock PI_SubShortcuts_Empty = new TextBlock();
        internal ItemsControl PI_SubShortcuts_List = new ItemsControl();
        internal TextBlock PI_CustomVars_Empty = new TextBlock();
        internal ItemsControl PI_CustomVars_List = new ItemsControl();
        internal TextBlock PI_WebVars_Empty = new TextBlock();
        internal ItemsControl PI_WebVars_List = new ItemsControl();

        // --- Deliverables & Gantt ---
        internal RowDefinition Deliv_GanttRow = new RowDefinition(), Deliv_SplitterRow = new RowDefinition(), Deliv_ListRow = new RowDefinition();
        internal Button Deliv_Add_BTN = new Button();
        internal ToggleButton Deliv_ListToggle_BTN = new ToggleButton();
        internal CheckBox Deliv_ShowFullLabels_CB = new CheckBox();
        internal TextBlock Deliv_Status_TB = new TextBlock();
        internal ComboBox Deliv_Template_CMB = new ComboBox();
        /// <summary>
        /// The Gantt view is split across three scroll viewers: one around the month header canvas,
        /// one around the day header canvas, and one around the body grid and canvas. Only the body
        /// viewer gets a ScrollChanged subscription in WireLayout.
        /// </summary>
        internal ScrollViewer Gantt_MonthScroller = new ScrollViewer();
        internal Canvas Gantt_MonthHeader = new Canvas();
        internal ScrollViewer Gantt_DayScroller = new ScrollViewer();
        internal Canvas Gantt_DayHeader = new Canvas();
        internal ScrollViewer Gantt_ScrollViewer = new ScrollViewer();
        internal Grid Gantt_InnerGrid = new Grid();
        internal Canvas Gantt_Canvas = new Canvas();
        internal ScrollViewer Deliv_ListScrollViewer = new ScrollViewer();
        internal ItemsControl Deliv_ItemsControl = new ItemsControl();

        // --- Who's who ---
        internal Button Who_AddCategory_BTN = new Button();
        internal TextBlock Who_Status_TB = new TextBlock();
        internal TextBox Who_Client_CompanyName_TB = new TextBox(), Who_Client_BusinessNo_TB = new TextBox(), Who_Client_Phone_TB = new TextBox(),
            Who_Client_Email_TB = new TextBox(), Who_Client_Street_TB = new TextBox(), Who_Client_CityState_TB = new TextBox(),
            Who_Client_Postcode_TB = new TextBox();
        internal ItemsControl Who_KeyContactsPanel = new ItemsControl(), Who_CategoriesPanel = new ItemsControl();

        // --- Company tab ---
        internal Grid Company_Tab = new Grid(), Company_Loading_Grid = new Grid();
        internal TextBlock Company_Loading_TB = new TextBlock();
        internal Grid Company_Gate_Grid = new Grid();
        internal StackPanel CompanyGate_DbPanel = new StackPanel();
        /// <summary>
        /// The path box is hooked through PreviewMouseDown, which tunnels. The handler therefore
        /// sees a press before the TextBox runs its own mouse handling, such as placing the caret.
        /// </summary>
        internal TextBox CompanyDbPath_TB = new TextBox();
        internal Button CompanyDbConnect_BTN = new Button();
        internal TextBlock CompanyGate_Status_TB = new TextBlock();
        internal StackPanel CompanyGate_WhoPanel = new StackPanel();
        internal TextBox WhoSearch_TB = new TextBox();
        internal ListView WhoResource_LV = new ListView();
        /// <summary>
        /// Of these three boxes, only WhoName_TB gets a handler (WhoCreate_TextChanged). The role
        /// and rate boxes raise nothing that WireLayout listens to.
        /// </summary>
        internal TextBox WhoName_TB = new TextBox(), WhoRole_TB = new TextBox(), WhoRate_TB = new TextBox();
        internal TextBlock WhoStatus_TB = new TextBlock();
        internal Button WhoConfirm_BTN = new Button();
        /// <summary>
        /// WhoSkip_Link is a Hyperlink, a text element from System.Windows.Documents rather than a
        /// control. It sits inside text content and raises its own Click event, which is what
        /// WireLayout subscribes to.
        /// </summary>
        internal Hyperlink WhoSkip_Link = new Hyperlink();
        internal Grid Company_Main_Grid = new Grid();
        /// <summary>
        /// The three company top tabs share CompanyTopTab_Click through Click, not Checked. Unlike
        /// the Project tab's radio buttons, their handler runs on every click, including a click on
        /// the tab that is already selected.
        /// </summary>
        internal RadioButton CompanyTab_Projects_RB = new RadioButton(), CompanyTab_Forecast_RB = new RadioButton(), CompanyTab_Resources_RB = new RadioButton();
        internal Grid CompanyContent_Projects = new Grid();
        /// <summary>
        /// The first four status buttons share CompanyStatus_Click and are told apart only by the
        /// sender. Company_Archive_BTN, declared with them, goes to CompanyShowArchived_Click
        /// instead.
        /// </summary>
        internal Button Company_All_BTN = new Button(), Company_Proposal_BTN = new Button(), Company_Active_BTN = new Button(),
            Company_OnHold_BTN = new Button(), Company_Archive_BTN = new Button();
        internal TextBox Company_Search_TB = new TextBox();
        internal WrapPanel Company_DeptFilter_Panel = new WrapPanel(), Company_TypeFilter_Panel = new WrapPanel(), Company_TeamFilter_Panel = new WrapPanel();
        /// <summary>
        /// WPF raises MouseDoubleClick on the ListView wherever inside it the double-click lands,
        /// including empty space and the scroll bar, so the event by itself does not imply that an
        /// item was hit.
        /// </summary>
        internal ListView Company_ListView = new ListView();
        internal TextBlock Company_Count_TB = new TextBlock();

        // --- Company forecast ---
        internal Grid CompanyContent_Forecast = new Grid();
        internal Button Cfg_ProjectView_BTN = new Button(), Cfg_ResourceView_BTN = new Button(),
            Cfg_ResourceFilter_BTN = new Button(), Cfg_JumpToToday_BTN = new Button();
        /// <summary>
        /// The search box has no TextChanged handler; its code runs from LostFocus and KeyDown.
        /// Typing alone does not filter unless CfgSearch_KeyDown acts on the key that was pressed.
        /// </summary>
        internal TextBox Cfg_Search_TB = new TextBox();
        internal WrapPanel Cfg_DeptFilter_Panel = new WrapPanel(), Cfg_TypeFilter_Panel = new WrapPanel(), Cfg_TeamFilter_Panel = new WrapPanel();
        internal Canvas Cfg_Header_Canvas = new Canvas();
        internal StackPanel Cfg_Loading_Panel = new StackPanel(), Cfg_Empty_Panel = new StackPanel();
        internal ScrollViewer Cfg_Canvas_ScrollViewer = new ScrollViewer();
        internal Canvas Cfg_Canvas = new Canvas(), Cfg_Footer_Canvas = new Canvas();
        internal Popup Cfg_ResourceFilter_Popup = new Popup();
        internal StackPanel Cfg_ResourceFilter_Stack = new StackPanel();

        // --- Company resources ---
        internal Grid CompanyContent_Resources = new Grid();
        /// <summary>
        /// ViewAvailability_BTN is the only control in the company resources group that WireLayout
        /// wires. The filter and picker wrap panels and the host grid get no subscriptions.
        /// </summary>
        internal Button ViewAvailability_BTN = new Button();
        internal WrapPanel ResourceType_Filter_Panel = new WrapPanel(), ResourcePicker_Panel = new WrapPanel();
        internal Grid ResourceAvailability_Host = new Grid();

        // --- Company project space ---
        internal Grid Company_ProjectSpace_Grid = new Grid();
        internal TextBlock ProjectSpace_Title_TB = new TextBlock();
        internal Border ProjectSpace_StatusBadge = new Border();
        internal TextBlock ProjectSpace_StatusBadge_TB = new TextBlock();
        internal TabControl ProjectSpace_TabControl = new TabControl();
        internal TextBox Proposal_JobNumber_TB = new TextBox(), Proposal_JobName_TB = new TextBox(), Proposal_JobAddress_TB = new TextBox(),
            Proposal_CompanyName_TB = new TextBox();
        internal Border Proposal_CompanyResults_Panel = new Border();
        internal StackPanel Proposal_CompanyResults_Stack = new StackPanel();
        internal TextBox Proposal_CompanyAbn_TB = new TextBox(), Proposal_CompanyPhone_TB = new TextBox(), Proposal_CompanyEmail_TB = new TextBox(),
            Proposal_ContactName_TB = new TextBox();
        internal Border Proposal_ContactPicker_Panel = new Border();
        internal StackPanel Proposal_ContactPicker_Stack = new StackPanel();
        internal TextBox Proposal_ContactEmail_TB = new TextBox(), Proposal_ContactPhone_TB = new TextBox();
        internal WrapPanel Proposal_Dept_Panel = new WrapPanel(), Proposal_Type_Panel = new WrapPanel(), Proposal_Team_Panel = new WrapPanel();
        internal TextBox Proposal_SpecialTags_TB = new TextBox();
        internal ComboBox Proposal_Status_CB = new ComboBox();
        internal DatePicker Proposal_QuoteDate_DP = new DatePicker(), Proposal_TargetStartDate_DP = new DatePicker();
        internal StackPanel Forecast_PhaseList_Panel = new StackPanel(), Forecast_Allocation_Panel = new StackPanel();
        /// <summary>
        /// The forecast uses the same layout as the Gantt: a header scroller around the week header
        /// canvas and a body scroller around the inner grid and canvas. WireLayout subscribes only
        /// the body viewer's ScrollChanged.
        /// </summary>
        internal ScrollViewer Forecast_HeaderScroller = new ScrollViewer();
        internal Canvas Forecast_WeekHeader = new Canvas();
        internal ScrollViewer Forecast_ScrollViewer = new ScrollViewer();
        internal Grid Forecast_InnerGrid = new Grid();
        internal Canvas Forecast_Canvas = new Canvas();
        internal StackPanel Forecast_Summary_Panel = new StackPanel();
        internal TextBlock TimeTab_Summary_TB = new TextBlock();
        internal CheckBox TimeTab_ShowDraft_CB = new CheckBox();
        internal StackPanel CostRollup_Panel = new StackPanel();
        internal TextBlock CostRollup_NoForecast_TB = new TextBlock();
        /// <summary>
        /// TimeLog_ListView is declared as a StackPanel, so it has no selection or items source of
        /// its own; content is placed in it through its Children collection.
        /// </summary>
        internal StackPanel TimeLog_ListView = new StackPanel(), TimeTab_Totals_Panel = new StackPanel();
        internal TextBlock InternalHistory_Summary_TB = new TextBlock();
        internal WrapPanel InternalHistory_FilterPanel = new WrapPanel();
        internal StackPanel InternalHistory_ListPanel = new StackPanel();
        internal TextBlock DrawingHistory_Summary_TB = new TextBlock();
        internal StackPanel DrawingHistory_ListPanel = new StackPanel();
        internal Button ProjectSpace_Archive_BTN = new Button(), ProjectSpace_Delete_BTN = new Button(), AddToLocalProjects_BTN = new Button();

        // --- Add to local projects ---
        internal Grid AddToLocal_Overlay = new Grid();
        internal TextBlock AddToLocal_JobNumber_TB = new TextBlock(), AddToLocal_JobName_TB = new TextBlock();
        internal RadioButton AddToLocal_UseExisting_RB = new RadioButton(), AddToLocal_CreateNew_RB = new RadioButton();
        internal StackPanel AddToLocal_ExistingPanel = new StackPanel();
        internal TextBox AddToLocal_ExistingPath_TB = new TextBox();
        internal TextBlock AddToLocal_FindStatus_TB = new TextBlock();
        internal StackPanel AddToLocal_CreatePanel = new StackPanel();
        internal TextBox AddToLocal_ParentPath_TB = new TextBox(), AddToLocal_FolderName_TB = new TextBox();
        internal ComboBox AddToLocal_Template_CB = new ComboBox();
        internal TextBlock AddToLocal_TemplateHint_TB = new TextBlock(), AddToLocal_Status_TB = new TextBlock();
        internal Button AddToLocal_Confirm_BTN = new Button();
        internal Grid ProjectSpace_Saving_Grid = new Grid();
        internal TextBlock ProjectSpace_Saving_TB = new TextBlock();

        // --- Database editor ---
        internal Grid Company_DbEditor_Grid = new Grid();
        internal RadioButton DbEditor_Dept_RB = new RadioButton(), DbEditor_Type_RB = new RadioButton(), DbEditor_Team_RB = new RadioButton(),
            DbEditor_TaskType_RB = new RadioButton(), DbEditor_Resources_RB = new RadioButton(), DbEditor_CompanyRes_RB = new RadioButton(),
            DbEditor_Settings_RB = new RadioButton();
        internal Grid DbEditor_TagPanel = new Grid();
        internal StackPanel DbEditor_TagList_Panel = new StackPanel();
        internal TextBox DbEditor_NewTag_TB = new TextBox();
        internal Grid DbEditor_SettingsPanel = new Grid();
        internal TextBox DbSettings_FolderPath_TB = new TextBox();
        internal TextBlock DbSettings_CurrentResource_TB = new TextBlock(), DbSettings_CurrentRole_TB = new TextBlock(), DbSettings_ResourceStatus_TB = new TextBlock();
        internal ComboBox DbSettings_Resource_CB = new ComboBox();
        internal Grid DbEditor_ResourcePanel = new Grid();
        internal TextBox DbEditor_ResourceSearch_TB = new TextBox();
        internal StackPanel DbEditor_ResourceList_Panel = new StackPanel();
        internal TextBox DbEditor_NewResource_Name_TB = new TextBox(), DbEditor_NewResource_Role_TB = new TextBox(), DbEditor_NewResource_Type_TB = new TextBox(),
            DbEditor_NewResource_Email_TB = new TextBox(), DbEditor_NewResource_Rate_TB = new TextBox();
        internal Grid DbEditor_CompanyResPanel = new Grid();
        internal TextBox DbEditor_CompanyResSearch_TB = new TextBox();
        internal StackPanel DbEditor_CompanyResList_Panel = new StackPanel();
        internal TextBox DbEditor_NewCompanyRes_Name_TB = new TextBox();
        internal ComboBox DbEditor_NewCompanyRes_Type_CB = new ComboBox();
        internal TextBox DbEditor_NewCompanyRes_Email_TB = new TextBox(), DbEditor_NewCompanyRes_Location_TB = new TextBox(), DbEditor_NewCompanyRes_Capacity_TB = new TextBox();
        internal TextBlock DbEditor_Status_TB = new TextBlock();

        // --- CRM tab ---
        internal Grid CRM_Tab = new Grid();
        /// <summary>
        /// Five column headers each pair a Button with a TextBlock for the sort arrow: company
        /// name, main contact, heat, contact date and status. WireLayout gives all five buttons
        /// CrmColumnHeader_Click, so the handler learns the column from the sender.
        /// </summary>
        internal Button CrmCompanyNameHeaderBtn = new Button();
        internal TextBlock CrmCompanyNameSortArrow = new TextBlock();
        internal Button CrmMainContactHeaderBtn = new Button();
        internal TextBlock CrmMainContactSortArrow = new TextBlock();
        internal Button CrmHeatHeaderBtn = new Button();
        internal TextBlock CrmHeatSortArrow = new TextBlock();
        internal Button CrmContactDateHeaderBtn = new Button();
        internal TextBlock CrmContactDateSortArrow = new TextBlock();
        internal Button CrmStatusHeaderBtn = new Button();
        internal TextBlock CrmStatusSortArrow = new TextBlock();
        internal ListView CRM_ListView = new ListView();
        internal Border FilterCRMActiveBanner = new Border(), CRM_FreeLimitBanner = new Border();
        internal Button ExportCRM_BTN = new Button(), ImportCRM_BTN = new Button(), ImportCRMInfo_BTN = new Button();
        internal TextBox CRMCompanyNameFilter = new TextBox(), CRMEmployeeNameFilter = new TextBox();
        internal Button ClearCRMFilters_BTN = new Button();
        internal Grid CompanySpace_Grid = new Grid();
        internal TextBlock CS_HeaderCompanyName = new TextBlock();
        internal TextBox CS_CompanyName_TB = new TextBox(), CS_BusinessNo_TB = new TextBox(), CS_Phone_TB = new TextBox(),
            CS_EmailDomain_TB = new TextBox(), CS_ContactEmail_TB = new TextBox(), CS_MainContact_TB = new TextBox();
        internal ComboBox CS_Status_CB = new ComboBox();
        internal Slider CS_Heat_Slider = new Slider();
        internal TextBox CS_Street_TB = new TextBox(), CS_CityState_TB = new TextBox(), CS_Postcode_TB = new TextBox(), CS_Notes_TB = new TextBox();
        internal ItemsControl CS_EmployeeList = new ItemsControl();

        // --- Settings tab ---
        internal Grid Settings_Tab = new Grid();
        internal ScrollViewer SettingsScrollViewer = new ScrollViewer();
        /// <summary>
        /// This tab declares nine NavAnchor text blocks, and WireLayout creates nine buttons that
        /// all share SettingsNav_Click.
        /// </summary>
        internal TextBlock NavAnchor_Features = new TextBlock();
        internal CheckBox Briefcase_Feature_Toggle = new CheckBox(), Folder_Feature_Toggle = new CheckBox(), Clipboard_Feature_Toggle = new CheckBox(),
            Email_Feature_Toggle = new CheckBox(), RefLib_Feature_Toggle = new CheckBox(), Phone_Feature_Toggle = new CheckBox(),
            Calander_Feature_Toggle = new CheckBox(), Other_Feature_Toggle = new CheckBox();
        internal Border Overlay_FeatureToggles = new Border();
        internal TextBlock NavAnchor_Appearance = new TextBlock();
        internal ColorPicker BackgroundColorPicker = new ColorPicker(), ForegrounddColorPicker = new ColorPicker(), IconColorPicker = new ColorPicker();
        internal Border Overlay_Appearance = new Border();
        internal TextBlock NavAnchor_AppPresets = new TextBlock();
        internal Button UpdatePresets_BTN = new Button(), ManageTeam_BTN = new Button(), LoadProfile_BTN = new Button(), ExportProfile_BTN = new Button();
        internal Border Overlay_Presets = new Border();
        internal TextBlock NavAnchor_FolderPaths = new TextBlock();
        internal TextBox ConstructionSubPathBox = new TextBox(), CorrespondenceSubPathBox = new TextBox(), IssuedSubPathBox = new TextBox(),
            MarkupsSubPathBox = new TextBox(), IncomingFolderPathBox = new TextBox(), QAPathBox = new TextBox();
        internal Border Overlay_FolderPaths = new Border();
        internal DataGrid ProjectShortcutPresetsGrid = new DataGrid();
        internal TextBox NewPresetLabelBox = new TextBox(), NewPresetGroupBox = new TextBox(), NewPresetPathBox = new TextBox();
        internal DataGrid SubFolderShortcutsGrid = new DataGrid();
        internal TextBox NewShortcutLabelBox = new TextBox(), NewShortcutGroupBox = new TextBox(), NewShortcutPathBox = new TextBox();
        internal Button AddSubFolderShortcut_BTN = new Button();
        internal Border Overlay_SubfolderShortcuts = new Border();
        internal TextBlock NavAnchor_CustomVars = new TextBlock();
        internal DataGrid CustomVarDefsGrid = new DataGrid();
        internal TextBox NewVarNameBox = new TextBox(), NewVarDefaultBox = new TextBox(), NewVarDescBox = new TextBox();
        internal Border Overlay_CustomVars = new Border();
        internal TextBlock NavAnchor_CrmStatusColours = new TextBlock();
        /// <summary>
        /// The eight CRM status labels and eight CRM pickers are paired by index 0 to 7 in
        /// WireLayout. Labels share one handler and pickers share another.
        /// </summary>
        internal TextBox CrmStatus0LabelBox = new TextBox(), CrmStatus1LabelBox = new TextBox(), CrmStatus2LabelBox = new TextBox(), CrmStatus3LabelBox = new TextBox(),
            CrmStatus4LabelBox = new TextBox(), CrmStatus5LabelBox = new TextBox(), CrmStatus6LabelBox = new TextBox(), CrmStatus7LabelBox = new TextBox();
        internal ColorPicker CrmStatus0Picker = new ColorPicker(), CrmStatus1Picker = new ColorPicker(), CrmStatus2Picker = new ColorPicker(), CrmStatus3Picker = new ColorPicker(),
            CrmStatus4Picker = new ColorPicker(), CrmStatus5Picker = new ColorPicker(), CrmStatus6Picker = new ColorPicker(), CrmStatus7Picker = new ColorPicker();
        internal TextBlock NavAnchor_StatusColours = new TextBlock();
        /// <summary>
        /// The general status set has eleven labels and eleven pickers, indexed 0 to 10, one more
        /// pair than the eleven-to-eight split with the CRM set suggests at a glance, so the two
        /// sets are wired in separate loops.
        /// </summary>
        internal TextBox Status0LabelBox = new TextBox(), Status1LabelBox = new TextBox(), Status2LabelBox = new TextBox(), Status3LabelBox = new TextBox(),
            Status4LabelBox = new TextBox(), Status5LabelBox = new TextBox(), Status6LabelBox = new TextBox(), Status7LabelBox = new TextBox(),
            Status8LabelBox = new TextBox(), Status9LabelBox = new TextBox(), Status10LabelBox = new TextBox();
        internal ColorPicker Status0Picker = new ColorPicker(), Status1Picker = new ColorPicker(), Status2Picker = new ColorPicker(), Status3Picker = new ColorPicker(),
            Status4Picker = new ColorPicker(), Status5Picker = new ColorPicker(), Status6Picker = new ColorPicker(), Status7Picker = new ColorPicker(),
            Status8Picker = new ColorPicker(), Status9Picker = new ColorPicker(), Status10Picker = new ColorPicker();
        internal Border Overlay_StatusColours = new Border();
        internal TextBlock NavAnchor_Form15 = new TextBlock();
        internal TreeView Tree = new TreeView();
        internal TextBox AreaBox = new TextBox();
        internal Button AddAreaButton = new Button();
        internal TextBox ScopeBox = new TextBox();
        internal Button AddScopeButton = new Button();
        internal TextBox StandardBox = new TextBox();
        internal Button AddStandardButton = new Button();
        internal TextBlock AreaValue = new TextBlock(), ScopeValue = new TextBlock(), StandardValue = new TextBlock();
        internal Border Overlay_Form15 = new Border();
        internal TextBlock NavAnchor_UserInfo = new TextBlock();
        internal ComboBox ContactProfileComboBox = new ComboBox();
        internal Button AddProfileButton = new Button(), RenameProfileButton = new Button(), DeleteProfileButton = new Button();
        internal Border Overlay_UserInfo = new Border();
        /// <summary>
        /// All twelve contact fields declared here are wired to ContactField_TextChanged in
        /// WireLayout.
        /// </summary>
        internal TextBox txtContactNameFull = new TextBox(), txtCompanyName = new TextBox(), txtContactPerson = new TextBox(),
            txtBusinessPhone = new TextBox(), txtMobile = new TextBox(), txtEmail = new TextBox(), txtPostalAddress = new TextBox(),
            txtSuburbLocality = new TextBox(), txtState = new TextBox(), txtPostcode = new TextBox(),
            txtLicenceClassOrRegType = new TextBox(), txtLicenceOrRegNumber = new TextBox();
        internal Border Overlay_ContactInfo = new Border();
        internal TextBox TemplateFolderPathBox = new TextBox();
        internal Border Overlay_TemplateFolder = new Border();
        internal TextBox ProjectFolderTemplatePathBox = new TextBox();
        internal Button OpenManual_BTN = new Button();

        // --- Account tab ---
        internal Grid Account_Tab = new Grid();
        internal TextBlock Account_EmailText = new TextBlock(), Account_PlanText = new TextBlock(), Account_StatusText = new TextBlock(),
            Account_PaidUntilText = new TextBlock(), Account_DeviceSummaryText = new TextBlock();
        internal ListView Account_DevicesListView = new ListView();
        internal Border Account_TierSection = new Border();
        internal Button Account_UpgradeButton = new Button();
        internal Border Account_CancelSection = new Border();
        internal TextBlock Account_CancelInfoText = new TextBlock();
        internal Button Account_CancelButton = new Button();
        internal Border Account_MessageBorder = new Border();
        internal TextBlock Account_MessageText = new TextBlock(), Account_UidText = new TextBlock();

        internal Grid LoadingOverlay = new Grid();

        /// <summary>
        /// Creates a Button and subscribes click to its Click event before returning it, so the
        /// caller gets a control whose clicks already reach the handler. The method is static and
        /// reads no window state. When the handler passed in is an instance method, the delegate
        /// holds a reference to the window that supplied it.
        /// </summary>
        private static Button NewButton(RoutedEventHandler click)
        {
            var button = new Button();
            // A fresh instance has no other Click subscribers, so this handler is the only one,
            // until someone adds more with +=.
            button.Click += click;
            return button;
        }

        /// <summary>
        /// Follows the same pattern as NewButton but subscribes Click, not Checked. The handler
        /// therefore runs on every click, including a click on a radio button that is already
        /// checked, whereas a Checked handler would not.
        /// </summary>
        private static RadioButton NewRadioButton(RoutedEventHandler click)
        {
            var radioButton = new RadioButton();
            radioButton.Click += click;
            return radioButton;
        }

        /// <summary>
        /// MenuItem.Click is raised when the item is clicked or invoked from the keyboard. It uses
        /// the same RoutedEventHandler type as Button.Click, which lets one method such as
        /// ChangeLineColor serve both menu items and buttons.
        /// </summary>
        private static MenuItem NewMenuItem(RoutedEventHandler click)
        {
            var menuItem = new MenuItem();
            menuItem.Click += click;
            return menuItem;
        }

        /// <summary>
        /// Sends both Checked and Unchecked to one handler, so it runs on every change between true
        /// and false, and it reads IsChecked to learn the new state. For example, a box going from
        /// false to true raises Checked, and going back raises Unchecked; both reach the same
        /// method. Moving a three-state toggle to null raises Indeterminate instead, which is not
        /// subscribed.
        /// </summary>
        private static void OnCheckChanged(ToggleButton toggle, RoutedEventHandler changed)
        {
            toggle.Checked += changed;
            toggle.Unchecked += changed;
        }

        /// <summary>
        /// Several handlers are attached to more than one control, for example
        /// SideMenuItemClickHandler, ViewButton_Click, CompanyStatus_Click, CrmColumnHeader_Click
        /// and ChangeLineColor. Those handlers get the triggering control as sender and cannot
        /// assume a single source.
        /// </summary>
        private void WireLayout()
        {
            // Window
            Closing += TimesheetPromt_Closing;
            // Closing is raised first and can be cancelled through its CancelEventArgs; Closed is
            // raised only after the window has closed. MouseDown on the window receives any press
            // that bubbles up from the content without being marked handled.
            Closed += Window_Closed;
            MouseDown += Window_MouseDown;

            // Title bar
            minimize_Btn.Click += minimize_Btn_Click;
            maximize_Btn.Click += maximize_Btn_Click;
            Close_Btn.Click += Close_Btn_Click;

            // Side menu
            Timesheet_RB.Click += SideMenuItemClickHandler;
            // Each pass creates a radio button whose Click goes to SideMenuItemClickHandler. This
            // loop and the matching one after the overlay's subscription create six such buttons,
            // three on each side.
            for (int i = 0; i < 3; i++) NewRadioButton(SideMenuItemClickHandler);
            Overlay_CompanyTab.MouseLeftButtonDown += Overlay_CompanyTab_Click;
            for (int i = 0; i < 3; i++) NewRadioButton(SideMenuItemClickHandler);
            ConnectionToggle.Click += ConnectionToggle_Click;
            Backup_BTN.Click += Backup_Click;
            Restore_BTN.Click += Restore_BTN_Click;

            // Timesheet tab
            PrevWeek_Btn.Click += PrevWeek_Click;
            WeekList_Btn.Click += WeekList_Click;
            Today_Btn.Click += Today_Click;
            PublishWeek_BTN.Click += PublishWeek_Click;
            NextWeek_Btn.Click += NextWeek_Click;
            TimesheetListView.Loaded += TimesheetListView_Loaded;
            AddLine_Btn.Click += AddLine_Btn_Click;
            NewButton(Button_Click);
            NewButton(Button_Click_1);
            NewButton(Button_Click_2);

            // Tasks tab
            Task_Canvas.MouseLeftButtonDown += Canvas_MouseLeftButtonDown;
            Task_Canvas.DragOver += Canvas_DragOver;
            Task_Canvas.MouseMove += Canvas_MouseMove;
            Task_Canvas.MouseLeftButtonUp += Canvas_MouseLeftButtonUp;
            Task_Canvas.MouseWheel += Canvas_MouseWheel;
            HowToUse_BTN.Click += HowToUse_BTN_Click;
            View1Button.Click += ViewButton_Click;
            // Each of the four view buttons is followed by a menu item wired to SaveView_Click, so
            // that handler is reached from four sources and gets the specific menu item as sender.
            NewMenuItem(SaveView_Click);
            View2Button.Click += ViewButton_Click;
            NewMenuItem(SaveView_Click);
            View3Button.Click += ViewButton_Click;
            NewMenuItem(SaveView_Click);
            View4Button.Click += ViewButton_Click;
            NewMenuItem(SaveView_Click);
            // The four loops create 8 + 8 + 7 + 7 = 30 menu items, all bound to ChangeLineColor
            // whatever shape group the trailing notes assign them to. Adding the eight palette
            // buttons below, ChangeLineColor handles 38 created controls.
            for (int i = 0; i < 8; i++) NewMenuItem(ChangeLineColor);   // line colours
            for (int i = 0; i < 8; i++) NewMenuItem(ChangeLineColor);   // border colours
            for (int i = 0; i < 7; i++) NewMenuItem(ChangeLineColor);   // filled rectangle colours
            for (int i = 0; i < 7; i++) NewMenuItem(ChangeLineColor);   // ellipse colours
            SaveTaskButton.Click += SaveTask_BTN_Click;
            for (int i = 0; i < 8; i++) NewButton(ChangeLineColor);     // palette swatches
            NewButton(MoreColours_BTN_Click);

            // Project tab
            TabProjects.Checked += TabProjects_Checked;
            TabAssigned.Checked += TabAssigned_Checked;
            TabResourcing.Checked += TabResourcing_Checked;
            ViewToggleButton.Checked += ViewToggleButton_Checked;
            ViewToggleButton.Unchecked += ViewToggleButton_Unchecked;
            NewButton(ProjectsAddLine_Btn_Click);
            SaveProject_BTN.Click += SaveProject_BTN_Click;
            ExportProjectList_BTN.Click += ExportProjectList_BTN_Click;
            txtFilter.TextChanged += txtFilter_TextChanged;
            DescriptionFilter.TextChanged += DescriptionFilter_TextChanged;
            ClearFilter_BTN.Click += ClearFilter_BTN_Click;
            StatusHeaderButton.Click += StatusHeaderButton_Click;
            KanbanBoardContainer.PreviewMouseDown += KanbanBoardContainer_MouseDown;
            // PreviewMouseMove is raised on every pointer move over the board, whether or not a
            // button is held, so KanbanBoardContainer_MouseMove runs often and not only during a
            // drag.
            KanbanBoardContainer.PreviewMouseMove += KanbanBoardContainer_MouseMove;
            KanbanBoardContainer.PreviewMouseUp += KanbanBoardContainer_MouseUp;
            ArchiveSearchBox.TextChanged += ArchiveSearchBox_TextChanged;

            // Resourcing
            ResourcingPrevWeek_Btn.Click += ResourcingPrevWeek_Click;
            SaveResourcing_Btn.Click += ResourcingSave_Click;
            ResourcingToday_Btn.Click += ResourcingToday_Click;
            ResourcingNextWeek_Btn.Click += ResourcingNextWeek_Click;

            // Project space
            NewButton(ProjectInfoBack_Click);
            // Each of the nine boxes runs UpdateJobInfo_BTN_Click when it loses logical focus.
            // Tabbing from one job box to the next therefore calls it once, for the box being
            // left.
            foreach (var jobInfoBox in new[] { PI_JobNumber_TB, PI_JobName_TB, PI_JobAddress_TB, PI_JobPostcode_TB, PI_JobLot_TB,
                                               PI_JobCouncil_TB, PI_JobScope_TB, PI_JobClient_TB, PI_Department_TB })
            {
                jobInfoBox.LostFocus += UpdateJobInfo_BTN_Click;
            }
            NewButton(OpenMainFolder_Click);
            NewButton(OpenConstructionFolder_Click);
            NewButton(OpenCurrentDrawings_Click);
            NewButton(OpenCorrespondence_Click);
            NewButton(OpenCurrentFolder_Click);
            NewButton(OpenMarkupsFolder_Click);
            NewButton(OpenIncomingFolder_Click);
            NewButton(OpenQAFolder_Click);
            NewButton(OpenIssuedFolder_Click);
            JobTask_Canvas.MouseLeftButtonDown += JobTaskCanvas_MouseLeftButtonDown;
            JobTask_Canvas.MouseMove += JobTaskCanvas_MouseMove;
            JobTask_Canvas.MouseLeftButtonUp += JobTaskCanvas_MouseLeftButtonUp;
            // The canvas is subscribed both to MouseLeftButtonDown/Up and to the general
            // MouseDown/Up. A left press or release reaches two handlers, while middle and right
            // presses reach only JobTaskCanvas_MouseDown and JobTaskCanvas_MouseUp.
            JobTask_Canvas.MouseDown += JobTaskCanvas_MouseDown;
            JobTask_Canvas.MouseUp += JobTaskCanvas_MouseUp;
            JobTask_Canvas.MouseWheel += JobTaskCanvas_MouseWheel;
            PI_GetInfoFromOnline_BTN.Click += PI_GetInfoFromOnline_BTN_Click;
            PI_OpenInMap_BTN.Click += PI_OpenInMap_BTN_Click;
            NewButton(PI_GenerateForm15_Click);
            Who_SendEmail_BTN.Click += Who_SendEmail_Click;
            NewButton(GenerateTemplate_Click);
            NewButton(SetupFolder_Click);
            NewButton(LoadFolderTemplate_Click);
            NewButton(OrganiseIncoming_Click);
            // PlaceholderHelp_Click is also attached to a button created in the settings block, so
            // the same handler runs from both tabs.
            NewButton(PlaceholderHelp_Click);
            NewButton(PI_AddProjectShortcut_Click);

            // Deliverables & Gantt
            Deliv_Add_BTN.Click += Deliv_Add_Click;
            Deliv_ListToggle_BTN.Checked += DelivListToggle_Checked;
            Deliv_ListToggle_BTN.Unchecked += DelivListToggle_Unchecked;
            NewButton(Deliv_ExportGantt_Click);
            NewButton(Deliv_Save_Click);
            // Five created buttons share Deliv_SetDepth_Click, and WireLayout sets no property on
            // any of them, so in this method nothing but the sender instance tells them apart.
            for (int i = 0; i < 5; i++) NewButton(Deliv_SetDepth_Click);
            // Going through OnCheckChanged means Deliv_ShowFullLabels_Changed runs both when the
            // box is checked and when it is cleared, and it must read IsChecked to know which
            // happened.
            OnCheckChanged(Deliv_ShowFullLabels_CB, Deliv_ShowFullLabels_Changed);
            NewButton(Deliv_LoadTemplate_Click);
            NewButton(Deliv_SaveTemplate_Click);
            NewButton(Deliv_DeleteTemplate_Click);
            // ScrollChanged is raised for offset changes and also for extent and viewport size
            // changes, so this handler runs on resizes as well as on scrolling. The event args
            // separate these through HorizontalChange, ExtentWidthChange, ViewportWidthChange and
            // their vertical counterparts.
            Gantt_ScrollViewer.ScrollChanged += Gantt_ScrollViewer_ScrollChanged;
            Gantt_Canvas.MouseLeftButtonDown += GanttCanvas_MouseLeftButtonDown;
            Gantt_Canvas.MouseMove += GanttCanvas_MouseMove;
            Gantt_Canvas.MouseLeftButtonUp += GanttCanvas_MouseLeftButtonUp;
            // A MouseLeftButtonUp outside the canvas is not delivered to it unless the mouse is
            // captured. With MouseLeave wired alongside down, move and up, the canvas is still
            // notified when the pointer exits between a press and its release.
            Gantt_Canvas.MouseLeave += GanttCanvas_MouseLeave;

            // Who's who
            Who_AddCategory_BTN.Click += Who_AddCategory_Click;
            NewButton(Who_AddKeyContact_Click);
            NewButton(Who_AssignClient_Click);
            NewButton(Who_RefreshClient_Click);

            // Company tab
            CompanyDbPath_TB.PreviewMouseDown += CompanyDbPath_TB_PreviewMouseDown;
            NewButton(CompanyDbBrowse_Click);
            CompanyDbConnect_BTN.Click += CompanyDbConnect_Click;
            WhoSearch_TB.TextChanged += WhoSearch_TextChanged;
            // SelectionChanged is also raised when the selection is cleared or set from code, not
            // only when the user picks a row.
            WhoResource_LV.SelectionChanged += WhoResource_SelectionChanged;
            WhoName_TB.TextChanged += WhoCreate_TextChanged;
            WhoConfirm_BTN.Click += WhoConfirm_Click;
            WhoSkip_Link.Click += WhoSkip_Click;
            CompanyTab_Projects_RB.Click += CompanyTopTab_Click;
            CompanyTab_Forecast_RB.Click += CompanyTopTab_Click;
            CompanyTab_Resources_RB.Click += CompanyTopTab_Click;
            Company_All_BTN.Click += CompanyStatus_Click;
            Company_Proposal_BTN.Click += CompanyStatus_Click;
            Company_Active_BTN.Click += CompanyStatus_Click;
            Company_OnHold_BTN.Click += CompanyStatus_Click;
            Company_Archive_BTN.Click += CompanyShowArchived_Click;
            Company_Search_TB.TextChanged += CompanySearch_TextChanged;
            NewButton(CompanyNewProposal_Click);
            NewButton(CompanyEditDatabase_Click);
            Company_ListView.MouseDoubleClick += CompanyListItem_DoubleClick;
            Company_ListView.MouseRightButtonUp += Company_ListView_MouseRightButtonUp;

            // Company forecast
            Cfg_ProjectView_BTN.Click += CfgViewProject_Click;
            Cfg_ResourceView_BTN.Click += CfgViewResource_Click;
            Cfg_ResourceFilter_BTN.Click += CfgResourceFilter_Click;
            Cfg_JumpToToday_BTN.Click += CfgJumpToToday_Click;
            NewButton(CfgRefresh_Click);
            Cfg_Search_TB.LostFocus += CfgSearch_LostFocus;
            Cfg_Search_TB.KeyDown += CfgSearch_KeyDown;
            Cfg_Canvas_ScrollViewer.ScrollChanged += Cfg_ScrollViewer_ScrollChanged;
            NewButton(CfgResourceFilterClear_Click);

            // Company resources
            ViewAvailability_BTN.Click += ViewAvailability_Click;

            // Company project space
            NewButton(ProjectSpace_Close_Click);
            // SelectionChanged is a bubbling routed event. A selection change in any Selector
            // nested inside this TabControl, such as a ComboBox or ListView, also reaches this
            // handler unless something handles it earlier; e.OriginalSource shows where it
            // started.
            ProjectSpace_TabControl.SelectionChanged += ProjectSpace_TabControl_SelectionChanged;
            // The company name box raises TextChanged on each keystroke, so
            // Proposal_CompanySearch_TextChanged runs once per character typed or deleted, and
            // also for text assigned from code.
            Proposal_CompanyName_TB.TextChanged += Proposal_CompanySearch_TextChanged;
            // The contact name box uses tunnelling PreviewMouseDown, so the handler sees the press
            // before the TextBox processes it.
            Proposal_ContactName_TB.PreviewMouseDown += Proposal_ContactName_PreviewMouseDown;
            Forecast_ScrollViewer.ScrollChanged += Forecast_ScrollViewer_ScrollChanged;
            // The draft checkbox goes through OnCheckChanged, so TimeTab_Filter_Changed runs on
            // both checking and unchecking.
            OnCheckChanged(TimeTab_ShowDraft_CB, TimeTab_Filter_Changed);
            NewButton(TimeTab_Refresh_Click);
            NewButton(InternalHistory_Refresh_Click);
            NewButton(DrawingHistory_Refresh_Click);
            // A second created button is also wired to ProjectSpace_Close_Click, so two controls
            // in the project space run the same close handler.
            NewButton(ProjectSpace_Close_Click);
            ProjectSpace_Archive_BTN.Click += ProjectSpace_Archive_Click;
            ProjectSpace_Delete_BTN.Click += ProjectSpace_Delete_Click;
            AddToLocalProjects_BTN.Click += AddToLocalProjects_Click;
            NewButton(ProjectSpace_Save_Click);

            // Add to local projects
            NewButton(AddToLocal_Close_Click);
            // Each radio button raises Checked only when it becomes checked. If the two share a
            // group, switching modes runs AddToLocal_ModeChanged once, with the newly selected
            // button as sender; the Unchecked event on the other button has no subscriber.
            AddToLocal_UseExisting_RB.Checked += AddToLocal_ModeChanged;
            AddToLocal_CreateNew_RB.Checked += AddToLocal_ModeChanged;
            NewButton(AddToLocal_FindExisting_Click);
            NewButton(AddToLocal_BrowseExisting_Click);
            NewButton(AddToLocal_BrowseParent_Click);
            NewButton(AddToLocal_ChangeTemplate_Click);
            AddToLocal_Template_CB.SelectionChanged += AddToLocal_Template_SelectionChanged;
            NewButton(AddToLocal_Close_Click);
            AddToLocal_Confirm_BTN.Click += AddToLocal_Confirm_Click;

            // Database editor
            NewButton(DbEditor_Close_Click);
            // The seven database editor categories share DbEditorCategory_Click through Click. It
            // runs even when the category that is already selected is clicked again, and the
            // sender identifies the category.
            foreach (var category in new[] { DbEditor_Dept_RB, DbEditor_Type_RB, DbEditor_Team_RB, DbEditor_TaskType_RB,
                                             DbEditor_Resources_RB, DbEditor_CompanyRes_RB, DbEditor_Settings_RB })
            {
                category.Click += DbEditorCategory_Click;
            }
            NewButton(DbEditor_AddTag_Click);
            NewButton(DbSettings_BrowsePath_Click);
            NewButton(DbSettings_OpenFolder_Click);
            DbSettings_Resource_CB.SelectionChanged += DbSettings_Resource_SelectionChanged;
            NewButton(DbSettings_SaveResource_Click);
            NewButton(DbSettings_LeaveCompany_Click);
            DbEditor_ResourceSearch_TB.TextChanged += DbEditor_ResourceSearch_TextChanged;
            NewButton(DbEditor_AddResource_Click);
            DbEditor_CompanyResSearch_TB.TextChanged += DbEditor_CompanyResSearch_TextChanged;
            NewButton(DbEditor_AddCompanyResource_Click);

            // CRM tab
            CrmCompanyNameHeaderBtn.Click += CrmColumnHeader_Click;
            CrmMainContactHeaderBtn.Click += CrmColumnHeader_Click;
            CrmHeatHeaderBtn.Click += CrmColumnHeader_Click;
            CrmContactDateHeaderBtn.Click += CrmColumnHeader_Click;
            CrmStatusHeaderBtn.Click += CrmColumnHeader_Click;
            // DragOver is raised repeatedly while data is dragged across the list, and Drop once
            // when it is released over it. CRM_ListView_DragOver therefore runs many times per
            // drag and CRM_ListView_Drop at most once.
            CRM_ListView.DragOver += CRM_ListView_DragOver;
            CRM_ListView.Drop += CRM_ListView_Drop;
            NewButton(CRMAddLine_Btn_Click);
            NewMenuItem(ExportCRMToCSV_Click);
            NewMenuItem(ExportCRMToCSV_FlatFormat_Click);
            NewMenuItem(ExportCRMToCSV_SeparateFiles_Click);
            ImportCRM_BTN.Click += ImportCRMFromCSV_Click;
            ImportCRMInfo_BTN.Click += ImportCRMInfo_Click;
            CRMCompanyNameFilter.TextChanged += CRMCompantNametxtFilter_TextChanged;
            CRMEmployeeNameFilter.TextChanged += CRMEmployeeNameFilter_TextChanged;
            ClearCRMFilters_BTN.Click += ClearCRMFilters_Click;
            NewButton(CompanySpaceBack_Click);
            NewButton(CS_AddEmployee_Click);

            // Settings tab
            for (int i = 0; i < 9; i++) NewButton(SettingsNav_Click);
            // Each of the eight feature checkboxes goes through OnCheckChanged, so FeatureCB_Click
            // runs on both checking and unchecking and gets the box as sender, which is how it can
            // tell which feature changed.
            foreach (var feature in new[] { Briefcase_Feature_Toggle, Folder_Feature_Toggle, Clipboard_Feature_Toggle, Email_Feature_Toggle,
                                            RefLib_Feature_Toggle, Phone_Feature_Toggle, Calander_Feature_Toggle, Other_Feature_Toggle })
            {
                OnCheckChanged(feature, FeatureCB_Click);
            }
            // The toolkit picker raises SelectedColorChanged whenever its SelectedColor property
            // changes, including a value assigned from code, so setting a picker's colour
            // programmatically also runs its handler.
            BackgroundColorPicker.SelectedColorChanged += ColorBackground_Changed;
            ForegrounddColorPicker.SelectedColorChanged += ColorForeground_Changed;
            IconColorPicker.SelectedColorChanged += ColorIcon_Changed;
            UpdatePresets_BTN.Click += UpdatePresets_Click;
            ManageTeam_BTN.Click += btnManageTeams_Click;
            LoadProfile_BTN.Click += LoadProfile_Click;
            ExportProfile_BTN.Click += ExportProfile_Click;
            // All six folder path boxes share updateFolderPref on LostFocus, so a preference
            // update runs when focus leaves any of them, with that box as sender.
            foreach (var folderBox in new[] { ConstructionSubPathBox, CorrespondenceSubPathBox, IssuedSubPathBox,
                                              MarkupsSubPathBox, IncomingFolderPathBox, QAPathBox })
            {
                folderBox.LostFocus += updateFolderPref;
            }
            NewButton(AddProjectShortcutPreset_Click);
            AddSubFolderShortcut_BTN.Click += AddSubFolderShortcut_Click;
            NewButton(AddVarDef_Click);

            // crmLabels and crmPickers are parallel arrays in which index i pairs label i with
            // picker i. The loop bound comes from crmLabels.Length, which is 8, so crmPickers must
            // hold at least as many entries or the indexing throws IndexOutOfRangeException. Both
            // arrays currently run from 0 to 7.
            var crmLabels = new[] { CrmStatus0LabelBox, CrmStatus1LabelBox, CrmStatus2LabelBox, CrmStatus3LabelBox,
                                    CrmStatus4LabelBox, CrmStatus5LabelBox, CrmStatus6LabelBox, CrmStatus7LabelBox };
            var crmPickers = new[] { CrmStatus0Picker, CrmStatus1Picker, CrmStatus2Picker, CrmStatus3Picker,
                                     CrmStatus4Picker, CrmStatus5Picker, CrmStatus6Picker, CrmStatus7Picker };
            for (int i = 0; i < crmLabels.Length; i++)
            {
                crmLabels[i].LostFocus += CrmStatusLabel_LostFocus;
                crmPickers[i].SelectedColorChanged += CrmStatusColor_Changed;
            }

            // Same pairing rule as the CRM arrays, with eleven entries each, from 0 to 10. The
            // loop is bounded by statusLabels.Length, so statusPickers must be at least that long.
            var statusLabels = new[] { Status0LabelBox, Status1LabelBox, Status2LabelBox, Status3LabelBox, Status4LabelBox, Status5LabelBox,
                                       Status6LabelBox, Status7LabelBox, Status8LabelBox, Status9LabelBox, Status10LabelBox };
            var statusPickers = new[] { Status0Picker, Status1Picker, Status2Picker, Status3Picker, Status4Picker, Status5Picker,
                                        Status6Picker, Status7Picker, Status8Picker, Status9Picker, Status10Picker };
            for (int i = 0; i < statusLabels.Length; i++)
            {
                statusLabels[i].LostFocus += StatusLabel_LostFocus;
                statusPickers[i].SelectedColorChanged += StatusColor_Changed;
            }

            NewButton(CollapseAll_Click);
            NewButton(ShowAreas_Click);
            NewButton(ShowScopes_Click);
            NewButton(ShowStandards_Click);
            Tree.SelectedItemChanged += Tree_SelectedItemChanged;
            NewMenuItem(RenameNode_Click);
            NewMenuItem(DeleteNode_Click);
            AddAreaButton.Click += AddArea_Click;
            AddScopeButton.Click += AddScope_Click;
            AddStandardButton.Click += AddStandard_Click;
            NewButton(MassEdit_Click);
            ContactProfileComboBox.SelectionChanged += ContactProfileComboBox_SelectionChanged;
            AddProfileButton.Click += AddProfileButton_Click;
            RenameProfileButton.Click += RenameProfileButton_Click;
            DeleteProfileButton.Click += DeleteProfileButton_Click;
            // All twelve contact fields share ContactField_TextChanged on TextChanged, so it runs
            // for every character typed into any of them and for text assigned from code.
            foreach (var contactField in new[] { txtContactNameFull, txtCompanyName, txtContactPerson, txtBusinessPhone, txtMobile, txtEmail,
                                                 txtPostalAddress, txtSuburbLocality, txtState, txtPostcode,
                                                 txtLicenceClassOrRegType, txtLicenceOrRegNumber })
            {
                contactField.TextChanged += ContactField_TextChanged;
            }
            NewButton(BrowseTemplateFolder_Click);
            NewButton(OpenTemplateFolder_Click);
            NewButton(PlaceholderHelp_Click);
            NewButton(BrowseProjectFolderTemplate_Click);
            NewButton(OpenProjectFolderTemplate_Click);
            OpenManual_BTN.Click += OpenManual_BTN_Click;

            // Account tab
            NewButton(Account_RefreshDevices_Click);
            NewButton(Account_DeactivateDevice_Click);
            // Account_UpgradeButton and Account_CancelButton are the only account actions held in
            // fields and wired by name. The other four account actions go through buttons created
            // with NewButton.
            Account_UpgradeButton.Click += Account_Upgrade_Click;
            NewButton(Account_ContactEnterprise_Click);
            Account_CancelButton.Click += Account_Cancel_Click;
            NewButton(Account_Logout_Click);
        }
    }
}
