using System;
using Microsoft.Win32;

namespace GateKeeper.Core
{
    /// <summary>
    /// A utility class to determine a Windows version
    /// 
    /// =======================================================
    /// Major  Minor  Other     Version 
    /// =======================================================
    ///
    /// 10     0      Windows 10
    /// 6      3      Windows 8.1
    /// 6      2      Windows 8                 NT 6.2.9200.0
    /// 6      1      Windows 7                 NT 6.1.7600.0
    /// 6      0      Windows Vista             NT 6.0.6000.0
    /// 5      1      Windows XP                NT 5.1.2600.0
    /// 5      0      Windows 2000              NT 5.0.2195.0
    /// 4      0      Windows NT 4.0            NT 4.0.1381.0
    /// 
    ///     Windows 8.1
    ///        Microsoft Windows Client
    ///        CurrentMajorVersionNumber = 6
    ///        CurrentMinorVersionNumber = 3
    ///        CurrentVersion = 6.3
    /// 
    ///     Windows 8.1
    ///         Microsoft Windows Server
    ///         CurrentMajorVersionNumber = 6
    ///         CurrentMinorVersionNumber = 3
    ///         CurrentVersion = 6.3
    /// 
    ///     Windows 8.0
    ///         Microsoft Windows Client
    ///         CurrentMajorVersionNumber = -- missing --
    ///         CurrentMinorVersionNumber = -- missing --
    ///         CurrentVersion = 6.2
    /// 
    ///     Windows 8.0
    ///         Wind...Server
    ///         CurrentMajorVersionNumber = -- missing --
    ///         CurrentMinorVersionNumber = -- missing --
    ///         CurrentVersion = 6.2
    /// </summary>
    public static class OSInfo
    {
        /// <summary>
        /// Windows Major version
        /// </summary>
        public static uint WinMajorVersion
        {
            get
            {
                dynamic value;
                // This value is read first. The CurrentVersion string is used only when it is
                // absent.
                if (TryGetRegistryKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentMajorVersionNumber",
                    out value))
                {
                    // Throws if the stored value is not a DWORD-compatible type, since dynamic
                    // conversion is checked at runtime.
                    return (uint) value;
                }

                if (!TryGetRegistryKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentVersion", out value))
                {
                    return 0;
                }

                // CurrentVersion must be exactly "major.minor"; for example, "6.2" gives 6. Any
                // other shape gives 0.
                string[] subStrings = ((string) value).Split('.');
                if (subStrings.Length != 2)
                {
                    return 0;
                }

                uint majorVersion;
                if (!uint.TryParse(subStrings[0], out majorVersion))
                {
                    return 0;
                }

                return majorVersion;
            }
        }

        /// <summary>
        /// Windows minor version
        /// </summary>
        public static uint WinMinorVersion
        {
            // Uses the same fallback as WinMajorVersion; for example, "6.3" gives 3. A missing or
            // malformed value gives 0.
            get
            {
                dynamic value;
                // Current Major version and minor version information is available starting from Windows 10. We should look these in the registry for Windows 10 and onwards.
                 if (TryGetRegistryKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentMinorVersionNumber",
                     out value))
                {
                    return (uint) value;
                }

                // For older version we should look at the version registry key
                if (!TryGetRegistryKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentVersion", out value))
                {
                    return 0;
                }

                string[] subStrings = ((string) value).Split('.');
                if (subStrings.Length != 2)
                {
                    return 0;
                }

                uint minorVersion;
                if (!uint.TryParse(subStrings[1], out minorVersion))
                {
                    return 0;
                }

                return minorVersion;
            }
        }

        /// <summary>
        /// Reads the InstallationType from the registry. Possible types:
        // Client
        // Server
        // AppServer
        /// </summary>
        public static bool IsServer
        {
            // A missing InstallationType counts as not server. Any value other than "Client", such
            // as "Server" or "AppServer", counts as server.
            get
            {
                dynamic value;
                if (TryGetRegistryKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "InstallationType", out value))
                {
                    // The comparison is exact and case-sensitive.
                    if (value.Equals("Client"))
                    {
                        return false;
                    }
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Windows 10 or later, on a client (not server) installation.
        /// </summary>
        public static bool IsWindows10OrAboveAndNotServer => WinMajorVersion >= 10 && !IsServer;

        /// <summary>
        /// Reads the 32-bit registry view. A missing key, or a read error, leaves the value as
        /// "False".
        /// </summary>
        public static bool WinBluetoothEnabled
        {
            get
            {
                RegistryKey registryKey = null;
                string enabled = "False";

                try
                {
                    // The 32-bit view is chosen explicitly so the value is found under the
                    // WOW6432Node path on 64-bit systems.
                    registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    RegistryKey clientKey = registryKey.OpenSubKey(@"SOFTWARE\Untethered Labs\GateKeeper Client\Config", false);
                    if (clientKey != null) {
                        enabled = (string)clientKey.GetValue("WinBluetooth") ?? "False";
                        clientKey.Close();
                    }
                }
                catch (Exception)
                {
                    // ignored
                }
                finally
                {
                    registryKey?.Close();
                }

                // Comparison ignores case, so "True" and "TRUE" both count. If the key exists but
                // the value is missing, the value stays "False".
                return enabled.ToLower() == "true";
            }
        }

        /// <summary>
        /// Reads the registry
        /// </summary>        
        /// <param name="path">:: Registry table (SUBKEY)</param>
        /// <param name="key">:: table column</param>
        private static bool TryGetRegistryKey(string path, string key, out dynamic value) 
        {
            // Reads from HKLM using the process's default registry view. Value is null whenever
            // false is returned.
            value = null;
            try
            {
                RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path);
                if (rk == null)
                {
                    return false;
                }

                value = rk.GetValue(key);
                // A present but empty value counts as found.
                return (value != null);
            }
            catch
            {
                return false;
            }
        }
    }
}
