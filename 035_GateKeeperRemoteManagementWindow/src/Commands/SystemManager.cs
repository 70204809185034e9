/*
 * Reads operating system, CPU, storage and memory details of the local machine through WMI queries
 * on root\CIMV2, and can reboot or shut it down through Win32_OperatingSystem.Win32Shutdown. Each
 * public method builds its own ManagementScope and runs its queries in a fixed order, copying
 * selected properties into a model object from GateKeeperHub.RPC.Models. No state is kept between
 * calls. Query errors are swallowed by catch blocks, so a failed query leaves its fields at their
 * defaults and the method still returns what it gathered. Disk sizes are formatted by the private
 * ConvertBytesToString, other byte counts by WMIConverter.ConvertBytesToString, and GetSystemInfo
 * also reads the private RebootPending registry probe.
 */
using GateKeeper.RemoteManagement.Windows.Helpers;
using GateKeeperHub.RPC.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;


namespace GateKeeper.RemoteManagement.Windows.Commands
{
    /// <summary>
    /// Declares no fields, so every call starts from fresh WMI scopes and searchers, and results
    /// from one call never leak into another.
    /// </summary>
    public class SystemManager
    {
        #region Public Methods


        //Reboot 
        public bool RebootComputer()
        {
            // Blocks the calling thread for five seconds before touching WMI. Returns true only
            // when the first Win32_OperatingSystem instance answers Win32Shutdown with ReturnValue
            // 0, and false for any other code or any exception.
            Thread.Sleep(5000);

            bool bSuccess = false;

            var connOptions = new ConnectionOptions();
            // Enables the privileges held by the process token on this connection, which
            // Win32Shutdown needs before it will act.
            connOptions.EnablePrivileges = true;

            var scope = new ManagementScope("root\\CIMV2", connOptions);

            var rebootOption = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, rebootOption);

            try
            {
                foreach (ManagementObject m in searcher.Get())
                {
                    ManagementBaseObject inParams = m.GetMethodParameters("Win32Shutdown");
                    // The Flags value is the only difference from ShutdownComputer, which sends 5
                    // through the same call.
                    inParams["Flags"] = 6;
                    ManagementBaseObject outParams = m.InvokeMethod("Win32Shutdown", inParams, null);
                    var result = 0;
                    // ReturnValue is converted through ToString and TryParse, so any numeric type
                    // parses, and a non-zero code leaves bSuccess false. The break means only the
                    // first returned instance is ever acted on.
                    if (int.TryParse(outParams["ReturnValue"].ToString(), out result) && result == 0)
                        bSuccess = true;
                    break;
                }
            }
            catch (Exception)
            {
                bSuccess = false;
            }

            return bSuccess;
        }

        public bool ShutdownComputer()
        {
            // Follows the same sequence as RebootComputer, including the five second wait and the
            // first-instance-only handling.
            Thread.Sleep(5000);

            bool bSuccess = false;

            var connOptions = new ConnectionOptions();
            connOptions.EnablePrivileges = true;

            var scope = new ManagementScope("root\\CIMV2", connOptions);

            var rebootOption = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, rebootOption);

            try
            {
                foreach (ManagementObject m in searcher.Get())
                {
                    ManagementBaseObject inParams = m.GetMethodParameters("Win32Shutdown");
                    inParams["Flags"] = 5;
                    ManagementBaseObject outParams = m.InvokeMethod("Win32Shutdown", inParams, null);
                    var result = 0;
                    if (int.TryParse(outParams["ReturnValue"].ToString(), out result) && result == 0)
                        bSuccess = true;
                    break;
                }
            }
            catch (Exception)
            {
                bSuccess = false;
            }

