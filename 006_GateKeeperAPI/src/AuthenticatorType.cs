/*
 * Names authenticator kinds with distinct single-bit values, so several can be OR-ed into one
 * mask.
 */
namespace GateKeeper.API
{
    public enum AuthenticatorType
    {
        GateKeeper = 0x01,
        Fingerprint = 0x02,
        OTP = 0x04,
        SmartCard = 0x08,
    }
}
