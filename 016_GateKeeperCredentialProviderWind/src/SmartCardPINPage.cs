/*
 * Collects a smart card PIN within 60 seconds and submits it to the GateKeeper service for a
 * matching Windows credential. The constructor keeps an optional message that OnSelected shows in
 * place of the default prompt; in the CredUI scenario, OnSelected shows the connected user's state
 * instead. OnLogin repeats the CredUI checks, calls CPFindCredentialsSmartCard synchronously with
 * the PIN and session id, clears the PIN, and turns the reply into a LoginStructure.
 */
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Models;
using GateKeeper.DataService.Windows;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Policy;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class SmartCardPINPage : CredentialPage
    {
        private PasswordTextControl pinControl;
        private SmallTextControl messageControl;
        private SmallTextControl statusTextControl;
        private SmallTextControl lockoutTextControl;
        private string message;

        /// <summary>
        /// Shared by the inherited timeout field and the on-screen notice of the 60 seconds.
        /// </summary>
        private readonly int TimeoutSeconds = 60;
        /// <summary>
        /// m is the prompt shown in place of the default text; a null or empty value keeps "Enter
        /// your Smartcard PIN".
        /// </summary>
        public SmartCardPINPage(IGKCPContext context, string m = null) : base(context)
        {
            message = m;
            _timeoutSeconds = TimeoutSeconds;
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            pinControl = new PasswordTextControl(this, "", "SMARTCARD PIN", true);
            
            var Link = new CommandLinkControl(this, "Sign-in options");
            Link.Clicked += (c, e) => ChangePage(new LoginOptionsPage(Context));

            messageControl = new SmallTextControl(this, "Enter your Smartcard PIN");
            lockoutTextControl = new SmallTextControl(this, LockoutText);
            statusTextControl = new SmallTextControl(this, StatusText);

            var UIControls = new List<CredentialControl>()
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "SMARTCARD LOGIN"),
                messageControl,
                pinControl,
                new SmallTextControl(this, $"You have {TimeoutSeconds} seconds to enter your PIN."),

                statusTextControl,
                HomeControl,
                lockoutTextControl,
                new SubmitButtonControl(this, pinControl)
            };

            return UIControls;
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.SmartCardPIN;
        }

        public override void OnAdvise()
        {
            // Status and lockout text are read again on each advise so the page shows current
            // values, not those captured when the controls were made.
            statusTextControl.Text= StatusText;
            lockoutTextControl.Text= LockoutText;
            base.OnAdvise();
        }

        public override void OnSelected()
        {
            base.OnSelected();
            if(string.IsNullOrEmpty(message) == false)
            {
                messageControl.Text = message;
            }

            // In CredUI the PIN only applies to a GateKeeper user connected by smart card, so the
            // prompt is replaced by the reason it cannot be used or by the connected user's name.
            // This overrides any message from the constructor.
            if(Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
            {
                // Check to ensure the smart card PIN is being used to authenticate
                if(ClientStatus.UserConnected == false)
                {
                    messageControl.Text = "GateKeeper user not connected";
                }
                else if(ClientStatus.DeviceType != Common.DeviceType.SmartCard)
                {
                    messageControl.Text = "User not connected via smartcard";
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
            var dto = new CPSmartCardLoginDto
            {
                Background = false,
                CredUI = Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI,
                Pin = pinControl.Text
            };

            // The checks from OnSelected are repeated here, since the connection state can change
            // between showing the page and submitting.
            if (dto.CredUI)
            {
                // Validate CredUI scenario
                if (!ClientStatus.UserConnected)
                {
                    return new LoginStructure
                    {
                        StatusInfo = new StatusInfo
                        {
                            Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = "GateKeeper user is not currently connected"
                        }
                    };
                }

                if (ClientStatus.DeviceType != Common.DeviceType.SmartCard)
                {
                    return new LoginStructure
                    {
                        StatusInfo = new StatusInfo
                        {
                            Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = "A different login method or device is currently active"
                        }
                    };
                }
            }

            // The service call is awaited synchronously because OnLogin must return its result
            // directly.
            var response = AsyncHelper.RunSync(() =>
                APICalls.CPFindCredentialsSmartCard(dto, SessionId));

            if (response.Succeeded && !(response.Data is null))
            {
                var data = response.Data;
                // The PIN is cleared on both paths so a retry starts from an empty field.
                pinControl.Text = string.Empty;
                return LoginStructureHelper.CreateLoginStructureBasedOnResponseCode(Context, data); 
            }
            pinControl.Text = string.Empty;
            // An empty LoginStructure, with no status text, is returned when the call fails or
            // yields no data.
            return new LoginStructure();
        }
    }
}
