/*
 * Lets the user choose one of several stored credentials from a combo box, then passes the choice
 * to the shared login-structure helper. The list given to the constructor stays the same for the
 * page's lifetime. OnAdvise fills the combo box from that list and OnUnadvise empties it. OnLogin
 * maps the selected index back into the same list, so the entries in the box must stay in list
 * order. The timeout is 60 seconds and starts when the page is selected.
 */
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Models;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    internal class MultipleCredentialsPage : CredentialPage
    {
        private ComboBoxControl listCredentialsControl;
        private readonly List<CPFindCredentialsResponseCredential> credentialsList;
        private readonly int TimeoutSeconds = 60;

        public MultipleCredentialsPage(IGKCPContext context, List<CPFindCredentialsResponseCredential> dto)
            : base(context)
        {
            credentialsList = dto;
            // Sets the timeout
            _timeoutSeconds = TimeoutSeconds;
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            // The box starts empty and OnAdvise adds the entries. OnAdvise uses this field without
            // a null check, so GetControls must run first.
            listCredentialsControl = new ComboBoxControl(this, 0, new string [0], true);

            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "SELECT YOUR CREDENTIAL TO LOGIN"),
                listCredentialsControl,
                new SmallTextControl(this, $"You have {TimeoutSeconds} seconds to select a credential."),
                new SubmitButtonControl(this, listCredentialsControl),
                HomeControl,
            };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.MultipleCredentialsPage;
        }

        public override void OnSelected()
        {
            base.OnSelected();
            StartTimeout();
        }

        public override void OnAdvise()
        {
            // Clear combo box if it was already initialized. 
            ClearComboBox();

            // if the credentials belong to different users, prefix each entry with its display name
            var appendDomain = credentialsList.Any(x => credentialsList.FirstOrDefault().UserID != x.UserID);
            foreach (var cred in credentialsList)
            {
                var displayName = appendDomain ? $"{cred.DisplayName}: {cred.Credential.Domain}\\{cred.Credential.UserName}" : $"{cred.Credential.Domain}\\{cred.Credential.UserName}";
                listCredentialsControl.Add(displayName);
            }
            // Set the default selection to the first index.
            listCredentialsControl.SelectedIndex = 0;
            base.OnAdvise();
        }

        public override void OnUnadvise()
        {
            // Clear combo box, just in case
            ClearComboBox();
            base.OnUnadvise();
        }

        // Removes all entries from the combo box
        private void ClearComboBox()
        {
            if (listCredentialsControl != null)
            {
                // Count is read once because each Remove(0) shrinks the box. A loop that checked
                // the live count against a rising index would stop halfway.
                int count = listCredentialsControl.Count;
                for (int i = 0; i < count; ++i)
                {
                    listCredentialsControl.Remove(0);
                }
            }
        }

        public override LoginStructure OnLogin()
        {
            // The selected index is used directly as a position in credentialsList, which relies
            // on OnAdvise having added entries in list order.
            var credential = credentialsList[listCredentialsControl.SelectedIndex];
            // Stored on the shared context so that later pages, such as the update and verify
            // password pages, can read ChosenCredential.
            Context.ChosenCredential = credential;
            return LoginStructureHelper.CreateLoginStructureForChosenCredential(Context);
        }
    }
}
