using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Microsoft.Win32;

namespace GateKeeper.BLE
{
    /// <summary>
    /// Finds the serial ports a dongle may be on: the port named by the GATEKEEPER_BLE_PORT setting
    /// (an environment variable, e.g. the dongle stand-in's pty), then the ports of attached USB
    /// devices with the selected vendor and product id.
    /// </summary>
    public static class PortDetector
    {
        public const string PortSetting = "GATEKEEPER_BLE_PORT";

        public enum VID_PID_Selector
        {
            /// <summary>TI CC2540 USB dongle, USB id 0451:16AA.</summary>
            TI_CC2540
        }

        public static List<string> DetectCandidatePorts(VID_PID_Selector selector)
        {
            var ports = new List<string>();
            var named = Environment.GetEnvironmentVariable(PortSetting);
            if (!string.IsNullOrEmpty(named))
                ports.Add(named);

            const int vid = 0x0451, pid = 0x16AA;
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    // Each instance of the USB device records its COM port under Device Parameters.
                    var present = SerialPort.GetPortNames();
                    using (var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Enum\USB\VID_{vid:X4}&PID_{pid:X4}"))
                    {
                        foreach (var instance in key?.GetSubKeyNames() ?? new string[0])
                        {
                            using (var p = key.OpenSubKey(instance + @"\Device Parameters"))
                            {
                                var name = p?.GetValue("PortName") as string;
                                if (name != null && present.Contains(name) && !ports.Contains(name))
                                    ports.Add(name);
                            }
                        }
                    }
                }
                else if (Directory.Exists("/sys/class/tty"))
                {
                    // A USB serial interface's uevent holds PRODUCT=vid/pid/bcdDevice in bare hex.
                    var product = $"PRODUCT={vid:x}/{pid:x}/";
                    foreach (var tty in Directory.GetDirectories("/sys/class/tty").OrderBy(x => x))
                    {
                        var uevent = Path.Combine(tty, "device", "uevent");
                        if (File.Exists(uevent) && File.ReadAllLines(uevent).Any(l => l.StartsWith(product, StringComparison.OrdinalIgnoreCase)))
                        {
                            var name = "/dev/" + Path.GetFileName(tty);
                            if (!ports.Contains(name))
                                ports.Add(name);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Debug(e, "PortDetector.DetectCandidatePorts()");
            }

            return ports;
        }
    }
}
