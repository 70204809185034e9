/*
 * Lets the user pick one of several credentials passed in by the caller, listed in a combo box,
 * and then logs in with the chosen one. The combo box is filled on OnAdvise and emptied on
 * OnUnadvise so items do not pile up across registrations. On submit, the selected index picks the
 * credential, which is stored on the provider before the base-class builder is called.
 */
using CredProvider.NET;
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    class MultipleCredentialsPage : CredentialPage
    {
        private ComboBoxControl listCredentialsControl;
        /// <summary>
        /// Kept in the same order as the combo box items, so SelectedIndex indexes it directly.
        /// </summary>
        private readonly List<CPFindCredentialsResponseCredential> credentialsList;

        public MultipleCredentialsPage(GKCP provider, List<CPFindCredentialsResponseCredential> dto) : base(provider) { credentialsList = dto; }

        public override IEnumerable<CredentialControl> GetControls()
        {
            var goBackToMultipleAuthenticatorPagePageCommandLink = new CommandLinkControl(this, "Home");
            goBackToMultipleAuthenticatorPagePageCommandLink.Clicked += (e, m) => GoToHomePage();
            // Starts with no items; OnAdvise adds one item for each credential.
            listCredentialsControl = new ComboBoxControl(this, 0, new string[] { }, true);
            return new List<CredentialControl> { IconControl, TitleControl, new SmallTextControl(this, "SELECT YOUR CREDENTIAL TO LOGIN"), listCredentialsControl, new SubmitButtonControl(this, listCredentialsControl), goBackToMultipleAuthenticatorPagePageCommandLink };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.SELECT_CRED_PAGE;
        }

        public override void OnAdvise()
        {
            ClearComboBox();
            bool credentialsHaveDifferentUsers = credentialsList.Any(x => credentialsList.FirstOrDefault().UserID != x.UserID);
            foreach (var credential in credentialsList)
            {
                string cred = credentialsHaveDifferentUsers ? $"{credential.DisplayName}: {credential.Credential.Domain}\\{credential.Credential.UserName}" : $"{credential.Credential.Domain}\\{credential.Credential.UserName}";
                listCredentialsControl.Add(cred);
            }
            // Preselects the first entry, so submitting without making a choice uses it.
            listCredentialsControl.SelectedIndex = 0;
            base.OnAdvise();
        }

        public override void OnUnadvise()
        {
            ClearComboBox();
            base.OnUnadvise();
        }

        private void ClearComboBox()
        {
            if (listCredentialsControl != null)
            {
                // Removes items from the last index down, so removing one item never shifts the
                // indexes still to be visited.
                for (int j = listCredentialsControl.Count - 1; j >= 0; j--)
                {
                    listCredentialsControl.Remove(j);
                }
            }
        }

        public override LoginStructure OnLogin()
        {
            var chosenCredential = credentialsList[listCredentialsControl.SelectedIndex];
            // Set before the builder below, which takes no arguments. Other pages, such as the
            // verify password page, also read ChosenCredential.
            Provider.ChosenCredential = chosenCredential;
            return CreateLoginStructureForChosenCredential();
        }
    }
}
