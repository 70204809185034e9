/*
 * Turns typed application events into named topics and hands them to NamedPipeEventBus, which
 * sends them to the subscribed pipe clients. Broadcast methods return the bus task as is, so
 * callers see any fault it raises. JIT methods await the publish with a 50 ms limit and log any
 * timeout or error instead of passing it on. The class keeps no state of its own, and all
 * subscription data lives in the static bus.
 */
using GateKeeper.Common;
using System.Collections.Generic;
using System;
using System.Threading.Tasks;

namespace GateKeeper.Core.NPServer
{
    public sealed class EventPublisher
    {
        // BROADCAST
        public Task HeartbeatAsync(Result payload)
            => PublishBroadcastAsync("Heartbeat", payload);

        public Task SettingsUpdatedAsync(Result<Settings> payload)
            => PublishBroadcastAsync("SettingsUpdated", payload);

        public Task CurrentUserUpdatedAsync(Result<ConnectedUser> payload)
            => PublishBroadcastAsync("CurrentUserUpdated", payload);

        public Task CredentialsUpdatedAsync(Result<List<Credential>> payload)
            => PublishBroadcastAsync("CredentialsUpdated", payload);

        public Task DevicesUpdatedAsync(Result<List<Device>> payload)
            => PublishBroadcastAsync("DevicesUpdated", payload);

        public Task ApplicationsUpdatedAsync(Result<List<Applications>> payload)
            => PublishBroadcastAsync("ApplicationsUpdated", payload);

        public Task NotificationsUpdatedAsync(Result<Notification> payload)
            => PublishBroadcastAsync("NotificationsUpdated", payload);

        public Task ClientStatusUpdatedAsync(Result<ClientStatus> payload)
            => PublishBroadcastAsync("ClientStatusUpdated", payload);

        public Task SessionLockEventsUpdatedAsync(Result<LockUnlockEvents> payload)
            => PublishBroadcastAsync("SessionLockEventsUpdated", payload);

        /// <summary>
        /// Lock and unlock events use the same payload type, so only the topic string tells
        /// subscribers which one they received.
        /// </summary>
        public Task SessionUnlockEventsUpdatedAsync(Result<LockUnlockEvents> payload)
            => PublishBroadcastAsync("SessionUnlockEventsUpdated", payload);

        // JIT - Best Effort + Timeout 50 ms
        public Task UserConnectedAsync(Result<ConnectedUser> payload)
            => PublishJitAsync("UserConnected", payload);

        public Task CardScannedAsync(Result<NFCDevice> payload)
            => PublishJitAsync("CardScanned", payload);

        /// <summary>
        /// This topic is "TouchedToken", not the method name, so subscribers must use that exact
        /// string.
        /// </summary>
        public Task TokenTouchedAsync(Result<string> payload)
            => PublishJitAsync("TouchedToken", payload);

        public Task QuickUnlockDeviceAvailableAsync(Result<QuickUnlockObject> payload)
            => PublishJitAsync("QuickUnlockDeviceAvailable", payload);

        // Helpers
        private Task PublishBroadcastAsync(string topic, object payload)
        {
            // NamedPipeEventBus handles the timeouts/cancellations internally now.
            return NamedPipeEventBus.PublishAsync(topic, payload);
        }

        /// <summary>
        /// Because this method catches and logs every exception, its task never faults and JIT
        /// callers can await it without a try block.
        /// </summary>
        private async Task PublishJitAsync(string topic, object payload)
        {
            // PublishAsync returns once the per-client writes have started, without awaiting them,
            // so the 50 ms limit covers serialisation and dispatch, not delivery to each client.
            try
            {
                // 50ms timeout is for dispatching, not for client execution.
                // If the bus is congested, we just drop this notification.
                await NamedPipeEventBus.PublishAsync(topic, payload)
                    .WithTimeout(TimeSpan.FromMilliseconds(50));
            }
            catch (TimeoutException)
            {
                LogHelper.Warn($"JIT publish timeout for topic {topic}");
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex, $"JIT publish failure for topic {topic}");
            }
        }
    }
}
