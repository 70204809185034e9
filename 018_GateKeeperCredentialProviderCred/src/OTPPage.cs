/*
 * Takes a one-time passcode, asks the service for matching credentials through
 * CPFindCredentialsWithOTP, and lets LoginStructureHelper turn the answer into the next login
 * step. OnSelected shows a message when ClientStatus reports no connected user or a connection
 * that is not OTP. Otherwise it puts the user name in the login method line. This page neither
 * sets _timeoutSeconds nor calls StartTimeout.
 */
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Models;
using GateKeeper.DataService.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
	[ClassInterface(ClassInterfaceType.None)]
	public sealed class OTPPage : CredentialPage
    {
		private PasswordTextControl otpControl;
		private SmallTextControl messageControl;
		private SmallTextControl loginMethodControl;
		private SmallTextControl lockoutTextControl;

		private readonly CPFindUserByEmailResponse otpUser = new();
		public OTPPage(IGKCPContext context, CPFindUserByEmailResponse dto) : base(context)
		{
			otpUser = dto;
		}

		public override IEnumerable<CredentialControl> GetControls()
		{
			loginMethodControl = new(this, "OTP LOGIN");
			otpControl = new(this, "", "OTP CODE", focused: true);
			lockoutTextControl = new(this, LockoutText);
			messageControl = new(this, "Enter OTP from your Authenticator app.");
			return new List<CredentialControl> { IconControl, TitleControl, loginMethodControl, messageControl, otpControl,
			SigninOptionsControl,
			lockoutTextControl,
			new SubmitButtonControl(this, otpControl) };
		}

		public override LoginPages GetPageInfo()
		{
			return LoginPages.ValidateOTPPage;
		}

		public override void OnAdvise()
		{
			// Refreshed on each advise, because the control otherwise keeps the text it was given
			// in GetControls.
			lockoutTextControl.Text = LockoutText;
			base.OnAdvise();
		}

		public override void OnSelected()
		{
			base.OnSelected();
			if (!ClientStatus.UserConnected)
			{
				messageControl.Text = "GateKeeper user not connected";
				return;
			}

			if (!ClientStatus.IsOtp)
			{
				messageControl.Text = "User not connected via one-time-passcode";
				return;
			}

			loginMethodControl.Text = ClientStatus.UserName;
		}

		public override LoginStructure OnLogin()
		{
			CPLogHelper.Info(string.Empty);

			if (string.IsNullOrEmpty(otpControl.Text))
			{
				return new LoginStructure
				{
					StatusInfo = new()
					{
						Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
						Text = "OTP code is required."
					}
				};
			}

			var dto = new CPValidateOTPDto
			{
				CredUI = true,
				Code = otpControl.Text,
				UserID = Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI ? Guid.Empty : otpUser.ID
			};

			var response = AsyncHelper.RunSync(() => APICalls.CPFindCredentialsWithOTP(dto, SessionId));
			if (response.Succeeded && response.Data is not null)
			{
				var credentialResponse = response.Data;
				// The code field is cleared on both success and failure, so the next attempt
				// starts from an empty field.
				otpControl.Text = string.Empty;
				return LoginStructureHelper.CreateLoginStructureBasedOnResponseCode(Context, credentialResponse);
			}

			otpControl.Text = string.Empty;
			// A failed or empty response returns an empty LoginStructure with no status message.
			return new LoginStructure();
		}
	}
}
