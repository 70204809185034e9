/*
 * Checks whether the user at the physical console has been active within a given number of seconds
 * by starting a helper executable as that user and reading its exit code. It first gets a primary
 * token. When running non-interactively as a service, it briefly enables the TCB privilege on its
 * own process token so it can query the console session's user token, then disables the privilege
 * again. When running interactively, it duplicates its own process token instead. The helper gets
 * the seconds as its argument and a short wait, and a nonzero exit code means active.
 */
using GateKeeper.Common;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace GateKeeper.Service.Windows {
  public static class IsActive {
    /// <summary>
    /// Returns true only when the helper exits within the wait with a nonzero code; the seconds go
    /// onto the command line as current-culture text.
    /// </summary>
    public static bool Within(double seconds) {
      uint sessionId = UnsafeNativeMethods.WTSGetActiveConsoleSessionId();
      if (sessionId == uint.MaxValue)
        // No one is logged in at the physical console
        return false;

      // Both branches leave a primary token here for CreateProcessAsUser, and it is closed before
      // returning.
      IntPtr token;

      //Acquire current user token
      if (!Environment.UserInteractive) {
        //Service only
        //Enable TCB privilege
        var luid = new UnsafeNativeMethods.TokPriv1Luid {
          Count = 1,
          Luid = 0,
          Attr = UnsafeNativeMethods.SE_PRIVILEGE_ENABLED
        };
        // Writes the LUID of SE_TCB_NAME into the single privilege entry that
        // AdjustTokenPrivileges will enable.
        if (!UnsafeNativeMethods.LookupPrivilegeValue(null, UnsafeNativeMethods.SE_TCB_NAME, ref luid.Luid))
          return false;

        //Acquire our own process token
        IntPtr hProcess = UnsafeNativeMethods.GetCurrentProcess();
        IntPtr hPreviousToken = IntPtr.Zero;
        //TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY
        UnsafeNativeMethods.OpenProcessToken(hProcess, 40, ref hPreviousToken);

        //Enable TCB privilege on the token
        if (!UnsafeNativeMethods.AdjustTokenPrivileges(hPreviousToken, false, ref luid, 0, IntPtr.Zero, IntPtr.Zero)) {
          UnsafeNativeMethods.CloseHandle(hPreviousToken);
          return false;
        }

        //Acquire a user token
        if (!UnsafeNativeMethods.WTSQueryUserToken(sessionId, out token)) {
          // Disables the privilege again before the early return, so the process token is left as
          // it was.
          luid.Attr = 0;
          UnsafeNativeMethods.AdjustTokenPrivileges(hPreviousToken, false, ref luid, 0, IntPtr.Zero, IntPtr.Zero);
          UnsafeNativeMethods.CloseHandle(hPreviousToken);
          return false;
        }

        //Restore original privilege setting on the token
        luid.Attr = 0;
        if (!UnsafeNativeMethods.AdjustTokenPrivileges(hPreviousToken, false, ref luid, 0, IntPtr.Zero, IntPtr.Zero)) {
          UnsafeNativeMethods.CloseHandle(hPreviousToken);
          return false;
        }

        UnsafeNativeMethods.CloseHandle(hPreviousToken);
      } else {
        //User mode
        IntPtr hProcess = UnsafeNativeMethods.GetCurrentProcess();
        IntPtr hTokenDup = IntPtr.Zero;
        //TOKEN_DUPLICATE | TOKEN_QUERY
        if (!UnsafeNativeMethods.OpenProcessToken(hProcess, 10, ref hTokenDup))
          return false;

        // CreateProcessAsUser needs a primary token, so in this mode the helper runs as the
        // current user.
        if (!UnsafeNativeMethods.DuplicateTokenEx(hTokenDup, UnsafeNativeMethods.MAXIMUM_ALLOWED, IntPtr.Zero, UnsafeNativeMethods.SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation, UnsafeNativeMethods.TOKEN_TYPE.TokenPrimary, out token)) {
          UnsafeNativeMethods.CloseHandle(hTokenDup);
          return false;
        }

        UnsafeNativeMethods.CloseHandle(hTokenDup);
      }

      // The helper must sit beside the entry assembly, and that directory is also its working
      // directory.
      string directory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
      string exePath = Path.Combine(directory, "GateKeeper.IsActive.Windows.exe");
      var startupInfo = new UnsafeNativeMethods.STARTUPINFO();
      startupInfo.cb = Marshal.SizeOf(startupInfo);

      // Despite its name, uiAccess only records whether the process was created; quoting the path
      // keeps a directory containing spaces as one argument.
      bool uiAccess = UnsafeNativeMethods.CreateProcessAsUser(token, exePath, new StringBuilder("\"" + exePath + "\" " + seconds.ToString()), IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, directory, ref startupInfo, out UnsafeNativeMethods.PROCESS_INFORMATION processInformation);
      bool active = false;
      if (uiAccess) {
        try {
          // The helper gets at most 250 ms. The exit code is read only if the helper has exited in
          // that time.
          var waitResult = UnsafeNativeMethods.WaitForSingleObject(processInformation.hProcess, 250);
          // A result of 0 means the helper has exited; exit code 1 gives true, 0 gives false, and
          // a timeout leaves false.
          if (waitResult == 0 && UnsafeNativeMethods.GetExitCodeProcess(processInformation.hProcess, out uint exitCode))
            active = exitCode != 0;
        } catch (Exception) {
          return false;
        }

        // The caller owns both returned handles and closes them whether or not the helper
        // finished.
        UnsafeNativeMethods.CloseHandle(processInformation.hProcess);
        UnsafeNativeMethods.CloseHandle(processInformation.hThread);
      }

      UnsafeNativeMethods.CloseHandle(token);
      return active;
    }
  }
}
