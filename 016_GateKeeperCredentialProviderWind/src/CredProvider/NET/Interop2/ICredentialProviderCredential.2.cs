/*
 * Declares the managed view of the Windows credential provider credential COM interface, through
 * which the logon UI drives one credential tile. The interface is imported, not implemented here.
 * The Guid attribute gives its interface ID, and InterfaceIsIUnknown places its methods right
 * after the three IUnknown slots. Every method keeps its native signature and returns the HRESULT
 * as an int, so callers compare against codes such as those in HResultValues rather than catch
 * exceptions. Each dwFieldID matches the dwFieldID of a _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace CredProvider.NET.Interop2
{
	[ComImport]
	[Guid("63913A93-40C1-481A-818D-4072FF8C70CC")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ICredentialProviderCredential
	{
		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int Advise([In] [MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredentialEvents pcpce);

		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int UnAdvise();

		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int SetSelected(out int pbAutoLogon);

		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int SetDeselected();

		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int GetFieldState([In] uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis);

		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int GetStringValue([In] uint dwFieldID, [MarshalAs(UnmanagedType.LPWStr)] out string ppsz);

		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int GetBitmapValue([In] uint dwFieldID, out IntPtr phbmp);

		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int GetCheckboxValue([In] uint dwFieldID, out int pbChecked, [MarshalAs(UnmanagedType.LPWStr)] out string ppszLabel);

		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int GetSubmitButtonValue([In] uint dwFieldID, out uint pdwAdjacentTo);

		[PreserveSig]
		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int GetComboBoxValueCount([In] uint dwFieldID, out uint pcItems, out uint pdwSelectedItem);

		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int GetComboBoxValueAt([In] uint dwFieldID, uint dwItem, [MarshalAs(UnmanagedType.LPWStr)] out string ppszItem);

		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int SetStringValue([In] uint dwFieldID, [In] [MarshalAs(UnmanagedType.LPWStr)] string psz);

		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int SetCheckboxValue([In] uint dwFieldID, [In] int bChecked);

		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int SetComboBoxSelectedValue([In] uint dwFieldID, [In] uint dwSelectedItem);

		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int CommandLinkClicked([In] uint dwFieldID);

		/// <summary>
		/// All four results are out parameters. Alongside the response code, the serialized
		/// credential carries a pointer, rgbSerialization, to cbSerialization bytes, and an
		/// optional status text and icon may be returned.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);

		/// <summary>
		/// The NTSTATUS and substatus arrive as signed ints, so codes with the top bit set are
		/// negative: 0xC000006A arrives as -1073741718.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int ReportResult([In] int ntsStatus, [In] int ntsSubstatus, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);
	}
}
