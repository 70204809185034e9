using System;
using System.Collections.Generic;
using System.Management;

namespace GateKeeper.BLE
{
    /// <summary>
    /// The oldest BLE generation's port finder: the port named by GATEKEEPER_BLE_PORT (as the newer
    /// one in GateKeeper.BLE), then the COM ports of the USB devices whose WMI id (USB\\VID_…&amp;PID_…,
    /// as DeviceChangeNotifier sees it) the selector takes.
    /// </summary>
    internal static class PortDetector
    {
        public delegate bool VID_PID_Selector(string vidPid);

        public static List<string> DetectCandidatePorts(VID_PID_Selector selector)
        {
            var ports = new List<string>();
            var named = Environment.GetEnvironmentVariable("GATEKEEPER_BLE_PORT");
            if (!string.IsNullOrEmpty(named))
                ports.Add(named);

            try
            {
                using (var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT DeviceID, Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
                {
                    foreach (ManagementBaseObject device in searcher.Get())
                    {
                        var id = (string)device["DeviceID"];
                        var name = (string)device["Name"];
                        if (id.LastIndexOf('\\') > 0 && selector(id.Substring(0, id.LastIndexOf('\\')).Replace(@"\", @"\\")))
                            ports.Add(name.Substring(name.LastIndexOf("(COM") + 1).TrimEnd(')'));
                    }
                }
            }
            catch (Exception)
            {
                // WMI is Windows only.
            }
            return ports;
        }
    }
}
