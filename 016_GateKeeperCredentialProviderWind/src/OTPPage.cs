/*
 * Collects a one-time code from an authenticator app and sends it to the server to obtain the
 * user's credentials. The constructor keeps the user record passed in by the caller. OnSelected
 * fills a status line in the credentials-dialog scenario and starts the 120-second timeout.
 * OnAdvise refreshes the lockout text. OnLogin sends the code, including the stored user's ID only
 * outside the credentials dialog. On success it passes the server's response to the shared helper;
 * otherwise it returns to the email page.
 */
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Models;
using GateKeeper.DataService.Windows;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class OTPPage : CredentialPage
    {
        private PasswordTextControl otpControl;
        /// <summary>
        /// Built from LockoutText in GetControls and refreshed from it again in OnAdvise, so the
        /// text is current each time the tile is shown.
        /// </summary>
        private SmallTextControl lockoutTextControl;
        private SmallTextControl messageControl;
        private readonly CPFindUserByEmailResponse otpUser = new CPFindUserByEmailResponse();
        private readonly int TimeoutSeconds = 120;

        public OTPPage(IGKCPContext context, CPFindUserByEmailResponse dto)
            : base(context)
        {
            otpUser = dto;
            // Sets the timeout
            _timeoutSeconds = TimeoutSeconds;
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            otpControl = new PasswordTextControl(this, "", "OTP CODE", true);
            lockoutTextControl = new SmallTextControl(this, LockoutText);
            messageControl = new SmallTextControl(this, "");
            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "ENTER YOUR OTP CODE"),
                new SmallTextControl(this, "Enter OTP from your Authenticator app."),
                otpControl,
                new SubmitButtonControl(this, otpControl),
                new SmallTextControl(this, "You have " + TimeoutSeconds + " seconds to enter OTP code."),
                HomeControl,
                lockoutTextControl,
                messageControl
            };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.OTPPage;
        }
        public override void OnAdvise()
        {
            lockoutTextControl.Text = LockoutText;
            base.OnAdvise();
        }

        public override void OnSelected()
        {
            base.OnSelected();
            // Connection state is shown only in the credentials dialog; in other scenarios
            // messageControl stays empty. The checks run in order: not connected, then not
            // connected by one-time passcode, and otherwise the user name is shown.
            if (Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
            {
                if (!ClientStatus.UserConnected)
                {
                    messageControl.Text = "GateKeeper user not connected";
                }
                else if (!ClientStatus.IsOtp)
                {
                    messageControl.Text = "User not connected via one-time-passcode";
                }
                else
                {
                    messageControl.Text = ClientStatus.UserName;
                }
            }
            StartTimeout();
        }

        public override LoginStructure OnLogin()
        {
            CPLogHelper.Info("");
            if (string.IsNullOrEmpty(otpControl.Text))
            {
                return new LoginStructure
                {
                    StatusInfo = new StatusInfo
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "OTP code is required.",
                    }
                };
            }

            // In the credentials dialog UserID is sent as Guid.Empty. In other scenarios it is the
            // ID from the user record given to the constructor.
            var dto = new CPValidateOTPDto
            {
                CredUI = Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI,
                Code = otpControl.Text,
                UserID = Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI ? Guid.Empty : otpUser.ID
            };
            var result = AsyncHelper.RunSync(() => APICalls.CPFindCredentialsWithOTP(dto, SessionId));
            // A failed call or null data sends the user back to the email page instead of showing
            // an error on this tile.
            if (result.Succeeded && result.Data != null)
            {
                var response = result.Data;
                // The code box is cleared before leaving, so a code that has already been sent is
                // no longer in it if this page is shown again.
                otpControl.Text = string.Empty;
                return LoginStructureHelper.CreateLoginStructureBasedOnResponseCode(Context, response);
            }
            return new LoginStructure
            {
                NextPage = new EmailPage(Context),
            };
        }
    }
}
