namespace GateKeeper.Common
{
    /// <summary>
    /// The authenticator a computer asks for: the device's own, a FIDO key or a TOTP code.
    /// </summary>
    public enum AuthenticatorMethod
    {
        DeviceDefault,
        Fido,
        TOTP
    }
}
