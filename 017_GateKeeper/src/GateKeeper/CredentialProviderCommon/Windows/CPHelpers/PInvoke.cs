using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using CredProvider.NET.Interop2;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;

namespace GateKeeper.CredentialProviderCommon.Windows.CPHelpers
{
    /// <summary>
    /// Wraps the Win32 and LSA imports and the per-architecture Kerberos helper DLL, which is
    /// loaded by path at run time rather than bound with DllImport.
    /// </summary>
    public static class PInvoke
    {
        /// <summary>
        /// CharSet.Ansi matters here: GetProcAddress has only an ANSI form, so export names must be
        /// marshalled as single-byte strings.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// CopyMemory is a macro, not a kernel32 export; the call binds to RtlMoveMemory, which
        /// kernel32 exports.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static extern void CopyMemory(IntPtr dest, IntPtr src, uint count);

        [DllImport("secur32.dll", EntryPoint = "LsaConnectUntrusted")]
        public static extern UInt32 LsaConnectUntrusted(out IntPtr lsaHandle);

        [DllImport("secur32.dll", EntryPoint = "LsaLookupAuthenticationPackage")]
        public static extern UInt32 LsaLookupAuthenticationPackage([In] IntPtr lsaHandle, [In] ref LSA_STRING packageName, out UInt32 authenticationPackage);

        [DllImport("secur32.dll", EntryPoint = "LsaDeregisterLogonProcess")]
        public static extern UInt32 LsaDeregisterLogonProcess([In] IntPtr lsaHandle);

