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

        // The names the logon provider (019) and its UI (020) use: no remote credentials taken,
        // remote credentials passed on as they came, remote credentials taken for a second factor.
        Unspecified = None,
        Blocked = None,
        CredSSP = Passthrough,
        DoNotAffect = Passthrough,
        Intercepted = EnforceOtp,
    }
}
