/*
 * Watches PC/SC smart card readers and reports when a card appears on a reader and what identifier
 * it returns. Start opens one system-scope context, guarded by contextLock, and runs a background
 * loop that lists readers, drops names excluded in the registry, and gives each new reader its own
 * polling task while tearing down sessions of readers that vanished. Each reader task waits on
 * status changes, updates CurrentReaderStates, raises ReaderStateChanged on a real change, and on
 * card arrival connects, sends one command and raises CardStateChanged with the reply as
 * colon-separated hex. When ListReaders has to re-establish the context it sets _contextReset,
 * which makes the loop rebuild every session. Stop cancels the loop and the tasks and releases the
 * context, and Start calls Stop first so the controller can be restarted.
 */
using GateKeeper.Common;
using GateKeeper.Registry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;

namespace GateKeeper.NFC
{
    /// <summary>
    /// Holds a single context handle shared by the monitor loop, every reader task and the card
    /// calls, plus one ReaderSession per visible, non-excluded reader.
    /// </summary>
    public class NFCController : IDisposable
    {
        #region PROPERTIES
        /// <summary>
        /// Zero means no context is open; it is set and cleared inside contextLock.
        /// </summary>
        private int hContext;
        public OperationalState State { get; private set; }
        /// <summary>
        /// Raised on a reader task's thread, not the caller's, with the reader name and its new
        /// state.
        /// </summary>
        public EventHandler<Tuple<string, ReaderState>> ReaderStateChanged { get; set; }
        /// <summary>
        /// The argument is the card reply formatted like "04:A1:B2:C3".
        /// </summary>
        public EventHandler<string> CardStateChanged { get; set; }
        /// <summary>
        /// Keyed by reader name; an entry is added as Unknown when its session starts and removed
        /// when the reader disappears.
        /// </summary>
        public ConcurrentDictionary<string, ReaderState> CurrentReaderStates { get; private set; }
        private ConcurrentDictionary<string, ReaderSession> ReaderSessions { get; set; }
        /// <summary>
        /// Replaced by a new list on every loop pass rather than changed in place.
        /// </summary>
        public List<string> CurrentDevices { get; private set; }
        /// <summary>
        /// The last card seen on any reader; cleared by Start and Stop but not when a card leaves a
        /// reader.
        /// </summary>
        public string CurrentCardId { get; private set; }
        /// <summary>
        /// Each entry is matched as a case-insensitive substring of the reader name.
        /// </summary>
        private List<string> ExcludedReaders { get; set; }
        /// <summary>
        /// Set by ListReaders after it re-creates the context and read and cleared by
        /// MonitorReadersLoop, which run on different threads.
        /// </summary>
        private volatile bool _contextReset;
        private readonly object contextLock = new object();
        #endregion

        #region PUBLIC METHODS
        public void Start()
        {
            LogHelper.Info("Starting NFCController...");

            // Stopping first means a second Start cancels the earlier loop and releases the
            // earlier context before new ones are made.
            Stop("Start");

            // Initialize collections
            CurrentReaderStates = new ConcurrentDictionary<string, ReaderState>();
            ReaderSessions = new ConcurrentDictionary<string, ReaderSession>();
            CurrentDevices = new List<string>();
            ExcludedReaders = new List<string>();
            CurrentCardId = null;  // Reset card ID on start
            // Created before the context so the Stop call in the catch below can cancel and
            // dispose it.
            monitorTokenSource = new CancellationTokenSource();
            // Replaces the empty list assigned just above with the registry contents.
            ExcludedReaders = RegistryAccess.GetExcludedReaderNamesFromRegistry();
            foreach (string reader in ExcludedReaders)
                LogHelper.Info("Excluding Reader::" + reader);

            // Establish persistent context
            try
            {
                // A failed SCardEstablishContext only logs a warning; Start still runs the loop,
                // and ListReaders tries again while hContext is zero.
                IntializeHContext();
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // No PC/SC library here (winscard.dll is Windows-only): stay stopped, with no readers.
                LogHelper.Warn("NFCController::Start - PC/SC not available: " + e.Message);
                Stop("PC/SC not available");
                return;
            }

            // Start monitoring task
            Task.Run(() => MonitorReadersLoop(monitorTokenSource.Token), monitorTokenSource.Token);

            State = OperationalState.Running;
            LogHelper.Info($"NFCController started. State={State}");
        }

