/*
 * Sets up per-user file logging, reads an optional machine name and since value from the command
 * line, and opens the AD update window as a notification only when the machine is joined to a
 * domain with a domain logon. Otherwise it logs a warning and shuts the application down. Exit
 * logging closes the buffered log so pending entries reach disk.
 */
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using static GateKeeper.Common.MachineDomainUtilities;

namespace GateKeeper.ADUpdate.Windows;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    void Application_Startup(object sender, StartupEventArgs? e)
    {
        // 8388608 bytes is 8 MiB; past that the log rolls to a new file, keeping at most 4 files,
        // with buffered writes flushed every 10 seconds.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper\\ADUpdateLog_" + Environment.UserName + ".txt"),
                         Serilog.Events.LogEventLevel.Information, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 8388608, rollOnFileSizeLimit: true, buffered: true, flushToDiskInterval: TimeSpan.FromSeconds(10), retainedFileCountLimit: 4)
            .CreateLogger();
        Log.Information("==========================================");
        Log.Information($"GateKeeper.ADUpdate.Windows Starting. Account: {Environment.UserDomainName}\\{Environment.UserName}. ProcessId = {Process.GetCurrentProcess().Id}. SessionId = {Process.GetCurrentProcess().SessionId}");

        string? machineName = null;
        string? since = null;
        // Arguments are used only when exactly two are given; with any other count both values
        // stay null and reach the window as null.
        if (e is not null && e.Args.Count() == 2)
            {
            Log.Information("Arguments: " + string.Join(", ", e.Args));
            machineName = e.Args[0];
            since = e.Args[1];
        }

        // Verifica se a máquina está in a domain.
        var domainName = JoinedDomain;

        var domainLogon = LogonAuthority;

        // Both must hold, so a domain logon with an empty joined-domain name still aborts.
        if (domainLogon == GateKeeper.Common.LogonAuthority.Domain && !string.IsNullOrEmpty(domainName))
        {
            // Inicia a tela de atualização do AD do GateKeeper.
            HandyControl.Controls.Notification.Show(new ADUpdateWindow(machineName,since), HandyControl.Data.ShowAnimation.VerticalMove, staysOpen: true);

            Log.Information("GateKeeper.ADUpdate.Windows Started");
        }
        else
        {
            Log.Warning($"Machine is not domain joined. JoinedDomain='{domainName}'. LogonAuthority='{domainLogon}'. Aborting AD update.");

            // Shutting down runs OnExit, which flushes this warning to the file.
            Current.Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Information("GateKeeper.ADUpdate.Windows Finished");

        Log.Information("==========================================");

        // Without this, entries buffered since the last 10-second flush would be lost.
        Log.CloseAndFlush();

        base.OnExit(e);
    }
}
