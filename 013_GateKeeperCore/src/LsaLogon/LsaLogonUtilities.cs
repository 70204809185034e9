using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using GateKeeper.Common;

namespace GateKeeper.Core.LsaLogon
{
    /// <summary>
    /// Asks Windows (the LSA, secur32) whether a password is right, and changes it. The answer is
    /// the NTSTATUS and sub-status that the logon screen maps to its messages.
    /// </summary>
    public static class LsaLogonUtilities
    {
        private const string NEGOTIATE_PACKAGE = "Negotiate";
        private const string KERBEROS_PACKAGE = "Kerberos";
        private const string MSV1_0_PACKAGE = "MICROSOFT_AUTHENTICATION_PACKAGE_V1_0";
        /// <summary>
        /// KerbInteractiveLogon and MsV1_0InteractiveLogon share the value and the layout.
        /// </summary>
        private const int INTERACTIVE_LOGON_MESSAGE = 2;
        private const int KERB_CHANGE_PASSWORD_MESSAGE = 7;
        private const int MSV1_0_CHANGE_PASSWORD_MESSAGE = 9;
        private const int LOGON32_LOGON_INTERACTIVE = 2;

        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            [MarshalAs(UnmanagedType.LPStr)]
            public string Buffer;

            /// <summary>
            /// Length counts characters without the terminator, and MaximumLength counts it too.
            /// Both match byte counts only for the single-byte package names used here. Example:
            /// "Negotiate" gives 9 and 10.
            /// </summary>
            public LSA_STRING(string value)
            {
                Length = (ushort)value.Length;
                MaximumLength = (ushort)(value.Length + 1);
                Buffer = value;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct UNICODE_STRING
        {
            /// <summary>
            /// Lengths are in bytes, not characters, and are 16-bit. Buffer holds no terminator.
            /// </summary>
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct INTERACTIVE_LOGON
        {
            public int MessageType;
            public UNICODE_STRING LogonDomainName;
            public UNICODE_STRING UserName;
            public UNICODE_STRING Password;
        }

        /// <summary>
        /// KERB_CHANGEPASSWORD_REQUEST and MSV1_0_CHANGEPASSWORD_REQUEST have this same layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CHANGEPASSWORD_REQUEST
        {
            public int MessageType;
            public UNICODE_STRING DomainName;
            public UNICODE_STRING AccountName;
            public UNICODE_STRING OldPassword;
            public UNICODE_STRING NewPassword;
            /// <summary>
            /// Marshalled as one byte to match the native BOOLEAN field.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            public bool Impersonating;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct TOKEN_SOURCE
        {
            /// <summary>
            /// The native field is exactly 8 bytes, so "GateKeep" fills it with no terminator.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] SourceName;
            public LUID SourceIdentifier;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct QUOTA_LIMITS
        {
            public IntPtr PagedPoolLimit;
            public IntPtr NonPagedPoolLimit;
            public IntPtr MinimumWorkingSetSize;
            public IntPtr MaximumWorkingSetSize;
            public IntPtr PagefileLimit;
            public long TimeLimit;
        }

        [DllImport("secur32.dll")]
        private static extern uint LsaConnectUntrusted(out IntPtr lsaHandle);

        [DllImport("secur32.dll")]
        private static extern uint LsaLookupAuthenticationPackage(IntPtr lsaHandle, ref LSA_STRING packageName, out uint authenticationPackage);

        [DllImport("secur32.dll")]
        private static extern uint LsaLogonUser(IntPtr lsaHandle, ref LSA_STRING originName, int logonType, uint authenticationPackage,
            IntPtr authenticationInformation, uint authenticationInformationLength, IntPtr localGroups, ref TOKEN_SOURCE sourceContext,
            out IntPtr profileBuffer, out uint profileBufferLength, out LUID logonId, out IntPtr token, out QUOTA_LIMITS quotas, out int subStatus);

        [DllImport("secur32.dll")]
        private static extern uint LsaCallAuthenticationPackage(IntPtr lsaHandle, uint authenticationPackage, IntPtr protocolSubmitBuffer,
            uint submitBufferLength, out IntPtr protocolReturnBuffer, out uint returnBufferLength, out int protocolStatus);

        [DllImport("secur32.dll")]
        private static extern uint LsaFreeReturnBuffer(IntPtr buffer);

        [DllImport("secur32.dll")]
        private static extern uint LsaDeregisterLogonProcess(IntPtr lsaHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// An interactive logon through Negotiate with the credential; the logon is closed again
        /// at once. NtStatus 0 means the password is right.
        /// </summary>
        public static Task<LsaValidatorResponse> LsaValidatePasswordAsync(string username, string domain, string password)
        {
            return Task.Run(() => LsaValidatePassword(username, domain, password));
        }

        private static LsaValidatorResponse LsaValidatePassword(string username, string domain, string password)
        {
            uint status = LsaConnectUntrusted(out IntPtr lsaHandle);
            // The connect failed, so there is no handle to deregister and nothing has been
            // allocated yet.
            if (status != 0)
            {
                return new LsaValidatorResponse { NtStatus = status };
            }

            int headerSize = Marshal.SizeOf(typeof(INTERACTIVE_LOGON));
            // The block is the header followed by the three strings back to back. It is sized with
            // the same ByteCount that Place copies, so the strings fill it exactly. Example:
            // "CORP", "ann" and "pw12" take 8 + 6 + 8 = 22 bytes after the header.
            int size = headerSize + ByteCount(domain) + ByteCount(username) + ByteCount(password);
            IntPtr block = Marshal.AllocHGlobal(size);
            try
            {
                var package = new LSA_STRING(NEGOTIATE_PACKAGE);
                status = LsaLookupAuthenticationPackage(lsaHandle, ref package, out uint packageId);
                if (status != 0)
                {
                    return new LsaValidatorResponse { NtStatus = status };
                }

                // The strings start after the header so that writing the header later cannot
                // overwrite them.
                int offset = headerSize;
                var logon = new INTERACTIVE_LOGON
                {
                    MessageType = INTERACTIVE_LOGON_MESSAGE,
                    LogonDomainName = Place(block, ref offset, domain),
                    UserName = Place(block, ref offset, username),
                    Password = Place(block, ref offset, password)
                };
                // The header is written last, once Place has filled in each buffer pointer.
                // fDeleteOld is false because the block is fresh memory.
                Marshal.StructureToPtr(logon, block, false);

                var origin = new LSA_STRING("GateKeeper");
                var source = new TOKEN_SOURCE { SourceName = Encoding.ASCII.GetBytes("GateKeep") };
                // Every string pointer points inside the block, and the block is passed whole with
                // its full size.
                status = LsaLogonUser(lsaHandle, ref origin, LOGON32_LOGON_INTERACTIVE, packageId, block, (uint)size, IntPtr.Zero, ref source,
                    out IntPtr profile, out uint profileLength, out LUID logonId, out IntPtr token, out QUOTA_LIMITS quotas, out int subStatus);

                // The token and profile are only returned on success. Both are released at once
                // because only the status is needed.
                if (status == 0)
                {
                    CloseHandle(token);
                    LsaFreeReturnBuffer(profile);
                }

                // Only the domain, the user and the codes are logged, never the password.
                LogHelper.Info($"LsaValidatePassword::{domain}\\{username}::NtStatus=0x{status:X8}, SubStatus=0x{subStatus:X8}");
                // The cast keeps the bit pattern, so the value matches the hex that was logged.
                return new LsaValidatorResponse { NtStatus = status, SubStatus = (uint)subStatus };
            }
            finally
            {
                // Runs on every return after connecting, including a failed package lookup.
                Marshal.FreeHGlobal(block);
                LsaDeregisterLogonProcess(lsaHandle);
            }
        }

        /// <summary>
        /// Changes the password through Kerberos for a domain account, or MSV1_0 for an account of
        /// this machine. NtStatus is the outcome of the change (0 when done).
        /// </summary>
        public static LsaValidatorResponse LsaChangePassword(string username, string domain, string password, string newPassword)
        {
            uint status = LsaConnectUntrusted(out IntPtr lsaHandle);
            if (status != 0)
            {
                return new LsaValidatorResponse { NtStatus = status };
            }

            // An empty domain, "." or this machine's name in any case means a local account, which
            // goes to MSV1_0. Any other domain goes to Kerberos.
            bool local = string.IsNullOrEmpty(domain) || domain == "." || string.Equals(domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            int headerSize = Marshal.SizeOf(typeof(CHANGEPASSWORD_REQUEST));
            int size = headerSize + ByteCount(domain) + ByteCount(username) + ByteCount(password) + ByteCount(newPassword);
            IntPtr block = Marshal.AllocHGlobal(size);
            try
            {
                var package = new LSA_STRING(local ? MSV1_0_PACKAGE : KERBEROS_PACKAGE);
                status = LsaLookupAuthenticationPackage(lsaHandle, ref package, out uint packageId);
                if (status != 0)
                {
                    return new LsaValidatorResponse { NtStatus = status };
                }

                int offset = headerSize;
                var request = new CHANGEPASSWORD_REQUEST
                {
                    MessageType = local ? MSV1_0_CHANGE_PASSWORD_MESSAGE : KERB_CHANGE_PASSWORD_MESSAGE,
                    DomainName = Place(block, ref offset, domain),
                    AccountName = Place(block, ref offset, username),
                    OldPassword = Place(block, ref offset, password),
                    NewPassword = Place(block, ref offset, newPassword),
                    Impersonating = false
                };
                Marshal.StructureToPtr(request, block, false);

                // status tells whether the call reached the package; protocolStatus is the
                // package's own answer to the change.
                status = LsaCallAuthenticationPackage(lsaHandle, packageId, block, (uint)size, out IntPtr returnBuffer, out uint returnLength, out int protocolStatus);
                // A return buffer is freed only when one came back.
                if (returnBuffer != IntPtr.Zero)
                {
                    LsaFreeReturnBuffer(returnBuffer);
                }

                // The call's failure takes precedence. Example: status 0 with a nonzero
                // protocolStatus reports protocolStatus.
                uint result = status != 0 ? status : (uint)protocolStatus;
                LogHelper.Info($"LsaChangePassword::{domain}\\{username}::NtStatus=0x{result:X8}");
                return new LsaValidatorResponse { NtStatus = result };
            }
            finally
            {
                Marshal.FreeHGlobal(block);
                LsaDeregisterLogonProcess(lsaHandle);
            }
        }

        /// <summary>
        /// Null counts as empty, as in Place, so the computed size and the copied bytes stay equal.
        /// </summary>
        private static int ByteCount(string value) => Encoding.Unicode.GetByteCount(value ?? "");

        /// <summary>
        /// Copies the string into the block at offset and returns a UNICODE_STRING pointing at it.
        /// </summary>
        private static UNICODE_STRING Place(IntPtr block, ref int offset, string value)
        {
            // UTF-16 with no terminator, so Length equals MaximumLength. Example: "ann" gives 6
            // and 6.
            byte[] bytes = Encoding.Unicode.GetBytes(value ?? "");
            IntPtr at = IntPtr.Add(block, offset);
            Marshal.Copy(bytes, 0, at, bytes.Length);
            // Moves the offset on so the next string follows directly after this one.
            offset += bytes.Length;
            return new UNICODE_STRING { Length = (ushort)bytes.Length, MaximumLength = (ushort)bytes.Length, Buffer = at };
        }
    }
}
