/*
 * Mirrors the native credential provider structs and enums so they marshal across the COM
 * interfaces in this namespace.
 */
using System;
using System.Runtime.InteropServices;

#pragma warning disable IDE1006
#pragma warning disable CA1401




namespace CredProvider.NET.Interop2
{
	/// <summary>
	/// Sequential layout with 8-byte packing keeps field offsets in line with the native struct,
	/// and rgbSerialization points to a buffer of cbSerialization bytes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	public struct _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION
	{
		public uint ulAuthenticationPackage;

		public Guid clsidCredentialProvider;

		public uint cbSerialization;

		public IntPtr rgbSerialization;
	}

	/// <summary>
	/// Members take implicit values from zero in declaration order, and these must equal the native
	/// constants, so no member may be reordered or inserted.
	/// </summary>
	public enum _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE
	{
		CPGSR_NO_CREDENTIAL_NOT_FINISHED,
		CPGSR_NO_CREDENTIAL_FINISHED,
		CPGSR_RETURN_CREDENTIAL_FINISHED,
		CPGSR_RETURN_NO_CREDENTIAL_FINISHED
	}

	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	public struct _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
	{
		public uint dwFieldID;

		public _CREDENTIAL_PROVIDER_FIELD_TYPE cpft;

		/// <summary>
		/// The label is marshaled as a pointer to a null-terminated UTF-16 string.
		/// </summary>
		[MarshalAs(UnmanagedType.LPWStr)]
		public string pszLabel;

		public Guid guidFieldType;
	}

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

	public enum _CREDENTIAL_PROVIDER_STATUS_ICON
	{
		CPSI_NONE,
		CPSI_ERROR,
		CPSI_WARNING,
		CPSI_SUCCESS
	}

	public enum _CREDENTIAL_PROVIDER_USAGE_SCENARIO
	{
		CPUS_INVALID,
		CPUS_LOGON,
		CPUS_UNLOCK_WORKSTATION,
		CPUS_CHANGE_PASSWORD,
		CPUS_CREDUI,
		CPUS_PLAP
	}
}
