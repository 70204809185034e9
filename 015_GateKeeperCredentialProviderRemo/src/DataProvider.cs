/*
 * Polls the status endpoint for a session in the background, every two seconds by default, and
 * publishes each result. Each poll stores the latest ClientStatus and raises
 * OnClientStatusReceived. OnGateKeeperServiceStateChanged is raised only when the static service
 * state changes value. A single instance is created lazily and shared. StartBackgroundListeners
 * must be called to begin polling. Calling it again cancels the previous loop before starting a
 * new one, and StopBackgroundListeners ends polling.
 */
using GateKeeper.DataService.Windows;
using GateKeeper.Common;
using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using GateKeeper.CredentialProvider.Windows;

namespace GateKeeper.CredentialProvider.Remote
{
    public sealed class DataProvider
    {
        private static readonly Lazy<DataProvider> lazy =
            new Lazy<DataProvider>(() => new DataProvider());

        public static DataProvider Instance { get { return lazy.Value; } }

        /// <summary>
        /// Starts as UNKNOWN, so the first poll that gets past the status call always raises the
        /// change event.
        /// </summary>
        public static CPGateKeeperServiceState GateKeeperServiceState { get; private set; } = CPGateKeeperServiceState.UNKNOWN;

        private CancellationTokenSource _cancellationToken = new CancellationTokenSource();

        private static readonly object ClientStatusLocker = new object();

        /// <summary>
        /// Stays -1 until StartBackgroundListeners sets it, and is passed unchanged to each status
        /// call.
        /// </summary>
        int SessionId = -1;

        DataProvider()
        {
        }

        public void StartBackgroundListeners(int sessionId = -1)
        {
            SessionId = sessionId;
            // Cancels the earlier source so its loop stops at its next check instead of polling
            // alongside the new one.
            _cancellationToken?.Cancel();
            _cancellationToken = new CancellationTokenSource();

            StartClientStatusListener(2000);
        }

        public void StopBackgroundListeners()
        {
            _cancellationToken?.Cancel();
        }

        public CPClientStatus ClientStatus
        {
            get; private set;
        }

        public event EventHandler<ClientStatusReceivedEventArgs> OnClientStatusReceived;

        public event EventHandler<GateKeeperServiceStateEventArgs> OnGateKeeperServiceStateChanged;

        private void StartClientStatusListener(int interval = 2000)
        {
            // The token is captured once, so this loop keeps watching its own source even after a
            // restart replaces the field.
            var token = _cancellationToken.Token;
            Task.Run(async () =>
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

                        // Raised on every completed call, including unsucceeded ones, and on a
                        // background thread.
                        OnClientStatusReceived?.Invoke(this, new ClientStatusReceivedEventArgs(result));

                        // Any unsucceeded result counts as NOT_RUNNING. For example, RUNNING
                        // followed by a failed call fires the change event once, with NOT_RUNNING.
                        var serviceState = result.Succeeded ? CPGateKeeperServiceState.RUNNING : CPGateKeeperServiceState.NOT_RUNNING;
                        if (GateKeeperServiceState != serviceState)
                        {
                            GateKeeperServiceState = serviceState;
                            
                            OnGateKeeperServiceStateChanged?.Invoke(this, new GateKeeperServiceStateEventArgs(GateKeeperServiceState));
                        }
                    }
                    catch (Exception e)
                    {
                        // The exception is only logged; the loop waits the usual delay and then
                        // polls again.
                        Log.Error("ClientStatus Listener exception: {Message}", e.Message);
                    }

                    // The delay is not given the token, so a stop takes effect only after the
                    // current wait ends.
                    await Task.Delay(interval);
                }
            }, token);
        }
    }
}
