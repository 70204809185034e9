/*
 * Starts GateKeeper.Locker.exe from the entry assembly's folder inside the active console session.
 * Running as a service, it briefly enables SeTcbPrivilege on its own token so WTSQueryUserToken
 * can return the logged-on user's token, then disables the privilege again. Running interactively,
 * it duplicates its own process token as a primary token instead. The chosen token is then passed
 * to CreateProcessAsUser.
 */
using System;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Runtime.InteropServices;

namespace GateKeeper.Common
{
    public static class Locker
    {
        public static void LockInteractiveSession()
        {
            uint ActiveSessionId = UnsafeNativeMethods.WTSGetActiveConsoleSessionId();
            // WTSGetActiveConsoleSessionId returns 0xFFFFFFFF when no session is attached to the
            // console, so there is no session to start the process in.
            if (ActiveSessionId == uint.MaxValue) return;

            IntPtr _hSessionToken;

            if (Environment.UserInteractive == false)
            {
                UnsafeNativeMethods.TokPriv1Luid _tokPriv1Luid = new UnsafeNativeMethods.TokPriv1Luid();
                _tokPriv1Luid.Count = 1;
                _tokPriv1Luid.Luid = 0L;
                _tokPriv1Luid.Attr = UnsafeNativeMethods.SE_PRIVILEGE_ENABLED;


                if (!UnsafeNativeMethods.LookupPrivilegeValue(null, "SeTcbPrivilege", ref _tokPriv1Luid.Luid))
                    return;

                IntPtr _hProcess = UnsafeNativeMethods.GetCurrentProcess();
                IntPtr _hToken = IntPtr.Zero;
                UnsafeNativeMethods.OpenProcessToken(_hProcess, UnsafeNativeMethods.TOKEN_ADJUST_PRIVILEGES | UnsafeNativeMethods.TOKEN_QUERY, ref _hToken);

                if (!UnsafeNativeMethods.AdjustTokenPrivileges(_hToken, false, ref _tokPriv1Luid, 0, IntPtr.Zero, IntPtr.Zero))
                {
                    UnsafeNativeMethods.CloseHandle(_hToken);
                    return;
                }

                // WTSQueryUserToken needs SeTcbPrivilege, so the privilege is enabled before this
                // call and turned back off (Attr 0) after it.
                if (!UnsafeNativeMethods.WTSQueryUserToken(ActiveSessionId, out _hSessionToken))
                    return;

                _tokPriv1Luid.Attr = 0;

                if (!UnsafeNativeMethods.AdjustTokenPrivileges(_hToken, false, ref _tokPriv1Luid, 0, IntPtr.Zero, IntPtr.Zero))
                {
                    UnsafeNativeMethods.CloseHandle(_hToken);
                    return;
                }

                UnsafeNativeMethods.CloseHandle(_hToken);
            }
            else
            {
                IntPtr _hProcess = UnsafeNativeMethods.GetCurrentProcess();
                IntPtr _hToken = IntPtr.Zero;

                if (!UnsafeNativeMethods.OpenProcessToken(_hProcess, UnsafeNativeMethods.TOKEN_DUPLICATE | UnsafeNativeMethods.TOKEN_QUERY, ref _hToken))
                {
                    return;
                }

                const uint MAXIMUM_ALLOWED = 0x02000000;

                // CreateProcessAsUser needs a primary token, so the duplicate is requested as
                // TokenPrimary.
                if (!UnsafeNativeMethods.DuplicateTokenEx(_hToken, MAXIMUM_ALLOWED, IntPtr.Zero, UnsafeNativeMethods.SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation, UnsafeNativeMethods.TOKEN_TYPE.TokenPrimary, out _hSessionToken))
                {
                    UnsafeNativeMethods.CloseHandle(_hToken);
                    return;
                }

                UnsafeNativeMethods.CloseHandle(_hToken);
            }

            String exeDir = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            String exePath = System.IO.Path.Combine(exeDir, "GateKeeper.Locker.exe");

            UnsafeNativeMethods.STARTUPINFO _startupInfo = new UnsafeNativeMethods.STARTUPINFO();
            // Win32 requires cb to hold the structure's size before the call.
            _startupInfo.cb = Marshal.SizeOf(_startupInfo);

            UnsafeNativeMethods.PROCESS_INFORMATION _processInfo;

            // The command line goes in a writable buffer with the path quoted, so a folder name
            // with spaces stays one argument. The null environment makes the child inherit this
            // process's environment, and exeDir becomes its working folder.
            if (UnsafeNativeMethods.CreateProcessAsUser(_hSessionToken, exePath, new StringBuilder("\"" + exePath + "\""), IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, exeDir, ref _startupInfo, out _processInfo))
            {
                UnsafeNativeMethods.CloseHandle(_processInfo.hProcess);
                UnsafeNativeMethods.CloseHandle(_processInfo.hThread);
            }

            UnsafeNativeMethods.CloseHandle(_hSessionToken);
        }
    }
}
