/*
 * Manages interactive sessions on the local machine through the WtsApi helper and WMI. Disconnect
 * and log-off open a WTS server handle for the machine name and pass the session on. Messages are
 * sent by starting the msg command through WMI Win32_Process.Create. Session listing takes the
 * sessions from WtsApi and sets each logon time from the oldest process in that session. Errors
 * around the WMI and WTS calls are caught and turned into false or a partial list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;
using GateKeeperHub.RPC.Models;
using GateKeeper.RemoteManagement.Windows.Helpers;

namespace GateKeeper.RemoteManagement.Windows.Commands;

public class SessionManager
{
    /// <summary>
    /// The name is read on each use, so it always names the current machine.
    /// </summary>
    private string _computerName
    {
        get { return System.Environment.MachineName; }
    }

    public bool DisconnectUser(uint sessionId, string username)
    {
        bool isSuccessful = false;

        try
        {
            nint wtsApiHandle = WtsApi.WTSOpenServer(_computerName);
            // Convert.ToInt32 throws for session IDs above int.MaxValue, such as 3000000000, and
            // the catch turns that into false.
            if (WtsApi.DisconnectUser(wtsApiHandle, Convert.ToInt32(sessionId), username)) isSuccessful = true;
        }
        catch (Exception)
        {
            isSuccessful = false;
        }

        return isSuccessful;
    }

    public bool LogoffUser(uint sessionId, string username)
    {
        bool isSuccessful = false;

        try
        {
            nint wtsApiHandle = WtsApi.WTSOpenServer(_computerName);
            if(WtsApi.LogOffUser(wtsApiHandle, Convert.ToInt32(sessionId), username))
            {
                isSuccessful = true;
            }
        }
        catch (Exception)
        {
            isSuccessful = false;
        }

        return isSuccessful;
    }

    public bool SendMessage(uint sessionId, string fromMessage, string message)
    {
        var messageText = $"Message from {fromMessage}{Environment.NewLine}{Environment.NewLine}{message}";
        // QuoteArgument wraps the whole text so that it stays a single argument, with its quotes
        // and trailing backslashes kept.
        var commandLine = $"msg {sessionId} /time:0 {QuoteArgument(messageText)}";

        ConnectionOptions consopt = new ConnectionOptions();

        ManagementScope managementScope = new ManagementScope("root\\CIMV2", consopt);
        try
        {
            managementScope.Connect();

            ObjectGetOptions objectGetOptions = new ObjectGetOptions();
            ManagementPath managementPath = new ManagementPath("Win32_Process");
            ManagementClass managementClass = new ManagementClass(managementScope, managementPath, objectGetOptions);
            ManagementBaseObject inParams = managementClass.GetMethodParameters("Create");
            inParams["CommandLine"] = commandLine;
            ManagementBaseObject result = managementClass.InvokeMethod("Create", inParams, null);

            // Success means Create returned 0, which shows that msg was started, not what msg did
            // afterwards.
            if (Int32.TryParse(result["ReturnValue"].ToString(), out int returnValue) && returnValue == 0)
            {
                return true;
            }

            return false;
        }
        catch (Exception)
        {
        }

        return false;
    }

    /// <summary>
    /// Backslashes are counted and held until the next character. Before a quote they are doubled
    /// and one more is added to escape the quote. Anywhere else they are written unchanged, and at
    /// the end they are doubled because the closing quote follows. For example, a"b becomes "a\"b"
    /// and C:\dir\ becomes "C:\dir\\".
    /// </summary>
    private static string QuoteArgument(string value)
    {
        var sb = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char c in value)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            sb.Append(c);
        }

        sb.Append('\\', backslashes * 2);
        sb.Append('"');
        return sb.ToString();
    }

    public IEnumerable<LogonSession> GetLogonSessions()
    {
        List<LogonSession> loggedOnUsers = new List<LogonSession>();
        uint productType = 1u;

        ConnectionOptions conn = new();
        ManagementScope scope = new ManagementScope(@"\\" + _computerName + @"\root\CIMV2", conn);
        ObjectQuery q = new ObjectQuery("SELECT ProductType FROM Win32_OperatingSystem");
        ManagementObjectSearcher Searcher = new ManagementObjectSearcher(scope, q);
        try
        {
            // Only the first row's ProductType is read, and 1 is kept when the value is missing.
            // If this query fails, the empty list is returned before any sessions are read.
            foreach (ManagementObject queryObj in Searcher.Get())
            {
                productType = queryObj["ProductType"] != null ? (uint)queryObj["ProductType"] : 1u;
                break;
            }
        }
        catch (Exception)
        {
            return loggedOnUsers;
        }

        try
        {
            nint wtsApiHandle = WtsApi.WTSOpenServer(_computerName);
            loggedOnUsers.AddRange(WtsApi.GetWindowsUsers(wtsApiHandle));

            foreach (LogonSession logonSession in loggedOnUsers)
            {
                q = new ObjectQuery($"SELECT CreationDate FROM Win32_Process WHERE SessionId = {logonSession.SessionId}");
                Searcher = new ManagementObjectSearcher(scope, q);

                // Starting from the current time, the loop keeps the earliest process
                // CreationDate. LogonTime is set only when some process started before now;
                // otherwise it keeps its earlier value. An error in any query stops the loop, and
                // the sessions are returned with the times found so far.
                DateTime logonTime = DateTime.Now;

                foreach (ManagementObject queryObj in Searcher.Get())
                {
                    DateTime process = ManagementDateTimeConverter.ToDateTime(queryObj["CreationDate"].ToString());

                    if (process < logonTime)
                    {
                        logonTime = process;
                        logonSession.LogonTime = process;
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        return loggedOnUsers;
    }
}
