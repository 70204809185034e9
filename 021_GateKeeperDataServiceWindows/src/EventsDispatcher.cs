/*
 * Turns topic-tagged JSON messages into typed .NET events. Dispatch looks the topic up in a static
 * table. Each entry pairs a deserializer for one Result<T> payload type with a lambda that raises
 * the matching public event, and the generic Map helper builds these entries so handlers of
 * different types can share one dictionary. An unknown topic, a parse error or an exception from a
 * subscriber is logged and swallowed, so Dispatch itself never throws to its caller.
 */
using GateKeeper.Common;
using GateKeeper.Common.NamedPipes;
using System;
using System.Collections.Generic;

namespace GateKeeper.DataService.Windows {
    public static class EventsDispatcher
    {
        /// <summary>
        /// Each event receives the deserialized Result wrapper for its topic. When an event has no
        /// subscribers, the ?.Invoke in the table makes raising it a no-op.
        /// </summary>
        public static event Action<Result<Settings>> SettingsUpdated;
        public static event Action<Result<ConnectedUser>> CurrentUserUpdated;
        public static event Action<Result<ClientStatus>> ClientStatusUpdated;
        public static event Action<Result<Notification>> NotificationsUpdated;
        public static event Action<Result<List<Credential>>> CredentialsUpdated;
        public static event Action<Result<List<Device>>> DevicesUpdated;
        public static event Action<Result<List<Applications>>> ApplicationsUpdated;
        public static event Action<Result<ConnectedUser>> UserConnected;
        public static event Action<Result<NFCDevice>> CardScanned;
        public static event Action<Result<string>> TokenTouched;
        public static event Action<Result<QuickUnlockObject>> QuickUnlockDeviceAvailable;
        public static event Action<Result<LockUnlockEvents>> SessionLockEventsUpdated;
        public static event Action<Result<LockUnlockEvents>> SessionUnlockEventsUpdated;

        public static void Dispatch(string topic, string json)
        {
            // The lookup is exact and case-sensitive because the table uses an ordinal comparer;
            // for example, "settingsupdated" misses the "SettingsUpdated" entry and only logs a
            // warning.
            if (!_map.TryGetValue(topic, out var mapping))
            {
                GateKeeper.Common.LogHelper.Warn($"[EVENT-DISPATCH] Unknown topic received: {topic}");

                return;
            }

            // Handlers run synchronously inside this try. An exception thrown by a subscriber is
            // therefore caught and logged here like a parse failure, and any later handlers on the
            // same multicast event are skipped.
            try
            {
                var obj = mapping.Deserialize(json);
                mapping.Dispatch(obj);
            }
            catch (Exception ex)
            {
                GateKeeper.Common.LogHelper.Error(ex, $"[EVENT-DISPATCH] Failed to dispatch topic {topic}");
            }
        }

        /// <summary>
        /// A table entry with its types erased: both delegates work on object, so entries for
        /// different payload types fit in one dictionary.
        /// </summary>
        private sealed class EventMapping
        {
            public Func<string, object> Deserialize { get; }
            public Action<object> Dispatch { get; }

            public EventMapping(Func<string, object> deserialize, Action<object> dispatch)
            {
                Deserialize = deserialize;
                Dispatch = dispatch;
            }
        }

        /// <summary>
        /// Wraps a typed deserializer and a typed dispatcher into one EventMapping. The (T) cast
        /// receives exactly the object that the paired deserializer returned, because Dispatch
        /// passes one result straight into the other.
        /// </summary>
        private static EventMapping Map<T>(Func<string, T> deserialize, Action<T> dispatch)
        {
            return new EventMapping(
                json => deserialize(json),            // deserializer
                obj => dispatch((T)obj)               // dispatcher
            );
        }

        /// <summary>
        /// Maps topic names on the wire to entries. Each dispatch lambda reads its event field at
        /// call time, so handlers attached after this table is built are still called. The key
        /// "TouchedToken" raises the TokenTouched event, so senders must use that spelling.
        /// </summary>
        private static readonly Dictionary<string, EventMapping> _map = new Dictionary<string, EventMapping>(StringComparer.Ordinal)
        {
            { "SettingsUpdated",             Map<Result<Settings>>(json => JsonHelper.Deserialize<Result<Settings>>(json),                e => SettingsUpdated?.Invoke(e)) },
            { "CurrentUserUpdated",          Map<Result<ConnectedUser>>(json => JsonHelper.Deserialize<Result<ConnectedUser>>(json),      e => CurrentUserUpdated?.Invoke(e)) },
            { "ClientStatusUpdated",         Map<Result<ClientStatus>>(json => JsonHelper.Deserialize<Result<ClientStatus>>(json),        e => ClientStatusUpdated?.Invoke(e)) },
            { "NotificationsUpdated",        Map<Result<Notification>>(json => JsonHelper.Deserialize<Result<Notification>>(json),        e => NotificationsUpdated?.Invoke(e)) },
            { "CredentialsUpdated",          Map<Result<List<Credential>>>(json => JsonHelper.Deserialize<Result<List<Credential>>>(json),e => CredentialsUpdated?.Invoke(e)) },
            { "DevicesUpdated",              Map<Result<List<Device>>>(json => JsonHelper.Deserialize<Result<List<Device>>>(json),         e => DevicesUpdated?.Invoke(e)) },
            { "ApplicationsUpdated",         Map<Result<List<Applications>>>(json => JsonHelper.Deserialize<Result<List<Applications>>>(json),e => ApplicationsUpdated?.Invoke(e)) },
            { "UserConnected",               Map<Result<ConnectedUser>>(json => JsonHelper.Deserialize<Result<ConnectedUser>>(json),      e => UserConnected?.Invoke(e)) },
            { "CardScanned",                 Map<Result<NFCDevice>>(json => JsonHelper.Deserialize<Result<NFCDevice>>(json),                e => CardScanned?.Invoke(e)) },
            { "TouchedToken",                Map<Result<string>>(json => JsonHelper.Deserialize<Result<string>>(json),                     e => TokenTouched?.Invoke(e)) },
            { "QuickUnlockDeviceAvailable",  Map<Result<QuickUnlockObject>>(json => JsonHelper.Deserialize<Result<QuickUnlockObject>>(json), e => QuickUnlockDeviceAvailable?.Invoke(e)) },
            { "SessionLockEventsUpdated",    Map<Result<LockUnlockEvents>>(json => JsonHelper.Deserialize<Result<LockUnlockEvents>>(json), e => SessionLockEventsUpdated?.Invoke(e)) },
            { "SessionUnlockEventsUpdated",  Map<Result<LockUnlockEvents>>(json => JsonHelper.Deserialize<Result<LockUnlockEvents>>(json),e => SessionUnlockEventsUpdated?.Invoke(e)) },
        };
    }
}
