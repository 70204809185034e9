/*
 * Keeps this computer in step with its hub server through four background loops that share one
 * cancellation token: Start starts them after staggered delays and Stop ends them. The main loop
 * renews the hub token when needed and posts computer info. It then runs SyncComputer, which
 * applies the hub's settings and reconciles local users in bulk or per-user batches, and it
 * refreshes the connected user's hub session and credentials. The logs, slow and heartbeat loops
 * do their work only while the helper holds a token. The main and logs loops fold their outcomes
 * into a long bit-flag sync code that is logged in hex. The remaining public methods forward
 * single requests to ServerSyncHelpers, which ResetHubInfo rebuilds when the hub endpoint changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using GateKeeper.Common;
using GateKeeper.Common.ServerDto;
using GateKeeper.Common.LocalServerDto;
using GateKeeper.Cryptography;
using GateKeeper.DBSecure;
using GateKeeper.DBSecure.Models;

namespace GateKeeper.Core.HubAccess
{
    /// <summary>
    /// Owns the hub sync for one endpoint. HubInfo and the helper describe the configured host and
    /// port. The loops read _serverSyncHelpers on every use, so a rebuild by ResetHubInfo takes
    /// effect on their next call.
    /// </summary>
    public class ServerSync
    {
        /// <summary>
        /// _context supplies every collaborator below. Nothing is cached, so the properties that
        /// follow read it again on each access.
        /// </summary>
        private readonly IAppContext _context;

        /// <summary>
        /// Null when no user is connected; the main loop and both user-sync paths check for null
        /// before using it.
        /// </summary>
        private ConnectedUser CurrentUser => _context.CurrentUser;

        /// <summary>
        /// Settings row that UpdateCurrentSettings changes in place and saves back through
        /// DBAccessSecure; SyncComputer also writes its Serial.
        /// </summary>
        private GKSettings CurrentSettings => _context.CurrentSettings;
        /// <summary>
        /// Pin policy row, filled from the GlobalPINSettings setting and saved together with
        /// CurrentSettings.
        /// </summary>
        private GKPinSettings CurrentPinSettings => _context.CurrentPinSettings;

        /// <summary>
        /// Local secure store for users, devices, settings and password manager rules; every
        /// reconciliation read and write in this class goes through it.
        /// </summary>
        private DBAccessSecure DBAccessSecure => _context.DBAccessSecure;

        /// <summary>
        /// Used here only to lock the computer when a user sync finds the connected user or its
        /// device gone.
        /// </summary>
        private SecurityManager SecurityManager => _context.SecurityManager;
        /// <summary>
        /// Cleared when the hub's computer record carries ClearAccessLock set to true.
        /// </summary>
        private FailedLoginManager FailedLoginManager => _context.FailedLoginManager;
        /// <summary>
        /// IsOnlineMode decides whether the current user's credentials are refreshed each cycle and
        /// is passed to per-user fetches; the sensitivity tables map range settings to
        /// sensitivities.
        /// </summary>
        private SettingsManager SettingsManager => _context.SettingsManager;
        /// <summary>
        /// Resets database serials when the main thread is set up, and resets the whole database
        /// when a renewal reports this computer removed.
        /// </summary>
        private DBManager DBManager => _context.DBManager;

        /// <summary>
        /// Endpoint and status snapshot. It is created by the address-taking constructor and
        /// replaced whole by ResetHubInfo when the endpoint changes. The main loop updates its
        /// Status, LastSynced and NextSync in place.
        /// </summary>
        public HubInfo HubInfo { get; private set; }
        
        /// <summary>
        /// Tells the main loop to renew the hub token on its next cycle. It is set at thread setup,
        /// after a failed renewal, and after any cycle that raised the connection-lost bit.
        /// </summary>
        private bool _requestNewToken = true;
        /// <summary>
        /// Starts true, so the first cycle with a token posts computer info. It is cleared after a
        /// successful post and set again only through SetNeedComputerPost.
        /// </summary>
        private bool _needComputerPost = true;
        /// <summary>
        /// Source of the jitter in the main loop's wait, drawn between the two main period
        /// constants.
        /// </summary>
        private readonly Random _random = new Random();


        // These are in milliseconds
        private const int SERVER_MAINTHREAD_MIN_PERIOD = 60000;    //60 seconds
        /// <summary>
        /// Random.Next excludes its upper bound, so the main wait runs from 60000 to 119999 ms.
        /// Start also derives the heartbeat, logs and slow-thread start delays from the minimum.
        /// </summary>
        private const int SERVER_MAINTHREAD_MAX_PERIOD = 120000;    //120 seconds
        /// <summary>
        /// Period of the lock-screen image and password manager rules refresh.
        /// </summary>
        private const int SERVER_SLOWTHREAD_PERIOD = 14400000;    //14400 seconds (4 hours)
        /// <summary>
        /// Heartbeat period; the heartbeat thread first starts 30 seconds after Start.
        /// </summary>
        private const int SERVER_HEARTBEAT_PERIOD = 300000;         //300 seconds (5 mins)
        /// <summary>
        /// Fixed pause between rounds of log, scan, scanned-device and update-status posting.
        /// </summary>
        private const int SERVER_LOGSTHREAD_PERIOD = 180000;        //180 seconds (3 mins)
        private const int START_DELAY = 1000;
        /// <summary>
        /// Number of user ids handled per batch in both the bulk and the per-user sync paths; 900
        /// ids become batches of 400, 400 and 100.
        /// </summary>
        private const int BATCH_SIZE = 400;
        /// <summary>
        /// Pause after each batch, failed batches included, so requests to the hub are spread out.
        /// </summary>
        private const int BATCH_DELAY_MS = 100;
        /// <summary>
        /// Thread objects are built by the Setup methods on every Start, and Stop sets each to null
        /// after joining it.
        /// </summary>
        private System.Threading.Thread _mainThread;
        private System.Threading.Thread _slowThread;
        private System.Threading.Thread _heartbeatThread;
        private System.Threading.Thread _logsThread;
        /// <summary>
        /// Bound to the host and port it was built with and rebuilt whenever the endpoint changes;
        /// the context-only constructor leaves it and HubInfo unset.
        /// </summary>
        private ServerSyncHelpers _serverSyncHelpers;

        /// <summary>
        /// Each Start replaces this with a fresh source, and Stop disposes it and sets it to null.
        /// _cancellationToken holds the current source's token, which every loop and start delay
        /// watches.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private CancellationToken _cancellationToken;

        #region INIT
        /// <summary>
        /// Leaves HubInfo and the helper unset; only the address-taking constructor creates them.
        /// </summary>
        public ServerSync(IAppContext context)
        {
            _context = context;
        }
        /// <summary>
        /// Starts as Unprovisioned with zero timestamps, then fetches the server version in the
        /// background so construction does not wait on the network. HubInfo.Version stays unset
        /// until that fetch completes.
        /// </summary>
        public ServerSync(IAppContext context, string serverAddress, int serverPort)
        {
            _context = context;
            HubInfo = new HubInfo
            {
                Host = serverAddress,
                Port = serverPort,
                Status = ServerStatus.Unprovisioned,
                LastSynced = new DateTime(0),
                NextSync = new DateTime(0)
            };
            _serverSyncHelpers = new ServerSyncHelpers(_context, HubInfo.Host, HubInfo.Port);

            // force: true makes GetServerVersion ask the hub instead of returning the cached
            // HubInfo.Version it is about to fill.
            Common.SafeTask.Run(async () =>
            {
                this.HubInfo.Version = await this.GetServerVersion(true);
            });
        }
        /// <summary>
        /// Does nothing when both host and port match, so repeated calls with the same endpoint
        /// keep the current status, timestamps and helper.
        /// </summary>
        public void ResetHubInfo(string serverAddress, int serverPort)
        {
            if (this.HubInfo.Host != serverAddress || this.HubInfo.Port != serverPort)
            {
                this.HubInfo = new HubInfo
                {
                    Host = serverAddress,
                    Port = serverPort,
                    Status = ServerStatus.Unprovisioned,
                    LastSynced = new DateTime(0),
                    NextSync = new DateTime(0)
                };
                // The new helper replaces the old one; because the running loops read this field
                // on each call, their next request goes to the new endpoint.
                _serverSyncHelpers = new ServerSyncHelpers(_context, this.HubInfo.Host, this.HubInfo.Port);

                Common.SafeTask.Run(async () =>
                {
                    this.HubInfo.Version = await this.GetServerVersion(true);
                }, "ServerSync::ResetHubInfo");
            }
        }
        #endregion

        #region INTERFACE
        /// <summary>
        /// Forces a token renewal on the first cycle and calls DBManager.ResetDatabaseSerials with
        /// resetUsers before building the thread. The thread is not started here; Start starts it
        /// after a delay.
        /// </summary>
        private void SetupMainThread()
        {
            _requestNewToken = true;
            this.DBManager.ResetDatabaseSerials(resetUsers: true);
            // The delegate is async, so the loop runs on through awaited continuations. It ends
            // when the token is cancelled, either at the while check or through the cancelled
            // delay.
            _mainThread = new System.Threading.Thread(async () =>
            {
                try
                {
                    LogHelper.Info("MainThread started");

                    while (!_cancellationToken.IsCancellationRequested)
                    {
                        // Bit flags gathered over one cycle and logged in hex. 0x10 means computer
                        // info was posted, 0x1000 settings applied and 0x10000 users synced. 0x100
                        // and 0x10000000 mark computer and user sync problems, and 0x100000000 is
                        // the connection-lost bit that forces a new token. A fully successful
                        // first cycle logs 11010.
                        long syncCode = 0x0L;

                        try
                        {
                            // Renews both when a renewal is pending and whenever the helper holds
                            // no token.
                            if (_requestNewToken || _serverSyncHelpers.IsTokenNull)
                            {
                                LogHelper.Info("RenewToken");
                                var renewResult = await RenewToken();
                                // On success the flag clears, and later cycles reuse the token
                                // until a failure sets it again.
                                if (renewResult.Item1)
                                {
                                    _requestNewToken = false;
                                    HubInfo.Status = renewResult.Item2;
                                    LogHelper.Info($"RenewToken::{HubInfo.Status}");
                                }
                                else
                                {
                                    HubInfo.Status = renewResult.Item2;

                                    LogHelper.Warn($"RenewToken::{HubInfo.Status}");
                                    // A Removed answer resets the whole local database, and
                                    // Disconnected changes only the status. Only Unprovisioned
                                    // raises the connection-lost bit.
                                    if (renewResult.Item2 == ServerStatus.Removed)
                                    {
                                        this.DBManager.ResetDatabase();
                                    }
                                    else if (renewResult.Item2 == ServerStatus.Disconnected)
                                    {
                                        // offline mode
                                    }
                                    else if (renewResult.Item2 == ServerStatus.Unprovisioned)
                                    {
                                        // Connection Lost
                                        syncCode |= 0x100000000;
                                    }
                                    // Every failed renewal schedules another attempt on the next
                                    // cycle. The rest of this cycle still runs below whenever the
                                    // helper holds a token.
                                    _requestNewToken = true;
                                }
                            }

                            if (!_serverSyncHelpers.IsTokenNull)
                            {
                                // Posted once per run until SetNeedComputerPost(true) asks again;
                                // a failed post keeps the flag set, so the next cycle retries.
                                if (_needComputerPost)
                                {
                                    if (await PostComputerInfo())
                                    {
                                        _needComputerPost = false;
                                        syncCode |= 0x10;
                                    }
                                }

                                // SyncComputer returns the code with its own bits added.
                                syncCode = await SyncComputer(syncCode);
                                // Read once into a local, so both steps below act on the same user
                                // for this cycle.
                                var connectedInfo = CurrentUser;
                                if (connectedInfo is not null)
                                {
                                    // A hub session is registered only when the user lacks a hub
                                    // token or an IdP session id. Errors here are logged and do
                                    // not mark the cycle as failed.
                                    if (string.IsNullOrEmpty(connectedInfo.HubUserToken) || string.IsNullOrEmpty(connectedInfo.HubIdpSessionId))
                                    {
                                        try
                                        {
                                            var sessionInfo = await PutConnectedUserInfo(connectedInfo);
                                            Manager.Instance.UpdateCurrentUser(u =>
                                            {
                                                u.HubUserToken = sessionInfo.HubUserToken;
                                                u.HubIdpSessionId = sessionInfo.HubIdpSessionId;
                                            });
                                        }
                                        catch (Exception innerEx)
                                        {
                                            LogHelper.Error("PutConnectedUserInfo: " + innerEx.Message);
                                        }
                                    }

                                    // In online mode the user's credentials are fetched again each
                                    // cycle with the stored serial, and the serial that comes back
                                    // replaces it.
                                    if (SettingsManager.IsOnlineMode)
                                    {
                                        var (credentials, serial) = await GetCurrentUserCredentials(connectedInfo.UserID, connectedInfo.Serial);
                                        Manager.Instance.UpdateCurrentUser(u =>
                                        {
                                            u.Credentials = credentials;
                                            u.Serial = serial;
                                        });
                                    }
                                }
                            }
                        }
                        catch (TaskCanceledException)
                        {
                            // Cancellation during an awaited call ends the loop at once, skipping
                            // the status update and the wait.
                            LogHelper.Info("MainThread stopped by cancellation token");
                            return;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("MainThread: " + ex.Message);
                            // Any other exception counts as connection loss, so the next cycle
                            // renews the token.
                            syncCode |= 0x100000000;
                        }

                        // Disconnected and Removed are kept in both branches, so only a successful
                        // renewal, which sets Connected, moves the status out of them. Otherwise a
                        // clean cycle sets Connected, and a connection-lost cycle drops to
                        // Unprovisioned.
                        if ((syncCode & 0x100000000) == 0x100000000)
                        {
                            _requestNewToken = true;
                            if (HubInfo.Status != ServerStatus.Disconnected && HubInfo.Status != ServerStatus.Removed)
                            {
                                HubInfo.Status = ServerStatus.Unprovisioned;
                            }
                        }
                        else
                        {
                            if (HubInfo.Status != ServerStatus.Disconnected && HubInfo.Status != ServerStatus.Removed)
                            {
                                HubInfo.Status = ServerStatus.Connected;
                            }

                            // LastSynced moves only on cycles without the connection-lost bit.
                            HubInfo.LastSynced = DateTime.Now;
                        }

                        // Example: a draw of 90000 puts NextSync 90 seconds after now; the jitter
                        // keeps each interval between 60 and just under 120 seconds.
                        int waitTime = _random.Next(SERVER_MAINTHREAD_MIN_PERIOD, SERVER_MAINTHREAD_MAX_PERIOD);
                        HubInfo.NextSync = DateTime.Now.AddMilliseconds(waitTime);
                        LogHelper.Info($"Code={syncCode.ToString("X")}, Status={HubInfo.Status}, LastSynced={HubInfo.LastSynced}, NextSync={HubInfo.NextSync}");

                        try
                        {
                            // Waiting on the token lets Stop cut the pause short instead of
                            // waiting out up to two minutes.
                            await Task.Delay(waitTime, _cancellationToken);
                        }
                        catch (TaskCanceledException)
                        {
                            return;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    LogHelper.Info("MainThread: stopped by cancellation token");
                }
                catch (Exception ex)
                {
                    // These outer handlers only log; once reached, the loop stays ended until Stop
                    // and Start build a new thread.
                    LogHelper.Error("MainThread Exception: " + ex.Message);
                }
                finally
                {
                    LogHelper.Info("MainThread: exiting");
                }
            });
        }

        /// <summary>
        /// Builds the logs loop, which Start starts 60 seconds after it is called; each round does
        /// its work only while the helper holds a token.
        /// </summary>
        private void SetupLogsThread()
        {
            _logsThread = new System.Threading.Thread(async () =>
            {
                try
                {
                    LogHelper.Info("LogsThread started");
                    while (!_cancellationToken.IsCancellationRequested)
                    {
                        // Logged in hex at the end of every round; a round skipped for lack of a
                        // token logs 0.
                        long syncCode = 0x0L;

                        try
                        {
                            if (!_serverSyncHelpers.IsTokenNull)
                            {
                                // PostLogs and PostScans each return the code with their own bits
                                // set; the calls after them leave it unchanged.
                                syncCode = await PostLogs(syncCode);
                                syncCode = await PostScans(syncCode);
                                await PostScannedDevices();
                                await CheckUpdateStatus();
                                // A failure in any step is logged and skips the rest of that
                                // round; the next round starts again from PostLogs.
                                await _serverSyncHelpers.TryClientUpdate();
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            LogHelper.Info("LogsThread stopped by cancellation token");
                            return;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("Exception: LogsThread: " + ex.Message);
                        }

                        LogHelper.Info($"LogsThread Code: {syncCode:X}");
                        try
                        {
                            // Fixed 180-second period with no jitter, unlike the main loop.
                            await Task.Delay(SERVER_LOGSTHREAD_PERIOD, _cancellationToken);
                        }
                        catch (TaskCanceledException)
                        {
                            return;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    LogHelper.Info("HubSync LogsThread stopped by cancellation token");
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"LogsThread Exception: " + ex.Message);
                }
                finally
                {
                    LogHelper.Info("HubSync LogsThread: exiting");
                }
            });
        }

        /// <summary>
        /// Builds the slow loop, which Start starts 90 seconds after it is called and which repeats
        /// every four hours.
        /// </summary>
        private void SetupSlowThread()
        {
            _slowThread = new System.Threading.Thread(async () =>
            {
                try
                {
                    LogHelper.Info("SlowThread started");
                    while (!_cancellationToken.IsCancellationRequested)
                    {
                        try
                        {
                            // If the image download throws, the rules update is skipped for this
                            // round as well; both run again after the next period.
                            await _serverSyncHelpers.DownloadLockScreenImage(0);
                            await UpdatePwdMgrRules();
                        }
                        catch (TaskCanceledException)
                        {
                            return;
                        }
                        catch (Exception ex)
                        {
                            // Errors inside this loop are logged at Info level.
                            LogHelper.Info("SlowThread Exception: " + ex.Message);
                        }
                        try
                        {
                            // A cancelled wait ends the thread here; the finally block below still
                            // logs the exit.
                            await Task.Delay(SERVER_SLOWTHREAD_PERIOD, _cancellationToken);
                        }
                        catch (TaskCanceledException)
                        {
                            return;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    LogHelper.Info("SlowThread stopped by cancellation token");
                }
                catch (Exception ex)
                {
                    LogHelper.Error("SlowThread Exception: " + ex.Message);
                }
                finally
                {
                    LogHelper.Info("SlowThread: exiting");
                }
            });
        }

        /// <summary>
        /// Builds the heartbeat loop, which Start starts 30 seconds after it is called; it sends a
        /// heartbeat every five minutes while the helper holds a token.
        /// </summary>
        private void SetupHeartbeatThread()
        {
            _heartbeatThread = new System.Threading.Thread(async () =>
            {
                try
                {
                    LogHelper.Info("HeartbeatThread started");
                    while (!_cancellationToken.IsCancellationRequested)
                    {
                        // Only cancellation is caught inside this loop, so any other exception
                        // from Heartbeat leaves the loop. It is logged below, and heartbeats stop
                        // until the next Start.
                        try
                        {
                            if (!_serverSyncHelpers.IsTokenNull)
                            {
                                var success = await _serverSyncHelpers.Heartbeat();
                                LogHelper.Info($"Heartbeat: {success}");
                            }
                        }
                        catch (TaskCanceledException)
                        {
                            return;
                        }

                        try
                        {
                            await Task.Delay(SERVER_HEARTBEAT_PERIOD, _cancellationToken);
                        }
                        catch (TaskCanceledException)
                        {
                            return;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    LogHelper.Info("HubSync HeartbeatThread: Interrupted");
                }
                catch (Exception ex)
                {
                    LogHelper.Error("HubSync HeartbeatThread Exception: " + ex.Message);
                }
                finally
                {
                    LogHelper.Info("HeartbeatThread: exiting");
                }
            });
        }

        /// <summary>
        /// Creates a new cancellation source and new thread objects. It then starts the threads
        /// after delays of 3, 30, 60 and 90 seconds (main, heartbeat, logs, slow), which gives the
        /// main loop its first cycle before the others check for a token.
        /// </summary>
        public void Start()
        {
            LogHelper.Info("Server Sync starting...");

            // Initialize cancellation token source
            _cancellationTokenSource = new CancellationTokenSource();
            // Captured once, so every loop and delay built below watches this run's source.
            _cancellationToken = _cancellationTokenSource.Token;

            SetupMainThread();
            SetupLogsThread();
            SetupSlowThread();
            SetupHeartbeatThread();

            // Start threads with proper delays
            Task.Delay(3000, _cancellationToken).ContinueWith(t =>
            {
                // A Stop during the delay either cancels it (IsCanceled) or sets the token, and in
                // both cases this thread is never started.
                if (!t.IsCanceled && !_cancellationToken.IsCancellationRequested)
                {
                    _mainThread?.Start();
                }
            }, TaskContinuationOptions.ExecuteSynchronously);

            Task.Delay(SERVER_MAINTHREAD_MIN_PERIOD/2, _cancellationToken).ContinueWith(t =>
            {
                if (!t.IsCanceled && !_cancellationToken.IsCancellationRequested)
                {
                    _heartbeatThread?.Start();
                }
            }, TaskContinuationOptions.ExecuteSynchronously);

            Task.Delay(SERVER_MAINTHREAD_MIN_PERIOD, _cancellationToken).ContinueWith(t =>
            {
                if (!t.IsCanceled && !_cancellationToken.IsCancellationRequested)
                {
                    _logsThread?.Start();
                }
            }, TaskContinuationOptions.ExecuteSynchronously);

            // Evaluated left to right: 60000 * 3 = 180000, divided by 2 gives 90000 ms.
            Task.Delay(SERVER_MAINTHREAD_MIN_PERIOD * 3/2, _cancellationToken).ContinueWith(t =>
            {
                if (!t.IsCanceled && !_cancellationToken.IsCancellationRequested)
                {
                    _slowThread?.Start();
                }
            }, TaskContinuationOptions.ExecuteSynchronously);

            // Returns at once; the threads start later from the delay continuations.
            LogHelper.Info("Server Sync started...");
        }

        /// <summary>
        /// Cancels the shared token, waits up to five seconds for each thread in the order main,
        /// heartbeat, logs, slow, then disposes the source. In the worst case the joins take about
        /// 20 seconds.
        /// </summary>
        public void Stop()
        {
            try
            {
                LogHelper.Info("Server Sync stopping...");
                // Cancelling first lets every loop's delay and while check see the stop before the
                // joins begin.
                _cancellationTokenSource.Cancel();

                if (_mainThread is not null)
                {
                    try
                    {
                        // Join returns false after 5000 ms without throwing, so the field is
                        // cleared whether or not the thread finished. A thread never started,
                        // because Stop ran within its start delay, makes Join throw
                        // ThreadStateException; the empty catch absorbs it and the field stays
                        // set.
                        _mainThread.Join(5000);
                        _mainThread = null;
                        LogHelper.Info("MainThread Stopped");
                    }
                    catch (Exception) { }
                }

                if (_heartbeatThread is not null)
                {
                    try
                    {
                        _heartbeatThread.Join(5000);
                        _heartbeatThread = null;
                        LogHelper.Info("HealthThread Stopped");
                    }
                    catch (Exception) { }
                }

                if (_logsThread is not null)
                {
                    try
                    {
                        _logsThread.Join(5000);
                        _logsThread = null;
                        LogHelper.Info("LogsThread Stopped");
                    }
                    catch (Exception) { }
                }

                if (_slowThread is not null)
                {
                    try
                    {
                        _slowThread.Join(5000);
                        _slowThread = null;
                        LogHelper.Info("SlowThread Stopped");
                    }
                    catch (Exception) { }
                }

                // Once this is disposed and nulled, only Start creates the next source, so Start
                // must run before the loops can be set up again.
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;

                LogHelper.Info("Server Sync Stopped");
            }
            catch (Exception ex)
            {
                // Failures while stopping are only logged.
                LogHelper.Error("Error stopping server sync: " + ex.Message);
            }
        }

        /// <summary>
        /// Lets other code ask for another PostComputerInfo; the main loop sends it on its next
        /// cycle that has a token.
        /// </summary>
        public void SetNeedComputerPost(bool value)
        {
            _needComputerPost = value;
        }

        #endregion

        #region SYNC
        /// <summary>
        /// Maps the helper's (success, status code) pair to a hub status. Success gives Connected,
        /// 202 gives Disconnected and 702 gives Removed. Any other code gives Unprovisioned, which
        /// the main loop treats as connection loss.
        /// </summary>
        private async Task<(bool, ServerStatus)> RenewToken()
        {
            var getTokenResponse = await _serverSyncHelpers.RenewToken();
            if (getTokenResponse.Item1)
            {
                return (true, ServerStatus.Connected);
            }

            if (getTokenResponse.Item2 == 202)
            {
                // Disconnected from hub
                return (false, ServerStatus.Disconnected);
            }

            if (getTokenResponse.Item2 == 702)
            {
                // Removed from hub
                return (false, ServerStatus.Removed);
            }

            // Not found
            return (false, ServerStatus.Unprovisioned);
        }

        /// <summary>
        /// This and the public wrappers below pass their arguments unchanged to the helper and
        /// return its result.
        /// </summary>
        public async Task<bool> PostComputerUpdate(UpdateStatus status, DateTime time)
        {
            return await _serverSyncHelpers.PostComputerUpdateStatus(status, time);
        }

        private async Task<bool> PostComputerInfo()
        {
            return await _serverSyncHelpers.PostComputerInfo();
        }

        public async Task<bool> PostComputerAccessLockState() {
            return await _serverSyncHelpers.PostComputerAccessLockState();
        } 

        public async Task<bool> PostComputerCredential(string username, string domain, string password)
        {
            return await _serverSyncHelpers.PostComputerCredential(username, domain, password);
        }

        /// <summary>
        /// Success means the hub answered 201. The raw status is also returned so callers can tell
        /// other answers apart; for example, 500 gives (false, 500).
        /// </summary>
        public async Task<(bool, int)> PostUser(GKUser user)
        {
            var result = await _serverSyncHelpers.PostUser(user);
            return (result == 201, result);
        }

        public async Task<bool> PutRecoveryCode(Guid user, byte[] code) {
            return await _serverSyncHelpers.PutRecoveryCode(user, code);
        }

        public async Task<bool> PutUser(GKUser user)
        {
            return await _serverSyncHelpers.PutUser(user);
        }

        /// <summary>
        /// A null email is passed through as null.
        /// </summary>
        public async Task<List<UserDto>?> GetUsersByEmail(string email=null)
        {
            return await _serverSyncHelpers.GetAllUsersByEmail(email);
        }

        public async Task<HubSessionInfo> PutConnectedUserInfo(ConnectedUser connectedInfo)
        {
            return await _serverSyncHelpers.PutConnectedUserInfo(connectedInfo);
        }

        public async Task<bool> PutDisconnectedUserInfo(Guid userID)
        {
            return await _serverSyncHelpers.PutDisconnectedUserInfo(userID);
        }

        public async Task<bool> PostIdpFlowIdAndSessionCode(Guid userId, string flowId, string sessionCode, bool approved) {
            return await _serverSyncHelpers.PostIdpFlowIdAndSessionCode(userId, flowId, sessionCode, approved);
        }

        public async Task<SamlAssertionResponse?> PostSamlAssertionRequest(Guid userId, string audience, string subject, string sessionCode) {
            return await _serverSyncHelpers.PostSamlAssertionRequest(userId, audience, subject, sessionCode);
        }

        /// <summary>
        /// serial defaults to -1. The main loop passes the connected user's stored serial and
        /// stores the serial returned with the list.
        /// </summary>
        public async Task<(List<Credential>?, int)> GetCurrentUserCredentials(Guid userID, int serial=-1)
        {
            return await _serverSyncHelpers.GetCurrentUserCredentials(userID, serial);
        }

        public async Task<bool> DeleteCredential(Guid user, Guid credential)
        {
            return await _serverSyncHelpers.DeleteCredential(user, credential);
        }

        /// <summary>
        /// isCP is forwarded unchanged, as in the other credential and device wrappers that take
        /// it.
        /// </summary>
        public async Task<bool> PutCredential(Guid user, GKCredential credential, bool isCP=false)
        {
            return await _serverSyncHelpers.PutCredential(user, credential, isCP);
        }

        public async Task<bool> PostCredentialsInBulk(Guid user, List<GKCredential> credentials)
        {
            return await _serverSyncHelpers.PostCredentialsInBulk(user, credentials);
        }

        public async Task<bool> DeleteCredentialsInBulk(Guid user, List<Guid> credentials)
        {
            return await _serverSyncHelpers.DeleteCredentialsInBulk(user, credentials);
        }

        public async Task<bool> ShareCredential(Guid userId, Guid credentialID, List<Guid> shareUserIds)
        {
            return await _serverSyncHelpers.ShareCredential(userId, credentialID, shareUserIds);
        }

        public async Task<List<string>?> GetUnregisteredDevices(List<string> deviceIdentifiers)
        {
            return await _serverSyncHelpers.GetUnregisteredDevices(deviceIdentifiers);
        }

        public async Task<bool> DeleteDevice(Guid user, Guid device)
        {
            return await _serverSyncHelpers.DeleteDevice(user, device);
        }
        public async Task<Result> PinHashCheck(Guid user, GKDevice device, bool isCP=false)
        {
            return await _serverSyncHelpers.PinHashCheck(user, device, isCP);
        }

        public async Task<bool> PutDevice(Guid user, GKDevice device, bool isCP=false)
        {
            return await _serverSyncHelpers.PutDevice(user, device, isCP);
        }

        public async Task<bool> UpdateSmartCard(Guid user, GKDevice device, bool isCP=false)
        {
            return await _serverSyncHelpers.UpdateSmartCard(user, device, isCP);
        }

        public async Task<bool> PutDeviceBattery(Guid user, GKDevice device)
        {
            return await _serverSyncHelpers.PutDeviceBattery(user, device);
        }

        /// <summary>
        /// These private wrappers thread the sync code through the helper, which returns it with
        /// its own bits set.
        /// </summary>
        private async Task<long> PostLogs(long syncCode)
        {
            return await _serverSyncHelpers.PostLogs(syncCode);
        }

        private async Task<long> PostScans(long syncCode)
        {
            return await _serverSyncHelpers.PostScans(syncCode);
        }
        /// <summary>
        /// Without force this returns HubInfo.Version, which the background fetch in the
        /// constructor or in ResetHubInfo fills; it may be unset if that fetch has not finished.
        /// </summary>
        public async Task<Version> GetServerVersion(bool force=false)
        {
            Version serverVersion;
            if (force)
            {
                serverVersion = await _serverSyncHelpers.GetServerVersion();
            }
            else
            {
                serverVersion = HubInfo.Version;
            }

            return serverVersion;
        }

        /// <summary>
        /// Keeps a single local rules row: when one exists, the hub's rules take its ID and
        /// overwrite it; otherwise the hub's rules are inserted.
        /// </summary>
        private async Task UpdatePwdMgrRules()
        {
            GKPwdMgrRules? myPwdMgrRules = await _serverSyncHelpers.GetPwdMgrRules();
            var localPwdMgrRules = await DBAccessSecure.SingleAsync<GKPwdMgrRules>();

            if (localPwdMgrRules is not null)
            {
                // Copying the local ID makes UpdateAsync apply to the stored row.
                myPwdMgrRules.ID = localPwdMgrRules.ID;

                await DBAccessSecure.UpdateAsync(myPwdMgrRules);
            }
            else
            {
                await DBAccessSecure.AddAsync(myPwdMgrRules);
            }
        }

        public async Task<bool> PostScannedDevices()
        {
            return await _serverSyncHelpers.PostScannedDevices();
        }

        /// <summary>
        /// Posts the helper's update status, stamped with the local time, only when the helper
        /// returns one; a failed post is only logged.
        /// </summary>
        private async Task CheckUpdateStatus()
        {
            var version = await _serverSyncHelpers.CheckUpdateStatus();
            if (version.HasValue)
            {
                var success = await PostComputerUpdate(version.Value, DateTime.Now);
                if (!success)
                {
                    LogHelper.Warn("Failed to post update success");
                }
            }
        }

        /// <summary>
        /// Hub-side user lookups by device id, email, recovery code or a list of device ids; each
        /// returns the helper's result as is.
        /// </summary>
        public async Task<GKUser?> CPUserByDeviceIdOnHub(string deviceId)
        {
            return await _serverSyncHelpers.CPUserByDeviceIdOnHub(deviceId);
        }

        public async Task<GKUser?> CPUserByEmailOnHub(string email)
        {
            return await _serverSyncHelpers.CPUserByEmailOnHub(email);
        }

        public async Task<GKUser?> CPUserByRecoveryCodeOnHub(string recoveryCode)
        {
            return await _serverSyncHelpers.CPUserByReceoveryCodeOnHub(recoveryCode);
        }

        public async Task<List<GKUser>?> CPUsersByDeviceIdsOnHub(List<string> deviceIds)
        {
            return await _serverSyncHelpers.CPUsersByDeviceIdsOnHub(deviceIds);
        }

        public async Task<OtpViaHubResponse?> CPPostRequestOtpViaHub(string userId, int method)
        {
            return await _serverSyncHelpers.CPPostRequestOtpViaHub(userId, method);
        }
        #endregion

        #region HELPER_FUNCTIONS
        /// <summary>
        /// Fetches this computer's record from the hub and applies it: settings first, then users
        /// through the bulk or per-user path. Only when both succeed does it advance
        /// CurrentSettings.Serial to the hub's serial number and save it.
        /// </summary>
        private async Task<long> SyncComputer(long syncCode)
        {
            var syncComputerResponse = await _serverSyncHelpers.GetComputerById();
            var computer = syncComputerResponse.Item1;
            var status = syncComputerResponse.Item2;

            // Logs the local and hub serials side by side; a missing record logs the local serial
            // twice and -1 for the user count.
            LogHelper.Info($"Status={status}, Serial={CurrentSettings.Serial}:{computer?.SerialNumber ?? CurrentSettings.Serial}, UserIds={computer?.Users?.Count ?? -1}");

            if (computer is null)
            {
                // With no record, statuses -1, 502 and 716 raise the connection-lost bit and force
                // a token renewal; any other status only sets 0x100 and keeps the token.
                if (status == -1 || status == 502 || status == 716)
                {
                    syncCode |= 0x100000000;
                }
                else
                {
                    syncCode |= 0x100;
                }

                return syncCode;
            }

            // Refuses the whole sync if the user list is missing or holds a null entry or a null
            // id, before any setting or user is touched.
            if (computer.Users is null || computer.Users.Any(user => user is null || user.UserId == null))
            {
                LogHelper.Error("SyncComputer Finished::Nulls In User Ids");
                syncCode |= 0x100;
                return syncCode;
            }

            // UpdateCurrentSettings returns true whenever it finishes, because bad single settings
            // are only logged inside it, so 0x1000 is set here every time it returns.
            var settingsSync = UpdateCurrentSettings(computer);
            syncCode |= 0x1000; // To keep the sync code consistent, assume there was a successful settings sync
            LogHelper.Info($"SettingsSync Finished::{settingsSync}");

            bool userSync;
            // The hub's HasBulkUserEnabled picks the path: bulk fetches a batch of users in one
            // request, while the other path fetches users one at a time.
            if (computer.HasBulkUserEnabled)
            {
                userSync = await UpdateAllUsersBulk(computer);
            }
            else 
            {
                userSync = await UpdateAllUsers(computer);
            }

            // Exactly one of 0x10000000 (failure) or 0x10000 (success) is set.
            if (!userSync)
            {
                syncCode |= 0x10000000;
            }
            else
            {
                syncCode |= 0x10000;
            }

            // After a partial failure the stored serial stays unchanged.
            if (settingsSync && userSync)
            {
                CurrentSettings.Serial = computer.SerialNumber;
                await DBAccessSecure.UpdateAsync(CurrentSettings);
                LogHelper.Info($"SyncComputer Finished::Serial Updated::{CurrentSettings.Serial}");
            }
            return syncCode;
        }
        /// <summary>
        /// Reconciles local users with the hub list by id. Local ids missing from the hub are
        /// deleted, ids whose serial differs are fetched again and replaced, and unknown ids are
        /// fetched and added. Example: local A(1), B(2), D and hub A(1), B(3), C give refetch [B],
        /// add [C] and delete [D], while A is left alone.
        /// </summary>
        private async Task<bool> UpdateAllUsersBulk(ComputerDtoWithSerials computer)
        {
            bool userSync = true;
            // ToDictionary throws if two local users share an ID. existingUsers is a snapshot
            // taken before any change below.
            var existingUsers = (await DBAccessSecure.GetUsersAsync()).ToDictionary(x => x.ID, x => x);

            var computerUserIds = computer.Users!.Select(x => x.UserId).ToHashSet();

            // Computed from the snapshot, so users added below are never in this list.
            var unauthorizedUserIds = existingUsers.Keys.Except(computerUserIds).ToList();

            // Ids whose stored serial differs from the hub's; where the serials match, the stored
            // user is kept.
            var userIdsWithDiffSerials = computer.Users!
                    .Where(user => existingUsers.TryGetValue(user.UserId, out var existingUser) && existingUser.Serial != user.SerialNumber)
                    .Select(user => user.UserId)
                    .ToList();

            var usersToAddIds = computer.Users!
                .Where(user => !existingUsers.ContainsKey(user.UserId))
                .Select(user => user.UserId)
                .ToList();

            List<Guid> replaceUserIds = new List<Guid>();
            List<GKUser> updatedUsers = new List<GKUser>();
            
            if (userIdsWithDiffSerials.Any())
            {
                // Fetches in BATCH_SIZE chunks; failed batches are left out and clear
                // batchUserSync.
                var (batchUsers, batchUserSync) = await ProcessBatchUsersAPICall(userIdsWithDiffSerials, userSync);
                
                if (batchUsers is not null && batchUsers.Any())
                {
                    foreach (var user in batchUsers)
                    {
                        // Only users the hub returned are replaced. Their old rows are deleted
                        // first and the new ones added, so a failed batch leaves its old local
                        // copies in place.
                        if (existingUsers.TryGetValue(user.ID, out var existing))
                        {
                            replaceUserIds.Add(existing.ID);
                        }
                        updatedUsers.Add(user);
                    }
                    if (replaceUserIds.Count > 0)
                    {
                        await DBAccessSecure.DeleteUsersAsync(replaceUserIds);
                    }
                    
                    await DBAccessSecure.AddUsersAsync(updatedUsers);
                }

                // Passing userSync into the next call keeps a failure from this phase in the final
                // result.
                userSync = batchUserSync;
            }

            List<GKUser> newUsersToAdd = new List<GKUser>();
            if (usersToAddIds.Any())
            {
                // handle insert in the batch
                var (newUsers, batchUserSync) = await ProcessBatchUsersAPICall(usersToAddIds, userSync);
                // New users come only from batches that succeeded. Ids from failed batches stay
                // absent locally and are requested again on the next cycle.
                newUsersToAdd = newUsers;
                userSync = batchUserSync;

                if (newUsersToAdd.Count > 0)
                {
                    await DBAccessSecure.AddUsersAsync(newUsersToAdd);
                }
            }

            // Here deletion runs last, after replacements and additions; the per-user path deletes
            // first.
            if (unauthorizedUserIds.Count > 0)
            {
                await DBAccessSecure.DeleteUsersAsync(unauthorizedUserIds);
            }

            // After reconciling, the computer locks with the configured proximity lock method if
            // the connected user is gone, or if a non-OTP user's device is no longer stored.
            var connectedInfo = CurrentUser;
            
            if (connectedInfo != null)
            {
                if (!(await DBAccessSecure.AnyUserAsync(x => x.ID == connectedInfo.UserID)))
                {
                    this.SecurityManager.PerformLock(CurrentSettings.ProximityLockMethod, false, "User Removed");
                }
                else if (!connectedInfo.IsOTP && !(await DBAccessSecure.AnyDeviceAsync(x => x.DeviceID == connectedInfo.DeviceIdentifier)))
                {
                    this.SecurityManager.PerformLock(CurrentSettings.ProximityLockMethod, false, "Token Revoked");
                }
            }

            LogHelper.Info($"UserSync Finished::{userSync}, Deleted: {unauthorizedUserIds.Count}, Replaced: {replaceUserIds.Count}, Updated: {updatedUsers.Count}, Added: {newUsersToAdd.Count}");

            return userSync;
        }
        /// <summary>
        /// Per-user version of the reconciliation. It removes unauthorized users first, then
        /// fetches changed and new users one at a time. Each batch of BATCH_SIZE is written before
        /// a BATCH_DELAY_MS pause.
        /// </summary>
        private async Task<bool> UpdateAllUsers(ComputerDtoWithSerials computer)
        {
            bool userSync = true;
            List<GKUser> updatedUsers = new List<GKUser>();
            List<GKUser> replaceUsers = new List<GKUser>();

            var existingUsers = (await DBAccessSecure.GetUsersAsync()).ToDictionary(x => x.ID, x => x);

            var computerUserIds = computer.Users!.Select(x => x.UserId).ToHashSet();

            // Left lazy; the delete on the next line consumes it while existingUsers is still the
            // unchanged snapshot.
            var unauthorizedUserIds = existingUsers.Keys.Except(computerUserIds);

            // delete older users
            await DBAccessSecure.DeleteUsersAsync(unauthorizedUserIds);

            // find existing users with a different serial
            var existingUsersDifferentSerialIds = computer.Users!
                .Where(user =>
                    existingUsers.TryGetValue(user.UserId, out var existingUser) &&
                    existingUser.Serial != user.SerialNumber)
                .Select(user => user.UserId)
                .ToList();

            int index = 0;
            for (; index < existingUsersDifferentSerialIds.Count; index += BATCH_SIZE)
            {
                // Example: 450 changed ids run two batches, ids 0-399 and then 400-449, each
                // followed by a write and a 100 ms pause.
                var batchUserIdsExistingWithDiffSerial = existingUsersDifferentSerialIds.Skip(index).Take(BATCH_SIZE);
             
                foreach (var userId in batchUserIdsExistingWithDiffSerial)
                {
                    try
                    {
                        var userFromDto = computer.Users!.FirstOrDefault(u => u.UserId == userId);
                        if (userFromDto == null) continue;

                        // The stored user is read again and passed to GetUser together with the
                        // online-mode flag.
                        var existing = await DBAccessSecure.GetUserAsync(x => x.ID == userFromDto.UserId);
                        var user = await _serverSyncHelpers.GetUser(userFromDto.UserId, existing, this.SettingsManager.IsOnlineMode);

                        // A null from GetUser marks the sync failed but keeps the stored user; an
                        // exception is only logged and leaves userSync unchanged.
                        if (user is null)
                        {
                            userSync = false;
                            continue;
                        }
                        // A result equal to the stored user under == needs no write.
                        if (user == existing)
                        {
                            continue;
                        }

                        if (existing != null)
                        {
                            replaceUsers.Add(existing);
                        }

                        updatedUsers.Add(user);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error(ex, $"An error occurred while syncing user with ID: {userId}");
                    }
                }

                // Old rows are deleted before their replacements are added, once per batch; both
                // lists are cleared afterwards so the next batch starts empty.
                if (replaceUsers.Count > 0)
                {
                    await DBAccessSecure.DeleteUsersAsync(replaceUsers.Select(x => x.ID).ToList());
                }

                if (updatedUsers.Count > 0)
                {
                   await DBAccessSecure.AddUsersAsync(updatedUsers);
                }

                replaceUsers.Clear();
                updatedUsers.Clear();

                await Task.Delay(BATCH_DELAY_MS);
            }

            // New ids are taken from the snapshot read before the deletions, so they are exactly
            // the hub ids that were not stored at the start.
            var newUsersIds = computer.Users!
            .Where(user => !existingUsers.ContainsKey(user.UserId))
            .Select(user => user.UserId)
                .ToList();

            index = 0;
            for (; index < newUsersIds.Count; index += BATCH_SIZE)
            {
                var batchUserIds = newUsersIds.Skip(index).Take(BATCH_SIZE);
               
                foreach (var userId in batchUserIds)
                {
                    try
                    {
                        var userFromDto = computer.Users!.FirstOrDefault(u => u.UserId == userId);
                        if (userFromDto == null) continue;

                        // A new id has no stored user, so null is passed as the existing one.
                        var user = await _serverSyncHelpers.GetUser(userFromDto.UserId, null, this.SettingsManager.IsOnlineMode);
                        if (user is null)
                        {
                            userSync = false;
                            continue;
                        }
                        updatedUsers.Add(user);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error(ex, $"An error occurred while syncing new user with ID: {userId}");
                    }
                }

                if (updatedUsers.Count > 0)
                {
                    await DBAccessSecure.AddUsersAsync(updatedUsers);
                }

                updatedUsers.Clear();
                await Task.Delay(BATCH_DELAY_MS);
            }


            var connectedInfo = CurrentUser;
            // Same lock rule as the bulk path: a missing user takes precedence over a missing
            // device, and OTP sessions skip the device check.
            bool isUserRemoved = connectedInfo != null && !(await DBAccessSecure.AnyUserAsync(x => x.ID == connectedInfo.UserID));
            bool isTokenRevoked = connectedInfo != null && !connectedInfo.IsOTP && !(await DBAccessSecure.AnyDeviceAsync(x => x.DeviceID == connectedInfo.DeviceIdentifier));

            if (isUserRemoved)
            {
                this.SecurityManager.PerformLock(CurrentSettings.ProximityLockMethod, false, "User Removed");
            }
            else if (isTokenRevoked)
            {
                this.SecurityManager.PerformLock(CurrentSettings.ProximityLockMethod, false, "Token Revoked");
            }

            return userSync;
        }
        /// <summary>
        /// Copies the hub's computer record onto CurrentSettings and CurrentPinSettings, setting by
        /// setting, and saves both. Each setting is parsed inside its own try, so a bad value is
        /// logged and the rest still apply.
        /// </summary>
        private bool UpdateCurrentSettings(ComputerDtoWithSerials computer)
        {
            CurrentSettings.ComputerUsername = computer.Username;
            CurrentSettings.ComputerDomain = computer.Domain;
            // The password is stored only in encrypted form; an empty or missing one sets the
            // stored value to null.
            CurrentSettings.ComputerPassword = String.IsNullOrEmpty(computer.Password) ? null : CryptoService.Encrypt(computer.Password);
            // Missing strings become empty strings rather than null.
            CurrentSettings.TargetVersion = computer.TargetVersion ?? "";
            CurrentSettings.TargetVersionURL = computer.TargetVersionURL ?? "";
            CurrentSettings.SoftwareUpdateTriggerTime = computer.SoftwareUpdateTriggerTime;
            CurrentSettings.UpdateFileHash = computer.Checksum ?? "";
            CurrentSettings.Location = computer.Location ?? "";
            // A missing expiration becomes DateTime.MaxValue.
            CurrentSettings.LicenseExpiration = computer.LicenseExpiration ?? DateTime.MaxValue;

            // Failed login attempts are cleared only on an explicit true; false and no value both
            // leave them in place.
            if (computer.ClearAccessLock.HasValue)
            {
                if (computer.ClearAccessLock.Value)
                {
                    this.FailedLoginManager.ClearFailedLoginAttempts();
                }
            }

            foreach (var setting in computer.Settings)
            {
                try
                {
                    // The numeric SettingDefinition is cast to SettingDefEnum; values without a
                    // case fall through the switch and change nothing.
                    switch ((SettingDefEnum)setting.SettingDefinition)
                    {
                        case SettingDefEnum.UnlockMethod:
                            // Pattern for policy settings: the policy flag always follows the hub,
                            // but the value changes only when IsPolicy is true, so a non-policy
                            // setting keeps the local value. If parsing fails after the flag is
                            // set, the flag stays changed and the value stays as before.
                            CurrentSettings.LoginMethodPolicy = setting.IsPolicy;
                            if (setting.IsPolicy)
                            {
                                CurrentSettings.LoginMethod = (LoginMethod)int.Parse(setting.SettingValue);
                            }

                            break;
                        case SettingDefEnum.AutoLockMethod:
                            CurrentSettings.ProximityLockMethodPolicy = setting.IsPolicy;
                            if (setting.IsPolicy)
                            {
                                CurrentSettings.ProximityLockMethod = (LockMethod)int.Parse(setting.SettingValue);
                            }

                            break;
                        case SettingDefEnum.ButtonLockMethod:
                            CurrentSettings.ButtonLockMethodPolicy = setting.IsPolicy;
                            if (setting.IsPolicy)
                            {
                                CurrentSettings.ButtonLockMethod = (LockMethod)int.Parse(setting.SettingValue);
                            }

                            break;
                        case SettingDefEnum.InactivityLockMethod:
                            CurrentSettings.InactivityLockMethodPolicy = setting.IsPolicy;
                            if (setting.IsPolicy)
                            {
                                CurrentSettings.InactivityLockMethod = (LockMethod)int.Parse(setting.SettingValue);
                            }

                            break;
                        case SettingDefEnum.InactivityLockTimeout:
                            CurrentSettings.InactivityLockTimeoutPolicy = setting.IsPolicy;
                            if (setting.IsPolicy)
                            {
                                // Values below 15 are raised to 15: "10" gives 15, while "30"
                                // stays 30.
                                CurrentSettings.InactivityLockTimeout = int.Parse(setting.SettingValue) < 15 ? 15 : int.Parse(setting.SettingValue);
                            }

                            break;
                        case SettingDefEnum.DeviceVisibilityTimeout:
                            CurrentSettings.DeviceVisibilityTimeoutPolicy = setting.IsPolicy;
                            if (setting.IsPolicy)
                            {
                                CurrentSettings.DeviceVisibilityTimeout = int.Parse(setting.SettingValue) < 15 ? 15 : int.Parse(setting.SettingValue);
                            }

                            break;
                        case SettingDefEnum.OSTimeoutPolicy:
                            CurrentSettings.PreventTimeoutPolicy = setting.IsPolicy;
                            if (setting.IsPolicy)
                            {
                                // Inverted: a value of 0 turns PreventTimeout on, and any other
                                // number turns it off.
                                CurrentSettings.PreventTimeout = int.Parse(setting.SettingValue) == 0;
                            }
                            break;
                        case SettingDefEnum.PinLoginTimeout:
                            CurrentSettings.QuickReturnTimeoutPolicy = setting.IsPolicy;
                            if (setting.IsPolicy)
                            {
                                CurrentSettings.QuickReturnTimeout = int.Parse(setting.SettingValue);
                            }

                            break;
                        case SettingDefEnum.CredentialRegistration:
                            // These registration switches ignore IsPolicy and always take the hub
                            // value; any nonzero number enables them.
                            CurrentSettings.CredentialRegistrationEnabled = int.Parse(setting.SettingValue) != 0;
                            break;
                        case SettingDefEnum.DeviceRegistration:
                            CurrentSettings.DeviceRegistrationEnabled = int.Parse(setting.SettingValue) != 0;
                            break;
                        case SettingDefEnum.UserRegistration:
                            CurrentSettings.UserRegistrationEnabled = int.Parse(setting.SettingValue) != 0;
                            break;
                        case SettingDefEnum.GlobalPINSettings:
                            // The value holds a JSON pin policy. A null result leaves the pin
                            // settings unchanged, and invalid JSON throws into the per-setting
                            // catch.
                            PinSettingsDto? globalPin = JsonConvert.DeserializeObject<PinSettingsDto>(setting.SettingValue);
                            if (globalPin is not null)
                            {
                                CurrentPinSettings.MinimumLength = globalPin.pinMinLength;
                                CurrentPinSettings.RequiredLower = globalPin.pinLowerCase;
                                CurrentPinSettings.RequiredNumbers = globalPin.pinNumbers;
                                CurrentPinSettings.RequiredSpecial = globalPin.pinSpecialCharacters;
                                CurrentPinSettings.RequiredUpper = globalPin.pinUpperCase;
                                CurrentPinSettings.ResetRequiredDays = globalPin.pinResetDays;
                                CurrentPinSettings.MaxConsecutiveCharacters = globalPin.maxConsecutiveCharacters;
                                CurrentPinSettings.DisallowedWords = globalPin.disallowedWords ?? "";
                                CurrentPinSettings.PinHistory = globalPin.pinHistory;
                                // Only exactly 1 enables unique pins.
                                CurrentPinSettings.UniquePinsOnly = globalPin.uniquePinsOnly == 1;
                            }
                            break;
                        case SettingDefEnum.SetRangeEnabled:
                            CurrentSettings.SetRangeEnabled = int.Parse(setting.SettingValue) != 0;
                            break;
                        case SettingDefEnum.AllowServerAddressChange:
                            CurrentSettings.OverrideRegistryEnabled = int.Parse(setting.SettingValue) != 0;
                            break;
                        case SettingDefEnum.PinRequiredTimeout:
                            CurrentSettings.PINRequiredTimeoutPolicy = setting.IsPolicy;
                            if (setting.IsPolicy)
                            {
                                CurrentSettings.PINRequiredTimeout = int.Parse(setting.SettingValue);
                            }

                            break;
                        case SettingDefEnum.DisableWinCP:
                            CurrentSettings.HideDefaultOSLoginPolicy = setting.IsPolicy;

                            if (setting.IsPolicy)
                            {
                                // Only 0, 1 and 2 are kept; any other number becomes 0 before it
                                // is stored.
                                int hideSetting = int.Parse(setting.SettingValue);
                                if (hideSetting != 0 && hideSetting != 1 && hideSetting != 2)
                                {
                                    hideSetting = 0;
                                }

                                CurrentSettings.HideDefaultOSLogin = hideSetting;
                                // The stored value is also pushed to Manager.Instance right away,
                                // before the settings are saved at the end.
                                Manager.Instance.SetHideDefaultOSLogin(CurrentSettings.HideDefaultOSLogin);
                            }

                            break;
                        case SettingDefEnum.ApplyWindowsLoginFilterToRemote:
                            CurrentSettings.ApplyWindowsLoginFilterToRemotePolicy = setting.IsPolicy;

                            if (setting.IsPolicy)
                            {
                                int filterSettings = int.Parse(setting.SettingValue);
                                if (filterSettings != 0 && filterSettings != 1 && filterSettings != 2)
                                {
                                    filterSettings = 0;
                                }

                                CurrentSettings.ApplyWindowsLoginFilterToRemote = filterSettings;
                                Manager.Instance.ApplyWindowsLoginFilterToRemote(CurrentSettings.ApplyWindowsLoginFilterToRemote);
                            }

                            break;
                        case SettingDefEnum.PasswordRequired:
                            CurrentSettings.RequirePasswordPolicy = setting.IsPolicy;
                            if (setting.IsPolicy)
                            {
                                CurrentSettings.RequirePassword = (RequirePassword)int.Parse(setting.SettingValue);
                            }

                            break;
                        case SettingDefEnum.AllowSecureKeyExchange:
                            CurrentSettings.AllowSecureKeyExchangePolicy = setting.IsPolicy;
                            if (setting.IsPolicy)
                            {
                                CurrentSettings.AllowSecureKeyExchange = int.Parse(setting.SettingValue) != 0;
                            }

                            break;
                        case SettingDefEnum.AllowFirmwareUpdate:
                            CurrentSettings.AllowFirmwareUpdate = int.Parse(setting.SettingValue) != 0;
                            break;
                        case SettingDefEnum.NotificationsEnabled:
                            CurrentSettings.NotificationsEnabledPolicy = setting.IsPolicy;
                            if (setting.IsPolicy)
                            {
                                CurrentSettings.NotificationsEnabled = int.Parse(setting.SettingValue) != 0;
                            }
                            break;
                        case SettingDefEnum.AuthenticatorTypes:
                            // Values below 1 fall back to BluetoothLowEnergy; otherwise the number
                            // is cast to AuthenticatorType directly.
                            if (int.Parse(setting.SettingValue) < 1)
                            {
                                CurrentSettings.AuthenticatorTypes = AuthenticatorType.BluetoothLowEnergy;
                            }
                            else
                            {
                                CurrentSettings.AuthenticatorTypes = (AuthenticatorType)int.Parse(setting.SettingValue);
                            }
                            break;
                        case SettingDefEnum.RemoteDisconnect:
                            CurrentSettings.RemoteDisconnectPolicy = setting.IsPolicy;
                            if (setting.IsPolicy)
                            {
                                CurrentSettings.RemoteDisconnect = int.Parse(setting.SettingValue) != 0;
                            }
                            break;
                        case SettingDefEnum.AppLaunchMethod:
                            CurrentSettings.AppLaunchMethodPolicy = setting.IsPolicy;
                            if (setting.IsPolicy)
                            {
                                // The ?? default covers only a null value; an empty string still
                                // makes int.Parse throw into the catch.
                                CurrentSettings.AppLaunchMethod = (AppLaunchMethod)int.Parse(setting.SettingValue ?? "0");
                            }
                            break;
                        case SettingDefEnum.MotionLockSensitivity:
                            CurrentSettings.MotionLockSensitivityPolicy = setting.IsPolicy;
                            if (setting.IsPolicy)
                            {
                                CurrentSettings.MotionLockSensitivity = int.Parse(setting.SettingValue ?? "2");
                            }
                            break;
                        case SettingDefEnum.LockDelay:
                            CurrentSettings.LockDelayPolicy = setting.IsPolicy;
                            if (setting.IsPolicy)
                            {
                                CurrentSettings.LockDelay = double.Parse(setting.SettingValue ?? "0");
                            }
                            break;
                        case SettingDefEnum.UnlockDelay:
                            CurrentSettings.UnlockDelayPolicy = setting.IsPolicy;
                            if (setting.IsPolicy)
                            {
                                CurrentSettings.UnlockDelay = double.Parse(setting.SettingValue ?? "0");
                            }
                            break;
                        case SettingDefEnum.AllowUserSwitching:
                            CurrentSettings.AllowUserSwitchingPolicy = setting.IsPolicy;
                            if (setting.IsPolicy)
                            {
                                CurrentSettings.AllowUserSwitching = int.Parse(setting.SettingValue) != 0;
                            }
                            break;
                        case SettingDefEnum.Sensitivity:
                            CurrentSettings.SensitivityPolicy = setting.IsPolicy;
                            if (setting.IsPolicy)
                            {
                                // Parsed as a double and truncated: "2.7" gives 2.
                                CurrentSettings.Sensitivity = (int)double.Parse(setting.SettingValue ?? "0");
                            }
                            break;
                        case SettingDefEnum.WorkHours:
                            CurrentSettings.WorkHoursPolicy = setting.IsPolicy;
                            if (setting.IsPolicy)
                            {
                                CurrentSettings.WorkHours = setting.SettingValue;
                            }
                            break;
                        case SettingDefEnum.OffHoursUnlockMethod:
                            CurrentSettings.OffHoursLoginMethodPolicy = setting.IsPolicy;
                            if (setting.IsPolicy)
                            {
                                CurrentSettings.OffHoursLoginMethod = (LoginMethod)int.Parse(setting.SettingValue);
                            }
                            break;
                        case SettingDefEnum.ShowConnectUser:
                            CurrentSettings.ShowConnectUserPolicy = setting.IsPolicy;
                            if (setting.IsPolicy)
                            {
                                CurrentSettings.ShowConnectUser = int.Parse(setting.SettingValue) != 0;
                            }
                            break;
                        case SettingDefEnum.LockRange:
                            CurrentSettings.LockRangePolicy = setting.IsPolicy;
                            CurrentSettings.LockSensitivityPolicy = setting.IsPolicy;
                            if (setting.IsPolicy)
                            {
                                // Clamped to 0..3 before indexing LOCK_SENSITIVITY: "5" gives 3
                                // and "-1" gives 0. When the lock range becomes 0 while a
                                // non-policy unlock range sits at 2, the unlock range drops to 1
                                // first.
                                int lockRange = (int)double.Parse(setting.SettingValue);
                                if (lockRange < 0)
                                {
                                    lockRange = 0;
                                }

                                if (lockRange > 3)
                                {
                                    lockRange = 3;
                                }

                                if (lockRange == 0 && CurrentSettings.UnlockRange == 2 && !CurrentSettings.UnlockRangePolicy)
                                {
                                    CurrentSettings.UnlockRange = 1;
                                    CurrentSettings.UnlockSensitivity = this.SettingsManager.UNLOCK_SENSITIVITY[CurrentSettings.UnlockRange];
                                }

                                CurrentSettings.LockRange = lockRange;
                                CurrentSettings.LockSensitivity = this.SettingsManager.LOCK_SENSITIVITY[CurrentSettings.LockRange];
                            }
                            break;
                        case SettingDefEnum.UnlockRange:
                            CurrentSettings.UnlockRangePolicy = setting.IsPolicy;
                            CurrentSettings.UnlockSensitiviyPolicy = setting.IsPolicy;
                            if (setting.IsPolicy)
                            {
                                // Mirror rule, clamped to 0..2: an unlock range of 2 lifts a
                                // non-policy lock range of 0 to 1. A policy therefore produces
                                // lock 0 with unlock 2 only when the other side is also a policy.
                                int unlockRange = (int)double.Parse(setting.SettingValue);
                                if (unlockRange < 0)
                                {
                                    unlockRange = 0;
                                }

                                if (unlockRange > 2)
                                {
                                    unlockRange = 2;
                                }

                                if (unlockRange == 2 && CurrentSettings.LockRange == 0 && !CurrentSettings.LockRangePolicy)
                                {
                                    CurrentSettings.LockRange = 1;
                                    CurrentSettings.LockSensitivity = this.SettingsManager.LOCK_SENSITIVITY[CurrentSettings.LockRange];
                                }

                                CurrentSettings.UnlockRange = unlockRange;
                                CurrentSettings.UnlockSensitivity = this.SettingsManager.UNLOCK_SENSITIVITY[CurrentSettings.UnlockRange];
                            }
                            break;
                        case SettingDefEnum.IsOnlineMode:
                            // From here on, several settings set their policy flag to true
                            // whatever IsPolicy says.
                            CurrentSettings.IsOnlineModePolicy = true;
                            CurrentSettings.IsOnlineMode = int.Parse(setting.SettingValue) != 0;

                            break;
                        case SettingDefEnum.GlobalIsOnlineMode:
                            CurrentSettings.GlobalIsOnlineModePolicy = true;
                            int gio = int.Parse(setting.SettingValue);
                            // Only -1, 0 and 1 are kept; any other number becomes 0.
                            CurrentSettings.GlobalIsOnlineMode = (gio == -1 || gio == 0 || gio == 1) ? gio : 0; // default offline

                            break;
                        case SettingDefEnum.DefaultAuthenticator:
                            CurrentSettings.DefaultAuthenticatorPolicy = true;
                            int da = int.Parse(setting.SettingValue);
                            // DefaultAuthenticator keeps -1 through 2, while LocalAuthenticator
                            // below keeps only 0 through 2; other numbers become 0.
                            CurrentSettings.DefaultAuthenticator = (AuthenticatorMethod)((da == -1 || da == 0 || da == 1 || da == 2) ? da : 0); // default bluetooth

                            break;
                        case SettingDefEnum.LocalAuthenticator:
                            CurrentSettings.LocalAuthenticatorPolicy = true;
                            int ialoc = int.Parse(setting.SettingValue);
                            CurrentSettings.LocalAuthenticator = (AuthenticatorMethod)((ialoc == 0 || ialoc == 1 || ialoc == 2) ? ialoc : 0); // default bluetooth

                            break;
                        case SettingDefEnum.AccessLockDuration:
                            int lockDurationSetting = int.Parse(setting.SettingValue);
                            CurrentSettings.AccessLockDurationPolicy = true;
                            // 0 stays 0, and other values are clamped to 60..86400: 30 gives 60,
                            // 100000 gives 86400, and 600 stays 600.
                            CurrentSettings.AccessLockDuration = lockDurationSetting == 0 ? 0 : lockDurationSetting < 60 ? 60 : lockDurationSetting > 86400 ? 86400 : lockDurationSetting;
                            break;
                        case SettingDefEnum.AccessLockThreshold:
                            int lockThresholdSetting = int.Parse(setting.SettingValue);
                            CurrentSettings.AccessLockThresholdPolicy = true;
                            // Same shape with bounds 5..999 and 0 kept: 3 gives 5 and 1500 gives
                            // 999.
                            CurrentSettings.AccessLockThreshold = lockThresholdSetting == 0 ? 0 : lockThresholdSetting < 5 ? 5 : lockThresholdSetting > 999 ? 999 : lockThresholdSetting;
                            break;
                        case SettingDefEnum.AccessLockClearOnReboot:
                            CurrentSettings.AccessLockClearOnRebootPolicy = true;
                            // Only exactly 1 enables, so 2 counts as off here, unlike the settings
                            // that test for nonzero.
                            CurrentSettings.AccessLockClearOnReboot = int.Parse(setting.SettingValue) == 1;
                            break;
                        case SettingDefEnum.AdPasswordExpiryDays:
                            int passswordExpirySetting = int.Parse(setting.SettingValue);
                            CurrentSettings.AdPasswordExpiryDaysPolicy = true;
                            // Clamped like the threshold: 0 stays 0, otherwise the value is kept
                            // within 5..999.
                            CurrentSettings.AdPasswordExpiryDays = passswordExpirySetting == 0 ? 0 : passswordExpirySetting < 5 ? 5 : passswordExpirySetting > 999 ? 999 : passswordExpirySetting;
                            break;
                        case SettingDefEnum.AllowUserProfileUpdate:
                            CurrentSettings.AllowUserProfileUpdatePolicy = true;
                            CurrentSettings.AllowUserProfileUpdate = int.Parse(setting.SettingValue) == 1;
                            break;
                        case SettingDefEnum.CanAddMultipleTokens:
                            CurrentSettings.CanAddMultipleTokensPolicy = true;
                            CurrentSettings.CanAddMultipleTokens = int.Parse(setting.SettingValue) == 1;
                            break;
                        case SettingDefEnum.AllowKioskPasswordUpdateFromClient:
                            CurrentSettings.AllowKioskPasswordUpdateFromClientPolicy = true;
                            CurrentSettings.AllowKioskPasswordUpdateFromClient = int.Parse(setting.SettingValue) == 1;
                            break;
                    }
                }
                catch (Exception)
                {
                    // SettingDefinition and SettingName identify the failing entry; assignments
                    // made earlier in its case remain.
                    LogHelper.Warn($"Error updating setting ({setting.SettingDefinition.ToString()}, {setting.SettingName})");
                }
            }
            // The method is synchronous, so the saves are run to completion through
            // AsyncHelper.RunSync; an exception from them propagates to SyncComputer.
            AsyncHelper.RunSync(() => DBAccessSecure.UpdateAsync(CurrentSettings));
            AsyncHelper.RunSync(() => DBAccessSecure.UpdateAsync(CurrentPinSettings));
            // Returns true every time the saves complete without throwing.
            return true;
        }
        /// <summary>
        /// Fetches users in BATCH_SIZE chunks through GetUsersInBulk and collects what comes back.
        /// A null, empty or null-containing batch is dropped whole and sets userSync to false. An
        /// exception stops the loop, keeps what was already collected and also sets false. The
        /// incoming userSync is only the starting value, so a false passed in stays false.
        /// </summary>
        private async Task<(List<GKUser>, bool)> ProcessBatchUsersAPICall(List<Guid> userIds, bool userSync)
        {
            var usersFromServer = new List<GKUser>();
            try
            {
                for (int i = 0; i < userIds.Count; i += BATCH_SIZE)
                {
                    var batch = userIds.Skip(i).Take(BATCH_SIZE).ToList();
                    var newUsers = await _serverSyncHelpers.GetUsersInBulk(batch);
                    if (newUsers == null || newUsers.Count == 0 || newUsers.Any(x => x == null))
                    {
                        userSync = false;
                        // The delay also runs after failed batches, so the pacing between requests
                        // is kept.
                        await Task.Delay(BATCH_DELAY_MS);
                        continue;
                    }
                    else
                    {
                        usersFromServer.AddRange(newUsers);
                        await Task.Delay(BATCH_DELAY_MS);
                    }
                }
            }
            catch (Exception ex)
            {
                userSync = false;
                LogHelper.Error("Error processing batch users API call: " + ex.Message);
            }

            return (usersFromServer, userSync);
        }
        #endregion
    }
}
