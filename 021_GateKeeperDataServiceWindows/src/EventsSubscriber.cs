/*
 * Keeps one set of event topics for the whole process, keeps it in sync with the named-pipe
 * server, and forwards incoming events to EventsDispatcher. The static constructor runs on first
 * use of the class: it seeds the set with the heartbeat topic, hooks the pipe client's receive and
 * reconnect events, and starts a background loop. Subscribing, reconnecting and the timer each
 * send the whole set rather than a change list.
 */
using GateKeeper.Common;
using GateKeeper.Transport;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace GateKeeper.DataService.Windows {
    public static class EventsSubscriber
    {
        private static readonly string HeartbeatTopic = "Heartbeat";
        /// <summary>
        /// Holds the topics to subscribe to. The heartbeat topic is added at startup and on every
        /// subscribe, and UnsubscribeAsync never removes it.
        /// </summary>
        private static readonly HashSet<string> _topics =
            new HashSet<string>(StringComparer.Ordinal);

        static EventsSubscriber()
        {
            _topics.Add(HeartbeatTopic);

            // auto-wire for this process's lifetime
            NamedPipeEventClient.EventReceived += OnEventReceived;
            NamedPipeEventClient.Reconnected += OnReconnected;

            // fire-and-forget periodic loop
            Task.Run(PeriodicResubscribeLoop);
        }

        /// <summary>
        /// Null or empty names are skipped. If the pipe is not connected within the 5000 wait, the
        /// topics still stay in the set and go out later with a reconnect or periodic resubscribe.
        /// </summary>
        public static async Task<Result> SubscribeAsync(params string[] topics)
        {
            if (topics != null)
            {
                foreach (var t in topics)
                    if (!string.IsNullOrEmpty(t))
                        _topics.Add(t);
            }
            _topics.Add(HeartbeatTopic);

            bool connected = await NamedPipeEventClient.WaitUntilConnectedAsync(5000);
            if (!connected)
                return Result.Fail("Event pipe not connected", HttpStatusCode.BadRequest);

            return await NamedPipeClient.SubscribeAsync(_topics.ToArray());
        }

        public static async Task<Result> UnsubscribeAsync(params string[] topics)
        {
            if (topics == null || topics.Length == 0)
                return Result.Success();

            // Topics are removed locally before the connection check, so even a failed call keeps
            // them out of later full-set resubscribes.
            foreach (var t in topics)
            {
                if (!string.IsNullOrEmpty(t) && !string.Equals(t, HeartbeatTopic, StringComparison.Ordinal))
                    _topics.Remove(t);
            }

            bool connected = await NamedPipeEventClient.WaitUntilConnectedAsync(5000);
            if (!connected)
                return Result.Fail("Event pipe not connected", HttpStatusCode.BadRequest);

            // Only the requested topics, without the heartbeat, are sent. For example, once
            // connected, Unsubscribe("Heartbeat") removes nothing and returns success without a
            // pipe call.
            var toSend = topics.Where(t => !string.Equals(t, HeartbeatTopic, StringComparison.Ordinal)).ToArray();
            if (toSend.Length == 0) return Result.Success();

            return await NamedPipeClient.UnsubscribeAsync(toSend);
        }

        public static async Task<Result<string[]>> GetSubscribedTopicsAsync()
        {
            bool connected = await NamedPipeEventClient.WaitUntilConnectedAsync(5000);
            if (!connected)
                return Result<string[]>.Fail("Event pipe not connected", HttpStatusCode.InternalServerError, -99);

            return await NamedPipeClient.GetSubscribedTopicsAsync();
        }

        #region Private

        /// <summary>
        /// Declared async void because it is an event handler; every await sits inside the try, so
        /// failures are logged here.
        /// </summary>
        private static async void OnReconnected()
        {
            if (_topics.Count == 0) return;

            try
            {
                var ok = await NamedPipeEventClient.WaitUntilConnectedAsync(5000);
                if (!ok) return;

                await NamedPipeClient.SubscribeAsync(_topics.ToArray());
            }
            catch (Exception ex)
            {
                GateKeeper.Common.LogHelper.Warn($"[EVENTS] Resubscribe failed: {ex.Message}");
            }
        }

        private static async Task PeriodicResubscribeLoop()
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromMinutes(1));
                try
                {
                    // Runs once a minute for the life of the process and re-sends the full set,
                    // but only when the event client has a non-empty ClientId. Failures are logged
                    // at debug level and do not stop the loop.
                    if (_topics.Count > 0 && NamedPipeEventClient.ClientId != Guid.Empty)
                    {
                        await NamedPipeClient.SubscribeAsync(_topics.ToArray());
                    }
                }
                catch (Exception ex)
                {
                    GateKeeper.Common.LogHelper.Debug($"[EVENTS] Periodic resubscribe failed: {ex.Message}");
                }
            }
        }

        private static void OnEventReceived(string topic, string json)
        {
            // Heartbeat messages stop here. EventsDispatcher has no entry for them and would
            // otherwise log an unknown-topic warning.
            if (string.Equals(topic, HeartbeatTopic, StringComparison.Ordinal))
                return;

            EventsDispatcher.Dispatch(topic, json);
        }

        #endregion
    }

}
