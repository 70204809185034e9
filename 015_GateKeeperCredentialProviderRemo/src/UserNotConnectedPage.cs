/*
 * Waiting page for when no user is connected. While the page is advised, it listens to the shared
 * DataProvider's status events. On the first status showing a connected user, it unsubscribes,
 * sets the default page and goes home. The Refresh link runs the same check once on demand, and a
 * second link returns to the sign-in options page. The page has no submit control, and OnLogin
 * throws.
 */
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.CPHelpers;
using GateKeeper.CredentialProvider.Windows;
namespace GateKeeper.CredentialProvider.Remote
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class UserNotConnectedPage : CredentialPage
    {
        public UserNotConnectedPage(GKCP provider) : base(provider)
        {
        }

        private void Instance_OnClientStatusReceived(object sender, ClientStatusReceivedEventArgs e)
        {
            // Reads the stored ClientStatus rather than the event args. This handler runs on the
            // poller's background thread.
            if (DataProvider.Instance.ClientStatus.UserConnected)
            {
                // Unsubscribes before navigating, so later polls do not repeat the navigation.
                DataProvider.Instance.OnClientStatusReceived -= Instance_OnClientStatusReceived;
                SetDefaultPageCredUIOrRemote();
                GoToHomePage();
            }
        }

        public override void OnAdvise()
        {
            // Subscribed on advise and removed on unadvise, so the handler lives only as long as
            // the page is advised.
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
            refreshControl.Clicked += (e, m) =>
            {
                Refresh();
            };

            var prevPage = new CommandLinkControl(this, "Sign-in options");
            prevPage.Clicked += (e, m) =>
            {
                ChangePage(new LoginOptionsPage(Provider));
            };


            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "GATEKEEPER USER IS NOT CONNECTED"),
                prevPage,
                refreshControl
            };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.USER_NOT_CONNECTED_PAGE;
        }

        public override LoginStructure OnLogin()
        {
            throw new NotSupportedException();
        }

        private void Refresh()
        {
            // Uses the last status stored by the poller; no new request is made.
            if (DataProvider.Instance.ClientStatus.UserConnected)
            {
                SetDefaultPageCredUIOrRemote();
                GoToHomePage();
            }
        }
    }
}
