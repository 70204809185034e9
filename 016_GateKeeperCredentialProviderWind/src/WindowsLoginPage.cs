/*
 * Collects a Windows domain, user name and password and returns them as a NetworkCredential.
 * GetControls builds the three inputs and prefills the domain with the machine's network domain,
 * or the machine name when there is none. OnSelected starts a timeout, whose length the
 * constructor takes from the 120-second constant that is also shown in the on-page message.
 * OnLogin stores the credential on the shared context as well as returning it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Models;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class WindowsLoginPage : CredentialPage
    {
        private EditTextControl usernameControl;
        private EditTextControl domainControl;
        private PasswordTextControl passwordControl;

        private readonly int TimeoutSeconds = 120;

        public WindowsLoginPage(IGKCPContext context) : base(context)
        {
            // The base page's timeout gets the same constant that GetControls prints, so the
            // message and the timer agree.
            _timeoutSeconds = TimeoutSeconds;
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            domainControl = new EditTextControl(this, Domain, "Domain");
            usernameControl = new EditTextControl(this, "", "Username", true);
            passwordControl = new PasswordTextControl(this, "", "Password");

            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "WINDOWS LOGIN"),
                new SmallTextControl(this, "Enter your Windows credentials to continue."),
                domainControl,
                usernameControl,
                passwordControl,
                new SmallTextControl(this, "You have " + TimeoutSeconds.ToString() + " seconds to login."),
                HomeControl,
                new SubmitButtonControl(this, passwordControl)
            };
        }

        public override void OnSelected()
        {
            base.OnSelected();
            // The timeout restarts, after base selection handling, each time this page is
            // selected.
            StartTimeout();
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.PAGE_WINDOWS;
        }

        public override LoginStructure OnLogin()
        {
            CPLogHelper.Info();

            // All three fields must be non-empty. A whitespace-only value still passes this check.
            if (string.IsNullOrEmpty(usernameControl.Text) ||
                string.IsNullOrEmpty(passwordControl.Text) ||
                string.IsNullOrEmpty(domainControl.Text))
            {
                return new LoginStructure { StatusInfo = new StatusInfo { Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "Invalid username, domain or password" } };
            }

            Context.WindowsLoginCredential = new NetworkCredential(usernameControl.Text, passwordControl.Text, domainControl.Text);

            return new LoginStructure { Credential = Context.WindowsLoginCredential };
        }

        private string Domain
        {
            get
            {
                // The lookup runs each time the property is read; GetControls reads it once when
                // building the domain box.
                string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                if (string.IsNullOrEmpty(domain))
                {
                    // On a machine with no domain, DomainName is empty, so the box shows the
                    // computer's own name.
                    domain = Environment.MachineName;
                }

                return domain;
            }
        }
    }
}
