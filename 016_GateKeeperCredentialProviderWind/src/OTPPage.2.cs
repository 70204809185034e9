/*
 * Asks for a one-time passcode and exchanges it through a remote call for the credentials it
 * unlocks. The base class then decides the next step from that response. Outside the credential
 * prompt, the passcode is tied to the user record found by EmailPage. In the prompt no record is
 * passed, and a message line shows whether a suitable user is connected. A lockout line shows the
 * provider's LockoutText and is refreshed on each OnAdvise. The code field is cleared on deselect
 * and after a successful call.
 */
using CredProvider.NET;
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using Serilog;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GateKeeper.CredentialProvider.Windows
{
    /// <summary>
    /// Implements logic for the GateKeeper OTP Page
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class OTPPage : CredentialPage
    {
        #region UI Controls
        private PasswordTextControl otpControl;
        private SmallTextControl messageControl;
        private SmallTextControl lockoutTextControl;
        #endregion
        /// <summary>
        /// The initializer is replaced by the constructor argument. That argument is null when the
        /// page is opened from the options page in the credential prompt, and it is read only
        /// outside the prompt.
        /// </summary>
        private readonly CPFindUserByEmailResponse otpUser = new CPFindUserByEmailResponse();


        public OTPPage(GKCP provider, CPFindUserByEmailResponse dto) : base(provider) { otpUser = dto; }

        public override System.Collections.Generic.IEnumerable<CredentialControl> GetControls()
        {
            otpControl = new PasswordTextControl(this, "", "OTP CODE", true);
            messageControl = new SmallTextControl(this, $"Enter your one-time-passcode.");
            var goBackLoginOptions = new CommandLinkControl(this, "Sign-in options");
            goBackLoginOptions.Clicked += (e, m) => ChangePage(new LoginOptionsPage(Provider));
            lockoutTextControl = new SmallTextControl(this, Provider.LockoutText);
            var controlList = new List<CredentialControl> { IconControl, TitleControl, new SmallTextControl(this, "ENTER YOUR OTP CODE") };

            // The message line is added only in the prompt or invalid scenarios. In the prompt,
            // OnSelected fills it in.
            if (Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_INVALID || Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
            {
                controlList.Add(messageControl);
            }
            controlList.Add(otpControl);
            controlList.Add(new SubmitButtonControl(this, otpControl));
            controlList.Add(goBackLoginOptions);
            controlList.Add(lockoutTextControl);
            return controlList;
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.OTP_LOGIN_PAGE;
        }

        public override void OnAdvise()
        {
            lockoutTextControl.Text = Provider.LockoutText;
            base.OnAdvise();
        }

        public override void OnSelected()
        {
            // Picks one message in order of priority: no connected user, then a user not connected
            // by passcode, and otherwise the connected user's name.
            if (Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
            {
                if (!Provider.ClientStatus.UserConnected)
                {
                    messageControl.Text = "GateKeeper user not connected";
                }
                else if (!Provider.ClientStatus.IsOtp)
                {
                    messageControl.Text = "User not connected via one-time-passcode";
                }
                else
                {
                    messageControl.Text = Provider.ClientStatus.UserName;
                }
            }
            base.OnSelected();
        }

        public override void OnDeselected()
        {
            otpControl.Text = string.Empty;
            base.OnDeselected();
        }

        public override LoginStructure OnLogin()
        {
            Log.Information(LogMethodCall.MethodCall());
            if (String.IsNullOrEmpty(otpControl.Text))
            {
                return new LoginStructure()
                {
                    StatusInfo = new StatusInfo()
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "OTP code is required."
                    }
                };
            }


            var response = APICalls.CPFindCredentialsWithOTP(new CPValidateOTPDto
            {
                CredUI = (Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI),
                Code = otpControl.Text,
                UserID = Usage != _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI ? otpUser.ID : Guid.Empty
            }, Provider.SessionId).Result;

            // The response data must also be non-null. The code field is cleared before moving on
            // so the used code does not stay in the field.
            if (response.Succeeded && response.Data != null)
            {
                var findCredentialsResponse = response.Data;
                otpControl.Text = string.Empty;
                return CreateLoginStructureBasedOnResponseCode(findCredentialsResponse);
            }

            // Any failure, including a wrong code, goes back to the email page instead of showing
            // an error, so the lookup starts again.
            return new LoginStructure()
            {
                NextPage = new EmailPage(Provider)
            };

        }
    }
}
