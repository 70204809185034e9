using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using GateKeeper.Common;
using GateKeeper.Common.NamedPipes;
using Xunit;

namespace GateKeeper.Transport.Tests
{
    // NamedPipeEventClient starts its own reconnect loop on first use and keeps it for the whole run.
    public class NamedPipeEventClientTests
    {
        [Fact]
        public async Task SubscribedClientReceivesPushedEvent()
        {
            var received = new TaskCompletionSource<string>();
            // TrySetResult, because the event may fire again after the first result.
            Action<string, string> handler = (topic, data) => received.TrySetResult(topic + "|" + data);
            NamedPipeEventClient.EventReceived += handler;
            try
            {
                var id = Guid.NewGuid();
                using (var events = await PipeServer.AcceptAsync("GKEventPipe"))
                {
                    // The handshake carries the client ID in Data.
                    await events.WriteMessageAsync(new PipeResponse(Guid.Empty) { Type = PipeResponseType.Handshake, Succeeded = true, Data = id.ToString() });
                    Assert.True(await NamedPipeEventClient.WaitUntilConnectedAsync(5000));
                    Assert.Equal(id, NamedPipeEventClient.ClientId);

                    // Subscribing goes over GKPipe, not the event pipe, and the payload names the
                    // client by its handshake ID.
                    var server = PipeServer.ReplyOnceAsync(req => Task.FromResult(new PipeResponse(req.RequestId) { Succeeded = true, Data = JsonHelper.Serialize(Result.Success()) }));
                    var subscribed = await NamedPipeClient.SubscribeAsync(new[] { EventPublisherTopicNames.TokenTouched });
                    var req1 = await server;
                    Assert.True(subscribed.Succeeded, subscribed.ErrorMessage);
                    Assert.Equal("Subscribe", req1.Method);
                    // The topic is sent as the constant's value, "TouchedToken".
                    Assert.Equal("{\"ClientId\":\"" + id + "\",\"Topics\":[\"TouchedToken\"]}", req1.Payload);

                    await events.WriteMessageAsync(new PipeResponse(Guid.Empty) { Type = PipeResponseType.Event, Topic = EventPublisherTopicNames.TokenTouched, Succeeded = true, Data = "\"abc\"" });
                    // The bounded wait makes a missing event fail the test instead of hanging it.
                    Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(5000)));
                    Assert.Equal("TouchedToken|\"abc\"", await received.Task);
                }
            }
            finally
            {
                // The client is static, so the handler must not outlive this test.
                NamedPipeEventClient.EventReceived -= handler;
            }
        }

        [Fact]
        public async Task ConnectionWithoutHandshakeIsDroppedAndRetried()
        {
            var topics = new ConcurrentQueue<string>();
            Action<string, string> handler = (topic, data) => topics.Enqueue(topic);
            NamedPipeEventClient.EventReceived += handler;
            try
            {
                using (var first = await PipeServer.AcceptAsync("GKEventPipe"))
                {
                    await first.WriteMessageAsync(new PipeResponse(Guid.Empty) { Type = PipeResponseType.Event, Topic = "Early", Data = Guid.NewGuid().ToString() });
                    // Not a handshake, though its Data is a GUID: the client hangs up and comes back on a new connection.
                    using (var second = await PipeServer.AcceptAsync("GKEventPipe"))
                    {
                        var id = Guid.NewGuid();
                        // Succeeded is left unset, and the handshake is still accepted.
                        await second.WriteMessageAsync(new PipeResponse(Guid.Empty) { Type = PipeResponseType.Handshake, Data = id.ToString() });
                        Assert.True(await NamedPipeEventClient.WaitUntilConnectedAsync(5000));
                        Assert.Equal(id, NamedPipeEventClient.ClientId);
                    }
                }
                // The event sent before the handshake was never raised.
                Assert.Empty(topics);
            }
            finally
            {
                NamedPipeEventClient.EventReceived -= handler;
            }
        }
    }
}
