namespace GateKeeper.CredentialProviderCommon.Windows
{
    /// <summary>
    /// How remote desktop logons are treated by the second factor.
    /// </summary>
    public enum RdpHandlingMode
    {
        None,
        Passthrough,
        EnforceOtp,
    }
}
