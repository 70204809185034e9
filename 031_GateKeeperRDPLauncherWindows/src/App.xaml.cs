/*
 * Starts the launcher as a single instance per user. It sets up logging to the console and a
 * shared log file, then takes a named mutex. If another process already holds the mutex, the app
 * shuts down; otherwise it loads settings.json into the static GKRDPProfile.RDPLaunchSettings and
 * shows an RDPWindow as a notification. Global exception handlers then route unhandled UI, domain
 * and task errors to the log, and exit is logged too.
 */
using GateKeeper.RDPLauncherCommon.Windows;
using HandyControl.Data;
using Serilog;
using Serilog.Events;
using System;
using System.IO;
using System.Threading;
using System.Windows;
using Formatting = Newtonsoft.Json.Formatting;

namespace GateKeeper.RDPLauncher.Windows
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The Local\ prefix scopes the name to the current session, and the user name suffix gives
        /// each user their own lock. Static fields are initialized before instance fields, so
        /// mutexName is already set here.
        /// </summary>
        private readonly Mutex mutex = new Mutex(false, $@"Local\{mutexName}-{Environment.UserName}");
        static readonly string mutexName = "0ab7d5c3-e86e-4c24-bee3-e47ee0813115";

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Each user gets a separate file under CommonApplicationData\GateKeeper. The file
            // rolls over at 8388608 bytes (8 × 1024 × 1024, so 8 MiB), and at most 4 files are
            // kept.
            Log.Logger = new LoggerConfiguration()
              .MinimumLevel.Information().WriteTo
              .Console().WriteTo.File(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), $@"GateKeeper\RDPLauncherLog_{Environment.UserName}.txt"), LogEventLevel.Information,
              "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
              rollOnFileSizeLimit: true, retainedFileCountLimit: 4,
              fileSizeLimitBytes: 8388608).CreateLogger();

            // A timeout of 0 tests the mutex and returns at once instead of waiting. False means
            // another instance owns it.
            if (!mutex.WaitOne(0, false))
            {
                Current.Shutdown();
            }
            else
            {
                Log.Information($"GateKeeper.RDPLauncher.Windows Launched. UserName: {Environment.UserName}. ProcessId = {System.Diagnostics.Process.GetCurrentProcess().Id}");
                // The path resolves against the executable's folder, not the working directory.
                GKRDPProfile.RDPLaunchSettings = Newtonsoft.Json.JsonConvert.DeserializeObject<RDPLauncherCommon.Windows.RDPLaunchSettings>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json")));
                // Both a missing and an empty Timeout in settings.json fall back to the string
                // "10".
                if (string.IsNullOrEmpty(GKRDPProfile.RDPLaunchSettings.Timeout)) { GKRDPProfile.RDPLaunchSettings.Timeout = "10"; }
                HandyControl.Controls.Notification.Show(new RDPWindow(), ShowAnimation.VerticalMove, true);
            }
            // Add the event handler for handling UI thread exceptions to the event. 
            Current.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(MainThreadExceptionHandler);

            // Add the event handler for handling non-UI thread exceptions to the event
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(DomainExceptionHandler);

            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        private void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            Log.Error("Global error of UnobservedTaskException: Reason: " + e.Exception.Message + ". " + e.Exception.InnerException?.Message);
        }

        private void DomainExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = (Exception)e.ExceptionObject;
            Log.Error("Global error of DomainExceptionHandler: Reason: " + ex.Message + ". " + ex.InnerException?.Message);
        }

        private void MainThreadExceptionHandler(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Error("Global error of MainThreadExceptionHandler: Reason: " + e.Exception.Message + ". " + e.Exception.InnerException?.Message);
            // Marking the exception handled keeps the dispatcher running, so UI errors are logged
            // without closing the app.
            e.Handled = true;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Log.Information("GateKeeper.RDPLauncher.Windows Closed.");
            base.OnExit(e);
        }
    }
}
