using System.ComponentModel.DataAnnotations;

namespace GateKeeperHub.RPC.Contracts;

public enum RequestType
{
    /// <summary>
    /// The members have no explicit values and are numbered from 0 in order. Inserting or
    /// reordering one changes any number already exchanged. The Display names are each command's
    /// label.
    /// </summary>
    [Display(Name = "Get Installed Apps")] GetInstalledApps,
    [Display(Name = "Get Windows Updates")] GetWindowsUpdates,
    [Display(Name = "Get System Sessions")] GetSystemSessions,
    [Display(Name = "Get System Info")] GetSystemInfo,
    [Display(Name = "Get CPU")] GetCPU,
    [Display(Name = "Get Memory")] GetMemory,
    [Display(Name = "Get Storage")] GetStorage,
    [Display(Name = "Get Network")] GetNetwork,
    [Display(Name = "Get Processes")] GetProcesses,
    [Display(Name = "Get Services")] GetServices,
    [Display(Name = "Uninstall Service")] UninstallService,
    [Display(Name = "Log Off User")] LogOffUser,
    [Display(Name = "Disconnect User")] DisconnectUser,
    [Display(Name = "Send Message")] SendMessage,
    [Display(Name = "Restart System")] RestartSystem,
    [Display(Name = "Shutdown System")] ShutdownSystem,
    [Display(Name = "Terminate Process")] TerminateProcess,
    [Display(Name = "Start Service")] StartService,
    [Display(Name = "Stop Service")] StopService,
    [Display(Name = "Pause Service")] PauseService,
    [Display(Name = "Resume Service")] ResumeService,
    [Display(Name = "Set Startup Type")] SetStartupType,
    [Display(Name = "Install App")] InstallApp,
    [Display(Name = "Uninstall App")] UninstallApp
}
