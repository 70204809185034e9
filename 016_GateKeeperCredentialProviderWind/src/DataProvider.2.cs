/*
 * A single lazily created instance polls a status call in a background loop and caches the latest
 * status. Every poll result raises a status event, and a second event fires only when the derived
 * service state flips between OK and NOT_FOUND. StartBackgroundListeners cancels any running loop
 * before starting a new one at 500 ms, and StopBackgroundListeners ends it. Handlers of both
 * events run on the polling task, not on the caller's thread.
 */
using GateKeeper.Common;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GateKeeper.CredentialProvider.Windows
{
    public sealed class DataProvider
    {
        /// <summary>
        /// Lazy's default thread-safe mode builds exactly one instance on first access to Instance.
        /// </summary>
        private static readonly Lazy<DataProvider> lazy =
            new Lazy<DataProvider>(() => new DataProvider());

        public static DataProvider Instance { get { return lazy.Value; } }

        public CPClientStatus ClientStatus { get; private set; }
        /// <summary>
        /// Static, and it starts at the enum's default value, so the first poll raises the change
        /// event only if its result differs from that value.
        /// </summary>
        public static CPGateKeeperServiceState GateKeeperServiceState { get; private set; } = default(CPGateKeeperServiceState);
        private CancellationTokenSource _cancellationToken = new CancellationTokenSource();
        /// <summary>
        /// Stays -1 and is passed to the status call as is until StartBackgroundListeners sets a
        /// session.
        /// </summary>
        private int SessionId = -1;
        private static readonly object ClientStatusLocker = new object();

        private DataProvider() { }

        public void StartBackgroundListeners(int sessionId = -1)
        {
            SessionId = sessionId;
            // Cancelling the old source first makes the previous loop exit at its next check, so a
            // restart does not leave two pollers running.
            _cancellationToken?.Cancel();
            _cancellationToken = new CancellationTokenSource();
            StartClientStatusListener(500);
        }

        public void StopBackgroundListeners()
        {
            _cancellationToken?.Cancel();
        }

        public event EventHandler<ClientStatusReceivedEventArgs> OnClientStatusReceived;
        public event EventHandler<GateKeeperServiceStateEventArgs> OnGateKeeperServiceStateChanged;

        private void StartClientStatusListener(int interval = 1000)
        {
            // The token is captured once, so this loop keeps watching its own source even after a
            // restart swaps the field.
            var token = _cancellationToken.Token;
            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        var result = await GateKeeper.DataService.Windows.APICalls.CPGetStatus(SessionId);
                        lock (ClientStatusLocker)
                        {
                            ClientStatus = result.Data;
                        }
                        OnClientStatusReceived?.Invoke(this, new ClientStatusReceivedEventArgs(result));
                        // For example, a failed call moves OK to NOT_FOUND and raises the change
                        // event once, and further failures raise nothing until a call succeeds
                        // again.
                        var newServiceState = result.Succeeded ? CPGateKeeperServiceState.OK : CPGateKeeperServiceState.NOT_FOUND;
                        if (GateKeeperServiceState != newServiceState)
                        {
                            GateKeeperServiceState = newServiceState;
                            OnGateKeeperServiceStateChanged?.Invoke(this, new GateKeeperServiceStateEventArgs(GateKeeperServiceState));
                        }
                    }
                    catch (Exception e)
                    {
                        // An exception only skips the rest of this pass, and the loop goes on
                        // after the delay.
                        Log.Error("ClientStatus Listener exception: {Message}", e.Message);
                    }
                    // The delay does not take the token, so a stop is noticed up to one interval
                    // later.
                    await Task.Delay(interval);
                }

            }, token);
        }
    }
}
