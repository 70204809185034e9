/*
 * Waiting page shown while the service is not running. Selecting it starts a background loop that
 * calls Refresh about once a second until the provider reports RUNNING. Refresh stamps the status
 * line with the current time and, once the service runs, sets the default page and goes home. A
 * Refresh link runs the same check on demand. Refresh writes to the status control that
 * GetControls creates, so GetControls must run first.
 */
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.CPHelpers;
namespace GateKeeper.CredentialProvider.Remote
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class ServiceNotRunningPage : CredentialPage
    {
        public ServiceNotRunningPage(GKCP provider) : base(provider)
        {
            
        }

        SmallTextControl statusTextControl;

        CancellationTokenSource _cts;
        void BackgroundServiceStatusTask()
        {
            // Replaced on every selection. The loop reads this field on each pass, so it follows
            // whichever source is newest.
            _cts = new CancellationTokenSource();

            Task.Run(() =>
            {
                do
                {
                    // Refresh runs before the state check, so a service that is already running is
                    // acted on in the first pass, with no one-second wait.
                    Refresh();
                    if (Provider.ServiceState == CPGateKeeperServiceState.RUNNING || _cts.IsCancellationRequested)
                        break;

                    // Blocks a thread-pool thread for one second between checks.
                    System.Threading.Thread.Sleep(1000);
                } while (!_cts.IsCancellationRequested);
                _cts.Cancel();
            });
        }

        public override void OnSelected()
        {
            BackgroundServiceStatusTask();
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            var refreshControl = new CommandLinkControl(this, "Refresh");
            refreshControl.Clicked += (e, m) =>
            {
                Refresh();
            };

            statusTextControl = new SmallTextControl(this, "");

            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "WAITING FOR GATEKEEPER SERVICE"),
                statusTextControl,
                refreshControl
            };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.SERVICE_NOT_RUNNING_PAGE;
        }

        public override LoginStructure OnLogin()
        {
            // This page offers no login of its own, so it returns no structure.
            return null;
        }

        private void Refresh()
        {
            Serilog.Log.Information($"ServiceNotRunningPage::Refresh::{DateTime.Now.TimeOfDay:hh\\:mm\\:ss}");
            // Time of day formatted as hh:mm:ss, for example 14:05:09.
            statusTextControl.Text = $"Updated: {DateTime.Now.TimeOfDay:hh\\:mm\\:ss}";

            if (Provider.ServiceState == CPGateKeeperServiceState.RUNNING)
            {
                SetDefaultPageCredUIOrRemote();
                GoToHomePage();
            }
        }
    }
}
