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
        NotInUse
    }
}
