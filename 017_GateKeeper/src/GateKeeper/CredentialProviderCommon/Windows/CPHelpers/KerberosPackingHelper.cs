/*
 * Packs credentials as a Kerberos interactive unlock logon buffer. The password first goes through
 * ProtectIfNecessaryAndCopyPassword for the given usage scenario and architecture.
 * KerbInteractiveUnlockLogonInitAndPack then fills the buffer and size by reference. On failure
 * the buffer is freed and set to IntPtr.Zero. Unpacking goes to a matching helper that also takes
 * the architecture.
 */
using CredProvider.NET.Interop2;
using System;
using System.Runtime.InteropServices;
using System.Security;
using static GateKeeper.CredentialProviderCommon.Windows.CPHelpers.PInvoke;

namespace GateKeeper.CredentialProviderCommon.Windows.CPHelpers
{
    public static class KerberosPackingHelper
    {
        public static bool TryPackUnlockWorkstationCredentials(string domain, string username, string password, _CREDENTIAL_PROVIDER_USAGE_SCENARIO usage, Architecture architecture, out IntPtr packedBuffer, out int packedSize)
        {
            packedBuffer = IntPtr.Zero;
            packedSize = 0;

            var processedPassword = string.Empty;
            // If the protection step fails, the method returns false before allocating anything.
            if (!ProtectIfNecessaryAndCopyPassword(password, usage, ref processedPassword, architecture))
            {
                return false;
            }

            var packed = 0;

            packedBuffer = Marshal.AllocCoTaskMem(0);
            Marshal.FreeCoTaskMem(packedBuffer);

            packedBuffer = Marshal.AllocCoTaskMem(packed);

            // The pack helper gets the buffer and size by reference and can replace both;
            // packedSize is taken from the size it leaves.
            if (!KerbInteractiveUnlockLogonInitAndPack(domain, username, processedPassword, usage, ref packedBuffer, ref packed, architecture))
            {
                Marshal.FreeCoTaskMem(packedBuffer);
                packedBuffer = IntPtr.Zero;
                return false;
            }

            packedSize = packed;
            return true;
        }

        /// <summary>
        /// Direct delegation; the architecture picks the layout the helper reads.
        /// </summary>
        public static bool TryUnpackKerbInteractive(byte[] buffer, Architecture architecture, out string username, out string domain, out byte[] originalBlob)
        {
            return KerbInteractiveUnlockLogonInitAndUnpack(buffer, architecture, out username, out domain, out originalBlob);
        }
    }
}
