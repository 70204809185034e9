/*
 * Wraps Win32 calls from user32, credui, wtsapi32 and kernel32, plus a WMI query and the whoami
 * tool, in static helpers for prompting for and checking Windows credentials, finding and
 * disconnecting terminal sessions, detecting a locked input desktop, keeping the display awake and
 * measuring idle time. ListSessions is the shared path for every session lookup: it opens the
 * named server, copies each native session record into a managed list and frees the native buffer
 * before closing the server handle. ValidateLogin chains three separate credential checks and
 * stops at the first one that accepts. PreventTimeout and AllowTimeout work as a pair, because the
 * continuous flag lasts until the next call on the same thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace GateKeeper.Common {

  public static class Native {

    #region DLL Imports

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr OpenInputDesktop(DesktopAccountFlags dwFlags, bool fInherit, DesktopDesiredAccess dwDesiredAccess);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseDesktop(IntPtr hDesktop);

    [DllImport("ole32.dll")]
    private static extern void CoTaskMemFree(IntPtr ptr);

    [DllImport("credui.dll", EntryPoint = "CredUIParseUserNameW", CharSet = CharSet.Unicode)]
    static extern CredUIReturnCodes CredUIParseUserName(string userName,
          StringBuilder user, int userMaxChars, StringBuilder domain, int domainMaxChars);

    [DllImport("credui.dll", CharSet = CharSet.Auto)]
    private static extern bool CredUnPackAuthenticationBuffer(int dwFlags,
       IntPtr pAuthBuffer, uint cbAuthBuffer, StringBuilder pszUserName,
       ref int pcchMaxUserName, StringBuilder pszDomainName, ref int pcchMaxDomainame,
       StringBuilder pszPassword, ref int pcchMaxPassword);

    /// <summary>
    /// Returns an int rather than a bool; PromptForCredentials treats zero as success and any other
    /// value as cancel or failure.
    /// </summary>
    [DllImport("credui.dll", CharSet = CharSet.Auto)]
    private static extern int CredUIPromptForWindowsCredentials(ref CREDUI_INFO notUsedHere,
       int authError, ref uint authPackage, IntPtr InAuthBuffer, uint InAuthBufferSize,
       out IntPtr refOutAuthBuffer, out uint refOutAuthBufferSize,
       ref bool fSave, int flags);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    static extern bool WTSDisconnectSession(IntPtr hServer, int sessionId, bool bWait);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSOpenServer")]
    static extern IntPtr WTSOpenServer([MarshalAs(UnmanagedType.LPStr)] String pServerName);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSCloseServer")]
    static extern void WTSCloseServer(IntPtr hServer);

    [DllImport("Wtsapi32.dll")]
    static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WtsInfoClass wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

    [DllImport("wtsapi32.dll")]
    static extern void WTSFreeMemory(IntPtr pMemory);

    [DllImport("wtsapi32.dll")]
    static extern Int32 WTSEnumerateSessions(IntPtr hServer,[MarshalAs(UnmanagedType.U4)] Int32 Reserved, [MarshalAs(UnmanagedType.U4)] Int32 Version, ref IntPtr ppSessionInfo, [MarshalAs(UnmanagedType.U4)] ref Int32 pCount);

    [DllImport("user32")]
    public static extern void LockWorkStation();

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);

    [DllImport("user32.dll")]
    static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    #endregion

    #region Structs and enums
    /// <summary>
    /// Input information for the CredUiPromptForWIndowsCredentials function.
    /// See http://msdn.microsoft.com/library/default.asp?url=/library/en-us/secauthn/security/credential_ui_prompt_for_windows_credentials.asp
    /// See http://msdn.microsoft.com/library/default.asp?url=/library/en-us/secauthn/security/bezel_management.asp
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    struct CREDUI_INFO {
      /// <summary>
      /// Must hold the marshalled size of the whole struct, so PromptForCredentials sets it with
      /// Marshal.SizeOf after filling the other fields.
      /// </summary>
      public int cbSize;
      public IntPtr hwndParent;
      public string pszMessageText;
      public string pszCaptionText;
      public IntPtr hbmBanner;
    }

    /// <summary>
    /// Return codes for the CredUiParseUserName Function, see https://msdn.microsoft.com/en-IN/library/cc350736.aspx
    /// </summary>
    enum CredUIReturnCodes {
      NO_ERROR = 0,
      ERROR_CANCELLED = 1223,
      ERROR_NO_SUCH_LOGON_SESSION = 1312,
      ERROR_NOT_FOUND = 1168,
      ERROR_INVALID_ACCOUNT_NAME = 1315,
      ERROR_INSUFFICIENT_BUFFER = 122,
      ERROR_INVALID_PARAMETER = 87,
      ERROR_INVALID_FLAGS = 1004,
      ERROR_BAD_ARGUMENTS = 160,
    }

    enum WTS_CONNECTSTATE_CLASS {
      WTSActive,
      WTSConnected,
      WTSConnectQuery,
      WTSShadow,
      WTSDisconnected,
      WTSIdle,
      WTSListen,
      WTSReset,
      WTSDown,
      WTSInit
    }

    /// <summary>
    /// The layout must match the native record exactly, because ListSessions steps through the
    /// returned buffer in strides of Marshal.SizeOf of this struct.
    /// </summary>
    struct WTS_SESSION_INFO {
      public Int32 SessionID;

      [MarshalAs(UnmanagedType.LPStr)]
      public String pWinStationName;

      public WTS_CONNECTSTATE_CLASS State;
    }

    enum WtsInfoClass {
      WTSInitialProgram,
      WTSApplicationName,
      WTSWorkingDirectory,
      WTSOEMId,
      WTSSessionId,
      WTSUserName,
      WTSWinStationName,
      WTSDomainName,
      WTSConnectState,
      WTSClientBuildNumber,
      WTSClientName,
      WTSClientDirectory,
      WTSClientProductId,
      WTSClientHardwareId,
      WTSClientAddress,
      WTSClientDisplay,
      WTSClientProtocolType,
      WTSIdleTime,
      WTSLogonTime,
      WTSIncomingBytes,
      WTSOutgoingBytes,
      WTSIncomingFrames,
      WTSOutgoingFrames,
      WTSClientInfo,
      WTSSessionInfo
    }

    [Flags]
    enum EXECUTION_STATE : uint {
      ES_AWAYMODE_REQUIRED = 0x00000040,
      ES_CONTINUOUS = 0x80000000,
      ES_DISPLAY_REQUIRED = 0x00000002,
      ES_SYSTEM_REQUIRED = 0x00000001,
    }

    /// <summary>
    /// dwTime is written by GetLastInputInfo as the tick count, in milliseconds, of the last input
    /// event; cbSize must be set before the call.
    /// </summary>
    struct LASTINPUTINFO {
      public uint cbSize;
      public uint dwTime;
    }
    #endregion

    #region WTS functions

    /// <summary>
    /// Returns an empty list when enumeration fails, so callers see "no sessions" rather than an
    /// error.
    /// </summary>
    static List<WTS_SESSION_INFO> ListSessions(string ServerName) {
      IntPtr server = IntPtr.Zero;
      List<WTS_SESSION_INFO> ret = new List<WTS_SESSION_INFO>();
      server = WTSOpenServer(ServerName);

      try {
        IntPtr ppSessionInfo = IntPtr.Zero;

        Int32 count = 0;
        // Reserved is passed as 0 and Version as 1; a non-zero return means success, with count
        // holding the number of records at ppSessionInfo.
        Int32 retval = WTSEnumerateSessions(server, 0, 1, ref ppSessionInfo, ref count);
        Int32 dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));

        // The pointer is held as a 64-bit integer so that adding the record size works for both
        // 32-bit and 64-bit pointers.
        Int64 current = (Int64)ppSessionInfo;

        if (retval != 0) {
          for (int i = 0; i < count; i++) {
            // Record i is read at ppSessionInfo plus i times dataSize; if dataSize is 24, the
            // third record starts at offset 48. PtrToStructure copies the station name into a
            // managed string, so the list stays valid after the buffer is freed.
            WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure((System.IntPtr)current, typeof(WTS_SESSION_INFO));
            current += dataSize;

            ret.Add(si);
          }

          // Freed only in the success branch, after every record has been copied out.
          WTSFreeMemory(ppSessionInfo);
        }
      } finally {
        // The server handle is closed on every exit path, including an exception thrown while
        // marshalling.
        WTSCloseServer(server);
      }

      return ret;
    }

    #endregion

    #region Static wrapper functions

    /// <summary>
    /// Takes a username/domain pack and spits out username and domain
    /// </summary>
    public static bool ParseUserName(string packed, out string username, out string domain) {
      StringBuilder sbUser = new StringBuilder(100);
      StringBuilder sbDomain = new StringBuilder(100);
      if (CredUIParseUserName(packed, sbUser, 100, sbDomain, 100) == CredUIReturnCodes.NO_ERROR) {
        username = sbUser.ToString();
        domain = sbDomain.ToString();
        return true;
      }
      username = null;
      domain = null;
      return false;
    }

    /// <summary>
    /// Prompt user for Login Credentials
    /// </summary>
    public static NetworkCredential PromptForCredentials(string caption, string message) {
      // Returns null if the user cancels, if unpacking fails or if the unpacked name can't be
      // split; otherwise it returns the user, domain and password.
      CREDUI_INFO credui = new CREDUI_INFO();
      credui.pszCaptionText = caption;
      credui.pszMessageText = message;
      credui.cbSize = Marshal.SizeOf(credui);
      uint authPackage = 0;
      IntPtr outCredBuffer;
      uint outCredSize;
      bool save = false;
      int authError = 0;
      // No input buffer is passed, so the dialog opens empty, and the save checkbox state is
      // ignored afterwards.
      if (CredUIPromptForWindowsCredentials(ref credui, authError, ref authPackage, IntPtr.Zero, 0, out outCredBuffer, out outCredSize, ref save, 0) == 0) {
        // Extract readable username and domain from packed auth buffer
        int maxUserName = 100;
        var userName = new StringBuilder(maxUserName);
        int maxDomain = 100;
        var domain = new StringBuilder(maxDomain);
        int maxPassword = 100;
        var password = new StringBuilder(maxPassword);
        // The max lengths are passed by ref and receive the lengths the call reports, which then
        // size the buffers used for splitting the name.
        if (CredUnPackAuthenticationBuffer(1, outCredBuffer, outCredSize, userName, ref maxUserName, domain, ref maxDomain, password, ref maxPassword)) {
          // Split out domain and username from userName
          var sbUser1 = new StringBuilder(maxUserName);
          // The domain buffer is replaced, so the domain filled by unpacking is discarded and only
          // the one parsed from the user name is returned.
          domain = new StringBuilder(maxDomain);
          if (CredUIParseUserName(userName.ToString(), sbUser1, maxUserName, domain, maxDomain) == CredUIReturnCodes.NO_ERROR) {
            // Return the nice credentials packed in a NetworkCredential object
            return new NetworkCredential {
              UserName = sbUser1.ToString(),
              Domain = domain.ToString(),
              Password = password.ToString()
            };
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Any exception, whether from contacting the domain or from validation, is swallowed and
    /// reported as false, so ValidateLogin can move on to the next check.
    /// </summary>
    private static bool ValidateDomainCredentials(NetworkCredential credentials) {
      bool success = false;
      try {
        using (PrincipalContext context = new PrincipalContext(ContextType.Domain, credentials.Domain)) {
          success = context.ValidateCredentials(credentials.UserName, credentials.Password);
        }
      } catch (Exception) {
      }
      return success;
    }

    /// <summary>
    /// Same pattern as the domain check, but against the local machine's accounts, and the
    /// credential's domain is not used.
    /// </summary>
    private static bool ValidateMachineCredentials(NetworkCredential credentials) {
      bool success = false;
      try {
        using (PrincipalContext context = new PrincipalContext(ContextType.Machine)) {
          success = context.ValidateCredentials(credentials.UserName, credentials.Password);
        }
      } catch (Exception) {
      }
      return success;
    }

    /// <summary>
    /// Tries to start a process under the given account, naming a file that is not expected to
    /// exist, and judges the credentials by the Win32 error code instead of by the process.
    /// </summary>
    private static bool ValidateUsingCreateProcess(NetworkCredential credentials) {
      try {
        ProcessStartInfo i = new ProcessStartInfo {
          FileName = "no_matter.xyz",
          CreateNoWindow = true,
          WindowStyle = ProcessWindowStyle.Hidden,
          WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
          UseShellExecute = false,
          RedirectStandardError = true,
          RedirectStandardOutput = true,
          RedirectStandardInput = true,
          LoadUserProfile = true,
          Domain = string.IsNullOrEmpty(credentials.Domain) ? "" : credentials.Domain,
          UserName = credentials.UserName,
          Password = credentials.SecurePassword
        };

        Process p = new Process { StartInfo = i };
        p.Start();
        p.WaitForExit();
      } catch (Win32Exception win32ex) {
        // Following the inline comments, 1326 rejects the credentials, while 1327 and 2 accept
        // them because the logon got past the credential check before failing. Every other code
        // rejects.
        switch (win32ex.NativeErrorCode) {
          case 1326:
            return false; // bad username/password
          case 1327:
            return true; // password expired!
          case 2:
            return true; // file not found
          default:
            return false;
        }
      } catch (Exception) {
        return false; // some other failure?
      }

      // Reached only if the process actually started and exited, which counts as failure.
      return false;
    }

    /// <summary>
    /// The checks short-circuit in order. For a local account, the process check fails with 1326,
    /// the domain check returns false, and the machine check decides the result.
    /// </summary>
    public static bool ValidateLogin(NetworkCredential credentials) {
      return ValidateUsingCreateProcess(credentials) || ValidateDomainCredentials(credentials) || ValidateMachineCredentials(credentials);
    }

    /// <summary>
    /// Disconnects the first active session on this machine whose disconnect call succeeds;
    /// IntPtr.Zero targets the local server, and bWait false returns without waiting. Returns false
    /// when no active session exists or every attempt fails.
    /// </summary>
    public static bool DisconnectSession() {
      foreach (WTS_SESSION_INFO session in ListSessions(Environment.MachineName)) {
        if (session.State == WTS_CONNECTSTATE_CLASS.WTSActive) {
          if (WTSDisconnectSession(IntPtr.Zero, session.SessionID, false)) {
            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Returns the window station name of the matching session, or null when no session has that
    /// ID.
    /// </summary>
    public static string GetSessionName(int sessionId) {
      foreach (WTS_SESSION_INFO session in ListSessions(Environment.MachineName)) {
        if (session.SessionID == sessionId) {
          return session.pWinStationName;
        }
      }
      return null;
    }

    public static string GetUsername(int sessionId) {
      IntPtr buffer;
      int strLen;

      string username = "";
      // The import has no CharSet, so the ANSI form is bound and the result is read with
      // PtrToStringAnsi. The returned byte count includes the terminator, so a value of 1 or less
      // means an empty name and leaves username as "".
      if (WTSQuerySessionInformation(IntPtr.Zero, sessionId, WtsInfoClass.WTSUserName, out buffer, out strLen) && strLen > 1) {
        username = Marshal.PtrToStringAnsi(buffer);
        WTSFreeMemory(buffer);
      }
      return username;
    }

    [Flags]
    private enum DesktopDesiredAccess : uint {
      DESKTOP_CREATEMENU = 0x0004,
      DESKTOP_CREATEWINDOW = 0x0002,
      DESKTOP_ENUMERATE = 0x0040,
      DESKTOP_HOOKCONTROL = 0x0008,
      DESKTOP_READOBJECTS = 0x0001,
      DESKTOP_WRITEOBJECTS = 0x0080,
      DESKTOP_SWITCHDESKTOP = 0x0100
    }

    [Flags]
    private enum DesktopAccountFlags : uint {
      DF_ALLOWOTHERACCOUNTHOOK = 0x0001
    }

    /// <summary>
    /// Checks to see if the computer lock status is Locked or Unlocked
    /// </summary>
    /// <returns>True/False</returns>
    public static bool IsLocked() {
      DesktopAccountFlags dwFlags = DesktopAccountFlags.DF_ALLOWOTHERACCOUNTHOOK;
      DesktopDesiredAccess dwDesiredAccess = DesktopDesiredAccess.DESKTOP_CREATEMENU | DesktopDesiredAccess.DESKTOP_CREATEWINDOW | DesktopDesiredAccess.DESKTOP_ENUMERATE | DesktopDesiredAccess.DESKTOP_HOOKCONTROL | DesktopDesiredAccess.DESKTOP_READOBJECTS | DesktopDesiredAccess.DESKTOP_WRITEOBJECTS | DesktopDesiredAccess.DESKTOP_SWITCHDESKTOP;
      IntPtr hDesktop = OpenInputDesktop(dwFlags, true, dwDesiredAccess);
      if (hDesktop == IntPtr.Zero) {
        return true;
      }
      CloseDesktop(hDesktop);
      return false;
    }

    /// <summary>
    /// Should stop hibernation and screen off while gatekeeper is running
    /// </summary>
    public static void PreventTimeout() {
      SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_DISPLAY_REQUIRED);
    }

    /// <summary>
    /// Should allow hibernation and screen off after GateKeeper is not running
    /// </summary>
    public static void AllowTimeout() {
      // Passing only the continuous flag clears the display requirement set by PreventTimeout.
      SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS);
    }

    /// <summary>
    /// First throws if the query returns no objects; the cast yields null when the UserName
    /// property is null.
    /// </summary>
    public static string GetLoggedIn() {
      ManagementObjectSearcher myManagementObjectSearcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
      ManagementObjectCollection myManagementObjectCollection = myManagementObjectSearcher.Get();
      return (string)myManagementObjectCollection.Cast<ManagementBaseObject>().First()["UserName"];
    }

    public static bool WhoAmI(ref string username, ref string domain) {
      try {
        Process proc = new Process {
          StartInfo = new ProcessStartInfo {
            FileName = "whoami.exe",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true
          }
        };
        proc.Start();
        string line1 = proc.StandardOutput.ReadLine(); // domain\username
        var l = line1.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        username = l[1];
        domain = l[0];
        return true;
      } catch (Exception) {
        return false;
      }
    }

    public static TimeSpan? GetInactiveTime() {
      LASTINPUTINFO info = new LASTINPUTINFO();
      info.cbSize = (uint)Marshal.SizeOf(info);
      if (GetLastInputInfo(ref info)) {
        // The subtraction is unchecked so that wraparound of the 32-bit tick count still yields
        // the right gap; if the count has wrapped to 5 and dwTime is 4294967290, the result is 11
        // ms.
        return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.dwTime));
      } else {
        return null;
      }
    }

    #endregion

  }
}
