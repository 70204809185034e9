using System;
using System.Runtime.InteropServices;
using GateKeeper.Common;

namespace GateKeeper.Native.Windows
{
    /// <summary>
    /// Session, launch and display calls used by the service and the desktop tools. Session names,
    /// disconnect and launching go through GateKeeper.Common's Native and UnsafeNativeMethods.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// WTS_CURRENT_SERVER_HANDLE: the machine this process runs on.
        /// </summary>
        private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        private struct WTS_SESSION_INFO
        {
            public Int32 SessionID;

            [MarshalAs(UnmanagedType.LPStr)]
            public String pWinStationName;

            public Int32 State;
        }

        /// <summary>
        /// Returns 0xFFFFFFFF when no session is attached to the physical console.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern UInt32 WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSLogoffSession(IntPtr hServer, int sessionId, bool bWait);

        [DllImport("wtsapi32.dll")]
        private static extern Int32 WTSEnumerateSessions(IntPtr hServer, [MarshalAs(UnmanagedType.U4)] Int32 Reserved, [MarshalAs(UnmanagedType.U4)] Int32 Version, ref IntPtr ppSessionInfo, [MarshalAs(UnmanagedType.U4)] ref Int32 pCount);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// dpiType 0 is MDT_EFFECTIVE_DPI. Returns an HRESULT, 0 on success.
        /// </summary>
        [DllImport("shcore.dll")]
        public static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, ref uint dpiX, ref uint dpiY);

        /// <summary>
        /// dwFlags 2 is MONITOR_DEFAULTTONEAREST.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr MonitorFromWindow(IntPtr hwnd, int dwFlags);

        /// <summary>
        /// User name signed in to the session, or an empty string.
        /// </summary>
        public static string GetUsername(int sessionId)
        {
            return GateKeeper.Common.Native.GetUsername(sessionId);
        }

        /// <summary>
        /// Launches a program from the entry assembly's folder in the given session, or in the
        /// active console session for UInt32.MaxValue. Throws when it cannot.
        /// </summary>
        public static bool LaunchAsCurrentUser(string filename, string args = "", uint sessionIdInput = UInt32.MaxValue)
        {
            return UnsafeNativeMethods.LaunchAsCurrentUser(filename, args, sessionIdInput);
        }

        /// <summary>
        /// Disconnects the active sessions.
        /// </summary>
        public static bool DisconnectSession()
        {
            return GateKeeper.Common.Native.DisconnectSession();
        }

        /// <summary>
        /// Signs out the user of the active console session.
        /// </summary>
        public static bool Logoff()
        {
            return WTSLogoffSession(WTS_CURRENT_SERVER_HANDLE, (int)WTSGetActiveConsoleSessionId(), false);
        }

        /// <summary>
        /// True when any session on this machine, connected or not, belongs to the user name.
        /// </summary>
        public static bool IsUserLoggedIn(string username)
        {
            IntPtr ppSessionInfo = IntPtr.Zero;
            Int32 count = 0;
            if (WTSEnumerateSessions(WTS_CURRENT_SERVER_HANDLE, 0, 1, ref ppSessionInfo, ref count) == 0)
            {
                return false;
            }

            try
            {
                Int32 dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                Int64 current = (Int64)ppSessionInfo;
                for (int i = 0; i < count; i++)
                {
                    WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure((IntPtr)current, typeof(WTS_SESSION_INFO));
                    current += dataSize;

                    if (string.Equals(GetUsername(si.SessionID), username, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            finally
            {
                WTSFreeMemory(ppSessionInfo);
            }

            return false;
        }
    }
}
