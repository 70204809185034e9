/*
 * Maps method names to async handlers and turns each incoming pipe request into a response by
 * looking up its method name. Handlers must be registered before a request naming them arrives.
 * Invalid requests, unknown methods and exceptions from handlers are all returned as failed
 * results that carry the request's id, rather than thrown to the caller.
 */
using GateKeeper.Common;
using GateKeeper.Common.NamedPipes;
using GateKeeper.Core.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace GateKeeper.Core.Communication
{
    public class CommunicationRouter
    {
        /// <summary>
        /// Keys compare ignoring case, so "getversion" and "GetVersion" reach the same handler.
        /// </summary>
        readonly Dictionary<string, Func<PipeRequest, Task<PipeResponse>>> _routes =
            new Dictionary<string, Func<PipeRequest, Task<PipeResponse>>>(StringComparer.OrdinalIgnoreCase);

        public void Register(string method, Func<PipeRequest, Task<PipeResponse>> handler)
        {
            if (string.IsNullOrWhiteSpace(method)) throw new ArgumentNullException(nameof(method));
            if (handler == null) throw new ArgumentNullException(nameof(handler));

            // Indexer assignment replaces any handler already registered under that name instead
            // of throwing on a duplicate.
            _routes[method] = handler;
        }
        public async Task<PipeResponse> Dispatch(PipeRequest request)
        {
            // A null request falls back to Guid.Empty so the error response can still be built
            // with an id.
            Guid requestId = request?.RequestId ?? Guid.Empty;

            if (request == null || string.IsNullOrEmpty(request.Method))
                return PipeUtilities.FromResult(
                    Result.Fail("Invalid Request", HttpStatusCode.BadRequest),
                    requestId
            );
            if (_routes.TryGetValue(request.Method, out var handler))
            {
                try
                {
                    // Awaiting inside the try catches faults from the returned task as well as
                    // synchronous throws, reporting both as InternalServerError.
                    return await handler(request);
                }
                catch (Exception ex)
                {
                    return PipeUtilities.FromResult(
                        Result.Fail($"Handler for {request.Method} failed: {ex.Message}", HttpStatusCode.InternalServerError),
                        requestId
                    );
                }
            }
            else
            {

                return    PipeUtilities.FromResult(
                        Result.Fail($"Unknown method: {request.Method}", HttpStatusCode.BadRequest),
                        requestId
                    );
            }

        }

    }
}
