/*
 * Declares the native entry points (kernel32, credui, secur32) and the marshalled string and
 * Kerberos request structs, and calls exports of a helper DLL chosen by processor architecture.
 * Each public helper looks up the DLL path and export name in the KerbDll table. A generic worker
 * then loads the library, resolves the export, wraps it in a delegate of the matching signature,
 * invokes it and frees the library in a finally block. The library is loaded and unloaded on every
 * call, and no handle is kept between calls. A failed load or lookup is logged and thrown as a
 * Win32Exception built from the last Win32 error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using CredProvider.NET.Interop2;
using GateKeeper.CredentialProvider.Windows.Properties;
using Serilog;
using static CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_USAGE_SCENARIO;

namespace GateKeeper.CredentialProvider.Windows
{
    public static class PInvoke
    {
        /// <summary>
        /// Sequential layout places the fields in native order: two byte counts, then the buffer
        /// pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LSA_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        /// <summary>
        /// Counted UTF-16 string. It has no StructLayout attribute, but C# structs default to
        /// sequential layout, so it still embeds in field order inside KERB_CHANGEPASSWORD_REQUEST.
        /// </summary>
        public struct UNICODE_STRING : IDisposable
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr buffer;

            public UNICODE_STRING(string s)
            {
                // Length is in bytes and excludes the terminator that StringToHGlobalUni appends,
                // so "abc" gives 6. The ushort cast keeps only the low 16 bits, so a string over
                // 32767 characters wraps. A null s throws here.
                this.Length = (ushort)(s.Length * 2);
                this.MaximumLength = this.Length;
                this.buffer = Marshal.StringToHGlobalUni(s);
            }

            /// <summary>
            /// Clearing the pointer changes only this value; other copies of the struct still hold
            /// the old address.
            /// </summary>
            public void Dispose()
            {
                Marshal.FreeHGlobal(this.buffer);
                this.buffer = IntPtr.Zero;
            }

            public override string ToString()
            {
                // Reads up to the terminator and ignores Length.
                return Marshal.PtrToStringUni(this.buffer);
            }
        }

        public enum KERB_PROTOCOL_MESSAGE_TYPE
        {
            KerbChangePasswordMessage = 7
        }

        /// <summary>
        /// Bound to RtlMoveMemory, which copies count bytes and allows the source and destination
        /// ranges to overlap.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static extern void CopyMemory(IntPtr dest, IntPtr src, uint count);

        /// <summary>
        /// The export name is marshalled as ANSI because GetProcAddress takes only an ANSI name.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CredPackAuthenticationBuffer(int dwFlags, string pszUserName, string pszPassword, IntPtr pPackedCredentials, ref int pcbPackedCredentials);

        /// <summary>
        /// The LSA calls return their NTSTATUS directly instead of setting the last error, so
        /// SetLastError is false.
        /// </summary>
        [DllImport("secur32.dll", SetLastError = false)]
        public static extern uint LsaConnectUntrusted(out IntPtr lsaHandle);

        [DllImport("secur32.dll", SetLastError = false)]
        public static extern uint LsaLookupAuthenticationPackage([In] IntPtr lsaHandle, [In] ref LSA_STRING packageName, out uint authenticationPackage);

        [DllImport("secur32.dll", SetLastError = false)]
        public static extern uint LsaDeregisterLogonProcess([In] IntPtr lsaHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ProcessIdToSessionId(int dwProcessId, out uint pSessionId);

        private static string GateKeeperInstallPath
        {
            get
            {
                // A null setting falls back to DefaultFolderPath. KerbDll reads this once during
                // type initialization, so later changes to the setting do not alter the cached
                // paths.
                return Settings.Default.GATEKEEPER_PATH != null ? Settings.Default.GATEKEEPER_PATH : DefaultFolderPath;
            }
        }

        /// <summary>
        /// Must stay above KerbDll. Static initializers run in textual order; if this came later it
        /// would still be null when KerbDll is built, and Path.Combine would throw whenever the
        /// setting is null.
        /// </summary>
        private static readonly string DefaultFolderPath = @"C:\Program Files (x86)\Northwind Systems\GateKeeper Client";

        /// <summary>
        /// Maps each architecture to (DLL path, test export, protect-password export, pack export),
        /// read as Item1 to Item4. An architecture with no entry makes the indexer throw
        /// KeyNotFoundException.
        /// </summary>
        private static Dictionary<Architecture, (string, string, string, string)> KerbDll = new Dictionary<Architecture, (string, string, string, string)> {
            { Architecture.X86, (Path.Combine(GateKeeperInstallPath, "GateKeeper.KerbLoginHelper.Windows-x86.dll"), "Test32", "ProtectIfNecessaryAndCopyPassword32", "KerbInteractiveUnlockLogonInitAndPack32") },
            { Architecture.X64, (Path.Combine(GateKeeperInstallPath, "GateKeeper.KerbLoginHelper.Windows-x64.dll"), "Test64", "ProtectIfNecessaryAndCopyPassword64", "KerbInteractiveUnlockLogonInitAndPack64") },
            { Architecture.Arm, (Path.Combine(GateKeeperInstallPath, "GateKeeper.KerbLoginHelper.Windows-ARM.dll"), "TestARM", "ProtectIfNecessaryAndCopyPasswordARM", "KerbInteractiveUnlockLogonInitAndPackARM") },
            { Architecture.Arm64, (Path.Combine(GateKeeperInstallPath, "GateKeeper.KerbLoginHelper.Windows-ARM64.dll"), "TestARM64", "ProtectIfNecessaryAndCopyPasswordARM64", "KerbInteractiveUnlockLogonInitAndPackARM64") }
		};

        /// <summary>
        /// Cdecl with Unicode string marshalling. The signature has to match the native export
        /// exactly for the arguments and the ref result to arrive intact.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate bool ProtectPasswordDelegate(string pwzPassword, _CREDENTIAL_PROVIDER_USAGE_SCENARIO usage, ref string ppwzProtectedPassword);

        public static bool ProtectIfNecessaryAndCopyPassword(string pwzPassword, _CREDENTIAL_PROVIDER_USAGE_SCENARIO usage, ref string ppwzProtectedPassword, Architecture architecture)
        {
            Log.Information($"PInvoke.ProtectIfNecessaryAndCopyPassword::Provider.Architecture: {architecture}");

            // Item3 is the protect-password export and Item1 is the DLL path for this
            // architecture.
            return ProtectPassword<ProtectPasswordDelegate>(pwzPassword, usage, ref ppwzProtectedPassword, KerbDll[architecture].Item3, KerbDll[architecture].Item1);
        }

        /// <summary>
        /// Generic over the delegate type, but only ProtectPasswordDelegate is invoked. Any other T
        /// throws ArgumentException after the library has been loaded, and the finally block still
        /// frees it.
        /// </summary>
        private static bool ProtectPassword<T>(string pwzPassword, _CREDENTIAL_PROVIDER_USAGE_SCENARIO usage, ref string ppwzProtectedPassword, string dllFunction, string dllPath) where T : Delegate
        {
            var lib = LoadLibrary(dllPath);

            if (lib == IntPtr.Zero) {
                Log.Error($"PInvoke.ProtectPassword::LoadLibrary::{Marshal.GetLastWin32Error()}");
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                var func = GetProcAddress(lib, dllFunction);

                if (func == IntPtr.Zero)
                {
                    Log.Error($"PInvoke.ProtectPassword::GetProcAddress::{Marshal.GetLastWin32Error()}");
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // The delegate points into the loaded module, so it is invoked here, before
                // FreeLibrary runs in finally.
                var del = Marshal.GetDelegateForFunctionPointer<T>(func);

                if (typeof(T) == typeof(ProtectPasswordDelegate))
                    return (del as ProtectPasswordDelegate).Invoke(pwzPassword, usage, ref ppwzProtectedPassword);

                Log.Error($"PInvoke.ProtectPassword::Unsupported delegate Type");
                throw new ArgumentException("Unsupported delegate type");
            }
            finally
            {
                // Runs after both a return and a throw, so each successful load is matched by one
                // free.
                FreeLibrary(lib);
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate bool KerbInteractiveUnlockDelegate(string pwzDomain, string pwzUsername, string pwzPassword, _CREDENTIAL_PROVIDER_USAGE_SCENARIO usage, ref IntPtr prgb, ref int pcb);

        /// <summary>
        /// Passes domain, user name and password to the pack export for this architecture. prgb and
        /// pcb are passed by reference so the export can write back a pointer and a count.
        /// </summary>
        public static bool KerbInteractiveUnlockLogonInitAndPack(string pwzDomain, string pwzUsername, string pwzPassword, _CREDENTIAL_PROVIDER_USAGE_SCENARIO usage, ref IntPtr prgb, ref int pcb, Architecture architecture)
        {
            Log.Information($"PInvoke.KerbInteractiveUnlockLogonInitAndPack::Provider.Architecture: {architecture}");

            return KerbInteractiveUnlock<KerbInteractiveUnlockDelegate>(pwzDomain, pwzUsername, pwzPassword, usage, ref prgb, ref pcb, KerbDll[architecture].Item4, KerbDll[architecture].Item1);
        }
        
        /// <summary>
        /// Follows the same load, resolve, invoke and free sequence as ProtectPassword; only
        /// KerbInteractiveUnlockDelegate is accepted as T.
        /// </summary>
        private static bool KerbInteractiveUnlock<T>(string pwzDomain, string pwzUsername, string pwzPassword, _CREDENTIAL_PROVIDER_USAGE_SCENARIO usage, ref IntPtr prgb, ref int pcb, string dllFunction, string dllPath) where T : Delegate
        {
            var lib = LoadLibrary(dllPath);

            if (lib == IntPtr.Zero)
            {
                Log.Error($"PInvoke.KerbInteractiveUnlock::LoadLibrary::{Marshal.GetLastWin32Error()}");
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                var func = GetProcAddress(lib, dllFunction);

                if (func == IntPtr.Zero)
                {
                    Log.Error($"PInvoke.KerbInteractiveUnlock::GetProcAddress::{Marshal.GetLastWin32Error()}");
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                var del = Marshal.GetDelegateForFunctionPointer<T>(func);

                if (typeof(T) == typeof(KerbInteractiveUnlockDelegate))
                    return (del as KerbInteractiveUnlockDelegate).Invoke(pwzDomain, pwzUsername, pwzPassword, usage, ref prgb, ref pcb);

                Log.Error($"PInvoke.KerbInteractiveUnlock::Unsupported delegate type");
                throw new ArgumentException("Unsupported delegate type");
            }
            finally
            {
                FreeLibrary(lib);
            }
        }

        /// <summary>
        /// Owns an ANSI copy of a string in unmanaged memory and exposes it as an LSA_STRING for
        /// calls such as LsaLookupAuthenticationPackage.
        /// </summary>
        public class LsaStringWrapper : IDisposable
        {
            public LSA_STRING _string;

            public LsaStringWrapper(string value)
            {
                this._string = new LSA_STRING();
                // Counts characters, which equal bytes only for single-byte ANSI text. The
                // terminator is not counted, so "abcd" gives 4.
                this._string.Length = (ushort)value.Length;
                this._string.MaximumLength = (ushort)value.Length;
                this._string.Buffer = Marshal.StringToHGlobalAnsi(value);
            }

            /// <summary>
            /// Frees the buffer if Dispose was never called.
            /// </summary>
            ~LsaStringWrapper()
            {
                Dispose(false);
            }

            void Dispose(bool disposing)
            {
                // The zero check means a repeated Dispose frees nothing more.
                if (this._string.Buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(this._string.Buffer);
                    this._string.Buffer = IntPtr.Zero;
                }

                if (disposing)
                {
                    // Finalization is suppressed only on the explicit path, because the buffer is
                    // already released there.
                    GC.SuppressFinalize(this);
                }
            }

            public void Dispose()
            {
                Dispose(true);
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int TestDelegate();

        public static int Test(Architecture architecture)
        {
            Log.Information($"PInvoke.Test::Provider.Architecture: {architecture}");

            // Item2 is the test export. A failed load or lookup surfaces as a Win32Exception.
            return Test<TestDelegate>(KerbDll[architecture].Item2, KerbDll[architecture].Item1);
        }

        private static int Test<T>(string dllFunction, string dllPath) where T : Delegate
        {
            Log.Information($"PInvoke.Test::dllFunction::{dllFunction}::dllPath::{dllPath}");

            var lib = LoadLibrary(dllPath);

            // Comparing ToInt64 with 0 is the same null-handle check the other workers make
            // against IntPtr.Zero.
            if (lib.ToInt64() == 0)
            {
                Log.Error($"PInvoke.Test::LoadLibrary::{Marshal.GetLastWin32Error()}");
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                var func = GetProcAddress(lib, dllFunction);

                if (func == IntPtr.Zero)
                {
                    Log.Error($"PInvoke.Test::GetProcAddress::{Marshal.GetLastWin32Error()}");
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                var del = Marshal.GetDelegateForFunctionPointer<T>(func);

                if (typeof(T) == typeof(TestDelegate))
                    return (del as TestDelegate).Invoke();

                Log.Error($"PInvoke.Test::Unsupported delegate Type");
                throw new ArgumentException("Unsupported delegate type");
            }
            finally
            {
                FreeLibrary(lib);
            }
        }

        /// <summary>
        /// Sequential layout keeps the native field order: message type, four counted strings, then
        /// a one-byte impersonation flag. Each UNICODE_STRING member owns its own unmanaged buffer
        /// and must be disposed separately.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct KERB_CHANGEPASSWORD_REQUEST
        {
            public KERB_PROTOCOL_MESSAGE_TYPE MessageType;
            public UNICODE_STRING DomainName;
            public UNICODE_STRING AccountName;
            public UNICODE_STRING OldPassword;
            public UNICODE_STRING NewPassword;
            public byte Impersonating;
        }
    }
}
