/*
 * Keeps one shared, lazily created instance that polls the service for client status in the
 * background and publishes each result. StartBackgroundListeners cancels any earlier polling loop,
 * records the session id and starts a new loop; StopBackgroundListeners only cancels. Each poll
 * stores the latest status under a lock and raises OnClientStatusReceived. It raises
 * OnGateKeeperServiceStateChanged only when the connected state flips. Subscribing to the token,
 * quick-unlock and card-scan events is handled separately.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.DataService.Windows;

namespace GateKeeper.CredentialProvider.Windows
{
    public sealed class DataProvider
    {
        public static DataProvider Instance { get => lazy.Value; }
        /// <summary>
        /// Set whenever SubscribeAsync returns without throwing, whatever its Succeeded value, and
        /// reset the same way on unsubscribe.
        /// </summary>
        public bool HasSubscribedToEvents = false;

        /// <summary>
        /// Replaced on each start, and each loop keeps the token it began with, so cancelling an
        /// old source stops only that loop.
        /// </summary>
        private CancellationTokenSource _cancellationToken = new CancellationTokenSource();
        private static readonly object ClientStatusLocker = new object();
        private int SessionId = -1;

        private readonly string[] EventsToSubscribe = new[]
        {
            "TouchedToken",
            "QuickUnlockDeviceAvailable",
            "CardScanned"
        };

        private DataProvider()
        {
        }

        public void StartBackgroundListeners(int sessionId = -1)
        {
            // The loop reads this on every poll, so a new id is used from the next request on.
            SessionId = sessionId;
            // Cancelling before replacing keeps a repeated start from leaving two loops running.
            _cancellationToken?.Cancel();
            _cancellationToken = new CancellationTokenSource();
            StartClientStatusListener(500);
        }

        public void StopBackgroundListeners()
        {
            _cancellationToken?.Cancel();
        }

        public CPClientStatus? ClientStatus { get; private set; }

        public event EventHandler<ClientStatusReceivedEventArgs>? OnClientStatusReceived;
        public event EventHandler<GateKeeperServiceStateEventArgs>? OnGateKeeperServiceStateChanged;
        /// <summary>
        /// Starts as NotInitialized, which no poll ever produces, so the first poll always raises
        /// the change event once.
        /// </summary>
        public static GateKeeperServiceState GateKeeperServiceState { get; private set; } = GateKeeperServiceState.NotInitialized;

        private void StartClientStatusListener(int interval = 1000)
        {
            var token = _cancellationToken.Token;
            Task.Run(async () =>
            {
                // Cancellation is checked once per pass, so a stop takes effect only after the
                // current request and the delay; at 500 ms each pass is the request time plus half
                // a second.
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        var result = await APICalls.CPGetStatus(SessionId);

                        // Only the assignment is locked, and both events below run outside it on
                        // this loop's thread-pool thread.
                        lock (ClientStatusLocker)
                        {
                            ClientStatus = result.Data;
                        }

                        OnClientStatusReceived?.Invoke(this, new ClientStatusReceivedEventArgs(result));

                        var svcState = result.Succeeded ? GateKeeperServiceState.Connected : GateKeeperServiceState.NotConnectected;
                        if (GateKeeperServiceState != svcState)
                        {
                            GateKeeperServiceState = svcState;
                            OnGateKeeperServiceStateChanged?.Invoke(this, new GateKeeperServiceStateEventArgs(GateKeeperServiceState));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing call or a throwing handler is logged, and the loop carries on
                        // after the usual delay.
                        CPLogHelper.Error(ex, "ClientStatus Listener exception: ");
                    }

                    await Task.Delay(interval);
                }
            }, token);
        }

        private static readonly Lazy<DataProvider> lazy = new Lazy<DataProvider>(() => new DataProvider()); // Instance of DataProvider

        public async Task SubscribeToEventsAsync()
        {
            try
            {
                CPLogHelper.Info("Subscribing to events...");
                var result = await EventsSubscriber.SubscribeAsync(EventsToSubscribe);
                CPLogHelper.Info($"Subscribed to events result: Succeeded={result.Succeeded}, ErrorMessage={result.ErrorMessage}");
                HasSubscribedToEvents = true;
            }
            catch (Exception ex)
            {
                CPLogHelper.Warn("Failed to subscribe to events: " + ex.Message);
            }
        }

        public async Task UnsubscribeFromEventsAsync()
        {
            try
            {
                CPLogHelper.Info("Unsubscribing from events...");
                // The same three event names used to subscribe are passed here.
                var result = await EventsSubscriber.UnsubscribeAsync(EventsToSubscribe);
                CPLogHelper.Info($"Unsubscribed from events result: Succeeded={result.Succeeded}, ErrorMessage={result.ErrorMessage}");
                HasSubscribedToEvents = false;
            }
            catch (Exception ex)
            {
                CPLogHelper.Warn("Failed to unsubscribe from events: " + ex.Message);
            }
        }
    }
}
