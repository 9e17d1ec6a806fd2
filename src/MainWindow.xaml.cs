using LittleHelper.Prompts;
using LittleHelper.Scripts;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace LittleHelper
{
    /// <summary>
    /// The main bar: the job box and one control for each top-level job.
    /// </summary>
    public partial class MainWindow : Window
    {
        public static MainWindow MainWindowInstance { get; private set; }

        // The lists live in the preferences, which a reload replaces whole, so these forward to them.
        public static ObservableCollection<WebsiteInfo> websiteList => App._UserPreferences.websiteList ??= new ObservableCollection<WebsiteInfo>();
        public static ObservableCollection<QuickFileLink> spreadsheetList => App._UserPreferences.spreadsheetList ??= new ObservableCollection<QuickFileLink>();
        public static ObservableCollection<CustomEmailInfo> customEmailList => App._UserPreferences.customEmailList ??= new ObservableCollection<CustomEmailInfo>();

        public TimeSheetPrompt TimeSheetInstance;
        public jobInfo currentJobInfo;
        private readonly WinForms.NotifyIcon _trayIcon;

        public MainWindow()
        {
            InitializeComponent();
            MainWindowInstance = this;
            App.main = this;
            Application.Current.MainWindow = this;

            App._SaveAndLoadHandler.LoadUserEntries(App.entriesSaveLocation);
            TimeSheetInstance = new TimeSheetPrompt { Owner = this };
            _trayIcon = new WinForms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = "Little Helper", Visible = true };
            UpdateAppearance();
        }

        public void UpdateAppearance()
        {
            MainBorder.Background = new SolidColorBrush(ColorHex.FromHex(App._UserPreferences.backgroundColour));
            System.Windows.Documents.TextElement.SetForeground(MainBorder, new SolidColorBrush(ColorHex.FromHex(App._UserPreferences.foregroundColour)));
        }

        public void RunSave()
        {
            App._SaveAndLoadHandler.SaveUserPreferences();
            App._SaveAndLoadHandler.SaveUserEntries(App.entriesSaveLocation);
        }

        public void ShowTrayNotification(string title, string message, WinForms.ToolTipIcon icon)
        {
            _trayIcon.ShowBalloonTip(5000, title, message, icon);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            RunSave();
            _trayIcon.Dispose();
        }
    }
}
