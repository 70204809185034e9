using System;

namespace GateKeeper.Common
{
    /// <summary>
    /// The authenticators a computer accepts, as flags. Token is the GateKeeper token.
    /// </summary>
    [Flags]
    public enum AuthenticatorType
    {
        GateKeeper = 0x01,
        Fingerprint = 0x02,
        OTP = 0x04,
        SmartCard = 0x08,
        Token = GateKeeper,
        Bluetooth = GateKeeper,
        BluetoothLowEnergy = GateKeeper,
        OTPCode = OTP,
        // The names the logon-screen clients (015, 016, 018, 020) give the login options.
        Claims = GateKeeper,
        TrustedDevice = GateKeeper,
        User = GateKeeper,
        Smartcard = SmartCard,
        TracerSmartcard = SmartCard,
        Email = OTP,
        OneTimePasscode = OTP,
        Otp = OTP
    }
}
