using GateKeeper.CredentialProviderUI.Windows.Helpers;

namespace GateKeeper.CredentialProviderUI.Windows.Interfaces
{
    /// <summary>
    /// What the pages ask of the window: a toast, or another page.
    /// </summary>
    public interface IUiActions
    {
        /// <summary>
        /// Shows a message over the current page without leaving it.
        /// </summary>
        void ShowToastMessage(ToastMessage toastMessage);
        /// <summary>
        /// Pages pass a toast here to say why they went home, such as a timeout or an error.
        /// </summary>
        void ShowHomePage(ToastMessage toast = null);
        void ShowSuccessPage();
        void ShowServiceNotRunningPage();
        void ShowGateKeeperLoginPage();
        void ShowMultipleCredentialsPage();
        void ShowEmailPage();
        void ShowOTPPage();
        void ShowSmartcardScanPage();
        void ShowSmartcardPinPage();
        void ShowVerifyPasswordPage();
        void ShowLoginOptionsPage();
        void ShowChangeADPasswordPage();
        void ShowUpdateGateKeeperPasswordPage();
        void ShowWindowsLoginPage();
        void ShowAdminAccessLoginPage();
        void ShowRecoveryCodePage();
        void ShowRegistrationPage();
        void ShowAccessLockedPage();
        void ShowUpdatePinPage();
        void ShowSecureKeyExchangePage();
        void ShowRegisterTokenPage();
        void ShowRegisterPhoneAppPage();
        void ShowResetPinPage();
    }
}
