/*
 * Shown while the background service is not awake. Selecting the page starts a loop that calls
 * Refresh every second until the provider reports the service as awake or the loop is cancelled.
 * The Refresh link runs the same check on demand. Once the service is awake, Refresh picks the
 * default page for the usage scenario and navigates home.
 */
using CredProvider.NET;
using CredProvider.NET.Interop2;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class ServiceNotRunningPage : CredentialPage
    {
        public ServiceNotRunningPage(GKCP provider) : base(provider)
        {
        }

        CancellationTokenSource _cts;

        private void BackgroundServiceStatusTask()
        {
            _cts = new CancellationTokenSource();

            Task.Run(() =>
            {
                do
                {
                    Refresh();
                    // Refresh has already navigated away when the service is awake, so the loop
                    // stops right after it, without waiting.
                    if (Provider.ServiceState == GateKeeper.Common.CPGateKeeperServiceState.AWAKE || _cts.IsCancellationRequested)
                        break;
                    Thread.Sleep(1000);
                } while (!_cts.IsCancellationRequested);

                // Cancels the source once the loop ends, whether it stopped because the service
                // woke or because of cancellation.
                _cts.Cancel();
            });
        }

        public override void OnSelected()
        {
            BackgroundServiceStatusTask();
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            CommandLinkControl manualRefreshLink = new CommandLinkControl(this, "Refresh");
            manualRefreshLink.Clicked += (e, m) => ManualRefresh();

            timerTextControl = new SmallTextControl(this, "");

            return new List<CredentialControl>
            {
                IconControl, 
                TitleControl, 
                new SmallTextControl(this, "WAITING FOR GATEKEEPER SERVICE"),
                timerTextControl,
                manualRefreshLink
            };
        }

        SmallTextControl timerTextControl;

        public override LoginPages GetPageInfo()
        {
            return LoginPages.SERVICE_NOT_RUNNING_PAGE;
        }

        public override LoginStructure OnLogin()
        {
            return null;
        }

        private void ManualRefresh()
        {
            Refresh();
        }

        private void Refresh()
        {
            // Shows the time of the last check. Example: a check at 14:05:09 gives "Updated:
            // 14:05:09".
            timerTextControl.Text = $"Updated: {DateTime.Now.TimeOfDay:hh\\:mm\\:ss}";
            // While the service is not awake, only the timestamp changes.
            if (Provider.ServiceState != GateKeeper.Common.CPGateKeeperServiceState.AWAKE)
            {
                return;
            }

            if (Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
            {
                SetDefaultPageCredUI();
            }
            else
            {
                // Outside CredUI, blocks until the user is disconnected and only then selects the
                // login-screen default page.
                _ = DisconnectUser().Result;
                SetDefaultPageLoginScreen();
            }
            GoToHomePage();
        }
    }
}
