/*
 * Starts a program from the entry assembly's folder inside a chosen Windows session, running under
 * a token for that session's user. LaunchAsCurrentUser first picks the session: the argument, or
 * the active console session when the argument is left at UInt32.MaxValue. When the process is not
 * user-interactive, as in a service, it enables SeTcbPrivilege on its own token, asks
 * WTSQueryUserToken for the session user's token, and then disables the privilege again. When the
 * process is interactive, it duplicates its own token as a primary token instead. The token then
 * goes to CreateProcessAsUser, and the structs and enums mirror the native layouts that the
 * imports expect.
 */
using System;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Serilog;

// https://www.codeproject.com/Articles/35773/Subsystem-for-Unix-based-Applications-SUA-Session
// https://stackoverflow.com/questions/8876191/how-to-start-applications-as-the-logged-in-user-from-a-windows-service
namespace GateKeeper.Common
{
    internal static class UnsafeNativeMethods
    {
        #region "Native structure"
        /// <summary>
        /// Filled by CreateProcessAsUser. Both handles belong to the caller, and
        /// LaunchAsCurrentUser closes them as soon as the launch succeeds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct PROCESS_INFORMATION
        {
            internal IntPtr hProcess;
            internal IntPtr hThread;
            internal Int32 dwProcessId;
            internal Int32 dwThreadId;
        }

        /// <summary>
        /// CharSet.Unicode marshals the string fields as wide strings, which matches the Unicode
        /// CreateProcessAsUser import. Fields left at zero or null ask for the default window and
        /// desktop settings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct STARTUPINFO
        {
            internal Int32 cb;
            internal String lpReserved;
            internal String lpDesktop;
            internal String lpTitle;
            internal Int32 dwX;
            internal Int32 dwY;
            internal Int32 dwXSize;
            internal Int32 dwYSize;
            internal Int32 dwXCountChars;
            internal Int32 dwYCountChars;
            internal Int32 dwFillAttribute;
            internal Int32 dwFlags;
            internal Int16 wShowWindow;
            internal Int16 cbReserved2;
            internal IntPtr lpReserved2;
            internal IntPtr hStdInput;
            internal IntPtr hStdOutput;
            internal IntPtr hStdError;
        }

        /// <summary>
        /// Pack = 1 lays this out as a TOKEN_PRIVILEGES holding a single LUID_AND_ATTRIBUTES entry,
        /// with no padding: a 4-byte count, an 8-byte LUID and 4 bytes of attributes, 16 bytes in
        /// all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct TokPriv1Luid
        {
            public Int32 Count;
            public Int64 Luid;
            public Int32 Attr;
        }

        internal enum SECURITY_IMPERSONATION_LEVEL
        {
            SecurityAnonymous = 0,
            SecurityIdentification = 1,
            SecurityImpersonation = 2,
            SecurityDelegation = 3,
        }

        /// <summary>
        /// CreateProcessAsUser needs a primary token, so the duplicate made for the interactive
        /// case is requested as TokenPrimary.
        /// </summary>
        internal enum TOKEN_TYPE
        {
            TokenPrimary = 1,
            TokenImpersonation = 2,
        }

        // Define the structure elements
        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            public Int32 nLength;
            public IntPtr lpSecurityDescriptor;
            public Int32 bInheritHandle;
        }

        /// <summary>
        /// Attribute values written into TokPriv1Luid.Attr. 2 turns the privilege on and 0 turns it
        /// off again.
        /// </summary>
        internal const Int32 SE_PRIVILEGE_DISABLED = 0x00000000;
        internal const Int32 SE_PRIVILEGE_ENABLED = 0x00000002;
        internal const Int32 TOKEN_DUPLICATE = 0x0002;
        internal const Int32 TOKEN_QUERY = 0x00000008;
        internal const Int32 TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        internal const String SE_TCB_NAME = "SeTcbPrivilege";
        /// <summary>
        /// Asks DuplicateTokenEx for every access right the caller can be granted on the new token.
        /// </summary>
        internal const Int32 MAXIMUM_ALLOWED = 0x02000000;
        #endregion

