/*
 * Lists and ends processes on the local machine. On Windows it uses WMI Win32_Process queries and
 * passes the caller's name and ID through EscapeWql before putting them into the query text. On
 * other systems it falls back to System.Diagnostics.Process and returns the same result shape.
 * Every listed process gets a fresh random Guid as its Id, so the same process has a different Id
 * on each call.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Diagnostics;
using Process = GateKeeperHub.RPC.Models.Process;

namespace GateKeeper.RemoteManagement.Windows.Commands;

public class ProcessManager
{
    public IEnumerable<Process> GetProcesses()
    {
        List<Process> processes = new List<Process>();
        if (!OperatingSystem.IsWindows())
        {
            // No WMI here: the same list from the process table.
            foreach (var process in System.Diagnostics.Process.GetProcesses())
            {
                // Ids are assigned here as well, so callers see the same fields on either path.
                processes.Add(new Process { Name = process.ProcessName, ProcessId = (uint)process.Id, SessionId = (uint)process.SessionId, Id = Guid.NewGuid() });
            }

            return processes;
        }

        ConnectionOptions conopt = new();
        ManagementScope scope = new ManagementScope(@"root\CIMV2", conopt);
        ObjectQuery q = new ObjectQuery("SELECT * FROM Win32_Process" + "");
        ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, q);

        try
        {
            // An exception while enumerating results is swallowed, and the processes read before
            // it are still returned.
            ManagementObjectCollection results = searcher.Get();

            foreach (ManagementObject mo in results)
            {
                Process newProcess = new Process();

                newProcess.Name = mo["Name"] != null ? mo["Name"].ToString() : string.Empty;
                if (mo["ProcessId"] != null) newProcess.ProcessId = (UInt32)mo["ProcessId"];
                if (mo["SessionId"] != null) newProcess.SessionId = (UInt32)mo["SessionId"];
                newProcess.Id = Guid.NewGuid();

                processes.Add(newProcess);
            }

        }
        catch (Exception)
        {
        }

        return processes;
    }

    /// <summary>
    /// A process is ended only when both its name and its ID match. A mismatch, an ID that does not
    /// parse, or any other error returns false instead of throwing.
    /// </summary>
    public bool TerminateProcess(string processName, string processId)
    {
        bool outcome = false;
        if (!OperatingSystem.IsWindows())
        {
            // No WMI here: the same name and ID rule on the process table.
            try
            {
                using var process = System.Diagnostics.Process.GetProcessById(int.Parse(processId));
                if (process.ProcessName != processName) return false;
                process.Kill();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        ConnectionOptions conopt = new();
        ManagementScope scope = new ManagementScope(@"root\CIMV2", conopt);

        ObjectQuery q = new ObjectQuery($"SELECT * FROM Win32_Process WHERE Name = '{EscapeWql(processName)}' AND ProcessId = '{EscapeWql(processId)}'");
        ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, q);

        try
        {
            ManagementObjectCollection results = searcher.Get();

            // Only the first matching object is sent Terminate. The outcome becomes true once that
            // call returns without throwing, and no match leaves it false.
            foreach (ManagementObject result in results)
            {
                result.InvokeMethod("Terminate", null);
                outcome = true;
                break;
            }
        }
        catch (Exception)
        {
            outcome = false;
        }

        return outcome;
    }

    /// <summary>
    /// Ends every process whose name matches any entry and waits for each one to exit. One try
    /// surrounds both loops, so the first failure silently skips all remaining processes and names.
    /// </summary>
    public void TerminateProcesses(string[] processNames)
    {
        try
        {
            foreach (var processName in processNames)
            {
                var processesToKill = System.Diagnostics.Process.GetProcessesByName(processName);
                foreach (var processToKill in processesToKill)
                {
                    if (processToKill != null)
                    {
                        processToKill.Kill();
                        processToKill.WaitForExit();
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private static string EscapeWql(string value)
    {
        // Backslashes are doubled before quotes are escaped, so the backslash added in front of a
        // quote is not doubled again. For example, a'b becomes a\'b and C:\x becomes C:\\x, while
        // null stays null.
        return value?.Replace("\\", "\\\\").Replace("'", "\\'");
    }
}
