/*
 * Collects an admin access password, checks it with the service through CPValidateAdminAccess, and
 * on success hands control to a new WindowsLoginPage that shares the same Context. GetControls
 * creates the input control that OnLogin later reads, so GetControls must run before OnLogin.
 * OnSelected starts the page timeout each time the page is shown.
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
	public sealed class AdminAccessPage : CredentialPage
    {
		private PasswordTextControl adminAccessControl;
		/// <summary>
		/// Used both as the timeout given to the base page and in the countdown text, so the
		/// message always matches the configured limit.
		/// </summary>
		private readonly int TimeoutSeconds = 120;
		public AdminAccessPage(IGKCPContext context) : base(context)
		{
			_timeoutSeconds = TimeoutSeconds;
		}

		public override IEnumerable<CredentialControl> GetControls()
		{
			// Recreated on every call, so OnLogin reads whichever instance the most recent
			// GetControls returned.
			adminAccessControl = new(this, "", "ADMIN ACCESS PASSWORD", focused: true);
			return new List<CredentialControl> { IconControl, TitleControl, new SmallTextControl(this, "ADMIN ACCESS LOGIN"), 
			new SmallTextControl(this, "Enter the admin access password to continue."), adminAccessControl,
			new SmallTextControl(this, "You have " + TimeoutSeconds.ToString() + " seconds to enter the password."), 
			SigninOptionsControl, new SubmitButtonControl(this, adminAccessControl) };
		}

		public override void OnSelected()
		{
			base.OnSelected();
			StartTimeout();
		}

		public override LoginPages GetPageInfo()
		{
			return LoginPages.AdminAccessPage;
		}

		public override LoginStructure OnLogin()
		{
			CPLogHelper.Info(string.Empty);

			// An empty entry is rejected here, without any service call.
			if (string.IsNullOrEmpty(adminAccessControl.Text))
			{
				return new LoginStructure
				{
					StatusInfo = new()
					{
						Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
						Text = "Admin Access Password is Required"
					}
				};
			}

			var dto = new CPAdminOrRecoveryCodeAccessDto
			{
				CredUI = true,
				Password = adminAccessControl.Text
			};

			// Blocks until the service answers. Both the call's Succeeded flag and the returned
			// data's own Success flag must be true.
			var response = AsyncHelper.RunSync(() => APICalls.CPValidateAdminAccess(dto, SessionId));
			if (response.Succeeded && response.Data.Success)
			{
				return new LoginStructure
				{
					// return to Windows Login page after validating admin access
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
						Text = "Admin Access Password is incorrect"
					}
				};
			}
		}
	}
}
