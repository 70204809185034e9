using GateKeeper.Common;
using GateKeeper.Common.NamedPipes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace GateKeeper.Core.NPServer
{
    /// <summary>
    /// Routes events by topic to registered client pipes. A client's pipe and lock are added
    /// together on register and dropped together on remove.
    /// </summary>
    public static class NamedPipeEventBus
    {
        /// <summary>
        /// Each HashSet is not thread safe, so every read or write of one is done under a lock on
        /// that set.
        /// </summary>
        private static readonly ConcurrentDictionary<string, HashSet<Guid>> _topicSubscribers
            = new ConcurrentDictionary<string, HashSet<Guid>>();
        private static readonly ConcurrentDictionary<Guid, NamedPipeServerStream> _clientPipes
            = new ConcurrentDictionary<Guid, NamedPipeServerStream>();

        // Per-client write locks to ensure atomicity of multi-part writes (header + payload)
        private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> _clientLocks
            = new ConcurrentDictionary<Guid, SemaphoreSlim>();

        // If a client cannot complete a write in this time, it is considered a zombie/congested.
        private const int WriteTimeoutMs = 2000;

        public static void RegisterClient(Guid clientId, NamedPipeServerStream pipe)
        {
            // Registering the same id again replaces the lock without disposing the old one; a
            // write still holding the old lock is no longer serialized against new writes.
            _clientPipes[clientId] = pipe;
            _clientLocks[clientId] = new SemaphoreSlim(1, 1);
        }

        public static void RemoveClient(Guid clientId)
        {
            // Clean up and dispose lock
            _clientPipes.TryRemove(clientId, out _);
            // A write that is waiting on the disposed semaphore gets ObjectDisposedException, and
            // SafeWriteAsync turns that into a failure.
            if (_clientLocks.TryRemove(clientId, out var slim))
            {
                slim?.Dispose();
            }

            foreach (var topicKv in _topicSubscribers)
            {
                // Topic entries are kept even when they become empty; PublishAsync handles a count
                // of zero.
                lock (topicKv.Value) topicKv.Value.Remove(clientId);
            }

            LogHelper.Debug($"[EVENTBUS] Removed client {clientId}");
        }

        public static bool TryGetPipe(Guid clientId, out NamedPipeServerStream pipe)
            => _clientPipes.TryGetValue(clientId, out pipe);

        public static void Subscribe(Guid clientId, string[] topics)
        {
            // Throws on a null array; null topic strings make GetOrAdd throw part way through the
            // list.
            foreach (var t in topics)
            {
                var subscribers = _topicSubscribers.GetOrAdd(t, _ => new HashSet<Guid>());

                lock (subscribers)
                {
                    // returns false if Guid is already present, which is fine.
                    subscribers.Add(clientId);
                }
            }

            LogHelper.Info($"[EVENTBUS] Client {clientId} subscribed to [{string.Join(", ", topics)}]");
        }
        public static void Unsubscribe(Guid clientId, string[] topics)
        {
            foreach (var t in topics)
            {
                if (_topicSubscribers.TryGetValue(t, out var subscribers))
                {
                    lock (subscribers)
                    {
                        subscribers.Remove(clientId);
                    }
                }
            }
            LogHelper.Info($"[EVENTBUS] Client {clientId} unsubscribed from [{string.Join(", ", topics)}]");
        }
        public static List<string> GetSubscribedTopics(Guid clientId)
        {
            var result = new List<string>();
            foreach (var kv in _topicSubscribers)
            {
                lock (kv.Value)
                {
                    if (kv.Value.Contains(clientId))
                    {
                        result.Add(kv.Key);
                    }
                }
            }
            return result;
        }
        public static async Task<bool> SendHandshakeAsync(Guid clientId, NamedPipeServerStream pipe)
        {
            var handshake = new PipeResponse(Guid.Empty)
            {
                Type = PipeResponseType.Handshake,
                Succeeded = true,
                Data = clientId.ToString()
            };
            return await SafeWriteAsync(clientId, pipe, handshake);
        }

        public static async Task PublishAsync(string topic, object payload)
        {
            // This count is read without the lock only as a quick exit; it is checked again under
            // the lock below.
            if (!_topicSubscribers.TryGetValue(topic, out var subscribers) || subscribers.Count == 0)
                return;

            List<Guid> clientSnapshot;
            // Brief lock to grab a copy of the IDs. Prevents 'Collection was modified' exception.
            lock (subscribers)
            {
                if (subscribers.Count == 0) return;
                clientSnapshot = subscribers.ToList();
            }

            // The payload is serialized once and the same response object goes to every
            // subscriber.
            var resp = new PipeResponse(Guid.Empty)
            {
                Type = PipeResponseType.Event,
                Topic = topic,
                Succeeded = true,
                Data = JsonHelper.Serialize(payload)
            };

            var tasks = new List<Task>();
            foreach (var clientId in clientSnapshot)
            {
                // Double check pipe existence
                if (!_clientPipes.TryGetValue(clientId, out var pipe))
                {
                    // A subscriber with no pipe is dropped from all topics so it is not tried
                    // again.
                    RemoveClient(clientId);
                    continue;
                }
                // Writes run at the same time for each client, and one slow client only blocks its
                // own lock.
                tasks.Add(HandleWriteAsync(clientId, pipe, resp));
            }

            // Observe task to prevent 'Unobserved Task Exception' crash
            _ = Task.WhenAll(tasks).ContinueWith(t =>
            {
                if (t.Exception != null)
                    LogHelper.Debug("Event publish aggregate exception.");
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Any failed or timed-out write removes the client completely, so one slow write ends its
        /// subscriptions.
        /// </summary>
        private static async Task HandleWriteAsync(Guid clientId, NamedPipeServerStream pipe, PipeResponse resp)
        {
            try
            {
                // Use the safe writer
                if (!await SafeWriteAsync(clientId, pipe, resp))
                {
                    // Write failed or timed out -> Client is sick/slow.
                    RemoveClient(clientId);
                    return;
                }
                NamedPipeMetrics.RecordEventMessage();
            }
            catch
            {
                // If SafeWrite throws (rare), remove client.
                RemoveClient(clientId);
            }
        }

        /// <summary>
        /// Handles writing to a pipe with a strict timeout and mutual exclusion.
        /// Prevents one slow client from stalling the Event Bus for others.
        /// </summary>
        private static async Task<bool> SafeWriteAsync(Guid clientId, NamedPipeServerStream pipe, PipeResponse resp)
        {
            // A client with no lock, never registered or already removed, is treated as a failed
            // write.
            if (!_clientLocks.TryGetValue(clientId, out var slim))
                return false;

            // 1. Acquire Lock (Mutual Exclusion)
            // Serializes writes. If this client is slow, lock stays held.
            try
            {
                // The full timeout applies twice: up to 2000 ms to get the lock and then 2000 ms
                // for the write, so about 4 s at worst.
                if (!await slim.WaitAsync(WriteTimeoutMs)) // Wait for lock with timeout
                    return false;
            }
            catch (ObjectDisposedException)
            {
                return false; // Disposed semaphore means client is gone
            }

            try
            {
                if (!pipe.IsConnected)
                    return false;

                // 2. Enforce Write Timeout (Backpressure Control)
                // If the OS buffer blocks, this task will be cancelled/timedout.
                using (var cts = new CancellationTokenSource(WriteTimeoutMs))
                {
                    await NamedPipeHelpers.WriteMessageAsync(pipe, resp, cts.Token);
                }
                return true;
            }
            catch (OperationCanceledException)
            {
                return false; // Timed out -> Zombie/Slow Client
            }
            catch (Exception)
            {
                return false; // IO Error
            }
            finally
            {
                try
                {
                    // Release can fail if RemoveClient disposed the semaphore during the write;
                    // that is ignored.
                    slim.Release();
                }
                catch (ObjectDisposedException) { }
            }
        }
    }
}
