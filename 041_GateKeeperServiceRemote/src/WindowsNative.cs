/*
 * Reads Remote Desktop Services session data from the local machine. GetUsername and GetDomain
 * query a single session's strings, and GetSessionIPAddress and GetRemoteIP find a session's
 * client IPv4 address. EnumerateActiveSessions yields a SessionInfo for each qualifying active
 * session, and GetSessionID finds a session by user name. The enumerating methods share one
 * pattern: WTSEnumerateSessions returns a native array, the code walks it by stepping a pointer by
 * the marshalled size of WTS_SESSION_INFO, and the array is freed in finally. Buffers from each
 * session query are copied into managed strings or structs before WTSFreeMemory releases them. A
 * client IP from GKRemoteService.Instance.ClientIPFromAppSettings takes precedence in the address
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using Serilog;

namespace GateKeeper.Service.Remote
{
    internal static class WindowsNative
    {
        #region WindowsNative Structures

        // https://pinvoke.net/default.aspx/Structures/WTS_CLIENT_ADDRESS.html
        private struct WTS_CLIENT_ADDRESS
        {
            /// <summary>
            /// Address family of the client connection. The dotted-quad readers below read the
            /// bytes only for IPv4 (AF_INET, AddressFamily.InterNetwork).
            /// </summary>
            public int iAddressFamily;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] bAddress;
        }

        // https://pinvoke.net/default.aspx/Structures/WTS_CLIENT_DISPLAY.html
        private struct WTS_CLIENT_DISPLAY
        {
            public int iHorizontalResolution;
            public int iVerticalResolution;
            public int iColorDepth;
        }

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/aa383828(v=vs.85).aspx [_WTS_CONNECTSTATE_CLASS enumeration (Wtsapi32.h)]
        /// https://pinvoke.net/default.aspx/Enums/WTS_CONNECTSTATE_CLASS.html
        /// </summary>
        private enum WTS_CONNECTSTATE_CLASS
        {
            /// <summary>
            /// The members take the values 0 to 9 in declaration order, matching the native
            /// numbering, so their order must not change. WTSActive (0) is the only state that
            /// EnumerateActiveSessions accepts.
            /// </summary>
            WTSActive,          // User logged on to WinStation
            WTSConnected,       // WinStation connected to client
            WTSConnectQuery,    // In the process of connecting to client
            WTSShadow,          // Shadowing another WinStation
            WTSDisconnected,    // WinStation logged on without client
            WTSIdle,            // Waiting for client to connect
            WTSListen,          // WinStation is listening for connection
            WTSReset,           // WinStation is being reset
            WTSDown,            // WinStation is down due to error
            WTSInit,            // WinStation in initialization
        }

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/aa383861(v=vs.85).aspx [_WTS_INFO_CLASS enumeration (Wtsapi32.h)]
        /// https://pinvoke.net/default.aspx/Enums/WTS_INFO_CLASS.html
        /// </summary>
        private enum WTS_INFO_CLASS
        {
            /// <summary>
            /// Values count up from 0 in declaration order and are passed as the native info class
            /// number. WTSUserName is therefore 5, WTSClientAddress 14 and WTSIsRemoteSession 29,
            /// and inserting or reordering members would change every query.
            /// </summary>
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName, // name of the user associated with the session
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
            WTSSessionInfo,
            WTSSessionInfoEx,
            WTSConfigInfo,
            WTSValidationInfo,
            WTSSessionAddressV4,
            WTSIsRemoteSession,
        }

        /// <summary>
        /// https://pinvoke.net/default.aspx/Structures/WTS_SESSION_INFO.html
        /// </summary>
        private struct WTS_SESSION_INFO
        {
            /// <summary>
            /// With no CharSet given, the imports use the ANSI functions, which matches the LPStr
            /// station name. The marshalled size is the stride used to walk the array: on 64-bit, a
            /// 4-byte id, 4 bytes of padding, an 8-byte pointer and a 4-byte state padded to 8 make
            /// 24 bytes.
            /// </summary>
            public Int32 iSessionID;

            [MarshalAs(UnmanagedType.LPStr)]
            public string sWinsWorkstationName;

            public WTS_CONNECTSTATE_CLASS oState;
        }
        #endregion

        private const Int32 WTS_CURRENT_SESSION = -1;
        #region DLL Imports

        // https://msdn.microsoft.com/en-us/library/aa383861(v=vs.85).aspx
        // https://pinvoke.net/default.aspx/wtsapi32.WTSEnumerateSessions
        [DllImport("wtsapi32.dll")]
        static extern Int32 WTSEnumerateSessions(
            IntPtr hServer,
            [MarshalAs(UnmanagedType.U4)] Int32 iReserved,
            [MarshalAs(UnmanagedType.U4)] Int32 iVersion,
            ref IntPtr pSessionInfo,
            [MarshalAs(UnmanagedType.U4)] ref Int32 iCount
        );

        // https://msdn.microsoft.com/en-us/library/aa383861(v=vs.85).aspx parameter descriptions
        // https://pinvoke.net/default.aspx/wtsapi32.WTSQuerySessionInformation
        [DllImport("Wtsapi32.dll")]
        static extern bool WTSQuerySessionInformation(
            IntPtr hServer,
            Int32 sessionId,
            WTS_INFO_CLASS wtsInfoClass,
            out IntPtr ppBuffer,
            out UInt32 pBytesReturned
        );

        // https://msdn.microsoft.com/en-us/library/aa383862(v=vs.85).aspx
        // https://pinvoke.net/default.aspx/wtsapi32.WTSFreeMemory
        [DllImport("wtsapi32.dll")]
        static extern void WTSFreeMemory(IntPtr pMemory);

        // https://docs.microsoft.com/en-us/windows/win32/api/wtsapi32/nf-wtsapi32-wtsdisconnectsession
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSDisconnectSession(IntPtr hServer, int sessionId, bool bWait);
        #endregion

        /// <summary>
        /// strLen is the buffer size in bytes, counting the terminating null, so a value of 1 means
        /// an empty name. A failed query and an empty name both return null, never "".
        /// </summary>
        public static string GetUsername(Int32 sessionId)
        {
            string userName;
            IntPtr buffer;
            UInt32 strLen;

            userName = "";
            if (WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTS_INFO_CLASS.WTSUserName, out buffer, out strLen) && strLen > 1)
            {
                userName = Marshal.PtrToStringAnsi(buffer);
                WTSFreeMemory(buffer);
            }
            else
            {
                return null;
            }
            return userName;
        }

        /// <summary>
        /// Follows the same rules as GetUsername, but for the session's domain name: null on
        /// failure or when the name is empty.
        /// </summary>
        public static string GetDomain(Int32 sessionId)
        {
            string domain;

            IntPtr buffer;
            UInt32 strLen;

            domain = "";
            if (WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTS_INFO_CLASS.WTSDomainName, out buffer, out strLen) && strLen > 1)
            {
                domain = Marshal.PtrToStringAnsi(buffer);
                WTSFreeMemory(buffer);
            }
            else
            {
                return null;
            }
            return domain;
        }

        /// <summary>
        /// A configured IP is returned without querying anything, so it comes back even for a
        /// session id that does not exist.
        /// </summary>
        public static IPAddress GetSessionIPAddress(Int32 sessionID)
        { 
            if (GKRemoteService.Instance.ClientIPFromAppSettings != null)
            {
                return GKRemoteService.Instance.ClientIPFromAppSettings;
            }
            IntPtr buffer;
            UInt32 bufferSize;
            if (WTSQuerySessionInformation(IntPtr.Zero, sessionID, WTS_INFO_CLASS.WTSClientAddress, out buffer, out bufferSize))
            {
                WTS_CLIENT_ADDRESS oClientAddres = new WTS_CLIENT_ADDRESS();

                // The struct is copied out of the native buffer before the buffer is freed on the
                // next line.
                oClientAddres = (WTS_CLIENT_ADDRESS)Marshal.PtrToStructure(buffer, oClientAddres.GetType());
                WTSFreeMemory(buffer);

                // Only an IPv4 client (AF_INET) has its address in bytes 2 to 5.
                if (oClientAddres.iAddressFamily != (int)System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return null;
                }
                return IPAddress.Parse(oClientAddres.bAddress[2] + "." + oClientAddres.bAddress[3] + "." + oClientAddres.bAddress[4] + "." + oClientAddres.bAddress[5]);
            }
            // Null means the address query itself failed, or the client is not on IPv4.
            return null;
        }

        /// <summary>
        /// This is an iterator, so nothing runs until enumeration begins. The finally that frees
        /// the session array runs when enumeration ends or when the enumerator is disposed, for
        /// example when a foreach is left early. An active session is yielded only if all five of
        /// its queries succeed.
        /// </summary>
        public static IEnumerable<SessionInfo> EnumerateActiveSessions()
        {
            // Mono has no Remote Desktop Services: this process's own session stands for the one
            // session, its client at the address that the settings give (none without it).
            if (Type.GetType("Mono.Runtime") != null)
            {
                if (GKRemoteService.Instance.ClientIPFromAppSettings != null)
                    yield return new SessionInfo(System.Diagnostics.Process.GetCurrentProcess().SessionId, GKRemoteService.Instance.ClientIPFromAppSettings,
                        Environment.UserName, Environment.UserDomainName, Environment.MachineName);
                yield break;
            }
            IntPtr wtsServer = IntPtr.Zero;
            WTS_CLIENT_ADDRESS oClientAddres = new WTS_CLIENT_ADDRESS();
            IntPtr ppSessionInfo = IntPtr.Zero;
            try
            {

                Int32 sessionCount = 0;
                // Reserved must be 0 and Version must be 1. A non-zero result means success, and
                // ppSessionInfo then points to sessionCount entries.
                Int32 wtsOpenServerResult = WTSEnumerateSessions(wtsServer, 0, 1, ref ppSessionInfo, ref sessionCount);
               
                Int32 dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                IntPtr current = ppSessionInfo;

                if (wtsOpenServerResult != 0)
                {
                    for (var i = 0; i < sessionCount; i++)
                    {
                        // Each element is read and then current moves past it, so each loop pass
                        // reads the next session.
                        WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure((System.IntPtr)current, typeof(WTS_SESSION_INFO));
                        current += dataSize;
                        UInt32 returnedValueCount = 0;
                        if (si.oState == WTS_CONNECTSTATE_CLASS.WTSActive)
                        {
                            IntPtr isRemoteSessionPtr = IntPtr.Zero;
                            string userName = null;
                            string domain = null;
                            string machineName = null;
                            string ipAddress = null;
                            // Only the success of the remote-session query matters here. Its value
                            // is freed without being read, so local sessions pass this check too.
                            if (WTSQuerySessionInformation(wtsServer, si.iSessionID, WTS_INFO_CLASS.WTSIsRemoteSession, out isRemoteSessionPtr, out returnedValueCount))
                            {
                                WTSFreeMemory(isRemoteSessionPtr);
                                // isRemoteSessionPtr is reused as the buffer for each later query,
                                // and each buffer is freed before the next query begins.
                                if (WTSQuerySessionInformation(wtsServer, si.iSessionID, WTS_INFO_CLASS.WTSUserName, out isRemoteSessionPtr, out returnedValueCount))
                                {
                                    userName = Marshal.PtrToStringAnsi(isRemoteSessionPtr);
                                    WTSFreeMemory(isRemoteSessionPtr);

                                    if (WTSQuerySessionInformation(wtsServer, si.iSessionID, WTS_INFO_CLASS.WTSDomainName, out isRemoteSessionPtr, out returnedValueCount))
                                    {
                                        domain = Marshal.PtrToStringAnsi(isRemoteSessionPtr);
                                        WTSFreeMemory(isRemoteSessionPtr);

                                        if (WTSQuerySessionInformation(wtsServer, si.iSessionID, WTS_INFO_CLASS.WTSClientName, out isRemoteSessionPtr, out returnedValueCount))
                                        {
                                            machineName = Marshal.PtrToStringAnsi(isRemoteSessionPtr);
                                            WTSFreeMemory(isRemoteSessionPtr);

                                            if (WTSQuerySessionInformation(wtsServer, si.iSessionID, WTS_INFO_CLASS.WTSClientAddress, out isRemoteSessionPtr, out returnedValueCount))
                                            {
                                                oClientAddres = (WTS_CLIENT_ADDRESS)Marshal.PtrToStructure(isRemoteSessionPtr, oClientAddres.GetType());
                                                WTSFreeMemory(isRemoteSessionPtr);

                                                ipAddress = oClientAddres.bAddress[2] + "." + oClientAddres.bAddress[3] + "." + oClientAddres.bAddress[4] + "." + oClientAddres.bAddress[5];
                                                // The configured IP replaces the queried address in
                                                // the result, but the address query still has to
                                                // succeed for the session to be yielded. Without
                                                // it, only an IPv4 client's session is yielded.
                                                if(GKRemoteService.Instance.ClientIPFromAppSettings!=null)
                                                {
                                                    yield return new SessionInfo(si.iSessionID, GKRemoteService.Instance.ClientIPFromAppSettings, userName, domain, machineName);
                                                }
                                                else if (oClientAddres.iAddressFamily == (int)System.Net.Sockets.AddressFamily.InterNetwork)
                                                {
                                                yield return new SessionInfo(si.iSessionID, IPAddress.Parse(ipAddress), userName, domain, machineName);
                                                }
                                            }
                                        }
                                    }

                                }
                            }

                        }
                    }
                }
                else
                {
                    // Because this is an iterator, the exception surfaces on the first MoveNext
                    // rather than at the call itself.
                    throw new System.Exception($"Failed to enumerate sessions with code {wtsOpenServerResult}");
                }
            }
            finally
            {
                if (ppSessionInfo != IntPtr.Zero)
                {
                    WindowsNative.WTSFreeMemory(ppSessionInfo);
                }
            }
        }

        /// <summary>
        /// Unlike EnumerateActiveSessions, this method also accepts connected sessions and does not
        /// check the address family. It throws rather than returning null when the session is
        /// missing or its address query fails.
        /// </summary>
        public static IPAddress GetRemoteIP(Int32 sessionID)
        {
            if (GKRemoteService.Instance.ClientIPFromAppSettings != null)
            {
                return GKRemoteService.Instance.ClientIPFromAppSettings;
            }
            IntPtr wtsServer = IntPtr.Zero;
            string userName = string.Empty;
            string domain = string.Empty;
            string machineName = string.Empty;
            string ipAddress = string.Empty;
            WTS_CLIENT_ADDRESS oClientAddres = new WTS_CLIENT_ADDRESS();
            IntPtr ppSessionInfo = IntPtr.Zero;
            try
            {

                Int32 sessionCount = 0;
                Int32 wtsOpenServerResult = WTSEnumerateSessions(wtsServer, 0, 1, ref ppSessionInfo, ref sessionCount);

                Int32 dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                IntPtr current = ppSessionInfo;

                if (wtsOpenServerResult != 0)
                {
                    for (var i = 0; i < sessionCount; i++)
                    {
                        WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure((System.IntPtr)current, typeof(WTS_SESSION_INFO));
                        current += dataSize;
                        UInt32 returnedValueCount = 0;
                        if (si.oState == WTS_CONNECTSTATE_CLASS.WTSActive || si.oState == WTS_CONNECTSTATE_CLASS.WTSConnected)
                        {
                            IntPtr isRemoteSessionPtr = IntPtr.Zero;
                            if (WTSQuerySessionInformation(wtsServer, si.iSessionID, WTS_INFO_CLASS.WTSIsRemoteSession, out isRemoteSessionPtr, out returnedValueCount))
                            {
                                WTSFreeMemory(isRemoteSessionPtr);
                                // Sessions other than the one asked for are skipped only after
                                // their remote-session query. The first match whose address query
                                // succeeds ends the search.
                                if (si.iSessionID == sessionID)
                                {
                                    if (WTSQuerySessionInformation(wtsServer, si.iSessionID, WTS_INFO_CLASS.WTSClientAddress, out isRemoteSessionPtr, out returnedValueCount))
                                    {
                                        oClientAddres = (WTS_CLIENT_ADDRESS)Marshal.PtrToStructure(isRemoteSessionPtr, oClientAddres.GetType());
                                        WTSFreeMemory(isRemoteSessionPtr);

                                        ipAddress = oClientAddres.bAddress[2] + "." + oClientAddres.bAddress[3] + "." + oClientAddres.bAddress[4] + "." + oClientAddres.bAddress[5];
                                        // Returning from inside try still runs finally, so the
                                        // session array is freed.
                                        return IPAddress.Parse(ipAddress);
                                    }
                                }
                            }
                        }
                    }
                    // Reached when no active or connected session with this id yields an address.
                    throw new System.Exception($"No IP found for session {sessionID}");
                }
                else
                {
                    throw new System.Exception($"Failed to enumerate sessions with code {wtsOpenServerResult}");
                }
            }
            finally
            {
                if (ppSessionInfo != IntPtr.Zero)
                {
                    WindowsNative.WTSFreeMemory(ppSessionInfo);
                }
            }
        }

        /// <summary>
        /// Get the sessionId for a give user
        /// </summary>
        /// <param name="username">Name to match</param>
        /// <returns>The session id</returns>
        public static Int32? GetSessionID(string username)
        {
            IntPtr wtsServer = IntPtr.Zero;
            string userName = string.Empty;
            string domain = string.Empty;
            string machineName = string.Empty;
            string ipAddress = string.Empty;
            IntPtr ppSessionInfo = IntPtr.Zero;
            try
            {

                Int32 sessionCount = 0;
                Int32 wtsOpenServerResult = WTSEnumerateSessions(wtsServer, 0, 1, ref ppSessionInfo, ref sessionCount);

                Int32 dataSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                IntPtr current = ppSessionInfo;

                if (wtsOpenServerResult != 0)
                {
                    for (var i = 0; i < sessionCount; i++)
                    {
                        WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure((System.IntPtr)current, typeof(WTS_SESSION_INFO));
                        current += dataSize;
                        UInt32 returnedValueCount = 0;

                        if (si.oState == WTS_CONNECTSTATE_CLASS.WTSActive || si.oState == WTS_CONNECTSTATE_CLASS.WTSConnected)
                        {
                            IntPtr userNamePtr = IntPtr.Zero;
                            if (WTSQuerySessionInformation(wtsServer, si.iSessionID, WTS_INFO_CLASS.WTSUserName, out userNamePtr, out returnedValueCount))
                            {
                                userName = Marshal.PtrToStringAnsi(userNamePtr);
                                WTSFreeMemory(userNamePtr);
                            }

                            if (userName == username)
                            {
                                return si.iSessionID;
                            }
                        }
                    }
                    // Thrown when no active or connected session matches, so callers receive an
                    // exception rather than null.
                    throw new System.Exception($"Session not found with username " + username);
                }
                else
                {
                    throw new System.Exception($"Failed to enumerate sessions with code {wtsOpenServerResult}");
                }
            }
            finally
            {
                if (ppSessionInfo != IntPtr.Zero)
                {
                    WindowsNative.WTSFreeMemory(ppSessionInfo);
                }
            }
        }
    }
}
