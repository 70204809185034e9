// Stand-in for the .NET Framework's System.ServiceProcess.ServiceInstaller (and the InstallContext it is given), which
// are not served for .NET 10: only the members that 035's ServiceManager calls. Uninstall stops the service and deletes it through the Service Control
// Manager (advapi32, Windows only).
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace System.ServiceProcess;

public class ServiceInstaller
{
    private const uint SC_MANAGER_CONNECT = 0x0001;
    private const uint DELETE = 0x10000;

    public string ServiceName { get; set; }

    /// <summary>The context that the installer logs to; this stand-in logs nothing.</summary>
    public System.Configuration.Install.InstallContext Context { get; set; }

    /// <summary>
    /// Stops the service if it runs, then marks it for deletion; a failure throws Win32Exception.
    /// savedState is not used.
    /// </summary>
    public void Uninstall(IDictionary savedState)
    {
        using (var service = new ServiceController(ServiceName))
        {
            if (service.Status != ServiceControllerStatus.Stopped)
            {
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
        }

        var manager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
        if (manager == IntPtr.Zero) throw new Win32Exception();
        try
        {
            var handle = OpenService(manager, ServiceName, DELETE);
            if (handle == IntPtr.Zero) throw new Win32Exception();
            try
            {
                if (!DeleteService(handle)) throw new Win32Exception();
            }
            finally
            {
                CloseServiceHandle(handle);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenService(IntPtr manager, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DeleteService(IntPtr service);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);
}
