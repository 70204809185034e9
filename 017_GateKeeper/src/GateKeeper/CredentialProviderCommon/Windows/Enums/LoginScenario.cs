namespace GateKeeper.CredentialProviderCommon.Windows.Enums
{
    /// <summary>
    /// Mirrors _CREDENTIAL_PROVIDER_USAGE_SCENARIO value for value, so a cast between them relies
    /// on identical order.
    /// </summary>
    public enum LoginScenario{
        Invalid = 0,
        Logon,
        UnlockWorkstation,
        ChangePassword,
        CredUI,
        PLAP
    }
}
