/*
 * Works out how the Windows machine is joined (on-premises AD domain, Entra ID, or neither)
 * through Netapi32 calls, and caches the result in two static fields. The first read of
 * LogonAuthority or JoinedDomain runs the query once under a lock, and Refresh runs it again on
 * demand. GetEnrollmentDomain and IsDomainMatching build on the cached values, with
 * IsDomainMatching comparing names only after NormalizeDomain cuts both to their first label.
 * NormalizeUsername and GetCurrentUserAccountDomain are standalone string helpers.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace GateKeeper.Common
{
    public static class MachineDomainUtilities
    {
        /// <summary>
        /// Guards one-time initialization and the paired write of both cached fields; Monitor locks
        /// are reentrant, so QueryAuthoritativeState can take it again while EnsureInitialized
        /// holds it.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Volatile so the unlocked fast-path check in EnsureInitialized sees a true written by
        /// another thread.
        /// </summary>
        private static volatile bool _initialized;
        private static LogonAuthority _logonAuthority;
        private static string _joinedDomain;

        /// <summary>
        /// Mirrors the join status codes of NetGetJoinInformation; only NetSetupDomainName leads to
        /// an on-premises result.
        /// </summary>
        private enum NetJoinStatus
        {
            NetSetupUnknownStatus = 0,
            NetSetupUnjoined = 1,
            NetSetupWorkgroupName = 2,
            NetSetupDomainName = 3
        }

        /// <summary>
        /// A null server name queries the local computer; the returned name buffer must be released
        /// with NetApiBufferFree.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetGetJoinInformation(
            string? lpServer,
            out IntPtr lpNameBuffer,
            out NetJoinStatus BufferType);

        [DllImport("Netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr Buffer);

        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetGetAadJoinInformation(
            string? pcszTenantId,
            out IntPtr ppJoinInfo);

        [DllImport("Netapi32.dll")]
        private static extern void NetFreeAadJoinInformation(IntPtr pJoinInfo);

        public static LogonAuthority LogonAuthority
        {
            get
            {
                EnsureInitialized();
                return _logonAuthority;
            }
        }

        /// <summary>
        /// Null unless the authority is OnPremDomain, because QueryAuthoritativeState clears it in
        /// every other case.
        /// </summary>
        public static string? JoinedDomain
        {
            get
            {
                EnsureInitialized();
                return _joinedDomain;
            }
        }

        /// <summary>
        /// Forces OS domain state to be re-read.
        /// </summary>
        public static void Refresh()
        {
            // Does not touch _initialized, so if it runs before any property read, that first read
            // queries the OS again.
            QueryAuthoritativeState();
        }

        /// <summary>
        /// Trims, drops one trailing dot, then keeps the text before the first dot: "
        /// corp.example.com. " becomes "corp". Case is kept, null or whitespace gives an empty
        /// string, and ".corp" stays as is because the index must exceed zero.
        /// </summary>
        public static string NormalizeDomain(string? domain)
        {
            if (string.IsNullOrWhiteSpace(domain))
            {
                return string.Empty;
            }

            domain = domain.Trim();

            // Handle FQDN by taking the first label
            // connect.test -> connect
            // connect -> connect
            if (domain.EndsWith(".", StringComparison.Ordinal))
            {
                domain = domain.Substring(0, domain.Length - 1);
            }

            int dotIndex = domain.IndexOf('.');
            if (dotIndex > 0)
            {
                domain = domain.Substring(0, dotIndex);
            }

            return domain;
        }

        public static string NormalizeUsername(string? username)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                return string.Empty;
            }

            username = username.Trim();

            // Handle UPN (username@Domain)
            // If contains '@', take the part before it.
            int atIndex = username.IndexOf('@');
            if (atIndex > 0)
            {
                username = username.Substring(0, atIndex);
            }

            return username;
        }

        public static string? GetCurrentUserAccountDomain()
        {
            try
            {
                using (WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent())
                {
                    if (currentIdentity == null || currentIdentity.Name == null)
                    {
                        return null;
                    }

                    string identityName = currentIdentity.Name;
                    int slashIndex = identityName.IndexOf('\\');
                    return slashIndex > 0 ? identityName.Substring(0, slashIndex) : null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The actual domain under which the OS performed the login:
        ///  - OnPremDomain: the joined AD domain
        ///  - LocalMachine: the current env computer name
        ///  - AzureAD:      "AzureAD" (constant label for Entra-joined machines)
        /// Returns an empty string for any other authority.
        /// </summary>
        public static string GetEnrollmentDomain()
        {
            switch (LogonAuthority)
            {
                case LogonAuthority.OnPremDomain:
                    // The joined domain is the OS-authoritative realm.
                    return JoinedDomain;

                case LogonAuthority.LocalMachine:
                    // Local user -- current computer name is what the OS uses.
                    return Environment.MachineName;

                case LogonAuthority.AzureAD:
                    // Entra ID joined -- no DNS-shaped domain exists.
                    return "AzureAD";

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// True only on an on-premises join whose names match after normalization, ignoring case:
        /// "CORP" against "corp.example.com" compares "CORP" with "corp" and matches; Entra ID or
        /// local machines give false.
        /// </summary>
        public static bool IsDomainMatching(string? credentialDomain)
        {
            if (string.IsNullOrWhiteSpace(credentialDomain))
            {
                return false;
            }

            string? joinedDomain = JoinedDomain;
            if (joinedDomain == null)
            {
                return false;
            }

            if (LogonAuthority != LogonAuthority.OnPremDomain)
            {
                return false;
            }

            string normalizedCredentialDomain = NormalizeDomain(credentialDomain);
            string normalizedJoinedDomain = NormalizeDomain(joinedDomain);

            if (!string.Equals(normalizedCredentialDomain, normalizedJoinedDomain, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Double-checked locking: the flag is set only after the query finishes, so a thread that
        /// sees it true finds the fields already written.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (_initialized)
            {
                return;
            }

            lock (_lock)
            {
                if (_initialized)
                {
                    return;
                }

                QueryAuthoritativeState();
                _initialized = true;
            }
        }

        private static void QueryAuthoritativeState()
        {
            // Starts as a local-machine result; only a successful join query below changes it.
            LogonAuthority authority = LogonAuthority.LocalMachine;
            string? joined = null;

            // 1. Netapi32.NetGetJoinInformation -- AD/domain join state.
            NetJoinStatus status = NetJoinStatus.NetSetupUnjoined;
            IntPtr joinBuffer = IntPtr.Zero;
            try
            {
                int rc = NetGetJoinInformation(null, out joinBuffer, out status);
                // A zero return code means success; a workgroup status leaves the machine treated
                // as local.
                if (rc == 0 && status == NetJoinStatus.NetSetupDomainName)
                {
                    joined = Marshal.PtrToStringUni(joinBuffer);
                    authority = LogonAuthority.OnPremDomain;
                }
            }
            catch
            {
                // If the native call throws, for example when the DLL cannot be loaded, the
                // machine is treated as not domain-joined.
                status = NetJoinStatus.NetSetupUnjoined;
                joined = null;
            }
            finally
            {
                // Freed whenever a buffer came back, including the workgroup case.
                if (joinBuffer != IntPtr.Zero)
                {
                    NetApiBufferFree(joinBuffer);
                }
            }

            // 2. Netapi32.NetGetAadJoinInformation -- Entra ID join state.
            //    Only checked when the AD-domain call did NOT indicate a domain.
            if (authority != LogonAuthority.OnPremDomain)
            {
                IntPtr aadBuffer = IntPtr.Zero;
                try
                {
                    int rc = NetGetAadJoinInformation(null, out aadBuffer);
                    // Any non-null join-info buffer counts as Entra ID joined; its contents are
                    // not read.
                    if (rc == 0 && aadBuffer != IntPtr.Zero)
                    {
                        authority = LogonAuthority.AzureAD;
                    }
                }
                catch
                {
                    // Fall through to LocalMachine.
                }
                finally
                {
                    if (aadBuffer != IntPtr.Zero)
                    {
                        NetFreeAadJoinInformation(aadBuffer);
                    }
                }
            }

            // 3. Only an on-premises domain join reports a joined domain.
            if (authority != LogonAuthority.OnPremDomain)
            {
                joined = null;
            }

            lock (_lock)
            {
                _logonAuthority = authority;
                _joinedDomain = joined;
            }
        }
    }
}