        /// <summary>
        /// Each step checks for null or zero, so Stop can run before any Start, after a failed
        /// Start, or twice in a row.
        /// </summary>
        public void Stop(string source)
        {
            LogHelper.Info("Stopping NFCController... Source: "+ source);

            // Cancel monitor loop
            if (monitorTokenSource != null)
            {
                // Cancelling fires the registration in MonitorReadersLoop, which calls SCardCancel
                // so a blocked 60-second PnP wait returns at once.
                monitorTokenSource.Cancel();
                monitorTokenSource.Dispose();
                monitorTokenSource = null;
            }

            // Cancel all reader tasks
            if (ReaderSessions != null)
            {
                // Each reader task gets up to one second to finish; exceptions thrown by Wait are
                // swallowed, and the sessions stay in the dictionary until Start replaces it.
                foreach (var session in ReaderSessions.Values)
                {
                    session.TokenSource.Cancel();
                    try { session.MonitorTask?.Wait(1000); } catch { }
                }
            }

            // Release persistent context
            lock (contextLock)
            {
                // Taken under the same lock as ListReaders and the cancel callback, so the release
                // does not interleave with their use of hContext.
                if (hContext != 0)
                {
                    Winscard.SCardReleaseContext(hContext);
                    hContext = 0;
                }
            }
            CurrentCardId = null;
            State = OperationalState.Stopped;
            LogHelper.Info("NFCController stopped.");
        }

        public void Dispose()
        {
            Stop("Dispose");
        }

        #endregion

        #region PRIVATE METHODS

        private void IntializeHContext()
        {
            lock (contextLock)
            {
                if (Winscard.SCardEstablishContext(
                    (int)Winscard.SCOPE.SCARD_SCOPE_SYSTEM, 0, 0, ref hContext) != (int)Winscard.ErrorCode.SCARD_S_SUCCESS)
                {
                    LogHelper.Warn("NFCController::Initialize - Failed to establish context");
                }
            }
        }

        /// <summary>
        /// Returns null when no context can be made or a call fails, and otherwise the reader
        /// names. It calls SCardListReaders twice: first with no buffer to learn the needed length
        /// in nReaders, then to fill a buffer of that size.
        /// </summary>
        private List<string> ListReaders()
        {
            lock (contextLock)
            {
                if (hContext == 0)
                {
                    if (Winscard.SCardEstablishContext(
                        (int)Winscard.SCOPE.SCARD_SCOPE_SYSTEM, 0, 0, ref hContext)
                        != (int)Winscard.ErrorCode.SCARD_S_SUCCESS)
                        return null;
                }

                int nReaders = 0;
                uint ret = Winscard.SCardListReaders(hContext, null, null, ref nReaders);
                // The log treats these four codes as an invalid context: the handle is released, a
                // new one made, _contextReset raised, and the listing tried once more.
                if (ret == 3 ||
                    ret == 0x80100003 ||
                    ret == 30 ||
                    ret == 0x8010001E)
                {
                    LogHelper.Info($"NFCController::ListReaders - Context invalid ({ret}), re-establishing...");
                    Winscard.SCardReleaseContext(hContext);
                    hContext = 0;
                    if (Winscard.SCardEstablishContext(
                        (int)Winscard.SCOPE.SCARD_SCOPE_SYSTEM, 0, 0, ref hContext)
                        != (int)Winscard.ErrorCode.SCARD_S_SUCCESS)
                        return null;
                    _contextReset = true;
                    ret = Winscard.SCardListReaders(hContext, null, null, ref nReaders);
                }

                // These two codes give an empty list instead of null; HandleAddRemoveReaders turns
                // null into an empty list too, so both remove every known reader.
                if (ret == 0x2E ||
                    ret == 0x8010002E)
                    return new List<string>();

                if (ret != (int)Winscard.ErrorCode.SCARD_S_SUCCESS)
                    return null;

                // The buffer holds NUL-terminated names followed by one more NUL, e.g. "A\0B\0\0"
                // gives ["A","B"]; the empty segment at the end is skipped by the whitespace
                // check.
                var buffer = new byte[nReaders];
                if (Winscard.SCardListReaders(hContext, null, buffer, ref nReaders) != (int)Winscard.ErrorCode.SCARD_S_SUCCESS)
                    return null;

                var readers = new List<string>();
                var current = "";
                foreach (byte b in buffer)
                {
                    if (b == 0)
                    {
                        if (!string.IsNullOrWhiteSpace(current))
                            readers.Add(current);
                        current = "";
                    }
                    else
                    {
                        // Each byte is cast straight to a char, so byte values map one to one onto
                        // U+0000 to U+00FF.
                        current += (char)b;
                    }
                }
                return readers;
            }
        }

