using CredProvider.NET.Interop2;
using System.Net;

namespace GateKeeper.CredentialProvider.Windows
{
	/// <summary>
	/// Result of a page's OnLogin. Pages here set Credential to sign in, NextPage to navigate, or
	/// StatusInfo to show an error.
	/// </summary>
	public class LoginStructure
	{        /// <summary>
			 /// Sets the Network Credential login structure element
			 /// </summary>
		public NetworkCredential Credential { get; set; }
		/// <summary>
		/// Sets the updated password
		/// </summary>
		public string UpdatedPassword { get; set; }
		/// <summary>
		/// Navigate the user to a given page by using this setter property
		/// </summary>
		public CredentialPage NextPage { get; set; }
		/// <summary>
		/// Setter to change the status bar messages
		/// </summary>
		public StatusInfo StatusInfo { get; set; } = new StatusInfo()
		{
			Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE,
			Text = string.Empty
		};
	}
}
