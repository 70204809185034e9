/*
 * Sends one request and reads one reply per call over a local named pipe, and turns every outcome,
 * transport failures included, into a Result rather than an exception.
 * SendRequestAndBuildResultFromResponse builds the request with PipeHandler, runs SendRequestAsync
 * under a linked cancellation token, and hands the reply back to PipeHandler for decoding. The
 * subscription helpers take their client id from NamedPipeEventClient, so they depend on that
 * class having finished its handshake on the event pipe.
 */
using GateKeeper.Common;
using GateKeeper.Common.NamedPipes;
using System;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace GateKeeper.Transport
{
    public static class NamedPipeClient
    {
        private const string PipeName = "GKPipe";

        // ---------------------------------------------------------
        // Low-level send/receive. Throws on IO/timeout.
        // ---------------------------------------------------------

        private static async Task<PipeResponse> SendRequestAsync(
            PipeRequest req,
            int timeoutMs,
            CancellationToken ct)
        {
            // A new connection is opened and disposed for each request, so no pipe state carries
            // over between calls.
            using (var pipe = new System.IO.Pipes.NamedPipeClientStream(
                ".",
                PipeName,
                System.IO.Pipes.PipeDirection.InOut,
                System.IO.Pipes.PipeOptions.Asynchronous))
            {
                // The connect wait is also bounded by timeoutMs on its own; a TimeoutException
                // from it is mapped to a RequestTimeout result by the caller.
                await pipe.ConnectAsync(timeoutMs, ct).ConfigureAwait(false);

                await pipe.WriteMessageAsync(req, ct);

                var resp = await pipe.ReadMessageAsync<PipeResponse>(ct);

                // A null reply is turned into an IOException so it surfaces as an "IO error"
                // result, like other pipe failures.
                if (resp == null)
                    throw new IOException("Malformed response.");

                return resp;
            }
        }

        // ---------------------------------------------------------
        // Typed request → typed result
        // ---------------------------------------------------------
        public static async Task<Result<T>> SendRequestAndBuildResultFromResponse<T>(
            object query = null,
            object payload = null,
            string token = null,
            string overrideMethod = null,
            string fallbackErrorMessage = null,
            int timeoutMilliseconds = 2000,
            CancellationToken cancellationToken = default,
            [CallerMemberName] string callerMethod = "")
        {
            // Without an override, the name of the calling member becomes the remote method name;
            // a caller named GetStatus would send Method "GetStatus".
            var methodName = string.IsNullOrEmpty(overrideMethod) ? callerMethod : overrideMethod;

            try
            {
                var req = PipeHandler.BuildRequest(payload, query, token, methodName);

                using (var linkedCts =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    // One budget covers the whole exchange: with the default 2000 ms, a connect
                    // that takes 1500 ms leaves about 500 ms for the write and read before the
                    // token cancels.
                    linkedCts.CancelAfter(timeoutMilliseconds);

                    var response = await SendRequestAsync(req, timeoutMilliseconds, linkedCts.Token);

                    return PipeHandler.BuildResultFromResponse<T>(response, fallbackErrorMessage);
                }
            }
            catch (OperationCanceledException)
            {
                // Reached both for caller cancellation and for the linked timeout, so the two are
                // not told apart; every transport failure here uses error code -99.
                return Result<T>.Fail("Operation cancelled or timed out",
                    HttpStatusCode.RequestTimeout, -99);
            }
            catch (IOException ioEx)
            {
                LogHelper.Debug($"[{methodName}] IO failure: {ioEx.Message}");
                return Result<T>.Fail($"IO error: {ioEx.Message}",
                    HttpStatusCode.InternalServerError, -99);
            }
            catch (TimeoutException tEx)
            {
                LogHelper.Debug($"[{methodName}] Timeout failure: {tEx.Message}");
                return Result<T>.Fail($"Timeout error: {tEx.Message}",
                    HttpStatusCode.RequestTimeout, -99);
            }
            catch (Exception ex)
            {
                LogHelper.Debug($"[{methodName}] Transport failure: {ex.Message}");
                return Result<T>.Fail($"Transport error: {ex.Message}",
                    HttpStatusCode.InternalServerError, -99);
            }
        }

        public static async Task<Result> SubscribeAsync(string[] topics)
        {
            // ClientId is Guid.Empty while the event pipe has no completed handshake, because the
            // event client resets it on every disconnect.
            var payload = new
            {
                ClientId = NamedPipeEventClient.ClientId,
                Topics = topics
            };
            return await SendRequestAndBuildResultFromResponse<Result>(payload: payload, overrideMethod: "Subscribe", fallbackErrorMessage: "Failed to subscribe");
        }

        public static async Task<Result> UnsubscribeAsync(string[] topics)
        {
            var payload = new
            {
                ClientId = NamedPipeEventClient.ClientId,
                Topics = topics
            };
            return await SendRequestAndBuildResultFromResponse<Result>(payload: payload, overrideMethod: "Unsubscribe", fallbackErrorMessage: "Failed to unsubscribe");
        }

        public static async Task<Result<string[]>> GetSubscribedTopicsAsync()
        {
            var payload = new
            {
                ClientId = NamedPipeEventClient.ClientId
            };
            return await SendRequestAndBuildResultFromResponse<string[]>(payload: payload, overrideMethod: "GetSubscribedTopics", fallbackErrorMessage: "Failed to get topics");
        }

        public static async Task<Result> Ping()
        {
            // Uses a 1000 ms budget instead of the default 2000 ms, so an unreachable service is
            // reported sooner.
            return await SendRequestAndBuildResultFromResponse<Result>(overrideMethod: "Ping", fallbackErrorMessage: "Failed to ping", timeoutMilliseconds: 1000);
        }
    }
}
