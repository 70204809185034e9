/*
 * Credential kinds numbered from 1, so the default value 0 matches no member.
 */
namespace GateKeeper.AppDock.Windows.Models
{
    public enum CredentialType
    {
        Web = 1,
        Otp = 2,
        Physical = 3,
        WindowsLocal = 4,
        MacLocal = 5,
        Domain = 6,
        Application = 7,
        AzureAD = 8
    }
}
