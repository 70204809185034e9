/*
 * Enumerates logon outcomes with implicit values from zero. Success is 0 and Unknown, the last of
 * 22 members, is 21, so stored or compared numbers shift if members are inserted.
 */
namespace GateKeeper.CredentialProvider.Windows
{
    public enum LoginResult
    {
        Success,
        InvalidCredential,
        InvalidLogonHours,
        InvalidWorkstation,
        AccountDisabled,
        PasswordExpired,
        PasswordUpdateWrongPassword,
        PasswordUpdateIllFormed,
        PasswordUpdateRestriction,
        NoLogonServers,
        NoSuchUser,
        InvalidServerState,
        TimeDifferenceAtDC,
        LogonTypeNotGranted,
        AccountLockedOut,
        UnableToAccessExtendedAttributes,
        TrustedDomainFailure,
        NetlogonNotStarted,
        AccountExpired,
        UnfinishedContextDeleted,
        AccessDenied,
        Unknown
    }
}
