/*
 * Compile-time constant strings that name event topics. Most are built with nameof, so each value
 * equals its own constant name, and renaming a constant changes the string it holds.
 */
namespace GateKeeper.Common.NamedPipes
{
    public static class EventPublisherTopicNames
    {
        /// <summary>
        /// As const fields, these strings are copied into referencing assemblies at compile time,
        /// so those assemblies must be rebuilt when a value changes.
        /// </summary>
        public const string UserConnected = nameof(UserConnected);
        public const string UserDisconnected = nameof(UserDisconnected);
        public const string CardScanned = nameof(CardScanned);
        /// <summary>
        /// This value is a literal whose word order differs from the constant name, so the topic
        /// text is "TouchedToken".
        /// </summary>
        public const string TokenTouched = "TouchedToken";
        public const string ServiceStarted = nameof(ServiceStarted);
        public const string ServiceStopped = nameof(ServiceStopped);
        public const string ServiceStopping = nameof(ServiceStopping);
        public const string QuickUnlockDeviceAvailable = nameof(QuickUnlockDeviceAvailable);
        public const string SessionLockEventsUpdated = nameof(SessionLockEventsUpdated);
        public const string SessionUnlockEventsUpdated = nameof(SessionUnlockEventsUpdated);

        public const string Heartbeat = nameof(Heartbeat);

        public const string SettingsUpdated = nameof(SettingsUpdated);
        public const string CredentialsUpdated = nameof(CredentialsUpdated);
        public const string DevicesUpdated = nameof(DevicesUpdated);
        public const string CurrentUserUpdated = nameof(CurrentUserUpdated);
        public const string ClientStatusUpdated = nameof(ClientStatusUpdated);
        public const string NotificationsUpdated = nameof(NotificationsUpdated);
        public const string ApplicationsUpdated = nameof(ApplicationsUpdated);

        public const string ServiceRunning = nameof(ServiceRunning);
    }
}
