namespace GateKeeper.CredentialProviderCommon.Windows.Enums{
    /// <summary>
    /// Members have implicit values from zero in declaration order, so any stored or exchanged
    /// value breaks if members are reordered or inserted; add new pages at the end.
    /// </summary>
    public enum LoginPages{
        GATEKEEPER_LOGIN_PAGE,
        ADMIN_ACCESS_PAGE,
        WINDOWS_LOGIN_PAGE,
        WINDOWS_PASSWORD_PAGE,
        CHANGE_AD_PASSWORD_PAGE,
        UPDATE_GATEKEEPER_PASSWORD_PAGE,
        CHANGE_PIN_PAGE,
        OTP_EMAIL_PAGE,
        OTP_LOGIN_PAGE,
        RECOVERY_CODE_PAGE,
        SELECT_CRED_PAGE,
        SELECT_USER_PAGE,
        LOGIN_OPTIONS_PAGE,
        UNKNOWN_PAGE,
        DEFAULT_PAGE,
        VERIFY_PASSWORD_PAGE,
        SMARTCARD_SCAN_PAGE,
        SMARTCARD_PIN_PAGE,
        SERVICE_NOT_RUNNING_PAGE,
        ATTEMPTING_TO_LOGIN_PAGE,
        USER_NOT_CONNECTED_PAGE,
        COMPUTER_ACCESS_LOCKED_PAGE,
        ERROR_PAGE,
        CHANGE_AD_PASSWORD_WITHOUT_GK_PAGE,
        SUCCESS_PAGE,
        REGISTRATION_PAGE,
        SECURE_KEY_EXCHANGE_PAGE,
        REGISTER_TOKEN_PAGE,
        REGISTER_PHONE_APP_PAGE,
        RESET_PIN_PAGE
    }


}
