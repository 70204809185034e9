/*
 * Accepts a recovery code, checks it with CPValidateRecoveryCode, and on success moves on to a new
 * WindowsLoginPage over the same Context. It follows the admin access flow: the same DTO type, and
 * a 120-second timeout that is set through the base _timeoutSeconds and started on each selection.
 */
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Models;
using GateKeeper.DataService.Windows;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
	[ClassInterface(ClassInterfaceType.None)]
	public sealed class RecoveryCodePage : CredentialPage
    {
		private PasswordTextControl recoveryCodeControl;
		private SmallTextControl loginMethodControl;
		private SmallTextControl messageControl;
		private readonly int TimeoutSeconds = 120;
		public RecoveryCodePage(IGKCPContext context) : base(context)
		{
			_timeoutSeconds = TimeoutSeconds;
		}

		public override IEnumerable<CredentialControl> GetControls()
		{
			// Rebuilt on each GetControls call; OnLogin reads the most recent instance.
			recoveryCodeControl = new(this, "", "RECOVERY CODE", true);
			loginMethodControl = new(this, "RECOVERY CODE LOGIN");
			messageControl = new(this, "Enter your recovery code to continue.");
			return new List<CredentialControl> { IconControl, TitleControl, loginMethodControl, messageControl, recoveryCodeControl,
			new SmallTextControl(this, "You have " + TimeoutSeconds.ToString() + " seconds to enter the code."),
			SigninOptionsControl, new SubmitButtonControl(this, recoveryCodeControl) };
		}

		public override void OnSelected()
		{
			base.OnSelected();
			StartTimeout();
		}

		public override LoginPages GetPageInfo()
		{
			return LoginPages.UseRecoveryCodePage;
		}

		public override LoginStructure OnLogin()
		{
			CPLogHelper.Info(string.Empty);

			if (!string.IsNullOrEmpty(recoveryCodeControl.Text))
			{
				var dto = new CPAdminOrRecoveryCodeAccessDto
				{
					CredUI = true,
					Password = recoveryCodeControl.Text
				};

				var response = AsyncHelper.RunSync(() => APICalls.CPValidateRecoveryCode(dto, SessionId));
				// Success needs both a completed call and a true Success flag in the returned
				// data. Any other outcome shows the same "incorrect" message, so a failed call
				// looks the same to the user as a wrong code.
				if (response.Succeeded && response.Data.Success)
				{
					return new LoginStructure
					{
						// return to Windows Login page after validating recovery code
						NextPage = new WindowsLoginPage(Context)
					};
				}
				else
				{
					return new LoginStructure
					{
						StatusInfo = new()
						{
							Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
							Text = "Recovery code is incorrect"
						}
					};
				}
			}
			// Reached only when the field is empty; no service call is made.
			return new LoginStructure
			{
				StatusInfo = new()
				{
					Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
					Text = "Recovery code is required"
				}
			};
		}
	}
}
