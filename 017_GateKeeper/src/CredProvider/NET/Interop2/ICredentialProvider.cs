/*
 * Declares the COM interface a host uses to set a credential provider's usage scenario, take a
 * serialization, register an events sink, read field descriptors and enumerate credential tiles.
 * Each method returns its HRESULT as an int.
 */
using System;
using System.Runtime.InteropServices;


using CredProvider.NET.Interop2;

namespace CredProvider.NET.Interop2
{
    [ComImport]
    [Guid("D27C3481-5A1C-45B2-8AAA-C20EBBE8229E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProvider
    {
        [PreserveSig]
        int SetUsageScenario(
            [In] _CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus,
            [In] uint dwFlags);

        [PreserveSig]
        int SetSerialization([In] ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs);

        [PreserveSig]
        int Advise(
            [In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderEvents pcpe,
            [In] ulong upAdviseContext);

        [PreserveSig]
        int UnAdvise();

        [PreserveSig]
        int GetFieldDescriptorCount([Out] out uint pdwCount);

        /// <summary>
        /// ppcpfd arrives by value as the address of the caller's pointer slot. An implementation
        /// has to write the descriptor pointer there itself, because the marshaler copies nothing
        /// back for it.
        /// </summary>
        [PreserveSig]
        int GetFieldDescriptorAt(
            [In] uint dwIndex,
            [Out] IntPtr ppcpfd);

        [PreserveSig]
        int GetCredentialCount(
            [Out] out uint pdwCount,
            [Out] out uint pdwDefault,
            [Out] out int pbAutoLogonWithDefault);

        [PreserveSig]
        int GetCredentialAt(
            [In] uint dwIndex,
            [Out, MarshalAs(UnmanagedType.Interface)] out ICredentialProviderCredential ppcpc);
    }
}
