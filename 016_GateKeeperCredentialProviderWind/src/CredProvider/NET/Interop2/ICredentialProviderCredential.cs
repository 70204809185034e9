/*
 * Declares the COM interface of a single credential tile for interop. It covers selection,
 * per-field reads and writes by field ID, and serialization of the entered credential. PreserveSig
 * makes each method return its HRESULT as an int; the returns carry no MarshalAs attribute, but an
 * int return is passed through unchanged either way. Member order must match the native vtable,
 * and IConnectableCredentialProviderCredential repeats these declarations in this same order.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CredProvider.NET.Interop2
{
    /// <summary>
    /// The Guid is the interface ID used in QueryInterface and must stay unchanged.
    /// </summary>
    [ComVisible(true)]
    [Guid("63913a93-40c1-481a-818d-4072ff8c70cc")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderCredential
    {
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        int Advise([In, MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredentialEvents pcpce);
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        int UnAdvise();
        /// <summary>
        /// pbAutoLogon is an int used as a Boolean, where nonzero means true.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        int SetSelected(out int pbAutoLogon);
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        int SetDeselected();
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        int GetFieldState([In] uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis);
        /// <summary>
        /// String values are marshaled as LPWStr, meaning null-terminated UTF-16. For out strings,
        /// the native memory passes to the caller.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        int GetStringValue([In] uint dwFieldID, [MarshalAs(UnmanagedType.LPWStr)] out string ppsz);
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        int GetBitmapValue([In] uint dwFieldID, out IntPtr phbmp);
        /// <summary>
        /// The checkbox reports its state as an int Boolean and its label text in a single call.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        int GetCheckboxValue([In] uint dwFieldID, out int pbChecked, [MarshalAs(UnmanagedType.LPWStr)] out string ppszLabel);
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        int GetSubmitButtonValue([In] uint dwFieldID, out uint pdwAdjacentTo);
        /// <summary>
        /// Combo box items are read in two steps. This call gives the item count and the selected
        /// index, and GetComboBoxValueAt then fetches each item by an index below that count.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        int GetComboBoxValueCount([In] uint dwFieldID, out uint pcItems, out uint pdwSelectedItem);
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        int GetComboBoxValueAt([In] uint dwFieldID, [In] uint dwItem, [MarshalAs(UnmanagedType.LPWStr)] out string ppszItem);
        /// <summary>
        /// Each setter takes the field ID plus the new value; the string is marshaled in one
        /// direction only.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        int SetStringValue([In] uint dwFieldID, [In, MarshalAs(UnmanagedType.LPWStr)] string psz);
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        int SetCheckboxValue([In] uint dwFieldID, [In] int bChecked);
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        int SetComboBoxSelectedValue([In] uint dwFieldID, [In] uint dwSelectedItem);
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        int CommandLinkClicked([In] uint dwFieldID);
        /// <summary>
        /// GetSerialization hands back the response kind, the serialized credential, and an
        /// optional status text and icon together.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
            [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        int ReportResult([In] int ntsStatus, [In] int ntsSubstatus,
            [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);
    }
}
