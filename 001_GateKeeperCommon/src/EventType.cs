namespace GateKeeper.Common
{
    /// <summary>
    /// Numbers are explicit and grouped by tens per category, such as sessions at 40 and attendance
    /// at 80. Add members with unused numbers rather than renumbering existing ones.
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
		GateKeeperUnlock = 53,
		AdminLogin = 54,
		NonGateKeeperUnlock = 55,
		NonGateKeeperLock = 56,
		OTPUnlock = 57,
		AppCredentialUsed = 58,
		RecoveryCodeUsed = 59,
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
		/// <summary>
		/// Smart-card events start at 91, leaving 88 to 90 unused.
		/// </summary>
		SmartCardUnlock = 91,
		SmartCardLock = 92,
		LaunchedAddOnApp = 101,
		LaunchedOktaPlugin = 102,
		LaunchedRDPLauncher = 103,
		ComputerAccessLocked = 104,
		ComputerAccessUnlocked = 105,
	}
}
