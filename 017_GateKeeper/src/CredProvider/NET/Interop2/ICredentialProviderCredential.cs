/*
 * Declares the COM interface for a single credential tile. The host calls it to read and set field
 * states and values, to react to selection and deselection, to collect the serialized credential
 * and to report the logon result. The methods are listed in native vtable order, and PreserveSig
 * makes each one return its HRESULT as an int, so failures reach the host as codes and not as
 * exceptions.
 */
using System;
using System.Runtime.InteropServices;


using CredProvider.NET.Interop2;

namespace CredProvider.NET.Interop2
{
    [ComImport]
    [Guid("63913A93-40C1-481A-818D-4072FF8C70CC")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderCredential
    {
        [PreserveSig]
        int Advise(
            [In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredentialEvents pcpce);

        [PreserveSig]
        int UnAdvise();

        /// <summary>
        /// pbAutoLogon, like the other int flags in this interface, stands for a Win32 BOOL, where
        /// zero means false and any non-zero value means true.
        /// </summary>
        [PreserveSig]
        int SetSelected(
            [Out] out int pbAutoLogon);

        [PreserveSig]
        int SetDeselected();

        [PreserveSig]
        int GetFieldState(
            [In] uint dwFieldID,
            [Out] out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs,
            [Out] out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis);

        /// <summary>
        /// For an out string marshaled as LPWStr from a managed implementation, the marshaler
        /// copies the string into memory allocated with CoTaskMemAlloc, and the native caller frees
        /// that memory.
        /// </summary>
        [PreserveSig]
        int GetStringValue(
            [In] uint dwFieldID,
            [Out, MarshalAs(UnmanagedType.LPWStr)] out string ppsz);

        /// <summary>
        /// phbmp carries a raw bitmap handle, and nothing in this declaration releases it, so the
        /// implementation and the caller decide how long it lives.
        /// </summary>
        [PreserveSig]
        int GetBitmapValue(
            [In] uint dwFieldID,
            [Out] out IntPtr phbmp);

        [PreserveSig]
        int GetCheckboxValue(
            [In] uint dwFieldID,
            [Out] out int pbChecked,
            [Out, MarshalAs(UnmanagedType.LPWStr)] out string ppszLabel);

        [PreserveSig]
        int GetSubmitButtonValue(
            [In] uint dwFieldID,
            [Out] out uint pdwAdjacentTo);

        [PreserveSig]
        int GetComboBoxValueCount(
            [In] uint dwFieldID,
            [Out] out uint pcItems,
            [Out] out uint pdwSelectedItem);

        [PreserveSig]
        int GetComboBoxValueAt(
            [In] uint dwFieldID,
            [In] uint dwItem,
            [Out, MarshalAs(UnmanagedType.LPWStr)] out string ppszItem);

        [PreserveSig]
        int SetStringValue(
            [In] uint dwFieldID,
            [In, MarshalAs(UnmanagedType.LPWStr)] string psz);

        [PreserveSig]
        int SetCheckboxValue(
            [In] uint dwFieldID,
            [In] int bChecked);

        [PreserveSig]
        int SetComboBoxSelectedValue(
            [In] uint dwFieldID,
            [In] uint dwSelectedItem);

        [PreserveSig]
        int CommandLinkClicked(
            [In] uint dwFieldID);

        [PreserveSig]
        int GetSerialization(
            [Out] out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr,
            [Out] out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
            [Out, MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText,
            [Out] out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);

        [PreserveSig]
        int ReportResult(
            [In] int ntsStatus,
            [In] int ntsSubstatus,
            [Out, MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText,
            [Out] out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);
    }
}
