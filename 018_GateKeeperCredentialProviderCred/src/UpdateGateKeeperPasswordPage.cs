/*
 * Works in two steps around the Windows sign-in. First, OnLogin builds a NetworkCredential from
 * the entered fields, writes it into Context.ChosenCredential, sets Context.ChangedCredential and
 * returns the credential for Windows to try. Then OnLoginResult reads that shared flag to decide
 * whether to push the credential to the service. Kiosk credentials keep their stored username and
 * domain, and only the password can change. Other credentials also expose username and domain
 * fields prefilled from the chosen credential. Context.ChosenCredential must be set before
 * GetControls runs.
 */
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Models;
using GateKeeper.DataService.Windows;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
	/// <summary>
	/// Page for replacing the stored password of the chosen credential. The new credential is sent
	/// to the service only from OnLoginResult, once Windows reports that it accepted it.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	public sealed class UpdateGateKeeperPasswordPage : CredentialPage
    {
		private PasswordTextControl passwordControl;
		private EditTextControl usernameControl;
		private EditTextControl domainControl;
		private readonly int TimeoutSeconds = 120;
		public UpdateGateKeeperPasswordPage(IGKCPContext context) : base(context)
		{
			_timeoutSeconds = TimeoutSeconds;
		}

		public override IEnumerable<CredentialControl> GetControls()
		{
			passwordControl = new(this, "", "WINDOWS PASSWORD", focused: true);
			// These two controls are built even for kiosk credentials, where they are left off the
			// page and OnLogin ignores them.
			usernameControl = new(this, Context.ChosenCredential.Credential.UserName, "USERNAME", true);
			domainControl = new(this, Context.ChosenCredential.Credential.Domain, "DOMAIN", true);

			var credentialDisplayName = $"{Context.ChosenCredential.Credential.Domain}\\{Context.ChosenCredential.Credential.UserName}";
			// The kiosk layout omits the username and domain fields; the rest of the list is the
			// same.
			if (Context.ChosenCredential.IsKiosk)
			{
				return new List<CredentialControl> {
					IconControl, TitleControl, new SmallTextControl(this, "UPDATE KIOSK CREDENTIAL"),
					new SmallTextControl(this, credentialDisplayName), passwordControl,
					new SmallTextControl(this, "You have " + TimeoutSeconds.ToString() + " seconds to update your password."),
					HomeControl, new SubmitButtonControl(this, passwordControl)
				};
			}
			return new List<CredentialControl>
			{
				IconControl, TitleControl, new SmallTextControl(this, "UPDATE CREDENTIAL"),
				new SmallTextControl(this, credentialDisplayName), usernameControl, domainControl, passwordControl,
				new SmallTextControl(this, "You have " + TimeoutSeconds.ToString() + " seconds to update your password."),
				HomeControl, new SubmitButtonControl(this, passwordControl)
			};
		}

		public override void OnSelected()
		{
			base.OnSelected();
			StartTimeout();
		}

		public override LoginPages GetPageInfo()
		{
			return LoginPages.UpdateWindowsUIPage;
		}

		public override StatusInfo OnLoginResult(LoginResult result)
		{
			CPLogHelper.Info($"{result}::CredentialChanged::{Context.ChangedCredential}");
			
			// Only OnLogin on this page sets ChangedCredential, so the service is updated only for
			// a credential this page produced, and only once Windows has accepted it.
			if (Context.ChangedCredential && result == LoginResult.Success)
			{
				CPLogHelper.Info($"Updating credential {Context.ChosenCredential.DisplayName}::{Context.ChosenCredential.Credential.UserName}");
				// Sends the credential that OnLogin stored in ChosenCredential, keyed by its
				// CredentialID.
				var response = AsyncHelper.RunSync(() => UpdateCredential(Context.ChosenCredential.CredentialID, Context.ChosenCredential.Credential));
				Context.ChangedCredential = false; // clear pending change
			}
			return base.OnLoginResult(result);
		}

		public override LoginStructure OnLogin()
		{
			CPLogHelper.Info(string.Empty);

			// Validation depends on the kind of credential: a kiosk credential needs only a
			// password, while the others need all three fields non-empty.
			if (Context.ChosenCredential.IsKiosk)
			{
				if (string.IsNullOrEmpty(passwordControl.Text))
				{
					return new LoginStructure
					{
						StatusInfo = new()
						{
							Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
							Text = "Password cannot be empty"
						}
					};
				}
			}
			else
			{
				if (string.IsNullOrEmpty(usernameControl.Text) || string.IsNullOrEmpty(domainControl.Text) || string.IsNullOrEmpty(passwordControl.Text))
				{
					return new LoginStructure
					{
						StatusInfo = new()
						{
							Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
							Text = "Username, domain and password cannot be empty"
						}
					};
				}
			}

			// For kiosk credentials the username and domain come from the stored credential, not
			// from the hidden controls.
			var username = Context.ChosenCredential.IsKiosk ? Context.ChosenCredential.Credential.UserName : usernameControl.Text;
			var domain = Context.ChosenCredential.IsKiosk ? Context.ChosenCredential.Credential.Domain : domainControl.Text;

			NetworkCredential newCredential = new(username, passwordControl.Text, domain);
			// Overwrites the shared credential before Windows has tried it, so later code sees the
			// new values even if sign-in fails. Only the service update waits for a success
			// result.
			Context.ChosenCredential.Credential = newCredential;
			// Cleared in OnLoginResult, and only after a success result.
			Context.ChangedCredential = true;
			return new LoginStructure
			{
				Credential = Context.ChosenCredential.Credential,
				ChangedCredential = Context.ChangedCredential
			};
		}
	}
}
