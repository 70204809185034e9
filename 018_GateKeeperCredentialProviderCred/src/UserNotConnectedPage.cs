/*
 * Shows a not-connected notice and returns to the home page once the shared DataProvider reports
 * the user as connected. This happens either when a status poll arrives or when the user clicks
 * Refresh. The page listens to OnClientStatusReceived while advised and stops listening on
 * unadvise or as soon as it leaves. OnLogin gives no credential.
 */
namespace GateKeeper.CredentialProviderCredUI.Windows
{
    using GateKeeper.CredentialProviderCommon.Windows.Enums;
    using System.Collections.Generic;

    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class UserNotConnectedPage : CredentialPage
    {
        public UserNotConnectedPage(IGKCPContext context) : base(context)
        {
        }

        /// <summary>
        /// Runs on the DataProvider polling task and reads the stored ClientStatus rather than the
        /// event arguments.
        /// </summary>
        private void Instance_OnClientStatusReceived(object sender, ClientStatusReceivedEventArgs e)
        {
            if (DataProvider.Instance.ClientStatus.UserConnected)
            {
                // Unsubscribe the event handler
                DataProvider.Instance.OnClientStatusReceived -= Instance_OnClientStatusReceived;
                // The handler is removed before navigating, so a later poll does not repeat the
                // navigation.
                SetDefaultPageCredUI();
                GoToHomePage();
            }    
        }

        public override void OnAdvise()
        {
            // The check is active only while the page is advised; OnUnadvise removes it, and
            // removing a handler that is not attached does nothing.
            DataProvider.Instance.OnClientStatusReceived += Instance_OnClientStatusReceived;
            base.OnAdvise();
        }

        public override void OnUnadvise()
        {
            DataProvider.Instance.OnClientStatusReceived -= Instance_OnClientStatusReceived;
            base.OnUnadvise();
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            var refreshControl = new CommandLinkControl(this, "Refresh");
            // Lets the user trigger the same check without waiting for the next poll.
            refreshControl.Clicked += (e, m) => 
            {
                Refresh();
            };

            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "GATEKEEPER USER IS NOT CONNECTED"),
                SigninOptionsControl,
                refreshControl
            };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.CLIENT_COMPUTER_NOT_ONLINE;
        }

        public override LoginStructure OnLogin()
        {
            // No credential is produced from this page.
            return null;
        }

        /// <summary>
        /// Same check as the event handler, and the subscription is removed if it succeeds.
        /// </summary>
        private void Refresh()
        {
            if (DataProvider.Instance.ClientStatus.UserConnected)
            {
                DataProvider.Instance.OnClientStatusReceived -= Instance_OnClientStatusReceived;
                SetDefaultPageCredUI();
                GoToHomePage();
            }
        }
    }
}