            return bSuccess;
        }

        //Get Systems Information for Task Manager
        public SystemInfo GetSystemInfo()
        {
            // All queries below share one try block, so if any of them throws, the remaining ones
            // are skipped and fields not yet set keep their defaults. The method still sets
            // IsRebootRequired and returns.
            SystemInfo info = new SystemInfo();

            var connOptions = new ConnectionOptions();

            var scope = new ManagementScope("root\\CIMV2", connOptions);

            //Get Operating System Info
            var query = new ObjectQuery("SELECT Manufacturer, Caption,Description,LastBootUpTime,Version,ProductType FROM Win32_OperatingSystem");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            try
            {
                foreach (ManagementObject mgmt in searcher.Get())
                {
                    if (mgmt["Manufacturer"] != null)
                        info.OSManufacturer = mgmt["Manufacturer"].ToString();

                    // ProductType is stored raw here and only turned into a role label further
                    // down, after the manufacturer and model have been read.
                    info.PlatformRole = (mgmt["ProductType"] != null) ? mgmt["ProductType"].ToString() : string.Empty;

                    info.Version = (mgmt["Version"] != null) ? mgmt["Version"].ToString().Trim() : string.Empty;
                    info.OSName = (mgmt["Caption"] != null) ? mgmt["Caption"].ToString().Trim() : string.Empty;
                    info.Description = (mgmt["Description"] != null) ? mgmt["Description"].ToString().Trim() : string.Empty;
                    // Removes every "(R)" (any case) and then every "®" from the caption. The
                    // index is searched again after each Remove because positions shift, so
                    // "Microsoft® Windows(R) Server" becomes "Microsoft Windows Server".
                    int caption_replace_index = info.OSName.IndexOf("(R)", StringComparison.OrdinalIgnoreCase);
                    while (caption_replace_index >= 0)
                    {
                        info.OSName = info.OSName.Remove(caption_replace_index, "(R)".Length);
                        caption_replace_index = info.OSName.IndexOf("(R)", StringComparison.OrdinalIgnoreCase);
                    }
                    caption_replace_index = info.OSName.IndexOf("®", StringComparison.OrdinalIgnoreCase);
                    while (caption_replace_index >= 0)
                    {
                        info.OSName = info.OSName.Remove(caption_replace_index, "®".Length);
                        caption_replace_index = info.OSName.IndexOf("®", StringComparison.OrdinalIgnoreCase);
                    }

                    if (mgmt["LastBootUpTime"] != null)
                    {
                        // LastBootUpTime arrives as a DMTF datetime string. The converter turns it
                        // into a local DateTime, so the span is measured against local
                        // DateTime.Now.
                        DateTime dtBootuptime = ManagementDateTimeConverter.ToDateTime(mgmt["LastBootUpTime"].ToString());
                        TimeSpan span = DateTime.Now - dtBootuptime;
                        string uptime;
                        // Shows units starting from the largest non-zero one, each pluralised
                        // unless it is 1. One day, 2 hours and 1 minute gives "1 day, 2 hours, 1
                        // minute", 1 hour and 5 minutes gives "1 hour, 5 minutes", and 45 seconds
                        // gives "45 seconds".
                        if (span.Days > 0)
                            uptime = string.Format("{0} day{1}, {2} hour{3}, {4} minute{5}", span.Days, span.Days == 1 ? "" : "s", span.Hours, span.Hours == 1 ? "" : "s", span.Minutes, span.Minutes == 1 ? "" : "s");
                        else if (span.Hours > 0)
                            uptime = string.Format("{0} hour{1}, {2} minute{3}", span.Hours, span.Hours == 1 ? "" : "s", span.Minutes, span.Minutes == 1 ? "" : "s");
                        else if (span.Minutes > 0)
                            uptime = string.Format("{0} minute{1}", span.Minutes, span.Minutes == 1 ? "" : "s");
                        else
                            uptime = string.Format("{0} second{1}", span.Seconds, span.Seconds == 1 ? "" : "s");
                        info.Uptime = uptime;
                    }
                }

                // Defaults to "32-bit" and switches to "64-bit" only when an environment row with
                // one of the two names tested below holds AMD64, compared after ToUpper. The loop
                // stops at the first match.
                info.SystemType = "32-bit";
                query = new ObjectQuery("SELECT Name,VariableValue FROM Win32_Environment");
                searcher = new ManagementObjectSearcher(scope, query);
                foreach (ManagementObject mgmt in searcher.Get())
                {
                    if ((mgmt["Name"] != null) && (mgmt["Name"].ToString() == "PROCESSOR_ARCHITECTURE") && (mgmt["VariableValue"] != null) && (mgmt["VariableValue"].ToString().ToUpper() == "AMD64"))
                    {
                        info.SystemType = "64-bit";
                        break;
                    }
                    else if ((mgmt["Name"] != null) && (mgmt["Name"].ToString() == "PROCESSOR_ARCHITEW6432 ") && (mgmt["VariableValue"] != null) && (mgmt["VariableValue"].ToString().ToUpper() == "AMD64"))
                    {
                        info.SystemType = "64-bit";
                        break;
                    }
                }

                var processor_query_string = "SELECT CurrentClockSpeed,NumberOfLogicalProcessors FROM Win32_Processor";
                // For versions starting with 5.0 or 5.2, NumberOfLogicalProcessors is dropped from
                // the select list, matching the check inside the loop that stops before reading
                // it.
                if (info.Version.StartsWith("5.0") || info.Version.StartsWith("5.2")) // Windows 2000
                    processor_query_string = "SELECT CurrentClockSpeed FROM Win32_Processor";

                query = new ObjectQuery(processor_query_string);
                searcher = new ManagementObjectSearcher(scope, query);

                uint clockspeed = 0;
                uint num_cpu_logical = 1;
                bool is_win2000 = false;

                // Only the first Win32_Processor row is used. Its clock speed is kept, and if it
                // exposes a non-null NumberOfLogicalProcessors, is_win2000 becomes true, which
                // selects the Win32_ComputerSystem query that also fetches that property.
                foreach (ManagementObject mgmt in searcher.Get())
                {
                    if (mgmt["CurrentClockSpeed"] != null)
                        clockspeed = (uint)mgmt["CurrentClockSpeed"];

                    if (info.Version.StartsWith("5.0") || info.Version.StartsWith("5.2")) // Windows 2000 doesn't provide NumberOfLogicalProcessors
                    {
                        break;
                    }

                    if (mgmt["NumberOfLogicalProcessors"] != null)
                        is_win2000 = true;

                    break;
                }

                if (is_win2000)
                    query = new ObjectQuery("SELECT Manufacturer,Model,Name,NumberOfLogicalProcessors,NumberOfProcessors FROM Win32_ComputerSystem");
                else
                    query = new ObjectQuery("SELECT Manufacturer,Model,Name,NumberOfProcessors FROM Win32_ComputerSystem");

                searcher = new ManagementObjectSearcher(scope, query);
                foreach (ManagementObject mgmt in searcher.Get())
                {
                    if (mgmt["Manufacturer"] != null)
                        info.SystemManufacturer = mgmt["Manufacturer"].ToString();

                    if (mgmt["Model"] != null)
                        info.SystemModel = mgmt["Model"].ToString();

                    if (mgmt["Name"] != null)
                        info.SystemName = mgmt["Name"].ToString();

                    // The core count comes from NumberOfLogicalProcessors when is_win2000 is true
                    // and from NumberOfProcessors otherwise, falling back to 1 when the chosen
                    // property is null. With several rows, the last one wins.
                    if (is_win2000 && mgmt["NumberOfLogicalProcessors"] != null)
                        num_cpu_logical = (uint)mgmt["NumberOfLogicalProcessors"];
                    else if (!is_win2000 && mgmt["NumberOfProcessors"] != null)
                        num_cpu_logical = (uint)mgmt["NumberOfProcessors"];
                    else
                        num_cpu_logical = 1;
                }

                // Only speeds above 1000 are shown in GHz, with at most one decimal. Eight cores
                // at 3400 give "8 Cores @ 3.4 GHz", while exactly 1000 stays "1000 MHz" because
                // the test is strictly greater.
                info.Processor = string.Format("{0} Core{1} @ {2:0.#} {3}", num_cpu_logical, num_cpu_logical == 1 ? "" : "s", clockspeed > 1000 ? clockspeed / 1000.0 : clockspeed, clockspeed > 1000 ? "GHz" : "MHz");

                query = new ObjectQuery("SELECT SerialNumber FROM Win32_SystemEnclosure");
                searcher = new ManagementObjectSearcher(scope, query);
                // Takes the serial number of the first enclosure only, or an empty string when it
                // is null.
                foreach (ManagementObject mgmt in searcher.Get())
                {
                    info.SerialNumber = (mgmt["SerialNumber"] != null) ? mgmt["SerialNumber"].ToString() : string.Empty;
                    break;
                }

                query = new ObjectQuery("SELECT Capacity FROM Win32_PhysicalMemory");
                searcher = new ManagementObjectSearcher(scope, query);
                // Sums Capacity over every memory module, and rows with a null Capacity add
                // nothing.
                ulong memory_bytes = 0;
                foreach (ManagementObject mgmt in searcher.Get())
                {
                    if (mgmt["Capacity"] != null)
                    {
                        memory_bytes += (ulong)mgmt["Capacity"];
                    }
                }
                info.Memory = WMIConverter.ConvertBytesToString(memory_bytes);

                // The role is decided in order, and later steps overwrite earlier ones.
                // ProductType "3" gives Server and anything else, including empty, gives Desktop.
                // The VMware or Xen HVM manufacturer and model pairs then turn this into a virtual
                // machine label. Finally, any Win32_Battery instance at all replaces the result
                // with "Laptop / Portable".
                if (!string.IsNullOrEmpty(info.PlatformRole) && (info.PlatformRole == "3"))
                    info.PlatformRole = "Server";
                else
                    info.PlatformRole = "Desktop";

                if ((info.SystemManufacturer == "VMware, Inc.") || (info.SystemManufacturer == "Xen" && info.SystemModel == "HVM domU"))
                {
                    if (info.PlatformRole == "Server")
                        info.PlatformRole = "Server (Virtual Machine)";
                    else
                        info.PlatformRole = "Virtual Machine";
                }

                query = new ObjectQuery("SELECT BatteryStatus FROM Win32_Battery");
                searcher = new ManagementObjectSearcher(scope, query);
                foreach (ManagementObject mgmt in searcher.Get())
                {
                    info.PlatformRole = "Laptop / Portable";
                    break;
                }

                query = new ObjectQuery("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = True");
                searcher = new ManagementObjectSearcher(scope, query);
                foreach (ManagementObject mgmt in searcher.Get())
                {
                    string[] ipcfg = (string[])mgmt["IPAddress"];
                ;
                }
            }
            catch
            {
            }

            // Read outside the try block, so the reboot probe still runs when an earlier query
            // threw.
            info.IsRebootRequired = this.RebootPending;

            return info;
        }

        //Get CPU Information for Task Manager
        public SystemCPU GetCPUDetails()
        {
            // Results are built in the scratch object val and copied into info only after the
            // processor and cache queries. Each query has its own try block, so a failing one does
            // not stop the next. Process, handle and thread counts are written straight into info.
            SystemCPU info = new SystemCPU();

            var connOptions = new ConnectionOptions();

            var scope = new ManagementScope("root\\CIMV2", connOptions);
            // get processor count
            var query = new ObjectQuery("SELECT * FROM Win32_Processor");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            int num_cpu_physical = 0;
            bool has_logical_cpu_info = false;
            var val = new SystemCPU();
            try
            {
                foreach (ManagementObject mgmt in searcher.Get())
                {
                    // Each Win32_Processor row counts as one socket. MaxClockSpeed, Name and
                    // VirtualizationFirmwareEnabled are overwritten per row, so the last
                    // processor's values are kept, while core and logical counts are summed.
                    num_cpu_physical++;
                    var MaxClockSpeed = (uint)((mgmt["MaxClockSpeed"] != null) ? (uint)mgmt["MaxClockSpeed"] : 0);
                    // The "0.00" format always shows two decimals. 3600 becomes "3.60 GHz", while
                    // 1000 stays "1000.00 MHz" because only values above 1000 are divided.
                    val.MaxClockSpeed = string.Format("{0:0.00} {1}", MaxClockSpeed > 1000 ? (MaxClockSpeed / 1000.0) : MaxClockSpeed, MaxClockSpeed > 1000 ? "GHz" : "MHz");
                    var cpuName = (mgmt["Name"] != null) ? mgmt["Name"].ToString() : string.Empty;
                    StringBuilder sbCPUName = new StringBuilder();
                    // Copies the name character by character, collapsing each run of spaces to one
                    // space and dropping "(R)" sequences, so "Intel(R) Xeon(R) CPU  E5" becomes
                    // "Intel Xeon CPU E5".
                    for (int cpu_name_index = 0; cpu_name_index < cpuName.Length; cpu_name_index++)
                    {
                        if (cpuName[cpu_name_index] == ' ')
                        {
                            sbCPUName.Append(cpuName[cpu_name_index]);
                            // Advances past any further spaces and then steps back one, so the for
                            // loop's own increment lands on the first non-space character.
                            while (true)
                            {
                                cpu_name_index++;
                                if (cpu_name_index < cpuName.Length && cpuName[cpu_name_index] == ' ')
                                    continue;

                                cpu_name_index--;
                                break;
                            }
                        }
                        else if (cpuName[cpu_name_index] == '(' && (cpu_name_index <= cpuName.Length - 2) && cpuName[cpu_name_index + 1] == 'R' && cpuName[cpu_name_index + 2] == ')')
                            cpu_name_index += 2;
                        else
                            sbCPUName.Append(cpuName[cpu_name_index]);
                    }
                    val.Name = sbCPUName.ToString();
                    // has_logical_cpu_info becomes true once any processor row's property list
                    // contains NumberOfLogicalProcessors, and it is never reset for later rows.
                    foreach (PropertyData data in mgmt.Properties)
                    {
                        if (data.Name == "NumberOfLogicalProcessors")
                        {
                            has_logical_cpu_info = true;
                            break;
                        }
                    }

                    if (has_logical_cpu_info)
                    {
                        val.NumberOfLogicalProcessors += (uint)((mgmt["NumberOfLogicalProcessors"] != null) ? (uint)mgmt["NumberOfLogicalProcessors"] : 0);
                        val.NumberOfCores += (uint)((mgmt["NumberOfCores"] != null) ? (uint)mgmt["NumberOfCores"] : 0);
                    }
                    val.VirtualizationFirmwareEnabled = (mgmt["VirtualizationFirmwareEnabled"] != null) ? (bool)mgmt["VirtualizationFirmwareEnabled"] : false;
                }
                // A logical count equal to the core count is reported as 0. Four cores with 4
                // logical processors give NumberOfLogicalProcessors 0, while two sockets of 8
                // cores and 16 threads keep cores 16 and logical 32.
                if (val.NumberOfLogicalProcessors == val.NumberOfCores)
                    val.NumberOfLogicalProcessors = 0;

                // Without logical processor information, sockets and cores are zeroed and the
                // number of processor rows is reported as the logical count instead.
                if (has_logical_cpu_info)
                    val.NumberOfSockets = (uint)num_cpu_physical;
                else
                {
                    val.NumberOfSockets = 0;
                    val.NumberOfCores = 0;
                    val.NumberOfLogicalProcessors = (uint)num_cpu_physical;
                }
            }
            catch
            {
            }

            query = new ObjectQuery("SELECT MaxCacheSize,Purpose FROM Win32_CacheMemory");
            searcher = new ManagementObjectSearcher(scope, query);
            try
            {
                foreach (ManagementObject mgmt in searcher.Get())
                {
                    // MaxCacheSize is in kilobytes, hence the multiply by 1024 before formatting.
                    // The upper-cased Purpose is matched by substring in L1, L2, L3 order, and a
                    // later row for the same level overwrites an earlier one.
                    var Purpose = (mgmt["Purpose"] != null) ? mgmt["Purpose"].ToString().ToUpper() : string.Empty;
                    var MaxCacheSize = (uint)((mgmt["MaxCacheSize"] != null) ? (uint)mgmt["MaxCacheSize"] : 0);

                    if (Purpose.Contains("L1"))
                        val.L1CacheSize = WMIConverter.ConvertBytesToString(MaxCacheSize * 1024);
                    else if (Purpose.Contains("L2"))
                        val.L2CacheSize = WMIConverter.ConvertBytesToString(MaxCacheSize * 1024);
                    else if (Purpose.Contains("L3"))
                        val.L3CacheSize = WMIConverter.ConvertBytesToString(MaxCacheSize * 1024);
                }
            }
            catch
            {
            }
            info.MaxClockSpeed = val.MaxClockSpeed;
            info.Name = val.Name;
            info.NumberOfCores = val.NumberOfCores;
            info.NumberOfLogicalProcessors = val.NumberOfLogicalProcessors;
            info.NumberOfSockets = val.NumberOfSockets;
            info.L1CacheSize = val.L1CacheSize;
            info.L2CacheSize = val.L2CacheSize;
            info.L3CacheSize = val.L3CacheSize;
            info.VirtualizationFirmwareEnabled = val.VirtualizationFirmwareEnabled;

            query = new ObjectQuery("SELECT NumberOfProcesses FROM Win32_OperatingSystem");
            searcher = new ManagementObjectSearcher(scope, query);
            try
            {
                // Takes NumberOfProcesses from the first operating system row only, using 0 when
                // it is null.
                foreach (ManagementObject mgmt in searcher.Get())
                {
                    var NumberOfProcesses = (uint)((mgmt["NumberOfProcesses"] != null) ? (uint)mgmt["NumberOfProcesses"] : 0);
                    info.NumberOfProcesses = NumberOfProcesses;
                    break;
                }
            }
            catch
            {
            }

            //New script block to replicate taskmanager
            query = new ObjectQuery("SELECT HandleCount,ThreadCount FROM Win32_PerfRawData_PerfProc_Process WHERE Name = '_Total'");
            // Reads the raw counters of the _Total process instance, which totals handles and
            // threads over all processes. Only the first row is used, and null counters become 0.
            searcher = new ManagementObjectSearcher(scope, query);
            try
            {
                foreach (ManagementObject mgmt in searcher.Get())
                {
                    var HandleCount = (uint)((mgmt["HandleCount"] != null) ? (uint)mgmt["HandleCount"] : 0);
                    var ThreadCount = (uint)((mgmt["ThreadCount"] != null) ? (uint)mgmt["ThreadCount"] : 0);
                    info.HandleCount = HandleCount;
                    info.ThreadCount = ThreadCount;
                    break;
                }
            }
            catch
            {
            }


            return info;
        }

        //Check and get information on Storage Devices on Remote System
        public IEnumerable<SystemStorage> GetStorageDevices()
        {
            // Lists logical disks of types 2, 3 and 5. An exception during enumeration ends the
            // loop, and the disks already added are still returned.
            List<SystemStorage> storages = new List<SystemStorage>();

            var connOptions = new ConnectionOptions();

            var scope = new ManagementScope("root\\CIMV2", connOptions);
            // get disk info
            var query = new ObjectQuery("SELECT * FROM Win32_LogicalDisk WHERE DriveType = 2 OR DriveType = 3 OR DriveType = 5");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            try
            {
                foreach (ManagementObject mgmt in searcher.Get())
                {
                    var val = new SystemStorage();
                    val.DriveLetter = (mgmt["Name"] != null) ? mgmt["Name"].ToString() : string.Empty;
                    val.VolumeName = (mgmt["VolumeName"] != null) ? mgmt["VolumeName"].ToString() : string.Empty;
                    // A null Size or FreeSpace becomes 0, so a disk reporting neither shows
                    // capacity, free and used all as 0 bytes.
                    val.Capacity = (ulong)((mgmt["Size"] != null) ? (ulong)mgmt["Size"] : 0);
                    val.FreeSpace = (ulong)((mgmt["FreeSpace"] != null) ? (ulong)mgmt["FreeSpace"] : 0);
                    val.UsedSpace = val.Capacity - val.FreeSpace;
                    val.DriveType = (uint)mgmt["DriveType"];
                    double capacity_bytes = val.Capacity;
                    // Types 2 and 5 get a fixed label instead of a size, and empty free and used
                    // strings. Every other type, here only 3, gets formatted sizes.
                    switch (val.DriveType)
                    {
                        case 2:
                            val.CapacityString = "Removable";
                            break;

                        case 5:
                            val.CapacityString = "CD-ROM";
                            break;

                        default:
                            // Uses the private ConvertBytesToString below, not WMIConverter, so
                            // disk sizes follow its 1000-threshold, one-decimal format.
                            val.CapacityString = this.ConvertBytesToString(capacity_bytes);
                            break;
                    }
                    capacity_bytes = val.FreeSpace;
                    val.FreeSpaceString = ((val.DriveType == 2) || (val.DriveType == 5)) ? string.Empty : this.ConvertBytesToString(capacity_bytes);
                    capacity_bytes = val.UsedSpace;
                    val.UsedSpaceString = ((val.DriveType == 2) || (val.DriveType == 5)) ? string.Empty : this.ConvertBytesToString(capacity_bytes);
                    storages.Add(val);
                }
            }
            catch (Exception)
            {
            }
            return storages;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Starts in kilobytes and divides by 1024 again each time the value reaches 1000, up to
        /// TB, then formats with one decimal in the current culture. 500,000,000,000 bytes pass
        /// through 488,281,250 KB and 476,837.2 MB to "465.7 GB", and 1,048,000 bytes, which is
        /// 1023.4 KB, show as "1.0 MB".
        /// </summary>
        private string ConvertBytesToString(double bytes)
        {
            string unit = "KB";
            bytes /= 1024;
            if (bytes >= 1000)
            {
                bytes /= 1024;
                unit = "MB";
            }
            if (bytes >= 1000)
            {
                bytes /= 1024;
                unit = "GB";
            }
            if (bytes >= 1000)
            {
                bytes /= 1024;
                unit = "TB";
            }
            return bytes.ToString("N1") + " " + unit;
        }

        /// <summary>
        /// True when any of three StdRegProv.EnumValues probes succeeds. The first two only need
        /// ReturnValue 0 for the key, and the third also needs sNames to be non-null. Probes only
        /// ever set the flag. A ManagementException with the listed error code forces false, while
        /// any other exception leaves the flag as set so far.
        /// </summary>
        private bool RebootPending
        {
            get
            {
                bool bRebootPending = false;

                // Built without ConnectionOptions, unlike the scopes in the public methods.
                ManagementScope scope = new ManagementScope("root\\CIMV2");

                ManagementBaseObject inParams = null;
                ManagementBaseObject outParams = null;

                try
                {
                    using (ManagementClass defProcess = new ManagementClass(scope, new ManagementPath("StdRegProv"), null))
                    {
                        inParams = defProcess.GetMethodParameters("EnumValues");
                        inParams["sSubKeyName"] = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update\\RebootRequired";
                        outParams = defProcess.InvokeMethod("EnumValues", inParams, null);

                        if ((uint)outParams["ReturnValue"] == 0)
                            bRebootPending = true;

                        inParams["sSubKeyName"] = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\RebootPending";
                        outParams = defProcess.InvokeMethod("EnumValues", inParams, null);

                        if ((uint)outParams["ReturnValue"] == 0)
                            bRebootPending = true;

                        inParams["sSubKeyName"] = "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\FileRenameOperations";
                        outParams = defProcess.InvokeMethod("EnumValues", inParams, null);

                        if ((uint)outParams["ReturnValue"] == 0 && (string[])outParams["sNames"] != null)
                            bRebootPending = true;
                    }
                }
                catch (ManagementException ex) when ((uint)ex.ErrorCode == 0x80041002)
                {
                    // Invalid namespace implies WMI service didn't start or StdRegProv invalid
                    bRebootPending = false;
                }
                catch
                {
                }
                finally
                {
                    // Disposes the parameter objects still referenced when the getter ends,
                    // whether or not a probe threw.
                    inParams?.Dispose();
                    outParams?.Dispose();
                }

                return bRebootPending;
            }
        }

#endregion

        #region RAM Details
        public SystemRAM GetRAMDetails()
        {
            // Runs five queries in order, each in its own try block. systemRAM is the returned
            // object, val only carries the slot total and speed across, and arrRAM holds one entry
            // per module for the counts and totals later on.
            var systemRAM = new SystemRAM();
            var arrRAM = new List<RemoteMemoryModule>();

            var connOptions = new ConnectionOptions();

            var scope = new ManagementScope(@"root\CIMV2", connOptions);
            // get slot info
            var query = new ObjectQuery("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            var val = new SystemRAM();
            try
            {
                foreach (ManagementObject mgmt in searcher.Get())
                {
                    // MemoryDevices is summed over every physical memory array, so two arrays of 2
                    // slots give 4 slots in total.
                    val.SlotsTotal += (ushort)((mgmt["MemoryDevices"] != null) ? (ushort)mgmt["MemoryDevices"] : 0);
                ;
                }
            }
            catch
            {
            }

            // get memory info
            query = new ObjectQuery("SELECT DeviceLocator,Capacity,Speed FROM Win32_PhysicalMemory");
            searcher = new ManagementObjectSearcher(scope, query);
            try
            {
                foreach (ManagementObject mgmt in searcher.Get())
                {
                    var DeviceLocator = (mgmt["DeviceLocator"] != null) ? mgmt["DeviceLocator"].ToString() : string.Empty;
                    var Capacity = (ulong)((mgmt["Capacity"] != null) ? (ulong)mgmt["Capacity"] : 0);
                    var Speed = (uint)((mgmt["Speed"] != null) ? (uint)mgmt["Speed"] : 0);
                    arrRAM.Add(new RemoteMemoryModule
                    {
                        MemoryLocation = DeviceLocator,
                        MemoryCapacityBytes = Capacity,
                        MemorySpeed = Speed
                    });
                    // Speed is overwritten per module, so the last module's speed is reported, for
                    // example "3200 MHz", or "0 MHz" when Speed is null.
                    val.Speed = Speed.ToString() + " MHz";
                }
            }
            catch
            {
            }

            systemRAM.SlotsTotal = val.SlotsTotal;
            systemRAM.Speed = val.Speed;

            // get physical memory info (system usage)
            query = new ObjectQuery("SELECT FreePhysicalMemory FROM Win32_OperatingSystem");
            searcher = new ManagementObjectSearcher(scope, query);
            ulong memory_bytes = 0;

            try
            {
                foreach (ManagementObject mgmt in searcher.Get())
                {
                    // FreePhysicalMemory is in kilobytes and is scaled by 1024 only where Cached
                    // is computed. With several rows, the last one is kept.
                    memory_bytes = (ulong)((mgmt["FreePhysicalMemory"] != null) ? (ulong)mgmt["FreePhysicalMemory"] : 0);
                }
            }
            catch
            {
            }

            // Counts module rows, including modules whose capacity came back null as 0.
            systemRAM.SlotsInUse = arrRAM.Count;

            query = new ObjectQuery("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
            searcher = new ManagementObjectSearcher(scope, query);

            try
            {
                foreach (ManagementObject mgmt in searcher.Get())
                { 
                    systemRAM.TotalBytes = (ulong)((mgmt["TotalPhysicalMemory"] != null) ? (ulong)mgmt["TotalPhysicalMemory"] : 0);

                    ulong totalBytes = 0;
                    foreach (var item in arrRAM) totalBytes += item.MemoryCapacityBytes;
                    systemRAM.Total = WMIConverter.ConvertBytesToString(totalBytes);

                    // BiosReserved is the installed module total minus the usable
                    // TotalPhysicalMemory, and is 0 when either side is 0. Modules totalling
                    // 17,179,869,184 bytes with a usable total of 17,014,112,256 give 165,756,928
                    // bytes.
                    ulong diffBytes = (systemRAM.TotalBytes > 0 && totalBytes > 0) ? totalBytes - systemRAM.TotalBytes : 0;
                    systemRAM.BiosReserved = WMIConverter.ConvertBytesToString(diffBytes);
                    break;
                }
            }
            catch
            {
            }

            query = new ObjectQuery("SELECT AvailableBytes,CommittedBytes,CommitLimit,PoolNonpagedBytes,PoolPagedBytes FROM Win32_PerfRawData_PerfOS_Memory");
            searcher = new ManagementObjectSearcher(scope, query);
            try
            {
                foreach (ManagementObject mgmt in searcher.Get())
                {
                    var AvailableBytes = (ulong)((mgmt["AvailableBytes"] != null) ? (ulong)mgmt["AvailableBytes"] : 0);
                    // InUse is TotalBytes minus AvailableBytes, so it depends on the
                    // Win32_ComputerSystem query above having set TotalBytes.
                    var InUseBytes = systemRAM.TotalBytes - AvailableBytes;
                    var CommittedBytes = (ulong)((mgmt["CommittedBytes"] != null) ? (ulong)mgmt["CommittedBytes"] : 0);
                    var CommitLimit = (ulong)((mgmt["CommitLimit"] != null) ? (ulong)mgmt["CommitLimit"] : 0);
                    var PoolPagedBytes = (ulong)((mgmt["PoolPagedBytes"] != null) ? (ulong)mgmt["PoolPagedBytes"] : 0);
                    var PoolNonpagedBytes = (ulong)((mgmt["PoolNonpagedBytes"] != null) ? (ulong)mgmt["PoolNonpagedBytes"] : 0);

                    systemRAM.Available = WMIConverter.ConvertBytesToString(AvailableBytes);
                    systemRAM.InUse = WMIConverter.ConvertBytesToString(InUseBytes);
                    systemRAM.Committed = WMIConverter.ConvertBytesToString(CommittedBytes);
                    systemRAM.CommitLimit = WMIConverter.ConvertBytesToString(CommitLimit);
                    systemRAM.PagedPool = WMIConverter.ConvertBytesToString(PoolPagedBytes);
                    systemRAM.NonPagedPool = WMIConverter.ConvertBytesToString(PoolNonpagedBytes);
                    // Cached works out to available bytes minus free bytes. With 16 GB total, 10
                    // GB available and 4 GB free, InUse is 6 GB and Cached is 16 - 6 - 4 = 6 GB.
                    systemRAM.Cached = WMIConverter.ConvertBytesToString(systemRAM.TotalBytes - InUseBytes - memory_bytes * 1024);
                    break;
                }
            }
            catch
            {
            }

            return systemRAM;
        }
    }
    #endregion
}
