/*
 * Controls Windows services and reports on them. The four state methods share one pattern: open a
 * ServiceController by name, record its current status, check that the change is allowed, request
 * it, wait up to 30 seconds, refresh, and compare the new status with the target. Each returns a
 * success flag together with the last status it read, so even a failure tells the caller where the
 * service stands. Listing goes through WMI Win32_Service. Start mode changes go through
 * ServiceHelper and are checked by reading the mode back. Uninstalling uses one ServiceInstaller
 * for the whole request list.
 */
using GateKeeper.RemoteManagement.Windows.Helpers;
using GateKeeperHub.RPC.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.ServiceProcess;

namespace GateKeeper.RemoteManagement.Windows.Commands;

public class ServiceManager
{
    /// <summary>
    /// Start a service.
    /// </summary>
    /// <param name="serviceName">The name of the service to start.</param>
    /// <returns>True if successful.</returns>
    public (bool isSuccessful, string controllerStatus) StartService(string serviceName)
    {
        bool started = false;
        var controllerStatus = String.Empty;

        using (ServiceController service = new(serviceName))
        {
            // This first Status read is outside the try, so an exception from it reaches the
            // caller instead of becoming a false result.
            controllerStatus = service.Status.ToString();

            try
            {
                // A service that is already Running is not started, and the method returns false
                // with the status "Running".
                if (service.Status != ServiceControllerStatus.Running)
                {
                    service.Start();
                    // If the 30-second wait runs out, WaitForStatus throws and the catch sets
                    // false. controllerStatus then keeps the status read before Start.
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));

                    service.Refresh();
                    started = service.Status == ServiceControllerStatus.Running;
                    controllerStatus = service.Status.ToString();
                }

                return (started, controllerStatus);
            }
            catch
            {
                started = false;
            }
        }
        return (started, controllerStatus);
    }

    /// <summary>
    /// Pause a service.
    /// </summary>
    /// <param name="serviceName">The name of the service to pause.</param>
    /// <returns>True if successful.</returns>
    public (bool isSuccessful, string controllerStatus) PauseService(string serviceName)
    {
        bool paused = false;
        var controllerStatus = String.Empty;
        using (ServiceController service = new(serviceName))
        {
            controllerStatus = service.Status.ToString();
            // Services that do not accept pause and continue return false at once with their
            // current status.
            if (!service.CanPauseAndContinue)
            {
                return (false, controllerStatus);
            }

            try
            {
                // Only a Running service is paused. Any other state returns false, and the service
                // is left unchanged.
                if (service.Status == ServiceControllerStatus.Running)
                {
                    service.Pause();
                    service.WaitForStatus(ServiceControllerStatus.Paused, TimeSpan.FromSeconds(30));

                    service.Refresh();
                    paused = service.Status == ServiceControllerStatus.Paused;
                    controllerStatus = service.Status.ToString();
                }
            }
            catch
            {
                paused = false;
            }
        }

        return (paused, controllerStatus);
    }

    /// <summary>
    /// Resume a service.
    /// </summary>
    /// <param name="serviceName">The name of the service to resume.</param>
    /// <returns>True if successful.</returns>
    public (bool isSuccessful, string controllerStatus) ResumeService(string serviceName)
    {
        bool resumed = false;
        var controllerStatus = String.Empty;
        using (ServiceController service = new(serviceName))
        {
            controllerStatus = service.Status.ToString();
            if (!service.CanPauseAndContinue)
            {
                return (false, controllerStatus);
            }

            try
            {
                // Only a Paused service is continued. A service in any other state returns false.
                if (service.Status == ServiceControllerStatus.Paused)
                {
                    service.Continue();
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));

                    service.Refresh();
                    resumed = service.Status == ServiceControllerStatus.Running;
                    controllerStatus = service.Status.ToString();
                }
            }
            catch
            {
                resumed = false;
            }
        }

        return (resumed, controllerStatus);
    }

    /// <summary>
    /// Stop a service.
    /// </summary>
    /// <param name="serviceName">The name of the service to stop.</param>
    /// <returns>True if successful.</returns>
    public (bool isSuccessful, string controllerStatus) StopService(string serviceName)
    {
        bool stopped = false;
        var controllerStatus = String.Empty;
        using (ServiceController service = new(serviceName))
        {
            controllerStatus = service.Status.ToString();
            // A service that cannot be stopped returns false before any stop attempt.
            if (!service.CanStop)
            {
                return (false, controllerStatus);
            }

            try
            {
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));

                    service.Refresh();
                    stopped = service.Status == ServiceControllerStatus.Stopped;
                    controllerStatus = service.Status.ToString();
                }
                else
                {
                    // A service that is already Stopped counts as success, and no stop request is
                    // sent.
                    return (true, controllerStatus);
                }
            }
            catch
            {
                stopped = false;
            }
        }

        return (stopped, controllerStatus);
    }

    /// <summary>
    /// Set a service's statup mode.
    /// </summary>
    /// <param name="serviceName">The name of the service to modofy.</param>
    /// <param name="serviceStartMode">The service startup mode to set.</param>
    /// <returns>A tuple containing success, and the actual service startup mode.</returns>
    public (bool isSuccessful, string actualStartMode) SetServiceStartup(string serviceName, ServiceStartMode serviceStartMode)
    {
        try
        {
            // The change is made through ServiceHelper on this controller, which is disposed
            // before the result is checked.
            using (ServiceController service = new ServiceController(serviceName))
            {
                if (service != null)
                {
                    ServiceHelper.ChangeStartMode(service, serviceStartMode);
                }
            }

            // A second controller reads StartType after the change. Success means it equals the
            // requested mode, and the actual mode is returned as text either way. Any exception is
            // rethrown to the caller.
            using (ServiceController service = new ServiceController(serviceName))
            {
                return (service.StartType == serviceStartMode, service.StartType.ToString());
            };
        }
        catch (Exception)
        {
            throw;
        }
    }

    public IEnumerable<Service> GetServices()
    {
        List<Service> services = new List<Service>();

        // WMI failures during enumeration are swallowed, and the services read so far are
        // returned.
        ManagementObjectSearcher Searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_Service");

        try
        {
            foreach (ManagementObject Mo in Searcher.Get())
            {
                Service newService = new Service();

                newService.DisplayName = Mo["DisplayName"] != null ? Mo["DisplayName"].ToString() : string.Empty;
                // Missing boolean flags become false and missing strings become empty, so the
                // IndexOf below still has a string to work on when StartName is absent.
                newService.AcceptPause = Mo["AcceptPause"] != null ? (bool)Mo["AcceptPause"] : false;
                newService.AcceptStop = Mo["AcceptStop"] != null ? (bool)Mo["AcceptStop"] : false;
                newService.Description = Mo["Description"] != null ? Mo["Description"].ToString() : string.Empty;
                newService.Name = Mo["Name"] != null ? Mo["Name"].ToString() : string.Empty;
                newService.PathName = Mo["PathName"] != null ? Mo["PathName"].ToString() : string.Empty;
                newService.StartupType = Mo["StartMode"] != null ? Mo["StartMode"].ToString() : string.Empty;
                newService.LogOnAs = Mo["StartName"] != null ? Mo["StartName"].ToString() : string.Empty;
                newService.State = Mo["State"] != null ? Mo["State"].ToString() : string.Empty;
                if (Mo["ProcessId"] != null) newService.ProcessId = (uint)Mo["ProcessId"];

                // Only the first "NT AUTHORITY\" is removed, and the match ignores case. For
                // example, "NT AUTHORITY\LocalService" becomes "LocalService".
                int index = newService.LogOnAs.IndexOf(@"NT AUTHORITY\", System.StringComparison.OrdinalIgnoreCase);
                // If index is -1 then doesn't contain string
                if (index >= 0)
                    newService.LogOnAs = newService.LogOnAs.Remove(index, @"NT AUTHORITY\".Length);

                // The name is uppercased before comparison, so "LocalService" and "localservice"
                // both become "Local Service". Names outside the three cases, such as domain
                // accounts, stay as they are.
                switch (newService.LogOnAs.ToUpper())
                {
                    case "LOCALSERVICE":
                        newService.LogOnAs = "Local Service";
                        break;
                    case "LOCALSYSTEM":
                        newService.LogOnAs = "Local System";
                        break;
                    case "NETWORKSERVICE":
                        newService.LogOnAs = "Network Service";
                        break;
                }

                services.Add(newService);
            }
        }

        catch
        {
        }

        return services;
    }

    /// <summary>
    /// Uninstalls each named service with one shared ServiceInstaller. response refers to the same
    /// list as the input, so Success and TaskPending are set on the caller's own objects. The
    /// returned list is a new list holding those same objects.
    /// </summary>
    public IEnumerable<ServiceToUninstall> UninstallService(List<ServiceToUninstall> serviceToUninstalls)
    {
        List <ServiceToUninstall> response = new List<ServiceToUninstall>();
        response = serviceToUninstalls;
        var serviceInstaller = new System.ServiceProcess.ServiceInstaller();
        serviceInstaller.Context = new System.Configuration.Install.InstallContext();
        foreach (var service in serviceToUninstalls)
        {
            try
            {
                serviceInstaller.ServiceName = service.ServiceName;
                serviceInstaller.Uninstall(null);
                // When names repeat, FirstOrDefault always finds the first row, so later rows with
                // the same name are not marked.
                var updateRow = response.FirstOrDefault(x => x.ServiceName == service.ServiceName);
                if (updateRow != null)
                {
                    updateRow.Success = true;
                    updateRow.TaskPending = false;
                }

            }
            catch (Exception)
            {
                // The rethrow stops the loop. Services earlier in the list are already uninstalled
                // and marked, and later ones are untouched.
                throw;
            }
        }
        IEnumerable<ServiceToUninstall> results = response.ToList();
        return results;
    }

}
