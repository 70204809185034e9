namespace GateKeeper.CredentialProviderCommon.Windows.Enums{
    /// <summary>
    /// Values are ordinal from zero; keep order stable and add new results before Unknown only if
    /// nothing stores the numbers.
    /// </summary>
    public enum LoginResult{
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
        Unknown,
        // Results that no NTSTATUS table names: the CredUI host's answer and a logon the UI has not finished.
        CredUi,
        Incomplete,

        // The names each provider and the newer UI give the same results (015, 016, 018, 019, 020).
        SUCCESS = Success,
        Logon = Success,
        LogonUi = Success,
        Authentication_Password_Succeeded = Success,
        NOTIMPLEMENTED = CredUi,
        // The stored GateKeeper password is wrong: the page offers to update it.
        PasswordChangeRequired = InvalidCredential,
        PASSWORD_EXPIRED = InvalidCredential,
        UpdatePassword = NoSuchUser,
        FORGOT_GATEKEEPER_PASSWORD = NoSuchUser,
        // The Windows password must be changed: the page changes it.
        NeedsReset = PasswordExpired,
        PASSWORD_MUST_CHANGE = PasswordExpired,
        PassNoChange = PasswordUpdateWrongPassword,
        ACCESS_DENIED_BUT_PASSWORD_CHANGEABLE = PasswordUpdateWrongPassword,
        PassUnacceptable = PasswordUpdateIllFormed,
        NEED_SIGNIN_ASSISTANCE = PasswordUpdateIllFormed,
        PassTooShort = PasswordUpdateRestriction,
        CHANGE_PASSWORD_TO_UNLOCK = PasswordUpdateRestriction,
    }

}
