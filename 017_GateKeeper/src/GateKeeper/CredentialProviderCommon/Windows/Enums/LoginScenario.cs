/*
 * Mirrors the ordinals of _CREDENTIAL_PROVIDER_USAGE_SCENARIO, so adding or reordering the first
 * six members breaks that match.
 */
namespace GateKeeper.CredentialProviderCommon.Windows.Enums
{
    public enum LoginScenario{
        Invalid = 0,
        Logon,
        UnlockWorkstation,
        ChangePassword,
        CredUI,
        PLAP,

        // The names the logon provider (019) and its UI (020) use.
        None = Invalid,
        Unlock = UnlockWorkstation,
        UnlockWorksation = UnlockWorkstation,
        PasswordChange = ChangePassword,
        Plap = PLAP,
        /// <summary>
        /// These three all equal CredUI, so they cannot be told apart once stored.
        /// </summary>
        CPResetPin = CredUI,
        Recovery = CredUI,
        ChangeCredentials = CredUI
    }
}
