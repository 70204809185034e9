/*
 * Keeps one long-lived connection to the service's event pipe in a background loop and republishes
 * incoming event messages through EventReceived. RunAsync repeats connect, handshake, read,
 * cleanup and a one-second pause until StopAsync sets the shutdown flag. ForceReconnect and the
 * stall timer end the current connection by cancelling the shared _cts. The handshake supplies
 * ClientId and completes _connectedTcs, and cleanup resets both, so they describe only the current
 * connection.
 */
using GateKeeper.Common;
using GateKeeper.Common.NamedPipes;
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

public static class NamedPipeEventClient
{
    private static NamedPipeClientStream _pipe;
    private static CancellationTokenSource _cts;
    private static Task _runnerTask;

    public static Guid ClientId { get; private set; }

    private static volatile bool _shutdownRequested;
    private static volatile bool _reconnectRequested;
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(1);

    private static TaskCompletionSource<bool> _connectedTcs =
        new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

    public static event Action<string, string> EventReceived;
    public static event Action Reconnected;
    public static event Action Disconnected;

    // optional stall detection
    private static Timer _stallTimer;
    private static readonly int StallTimeoutMs = 10_000;

    private const string PipeName = "GKEventPipe";

    /// <summary>
    /// Any first use of the class, including reading ClientId, starts the background loop.
    /// </summary>
    static NamedPipeEventClient()
    {
        Start();
    }

    // ----------------------------------------------------------
    // Public lifecycle API
    // ----------------------------------------------------------
    public static void Start()
    {
        // Only the first call starts a runner; StopAsync leaves _runnerTask set, so later calls
        // return here.
        if (_runnerTask != null)
            return;

        _shutdownRequested = false;
        _runnerTask = Task.Run(RunAsync);
    }

    public static async Task StopAsync()
    {
        _shutdownRequested = true;
        // Cancelling aborts a pending connect or read, so the loop sees the shutdown flag without
        // waiting for the next message.
        try { _cts?.Cancel(); } catch { }

        if (_runnerTask != null)
            await _runnerTask;
    }

    // ----------------------------------------------------------
    // Optional: allow controller to push down reconnect
    // ----------------------------------------------------------
    public static void ForceReconnect(string reason)
    {
        LogHelper.Warn($"[EVENTPIPE] Reconnect requested: {reason}");
        // The flag is checked at the top of each read iteration, and the cancel interrupts a read
        // already in progress; ConnectAsync clears the flag once a new connection is up.
        _reconnectRequested = true;

        try { _cts?.Cancel(); } catch { }
    }

    // ----------------------------------------------------------
    // Stall detection (no direct socket access => inference)
    // ----------------------------------------------------------
    private static void SetStallTimer()
    {
        // One-shot timer: it fires once after StallTimeoutMs unless ResetStallTimer pushes it
        // back, and firing takes the same path as ForceReconnect.
        _stallTimer = new Timer(_ =>
        {
            LogHelper.Warn("[EVENTPIPE] Stall detected (no message within timeout). Forcing reconnect.");
            _reconnectRequested = true;
            try { _cts?.Cancel(); } catch { }
        }, null, StallTimeoutMs, Timeout.Infinite);
    }

    private static void ResetStallTimer()
    {
        // Re-arms the full 10 s window, so a connection is judged stalled only after 10 s with no
        // non-null message.
        try { _stallTimer?.Change(StallTimeoutMs, Timeout.Infinite); }
        catch (ObjectDisposedException) { }
    }

    private static void DisposeStallTimer()
    {
        try { _stallTimer?.Dispose(); } catch { }
        _stallTimer = null;
    }

    // ----------------------------------------------------------
    // Main loop: connect → handshake → read → retry if needed
    // ----------------------------------------------------------
    private static async Task RunAsync()
    {
        while (!_shutdownRequested)
        {
            try
            {
                // Connect throws TimeoutException after 3 s when no server is listening; any
                // failure here skips straight to cleanup and the retry delay.
                await ConnectAsync();
                SetStallTimer();
                await ReaderLoopAsync();
            }
            catch (OperationCanceledException) { }
            catch (TimeoutException)
            {
                LogHelper.Debug("[EVENTPIPE] Connect timeout (service likely down).");
            }
            catch (IOException)
            {
                LogHelper.Debug("[EVENTPIPE] IO during connect (service unavailable).");
            }
            catch (Exception ex)
            {
                LogHelper.Warn($"[EVENTPIPE] RunAsync unexpected error: {ex.Message}");
            }

            // Runs after every attempt, successful or not, so each retry starts with a fresh pipe,
            // token source and timer.
            await CleanupAsync();

            if (!_shutdownRequested)
                await Task.Delay(ReconnectDelay);
        }
    }

