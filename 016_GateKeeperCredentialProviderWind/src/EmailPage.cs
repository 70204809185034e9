/*
 * Builds the email-entry step of one-time-passcode login. GetControls creates the email box and
 * status text and keeps them in fields, because later callbacks read them. The heading it adds
 * depends on whether the context holds a CredSSP candidate. OnLogin rejects an empty address.
 * Otherwise it looks the user up by email and, on success, moves to an OTP page seeded with the
 * response data, or else shows an error. OnAdvise refreshes the status text and OnDeselected
 * clears the address, so GetControls must run before either of them or OnLogin.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Models;
using CredProvider.NET.Interop2;
using System.Drawing;
using GateKeeper.CredentialProviderCommon.Windows;
using GateKeeper.DataService.Windows;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class EmailPage : CredentialPage
    {
        private EditTextControl emailControl;
        private SmallTextControl statusTextControl;

        public EmailPage(IGKCPContext context) : base(context)
        {
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            // The flag only picks the heading label; both modes otherwise get the same controls in
            // the same order.
            bool credSSPCandidateMode = Context.IsCredSSPCandidateSet;
            emailControl = new EditTextControl(this, "", "EMAIL ADDRESS", true);
            statusTextControl = new SmallTextControl(this, StatusText);

            List<CredentialControl> controls = new List<CredentialControl> {
                IconControl,
                TitleControl
            };

            if(credSSPCandidateMode)
                controls.Add(new SmallTextControl(this, "REMOTE LOGIN"));
            else
                controls.Add(new SmallTextControl(this, "ONE-TIME-PASSCODE LOGIN"));

            controls.Add(new SmallTextControl(this, "Enter your email address"));
            controls.Add(emailControl);
            controls.Add(statusTextControl);
            controls.Add(SigninOptionsControl);
            // The button is given the email box as its adjacent field.
            controls.Add(new SubmitButtonControl(this, emailControl));

            return controls;
        }

        public override void OnAdvise()
        {
            // StatusText is copied again on every advise, so a value set after GetControls still
            // reaches the field.
            statusTextControl.Text = StatusText;
            base.OnAdvise();
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.PAGE_EMAIL;
        }

        public override void OnDeselected()
        {
            // Clearing on deselect means a return to this tile starts with an empty address.
            emailControl.Text = string.Empty;
            base.OnDeselected();
        }

        public override LoginStructure OnLogin()
        {
            CPLogHelper.Info();

            if(string.IsNullOrEmpty(emailControl.Text)){
                return new LoginStructure{StatusInfo = new StatusInfo{Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "Email address is required."}};
            }
  
            // Waits for the asynchronous lookup, which also carries the session id, before
            // choosing the next step.
            Result<CPFindUserByEmailResponse> result = AsyncHelper.RunSync(() => APICalls.CPFindUserByEmail(emailControl.Text, SessionId));
            
            if(result.Succeeded){
                return new LoginStructure{NextPage = new OTPPage(Context, result.Data)};
            }
          
            // Every failed lookup gets this same message, whatever the reason.
            return new LoginStructure{StatusInfo = new StatusInfo{Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "Invalid Email or you are not an authorized user for this computer. Please contact your administrator."}};
           
        }
    }
}
