using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using GateKeeper.Common.NamedPipes;
using Xunit;

// Every test here serves the service's fixed pipe names, so none may run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GateKeeper.Transport.Tests
{
    // The service's end of a pipe, in byte mode and speaking the shared framing; 013's own server joins when it builds.
    internal static class PipeServer
    {
        public static async Task<NamedPipeServerStream> AcceptAsync(string name, int timeoutMs = 10000)
        {
            var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // Mono ignores the token of WaitForConnectionAsync, so the wait is bounded here.
            var wait = pipe.WaitForConnectionAsync();
            if (await Task.WhenAny(wait, Task.Delay(timeoutMs)) != wait)
            {
                pipe.Dispose();
                throw new TimeoutException("No client connected to " + name);
            }
            await wait;
            return pipe;
        }

        /// <summary>
        /// Answers one request on GKPipe. The task ends only after the pipe is closed, so await it
        /// before the next request: a client must not reach a listener that is about to close.
        /// </summary>
        public static Task<PipeRequest> ReplyOnceAsync(Func<PipeRequest, Task<PipeResponse>> reply)
        {
            return Task.Run(async () =>
            {
                using (var pipe = await AcceptAsync("GKPipe"))
                using (var cts = new CancellationTokenSource(10000))
                {
                    var req = await pipe.ReadMessageAsync<PipeRequest>(cts.Token);
                    var resp = await reply(req);
                    if (resp != null)
                        await pipe.WriteMessageAsync(resp, cts.Token);
                    return req;
                }
            });
        }
    }
}
