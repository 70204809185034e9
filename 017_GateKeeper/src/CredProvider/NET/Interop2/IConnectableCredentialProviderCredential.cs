/*
 * Declares, for COM interop, the Windows credential provider interface that adds Connect and
 * Disconnect to a credential tile. A ComImport interface derived in .NET does not take over its
 * base's vtable slots, so every ICredentialProviderCredential method is declared again with new,
 * in the same order, before the two added methods. This keeps the managed slot order matching the
 * native layout. Each method uses PreserveSig, so it returns its HRESULT as an int instead of
 * having failures turned into exceptions.
 */
using System;
using System.Runtime.InteropServices;


using CredProvider.NET.Interop2;

namespace CredProvider.NET.Interop2
{
    /// <summary>
    /// The Guid is this interface's IID, which COM matches when a caller queries for the interface,
    /// so it has to stay exactly as written.
    /// </summary>
    [ComImport]
    [Guid("9387928B-AC75-4BF9-8AB2-2B93C4A55290")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IConnectableCredentialProviderCredential : ICredentialProviderCredential
    {
        /// <summary>
        /// The redeclared members must keep the base order from Advise through ReportResult.
        /// Inserting, removing or reordering one shifts every later slot, and a native call would
        /// then land on the wrong method.
        /// </summary>
        [PreserveSig]
        new int Advise(
            [In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredentialEvents pcpce);

        [PreserveSig]
        new int UnAdvise();

        [PreserveSig]
        new int SetSelected(
            [Out] out int pbAutoLogon);

        [PreserveSig]
        new int SetDeselected();

        [PreserveSig]
        new int GetFieldState(
            [In] uint dwFieldID,
            [Out] out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs,
            [Out] out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis);

        [PreserveSig]
        new int GetStringValue(
            [In] uint dwFieldID,
            [Out, MarshalAs(UnmanagedType.LPWStr)] out string ppsz);

        [PreserveSig]
        new int GetBitmapValue(
            [In] uint dwFieldID,
            [Out] out IntPtr phbmp);

        [PreserveSig]
        new int GetCheckboxValue(
            [In] uint dwFieldID,
            [Out] out int pbChecked,
            [Out, MarshalAs(UnmanagedType.LPWStr)] out string ppszLabel);

        [PreserveSig]
        new int GetSubmitButtonValue(
            [In] uint dwFieldID,
            [Out] out uint pdwAdjacentTo);

        [PreserveSig]
        new int GetComboBoxValueCount(
            [In] uint dwFieldID,
            [Out] out uint pcItems,
            [Out] out uint pdwSelectedItem);

        [PreserveSig]
        new int GetComboBoxValueAt(
            [In] uint dwFieldID,
            [In] uint dwItem,
            [Out, MarshalAs(UnmanagedType.LPWStr)] out string ppszItem);

        [PreserveSig]
        new int SetStringValue(
            [In] uint dwFieldID,
            [In, MarshalAs(UnmanagedType.LPWStr)] string psz);

        [PreserveSig]
        new int SetCheckboxValue(
            [In] uint dwFieldID,
            [In] int bChecked);

        [PreserveSig]
        new int SetComboBoxSelectedValue(
            [In] uint dwFieldID,
            [In] uint dwSelectedItem);

        [PreserveSig]
        new int CommandLinkClicked(
            [In] uint dwFieldID);

        [PreserveSig]
        new int GetSerialization(
            [Out] out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr,
            [Out] out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
            [Out, MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText,
            [Out] out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);

        [PreserveSig]
        new int ReportResult(
            [In] int ntsStatus,
            [In] int ntsSubstatus,
            [Out, MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText,
            [Out] out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);

        //
        //  IConnectableCredentialProviderCredential Methods
        //

        [PreserveSig]
        int Connect(
            [In, MarshalAs(UnmanagedType.Interface)] IQueryContinueWithStatus pqcws);

        /// <summary>
        /// Connect and Disconnect take the last two slots, after the seventeen inherited ones, so
        /// they must stay at the end and in this order.
        /// </summary>
        [PreserveSig]
        int Disconnect();
    }
}
