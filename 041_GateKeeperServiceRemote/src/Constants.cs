/*
 * Holds shared numeric settings (poll, timeout and handshake intervals, the API and token ports, a
 * cap on stored session events) and the numbered EventType codes.
 */
namespace GateKeeper.Service.Remote
{
    static class Constants
    {
        public const int SESSION_POLL_INTERVAL = 100;
        public const int TCP_CLIENT_TIMEOUT = 10000;
        public const int API_PORT = 17233;
        public const int TOKEN_PORT = 17234;
        public const int MAX_USER_SESSION_EVENTS = 128;
        public const int HANDSHAKE_INTERVAL = 60000;
    }

    /// <summary>
    /// Codes are grouped by tens: 10s users, 20s devices, 30s credentials, 40s and 50s sessions and
    /// logins, 60s service and BLE, 70s updates, 80s attendance. A new member left unnumbered takes
    /// the previous value plus one. For example, one placed after SessionLock = 42 would be 43 and
    /// clash with SessionUnlock.
    /// </summary>
    public enum EventType
    {
        UserRegistered = 10,
        UserConnected = 11,
        UserDisconnected = 12,
        DeviceRegistered = 20,
        DeviceDeleted = 21,
        DevicePinReset = 22,
        CredentialRegistered = 30,
        CredentialUpdated = 31,
        CredentialDeleted = 32,
        SessionLogon = 40,
        SessionLogoff = 41,
        SessionLock = 42,
        SessionUnlock = 43,
        RemoteConnect = 44,
        RemoteDisconnect = 45,
        ConsoleConnect = 46,
        ConsoleDisconnect = 47,
        WebCredentialUsed = 50,
        LoginFailed = 51,
        GateKeeperLock = 52,
        GatekeeperUnlock = 53,
        AdminLogin = 54,
        NonGateKeeperUnlock = 55,
        ServiceStarted = 60,
        ServiceStopped = 61,
        BLEInterupted = 62,
        BLEResumed = 63,
        UpdateStarted = 70,
        UpdateFailed = 71,
        UpdateSucceeded = 72,
        ClockIn = 80,
        ClockOut = 81,
        LunchIn = 82,
        LunchOut = 83,
        MeetingIn = 84,
        MeetingOut = 85,
        ConferenceIn = 86,
        ConferenceOut = 87,
    }
}