    /// <summary>
    /// Each attempt needs a new token source because cleanup cancelled the previous one, and a
    /// cancelled source cannot be reused; the handshake read shares that token, so a cancel aborts
    /// it too.
    /// </summary>
    private static async Task ConnectAsync()
    {
        // NEW CTS per attempt
        _cts = new CancellationTokenSource();

        _pipe = new NamedPipeClientStream(
            serverName: ".",
            pipeName: PipeName,
            direction: PipeDirection.InOut,
            options: PipeOptions.Asynchronous);

        await _pipe.ConnectAsync(3000, _cts.Token);

        // Handshake
        var msg = await _pipe.ReadMessageAsync<PipeResponse>(_cts.Token);
        // The server's first message must be a Handshake whose Data parses as a Guid; that Guid
        // becomes ClientId for subscription requests.
        if (msg == null || msg.Type != PipeResponseType.Handshake)
            throw new IOException("Handshake failed.");

        if (!Guid.TryParse(msg.Data, out var clientId))
            throw new IOException("Invalid client id.");

        ClientId = clientId;
        _connectedTcs.TrySetResult(true);

        _reconnectRequested = false;
        // Raised on every successful connection, the first one included.
        Reconnected?.Invoke();
        LogHelper.Info("[EVENTPIPE] Connected and handshake complete.");
    }

    // ----------------------------------------------------------
    // Reader: continue indefinitely while stream is connected
    // ----------------------------------------------------------
    private static async Task ReaderLoopAsync()
    {
        LogHelper.Info("[EVENTPIPE] ReaderLoop started.");

        try
        {
            while (_pipe.IsConnected && !_shutdownRequested)
            {
                if (_reconnectRequested)
                    break;

                PipeResponse msg;

                try
                {
                    msg = await _pipe.ReadMessageAsync<PipeResponse>(_cts.Token);
                }
                catch (OperationCanceledException)
                {
                    break; // ct cancelled → reconnect
                }
                catch (IOException)
                {
                    break; // server dead → reconnect
                }

                // A null message is skipped without resetting the stall timer.
                if (msg == null)
                    continue;
                ResetStallTimer();
                if (msg.Type == PipeResponseType.Event)
                {
                    // Handler exceptions are logged and dropped, so one failing subscriber cannot
                    // end the read loop.
                    try
                    {
                        EventReceived?.Invoke(msg.Topic, msg.Data);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"[EVENTPIPE] Event dispatch error: {ex.Message}");
                    }
                }
            }
        }
        finally
        {
            // Raised whenever the loop ends after a successful connect, whatever the cause; a
            // failed connect raises no Disconnected.
            Disconnected?.Invoke();
            LogHelper.Warn("[EVENTPIPE] ReaderLoop exiting.");
        }
    }

    // ----------------------------------------------------------
    // Cleanup: close streams & reset CTS
    // ----------------------------------------------------------
    private static async Task CleanupAsync()
    {
        DisposeStallTimer();

        try { _cts?.Cancel(); } catch { }
        try { _pipe?.Dispose(); } catch { }
        ClientId = Guid.Empty;

        // A fresh source makes later WaitUntilConnectedAsync calls wait for the next handshake
        // instead of seeing the old completion.
        _connectedTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        await Task.Yield();
    }

    private static Task WaitUntilConnectedAsync() => _connectedTcs.Task;

    public static async Task<bool> WaitUntilConnectedAsync(int timeoutMs, CancellationToken token = default)
    {
        var timeout = Task.Delay(timeoutMs, token);
        // Returns true at once if a connection is already up. Returns false on timeout, and also
        // when token is cancelled, because the cancelled delay wins the race without throwing. For
        // example, timeoutMs 3000 with a handshake at 1200 ms yields true.
        var t = await Task.WhenAny(_connectedTcs.Task, timeout);
        return t == _connectedTcs.Task;
    }
}
