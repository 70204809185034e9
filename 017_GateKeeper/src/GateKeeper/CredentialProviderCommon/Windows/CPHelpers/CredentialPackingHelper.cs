/*
 * Packs a user name, optionally prefixed with a domain, and a password into a Windows
 * authentication buffer allocated with the COM task allocator. It uses a two-call pattern: the
 * first call passes a null buffer to learn the required size, and the second call fills a buffer
 * of that size. On success the caller owns the returned buffer and releases it with
 * Marshal.FreeCoTaskMem. On a failure after allocation the buffer is freed and the out values are
 * reset. Unpacking is handed straight to a PInvoke helper.
 */
using System;

using System.Security.Principal;
using System.Runtime.InteropServices;
using CredProvider.NET.Interop2;

using static GateKeeper.CredentialProviderCommon.Windows.CPHelpers.PInvoke;




namespace GateKeeper.CredentialProviderCommon.Windows.CPHelpers
{
    public static class CredentialPackingHelper
    {
        /// <summary>
        /// Returns false when the size query reports zero bytes or the second pack call fails, and
        /// leaves packedBuffer as IntPtr.Zero and packedSize as 0 in both cases.
        /// </summary>
        public static bool TryPackCredentials(string domain, string username, string password, out IntPtr packedBuffer, out int packedSize)
        {
            packedBuffer = IntPtr.Zero;
            packedSize = 0;

            var account = string.IsNullOrEmpty(domain) ? username : $"{domain}\\{username}";
            var packed = 0;

            // Query required size
            PInvoke.CredPackAuthenticationBuffer(0, account, password, IntPtr.Zero, ref packed);
            var error = Marshal.GetLastWin32Error();
            // The size query counts as successful only by the size it writes back, not by its
            // return value.
            if (packed == 0)
            {
                return false;
            }

            // From here the block belongs to this method until it is returned; the failure branch
            // below frees it, so callers never receive a partly filled buffer.
            packedBuffer = Marshal.AllocCoTaskMem(packed);

            // Pack the credentials
            if (!PInvoke.CredPackAuthenticationBuffer(0, account, password, packedBuffer, ref packed))
            {
                Marshal.FreeCoTaskMem(packedBuffer);
                packedBuffer = IntPtr.Zero;
                return false;
            }

            packedSize = packed;
            return true;
        }

        /// <summary>
        /// Works like TryPackCredentials, but the password arrives as raw bytes that are copied
        /// into a temporary unmanaged block and passed to the W variant by pointer.
        /// </summary>
        public static bool TryPackCredentialsWithBytes(string domain, string username, byte[] passwordBytes, out IntPtr packedBuffer, out int packedSize)
        {
            packedBuffer = IntPtr.Zero;
            packedSize = 0;

            var account = string.IsNullOrEmpty(domain) ? username : $"{domain}\\{username}";

            // Allocate unmanaged memory for the password bytes on the heap
            IntPtr hProtectedPassword = Marshal.AllocCoTaskMem(passwordBytes.Length);
            Marshal.Copy(passwordBytes, 0, hProtectedPassword, passwordBytes.Length);

            var packed = 0;

            // Query required size
            PInvoke.CredPackAuthenticationBufferW(0, account, hProtectedPassword, IntPtr.Zero, ref packed);
            var error = Marshal.GetLastWin32Error();
            if (packed == 0)
            {
                Marshal.FreeCoTaskMem(hProtectedPassword);
                return false;
            }

            packedBuffer = Marshal.AllocCoTaskMem(packed);

            // Pack the credentials
            bool result = PInvoke.CredPackAuthenticationBufferW(0, account, hProtectedPassword, packedBuffer, ref packed);
            Marshal.FreeCoTaskMem(hProtectedPassword);

            if (!result)
            {
                Marshal.FreeCoTaskMem(packedBuffer);
                packedBuffer = IntPtr.Zero;
                return false;
            }

            packedSize = packed;
            return true;
        }

        /// <summary>
        /// Thin pass-through; all parsing and out values come from
        /// PInvoke.UnpackWithCredUnpackAuthenticationBuffer.
        /// </summary>
        public static bool TryUnpackWithCredUnpackAuthenticationBuffer(byte[] buffer, out string username, out string domain, out byte[] originalBlob)
        {
            return PInvoke.UnpackWithCredUnpackAuthenticationBuffer(buffer, out username, out domain, out originalBlob);
        }
    }
}
