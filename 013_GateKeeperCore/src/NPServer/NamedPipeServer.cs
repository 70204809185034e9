/*
 * Hosts two named pipes: an API pipe for single request/response exchanges and an event pipe whose
 * clients stay connected to receive published events. Start tears down any running listeners, then
 * runs three accept loops per pipe. Each loop creates a pipe instance, waits for a client, rejects
 * untrusted callers and hands the connection to a handler. API handlers read one request, answer
 * subscription calls locally or forward others to the context's router, write the response and
 * close. Event clients are registered with NamedPipeEventBus, sent a handshake and held until they
 * disconnect. One CancellationTokenSource drives all loops; Stop cancels it and waits with bounded
 * timeouts.
 */
using GateKeeper.Common;
using GateKeeper.Common.NamedPipes;
using GateKeeper.Core;
using GateKeeper.Core.Util;
using GateKeeper.Core.Remote;
using GateKeeper.DBSecure.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace GateKeeper.Core.NPServer
{
    public class NamedPipeServer
    {
        private readonly IAppContext _context;
        /// <summary>
        /// A new source is created on each Start and set to null when stopping; its token reaches
        /// every accept loop and handler.
        /// </summary>
        private CancellationTokenSource _cts;

        private const string ApiPipeName = "GKPipe";
        private const string EventPipeName = "GKEventPipe";

        /// <summary>
        /// 32 KiB, used for both the input and output buffer of every pipe instance.
        /// </summary>
        private const int PipeBufferSize = 32 * 1024;

        /// <summary>
        /// Several loops keep several instances waiting at once, so a client arriving while one
        /// loop is handing off its connection can still connect.
        /// </summary>
        private const int ApiAcceptLoopCount = 3;
        private Task[] _apiLoopTasks;

        private const int EventAcceptLoopCount = 3;
        private Task[] _eventLoopTasks;

        /// <summary>
        /// In this class it is used only as the 2000 ms limit on writing an API response, not by
        /// the event handshake.
        /// </summary>
        private const int HandshakeTimeoutMs = 2000;

        /// <summary>
        /// In-flight API handler tasks, used as a set (the byte value is unused). Adds come from
        /// accept loops and removals from continuations on other threads, hence the concurrent
        /// dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<Task, byte> _activeApiHandlers =
            new ConcurrentDictionary<Task, byte>();

        public NamedPipeServer(IAppContext context)
        {
            _context = context;
        }

        // ---------------- START ----------------

        public void Start()
        {
            // Locking on the instance serialises Start and Stop, so one call cannot create loops
            // while another is cancelling them.
            lock (this)
            {
                // Stopping first means a repeated Start cancels the earlier loops instead of
                // orphaning them on a source nobody can cancel any more.
                StopInternal();

                _cts = new CancellationTokenSource();

                LogHelper.Info("[NPSERVER] Starting API + EVENT pipe listeners...");

                // API PIPE LOOPS
                _apiLoopTasks = new Task[ApiAcceptLoopCount];
                for (int i = 0; i < ApiAcceptLoopCount; i++)
                {
                    _apiLoopTasks[i] = StartApiAcceptLoop(_cts.Token);
                }

                // EVENT PIPE LOOPS
                _eventLoopTasks = new Task[EventAcceptLoopCount];
                for (int i = 0; i < EventAcceptLoopCount; i++)
                {
                    _eventLoopTasks[i] = StartEventAcceptLoop(_cts.Token);
                }
            }
        }

        // ---------------- STOP ----------------

        public void Stop()
        {
            lock (this)
            {
                StopInternal();
            }
        }

        /// <summary>
        /// Order matters: cancel the token, wait up to 3 s for each accept loop, then up to 5 s for
        /// all tracked API handlers, then dispose. The worst case is 6 loops × 3 s + 5 s = 23 s.
        /// All errors are swallowed, and the finally clears _cts so the next Start builds a new
        /// one.
        /// </summary>
        private void StopInternal()
        {
            try
            {
                LogHelper.Info("[NPSERVER] Stopping API + EVENT pipe listeners...");
                _cts?.Cancel();

                // Wait for API accept loops to exit
                if (_apiLoopTasks != null)
                {
                    foreach (var task in _apiLoopTasks)
                    {
                        // Wait throws if the task faulted; that is ignored so the remaining loops
                        // are still awaited.
                        try { task.Wait(TimeSpan.FromSeconds(3)); }
                        catch { }
                    }
                    _apiLoopTasks = null;
                }

                // Wait for event accept loops to exit
                if (_eventLoopTasks != null)
                {
                    foreach (var task in _eventLoopTasks)
                    {
                        try { task.Wait(TimeSpan.FromSeconds(3)); }
                        catch { }
                    }
                    _eventLoopTasks = null;
                }

                // Wait for in-flight API handlers
                var activeHandlers = _activeApiHandlers.Keys.ToArray();
                if (activeHandlers.Length > 0)
                {
                    try { Task.WaitAll(activeHandlers, TimeSpan.FromSeconds(5)); }
                    catch { }
                }
                // Handlers still running after 5 s are simply forgotten; their continuation's
                // TryRemove later finds nothing.
                _activeApiHandlers.Clear();

                // Event client handlers are neither tracked nor awaited; they end on their own
                // when cancellation makes their delay throw.
                _cts?.Dispose();
                LogHelper.Info("[NPSERVER] Stopped API + EVENT pipe listeners...");
            }
            catch { }
            finally
            {
                _cts = null;
            }
        }

        // ---------------- API PIPE LOOP ----------------

        private void TrackTask(Task task)
        {
            // The task is added before the continuation is attached, so a task that has already
            // finished is still removed.
            _activeApiHandlers.TryAdd(task, 0);
            // The continuation runs on success, fault or cancellation alike, so the set holds only
            // unfinished handlers.
            task.ContinueWith(t => _activeApiHandlers.TryRemove(t, out _));
        }

        /// <summary>
        /// A new ACL is built for every pipe instance. LocalSystem and the Administrators group get
        /// full control, and authenticated users get read/write. Under Mono it returns null and no
        /// ACL is applied.
        /// </summary>
        private PipeSecurity BuildPipeSecurity()
        {
            // Mono's pipes are Unix sockets and take no ACL.
            if (Type.GetType("Mono.Runtime") != null)
                return null;
            var ps = new PipeSecurity();
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            return ps;
        }
        /// <summary>
        /// Event pipe accept loop: each pass creates one instance, waits for a client, checks
        /// trust, registers and handshakes it, then starts a monitor task and loops for the next
        /// client.
        /// </summary>
        private Task StartEventAcceptLoop(CancellationToken token)
        {
            return Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    NamedPipeServerStream pipe = null;
                    try
                    {
                        // MaxAllowedServerInstances lets all three loops hold instances of the
                        // same pipe name at once.
                        pipe = new NamedPipeServerStream(
                            EventPipeName,
                            PipeDirection.InOut,
                            NamedPipeServerStream.MaxAllowedServerInstances,
                            PipeTransmissionMode.Byte,
                            PipeOptions.Asynchronous,
                            PipeBufferSize,
                            PipeBufferSize,
                            BuildPipeSecurity()
                        );

                        // The token lets Stop break a loop that is blocked waiting for a client;
                        // that surfaces as OperationCanceledException and ends the loop. Mono
                        // ignores the token, so cancelling also closes the waiting pipe.
                        using (token.Register(pipe.Dispose))
                            await pipe.WaitForConnectionAsync(token);

                        // An untrusted client is disconnected and the loop goes straight back to
                        // creating a new instance.
                        if (!NamedPipeClientTrustValidator.IsTrusted(pipe))
                        {
                            pipe.Disconnect();
                            pipe.Dispose();
                            continue;
                        }

                        // A new GUID is generated for each connection. The client later quotes
                        // this GUID in Subscribe requests on the API pipe.
                        var clientId = Guid.NewGuid();

                        NamedPipeEventBus.RegisterClient(clientId, pipe);

                        // Send handshake BEFORE any Publish() can interleave
                        bool ok = await NamedPipeEventBus.SendHandshakeAsync(clientId, pipe);
                        if (!ok)
                        {
                            LogHelper.Debug($"[EVENTPIPE] Handshake failed for {clientId}. Dropping client.");
                            // A client that registered but failed the handshake is removed again,
                            // so the bus never keeps a half-initialised entry.
                            NamedPipeEventBus.RemoveClient(clientId);
                            pipe.Dispose();
                            continue;
                        }
                        else
                        {
                            LogHelper.Info($"[EVENTPIPE] Client connected. Assigned ClientId={clientId}");
                        }

                        // Fire-and-forget: this task is not put into _activeApiHandlers, so
                        // StopInternal does not wait for it.
                        _ = Task.Run(() => HandleEventClient(pipe, clientId, token));
                    }
                    catch (OperationCanceledException)
                    {
                        pipe?.Dispose();
                        break;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warn("[EVENTPIPE] Listener error: " + ex.Message);
                        pipe?.Dispose();
                        await Task.Delay(200);
                    }
                }
            });
        }
        /// <summary>
        /// The handler never reads from the pipe; it polls IsConnected every 500 ms, so a departed
        /// client is noticed within about half a second. Cancellation makes the delay throw, which
        /// is swallowed. The finally always removes the client from the bus and disposes the pipe.
        /// </summary>
        private async Task HandleEventClient(NamedPipeServerStream pipe, Guid clientId, CancellationToken token)
        {
            try
            {
                while (pipe.IsConnected && !token.IsCancellationRequested)
                {
                    await Task.Delay(500, token);
                }
            }
            catch { }
            finally
            {
                LogHelper.Debug($"[EVENTPIPE] Client {clientId} disconnected.");

                NamedPipeEventBus.RemoveClient(clientId);

                try { pipe.Dispose(); } catch { }
            }
        }

        // ---------------- API ACCEPT LOOP ----------------

        private Task StartApiAcceptLoop(CancellationToken token)
        {
            // Same accept pattern as the event loop, but each trusted connection is served by a
            // tracked handler so Stop can wait for it.
            return Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    NamedPipeServerStream pipe = null;
                    try
                    {
                        pipe = new NamedPipeServerStream(
                            ApiPipeName,
                            PipeDirection.InOut,
                            NamedPipeServerStream.MaxAllowedServerInstances,
                            PipeTransmissionMode.Byte,
                            PipeOptions.Asynchronous,
                            PipeBufferSize,
                            PipeBufferSize,
                            BuildPipeSecurity()
                        );

                        using (token.Register(pipe.Dispose))
                            await pipe.WaitForConnectionAsync(token);

                        if (!NamedPipeClientTrustValidator.IsTrusted(pipe))
                        {
                            pipe.Disconnect();
                            pipe.Dispose();
                            continue;
                        }

                        TrackTask(Task.Run(() => HandleApiClient(pipe, token)));
                    }
                    catch (OperationCanceledException)
                    {
                        pipe?.Dispose();
                        break;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warn("[APIPIPE] Listener error: " + ex.Message);
                        pipe?.Dispose();
                        await Task.Delay(200);
                    }
                }
            });
        }

        // ---------------- API CLIENT HANDLER ----------------

        private async Task HandleApiClient(NamedPipeServerStream pipe, CancellationToken token)
        {
            try
            {
                var req = await NamedPipeHelpers.ReadMessageAsync<PipeRequest>(pipe, token) ?? throw new IOException("Malformed request");
                PipeResponse response;

                try
                {
                    // Ping and the three subscription methods are answered here; any other method
                    // name goes to the router.
                    switch (req.Method)
                    {
                        case "Ping":
                            response = PipeUtilities.FromResult(Result<object>.Success(new { Ok = true }), req.RequestId);
                            break;

                        case "Subscribe":
                            {
                                var dto = JsonHelper.Deserialize<SubscribeDto>(req.Payload) ?? throw new IOException("Malformed request");

                                // Subscribe succeeds only for a ClientId that the event pipe
                                // registered, and an unknown id gets a BadRequest result rather
                                // than an exception. Unsubscribe and GetSubscribedTopics perform
                                // no such check.
                                if (!NamedPipeEventBus.TryGetPipe(dto.ClientId, out var _))
                                {
                                    response = PipeUtilities.FromResult(
                                        Result.Fail("Client not registered", HttpStatusCode.BadRequest),
                                        req.RequestId);
                                }
                                else
                                {
                                    NamedPipeEventBus.Subscribe(dto.ClientId, dto.Topics);
                                    response = PipeUtilities.FromResult(Result.Success(), req.RequestId);
                                }
                                break;
                            }

                        case "Unsubscribe":
                            {
                                var dto = JsonHelper.Deserialize<UnsubscribeDto>(req.Payload);
                                if (dto == null)
                                    throw new IOException("Malformed request");

                                NamedPipeEventBus.Unsubscribe(dto.ClientId, dto.Topics);
                                response = PipeUtilities.FromResult(Result.Success(), req.RequestId);
                            }
                            break;

                        case "GetSubscribedTopics":
                            {
                                var dto = JsonHelper.Deserialize<GetTopicsDto>(req.Payload);
                                if (dto == null)
                                    throw new IOException("Malformed request");

                                var topics = NamedPipeEventBus.GetSubscribedTopics(dto.ClientId);
                                response = PipeUtilities.FromResult(Result<object>.Success(topics), req.RequestId);
                            }
                            break;

                        default:
                            response = await _context.Router.Dispatch(req);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // req is non-null at this point, because a null request throws before the
                    // inner try is reached.
                    response = PipeUtilities.FromResult(Result.Fail(ex.Message, HttpStatusCode.BadRequest), req.RequestId);
                }

                await SendApiResponse(pipe, response, token);
                // SendApiResponse swallows its own errors, so the request is counted even if the
                // response write failed or timed out.
                NamedPipeMetrics.RecordApiRequest();
            }
            catch (Exception ex)
            {
                LogHelper.Warn("[APIPIPE] Client handler encountered error: " + ex.Message);
            }
            finally
            {
                try { pipe.Dispose(); } catch { }
            }
        }

        // ---------------- SEND RESPONSE ----------------

        private async Task SendApiResponse(NamedPipeServerStream pipe, PipeResponse response, CancellationToken ct)
        {
            try
            {
                using (var writeCts = new CancellationTokenSource(HandshakeTimeoutMs))
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, writeCts.Token))
                {
                    await NamedPipeHelpers.WriteMessageAsync(pipe, response, linked.Token);
                }
            }
            catch (IOException)
            {
                // Client disconnected before response could be fully written – expected, not payload related.
            }
            catch (OperationCanceledException)
            {
                // Either request-level cancellation or a 2 second write timeout.
            }
            catch (Exception ex)
            {
                LogHelper.Warn("[APIPIPE] SendApiResponse failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// JSON payload of Subscribe. ClientId is the GUID assigned when the client connected to the
    /// event pipe.
    /// </summary>
    internal class SubscribeDto
    {
        public Guid ClientId { get; set; }
        public string[] Topics { get; set; }
    }

    /// <summary>
    /// JSON payload of Unsubscribe; the fields are passed unchanged to
    /// NamedPipeEventBus.Unsubscribe.
    /// </summary>
    internal class UnsubscribeDto
    {
        public Guid ClientId { get; set; }
        public string[] Topics { get; set; }
    }

    /// <summary>
    /// JSON payload of GetSubscribedTopics; the returned topics are sent back as the success value.
    /// </summary>
    internal class GetTopicsDto
    {
        public Guid ClientId { get; set; }
    }
}
