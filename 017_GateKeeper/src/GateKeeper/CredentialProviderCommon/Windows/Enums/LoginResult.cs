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
    }

}