        /// <summary>
        /// Runs until the token is cancelled. Each pass re-lists readers, applies the difference,
        /// then blocks until PnP notification, timeout or cancellation, whichever comes first.
        /// </summary>
        private void MonitorReadersLoop(CancellationToken token)
        {
            var lastKnownReaders = new List<string>();
            var pnpState = new Winscard.SCARD_READERSTATE[1];
            // PC/SC's special PnP name, whose state changes when a reader is attached or removed.
            pnpState[0].RdrName = "\\\\?PnP?\\Notification";
            pnpState[0].RdrCurrState = (uint)Winscard.SCARD_STATUS.SCARD_STATE_UNAWARE;

            // Cancellation from Stop runs this callback, which wakes any SCardGetStatusChange
            // blocked on hContext.
            using (var registration = token.Register(() =>
            {
                lock (contextLock)
                {
                    if (hContext != 0)
                        Winscard.SCardCancel(hContext);
                }
            }))
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Clearing lastKnownReaders makes every current reader look new, so
                        // HandleAddRemoveReaders replaces each session with one started after the
                        // new context existed.
                        if (_contextReset)
                        {
                            LogHelper.Warn("NFCController::MonitorReadersLoop - context was reset, restarting all reader tasks");
                            lastKnownReaders = new List<string>();
                            _contextReset = false;
                        }
                        LogHelper.Debug("NFCController::MonitorReadersLoop - calling ListReaders");
                        var allReaders = ListReaders();
                        lastKnownReaders = HandleAddRemoveReaders(allReaders, lastKnownReaders);

                        // If context invalid, back off before retry
                        if (hContext == 0)
                        {
                            // ListReaders could not open a context, so the loop waits five seconds
                            // instead of calling the PnP wait with a zero handle.
                            Thread.Sleep(5000);
                            continue;
                        }

                        // Wait for PnP notification (reader added/removed)
                        pnpState[0].RdrCurrState = pnpState[0].RdrEventState;
                        // The 60-second timeout means readers are re-listed at least once a minute
                        // even without a notification; the result is only logged, and every
                        // outcome leads to the next listing.
                        uint pnpResult = Winscard.SCardGetStatusChange(
                            hContext,
                            60000, // 60s max wait
                            pnpState,
                            1);

                        LogHelper.Debug($"NFCController::MonitorReadersLoop::PnP wait returned 0x{pnpResult:X8}");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error(ex, "NFCController::MonitorReadersLoop error");
                        Thread.Sleep(5000);
                    }
                }
            }
        }

        /// <summary>
        /// Compares the filtered reader list with the previous one, starts sessions for added
        /// names, tears down removed ones, and returns the filtered list for the caller to keep as
        /// the next lastKnownReaders.
        /// </summary>
        private List<string> HandleAddRemoveReaders(List<string> allReaders, List<string> lastKnownReaders)
        {
            // Exclude specific reader names if needed
            var fReaders = allReaders?.Where(reader => !ExcludedReaders.Any(ex =>
                    reader.IndexOf(ex, StringComparison.OrdinalIgnoreCase) >= 0))
                    .ToList() ?? new List<string>();
            // Detect added and removed readers
            var newReaders = fReaders.Except(lastKnownReaders).ToList();
            // Except uses set semantics, so a name listed twice is treated as one reader.
            var removedReaders = lastKnownReaders.Except(fReaders).ToList();

            // Spawn new reader tasks
            if (newReaders.Any())
            {
                foreach (var readerName in newReaders)
                {
                    LogHelper.Info($"NFCController::New reader detected: {readerName}");
                    // A session left from before a context reset is cancelled before it is replaced.
                    if (ReaderSessions.TryRemove(readerName, out var oldSession))
                        oldSession.TokenSource?.Cancel();
                    var session = new ReaderSession
                    {
                        ReaderName = readerName,
                        TokenSource = new CancellationTokenSource()
                    };
                    // The closure captures this session, so the task watches its own token and
                    // state even after the dictionary entry is replaced.
                    session.MonitorTask = Task.Run(() => MonitorReader(session, session.TokenSource.Token), session.TokenSource.Token);
                    ReaderSessions[readerName] = session;
                    // Unknown differs from both Active and Inactive, so the task's first
                    // successful status always raises ReaderStateChanged.
                    CurrentReaderStates[readerName] = ReaderState.Unknown;
                }
            }

            // Cleanup removed readers
            if (removedReaders.Any())
            {
                foreach (var reader in removedReaders)
                {
                    LogHelper.Info($"NFCController::Reader removed: {reader}");
                    // Cancel and cleanup that reader task
                    if (ReaderSessions.TryRemove(reader, out var session))
                    {
                        // The task is not awaited here; it stops at its next loop check, after at
                        // most its 500 ms wait.
                        session.TokenSource?.Cancel();
                        session.TokenSource?.Dispose();
                        session.MonitorTask = null;

                        // Disconnect card if still connected
                        if (session.HCard != null)
                        {
                            Winscard.SCardDisconnect(session.HCard.Value, 0);
                            session.HCard = null;
                        }
                    }
                    CurrentReaderStates.TryRemove(reader, out _);
                }
            }

            lastKnownReaders = fReaders;
            // The caller and CurrentDevices end up holding the same list instance.
            CurrentDevices = fReaders;

            if (fReaders.Any())
            {
                LogHelper.Debug($"NFCController::MonitorReadersLoop - ListReaders returned {fReaders.Count} readers, {newReaders.Count} added, {removedReaders.Count} removed");
            }

            return lastKnownReaders;
        }
        /// <summary>
        /// Polls one reader with a 500 ms status wait and a 100 ms pause between waits, for as long
        /// as its token is not cancelled.
        /// </summary>
        private void MonitorReader(ReaderSession session, CancellationToken token)
        {
            string readerName = session.ReaderName;
            string currentCardId = null;
            int errorCount = 0;

            while (!token.IsCancellationRequested)
            {
                try
                {
                    Winscard.SCARD_READERSTATE[] states = new Winscard.SCARD_READERSTATE[1];
                    states[0].RdrName = readerName;
                    // Passing the last event state means a success return signals a change; a
                    // timeout returns a code matching neither branch below, so the loop just
                    // sleeps and polls again.
                    states[0].RdrCurrState = (uint)session.CurrentState;

                    uint ret = Winscard.SCardGetStatusChange(hContext, 500, states, 1);

                    if (ret == (uint)Winscard.ErrorCode.SCARD_S_SUCCESS)
                    {
                        errorCount = 0;
                        uint eventState = states[0].RdrEventState;
                        // Active only when the PRESENT bit is set in the event state.
                        ReaderState newState = (eventState & (uint)Winscard.SCARD_STATUS.SCARD_STATE_PRESENT) != 0 ? ReaderState.Active : ReaderState.Inactive;

                        session.CurrentState = (int)eventState;

                        // Only fire and update if state actually changed — prevents spam on poll timeout
                        if (!CurrentReaderStates.TryGetValue(readerName, out var previousState) || previousState != newState)
                        {
                            CurrentReaderStates[readerName] = newState;
                            ReaderStateChanged?.Invoke(this, Tuple.Create(readerName, newState));

                            // The card is read only on a change to Active, not on every poll while
                            // it stays present.
                            if (newState == ReaderState.Active)
                            {
                                string cardId = GetCardUID(readerName);
                                // A repeat of the same ID is ignored, but currentCardId is cleared
                                // when the reader goes Inactive, so card X, then removal, then
                                // card X again raises the event twice.
                                if (!string.IsNullOrEmpty(cardId) && cardId != currentCardId)
                                {
                                    currentCardId = cardId;
                                    CurrentCardId = cardId;
                                    CardStateChanged?.Invoke(this, cardId);
                                }
                            }
                            else
                            {
                                currentCardId = null;
                            }
                        }
                    }
                    else if (ret == 3 ||
                                ret == 0x80100003 ||
                                ret == 30 ||
                                ret == 0x8010001E)
                    {
                        LogHelper.Warn("NFCController::MonitorReader - context invalid, exiting. " +
                                            $"Code: 0x{ret:X8}, Reader: {readerName}");
                        // Ends this task for good; a new one starts only when the monitor loop
                        // next treats this reader as new.
                        break;
                    }

                    Thread.Sleep(100);
                }
                catch (Exception ex)
                {
                    errorCount++;
                    // Backoff grows by 500 ms per consecutive failure, e.g. count 4 waits 2000 ms,
                    // capped at 5000 ms from count 10; only the first three failures and every
                    // tenth are logged.
                    int delay = Math.Min(500 * errorCount, 5000);
                    if (errorCount <= 3 || errorCount % 10 == 0)
                        LogHelper.Warn($"NFCController::MonitorReader error for {readerName} (count={errorCount}): {ex.Message}");
                    Thread.Sleep(delay);
                }
            }
        }

        /// <summary>
        /// Opens a shared connection with DefaultProtocol and stores the handle in the reader's
        /// session. It returns false when there is no session or on any error other than code 11,
        /// and retries code 11 up to five times.
        /// </summary>
        private bool ConnectCard(string readerName, out int negotiatedProtocol)
        {
            negotiatedProtocol = 0;

            if (!ReaderSessions.TryGetValue(readerName, out var session))
                return false;

            // Disconnect existing card if present
            if (session.HCard != null)
            {
                // Any earlier handle is closed first, so a session holds at most one card
                // connection.
                Winscard.SCardDisconnect(session.HCard.Value, 0);
                session.HCard = null;
            }

            int hCard = 0;

            // Retry on sharing violation
            const int maxRetries = 5;
            for (int i = 0; i < maxRetries; i++)
            {
                uint ret = Winscard.SCardConnect(
                    hContext,
                    readerName,
                    (int)Winscard.ShareMode.SCARD_SHARE_SHARED,
                    DefaultProtocol,
                    ref hCard,
                    ref negotiatedProtocol);

                if (ret == (uint)Winscard.ErrorCode.SCARD_S_SUCCESS)
                {
                    LogHelper.Info($"Succeeded on attempt {i + 1} for {readerName}");
                    session.HCard = hCard;
                    return true;
                }
                else if (ret == 11)
                {
                    // The log treats code 11 as a sharing violation; the five 100 ms pauses make
                    // about half a second of retrying in total.
                    LogHelper.Debug($"Sharing violation, attempt {i + 1}/{maxRetries}");
                    Thread.Sleep(100);
                }
                else
                {
                    LogHelper.Warn($"Failed with {ret} for {readerName}");
                    return false;
                }
            }

            LogHelper.Warn($"Sharing violation persisted after {maxRetries} retries for {readerName}");
            return false;
        }

        /// <summary>
        /// Connects, sends one command, returns the reply without its last two bytes as
        /// colon-separated hex, and always disconnects afterwards; it returns null if connect or
        /// transmit fails.
        /// </summary>
        private string GetCardUID(string readerName)
        {
            if (!ConnectCard(readerName, out int protocol))
            {
                LogHelper.Warn("ConnectCard failed for " + readerName);
                return null;
            }

            try
            {
                byte[] recvBuff = new byte[256];
                var ioReq = new Winscard.SCARD_IO_REQUEST
                {
                    dwProtocol = protocol,
                    cbPciLength = Marshal.SizeOf(typeof(Winscard.SCARD_IO_REQUEST))
                };

                byte[] selectCmd = { 0xFF, 0xCA, 0x00, 0x00, 0x00 };
                // Passed in as the buffer capacity and comes back as the number of bytes actually
                // received.
                int recvLen = recvBuff.Length;

                if (SCardTransmit(readerName, selectCmd, recvBuff, ref ioReq, ref recvLen))
                {
                    // With recvLen 6 and bytes 04 A1 B2 C3 12 34, the first four give
                    // "04:A1:B2:C3"; the last two are the ones ReadSw reads.
                    return BitConverter.ToString(recvBuff.Take(recvLen - 2).ToArray()).Replace("-", ":");
                }
                LogHelper.Warn("SCardTransmit failed for " + readerName);
                return null;
            }
            finally
            {
                // Runs on success, failure or exception, so the card handle is held only for this
                // one exchange.
                DisconnectCard(readerName);
            }
        }

        private void DisconnectCard(string readerName)
        {
            if (ReaderSessions.TryGetValue(readerName, out var session) && session.HCard != null)
            {
                Winscard.SCardDisconnect(session.HCard.Value, 0);
                session.HCard = null;
            }
        }

        /// <summary>
        /// Combines two bytes big-endian into swInt, e.g. 0x12, 0x34 gives 0x1234 = 4660, or -1
        /// when fewer than two bytes remain from index i.
        /// </summary>
        private void ReadSw(byte[] buff, int i)
        {
            if (i < 0 || buff.Length - i < 2)
            {
                swInt = -1;
                return;
            }
            swInt = (buff[i] * 0x100) + buff[i + 1];
        }

        /// <summary>
        /// Looks up the connected handle for the reader and returns false when there is none. The
        /// same request struct is used as both send and receive header, and ReadSw runs whether or
        /// not the call succeeded.
        /// </summary>
        private bool SCardTransmit(string readerName, byte[] SendBuff, byte[] RecvBuff, ref Winscard.SCARD_IO_REQUEST pioSendRequest, ref int RecvLen)
        {
            int? hCard = GetReaderHandle(readerName);
            if (!hCard.HasValue)
                return false;

            uint ret = Winscard.SCardTransmit(hCard.Value, ref pioSendRequest, ref SendBuff[0], SendBuff.Length, ref pioSendRequest, ref RecvBuff[0], ref RecvLen);
            ReadSw(RecvBuff, RecvLen - 2);
            return ret == (uint)Winscard.ErrorCode.SCARD_S_SUCCESS;
        }

        private int? GetReaderHandle(string readerName)
        {
            // Check if session exists and has active handle
            if (ReaderSessions.TryGetValue(readerName, out var session))
            {
                // Null both when the reader has no session and when its session has no open card
                // connection.
                return session.HCard;
            }
            return null;
        }

        private int swInt = 0;
        private CancellationTokenSource monitorTokenSource;
        /// <summary>
        /// Passed to SCardConnect as the set of protocols the reader may choose from.
        /// </summary>
        private const int DefaultProtocol = 3; // T0 | T1
        #endregion
    }

    /// <summary>
    /// Tracks monitoring state for a single reader.
    /// </summary>
    internal class ReaderSession
    {
        public string ReaderName { get; set; }
        public Task MonitorTask { get; set; }
        public CancellationTokenSource TokenSource { get; set; }
        /// <summary>
        /// Starting at UNAWARE makes the first status wait return at once with the reader's real
        /// state.
        /// </summary>
        public int CurrentState { get; set; } = (int)Winscard.SCARD_STATUS.SCARD_STATE_UNAWARE;
        public ReaderState LastKnownState { get; set; }
        /// <summary>
        /// Holds the card handle from ConnectCard while a connection is open, and null otherwise.
        /// </summary>
        public int? HCard { get; set; }
    }
}
