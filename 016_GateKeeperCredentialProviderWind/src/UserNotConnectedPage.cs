/*
 * Shows a page telling the user that the GateKeeper user is not connected, with sign-in options
 * and a Refresh link. While advised, it listens to the shared status poller. In the CredUI
 * scenario, once the latest status reports the user connected, it detaches its handler, sets the
 * default CredUI page and returns home. Refresh runs the same check on demand.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using CredProvider.NET.Interop2;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.Common;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class UserNotConnectedPage : CredentialPage
    {
        public UserNotConnectedPage(IGKCPContext context) : base(context)
        {
        }

        private void Instance_OnClientStatusReceived(object? sender, ClientStatusReceivedEventArgs e)
        {
            // Checks the cached status rather than the event args, and runs on the poller's
            // background thread.
            if (DataProvider.Instance.ClientStatus?.UserConnected == true && this.Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
            {
                // Removing itself first means the switch happens once, even if later polls also
                // report connected.
                DataProvider.Instance.OnClientStatusReceived -= Instance_OnClientStatusReceived;
                SetDefaultPageCredUI();
                GoToHomePage();
            }
        }

        public override void OnAdvise()
        {
            // Paired with the removal in OnUnadvise, so the singleton stops calling the page once
            // it is no longer advised.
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

            refreshControl.Clicked += (c, e) => Refresh();

            return new List<CredentialControl>()
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "GATEKEEPER USER IS NOT CONNECTED"),
                this.SigninOptionsControl,
                refreshControl
            };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.UserNotConnected;
        }

        /// <summary>
        /// The page has nothing to submit, so it returns no login structure.
        /// </summary>
        public override LoginStructure OnLogin() => null;

        private void Refresh()
        {
            // Makes no new request; it checks the status from the most recent poll.
            if (DataProvider.Instance.ClientStatus?.UserConnected == true && this.Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
            {
                SetDefaultPageCredUI();
                GoToHomePage();
            }
        }
    }
}
