/*
 * Starts the WPF client in a fixed order. It sets up a rolling Serilog file log, stores a default
 * UI language from the OS culture on first run and applies the saved HandyControl theme. A named
 * mutex then allows only one instance per user. The instance that gets the mutex initializes the
 * DataProvider singleton and builds the MainWindow, which is rebuilt through RefreshWindow and
 * CreateWindow whenever display settings change. Global handlers log unhandled dispatcher, domain
 * and task exceptions, and OnExit stops the DataProvider listeners.
 */
using GateKeeper.Client.Windows.Helpers;
using GateKeeper.Client.Windows.Properties;
using Settings = GateKeeper.Client.Windows.Properties.Settings;
using GateKeeper.Client.Windows.Views;
using GateKeeper.Common;
using HandyControl.Themes;
using Microsoft.Win32;
using Serilog;
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ApplicationTheme = HandyControl.Themes.ApplicationTheme;
using MessageBox = HandyControl.Controls.MessageBox;
using ThemeManager = HandyControl.Themes.ThemeManager;

namespace GateKeeper.Client.Windows
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The Local\ prefix scopes the name to the current session and the user-name suffix to the
        /// current user. The static mutexName is already set when this instance initializer runs.
        /// </summary>
        Mutex mutex = new Mutex(false, "Local\\" + mutexName + "-" + Environment.UserName);
        private static string mutexName = "58b6ceb9-c223-400e-a890-5a4403872b7a";

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // The log goes to GateKeeper\ClientUI.txt under the common application data folder. It
            // rolls to a new file at 8 MiB (8,388,608 bytes), keeps at most 4 files and is flushed
            // to disk every 10 seconds.
            Log.Logger = new LoggerConfiguration()
                  .MinimumLevel.Information()
                  .WriteTo.File(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"GateKeeper\ClientUI.txt"),
                  restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Information,
                  outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                      fileSizeLimitBytes: 8_388_608,
                      rollOnFileSizeLimit: true,
                      shared: false,
                      flushToDiskInterval: TimeSpan.FromSeconds(10),
                      retainedFileCountLimit: 4)
             .CreateLogger();

            // The OS culture is reduced to one of four supported codes: "de" becomes "DE", while
            // "it" or any unlisted language falls back to "EN".
            CultureInfo ci = null;
            string strLocale = "EN";
            try
            {
                ci = CultureInfo.CurrentCulture;
            }
            catch (Exception)
            {
            }
            if (ci != null)
                switch (CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToUpper())
                {
                    case "DE":
                        strLocale = "DE";
                        break;
                    case "FR":
                        strLocale = "FR";
                        break;
                    case "ES":
                        strLocale = "ES";
                        break;
                    default:
                        strLocale = "EN";
                        break;
                }
            // A language is stored only when none is saved, so a choice already in settings
            // survives later starts even if the OS culture changes.
            if (string.IsNullOrEmpty(Settings.Default.Language))
            {
                Settings.Default.Language = strLocale.ToUpper();
                Settings.Default.Save();
            }
            // The theme is applied before any window exists, so the first window is drawn in the
            // saved theme.
            ApplySavedTheme();

            // A zero timeout makes this a non-blocking test. False means another instance of this
            // user holds the mutex, so this one shuts down; true means this instance now owns it.
            if (!mutex.WaitOne(0, false))
            {
                Application.Current.Shutdown();
            }
            else
            {
                DataProvider.Instance.Initialize();

                // SystemEvents is a static event source, so OnExit removes this subscription
                // again.
                SystemEvents.DisplaySettingsChanged += OnSystemEventsDisplaySettingsChanged;

                CreateWindow();
            }
            Log.Information("============= Application Started  =============");

            Application.Current.DispatcherUnhandledException += MainThreadExceptionHandler;
            AppDomain.CurrentDomain.UnhandledException += DomainExceptionHandler;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

        }
        /// <summary>
        /// Marks the current window as being replaced so its Closing handler lets it close instead
        /// of hiding to the tray, then swaps in a new window.
        /// </summary>
        public void UpdateDisplay()
        {
            Console.WriteLine("UpdateDisplay");
            (Application.Current.MainWindow as MainWindow).RefreshWindow = true;
            RefreshWindow();
        }
        private void OnSystemEventsDisplaySettingsChanged(object sender, EventArgs e)
        {
            Log.Information("App:DisplaySettingsChanged");
            UpdateDisplay();
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Log.Error("Global error of UnobservedTaskException: Reason: " + e.Exception.Message + ". " + e.Exception.InnerException?.Message);
        }
        private void DomainExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;
            Log.Error("Global error of DomainExceptionHandler: Reason: " + ex.Message + ". " + ex.InnerException?.Message);
        }
        /// <summary>
        /// Marking the exception handled keeps the dispatcher and the app running after logging,
        /// instead of letting WPF end the process.
        /// </summary>
        private void MainThreadExceptionHandler(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Error("Global error of MainThreadExceptionHandler: Reason: " + e.Exception.Message + ". " + e.Exception.InnerException?.Message);
            e.Handled = true;
        }
        /// <summary>
        /// The new window is created before the old one closes. It starts minimized if the old one
        /// was minimized or there was none.
        /// </summary>
        public static void RefreshWindow()
        {
            Window oldWindow = Application.Current.MainWindow;
            CreateWindow((oldWindow?.WindowState ?? WindowState.Minimized) == WindowState.Minimized);
            oldWindow?.Close();
        }
        /// <summary>
        /// The window is shown before it is minimized, and MainWindow's StateChanged handler then
        /// disposes its views and hides it to the tray. Toggling Topmost on and off brings a normal
        /// window to the front without leaving it always on top.
        /// </summary>
        private static void CreateWindow(bool minimized = false)
        {
            Application.Current.MainWindow = new MainWindow(Settings.Default.Language.ToUpper());
            Application.Current.MainWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Application.Current.MainWindow.Show();
            if (minimized)
            {
                Application.Current.MainWindow.WindowState = WindowState.Minimized;
            }
            else
            {
                Application.Current.MainWindow.Activate();
                Application.Current.MainWindow.Topmost = true;
                Application.Current.MainWindow.Topmost = false;
                Application.Current.MainWindow.Focus();
            }

        }
        protected override void OnExit(ExitEventArgs e)
        {
            DataProvider.Instance.StopBackgroundListeners();
            SystemEvents.DisplaySettingsChanged -= OnSystemEventsDisplaySettingsChanged;
            base.OnExit(e);
        }
        /// <summary>
        /// A null setting counts as "Light". Only "Dark", in any letter case, selects the dark
        /// theme; every other value gives light.
        /// </summary>
        private void ApplySavedTheme()
        {
            string theme = Settings.Default.Theme ?? "Light";

            if (theme.Equals("Dark", StringComparison.OrdinalIgnoreCase))
            {
                App.SwitchHandyTheme(true);
            }
            else
            {
                App.SwitchHandyTheme(false);
            }

        }

        public static void SwitchHandyTheme(bool useDark)
        {
            if (useDark)
                ThemeManager.Current.ApplicationTheme = ApplicationTheme.Dark;
            else
                ThemeManager.Current.ApplicationTheme = ApplicationTheme.Light;
        }
    }
}
