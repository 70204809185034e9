/*
 * Static helpers that read the MAC address of the fastest network interface and find or kill
 * processes by name; the methods share no state.
 */
using System.Diagnostics;
using System.Management;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace GateKeeper.RemoteManagement.Windows.Helpers;

public class SystemHelper
{
    public static string GetMacAddress()
    {
        var macAddress = string.Empty;
        long maxSpeed = -1;

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            var tempMac = nic.GetPhysicalAddress().ToString();
            // Strict greater-than keeps the first of equally fast interfaces, and addresses under
            // 12 hex characters are skipped, so an empty string comes back when none qualify.
            if (nic.Speed > maxSpeed &&
                !string.IsNullOrEmpty(tempMac) &&
                tempMac.Length >= 12)
            {
                maxSpeed = nic.Speed;
                macAddress = tempMac;
            }
        }

        return macAddress;
    }

    public static bool IsProcessRunning(string processName)
    {
        var processList = Process.GetProcessesByName(processName);
        return processList.Any();
    }

    public static void StopProcess(string processName)
    {
        try
        {
            // A thrown exception ends the loop and is swallowed.
            var processList = Process.GetProcessesByName(processName);
            foreach (var pro in processList) pro.Kill();
        }
        catch (Exception)
        {
        }
    }
}
