using System;
using System.Runtime.InteropServices;
using System.Text;
using GateKeeper.Common;

namespace GateKeeper.Native.Windows
{
    /// <summary>
    /// Runs a full command line on the desktop of the active console session, as its user.
    /// </summary>
    public static class LaunchAppNative
    {
        private const Int32 STARTF_USESHOWWINDOW = 0x00000001;
        private const Int16 SW_HIDE = 0;
        private const Int16 SW_SHOWNORMAL = 1;

        /// <summary>
        /// As a service the console user's token is used; from a desktop program, the program's
        /// own. Returns true once the process is created and throws when it cannot be.
        /// </summary>
        public static bool CreateProcessInConsoleSession(string commandLine, bool visible)
        {
            IntPtr sessionToken;
            UInt32 sessionId = UnsafeNativeMethods.WTSGetActiveConsoleSessionId();
            if (sessionId == UInt32.MaxValue) { throw new Exception("No session attached to the physical console"); }

            // A service needs the console user's token, and WTSQueryUserToken gives it only while
            // SeTcbPrivilege is enabled.
            if (Environment.UserInteractive == false)
            {
                UnsafeNativeMethods.TokPriv1Luid newState;
                IntPtr currentToken = IntPtr.Zero;
                newState.Count = 1;
                newState.Luid = 0;
                newState.Attr = UnsafeNativeMethods.SE_PRIVILEGE_ENABLED;
                if (!UnsafeNativeMethods.LookupPrivilegeValue(null, UnsafeNativeMethods.SE_TCB_NAME, ref newState.Luid))
                {
                    throw new Exception("Error obtaining SeTcbPrivilege LUID = " + Marshal.GetLastWin32Error());
                }

                UnsafeNativeMethods.OpenProcessToken(UnsafeNativeMethods.GetCurrentProcess(), UnsafeNativeMethods.TOKEN_QUERY | UnsafeNativeMethods.TOKEN_ADJUST_PRIVILEGES, ref currentToken);
                if (!UnsafeNativeMethods.AdjustTokenPrivileges(currentToken, false, ref newState, 0, IntPtr.Zero, IntPtr.Zero))
                {
                    UnsafeNativeMethods.CloseHandle(currentToken);
                    throw new Exception("Error enabling SeTcbPrivilege = " + Marshal.GetLastWin32Error());
                }

                bool gotToken = UnsafeNativeMethods.WTSQueryUserToken(sessionId, out sessionToken);
                // The error is read at once, because the calls below overwrite it.
                int error = Marshal.GetLastWin32Error();

                // The privilege is disabled again whether or not the token was obtained.
                newState.Attr = UnsafeNativeMethods.SE_PRIVILEGE_DISABLED;
                UnsafeNativeMethods.AdjustTokenPrivileges(currentToken, false, ref newState, 0, IntPtr.Zero, IntPtr.Zero);
                UnsafeNativeMethods.CloseHandle(currentToken);

                if (!gotToken)
                {
                    throw new Exception("Error obtaining user token handle = " + error);
                }
            }
            else
            {
                IntPtr currentToken = IntPtr.Zero;
                if (!UnsafeNativeMethods.OpenProcessToken(UnsafeNativeMethods.GetCurrentProcess(), UnsafeNativeMethods.TOKEN_DUPLICATE | UnsafeNativeMethods.TOKEN_QUERY, ref currentToken))
                {
                    throw new Exception("Error obtaining process token = " + Marshal.GetLastWin32Error());
                }

                // CreateProcessAsUser needs a primary token, so the process token is duplicated as
                // one.
                bool duplicated = UnsafeNativeMethods.DuplicateTokenEx(currentToken, (UInt32)UnsafeNativeMethods.MAXIMUM_ALLOWED, IntPtr.Zero,
                    UnsafeNativeMethods.SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation, UnsafeNativeMethods.TOKEN_TYPE.TokenPrimary, out sessionToken);
                int error = Marshal.GetLastWin32Error();
                UnsafeNativeMethods.CloseHandle(currentToken);
                if (!duplicated)
                {
                    throw new Exception("Error duplicating process token = " + error);
                }
            }

            UnsafeNativeMethods.STARTUPINFO si = new UnsafeNativeMethods.STARTUPINFO();
            si.cb = Marshal.SizeOf<UnsafeNativeMethods.STARTUPINFO>(si);
            // Names the interactive desktop of the session, so the window opens where the user can
            // see it.
            si.lpDesktop = @"winsta0\default";
            si.dwFlags = STARTF_USESHOWWINDOW;
            // This only takes effect because dwFlags holds STARTF_USESHOWWINDOW.
            si.wShowWindow = visible ? SW_SHOWNORMAL : SW_HIDE;

            // No application name: the first token of the command line names the program.
            Boolean result = UnsafeNativeMethods.CreateProcessAsUser(sessionToken, null, new StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero,
                false, 0, IntPtr.Zero, null, ref si, out UnsafeNativeMethods.PROCESS_INFORMATION pi);
            int createError = Marshal.GetLastWin32Error();

            // The token is closed before the result check, so it is released on failure too.
            UnsafeNativeMethods.CloseHandle(sessionToken);

            if (!result) { throw new Exception("Error spawning process = " + createError); }

            // The handles are closed at once; the process keeps running, and nothing waits for it
            // or reads its exit code.
            UnsafeNativeMethods.CloseHandle(pi.hProcess);
            UnsafeNativeMethods.CloseHandle(pi.hThread);
            return true;
        }
    }
}
