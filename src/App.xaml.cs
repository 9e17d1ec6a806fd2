/*
 * Starts the WPF app and decides whether it may run. Application_Startup shows a splash, loads
 * preferences, checks for updates, runs the auth gate and ChechUserAccess, runs first-run setup
 * when needed, picks a save folder, opens SiteToolsWindow or MainWindow, and builds the job-folder
 * cache through AppServices. A fatal failure at any step closes the splash and shuts the app down,
 * while a failed update check lets startup continue. ChechUserAccess signs in with Firebase Auth,
 * records agreement acceptance, and checks license, subscription and device limits, leaving its
 * results in static fields. Unhandled exceptions from the UI thread, background threads and
 * unobserved tasks are appended to a crash log under the Documents folder.
 */
using LittleHelper.Prompts;
using LittleHelper.Scripts;   // IMPORTANT: ensure the namespace this class is in
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using static LittleHelper.App;

namespace LittleHelper
{
    public partial class App : Application
    {
        #region Update system

        /// <summary>
        /// Version string passed to UpdateService.IsForcedUpdate and IsUpdateAvailable and shown in
        /// the update dialogs. The float AppVersion below is a separate value; the shown update
        /// code never reads it.
        /// </summary>
        public static string AppVersionString = "1.0.11";
        #endregion


        #region Credentials

        /// <summary>
        /// Read once when the App type is initialised. UserInfoFolderLocation and the fallback
        /// entries folder in Application_Startup are both built from it.
        /// </summary>
        public static string installerUsername = Environment.UserName;
        /// <summary>
        /// Created once when the App type is first used and exposed only through a getter, so every
        /// caller shares this one instance.
        /// </summary>
        public static Scripts.DataManager Data { get; } = new Scripts.DataManager(null);

        #endregion Credentials

        #region File & Folder Locations

        /// <summary>
        /// Same Documents subfolder that CrashLogPath points into, so crash logs and per-user data
        /// sit side by side. When no save location is set, Application_Startup puts entries under
        /// installedFolder\installerUsername\Entries.
        /// </summary>
        public static string installedFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\Little Helper";
        /// <summary>
        /// Concatenated with a literal backslash rather than Path.Combine, so the result is fixed
        /// to Windows path syntax.
        /// </summary>
        public static string UserInfoFolderLocation = installedFolder + @"\" + installerUsername;
        public static Single AppVersion = 2.0f;
        /// <summary>
        /// ChechUserAccess sets this to false on the free and lapsed-subscription paths and to true
        /// only when a fully entitled, device-validated login completes.
        /// </summary>
        public static bool showCheckMessage = true;

        #endregion

        #region Appearance

        /// <summary>
        /// Set during startup to true only when ServerSaveLocation is non-blank and the directory
        /// exists at that moment; otherwise false.
        /// </summary>
        public static bool appOnServer = false;

        #endregion

        #region Firestore-backed account/license globals (Microsoft-only)

        /// <summary>
        /// Current account info loaded from Firestore users/{uid}.
        /// </summary>
        public static LittleHelper.Scripts.AccountInfo CurrentAccount { get; internal set; }

        /// <summary>
        /// Pairs an auth result with the email address that produced it, so callers can pass both
        /// as one value.
        /// </summary>
        public class AuthSession
        {
            public LittleHelper.Scripts.FirebaseAuthResult Auth { get; set; }
            public string EmailUsed { get; set; }
        }

        /// <summary>
        /// True if user has active paid entitlement or is within a downgraded payment period end.
        /// </summary>
        public static bool IsPaid
        {
            // Checks run in order. No account means not paid. A plan of "free" in any letter case
            // means not paid, and a null plan counts as "" and so is not treated as free. Any
            // other plan still has to pass IsUserEntitled, so a plan name alone never grants
            // access.
            get
            {
                // Minimum bar: signed in (CurrentAccount not null) and plan isn't free.
                if (CurrentAccount == null) return false;

                // If you want "free cannot be paid", treat free as not paid.
                if (string.Equals(CurrentAccount.Plan ?? "", "free", StringComparison.OrdinalIgnoreCase))
                    return false;

                // Stronger gate: payment window must still be valid.
                return IsUserEntitled(CurrentAccount);
            }
        }
        #endregion

        #region globals
        /// <summary>
        /// Shared globals. They are assigned during Application_Startup and read later by other
        /// windows, so none of them is ready until startup reaches the step that fills it.
        /// </summary>
        public static DatabaseManager DBManager;
        /// <summary>
        /// Replaced wholesale in several fallback paths (load failure, null after load, lost before
        /// first run, lost in ChechUserAccess). Code that cached the earlier instance would keep
        /// the stale one.
        /// </summary>
        public static LittleHelper.Scripts.UserPreferences _UserPreferences;
        public static LittleHelper.Scripts.UserEntries _UserEntries;
        /// <summary>
        /// Loads into and saves from the preferences object. Startup calls LoadUserPreferences and
        /// SaveUserPreferences through it at each point where preferences change.
        /// </summary>
        public static SaveAndLoadHandler _SaveAndLoadHandler;

        public static string serverString;

        public static string userInfoText;
        public static string userAppearanceText;
        /// <summary>
        /// Cleared to "" near the end of Application_Startup, after the update check and access
        /// checks have run.
        /// </summary>
        public static string currentVersionText;
        public static string UpdateExecutable;

        public static string backgroundColour;
        public static string foregroundColour;

        /// <summary>
        /// Assigned only when the MainWindow branch of startup runs. When startEnviroment is
        /// "SiteTools" this stays null.
        /// </summary>
        public static MainWindow main;
        /// <summary>
        /// Chosen at the end of startup: an existing ServerSaveLocation, then localSaveLocation,
        /// then installedFolder\installerUsername\Entries.
        /// </summary>
        public static string entriesSaveLocation;

        //  Store auth in globals
        public static FirebaseAuthResult CurrentAuth;

        #endregion



        #region App Initialization

        /// <summary>
        /// Hooks the three exception sources and the Exit event in the constructor, so they are
        /// active before Application_Startup runs and before any window exists.
        /// </summary>
        public App()
        {
            // Crash handling (helps diagnose commissioning release crashes)
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            // Catches exceptions on non-UI threads. The handler can only log and notify; it cannot
            // keep the process alive.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Raised when a faulted Task is garbage-collected without anyone reading its
            // exception.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            // Exit fires on every shutdown, normal or not, so the crash log gets one EXIT line per
            // run.
            Exit += App_Exit;
        }

        // Where we can read the log later (and you can tell users where to look if needed)
        private static readonly string CrashLogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "Little Helper",
            "CrashLog.txt"
        );

        /// <summary>
        /// Handles exceptions thrown on the UI dispatcher. It writes the crash log first so details
        /// survive even if the dialog itself fails, then tells the user where the log is and shuts
        /// down.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogCrash("DispatcherUnhandledException (UI thread)", e.Exception);

            MessageBox.Show(
                "The app hit an error and is about to close.\n\n" +
                "Details were written to:\n" + CrashLogPath + "\n\n" +
                e.Exception.Message,
                "Little Helper - Crash",
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );

