using Serilog;
using System;
using System.IO;
using System.Windows;

namespace GateKeeper.ConnectUser.Windows
{
    /// <summary>
    /// The service starts this program in the user's session, with no arguments: it logs as the main client does and
    /// shows the PIN window.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // One log per user; the file rolls at 8 MiB and at most 4 files are kept.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), $@"GateKeeper\ConnectUserLog_{Environment.UserName}.txt"),
                    restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Information,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 8_388_608,
                    rollOnFileSizeLimit: true,
                    flushToDiskInterval: TimeSpan.FromSeconds(10),
                    retainedFileCountLimit: 4)
                .CreateLogger();

            // No application id is given to this program.
            new MainWindow(Guid.Empty).Show();
        }
    }
}