        // Define the imported method to Query the user token from session id.
        [DllImport("wtsapi32.dll", SetLastError = true)]
        internal static extern Boolean WTSQueryUserToken(UInt32 sessionId, out IntPtr token);

        /// <summary>
        /// A null host resolves the privilege name on the local system. The LUID is written
        /// straight into the field passed by ref.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern Boolean LookupPrivilegeValue(
            string host, string name, ref long pluid);

        /// <summary>
        /// A BufferLength of 0 together with a null PreviousState means the earlier privilege state
        /// is not returned to the caller.
        /// </summary>
        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern Boolean AdjustTokenPrivileges(
            IntPtr TokenHandle, Boolean DisableAllPrivileges,
            ref TokPriv1Luid NewState, Int32 BufferLength,
            IntPtr PreviousState, IntPtr ReturnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern UInt32 WaitForSingleObject(IntPtr hHandle, UInt32 dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean GetExitCodeProcess(IntPtr hProcess, out UInt32 lpExitCode);

        [DllImport("kernel32.dll", ExactSpelling = true)]
        internal static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern Boolean OpenProcessToken(
            IntPtr ProcessHandle,
            Int32 DesiredAccess, ref IntPtr TokenHandle);

        /// <summary>
        /// Returns UInt32.MaxValue (0xFFFFFFFF) when no session is attached to the physical
        /// console.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern UInt32 WTSGetActiveConsoleSessionId();

        /// <summary>
        /// The command line is passed as a StringBuilder because the Unicode function may write
        /// into that buffer.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUser",
            SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        internal static extern Boolean CreateProcessAsUser(
            IntPtr hToken,
            String lpApplicationName,
            StringBuilder lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            Boolean bInheritHandles,
            UInt32 dwCreationFlags,
            IntPtr lpEnvironment,
            String lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern Boolean DuplicateTokenEx(
            IntPtr hExistingToken,
            UInt32 dwDesiredAccess,
            IntPtr lpTokenAttributes,
            SECURITY_IMPERSONATION_LEVEL ImpersonationLevel,
            TOKEN_TYPE TokenType,
            out IntPtr phNewToken);

        #region "Class method"

        /// <summary>
        /// Launches a given application as the current user specified by the specified session ID.
        /// </summary>
        public static Boolean LaunchAsCurrentUser(String filename, String args = "", UInt32 sessionIdInput = UInt32.MaxValue)
        {
            // The token the new process runs under. It is closed after CreateProcessAsUser,
            // whether or not the launch succeeded.
            IntPtr sessionToken;
            UInt32 sessionId;
            String binPath,  fullPath;
            STARTUPINFO si;
            PROCESS_INFORMATION pi;

            // UInt32.MaxValue means that no session was given, so it can never be used as a real
            // session id. For example, passing 3 targets session 3, while leaving the argument out
            // targets the console session.
            if (sessionIdInput != UInt32.MaxValue)
            {
                sessionId = sessionIdInput;
            }
            else
            {
                sessionId = WTSGetActiveConsoleSessionId();
            }

            // If We are not in an interactive user mode we need to use a special token
            if (sessionId == UInt32.MaxValue) { throw new Exception("No session attached to the physical console"); }

            // WTSQueryUserToken works only when SeTcbPrivilege is enabled in the caller's token;
            // merely holding the privilege is not enough. That is why this branch switches the
            // privilege on around the query.
            if (Environment.UserInteractive == false)
            {
                Int64 luid = 0;
                TokPriv1Luid NewState;
                IntPtr hProcess, currentToken = IntPtr.Zero;
                // A one-entry privilege set marked as enabled. The LUID starts at 0 and is
                // overwritten by the lookup below.
                NewState.Count = 1;
                NewState.Luid = luid;
                NewState.Attr = SE_PRIVILEGE_ENABLED;
                if (!LookupPrivilegeValue(null, SE_TCB_NAME, ref NewState.Luid))
                {
                    throw new Exception("Error obtaining SeTcbPrivilege LUID = " + Marshal.GetLastWin32Error());
                }
                hProcess = GetCurrentProcess();

                OpenProcessToken(hProcess, (TOKEN_QUERY | TOKEN_ADJUST_PRIVILEGES), ref currentToken);

                if (!AdjustTokenPrivileges(currentToken, false, ref NewState, 0, IntPtr.Zero, IntPtr.Zero))
                {
                    CloseHandle(currentToken);
                    throw new Exception("Error enabling SeTcbPrivilege = " + Marshal.GetLastWin32Error());
                }

                // Gets the primary token of the user signed in to sessionId. The call fails when
                // no user is signed in to that session.
                if (!WTSQueryUserToken(sessionId, out sessionToken))
                {
                    throw new Exception("Error obtaining user token handle = " + Marshal.GetLastWin32Error());
                }
                // The same one-entry set is switched to disabled, so the privilege stays on only
                // for the token query.
                NewState.Attr = SE_PRIVILEGE_DISABLED;

                if (!AdjustTokenPrivileges(currentToken, false, ref NewState, 0, IntPtr.Zero, IntPtr.Zero))
                {
                    CloseHandle(currentToken);
                    throw new Exception("Error disabling SeTcbPrivilege = " + Marshal.GetLastWin32Error());
                }

                CloseHandle(currentToken);
            }
            else
            {
                // If we are running interactively we can just directly grab the process token
                IntPtr hProcess = GetCurrentProcess();
                IntPtr currentToken = IntPtr.Zero;

                // TOKEN_DUPLICATE and TOKEN_QUERY are the rights that DuplicateTokenEx needs on
                // the source token.
                if (!OpenProcessToken(hProcess, TOKEN_DUPLICATE | TOKEN_QUERY, ref currentToken))
                {
                    throw new Exception("Error obtaining process token = " + Marshal.GetLastWin32Error());
                }
                // The duplicate carries the same user as this process, so in the interactive case
                // the program runs as whoever runs this process, whatever session is targeted.
                if (!DuplicateTokenEx(currentToken, (UInt32)MAXIMUM_ALLOWED, IntPtr.Zero,
                                SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation,
                                TOKEN_TYPE.TokenPrimary, out sessionToken)
                ) { CloseHandle(currentToken); throw new Exception("Error duplicating process token = " + Marshal.GetLastWin32Error()); }

                CloseHandle(currentToken);
            }

            // Grab the path to the file
            binPath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            // filename is taken relative to the entry assembly's folder, so "Tool.exe" with the
            // entry assembly in C:\App becomes C:\App\Tool.exe. Under Path.Combine rules, an
            // absolute filename replaces binPath entirely.
            fullPath = Path.Combine(binPath, filename);

            // Launch the process in the client's logon session.
            si = new STARTUPINFO();
            si.cb = Marshal.SizeOf<STARTUPINFO>(si);
            // Quoting the path keeps a path that contains spaces together as the first argument.
            // Creation flags of 0 and a null environment give the child this process's environment
            // block rather than the user's own.
            Boolean result = CreateProcessAsUser(
                sessionToken,	                                    // client's access token
                fullPath,                       // file to execute
                new StringBuilder("\"" + fullPath + "\" " + args),  // command line
                IntPtr.Zero,                    // pointer to process SECURITY_ATTRIBUTES
                IntPtr.Zero,                    // pointer to thread SECURITY_ATTRIBUTES
                false,                          // handles are not inheritable
                (UInt32)0,                      // creation flags
                IntPtr.Zero,                    // pointer to new Environment block
                binPath,                        // name of current directory
                ref si,                    // pointer to STARTUPINFO structure
                out pi                          // receives information about new process
            );

            // Invalidate the handles.
            CloseHandle(sessionToken);


            if (!result) { throw new Exception("Error spawning process = " + Marshal.GetLastWin32Error()); }

            // Both handles are closed without waiting, so the program keeps running and its exit
            // code is never collected. The method returns true only on success; every failure
            // throws.
            CloseHandle(pi.hProcess);
            CloseHandle(pi.hThread);
            return true;
        }
        #endregion
    }
}
