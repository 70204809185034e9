namespace GateKeeper.Common
{
    /// <summary>
    /// Why the service allowed or refused a sign-in. Sent to the logon-screen clients as a number,
    /// so members are appended.
    /// </summary>
    public enum LoginResponseCode
    {
        Success = 0,
        Error,
        TryAgain,
        UnknownUser,
        UnknownDevice,
        NoConnectedUser,
        ConnectedUserMustMatchPin,
        NoCredentialsMatched,
        NoDeviceWithMatchingPIN,
        NoNearbyDeviceWithMatchingPIN,
        NoNearbyDevices,
        NoTouchTime,
        InsufficientUnlockProbability,
        InvalidPIN,
        InvalidOTP,
        CouldNotReadPIN,
        CouldNotReadOTP,
        PINRequired,
        RequirePin,
        PasswordLoginRequired,
        ExceededMaxUnlockAttempts,
        LockComputerDisabled,
        BluetoothNotReady,
        BLENotScanningAndWiFiNotConnected,
        NotInUse,
        NeedsMfa,
        MfaTimeout,
        MfaCancelled,
        // The client's names (011) for the answers it explains to the user.
        NoDevicesInRange = BLENotScanningAndWiFiNotConnected,
        Denied = InvalidPIN,
        DeviceNotInProximity = InsufficientUnlockProbability,
        DeviceNotSeen = UnknownDevice,
        NoCredentials = UnknownUser,
        OptDenied = InvalidOTP
    }
}
