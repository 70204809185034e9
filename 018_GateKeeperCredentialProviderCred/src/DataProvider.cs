/*
 * Keeps one shared instance that polls the service for client status on a background task and
 * publishes each result through events. StartBackgroundListeners records a session id, cancels any
 * earlier loop and starts a new one every 500 ms; StopBackgroundListeners cancels it. Each poll
 * stores the returned data in ClientStatus under a lock and raises OnClientStatusReceived.
 * OnGateKeeperServiceStateChanged is raised only when the derived state differs from the last one.
 */
namespace GateKeeper.CredentialProviderCredUI.Windows
{
    using GateKeeper.Common;
    using GateKeeper.CredentialProviderCommon.Windows.Helpers;
    using GateKeeper.DataService.Windows;
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public sealed class DataProvider
    {
        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe initialization, so the private constructor runs
        /// once even if Instance is first read from several threads.
        /// </summary>
        private static readonly Lazy<DataProvider> lazy = new Lazy<DataProvider>(() => new DataProvider());
        public static DataProvider Instance { get { return lazy.Value; } }
        /// <summary>
        /// Starts as Unknown while polls only yield Running or NotResponding, so the first poll
        /// always raises the state-changed event.
        /// </summary>
        public static GateKeeperServiceState GateKeeperServiceState { get; private set; } = GateKeeperServiceState.Unknown;
        private static readonly object ClientStatusLocker = new object();
        private CancellationTokenSource _cancellationToken = new();
        public CPClientStatus ClientStatus { get; private set; }


        /// <summary>
        /// Stays -1 until StartBackgroundListeners sets it; passed with every status request.
        /// </summary>
        private int SessionId = -1;

        private DataProvider()
        {

        }


        public void StartBackgroundListeners(int sessionId = -1)
        {
            SessionId = sessionId;
            // Cancels the previous loop before replacing the token source, so repeated starts do
            // not leave two pollers running.
            _cancellationToken?.Cancel();
            _cancellationToken = new CancellationTokenSource();
            // Polls every 500 ms, overriding the 1000 ms default.
            StartClientStatusListener(500);
        }

        public void StopBackgroundListeners()
        {
            _cancellationToken?.Cancel();
        }

        #region Client Status
        public event EventHandler<ClientStatusReceivedEventArgs> OnClientStatusReceived;
        public event EventHandler<GateKeeperServiceStateEventArgs> OnGateKeeperServiceStateChanged;

        private void StartClientStatusListener(int interval = 1000)
        {
            // Captured once, so this loop keeps watching its own token even after a later start
            // replaces _cancellationToken.
            var token = _cancellationToken.Token;
            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        var result = await APICalls.CPGetStatus(SessionId);


                        lock (ClientStatusLocker)
                        {
                            ClientStatus = result.Data;
                        }

                        // Raised after every poll, successful or not, and on the background task.
                        OnClientStatusReceived?.Invoke(this, new ClientStatusReceivedEventArgs(result));

                        // A failed call counts as NotResponding. An exception goes to the catch
                        // and leaves the state as it was.
                        var state = result.Succeeded ? GateKeeperServiceState.Running : GateKeeperServiceState.NotResponding;

                        if (GateKeeperServiceState != state)
                        {
                            GateKeeperServiceState = state;
                            OnGateKeeperServiceStateChanged?.Invoke(this, new GateKeeperServiceStateEventArgs(GateKeeperServiceState));
                        }
                    }
                    catch (Exception ex)
                    {
                        CPLogHelper.Error(ex, "ClientStatus Listener exception: ");
                    }

                    // The delay is not given the token, so a stop can take up to one interval
                    // before the loop sees the cancellation.
                    await Task.Delay(interval);
                }
            }, token);
        }
        #endregion
    }

}
