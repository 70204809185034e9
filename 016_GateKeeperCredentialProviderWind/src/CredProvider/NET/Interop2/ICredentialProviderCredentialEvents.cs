/*
 * Declares the callback COM interface a credential uses to change its own tile while it is shown.
 * It covers field visibility and interactivity, text, checkbox, bitmap, combo box items and submit
 * button placement. An instance reaches the credential through
 * ICredentialProviderCredential.Advise. Each call passes that credential back as pcpc, with a
 * field ID, so the sink knows whose field to update. The methods return HRESULTs as ints and must
 * keep their native vtable order.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace CredProvider.NET.Interop2
{
	[ComImport]
	[Guid("FA6FA76B-66B7-4B11-95F1-86171118E816")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ICredentialProviderCredentialEvents
	{
		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int SetFieldState([In] [MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint cpfs);

		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int SetFieldInteractiveState([In] [MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint cpfis);

		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int SetFieldString([In] [MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] [MarshalAs(UnmanagedType.LPWStr)] string psz);

		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int SetFieldCheckbox([In] [MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] int bChecked, [In] [MarshalAs(UnmanagedType.LPWStr)] string pszLabel);

		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int SetFieldBitmap([In] [MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] System.IntPtr hbmp);

		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int SetFieldComboBoxSelectedItem([In] [MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint dwSelectedItem);

		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int DeleteFieldComboBoxItem([In] [MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint dwItem);

		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int AppendFieldComboBoxItem([In] [MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] [MarshalAs(UnmanagedType.LPWStr)] string pszItem);

		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int SetFieldSubmitButton([In] [MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint dwAdjacentTo);

		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int OnCreatingWindow(out System.IntPtr phwndOwner);
	}
}
