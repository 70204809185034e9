using System;
using System.Net;
using System.Threading.Tasks;
using GateKeeper.Common;
using GateKeeper.Common.NamedPipes;
using Xunit;

namespace GateKeeper.Transport.Tests
{
    public class NamedPipeClientTests
    {
        public class Item
        {
            public string Name { get; set; }
            public int Count { get; set; }
        }

        [Fact]
        public async Task RequestReachesServerAndItsReplyComesBackAsResult()
        {
            var server = PipeServer.ReplyOnceAsync(req => Task.FromResult(new PipeResponse(req.RequestId)
            {
                Succeeded = true,
                StatusCode = HttpStatusCode.OK,
                Data = JsonHelper.Serialize(new Item { Name = req.Method + "|" + req.Token + "|" + req.Query, Count = 3 })
            }));

            // The first object goes as the query and the second as the payload, both as JSON. The
            // fake server echoes method, token and query back in Name.
            var result = await NamedPipeClient.SendRequestAndBuildResultFromResponse<Item>(new { Id = 5 }, new { Pin = "1234" }, "tok", timeoutMilliseconds: 5000);
            // Awaited after the reply, so the server task yields the request exactly as sent.
            var sent = await server;

            Assert.True(result.Succeeded, result.ErrorMessage);
            // Without an override the wire method is the calling member's name.
            Assert.Equal(nameof(RequestReachesServerAndItsReplyComesBackAsResult) + "|tok|{\"Id\":5}", result.Data.Name);
            Assert.Equal(3, result.Data.Count);
            Assert.Equal("{\"Pin\":\"1234\"}", sent.Payload);
        }

        [Fact]
        public async Task ServiceFailurePassesThroughAndBadDataFails()
        {
            // The reply has no message, so the fallback is used, while status and error code pass
            // through.
            var server = PipeServer.ReplyOnceAsync(req => Task.FromResult(new PipeResponse(req.RequestId) { StatusCode = HttpStatusCode.NotFound, ErrorCode = 7 }));
            var failed = await NamedPipeClient.SendRequestAndBuildResultFromResponse<Item>(overrideMethod: "GetItem", fallbackErrorMessage: "Failed to get item", timeoutMilliseconds: 5000);
            await server;
            Assert.False(failed.Succeeded);
            Assert.Equal("Failed to get item", failed.ErrorMessage);
            Assert.Equal(HttpStatusCode.NotFound, failed.StatusCode);
            Assert.Equal(7, failed.ErrorCode);

            // A reply marked successful whose Data does not parse still fails on the client side.
            server = PipeServer.ReplyOnceAsync(req => Task.FromResult(new PipeResponse(req.RequestId) { Succeeded = true, Data = "not json" }));
            var bad = await NamedPipeClient.SendRequestAndBuildResultFromResponse<Item>(overrideMethod: "GetItem", timeoutMilliseconds: 5000);
            await server;
            Assert.False(bad.Succeeded);
            Assert.Equal("Invalid response data", bad.ErrorMessage);
            Assert.Equal(-99, bad.ErrorCode);
        }

        [Fact]
        public async Task NoServerGivesTransportFailure()
        {
            // Nothing listens on GKPipe here, because tests never run in parallel.
            var result = await NamedPipeClient.Ping();

            Assert.False(result.Succeeded);
            Assert.Equal(-99, result.ErrorCode);
        }

        [Fact]
        public async Task ServerThatStallsOrHangsUpGivesTransportFailure()
        {
            var release = new TaskCompletionSource<PipeResponse>();
            var server = PipeServer.ReplyOnceAsync(req => release.Task);
            // The reply is held until after the client's 1500 ms timeout.
            var stalled = await NamedPipeClient.SendRequestAndBuildResultFromResponse<Item>(overrideMethod: "GetItem", timeoutMilliseconds: 1500);
            // A null reply lets the server close without writing, so its task ends before the next
            // listener starts.
            release.SetResult(null);
            await server;
            Assert.Equal(HttpStatusCode.RequestTimeout, stalled.StatusCode);
            Assert.Equal(-99, stalled.ErrorCode);

            // The server closes without answering, so the client reads a cut-off stream.
            server = PipeServer.ReplyOnceAsync(req => Task.FromResult<PipeResponse>(null));
            var dropped = await NamedPipeClient.SendRequestAndBuildResultFromResponse<Item>(overrideMethod: "GetItem", timeoutMilliseconds: 5000);
            await server;
            Assert.StartsWith("IO error", dropped.ErrorMessage);
            Assert.Equal(-99, dropped.ErrorCode);
        }
    }
}
