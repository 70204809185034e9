/*
 * Asks for the Windows password of the credential chosen earlier and passes it to Windows as a
 * NetworkCredential with the stored username and domain. The typed password is kept in
 * Context.VerifyPassword. When Windows reports SUCCESS or NOTIMPLEMENTED, OnLoginResult compares
 * it with the stored password. If they differ, it updates both the in-memory credential and the
 * service copy. OnLogin itself leaves the stored credential unchanged.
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

namespace GateKeeper.CredentialProviderCredUI.Windows
{
	[ClassInterface(ClassInterfaceType.None)]
	public sealed class VerifyPasswordPage : CredentialPage
    {
		private PasswordTextControl passwordControl;
		private readonly int TimeoutSeconds = 120;
		public VerifyPasswordPage(IGKCPContext context) : base(context)
		{
			_timeoutSeconds = TimeoutSeconds;
		}

		public override IEnumerable<CredentialControl> GetControls()
		{
			passwordControl = new(this, "", "WINDOWS PASSWORD", focused: true);
			
			var credentialDisplayName = $"{Context.ChosenCredential.Credential.Domain}\\{Context.ChosenCredential.Credential.UserName}";
			return new List<CredentialControl> {
				IconControl, TitleControl, new SmallTextControl(this, "ENTER YOUR PASSWORD"), new SmallTextControl(this, credentialDisplayName), 
				passwordControl, new SmallTextControl(this, "You have " + TimeoutSeconds.ToString() + " seconds to verify your password."), HomeControl, new SubmitButtonControl(this, passwordControl)
			};
		}

		public override void OnSelected()
		{
			base.OnSelected();
			StartTimeout();
		}

		public override LoginPages GetPageInfo()
		{
			return LoginPages.NeedsVerificationPage;
		}

		public override StatusInfo OnLoginResult(LoginResult result)
		{
			// NOTIMPLEMENTED is handled like SUCCESS, so the stored password is also replaced on
			// that result.
			if (result == LoginResult.SUCCESS || result == LoginResult.NOTIMPLEMENTED)
			{
				// Example: with "old" stored and "new" typed, the credential is updated. If "old"
				// was typed, or VerifyPassword is null, nothing changes.
				if (!string.IsNullOrEmpty(Context.VerifyPassword) && Context.VerifyPassword != Context.ChosenCredential.Credential.Password)
				{
					// this activates the update password flow
					CPLogHelper.Info($"{result}::VerifyPassword was different. Updating user.");
					Context.ChosenCredential.Credential.Password = Context.VerifyPassword;
					NetworkCredential newCredential = new(Context.ChosenCredential.Credential.UserName, Context.VerifyPassword, Context.ChosenCredential.Credential.Domain);
					AsyncHelper.RunSync(() => UpdateCredential(Context.ChosenCredential.CredentialID, newCredential));
					// Cleared after the update so a later result does not repeat it. When the
					// passwords match, it is left as set.
					Context.VerifyPassword = null;
				}
			}
			return base.OnLoginResult(result);
		}

		public override LoginStructure OnLogin()
		{
			CPLogHelper.Info(string.Empty);

			// Empty input is refused without touching Context.
			if (!string.IsNullOrEmpty(passwordControl.Text))
			{
				Context.VerifyPassword = passwordControl.Text;
				var newCredential = new NetworkCredential(Context.ChosenCredential.Credential.UserName, passwordControl.Text, Context.ChosenCredential.Credential.Domain);
				return new LoginStructure
				{
					Credential = newCredential
				};
			}
			return new LoginStructure
			{
				StatusInfo = new StatusInfo
				{
					Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
					Text = "Password is Required"
				}
			};
		}
	}
}