        [DllImport("kernel32.dll", EntryPoint = "ProcessIdToSessionId", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ProcessIdToSessionId(int dwProcessId, out uint pSessionId);

        [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CredPackAuthenticationBuffer(int dwFlags, string pszUserName,
        string pszPassword, IntPtr pPackedCredentials, ref int pcbPackedCredentials);

        [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CredPackAuthenticationBufferW(int dwFlags, string pszUserName,
        IntPtr pszPassword, IntPtr pPackedCredentials, ref int pcbPackedCredentials);

        [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CredUnPackAuthenticationBufferW(
            int dwFlags,
            IntPtr pAuthBuffer,
            uint cbAuthBuffer,
            StringBuilder pszUserName,
            ref int pcchMaxUserName,
            StringBuilder pszDomainName,
            ref int pcchMaxDomainName,
            StringBuilder pszPassword,
            ref int pcchMaxPassword);

        /// <summary>
        /// Length and MaximumLength count bytes, not characters, and the buffer is owned by the
        /// struct until Dispose frees it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct UNICODE_STRING : IDisposable
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr buffer;

            public UNICODE_STRING(string s)
            {
                // Two bytes per UTF-16 unit, so "abc" gives Length 6; strings past 32767
                // characters overflow the ushort cast.
                Length = (ushort)(s.Length * 2);
                MaximumLength = Length;
                buffer = Marshal.StringToHGlobalUni(s);
            }

            public void Dispose()
            {
                // Dispose is safe to repeat on the same copy, but because this is a struct, a copy
                // made before Dispose still holds the freed pointer.
                Marshal.FreeHGlobal(buffer);
                buffer = IntPtr.Zero;
            }

            public override string ToString()
            {
                // Reads up to the terminator that StringToHGlobalUni appended, not up to Length.
                return Marshal.PtrToStringUni(buffer);
            }
        }

        /// <summary>
        /// Owns an ANSI copy of the string for LsaLookupAuthenticationPackage and frees it
        /// deterministically or on finalization.
        /// </summary>
        public class LsaStringWrapper : IDisposable
        {
            public LSA_STRING _string;

            public LsaStringWrapper(string value)
            {
                _string = new LSA_STRING();
                // Length counts UTF-16 characters, which equals the ANSI byte count only for
                // single-byte characters; MaximumLength leaves no room for the terminator.
                _string.Length = (UInt16)value.Length;
                _string.MaximumLength = (UInt16)value.Length;
                _string.Buffer = Marshal.StringToHGlobalAnsi(value);
            }

            ~LsaStringWrapper()
            {
                Dispose(false);
            }

            private void Dispose(bool disposing)
            {
                // The buffer is cleared after freeing, so Dispose followed by the finalizer frees
                // only once.
                if (_string.Buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(_string.Buffer);
                    _string.Buffer = IntPtr.Zero;
                }

                // Finalization is suppressed only on the explicit path, so the finalizer is the
                // fallback when Dispose is never called.
                if (disposing) GC.SuppressFinalize(this);
            }

            public void Dispose()
            {
                Dispose(true);
            }
        }
        /// <summary>
        /// Field order and sequential layout must match the native request, because the struct is
        /// passed as raw memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct KERB_CHANGEPASSWORD_REQUEST
        {
            public KERB_PROTOCOL_MESSAGE_TYPE MessageType;
            public UNICODE_STRING DomainName;
            public UNICODE_STRING AccountName;
            public UNICODE_STRING OldPassword;
            public UNICODE_STRING NewPassword;
            public Byte Impersonating;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct LSA_STRING
        {
            public UInt16 Length;
            public UInt16 MaximumLength;
            public IntPtr Buffer;
        }

        // ---------- Dynamic per-arch loading of the Kerb helper ----------
        // The Kerb helper DLLs are loaded lazily via LoadLibrary + GetProcAddress + delegates,
        // picking the DLL that matches the requested architecture.
        // Base dir = directory of this assembly, falling back to the default install path.

        private static string DefaultInstallPath = "C:\\Program Files (x86)\\Example Vendor\\GateKeeper Client\\CredentialProvider";

        /// <summary>
        /// Prefers the directory of this assembly so helper DLLs are found beside it, and falls
        /// back to the fixed install path if the location is empty or cannot be read.
        /// </summary>
        private static string ResolveInstallPath()
        {
            try
            {
                var assemblyLocation = System.IO.Path.GetDirectoryName(typeof(PInvoke).Assembly.Location);
                if (!string.IsNullOrEmpty(assemblyLocation))
                {
                    return assemblyLocation;
                }
            }
            catch (Exception ex)
            {
                CPLogHelper.Info($"ResolveInstallPath EXCEPTION: {ex}");
            }
            return DefaultInstallPath;
        }

        private sealed class KerbDllInfo
        {
            public string Path;
            public string TestFn;
            public string ProtectPasswordFn;
            public string KerbLogonFn;
            public string UnpackKerbLogonFn;
        }

        /// <summary>
        /// Thread-safe lazy creation resolves the paths once, on first use, so the install path is
        /// not probed when the type is loaded.
        /// </summary>
        private static readonly Lazy<Dictionary<Architecture, KerbDllInfo>> _kerbDll = new Lazy<Dictionary<Architecture, KerbDllInfo>>(CreateKerbDll, true);

        private static Dictionary<Architecture, KerbDllInfo> KerbDll => _kerbDll.Value;

        /// <summary>
        /// Maps each processor type to its helper file and the export names, which carry an
        /// architecture suffix and must match the exports in that DLL.
        /// </summary>
        private static Dictionary<Architecture, KerbDllInfo> CreateKerbDll()
        {
            var map = new Dictionary<Architecture, KerbDllInfo>();
            var basePath = ResolveInstallPath();
            map[Architecture.X86] = new KerbDllInfo
            {
                Path = Path.Combine(basePath, "GateKeeper.KerbLoginHelper.Windows-x86.dll"),
                TestFn = "Test32",
                ProtectPasswordFn = "ProtectIfNecessaryAndCopyPassword32",
                KerbLogonFn = "KerbInteractiveUnlockLogonInitAndPack32",
                UnpackKerbLogonFn = "UnpackKerbInteractiveUnlockLogon32"
            };
            map[Architecture.X64] = new KerbDllInfo
            {
                Path = Path.Combine(basePath, "GateKeeper.KerbLoginHelper.Windows-x64.dll"),
                TestFn = "Test64",
                ProtectPasswordFn = "ProtectIfNecessaryAndCopyPassword64",
                KerbLogonFn = "KerbInteractiveUnlockLogonInitAndPack64",
                UnpackKerbLogonFn = "UnpackKerbInteractiveUnlockLogon64"
            };
            map[Architecture.Arm] = new KerbDllInfo
            {
                Path = Path.Combine(basePath, "GateKeeper.KerbLoginHelper.Windows-ARM32.dll"),
                TestFn = "TestARM",
                ProtectPasswordFn = "ProtectIfNecessaryAndCopyPasswordARM",
                KerbLogonFn = "KerbInteractiveUnlockLogonInitAndPackARM",
                UnpackKerbLogonFn = "UnpackKerbInteractiveUnlockLogonARM"
            };
            map[Architecture.Arm64] = new KerbDllInfo
            {
                Path = Path.Combine(basePath, "GateKeeper.KerbLoginHelper.Windows-ARM64.dll"),
                TestFn = "TestARM64",
                ProtectPasswordFn = "ProtectIfNecessaryAndCopyPasswordARM64",
                KerbLogonFn = "KerbInteractiveUnlockLogonInitAndPackARM64",
                UnpackKerbLogonFn = "UnpackKerbInteractiveUnlockLogonARM64"
            };
            // The log records only whether each file exists, so a missing helper shows up before
            // any call fails.
            CPLogHelper.Info("[CP-DIAG] Kerb DLL paths resolved: " +
                $"X86: {File.Exists(map[Architecture.X86].Path)}, " +
                $"X64: {File.Exists(map[Architecture.X64].Path)}, " +
                $"ARM32: {File.Exists(map[Architecture.Arm].Path)}, " +
                $"ARM64: {File.Exists(map[Architecture.Arm64].Path)}");
            return map;
        }

        /// <summary>
        /// Handles are cached for the life of the process and FreeLibrary is never called, so each
        /// module stays loaded and the function pointers stay valid.
        /// </summary>
        private static readonly Dictionary<string, IntPtr> _moduleCache = new Dictionary<string, IntPtr>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Failed loads are not cached, so a later call retries LoadLibrary; the lock keeps two
        /// threads from loading the same path at once.
        /// </summary>
        private static IntPtr GetModule(string path)
        {
            lock (_moduleCache)
            {
                if (_moduleCache.TryGetValue(path, out var handle)) return handle;
                handle = LoadLibrary(path);
                if (handle != IntPtr.Zero) _moduleCache[path] = handle;
                return handle;
            }
        }

        // --- Test (P/Invoke to loaded kerb.dll) ---
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate Int32 TestDelegate();

        /// <summary>
        /// Returns -1 for an unknown architecture or a missing file, and 0 when loading fails, so
        /// callers can tell the two apart.
        /// </summary>
        public static Int32 Test(Architecture architecture)
        {
            if (!KerbDll.TryGetValue(architecture, out KerbDllInfo info)) return -1;
            if (!File.Exists(info.Path)) return -1;
            return Test<TestDelegate>(info.TestFn, info.Path);
        }

        private static Int32 Test<T>(string dllFunction, string dllPath) where T : Delegate
        {
            var module = GetModule(dllPath);
            if (module == IntPtr.Zero)
            {
                CPLogHelper.Error($"LoadLibrary failed: {dllPath}, err={Marshal.GetLastWin32Error()}");
                return 0;
            }
            var procAddress = GetProcAddress(module, dllFunction);
            if (procAddress == IntPtr.Zero)
            {
                CPLogHelper.Error($"LoadLibrary failed: {dllPath}, err={Marshal.GetLastWin32Error()}");
                return 0;
            }
            var func = Marshal.GetDelegateForFunctionPointer<T>(procAddress);
            // The delegate type is checked before the cast because the generic parameter only
            // guarantees some Delegate type.
            if (typeof(T) == typeof(TestDelegate))
            {
                return (func as TestDelegate)();
            }
            CPLogHelper.Error($"LoadLibrary failed: {dllPath}, err={Marshal.GetLastWin32Error()}");
            return 0;
        }

        // --- ProtectIfNecessaryAndCopyPassword (P/Invoke to loaded kerb.dll) ---
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate bool ProtectPasswordDelegate(string pwzPassword, _CREDENTIAL_PROVIDER_USAGE_SCENARIO usage, ref string ppwzProtectedPassword);

        /// <summary>
        /// Callers pass the helper's password-protection export; the result is written through the
        /// ref string by the native function.
        /// </summary>
        private static bool ProtectPassword<T>(String pwzPassword, _CREDENTIAL_PROVIDER_USAGE_SCENARIO usage, ref String ppwzProtectedPassword, string dllFunction, string dllPath) where T : Delegate
        {
            var module = GetModule(dllPath);
            if (module == IntPtr.Zero)
            {
                CPLogHelper.Error($"PInvoke.ProtectPassword::LoadLibrary::{Marshal.GetLastWin32Error()}");
                return false;
            }
            var procAddress = GetProcAddress(module, dllFunction);
            if (procAddress == IntPtr.Zero)
            {
                CPLogHelper.Error($"PInvoke.ProtectPassword::GetProcAddress::{Marshal.GetLastWin32Error()}");
                return false;
            }
            var func = Marshal.GetDelegateForFunctionPointer<T>(procAddress);
            if (typeof(T) == typeof(ProtectPasswordDelegate))
            {
                return (func as ProtectPasswordDelegate)(pwzPassword, usage, ref ppwzProtectedPassword);
            }
            CPLogHelper.Error("PInvoke.ProtectPassword::Unsupported delegate Type");
            return false;
        }

        /// <summary>
        /// Never throws: an unknown architecture, a missing file or any exception turns into false,
        /// and the error is logged.
        /// </summary>
        public static bool ProtectIfNecessaryAndCopyPassword(String pwzPassword, _CREDENTIAL_PROVIDER_USAGE_SCENARIO usage, ref String ppwzProtectedPassword, Architecture architecture)
        {
            try
            {
                if (!KerbDll.TryGetValue(architecture, out KerbDllInfo info)) return false;
                // Checking for the file first avoids a LoadLibrary call that would search other
                // directories for a path that is not present.
                if (!File.Exists(info.Path))
                {
                    CPLogHelper.Error($"Kerberos helper DLL not found: {info.Path}");
                    return false;
                }
                return ProtectPassword<ProtectPasswordDelegate>(pwzPassword, usage, ref ppwzProtectedPassword, info.ProtectPasswordFn, info.Path);
            }
            catch (Exception e)
            {
                CPLogHelper.Error($"ProtectIfNecessaryAndCopyPassword failed: {e}");
                return false;
            }
        }

        // --- KerbInteractiveUnlockLogonInitAndPack (P/Invoke to loaded kerb.dll) ---
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate Boolean KerbInteractiveUnlockDelegate(String pwzDomain, String pwzUsername, String pwzPassword, _CREDENTIAL_PROVIDER_USAGE_SCENARIO usage, ref IntPtr prgb, ref Int32 pcb);

        /// <summary>
        /// prgb and pcb receive the packed logon buffer and its size in bytes from the native
        /// export.
        /// </summary>
        private static bool KerbInteractiveUnlock<T>(String pwzDomain, String pwzUsername, String pwzPassword, _CREDENTIAL_PROVIDER_USAGE_SCENARIO usage, ref IntPtr prgb, ref Int32 pcb, string dllFunction, string dllPath) where T : Delegate
        {
            var module = GetModule(dllPath);
            if (module == IntPtr.Zero)
            {
                CPLogHelper.Error($"PInvoke.KerbInteractiveUnlock::LoadLibrary::{Marshal.GetLastWin32Error()}");
                return false;
            }
            var procAddress = GetProcAddress(module, dllFunction);
            if (procAddress == IntPtr.Zero)
            {
                CPLogHelper.Error($"PInvoke.KerbInteractiveUnlock::GetProcAddress::{Marshal.GetLastWin32Error()}");
                return false;
            }
            var func = Marshal.GetDelegateForFunctionPointer<T>(procAddress);
            if (typeof(T) == typeof(KerbInteractiveUnlockDelegate))
            {
                return (func as KerbInteractiveUnlockDelegate)(pwzDomain, pwzUsername, pwzPassword, usage, ref prgb, ref pcb);
            }
            CPLogHelper.Error("PInvoke.KerbInteractiveUnlock::Unsupported delegate type");
            return false;
        }

        public static bool KerbInteractiveUnlockLogonInitAndPack(String pwzDomain, String pwzUsername, String pwzPassword, _CREDENTIAL_PROVIDER_USAGE_SCENARIO usage, ref IntPtr prgb, ref Int32 pcb, Architecture architecture)
        {
            try
            {
                if (!KerbDll.TryGetValue(architecture, out KerbDllInfo info)) return false;
                if (!File.Exists(info.Path))
                {
                    CPLogHelper.Error($"Kerberos helper DLL not found: {info.Path}");
                    return false;
                }
                return KerbInteractiveUnlock<KerbInteractiveUnlockDelegate>(pwzDomain, pwzUsername, pwzPassword, usage, ref prgb, ref pcb, info.KerbLogonFn, info.Path);
            }
            catch (Exception e)
            {
                CPLogHelper.Error($"KerbInteractiveUnlockLogonInitAndPack failed: {e}");
                return false;
            }
        }

        // --- KerbInteractiveUnlockLogonInitAndUnpack (P/Invoke to loaded kerb.dll) ---
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate bool UnpackKerbInteractiveUnlockLogonDelegate(IntPtr pBuffer, int cbBuffer, out IntPtr ppszUserName, out IntPtr ppszDomain, out IntPtr ppszPassword);

        /// <summary>
        /// The password is not returned; its native copy is freed unread.
        /// </summary>
        private static bool UnpackKerbInteractiveUnlockLogon<T>(byte[] buffer, out string username, out string domain, string dllFunction, string dllPath) where T : Delegate
        {
            username = domain = null;
            var module = GetModule(dllPath);
            if (module == IntPtr.Zero)
            {
                CPLogHelper.Error($"PInvoke.UnpackKerbInteractiveUnlockLogon::LoadLibrary::{Marshal.GetLastWin32Error()}");
                return false;
            }
            var procAddress = GetProcAddress(module, dllFunction);
            if (procAddress == IntPtr.Zero)
            {
                CPLogHelper.Error($"PInvoke.UnpackKerbInteractiveUnlockLogon::GetProcAddress::{Marshal.GetLastWin32Error()}");
                return false;
            }
            var func = Marshal.GetDelegateForFunctionPointer<T>(procAddress);
            if (typeof(T) == typeof(UnpackKerbInteractiveUnlockLogonDelegate))
            {
                var unpack = func as UnpackKerbInteractiveUnlockLogonDelegate;
                // The array is pinned so its address stays fixed while native code reads it, and
                // the finally block always releases the pin.
                var h = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                try
                {
                    var success = unpack(h.AddrOfPinnedObject(), buffer.Length, out var pUser, out var pDomain, out var pPass);
                    // The strings are copied into managed memory before the native buffers are
                    // freed with the COM task allocator, which the export is assumed to use.
                    username = pUser != IntPtr.Zero ? Marshal.PtrToStringUni(pUser) : null;
                    domain = pDomain != IntPtr.Zero ? Marshal.PtrToStringUni(pDomain) : null;
                    if (pUser != IntPtr.Zero) Marshal.FreeCoTaskMem(pUser);
                    if (pDomain != IntPtr.Zero) Marshal.FreeCoTaskMem(pDomain);
                    if (pPass != IntPtr.Zero) Marshal.FreeCoTaskMem(pPass);
                    return success;
                }
                finally
                {
                    h.Free();
                }
            }
            CPLogHelper.Error("PInvoke.UnpackKerbInteractiveUnlockLogon::Unsupported delegate type");
            return false;
        }

        /// <summary>
        /// Unpacks a standard credential buffer through credui, and on success returns a copy of
        /// the input blob together with the normalized user and domain.
        /// </summary>
        public static bool UnpackWithCredUnpackAuthenticationBuffer(byte[] buffer, out string username, out string domain, out byte[] originalBlob)
        {
            username = domain = null;
            originalBlob = null;

            // Guard against null or invalid buffer
            if (buffer == null || buffer.Length == 0)
            {
                return false;
            }

            // Buffers shorter than 8 bytes are rejected before any native call is made.
            if (buffer.Length < 8)
            {
                return false;
            }

            // Use larger buffer sizes to handle longer usernames/domains (e.g., AzureAD emails)
            int usernameLength = 256;
            // Each length is in characters, including the terminator, and must match the capacity
            // of its StringBuilder; on input it says how much the buffer can hold.
            int domainLength = 256;
            int passwordLength = 256;
            StringBuilder sbUsername = new StringBuilder(usernameLength);
            StringBuilder sbDomain = new StringBuilder(domainLength);
            StringBuilder sbPassword = new StringBuilder(passwordLength);

            // Allocate unmanaged memory and copy buffer content
            IntPtr unmanagedBuffer = Marshal.AllocHGlobal(buffer.Length);
            if (unmanagedBuffer == IntPtr.Zero)
            {
                return false;
            }

            try
            {
                Marshal.Copy(buffer, 0, unmanagedBuffer, buffer.Length);

                bool result = CredUnPackAuthenticationBufferW(0, unmanagedBuffer,
                    (uint)buffer.Length, sbUsername, ref usernameLength, sbDomain,
                    ref domainLength, sbPassword, ref passwordLength);

                if (result)
                {
                    username = sbUsername.ToString();
                    domain = sbDomain.ToString();

                    // Store the original buffer (critical for credential submission)
                    originalBlob = new byte[buffer.Length];
                    Buffer.BlockCopy(buffer, 0, originalBlob, 0, buffer.Length);

                    // Normalize Windows domain logic
                    NormalizeWindowsCredentials(ref username, ref domain);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                username = domain = null;
                originalBlob = null;
                return false;
            }
            finally
            {
                if (unmanagedBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(unmanagedBuffer);
                }
            }
        }

        /// <summary>
        /// Same contract as the credui path, but it uses the architecture's Kerberos helper; any
        /// failure resets every out value to null.
        /// </summary>
        public static bool KerbInteractiveUnlockLogonInitAndUnpack(byte[] buffer, Architecture architecture, out string username, out string domain, out byte[] originalBlob)
        {
            username = domain = null;
            originalBlob = null;
            try
            {
                if (!KerbDll.TryGetValue(architecture, out KerbDllInfo info)) return false;

                // Check file existence early to prevent DllNotFoundException
                if (!File.Exists(info.Path))
                {
                    CPLogHelper.Error($"Kerberos helper DLL not found: {info.Path}");
                    return false;
                }

                if (UnpackKerbInteractiveUnlockLogon<UnpackKerbInteractiveUnlockLogonDelegate>(buffer, out username, out domain, info.UnpackKerbLogonFn, info.Path))
                {
                    // Preserve the original blob
                    originalBlob = new byte[buffer.Length];
                    Buffer.BlockCopy(buffer, 0, originalBlob, 0, buffer.Length);

                    NormalizeWindowsCredentials(ref username, ref domain);
                    return true;
                }
                // A failed unpack may have filled in partial strings, so they are cleared here.
                username = domain = null;
            }
            catch (Exception e)
            {
                CPLogHelper.Error($"KerbInteractiveUnlockLogonInitAndUnpack failed: {e}");
                username = domain = null;
                originalBlob = null;
            }
            return false;
        }

        private static void NormalizeWindowsCredentials(ref string username, ref string domain)
        {
            if (string.IsNullOrEmpty(domain))
            {
                // A null username here throws a NullReferenceException, which the callers' catch
                // blocks turn into false.
                int indexOfSlash = username.IndexOf('\\');
                // Requiring an index greater than 0 skips a leading backslash, so a name like
                // "\bob" is not split.
                if (indexOfSlash > 0)
                {
                    domain = username.Substring(0, indexOfSlash);
                    username = username.Substring(indexOfSlash + 1);
                }
                else if (username.StartsWith(".\\"))
                {
                    domain = ".";
                    username = username.Substring(2);
                }
                else
                {
                    if (username.Contains("@"))
                    {
                        domain = "azuread";
                    }
                    else
                    {
                        domain = ".";
                    }
                }
            }
        }

        public enum KERB_PROTOCOL_MESSAGE_TYPE
        {
            /// <summary>
            /// The value must match the message type number the Kerberos package expects in
            /// MessageType.
            /// </summary>
            KerbChangePasswordMessage = 7
        }
    }
}
