/*
 * A page shown while the user is not connected offers Refresh and Sign-in options links. While
 * advised, it listens to the shared status poller. In the credential UI scenario, once the cached
 * status reports the user as connected, it unsubscribes, sets the default credential UI page and
 * goes home. Refresh makes the same check on demand, and outside that scenario neither path leaves
 * the page.
 */
using System.Collections.Generic;
using CredProvider.NET.Interop2;
using System.Runtime.InteropServices;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class UserNotConnectedPage : CredentialPage
    {
        public UserNotConnectedPage(GKCP provider) : base(provider)
        {
        }

        private void Instance_OnClientStatusReceived(object sender, ClientStatusReceivedEventArgs e)
        {
            // Reads the status cached on the singleton, not the event arguments, so it sees
            // whatever the latest poll stored.
            if (DataProvider.Instance.ClientStatus.UserConnected &&
                Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
            {
                // Unsubscribing before navigating keeps later poll results from repeating the
                // navigation.
                DataProvider.Instance.OnClientStatusReceived -= Instance_OnClientStatusReceived;
                SetDefaultPageCredUI();
                GoToHomePage();
            }
        }

        public override void OnAdvise()
        {
            // The page listens to the shared poller while advised. Its handler runs on the
            // poller's background task, not the UI thread.
            DataProvider.Instance.OnClientStatusReceived += Instance_OnClientStatusReceived;
            base.OnAdvise();
        }

        public override void OnUnadvise()
        {
            // Removing the handler stops the long-lived singleton from calling into this page
            // after it is unadvised.
            DataProvider.Instance.OnClientStatusReceived -= Instance_OnClientStatusReceived;
            base.OnUnadvise();
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            CommandLinkControl refresh = new CommandLinkControl(this, "Refresh");
            // Refresh makes no call of its own and relies on the last polled status, which can be
            // up to one poll interval old.
            refresh.Clicked += (e, m) => { Refresh(); };
            CommandLinkControl signInOptions = new CommandLinkControl(this, "Sign-in options");
            // Opens a new options page for the same provider.
            signInOptions.Clicked += (e, m) => ChangePage(new LoginOptionsPage(Provider));
            List<CredentialControl> controls = new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "GATEKEEPER USER IS NOT CONNECTED"),
                signInOptions,
                refresh
            };
            return controls;
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.USER_NOT_CONNECTED_PAGE;
        }

        private void Refresh()
        {
            if (DataProvider.Instance.ClientStatus.UserConnected &&
                Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
            {
                SetDefaultPageCredUI();
                GoToHomePage();
            }
        }
    }
}
