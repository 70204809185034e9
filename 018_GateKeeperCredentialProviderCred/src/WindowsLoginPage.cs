using CredProvider.NET.Interop2;
using GateKeeper.CredentialProviderCommon.Windows;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Models;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    /// <summary>
    /// A class that represents the main authentication page. Displays a list of credentials and returns a logon credential 
    /// and any errors.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class WindowsLoginPage :
        CredentialPage
    {
        #region Private Member Variables.

        private EditTextControl usernameControl;
        private EditTextControl domainControl;
        private PasswordTextControl passwordControl;
        /// <summary>
        /// One value drives both the base-class timeout and the "You have 120 seconds" text, so
        /// changing it keeps the two in step.
        /// </summary>
        private readonly int TimeoutSeconds = 120;

        #endregion

        #region Constructors/Destructor Methods.

        /// <summary>
        /// Constructor that takes the credential provider context.
        /// </summary>
        /// <param name="context">The credential provider context.</param>
        public WindowsLoginPage(IGKCPContext context) : base(context)
        {
            // Set in the constructor so the value is in place before OnSelected starts the timer.
            _timeoutSeconds = TimeoutSeconds;
        }

        #endregion

        #region CredentialPage Implementation.

        /// <summary>
        /// Overridden. See <see cref="CredentialPage.GetControls"/> for documentation.
        /// </summary>
        /// <returns>See <see cref="CredentialPage.GetControls"/> for documentation.</returns>
        public override IEnumerable<CredentialControl> GetControls()
        {
            // The controls are rebuilt and the fields reassigned on every call, so OnLogin reads
            // whichever set was built last. GetControls must run before OnLogin.
            domainControl = new EditTextControl(this, Domain, "Domain", false);
            // The username starts empty and is the only field created with focus. The domain is
            // pre-filled.
            usernameControl = new EditTextControl(this, "", "Username", true);
            passwordControl = new PasswordTextControl(this, "", "Password");
            // The list order gives each control its index for the field calls. The submit button
            // is tied to the password field.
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

        /// <summary>
        /// Overridden. Called when this page is selected (and therefore visible).
        /// </summary>
        public override void OnSelected()
        {
            base.OnSelected();

            // We need to start the timeout handler for this page here rather than in OnLogin. This is because if a field
            // state has been set to CPFS_DISPLAY_IN_SELECTED_TILE (only), when the page is first shown (i.e. it's not already
            // shown and changed with a simple SetString) the field will be removed. If the call then returns false, and the
            // "NONE_IMPLEMENTED" function is triggered (because the above didn't trigger any pages or events), then the
            // page is closed, and will never have a chance to reset the timer, leading to reset errors upon page destruction.
            // This way, we will ALWAYS have a running controller if we are going to close the passed form.
            StartTimeout();
        }

        /// <summary>
        /// Overridden. See <see cref="CredentialPage.GetPageInfo"/> for documentation.
        /// </summary>
        /// <returns>See <see cref="CredentialPage.GetPageInfo"/> for documentation.</returns>
        public override LoginPages GetPageInfo()
        {
            return LoginPages.WindowsLogin;
        }

        /// <summary>
        /// Overridden. Return a LoginCredential on the back of the entered username, password and domain.
        /// </summary>
        /// <returns>An LoginCredential object wrapped in a LoginStructure or an error LoginStructure if an error occurred.
        /// A null LoginCredential will tell Credential Provider to clear any stored credentials and display a message with advice</returns>
        public override LoginStructure OnLogin()
        {
            CPLogHelper.Info();

            // All three fields must be non-empty. A whitespace-only value still passes, and a
            // failure returns an error status with no credential.
            if (string.IsNullOrEmpty(usernameControl.Text) || string.IsNullOrEmpty(passwordControl.Text) || string.IsNullOrEmpty(domainControl.Text))
            {
                return new LoginStructure()
                {
                    StatusInfo = new StatusInfo
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "Invalid username, domain or password"
                    }
                };
            }
            // The credential is kept on the shared Context as well as being returned in the
            // structure.
            Context.WindowsLoginCredential = new NetworkCredential(usernameControl.Text, passwordControl.Text, domainControl.Text);
            return new LoginStructure
            {
                Credential = Context.WindowsLoginCredential
            };
        }
        #endregion

        #region Properties.

        private string Domain
        {
            get
            {
                // This is queried on every read of Domain and is never cached.
                string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                if (string.IsNullOrEmpty(domain))
                {
                    // If we can't retrieve the domain name, use the local machine name, as this works for non-domain
                    // joined endpoints (which will not return a domain name).
                    domain = Environment.MachineName;
                }

                return domain;
            }
        }

        #endregion
    }
}
