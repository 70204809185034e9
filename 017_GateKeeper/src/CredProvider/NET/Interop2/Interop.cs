/*
 * Managed declarations of Windows credential provider COM interfaces, structs and enums, which let
 * a credential call back into the logon UI host. Both interfaces derive from IUnknown, so their
 * GUIDs must match the native IIDs and their methods must stay in native vtable order; reordering
 * a method silently calls the wrong slot. Each method uses PreserveSig, so it returns the HRESULT
 * as an int instead of throwing. The structs use sequential layout with 8-byte packing to mirror
 * the native layouts, and the enums rely on implicit numbering from zero to match the native
 * constants.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

#pragma warning disable 1591

 namespace CredProvider.NET.Interop2
{
    /// <summary>
    /// Callbacks a credential raises to the host to change its tile fields at runtime; each call
    /// passes the credential itself plus the ID of the field it targets.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("FA6FA76B-66B7-4B11-95F1-86171118E816")]
	public interface ICredentialProviderCredentialEvents
    {
        /// <summary>
        /// cpfs is a raw uint, so pass a _CREDENTIAL_PROVIDER_FIELD_STATE value cast to uint; for
        /// example, CPFS_DISPLAY_IN_BOTH is 3.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetFieldState([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint cpfs);

        /// <summary>
        /// cpfis likewise takes a cast _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE; for example,
        /// CPFIS_FOCUSED is 3.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetFieldInteractiveState([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint cpfis);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Error)]
		int SetFieldString([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In][MarshalAs(UnmanagedType.LPWStr)] string psz);

        /// <summary>
        /// bChecked is a Win32 BOOL: zero means unchecked and any nonzero value means checked.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetFieldCheckbox([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] int bChecked, [In][MarshalAs(UnmanagedType.LPWStr)] string pszLabel);

        /// <summary>
        /// hbmp is a native bitmap handle carried as an IntPtr.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetFieldBitmap([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] IntPtr hbmp);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Error)]
        int SetFieldComboBoxSelectedItem([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint dwSelectedItem);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Error)]
        int DeleteFieldComboBoxItem([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint dwItem);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Error)]
        int AppendFieldComboBoxItem([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In][MarshalAs(UnmanagedType.LPWStr)] string pszItem);

        /// <summary>
        /// dwAdjacentTo is the field ID of the field that the submit button is placed next to.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Error)]
		int SetFieldSubmitButton([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint dwAdjacentTo);

        /// <summary>
        /// Hands back the host window handle through phwndOwner, for use as the owner of any window
        /// the credential opens.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Error)]
        int OnCreatingWindow(out IntPtr phwndOwner);
	}

    [ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("34201E5A-A787-41A3-A5A4-BD6DCF2A854E")]
	public interface ICredentialProviderEvents
	{
		/// <summary>
		/// upAdviseContext is the 64-bit context value that the host supplied when it subscribed
		/// for events.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Error)]
		int CredentialsChanged([In] ulong upAdviseContext);
	}

    /// <summary>
    /// rgbSerialization points at cbSerialization bytes of packed credential data for the
    /// authentication package named by ulAuthenticationPackage.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION
    {
        public uint ulAuthenticationPackage;
        public Guid clsidCredentialProvider;
        public uint cbSerialization;
        public IntPtr rgbSerialization;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
	{
		public uint dwFieldID;
		public _CREDENTIAL_PROVIDER_FIELD_TYPE cpft;
		/// <summary>
		/// The label is marshaled as a pointer to a UTF-16 string.
		/// </summary>
		[MarshalAs(UnmanagedType.LPWStr)]
		public string pszLabel;
		public Guid guidFieldType;
	}

	/// <summary>
	/// The values are numbered from 0 in declaration order, so the order must not change.
	/// </summary>
	public enum _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE
	{
		CPFIS_NONE,
		CPFIS_READONLY,
		CPFIS_DISABLED,
		CPFIS_FOCUSED
	}

	public enum _CREDENTIAL_PROVIDER_FIELD_STATE
	{
		CPFS_HIDDEN,
		CPFS_DISPLAY_IN_SELECTED_TILE,
		CPFS_DISPLAY_IN_DESELECTED_TILE,
		CPFS_DISPLAY_IN_BOTH
	}

	/// <summary>
	/// Numbering runs from CPFT_INVALID at 0 to CPFT_SUBMIT_BUTTON at 9; inserting a member would
	/// shift every later value.
	/// </summary>
	public enum _CREDENTIAL_PROVIDER_FIELD_TYPE
	{
		CPFT_INVALID,
		CPFT_LARGE_TEXT,
		CPFT_SMALL_TEXT,
		CPFT_COMMAND_LINK,
		CPFT_EDIT_TEXT,
		CPFT_PASSWORD_TEXT,
		CPFT_TILE_IMAGE,
		CPFT_CHECKBOX,
		CPFT_COMBOBOX,
		CPFT_SUBMIT_BUTTON
	}

	/// <summary>
	/// Tells the host whether serialization produced a credential and whether the attempt is
	/// finished.
	/// </summary>
	public enum _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE
	{
		CPGSR_NO_CREDENTIAL_NOT_FINISHED,
		CPGSR_NO_CREDENTIAL_FINISHED,
		CPGSR_RETURN_CREDENTIAL_FINISHED,
		CPGSR_RETURN_NO_CREDENTIAL_FINISHED
	}
}