            // Shutdown is requested after the dialog closes, so the user has seen the log path
            // before the app goes.
            Current.Shutdown();
        }

        /// <summary>
        /// Returns true when both the Terms and the License are accepted, either already in
        /// Firestore or in this call's dialogs. It shows only the dialogs still needed, returns
        /// false if either is declined, and writes only the newly accepted items back. A failed
        /// write only warns and still returns true.
        /// </summary>
        private async Task<bool> EnsureAgreementsAcceptedAsync(string uid, string idToken)
        {
            // 1) Load current acceptance state from Firestore
            bool acceptedTerms = false;
            // Both flags start false, so a partial read failure can never leave one of them
            // reading as accepted.
            bool acceptedLicense = false;

            // Loading the status goes first, so users who accepted earlier see no dialog at all.
            try
            {
                // Returns a tuple: Item1 is Terms acceptance and Item2 is License acceptance.
                var status = await FirestoreLicenseService
                    .GetAgreementStatusAsync(uid, idToken);

                // Only reached on a successful read, so both flags come from the server.
                acceptedTerms = status.Item1;
                acceptedLicense = status.Item2;
            }
            catch (Exception)
            {
                // If we cannot read Firestore, fail closed:
                // Do not let the user through without accepting.
                acceptedTerms = false;
                // With both flags false, a read failure shows both dialogs and then tries to save
                // both acceptances.
                acceptedLicense = false;
            }

            // If already accepted, nothing to show
            if (acceptedTerms && acceptedLicense)
                return true;

            // 2) Show Terms gate if needed
            bool termsJustAccepted = acceptedTerms;

            // The Terms dialog is shown before the License dialog. Declining Terms returns at
            // once, so the License dialog is never shown.
            if (!acceptedTerms)
            {
                // A fresh window on each call; ShowDialog blocks until it closes.
                var termsWin = new TermsWindow();
                // ShowDialog returns null or false when the window closes without DialogResult
                // being set to true, and both count as declining.
                bool? termsResult = termsWin.ShowDialog();

                // Anything other than an explicit true rejects, including closing the window with
                // its title-bar button.
                if (termsResult != true)
                {
                    MessageBox.Show(
                        "You must accept the Terms of Service to use Little Helper.\n\nThe application will now close.",
                        "Terms of Service Declined",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    // A false result here makes ChechUserAccess return false, which stops startup.
                    return false;
                }

                // Past this point the Terms dialog returned true, so the flag is now true
                // whichever way it started.
                termsJustAccepted = true;
            }

            // 3) Show License gate if needed
            bool licenseJustAccepted = acceptedLicense;

            // Same gate as Terms. It is reached only after Terms are accepted or already on
            // record.
            if (!acceptedLicense)
            {
                // A fresh window on each call, shown modally.
                var licenseWin = new LicenseWindow();
                // As with Terms, only a result of true counts as accepting.
                bool? licenseResult = licenseWin.ShowDialog();

                // Any non-true result ends the gate.
                if (licenseResult != true)
                {
                    MessageBox.Show(
                        "You must accept the License Agreement to use Little Helper.\n\nThe application will now close.",
                        "License Agreement Declined",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    // Nothing is persisted when the gate fails, so even an accepted Terms dialog
                    // is not saved and will be asked again next run.
                    return false;
                }

                // The flag is now true whichever way it started.
                licenseJustAccepted = true;
            }

            // 4) Persist newly accepted items only
            bool saveTerms = (!acceptedTerms) && termsJustAccepted;
            // True only for items that were not on record but were accepted now. Example: Terms
            // already true and License false then accepted gives saveTerms=false,
            // saveLicense=true.
            bool saveLicense = (!acceptedLicense) && licenseJustAccepted;

            // Even when both save flags are false this call still runs, because an accepted-now
            // item is the only case that reaches here. Both flags are false only if both were
            // already true, and that case returned earlier.
            try
            {
                // Receives the two flags so the service can write just the newly accepted items.
                await FirestoreLicenseService
                    .RecordAgreementAcceptanceAsync(uid, idToken, saveTerms, saveLicense);
            }
            catch (Exception ex)
            {
                // If Firestore write fails, we still allow local gating logic to continue,
                // but we warn the user because it may ask again next time.
                MessageBox.Show(
                    "Your agreement was recorded locally but could not be saved to the server.\n\n" +
                    "You may be asked to accept again on your next sign-in.\n\n" +
                    "Details: " + ex.Message,
                    "Agreement Save Warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            // Reached whether or not the save succeeded, so a server write failure never blocks
            // the user.
            return true;
        }
        /// <summary>
        /// Async void startup handler. Every step is wrapped so that an exception ends in a dialog
        /// and Shutdown rather than an unobserved crash. Each fatal branch closes the splash and
        /// returns early. The outer finally also closes the splash, which covers the first-run
        /// branches that return without closing it.
        /// </summary>
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            // Declared outside the try so the catch and finally blocks can close it whatever
            // happens.
            SplashWindow splash = null;

            // The outer catch is a last resort; each step below handles its own expected failures.
            try
            {
                // Closing the splash and the dialogs would otherwise end the app before a main
                // window exists. This mode lasts until the main window is shown, when it is
                // switched to OnMainWindowClose.
                Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // PDFsharp Core finds no fonts by itself: inspectionInfo's XFont needs the Windows fonts.
                PdfSharp.Fonts.GlobalFontSettings.UseWindowsFontsUnderWindows = true;
                // .NET has code page 1252 only through this provider; the Bluebeam extractor reads PDFs with it.
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

                // 1) Splash (UI) - wrap in try-catch
                try
                {
                    // A failure here is logged and reported, but startup continues with splash
                    // left null; every later Close call checks for null first.
                    splash = new SplashWindow();
                    splash.Show();
                    // Yields once so the dispatcher can render the splash before the slower steps
                    // begin.
                    await Task.Yield();
                }
                catch (Exception ex)
                {
                    // Logged under its own context string so a splash failure is easy to tell
                    // apart in the crash log.
                    LogCrash("Splash Window Creation", ex);
                    // Informational only; the code continues straight into settings loading.
                    MessageBox.Show("Failed to show splash screen: " + ex.Message, "Startup Error");
                    // Don't return - continue without splash
                }

                // 2) Settings - CRITICAL, any failure here should be fatal with clear message
                try
                {
                    // The handler is created before the preferences object, so it exists for the
                    // Load and Save calls below.
                    _SaveAndLoadHandler = new SaveAndLoadHandler();
                    // Each object gets a guarded construction with a specific message, so the
                    // crash log names which object failed.
                    if (_SaveAndLoadHandler == null)
                    {
                        throw new InvalidOperationException("SaveAndLoadHandler initialization failed");
                    }

                    // A default object that LoadUserPreferences can fill or replace.
                    _UserPreferences = new Scripts.UserPreferences();
                    if (_UserPreferences == null)
                    {
                        throw new InvalidOperationException("UserPreferences initialization failed");
                    }

                    // Created here but never loaded during startup; only its null state appears in
                    // crash logs.
                    _UserEntries = new Scripts.UserEntries();
                    if (_UserEntries == null)
                    {
                        throw new InvalidOperationException("UserEntries initialization failed");
                    }

                    // If load fails, we want a clear error, not a crash later.
                    try
                    {
                        // Has its own try so a corrupt preferences file can be answered with a
                        // choice instead of the fatal path below.
                        _SaveAndLoadHandler.LoadUserPreferences();
                    }
                    catch (Exception loadEx)
                    {
                        // Logged before asking, so the cause is kept even if the user chooses to
                        // exit.
                        LogCrash("UserPreferences Load", loadEx);
                        // Yes continues with defaults; No closes the splash and shuts down.
                        var result = MessageBox.Show(
                            "Failed to load user preferences:\n\n" + loadEx.Message + "\n\n" +
                            "Would you like to continue with default settings?",
                            "Preferences Load Error",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);

                        // The defaults set here are HasCompletedFirstRun=false and
                        // MaxIndexDepth=3, so the first-run setup window will be shown later in
                        // startup.
                        if (result == MessageBoxResult.Yes)
                        {
                            // Create default preferences
                            _UserPreferences = new Scripts.UserPreferences
                            {
                                HasCompletedFirstRun = false,
                                MaxIndexDepth = 3
                            };
                        }
                        else
                        {
                            // Closes the splash before shutting down, because returning here skips
                            // the later splash handling except the outer finally.
                            if (splash != null)
                            {
                                try { splash.Close(); } catch { }
                            }
                            // Shutdown is requested and the method returns right away so no later
                            // step runs.
                            Current.Shutdown();
                            // The outer finally still runs and finds splash already closed.
                            return;
                        }
                    }

                    // Covers a load that completes without throwing but leaves the preferences
                    // object null.
                    if (_UserPreferences == null)
                    {
                        // Still null after trying to load - critical failure
                        MessageBox.Show(
                            "UserPreferences is null after initialization.\n\n" +
                            "Creating new preferences...",
                            "Initialization Warning",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        // Same defaults as the load-failure branch, so first-run setup will
                        // follow.
                        _UserPreferences = new Scripts.UserPreferences
                        {
                            HasCompletedFirstRun = false,
                            MaxIndexDepth = 3
                        };

                        // Saved at once, so the next launch finds a file and does not hit this
                        // branch again.
                        _SaveAndLoadHandler.SaveUserPreferences();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while creating the core objects or handling the load is treated
                    // as fatal.
                    LogCrash("Core Initialization", ex);
                    // The dialog states the app will exit; the code then closes the splash and
                    // shuts down.
                    MessageBox.Show(
                        "Failed to initialize application data:\n\n" + ex.Message + "\n\n" +
                        "The application will now exit.",
                        "Initialization Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    // The splash Close is wrapped in try/catch here and in every branch below, so
                    // a failure to close it cannot hide the real error.
                    if (splash != null)
                    {
                        try { splash.Close(); } catch { }
                    }
                    // Returning right after Shutdown keeps the update check and auth steps from
                    // running on a failed start.
                    Current.Shutdown();
                    // The outer finally runs next.
                    return;
                }

                // 3) Update check (if it throws, should not crash app)
                bool continueStartup = false;
                // An update check that throws is logged and startup continues, so an unreachable
                // update server never blocks use of the app.
                try
                {
                    // ConfigureAwait(true) keeps the continuation on the UI thread. The later
                    // windows must be created there.
                    continueStartup = await CheckForUpdatesAndHandleAsync().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    // Logged with its own context string; no dialog is shown for this failure.
                    LogCrash("Update Check", ex);
                    // Updates are non-critical - continue
                    continueStartup = true;
                }

                // False means a forced update was launched, or an update was started and this
                // instance should exit.
                if (!continueStartup)
                {
                    // The splash is closed before shutting down.
                    if (splash != null)
                    {
                        try { splash.Close(); } catch { }
                    }
                    // The update flow may already have called Shutdown; this call is made anyway.
                    Current.Shutdown();
                    return;
                }

                // 4) Authentication - CRITICAL, failures should exit cleanly
                bool entitled = false;
                // An exception from the auth gate is fatal, unlike an update failure.
                try
                {
                    // The gate returns false when the user is not entitled or chose to exit; that
                    // case shuts down quietly below.
                    entitled = await AuthGateService.EnsureEntitledOrExitAsync().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    // Logged and shown, then startup stops.
                    LogCrash("Authentication", ex);
                    // Shows the exception message.
                    MessageBox.Show(
                        "Authentication failed:\n\n" + ex.Message,
                        "Authentication Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    // Splash cleanup before shutdown.
                    if (splash != null)
                    {
                        try { splash.Close(); } catch { }
                    }
                    // The app stops here.
                    Current.Shutdown();
                    // No later step runs.
                    return;
                }

                // A plain false from the gate is not an error, so no dialog is shown; the gate is
                // expected to have told the user already.
                if (!entitled)
                {
                    // Splash cleanup before shutdown.
                    if (splash != null)
                    {
                        try { splash.Close(); } catch { }
                    }
                    // Shutdown with no message.
                    Current.Shutdown();
                    // No later step runs.
                    return;
                }

                // 5) User access check (device validation, etc.)
                bool accessAllowed = false;
                // Runs the sign-in, agreement, license, subscription and device checks. Exceptions
                // it does not handle itself end startup here.
                try
                {
                    // ConfigureAwait(true) keeps the continuation on the UI thread for the windows
                    // created afterwards.
                    accessAllowed = await ChechUserAccess().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    // Logged under its own context string.
                    LogCrash("User Access Check", ex);
                    // Shows the exception message, then startup stops.
                    MessageBox.Show(
                        "User access verification failed:\n\n" + ex.Message,
                        "Access Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    // Splash cleanup before shutdown.
                    if (splash != null)
                    {
                        try { splash.Close(); } catch { }
                    }
                    // The app stops here.
                    Current.Shutdown();
                    // No later step runs.
                    return;
                }

                // False covers a declined login, declined agreements, a failed account fetch, or
                // the device limit; each has already shown its own message or dialog.
                if (!accessAllowed)
                {
                    // Splash cleanup before shutdown.
                    if (splash != null)
                    {
                        try { splash.Close(); } catch { }
                    }
                    // Shutdown with no further message.
                    Current.Shutdown();
                    // No later step runs.
                    return;
                }

                // 6) First run setup - CRITICAL
                if (_UserPreferences == null)
                {
                    // ChechUserAccess can also replace preferences, so they are checked again
                    // before first-run setup reads them.
                    MessageBox.Show(
                        "User preferences were lost during startup.\n\n" +
                        "Creating new preferences...",
                        "Configuration Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    // Same defaults as earlier, so the first-run condition below becomes true.
                    _UserPreferences = new Scripts.UserPreferences
                    {
                        HasCompletedFirstRun = false,
                        MaxIndexDepth = 3
                    };
                }

                // Setup runs when there are no project roots or first run is not marked done.
                // Example: HasCompletedFirstRun=true with an empty ProjectRoots list still shows
                // the setup window.
                if (_UserPreferences.ProjectRoots == null ||
                    _UserPreferences.ProjectRoots.Count == 0 ||
                    !_UserPreferences.HasCompletedFirstRun)
                {
                    // A failure here is fatal. The branches in this block call Shutdown without
                    // closing the splash; the outer finally closes it.
                    try
                    {
                        // The setup data may be null; the window is built with whatever it
                        // returns, and defaults are applied only when it is non-null.
                        var setup = SetupFileReader.TryLoad();
                        // The window receives the loaded setup data, which can be null.
                        var firstRun = new FirstRunSetupWindow(setup);

                        // Cancelling first-run setup exits the app, because later steps need
                        // project roots to build the job cache.
                        if (firstRun.ShowDialog() != true)
                        {
                            // The splash is closed by the outer finally.
                            Current.Shutdown();
                            // No later step runs.
                            return;
                        }

                        // Values from the window are copied into preferences before the setup
                        // defaults are applied, so those defaults can add to them.
                        _UserPreferences.Name = firstRun.UserNameEntered;
                        _UserPreferences.userName = firstRun.ComputerUsername;
                        // Company is cleared here. ChechUserAccess later reads Company and uses a
                        // fallback only when it is null, so this empty string is passed on as it
                        // is.
                        _UserPreferences.Company = "";
                        // Clearing ServerSaveLocation means first-run users always start with
                        // local saving; appOnServer will be false below.
                        _UserPreferences.ServerSaveLocation = "";
                        _UserPreferences.localSaveLocation = firstRun.LocalSaveLocation;
                        // Marked done, so a later launch with roots set skips this window.
                        _UserPreferences.HasCompletedFirstRun = true;
                        // The job cache builds its root entries from these roots.
                        _UserPreferences.ProjectRoots = firstRun.ProjectRoots;

                        // Setup defaults are added on top of the values the user entered.
                        if (setup != null)
                            ApplySetupDefaults(_UserPreferences, setup);

                        // Saved right after setup so a crash later in startup does not repeat
                        // first-run.
                        _SaveAndLoadHandler.SaveUserPreferences();
                    }
                    catch (Exception ex)
                    {
                        // Logged under its own context string.
                        LogCrash("First Run Setup", ex);
                        // Shows the exception message, then startup stops.
                        MessageBox.Show(
                            "First run setup failed:\n\n" + ex.Message,
                            "Setup Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        // The splash is closed by the outer finally.
                        Current.Shutdown();
                        // No later step runs.
                        return;
                    }
                }

                // Decide where entries are saved: ServerSaveLocation vs local
                if (!string.IsNullOrWhiteSpace(_UserPreferences.ServerSaveLocation) &&
                    Directory.Exists(_UserPreferences.ServerSaveLocation))
                {
                    // The server location is used only if it is set and the directory exists now.
                    // Example: a mapped drive that is offline falls through to the local branch
                    // for this session.
                    App.appOnServer = true;
                    // Entries are saved to the server folder.
                    App.entriesSaveLocation = _UserPreferences.ServerSaveLocation;
                }
                else
                {
                    // Set to false for every case that does not use the server folder.
                    App.appOnServer = false;

                    // The local location chosen during first-run setup comes next.
                    if (!string.IsNullOrWhiteSpace(_UserPreferences.localSaveLocation))
                    {
                        // Used when non-blank.
                        App.entriesSaveLocation = _UserPreferences.localSaveLocation;
                    }
                    else
                    {
                        // Last resort: installedFolder\installerUsername\Entries under Documents.
                        App.entriesSaveLocation = Path.Combine(App.installedFolder, App.installerUsername, "Entries");
                    }
                }

                // Failing to create the folder is only a warning; startup continues and later
                // saves may fail.
                try
                {
                    // Directory.CreateDirectory does nothing if the folder already exists, so this
                    // is harmless on every launch.
                    if (!string.IsNullOrWhiteSpace(App.entriesSaveLocation))
                        Directory.CreateDirectory(App.entriesSaveLocation);
                }
                catch (Exception ex)
                {
                    // Logged, and a warning dialog follows.
                    LogCrash("Directory Creation", ex);
                    // A warning only, not fatal.
                    MessageBox.Show(
                        "Failed to create save directory:\n\n" + ex.Message,
                        "Directory Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                // Build user info text after prefs are known
                RalreNia.CreateUserInfoText();

                // Both are cleared after the update check, so they start empty for this session.
                currentVersionText = "";
                // Cleared along with currentVersionText.
                UpdateExecutable = "";

                // Launch main window
                Window win;
                // Exact, case-sensitive comparison; any other value, including null, opens
                // MainWindow.
                if (_UserPreferences.startEnviroment == "SiteTools")
                {
                    // In this branch App.main is not set and stays null.
                    var site = new SiteToolsWindow();
                    // Kept in win so both branches share the Activate call below.
                    win = site;
                    // Must be set before ShutdownMode changes to OnMainWindowClose, otherwise that
                    // mode has no window to watch.
                    Current.MainWindow = site;
                    // Shown before the job cache is built, so any indexing window appears over it.
                    site.Show();
                }
                else
                {
                    // The local variable hides the static field of the same name, so the static is
                    // set explicitly on the next line.
                    var main = new MainWindow();
                    // Lets other code reach the main window through App.main.
                    App.main = main;
                    // Registered as the application's main window for the shutdown mode below.
                    Current.MainWindow = main;
                    // Shown before the job cache is built.
                    main.Show();
                    // Kept for the shared Activate call.
                    win = main;
                }

                // Make sure it gets focus
                win.Activate();

                // Let the app stay alive because the main window is open.
                Current.ShutdownMode = ShutdownMode.OnMainWindowClose;

                // Throws when no project roots are configured. That exception reaches the outer
                // catch, which shows the critical-error dialog and shuts down even though the main
                // window is already open.
                App.AppServices.EnsureJobCacheCreated();

                // The splash is closed last, after the main window and cache setup, so the user
                // never sees an empty screen.
                if (splash != null)
                {
                    // Setting splash to null in finally stops the outer finally from trying to
                    // close it a second time.
                    try { splash.Close(); return; }
                    catch (Exception) { return; }
                    finally { splash = null; }
                }
            }
            catch (Exception ex)
            {
                // Reached only for exceptions no inner handler caught.
                if (splash != null)
                {
                    // Closes the splash before the dialog so the dialog is not hidden behind it.
                    try { splash.Close(); } catch { }
                }

                // Final safety net - this should never happen, but if it does, we want to know
                MessageBox.Show(
                    "A critical error occurred during startup:\n\n" + ex.Message + "\n\n" +
                    "Stack Trace:\n" + ex.StackTrace,
                    "Startup Failure",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                // Shuts down after the user dismisses the full error dialog.
                Current.Shutdown();
            }
            finally
            {
                // Make sure splash is definitely closed
                if (splash != null)
                {
                    // The last guarantee that the splash goes away. If Close throws, Hide is tried
                    // so it at least disappears from view.
                    try { splash.Close(); }
                    catch
                    {
                        try
                        {
                            // The fallback when Close fails.
                            splash.Hide();
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies setup defaults onto preferences. Sub-paths are overwritten only when the default
        /// is non-blank. Shortcut and variable lists are appended, not replaced, so running this
        /// twice would add duplicate entries.
        /// </summary>
        private void ApplySetupDefaults(Scripts.UserPreferences prefs, SetupDefaults defaults)
        {
            // A blank default keeps whatever value the preferences already hold.
            if (!string.IsNullOrWhiteSpace(defaults.CorrespondenceSubPath))
                prefs.CorrespondenceSubPath = defaults.CorrespondenceSubPath;

            // Same rule as the correspondence sub-path.
            if (!string.IsNullOrWhiteSpace(defaults.QASubPath))
                prefs.QASubPath = defaults.QASubPath;

            // A null list is skipped. The target list is written to without a null check, so it
            // must already exist on the preferences object.
            if (defaults.SubFolderShortcuts != null)
            {
                // Each definition is added to the target list as it stands.
                foreach (SubFolderShortcutDefinition shortcut in defaults.SubFolderShortcuts)
                    prefs.SubFolderShortcuts.Add(shortcut);
            }

            // Same append rule as the shortcuts.
            if (defaults.CustomVarDefinitions != null)
            {
                // Added as it stands, after any entries already present.
                foreach (CustomVarDefinition definition in defaults.CustomVarDefinitions)
                    prefs.CustomVarDefinitions.Add(definition);
            }
        }

        /// <summary>
        /// Holds one shared job-folder cache and its background runner for the whole app, built
        /// from the current preferences. Both are replaced together so they always refer to the
        /// same cache.
        /// </summary>
        public static class AppServices
        {
            /// <summary>
            /// Null until EnsureJobCacheCreated or RecreateJobCache runs.
            /// </summary>
            public static JobFolderCache JobCache { get; private set; }
            /// <summary>
            /// Always built around the current JobCache.
            /// </summary>
            public static JobCacheBackgroundRunner JobCacheRunner { get; private set; }

            /// <summary>
            /// Builds the root list from ProjectRoots, skipping blank directories, then falls back
            /// to the single ProjectDirectory if none were usable. Example: roots [{Directory: "",
            /// Depth: 2}] give no entries, so ProjectDirectory with prefs.MaxIndexDepth is used.
            /// </summary>
            private static JobFolderCache.Options BuildOptions()
            {
                // Reads the shared static preferences. Both callers check them for null first.
                var prefs = _UserPreferences;
                // Starts from a fresh options object.
                var options = new JobFolderCache.Options();

                // Prefer ProjectRoots if populated; JobFolderCache will fall back to ProjectDirectory itself if empty
                if (prefs.ProjectRoots != null && prefs.ProjectRoots.Count > 0)
                {
                    // Each root keeps its own depth; the global MaxIndexDepth is used only in the
                    // fallback.
                    foreach (var r in prefs.ProjectRoots)
                    {
                        // Blank root directories are skipped.
                        if (!string.IsNullOrWhiteSpace(r.Directory))
                            options.RootEntries.Add(new JobFolderCache.RootEntry(r.Directory, r.MaxIndexDepth));
                    }
                }

                // The fallback applies only when no usable root entry was added.
                if (options.RootEntries.Count == 0 && !string.IsNullOrWhiteSpace(prefs.ProjectDirectory))
                    options.RootEntries.Add(new JobFolderCache.RootEntry(prefs.ProjectDirectory, prefs.MaxIndexDepth));

                // The returned list can still be empty; EnsureJobCacheCreated treats that as an
                // error.
                return options;
            }
            /// <summary>
            /// Builds the cache once per process. A later call returns straight away while JobCache
            /// is set. It loads the saved cache file and starts a background build only when there
            /// is no cache file or it holds no containers.
            /// </summary>
            public static void EnsureJobCacheCreated()
            {
                // Returning early keeps a second call from replacing a cache other code already
                // holds.
                if (JobCache != null) return;
                // Preferences must be loaded first; Application_Startup calls this last for that
                // reason.
                if (_UserPreferences == null) throw new InvalidOperationException("UserPreferences not initialized");

                // Roots are taken from the current preferences.
                var options = BuildOptions();

                // Validate that we have at least ONE root to index
                if (options.RootEntries.Count == 0)
                {
                    // This exception is not caught here; at startup it reaches the critical-error
                    // handler.
                    throw new InvalidOperationException(
                        "No project roots are configured. Please set up at least one Project Directory in Preferences.");
                }

                // The cache and runner are assigned before loading, so they are set even if the
                // load below throws.
                JobCache = new JobFolderCache(options);
                // Built around the same cache instance.
                JobCacheRunner = new JobCacheBackgroundRunner(JobCache);

                // The empty callback discards load messages.
                JobCache.LoadIfExists(msg => { });

                // Both checks run after the load attempt. Example: a cache file that exists but
                // loads zero containers still triggers a rebuild.
                if (!JobCache.CacheFileExists() || JobCache.ContainerCount == 0)
                {
                    // The build runs in the background while a progress window is shown.
                    IndexingProgressWindow.ShowAndBuildCacheInBackground(JobCache);
                }
            }
            /// <summary>
            /// Unlike EnsureJobCacheCreated, this always replaces the cache and runner, does not
            /// check for empty roots, and neither loads nor indexes, so the new cache starts empty.
            /// </summary>
            public static void RecreateJobCache()
            {
                // The same precondition as EnsureJobCacheCreated.
                if (_UserPreferences == null) throw new InvalidOperationException("UserPreferences not initialized");

                // Options are rebuilt so changed roots take effect.
                JobCache = new JobFolderCache(BuildOptions());
                // The runner is replaced along with the cache.
                JobCacheRunner = new JobCacheBackgroundRunner(JobCache);
            }
        }

        #region Authentication + Subscribe wiring for AuthGateService

        // AuthGateService expects App.RunSubscribeFlowFromApp(idToken)
        public static async Task<Scripts.AuthGateService.GateResult> RunSubscribeFlowFromApp(string idToken)
        {
            // Maps the subscribe dialogs to a GateResult. Cancel covers a closed dialog, an
            // unknown action, a pending wait that is not confirmed, or any exception; Logout
            // passes the user's choice through; Retry means the wait window confirmed entitlement.
            try
            {
                // Owned by the current main window, which may be the splash or null during
                // startup.
                var win = new SubscribeWindow
                {
                    Owner = Application.Current.MainWindow,
                    CheckEntitlement = async () =>
                    {
                        // Re-reads the account on each check, so the window sees fresh Firestore
                        // data. It relies on App.CurrentAuth already being set.
                        var acct = await FirestoreLicenseService.GetAccountInfoAsync(App.CurrentAuth.LocalId, idToken);
                        // Uses the same entitlement rule as the rest of the app.
                        return IsUserEntitled(acct);
                    }
                };
                // Blocks until the user picks an action or closes the window.
                bool? ok = win.ShowDialog();

                // A closed or cancelled window means Cancel, whatever action was picked.
                if (ok != true)
                    return Scripts.AuthGateService.GateResult.Cancel;

                // Logout is checked before Subscribe so it is returned as its own result.
                if (win.Action == SubscribeAction.Logout)
                    return Scripts.AuthGateService.GateResult.Logout;

                // Any action other than Subscribe or Logout is treated as Cancel.
                if (win.Action != SubscribeAction.Subscribe)
                    return Scripts.AuthGateService.GateResult.Cancel;

                // Open Stripe Checkout in browser
                await Scripts.StripeCheckoutClient.OpenCheckoutAsync(idToken);

                // Wait for webhook to update Firestore status/paidUntil
                var pending = new SubscriptionPendingWindow(async () =>
                {
                    // Polled by the pending window until entitlement shows up or the user gives
                    // up.
                    var acct = await FirestoreLicenseService.GetAccountInfoAsync(App.CurrentAuth.LocalId, idToken);
                    // The same rule again, so Retry is returned only once the account really
                    // counts as entitled.
                    return IsUserEntitled(acct);
                })
                {
                    // Owned by the current main window, like the subscribe window.
                    Owner = Application.Current.MainWindow
                };

                // True only when the pending window confirmed entitlement.
                bool? pendingOk = pending.ShowDialog();
                // Retry asks the auth gate to check again; anything else cancels.
                return pendingOk == true ? Scripts.AuthGateService.GateResult.Retry : Scripts.AuthGateService.GateResult.Cancel;
            }
            catch (Exception ex)
            {
                // Shows the exception message, then Cancel is returned.
                MessageBox.Show(
                    "Subscription failed:\n\n" + ex.Message,
                    "Subscription Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                // Errors never propagate to the auth gate; they become Cancel.
                return Scripts.AuthGateService.GateResult.Cancel;
            }
        }

        #endregion

        #region Crash logging / exception handlers

        /// <summary>
        /// Appends one block per exception with the context label, local time, type, stack, first
        /// inner exception and whether the three core statics are null. Every failure, including
        /// creating the folder, is swallowed, so calling it from a handler can never raise a second
        /// exception.
        /// </summary>
        private void LogCrash(string context, Exception ex)
        {
            try
            {
                // Creates the folder first, so the very first crash can still be logged.
                var dir = Path.GetDirectoryName(CrashLogPath);
                // Skipped when no directory part can be taken from the path.
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                // Only the first inner exception is written; deeper inner exceptions are not
                // followed.
                var line =
    $@"========================================
[{context}] {DateTime.Now:yyyy-MM-dd HH:mm:ss}
========================================
Message: {ex.Message}
Type: {ex.GetType().FullName}

Stack Trace:
{ex.StackTrace}

Inner Exception:
{ex.InnerException?.Message ?? "None"}

Inner Stack Trace:
{ex.InnerException?.StackTrace ?? "None"}

Application State:
- _UserPreferences null: {_UserPreferences == null}
- _SaveAndLoadHandler null: {_SaveAndLoadHandler == null}
- _UserEntries null: {_UserEntries == null}

";


                // Appends, so the log grows across runs and is never trimmed here.
                File.AppendAllText(CrashLogPath, line);
            }
            catch (Exception)
            {
                // If logging itself fails there is nowhere left to report it
            }
        }

        /// <summary>
        /// Logs non-UI exceptions and tries to show a dialog by marshalling onto the UI thread.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object and may not be an Exception, so a placeholder is
            // logged in that case.
            var ex = e.ExceptionObject as Exception ?? new Exception("Unknown non-UI exception");
            // Logged before the dialog, so the log is written even if showing the dialog fails.
            LogCrash("AppDomain.UnhandledException (background thread)", ex);

            // Best-effort: show something to user even if crash is on a background thread
            try
            {
                // Dispatcher.Invoke blocks this background thread until the dialog is dismissed.
                // Failures are swallowed because the dispatcher may already be unusable.
                Dispatcher.Invoke(() =>
                {
                    // Points the user to the crash log path.
                    MessageBox.Show(
                        "A background error occurred and the app must close.\n\n" +
                        "Details were written to:\n" + CrashLogPath + "\n\n" +
                        ex.Message,
                        "Little Helper - Crash",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                });
            }
            catch { }
        }

        /// <summary>
        /// Logs exceptions from faulted tasks whose results were never read.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            // The aggregate exception is logged under its own context string.
            LogCrash("TaskScheduler.UnobservedTaskException", e.Exception);
            // Marks the exception as observed, so the runtime does not escalate it.
            e.SetObserved(); // prevents process abort on some scenarios
        }

        /// <summary>
        /// Writes a one-line EXIT record with the exit code on every exit, normal or not, so each
        /// run ends with a marker in the crash log.
        /// </summary>
        private void App_Exit(object sender, ExitEventArgs e)
        {
            // If the process is exiting unexpectedly, we want a breadcrumb
            try
            {
                // Creates the folder again in case no crash has created it yet.
                Directory.CreateDirectory(Path.GetDirectoryName(CrashLogPath));
                // A single line in local time.
                File.AppendAllText(CrashLogPath, $"[EXIT] {DateTime.Now:yyyy-MM-dd HH:mm:ss} ExitCode={e.ApplicationExitCode}\n");
            }
            catch { }
        }
        #endregion

        #endregion

        /// <summary>
        /// Opens the URL through the shell, which hands it to the default program for that URL. A
        /// blank URL does nothing, and a failure shows only a generic message.
        /// </summary>
        private void LaunchUpdater(string url)
        {
            // Returns without a message when there is no URL.
            if (string.IsNullOrWhiteSpace(url)) return;

            // Failures are caught and replaced with a generic dialog.
            try
            {
                // For auto-updates from Firestore, DownloadUrl is a direct EXE download
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch
            {
                // This dialog has no owner window.
                MessageBox.Show("Could not launch the update URL. Please contact support.");
            }
        }

        /// <summary>
        /// Returns false when this instance should stop: a forced update, a forced update with no
        /// download link, or an installer that was launched. A null manifest, a declined update, a
        /// failed download or any exception returns true, so startup continues.
        /// </summary>
        private async Task<bool> CheckForUpdatesAndHandleAsync()
        {
            // Owner window is REQUIRED or WPF will hard exit after MessageBox
            var owner = new Window
            {
                WindowStyle = WindowStyle.None,
                ShowInTaskbar = false,
                Width = 0,
                Height = 0,
                Opacity = 0,
                Topmost = true
            };
            // Show then Hide creates the window so it can own message boxes while staying
            // invisible.
            owner.Show();
            // Hidden straight away; it still works as an owner.
            owner.Hide();

            // The finally closes the owner on every path.
            try
            {
                // A null result means no update information, and startup continues.
                var info = await UpdateService.GetUpdateInfoAsync();
                // Startup continues without update information.
                if (info == null) return true; // fail open

                // Forced when the installed version is below the minimum supported version, as
                // UpdateService decides.
                bool forced = UpdateService.IsForcedUpdate(AppVersionString, info.MinSupportedVersion);
                // Checked separately. The forced check runs first, so a version that is both
                // forced and available follows the forced path.
                bool available = UpdateService.IsUpdateAvailable(AppVersionString, info.LatestVersion);

                // Forced updates give no choice: either the updater is launched or the app exits.
                if (forced)
                {
                    // Without a link there is nothing to launch, so the app exits instead of
                    // running an unsupported version.
                    if (string.IsNullOrWhiteSpace(info.DownloadUrl))
                    {
                        // This is a CRITICAL configuration issue - developer must fix Firestore
                        LogCrash("Forced update has no DownloadUrl", new Exception("DownloadUrl is empty in Firestore manifest"));

                        // Uses the hidden owner window.
                        MessageBox.Show(
                            owner,
                            "A required update is available but the download link is missing.\n\n" +
                            "Please contact support or visit the website to update manually.",
                            "Update Required",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning
                        );

                        // Closed here and again in the finally.
                        owner.Close();
                        // Shutdown is requested here; Application_Startup also calls Shutdown when
                        // it sees false.
                        Application.Current.Shutdown();
                        // Startup stops.
                        return false;
                    }

                    // An OK-only dialog; the updater is launched after it is dismissed.
                    MessageBox.Show(
                        owner,
                        "This version is no longer supported.\n\n" +
                        $"Installed: {AppVersionString}\n" +
                        $"Minimum:  {info.MinSupportedVersion}\n\n" +
                        "The app will now update.",
                        "Update Required",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );

                    // The URL is opened with the shell and no hash check, unlike the optional
                    // path, which downloads and verifies.
                    LaunchUpdater(info.DownloadUrl);
                    // This method does not call Shutdown here; Application_Startup does when it
                    // sees false.
                    return false;
                }

                // Optional update: the user may decline and keep using the installed version.
                if (available)
                {
                    // Includes the release notes from the manifest.
                    var ans = MessageBox.Show(
                        owner,
                        "Update available!\n\n" +
                        $"Installed: {AppVersionString}\n" +
                        $"Latest:    {info.LatestVersion}\n\n" +
                        $"{info.ReleaseNotes}\n\n" +
                        "Update now?",
                        "Update Available",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information
                    );

                    // No or closing the dialog falls through and returns true.
                    if (ans == MessageBoxResult.Yes)
                    {
                        // A missing link is only a notice for optional updates; startup continues.
                        if (string.IsNullOrWhiteSpace(info.DownloadUrl))
                        {
                            // A notice only; the method then returns true.
                            MessageBox.Show(
                                owner,
                                "The download link for this update is not available yet.\n\n" +
                                "Please try again later.",
                                "Update Unavailable",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information
                            );
                        }
                        else
                        {
                            // Download and launch the installer
                            var success = await DownloadAndInstallUpdateAsync(info);
                            // DownloadAndInstallUpdateAsync returns false when the installer
                            // started, so false here means this instance should exit.
                            if (!success)
                            {
                                // Installer has been launched - close this instance
                                Application.Current.Shutdown();
                                // Startup stops.
                                return false;
                            }
                        }
                    }
                }

                // Reached after a declined update, a missing optional link, or a failed download.
                return true;
            }
            catch (Exception ex)
            {
                // Log but don't crash - update checks are non-critical
                LogCrash("Update Check (non-fatal)", ex);
                // Update errors never block startup.
                return true;
            }
            finally
            {
                // Runs on every path, including the early returns.
                owner.Close();
            }
        }

        /// <summary>
        /// Downloads the update installer and launches it.
        /// Returns false once the installer has been started,
        /// true if the update failed and the current version should keep running.
        /// </summary>
        private async Task<bool> DownloadAndInstallUpdateAsync(UpdateInfo info)
        {
            // Shown before the download starts so progress can be reported.
            var progressWindow = new UpdateDownloadWindow();
            progressWindow.Show();

            // A failed download or launch shows an error and returns true.
            try
            {
                // Progress<T> runs its callback on the context that created it, here the UI
                // thread, so the window can be updated safely.
                var progress = new Progress<int>(p =>
                {
                    // Updates the bar and the status text.
                    progressWindow.SetProgress(p, "Downloading update...");
                });

                // Download the installer
                var installerPath = await UpdateInstaller.DownloadInstallerAsync(
                    info.DownloadUrl,
                    info.Sha256,
                    progress
                );

                // Sets the final state before launching, whatever the last reported percent was.
                progressWindow.SetProgress(100, "Download complete. Launching installer...");
                // The short delay gives the window time to show the completed state.
                await Task.Delay(400);

                // Run installer and exit
                UpdateInstaller.RunInstallerAndExit(installerPath);
                // False means the installer was started. The caller reads it as "shut down".
                return false;
            }
            catch (Exception ex)
            {
                // Closed before the error dialog so the dialog is not hidden behind it.
                progressWindow.Close();

                // Shows the exception message.
                MessageBox.Show(
                    "Update failed:\n\n" + ex.Message,
                    "Update Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                // Keep running the current version
                return true;
            }
            finally
            {
                // Runs on success too; the try/catch covers the window already being closed.
                try { progressWindow.Close(); } catch { }
            }
        }

        /// <summary>
        /// Entitled only when AccessLevel &gt; 0, PaidUntilUtc is absent or in the future, and the
        /// status is active, trialing, canceled within the paid window, or empty with access.
        /// Example: AccessLevel 2, status "canceled", PaidUntilUtc yesterday gives false.
        /// AccessLevel 1, status null, no PaidUntilUtc gives true.
        /// </summary>
        public static bool IsUserEntitled(LittleHelper.Scripts.AccountInfo info)
        {
            // No account means not entitled.
            if (info == null) return false;

            // Compared in UTC, matching the UtcNow name of the PaidUntilUtc field.
            var now = DateTime.UtcNow;

            // paid if numeric entitlement says so
            bool hasAccessLevel = info.AccessLevel > 0;

            // paid if active until date is still in future (or no cancellation)
            bool withinPaidWindow = (!info.PaidUntilUtc.HasValue) || (info.PaidUntilUtc.Value > now);

            // paid if status is still "in good standing"
            string status = (info.Status ?? "").ToLowerInvariant();
            // Any other status, such as "past_due" or "free", fails. Letter case is ignored
            // because status was lowered.
            bool statusGood =
                (status == "active") ||
                (status == "trialing") ||
                (status == "canceled" && withinPaidWindow) ||
                (status == "" && hasAccessLevel); // older accounts may have no status yet

            // All three must hold, so a good status never makes up for AccessLevel 0 or an expired
            // window.
            return hasAccessLevel && withinPaidWindow && statusGood;
        }

        /// <summary>
        /// Signs the user in, then applies gates in order. Agreements and the account fetch can
        /// refuse access. A license that is not allowed or a lapsed subscription still returns true
        /// but in free mode with showCheckMessage false. Only a fully entitled user reaches the
        /// device check. Returns false whenever the user must not continue.
        /// </summary>
        private async Task<bool> ChechUserAccess()
        {
            // 1) Load refresh token (first run after upgrade)
            var refreshToken = TokenStore.LoadRefreshToken();

            // A null here would break every later step, so the method stops with false.
            if (App._UserPreferences == null)
            {
                // The dialog is labelled as a diagnostic.
                MessageBox.Show("DIAGNOSTIC: _UserPreferences is NULL!", "Debug");
                // Startup stops.
                return false;
            }

            // Cleared first so a failed refresh or login cannot leave an older session in place.
            App.CurrentAuth = null;

            // Remember email hint (so LoginWindow is pre-filled if needed)
            string emailForLogin = App._UserPreferences.LastLoginEmail;

            // 2) Refresh the session, or log in when no refresh token is stored
            try
            {
                // A stored refresh token renews the session silently. Only when none is stored is
                // the login window shown.
                if (!string.IsNullOrWhiteSpace(refreshToken))
                {
                    // If the refresh throws, the catch below shows a login-failed message and
                    // returns false; the login window is not offered as a fallback.
                    App.CurrentAuth = await FirebaseAuthService.RefreshIdTokenAsync(refreshToken);
                }
                else
                {
                    // Pre-filled with the last email used.
                    var loginWin = new LoginWindow(App._UserPreferences.LastLoginEmail ?? "");
                    // Only an explicit true counts as a login.
                    var ok = loginWin.ShowDialog() == true;
                    // A cancelled login returns false with no message.
                    if (!ok)
                        return false;

                    // The result from the window; it is validated below.
                    App.CurrentAuth = loginWin.AuthResult;

                    // If user typed a different email than last saved, use it
                    emailForLogin = loginWin.EmailUsed;
                    // Saved into preferences in memory; it is written to disk with the save below.
                    App._UserPreferences.LastLoginEmail = emailForLogin;
                }
            }
            catch (Exception ex)
            {
                // Shows the exception message.
                MessageBox.Show($"Login failed:\n\n{ex.Message}");
                // Startup stops.
                return false;
            }

            // 3) Validate auth result before persisting
            if (App.CurrentAuth == null || string.IsNullOrWhiteSpace(App.CurrentAuth.IdToken) || string.IsNullOrWhiteSpace(App.CurrentAuth.LocalId))
            {
                // Checked before anything is persisted, so an empty token or uid is never saved.
                MessageBox.Show("Login failed: invalid auth result.");
                // Startup stops.
                return false;
            }

            // 4) Persist refresh token + uid
            App._UserPreferences.FirebaseRefreshToken = App.CurrentAuth.RefreshToken;
            // The refresh token is also kept in TokenStore, which is what the next launch reads at
            // the top of this method.
            TokenStore.SaveRefreshToken(App.CurrentAuth.RefreshToken);

            // The uid is stored alongside the token in preferences.
            App._UserPreferences.FirebaseUid = App.CurrentAuth.LocalId;
            // One save covers the email, token and uid.
            App._SaveAndLoadHandler.SaveUserPreferences();

            // Ensure device id exists
            if (string.IsNullOrWhiteSpace(App._UserPreferences.DeviceId))
            {
                // A 32-character hex GUID with no dashes, created once and kept across runs as
                // this machine's device id.
                App._UserPreferences.DeviceId = Guid.NewGuid().ToString("N");
                // Saved at once so the device id stays stable across runs.
                App._SaveAndLoadHandler.SaveUserPreferences();
            }

            // 6) Ensure email for account + license calls
            // On refresh, loginWin is not shown, so fall back to last saved login email.
            var emailForAccount = emailForLogin; // from LoginWindow if we logged in normally
            // On the refresh path emailForLogin already holds LastLoginEmail, so this fallback
            // only matters when that value is blank.
            if (string.IsNullOrWhiteSpace(emailForAccount))
                emailForAccount = App._UserPreferences.LastLoginEmail;

            // Fallback so the license call always gets a non-blank email.
            if (string.IsNullOrWhiteSpace(emailForAccount))
                emailForAccount = "unknown@unknown"; // last resort

            // 7) Build variables
            var operatorName = App._UserPreferences.userName ?? Environment.UserName;
            // Falls back only when Company is null. After first-run setup Company is "", so an
            // empty string is sent.
            var company = App._UserPreferences.Company ?? "Obdelix";

            // 8) Device id (ensure it is non-empty for Firestore usage)
            if (string.IsNullOrWhiteSpace(App._UserPreferences.DeviceId))
            {
                // Same rule as above: created once and saved.
                App._UserPreferences.DeviceId = Guid.NewGuid().ToString("N");
                // Saved at once.
                App._SaveAndLoadHandler.SaveUserPreferences();
            }

            // 8.1) Terms + License acceptance gate (Firestore-backed)
            if (!await EnsureAgreementsAcceptedAsync(
                    App.CurrentAuth.LocalId,
                    App.CurrentAuth.IdToken))
            {
                // A declined or failed agreement stops startup.
                return false;
            }
            // 9) License check (per-user whitelist + revocation)
            var lic = await FirestoreLicenseService.CheckLicenseAsync(
                uid: App.CurrentAuth.LocalId,
                idToken: App.CurrentAuth.IdToken,
                email: emailForAccount,
                displayName: operatorName,
                company: company,
                windowsUser: Environment.UserName,
                windowsDomain: Environment.UserDomainName
            ).ConfigureAwait(true);

            // A license that is not allowed still lets the user in, on a free account built
            // locally with AccessLevel 0.
            if (!lic.Allowed)
            {
                // Built locally instead of fetched, so IsPaid will be false.
                App.CurrentAccount = new LittleHelper.Scripts.AccountInfo
                {
                    Uid = App.CurrentAuth.LocalId,
                    Email = emailForAccount,
                    Plan = "free",
                    Status = "free",
                    AccessLevel = 0
                };
                // Free path: no payment gating, no device gating
                App.showCheckMessage = false;
                // Free users skip the subscription and device checks.
                return true;                                       // <- allow user to continue
            }

            // 10) Load account info from Firestore users/{uid}
            LittleHelper.Scripts.AccountInfo acct = null;
            // A failed account fetch is the only failure in this part that blocks startup.
            try
            {
                // Fetches the full account record from Firestore.
                acct = await FirestoreLicenseService.GetAccountInfoAsync(
                    App.CurrentAuth.LocalId, App.CurrentAuth.IdToken
                ).ConfigureAwait(true);

                // Set only when the fetch succeeds.
                App.CurrentAccount = acct;
            }
            catch (Exception ex)
            {
                // A warning, then startup stops.
                MessageBox.Show(
                    "Could not verify subscription status.\n\n" + ex.Message,
                    "Subscription Check Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                // Startup stops.
                return false;
            }

            // 11) Entitlement gate (fresh values, checks PaidUntilUtc time window)
            if (!IsUserEntitled(acct))
            {
                // Create fallback account with non-null Status
                App.CurrentAccount = new LittleHelper.Scripts.AccountInfo
                {
                    Uid = App.CurrentAuth.LocalId,
                    Email = emailForAccount,
                    Plan = "free",
                    Status = acct?.Status ?? "free",
                    AccessLevel = acct?.AccessLevel ?? 0,
                    PaidUntilUtc = acct?.PaidUntilUtc,
                    CancelAtPeriodEnd = acct?.CancelAtPeriodEnd ?? false
                };
                // Paid user but subscription lapsed: allow app, but block AI / cloud features
                App.showCheckMessage = false;
                // Lapsed or unentitled users continue in free mode, keeping their fetched status
                // and dates for display while Plan is forced to "free".
                return true;
            }

            // 12) Device license claim
            // Call once, then re-check after the user removes a device
            DeviceValidationResult claim = null;
            // Network or service failures let the user through as allowed.
            try
            {
                // Claims this device against the account's device limit.
                claim = await DeviceLicenseClient.ValidateDeviceAsync(
                    idToken: App.CurrentAuth.IdToken,
                    deviceId: App._UserPreferences.DeviceId,
                    deviceName: Environment.MachineName,
                    windowsUser: Environment.UserName,
                    windowsDomain: Environment.UserDomainName
                ).ConfigureAwait(true);
            }
            catch (Exception)
            {
                // If device claim fails due to network/function error, let them through
                // so they are not locked out because the manager is down.
                claim = new DeviceValidationResult { Allowed = true };
            }

            // claim is never null here because the catch builds one, so only an explicit
            // Allowed=false opens device management.
            if (claim != null && !claim.Allowed)
            {
                // Ensure we always have an owner window, since LoginWindow already closed
                Window owner = null;
                // The finally closes the hidden owner on every path.
                try
                {
                    // A hidden owner placed off-screen, so the dialog has an owner even though no
                    // main window exists yet.
                    owner = new Window
                    {
                        WindowStyle = WindowStyle.None,
                        ShowInTaskbar = false,
                        Width = 1,
                        Height = 1,
                        Left = -10000,
                        Top = -10000,
                        Opacity = 0,
                        Topmost = true
                    };
                    // Show then Hide creates the window without displaying it.
                    owner.Show();
                    // Hidden straight away; it still works as an owner.
                    owner.Hide();

                    // Device limit reached: allow manage + continue
                    var manage = new ManageDevicesWindow(
                        idToken: App.CurrentAuth.IdToken,
                        currentDeviceId: App._UserPreferences.DeviceId,
                        deviceLimit: claim.DeviceLimit,
                        devices: claim.Devices
                    )
                    {
                        Owner = owner
                    };

                    // Only a result of true leads to a second validation; anything else stops
                    // startup.
                    var choice = manage.ShowDialog();
                    if (choice != true)
                        return false;

                    // After delete, validate one more time
                    try
                    {
                        // Checked once more after the user removed devices.
                        claim = await DeviceLicenseClient.ValidateDeviceAsync(
                            idToken: App.CurrentAuth.IdToken,
                            deviceId: App._UserPreferences.DeviceId,
                            deviceName: Environment.MachineName,
                            windowsUser: Environment.UserName,
                            windowsDomain: Environment.UserDomainName
                        ).ConfigureAwait(true);
                    }
                    catch
                    {
                        // As before, a failed call counts as allowed.
                        claim = new DeviceValidationResult { Allowed = true };
                    }

                    // Still over the limit after management: a warning, then false.
                    if (!claim.Allowed)
                    {
                        // Asks the user to remove a device and try again.
                        MessageBox.Show(
                            "Device limit still reached.\n\nPlease remove a device and try again.",
                            "Device Limit",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        // Startup stops.
                        return false;
                    }
                }
                finally
                {
                    // Runs on every path, including the early returns.
                    try { owner?.Close(); } catch { }
                }

                // If we reach here, allowed == true
            }

            // 13) Ensure preferences are set
            if (_UserPreferences == null)
            {
                // A defensive check that repeats the one in Application_Startup.
                MessageBox.Show(
                    "User preferences were lost during startup.\n\n" +
                    "Creating new preferences...",
                    "Configuration Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                // Same defaults as the startup fallbacks.
                App._UserPreferences = new Scripts.UserPreferences
                {
                    HasCompletedFirstRun = false,
                    MaxIndexDepth = 3
                };
            }

            // Paid, entitled, active login path: allow AI / cloud features
            App.showCheckMessage = true;
            // Only this path sets showCheckMessage to true.
            return true;
        }
    }
}
