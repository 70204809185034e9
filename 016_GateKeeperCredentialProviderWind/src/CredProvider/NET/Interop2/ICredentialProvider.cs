/*
 * Declares the COM interface of a credential provider for interop, with its methods in native
 * vtable order. Through PreserveSig, each method returns its HRESULT as an int instead of
 * throwing.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CredProvider.NET.Interop2
{
    [ComVisible(true)]
    [Guid("D27C3481-5A1C-45b2-8AAA-C20EBBE8229E")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProvider
    {
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetUsageScenario([In] _CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, [In] uint dwFlags);
        /// <summary>
        /// The serialization struct is passed by reference, so the method reads the caller's struct
        /// in place rather than a copy made for the call.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetSerialization([In] ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs);
        /// <summary>
        /// The events callback is marshaled as an interface pointer, and the context as a plain
        /// 64-bit integer passed with it.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Error)]
        int Advise([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderEvents pcpe, [In] ulong upAdviseContext);
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Error)]
        int UnAdvise();
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetFieldDescriptorCount(out uint pdwCount);
        /// <summary>
        /// The descriptor is exchanged through a raw IntPtr rather than a marshaled struct. No
        /// conversion happens, so the implementation must handle the memory at that address itself.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetFieldDescriptorAt([In] uint dwIndex, [Out] IntPtr /*_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR* */ ppcpfd);
        /// <summary>
        /// pbAutoLogonWithDefault is an int used as a Boolean, where any nonzero value means true.
        /// pdwDefault is an index among the pdwCount credentials.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault);
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Error)]
        int GetCredentialAt([In] uint dwIndex, [MarshalAs(UnmanagedType.Interface)] out ICredentialProviderCredential ppcpc);

    }
}
