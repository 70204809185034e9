using GateKeeper.Common;
using GateKeeper.Registry;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace GateKeeper.Core.NPServer
{
    /// <summary>
    /// Decides whether a pipe client may connect. The result is fixed at first use of this class
    /// because the policy and extra hosts are read once in the static constructor.
    /// </summary>
    internal static class NamedPipeClientTrustValidator
    {
        // Trusted CP DLLs
        private static readonly HashSet<string> GateKeeperCpDllNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "GateKeeper.CredentialProviderLogon.Windows.dll",
            "GateKeeper.CredentialProviderCredUI.Windows.dll",
            "GateKeeper.CredentialProvider.Windows.dll",
        };

        // Windows native authentication host EXEs (trust via name + path only)
        private static readonly HashSet<string> WindowsAuthExecutableNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "LogonUI.exe",
            "CredentialUIBroker.exe",
            "consent.exe",
            "RuntimeBroker.exe",
            "winlogon.exe",
            "lsass.exe",
        };

        // Dynamic trusted hosts (e.g., other 3rd-party plugins)
        private static readonly HashSet<string> AdditionalTrustedAuthHostPaths =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Trust enforcement policy read from the registry.
        private static readonly bool _enforceTrust = RegistryAccess.PipeTrustPolicy();

        // Cache keyed by "pid:startTicks" so PID reuse produces a fresh lookup.
        private static readonly Dictionary<string, bool> _trustCache = new Dictionary<string, bool>();

        /// <summary>
        /// Registry changes to the policy or to the extra host list take effect only after a
        /// service restart.
        /// </summary>
        static NamedPipeClientTrustValidator()
        {
            // Reading the signing identity also records the service's own PID, which is always trusted.
            _ = ServiceSigningIdentity.PublicKeyHash;
            // Load additional trusted auth hosts from registry at startup
            ReadExtraTrustedAuthsFromRegistry();

            LogHelper.Info(
                "[PIPE-SECURITY] Trust enforcement " + (_enforceTrust ? "ENABLED" : "DISABLED"));
        }

        /// <summary>
        /// Reads extra trusted auth host paths from the registry
        /// and adds them to the trusted set.
        /// </summary>
        private static void ReadExtraTrustedAuthsFromRegistry()
        {
            try
            {
                string[] paths = RegistryAccess.ReadTrustedAuthHosts();
                // A null or empty list leaves only the built-in tiers and the same-signer tier.
                if (paths == null || paths.Length == 0)
                    return;

                foreach (string path in paths)
                {
                    // Blank entries are skipped, yet the logged count still includes them, so it
                    // can be higher than the number added.
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        AdditionalTrustedAuthHostPaths.Add(path);
                    }
                }

                LogHelper.Info($"[PIPE-SECURITY] Loaded {paths.Length} additional TrustedAuthHosts from registry.");
            }
            catch (Exception ex)
            {
                // A registry failure is only logged; validation then goes on without extra hosts.
                LogHelper.Warn($"Failed to load extra trusted auths from registry: {ex.Message}");
            }
        }

        // ── native imports ──

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr Pipe, out uint ClientProcessId);

        [DllImport("libc", SetLastError = true)]
        private static extern int getsockopt(IntPtr socket, int level, int option, int[] value, ref int length);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool QueryFullProcessImageName(
            IntPtr hProcess, int flags, StringBuilder exeName, ref int size);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

        // Verifies the embedded Authenticode signature covers the file's own contents.
        private static bool HasValidFileSignature(string path)
        {
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                pcwszFilePath = path
            };
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            try
            {
                Marshal.StructureToPtr(fileInfo, pFile, false);
                try
                {
                    var data = new WINTRUST_DATA
                    {
                        cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                        dwUIChoice = 2,          // WTD_UI_NONE
                        fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                        dwUnionChoice = 1,       // WTD_CHOICE_FILE
                        pFile = pFile
                    };
                    var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
                    return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
                }
                finally
                {
                    Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(pFile);
            }
        }

        // ── cache helpers ──

        private static string CacheKey(Process p) =>
            $"{p.Id}:{p.StartTime.Ticks}";

        /// <summary>
        /// Any error, such as a process that has exited and has no readable start time, counts as a
        /// miss so the full check runs again.
        /// </summary>
        private static bool TryGetCachedTrust(Process proc, out bool trusted)
        {
            trusted = false;
            try
            {
                lock (_trustCache)
                    return _trustCache.TryGetValue(CacheKey(proc), out trusted);
            }
            catch { return false; }
        }

        private static void CacheTrust(Process proc, bool trusted)
        {
            try
            {
                lock (_trustCache)
                {
                    // Past 1024 entries the whole cache is cleared, not trimmed, so memory stays
                    // bounded at the cost of repeating signature checks.
                    if (_trustCache.Count > 1024)
                        _trustCache.Clear();
                    _trustCache[CacheKey(proc)] = trusted;
                }
            }
            catch { }
        }

        // ── public API ──

        /// <summary>
        /// Validates that the connecting client process is trusted.
        /// Accepted callers:
        ///   1) Executables signed by the same signer as the service
        ///   2) Windows native authentication hosts (name + path)
        ///   3) Additional trusted auth hosts configured in the registry
        /// </summary>
        internal static bool IsTrusted(NamedPipeServerStream pipe)
        {
            // With enforcement off, every client is accepted with no PID or signature lookup.
            if (!_enforceTrust)
                return true;

            uint clientPid = GetClientProcessId(pipe);
            // A PID of 0 means the lookup failed, and such a client is always refused.
            if (clientPid == 0)
                return Reject(clientPid, null, "Unable to resolve client PID");

            // Service executable is always trusted
            if (clientPid == ServiceSigningIdentity.ServiceProcessId)
                return true;

            Process process = null;
            string exePath = null;

            try
            {
                // Throws if the process has already exited; the catch below turns that into a
                // rejection.
                process = Process.GetProcessById((int)clientPid);
                // The image path is read before the cache lookup, so a process whose path cannot
                // be read is rejected even if it was cached.
                exePath = GetProcessImagePath(process);

                // ── Fast path: cache hit -> skip expensive signature check ──
                if (TryGetCachedTrust(process, out bool cached))
                    return cached;

                // ── Tier 1: signed by the same signer as the service ──
                if (IsSignedBySameSignerAsService(exePath))
                {
                    CacheTrust(process, true);
                    return true;
                }

                // ── Tier 2: Windows native authentication hosts ──
                // Skip signature check here — signature verification on System32
                // binaries can stall system logon threads.
                if (IsMicrosoftAuthHost(exePath))
                {
                    // Tiers 2 and 3 are not cached; they rely on a cheap path comparison on each
                    // connect.
                    return true;
                }

                // ── Tier 3: Any other trusted 3rd-party auth host ──
                if (IsOtherTrustedAuthHost(exePath))
                {
                    return true;
                }

                // Negative results are cached as well, so a rejected process stays rejected until
                // it restarts or the cache is cleared.
                CacheTrust(process, false);
                return Reject(clientPid, exePath, "Signer mismatch");
            }
            catch
            {
                // Any exception in the steps above, including path or cache failures, ends in
                // rejection.
                return Reject(clientPid, exePath, "Process resolution failed");
            }
            finally
            {
                process?.Dispose();
            }
        }

        private static bool Reject(uint pid, string exePath, string reason)
        {
            LogHelper.Warn(
                "[PIPE-SECURITY] Rejected connection " +
                $"PID={pid}, " +
                $"Exe=\"{exePath}\", " +
                $"Reason=\"{reason}\"");
            return false;
        }

        // ── remaining helpers ──

        private static uint GetClientProcessId(NamedPipeServerStream pipe)
        {
            try
            {
                if (pipe == null)
                    return 0;

                // The PID comes from the kernel for the connected handle, not from anything the
                // client sends.
                // Mono's pipe is a Unix socket: its peer's PID comes from SO_PEERCRED.
                if (Type.GetType("Mono.Runtime") != null)
                {
                    var socket = (System.Net.Sockets.Socket)pipe.SafePipeHandle.GetType()
                        .GetProperty("NamedPipeSocket", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                        .GetValue(pipe.SafePipeHandle);
                    var ucred = new int[3];
                    int length = 12;
                    return getsockopt(socket.Handle, 1 /* SOL_SOCKET */, 17 /* SO_PEERCRED */, ucred, ref length) == 0 ? (uint)ucred[0] : 0;
                }

                return GetNamedPipeClientProcessId(
                    pipe.SafePipeHandle.DangerousGetHandle(), out var pid)
                    ? pid : 0;
            }
            catch
            {
                return 0;
            }
        }

        private static string GetProcessImagePath(Process proc)
        {
            // Paths longer than 1024 characters make the native call fail, and that leads to
            // rejection.
            if (Type.GetType("Mono.Runtime") != null)
                return proc.MainModule.FileName;

            var sb = new StringBuilder(1024);
            var size = sb.Capacity;

            // Flag 0 asks for a Win32 path such as C:\Windows\System32\x.exe, which is the form
            // the prefix checks below compare against.
            if (!QueryFullProcessImageName(proc.Handle, 0, sb, ref size))
            {
                throw new InvalidOperationException(
                    $"QueryFullProcessImageName failed (err={Marshal.GetLastWin32Error()})");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns false when the service identity is unavailable or the file is unsigned or
        /// unreadable.
        /// </summary>
        private static bool IsSignedBySameSignerAsService(string exePath)
        {
            if (!ServiceSigningIdentity.IsAvailable)
                return false;

            try
            {
                if (!HasValidFileSignature(exePath))
                    return false;

                var callerCert = X509Certificate.CreateFromSignedFile(exePath);
                var callerCert2 = new X509Certificate2(callerCert);
                // The comparison is on a hash of the signer's public key, so a renewed certificate
                // with the same key still matches.
                var pubKeyHash = CommonUtilities.ComputeHash(callerCert2.GetPublicKey());

                // Constant-time comparison, so timing does not show how many leading bytes match.
                return CommonUtilities.ConstantTimeEquals(pubKeyHash, ServiceSigningIdentity.PublicKeyHash);
            }
            catch { return false; }
        }

        /// <summary>
        /// Checks whether the exe is a known Windows authentication host by verifying:
        ///   1. Executable name is in the known-host allowlist
        ///   2. Path resolves under the Windows system directory (e.g. %SystemRoot%\System32\)
        /// </summary>
        private static bool IsMicrosoftAuthHost(string exePath)
        {
            try
            {
                if (string.IsNullOrEmpty(exePath))
                    return false;

                // 1. Check executable name against known list
                string exeName = Path.GetFileName(exePath);
                // Only the file name is checked here; the path check below makes sure the name
                // match is not enough on its own.
                if (!WindowsAuthExecutableNames.Contains(exeName))
                    return false;

                // 2. Verify path is under the Windows system directory
                string systemDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "System32");

                // Only files directly in the system folder pass; subfolders and siblings such as
                // System32x do not.
                if (!string.Equals(Path.GetDirectoryName(exePath), systemDir, StringComparison.OrdinalIgnoreCase)
                    && !exePath.Equals(Path.Combine(systemDir, exeName), StringComparison.OrdinalIgnoreCase))
                    return false;

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Warn($"[PIPE-SECURITY] Failed to verify Windows Auth host: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Checks if the connecting process is in the dynamic trusted list
        /// </summary>
        private static bool IsOtherTrustedAuthHost(string exePath)
        {
            try
            {
                // Exact full-path match with no case sensitivity; a different spelling of the same
                // file, such as a short name, will not match.
                if (string.IsNullOrEmpty(exePath))
                    return false;

                // Check if path is in extra trusted auths (set in registry)
                if (AdditionalTrustedAuthHostPaths.Contains(exePath))
                    return true;

                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Warn($"[PIPE-SECURITY] Failed to verify Other Auth host: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Accepts a process only if it has loaded a credential provider DLL of this product,
        /// matched by name and by the service's signer.
        /// </summary>
        private static bool IsCredentialProviderLoaded(Process process, string exePath)
        {
            try
            {
                if (process == null || process.HasExited)
                    return false;

                // Reading another process's modules can be denied or fail across bitness; the
                // catch blocks below report that as not loaded.
                foreach (ProcessModule module in process.Modules)
                {
                    string path = module.FileName;
                    if (string.IsNullOrEmpty(path))
                        continue;

                    string fileName = Path.GetFileName(path);

                    if (GateKeeperCpDllNames.Contains(fileName))
                    {
                        if (!IsSignedBySameSignerAsService(path))
                        {
                            LogHelper.Warn(
                                $"[PIPE-SECURITY] CP DLL name matched but signer mismatch: {path}");
                            // A DLL with a matching name but another signer is skipped, and the
                            // scan continues in case a genuine copy is also loaded.
                            continue;
                        }

                        LogHelper.Info(
                            $"[PIPE-SECURITY] CP DLL detected: {fileName} (PID={process.Id}) (ExePath={exePath})");
                        return true;
                    }
                }
            }
            catch (Win32Exception ex)
            {
                LogHelper.Warn(
                    $"[PIPE-SECURITY] Module enumeration blocked for PID={process.Id} ExePath={exePath}: {ex.Message}");
            }
            catch (Exception ex)
            {
                LogHelper.Warn(
                    $"[PIPE-SECURITY] Failed to enumerate modules for PID={process.Id} ExePath={exePath}: {ex.Message}");
            }

            LogHelper.Warn(
                $"[PIPE-SECURITY] No CP DLL loaded in PID={process.Id} ExePath={exePath}");
            return false;
        }
    }
}
