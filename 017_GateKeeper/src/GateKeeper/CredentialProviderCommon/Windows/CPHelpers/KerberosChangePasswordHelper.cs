/*
 * Builds a Kerberos change-password request as one contiguous unmanaged block made of the request
 * structure followed by the domain, account, old password and new password bytes. In the header
 * written to the block, each string's buffer field holds that string's byte offset from the start
 * of the block instead of an address. On success the caller owns the block and frees it with
 * Marshal.FreeCoTaskMem. An exception anywhere in the build ends in the catch path, which returns
 * false with zeroed out values.
 */
using CredProvider.NET.Interop2;
using System;
using System.Runtime.InteropServices;
using System.Security;
using static GateKeeper.CredentialProviderCommon.Windows.CPHelpers.PInvoke;

namespace GateKeeper.CredentialProviderCommon.Windows.CPHelpers
{
    public static class KerberosChangePasswordHelper
    {
        /// <summary>
        /// The total size is the marshalled size of the request plus the Length of each of the four
        /// strings.
        /// </summary>
        public static bool TryPackChangePasswordRequest(string domain, string username, string oldPassword, string newPassword, out IntPtr packedBuffer, out int packedSize)
        {
            packedBuffer = IntPtr.Zero;
            packedSize = 0;

            try
            {
                var request = new KERB_CHANGEPASSWORD_REQUEST
                {
                    AccountName = new UNICODE_STRING(username),
                    DomainName = new UNICODE_STRING(domain),
                    OldPassword = new UNICODE_STRING(oldPassword),
                    NewPassword = new UNICODE_STRING(newPassword),
                    Impersonating = 0,
                    MessageType = KERB_PROTOCOL_MESSAGE_TYPE.KerbChangePasswordMessage
                };

                var size = Marshal.SizeOf(request);
                var _kClone = request;

                // The offsets follow the order of the copies below: with a header of S bytes, a
                // 6-byte domain and a 10-byte account, the domain sits at S, the account at S+6
                // and the old password at S+16.
                _kClone.DomainName.buffer = (IntPtr)size;
                size += request.DomainName.Length;

                _kClone.AccountName.buffer = (IntPtr)size;
                size += request.AccountName.Length;

                _kClone.OldPassword.buffer = (IntPtr)size;
                size += request.OldPassword.Length;

                _kClone.NewPassword.buffer = (IntPtr)size;
                size += request.NewPassword.Length;

                // Pinning fixes _kClone's address so the header can be copied byte for byte; the
                // handle is released only after all copies finish.
                GCHandle PinnedKClone = GCHandle.Alloc(_kClone, GCHandleType.Pinned);

                var pData = Marshal.AllocCoTaskMem(size);

                // The header goes first at offset 0, and the string bytes are read from request's
                // buffer fields, which still hold the real string locations.
                CopyMemory(pData, PinnedKClone.AddrOfPinnedObject(), (uint)Marshal.SizeOf(typeof(KERB_CHANGEPASSWORD_REQUEST)));

                var offset = Marshal.SizeOf(typeof(KERB_CHANGEPASSWORD_REQUEST));
                CopyMemory(pData + offset, request.DomainName.buffer, request.DomainName.Length);
                offset += request.DomainName.Length;

                CopyMemory(pData + offset, request.AccountName.buffer, request.AccountName.Length);
                offset += request.AccountName.Length;

                CopyMemory(pData + offset, request.OldPassword.buffer, request.OldPassword.Length);
                offset += request.OldPassword.Length;

                CopyMemory(pData + offset, request.NewPassword.buffer, request.NewPassword.Length);

                packedBuffer = pData;
                packedSize = size;

                PinnedKClone.Free();
                // The strings now live in the block, so their own buffers (passwords among them)
                // are freed.
                request.DomainName.Dispose();
                request.AccountName.Dispose();
                request.OldPassword.Dispose();
                request.NewPassword.Dispose();

                return true;
            }
            catch (Exception)
            {
                // Frees the block only if it was already handed to packedBuffer, then resets both
                // out values.
                if (packedBuffer != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(packedBuffer);
                }
                packedBuffer = IntPtr.Zero;
                packedSize = 0;
                return false;
            }
        }
    }
}
