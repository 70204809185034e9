using System;
using System.Threading;
using System.Threading.Tasks;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.DataService.Windows;

namespace GateKeeper.CredentialProviderUI.Windows.Services
{
    /// <summary>
    /// One status poll of the service for the window, with what it found.
    /// </summary>
    public sealed class ClientStatusReceivedEventArgs : EventArgs
    {
        public GateKeeperServiceState ServiceState { get; }
        /// <summary>
        /// Null when the service did not answer.
        /// </summary>
        public CPClientStatus ClientStatus { get; }

        public ClientStatusReceivedEventArgs(GateKeeperServiceState serviceState, CPClientStatus clientStatus)
        {
            ServiceState = serviceState;
            ClientStatus = clientStatus;
        }
    }

    /// <summary>
    /// Polls the service's status for the logon window and subscribes it to the service's events (token touched,
    /// quick-unlock device, card scanned) once while the service runs.
    /// </summary>
    public sealed class DataProvider
    {
        private static readonly Lazy<DataProvider> lazy = new Lazy<DataProvider>(() => new DataProvider());
        public static DataProvider Instance => lazy.Value;

        private readonly string[] EventsToSubscribe = { "TouchedToken", "QuickUnlockDeviceAvailable", "CardScanned" };
        private CancellationTokenSource _cancellationToken;
        private int _hasSubscribedToEvents;

        private DataProvider()
        {
        }

        /// <summary>
        /// Raised on a thread-pool thread after each poll.
        /// </summary>
        public event EventHandler<ClientStatusReceivedEventArgs> OnClientStatusReceived;

        /// <summary>
        /// Polls every 500 ms; a new window's call stops the poll of the one before.
        /// </summary>
        public void StartBackgroundListeners(int sessionId = -1)
        {
            _cancellationToken?.Cancel();
            var cancellation = _cancellationToken = new CancellationTokenSource();
            SafeTask.Run(async () =>
            {
                while (!cancellation.IsCancellationRequested)
                {
                    try
                    {
                        var result = await APICalls.CPGetStatus(sessionId);
                        var state = result.Succeeded ? GateKeeperServiceState.OK : GateKeeperServiceState.NotRunning;
                        OnClientStatusReceived?.Invoke(this, new ClientStatusReceivedEventArgs(state, result.Data));
                    }
                    catch (Exception ex)
                    {
                        CPLogHelper.Error(ex, "ClientStatus Listener exception: ");
                    }
                    await Task.Delay(500, cancellation.Token);
                }
            }, "DataProvider::StartBackgroundListeners", cancellation.Token);
        }

        /// <summary>
        /// Subscribes once; later calls do nothing until ResetSubscriptionFlag.
        /// </summary>
        public async Task SubscribeToEventsAsync()
        {
            if (Interlocked.Exchange(ref _hasSubscribedToEvents, 1) == 1)
                return;
            try
            {
                var result = await EventsSubscriber.SubscribeAsync(EventsToSubscribe);
                CPLogHelper.Info($"Subscribed to events result: Succeeded={result.Succeeded}, ErrorMessage={result.ErrorMessage}");
                if (!result.Succeeded)
                    ResetSubscriptionFlag();
            }
            catch (Exception ex)
            {
                CPLogHelper.Warn("Failed to subscribe to events: " + ex.Message);
                ResetSubscriptionFlag();
            }
        }

        /// <summary>
        /// The service went away: subscribe again when it is back.
        /// </summary>
        public void ResetSubscriptionFlag() => Interlocked.Exchange(ref _hasSubscribedToEvents, 0);
    }
}
