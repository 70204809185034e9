/*
 * Hosts page navigation for the credential UI. Each Show method maps to a LoginPages value and
 * calls ChangePage, which tears down the outgoing page view model, records the new page and
 * initializes the incoming one. The derived class supplies every page view model and
 * CurrentPageViewModel. ChangePage reads CurrentPageViewModel once before and once after
 * CurrentPage changes, and expects it to follow CurrentPage. HomePage is settable and is the
 * target of both ShowHomePage and the error fallback. Toasts are not drawn here: ShowToastMessage
 * filters them and passes them on through ToastRequested to whatever subscribed.
 */
using System;
using System.Threading.Tasks;
using GateKeeper.CredentialProviderUI.Windows.Handlers;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.Interfaces;
using GateKeeper.CredentialProviderCommon.Windows.Models;

namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    public abstract class NavigationViewModelBase: ViewModelBase, IUiActions
    {
        private LoginPages _currentPage;
        private LoginPages _homePage;
        /// <summary>
        /// Guard flag owned by ChangePage's catch block. It is true only while the forced
        /// navigation to HomePage runs, and the finally resets it so a later, separate failure can
        /// fall back again.
        /// </summary>
        private bool _isFallingBackHome;

        public abstract GateKeeperLoginPageViewModel GateKeeperLoginPageViewModel { get; }
        public abstract ServiceNotRunningPageViewModel ServiceNotRunningPageViewModel { get; }
        public abstract MultipleCredentialsPageViewModel MultipleCredentialsPageViewModel { get; }
        public abstract SuccessPageViewModel SuccessPageViewModel { get; }
        public abstract EmailPageViewModel EmailPageViewModel { get; }
        public abstract OTPPageViewModel OTPPageViewModel { get; }
        public abstract SmartcardScanPageViewModel SmartcardScanPageViewModel { get; }
        public abstract LoginOptionsPageViewModel LoginOptionsPageViewModel { get; }
        public abstract SmartcardPinPageViewModel SmartcardPinPageViewModel { get; }
        public abstract VerifyPasswordPageViewModel VerifyPasswordPageViewModel { get; }
        public abstract ChangeADPasswordPageViewModel ChangeADPasswordPageViewModel { get; }
        public abstract UpdateGateKeeperPasswordPageViewModel UpdateGateKeeperPasswordPageViewModel { get; }
        public abstract WindowsLoginPageViewModel WindowsLoginPageViewModel { get; }      
        public abstract AdminAccessPageViewModel AdminAccessPageViewModel { get; }

        public abstract RecoveryCodePageViewModel RecoveryCodePageViewModel { get; }
        public abstract RegistrationPageViewModel RegistrationPageViewModel { get; }
        public abstract AccessLockedPageViewModel AccessLockedPageViewModel { get; }
        public abstract UpdatePinPageViewModel UpdatePinPageViewModel {  get; }
        public abstract SecureKeyExchangeViewModel SecureKeyExchangeViewModel { get; }
        public abstract RegisterTokenPageViewModel RegisterTokenPageViewModel { get; }
        public abstract RegisterPhoneAppPageViewModel RegisterPhoneAppPageViewModel { get; }
        public abstract ResetPinPageViewModel ResetPinPageViewModel { get; }
        public string WindowTitle => "GateKeeper Credential Provider";
        /// <summary>
        /// Resolved by the derived class. ChangePage casts it with "as ViewModelBase", so a page
        /// object of any other type gets no OnNavigatedFrom or Initialize call.
        /// </summary>
        public abstract object CurrentPageViewModel { get; }

        public LoginPages CurrentPage
        {
            get => _currentPage;
            // Private, so only ChangePage moves between pages. The equality check means assigning
            // the page already held raises no change notification.
            private set
            {
                if (_currentPage != value)
                {
                    _currentPage = value;
                    OnPropertyChanged(nameof(CurrentPage));
                }
            }
        }

        public LoginPages HomePage
        {
            get => _homePage;
            // Setting this does not switch pages; it only changes where later ShowHomePage calls
            // and the error fallback go.
            set
            {
                if (_homePage != value)
                {
                    _homePage = value;
                    OnPropertyChanged(nameof(HomePage));
                }
            }
        }


        /// <summary>
        /// Does nothing when the page is already current unless force is set, in which case both
        /// hooks run again on the same page. Example: with CurrentPage at OTP, ChangePage(OTP)
        /// returns at once, while ChangePage(OTP, force: true) calls OnNavigatedFrom and then
        /// Initialize on the OTP view model.
        /// </summary>
        private void ChangePage(LoginPages page, bool force = false)
        {
            try
            {
                bool isSamePage = CurrentPage == page;
                var previousViewModel = CurrentPageViewModel as ViewModelBase;
                if (!isSamePage || force)
                {
                    // Each hook and the notification has its own try/catch. A page that throws in
                    // OnNavigatedFrom still lets the switch happen and the next page still
                    // initializes; such errors are only logged and never trigger the fallback
                    // below.
                    try
                    {
                        previousViewModel?.OnNavigatedFrom();
                    }
                    catch (System.Exception ex)
                    {
                        CPLogHelper.Error($"Exception in OnNavigatedFrom: {ex}");
                    }
                    // Must come before CurrentPageViewModel is read again; otherwise nextViewModel
                    // would be the page being left.
                    CurrentPage = page;
                    var nextViewModel = CurrentPageViewModel as ViewModelBase;
                    try
                    {
                        nextViewModel?.Initialize();
                    }
                    catch (System.Exception ex)
                    {
                        CPLogHelper.Error($"Exception in Initialize: {ex}");
                    }
                    try
                    {
                        // Raised only after Initialize has run, so bindings pick up the values the
                        // page has just set.
                        OnPropertyChanged(nameof(CurrentPageViewModel));
                    }
                    catch (System.Exception ex)
                    {
                        CPLogHelper.Error($"Exception in OnPropertyChanged: {ex}");
                    }
                }
            }
            catch (Exception ex)
            {
                // On an unexpected failure the UI falls back to the home page, forced so it
                // reinitializes even when it is current. A failure during that fallback is logged
                // and not retried, to stop endless recursion.
                CPLogHelper.Error($"Exception in ChangePage: {ex}");
                if (_isFallingBackHome)
                {
                    return;
                }
                _isFallingBackHome = true;
                try
                {
                    ChangePage(HomePage, force: true);
                }
                catch { }
                finally
                {
                    _isFallingBackHome = false;
                }
            }
        }

        /// <summary>
        /// Does nothing for the host itself; per-page setup runs through ChangePage calling each
        /// page's Initialize.
        /// </summary>
        public override async void Initialize()
        {
            await Task.CompletedTask;
        }

        public virtual void ShowToastMessage(ToastMessage toastMessage)
        {
            // Drops null toasts and a Message that is exactly empty. A null Message does not match
            // string.Empty, so it passes this check and is forwarded.
            if (toastMessage != null && toastMessage.Message != string.Empty)
            {
                ToastRequested?.Invoke(toastMessage);
            }
        }

        /// <summary>
        /// Public delegate field set by the view. While it is null, toasts that pass the filter go
        /// nowhere.
        /// </summary>
        public Action<ToastMessage> ToastRequested;

        public virtual void ShowSuccessPage() => ChangePage(LoginPages.Success);

        /// <summary>
        /// Always forced, so returning home re-initializes the home page even when it is already
        /// showing.
        /// </summary>
        public virtual void ShowHomePage(ToastMessage toast = null) =>
           ChangePage(HomePage, force: true);

        public virtual void ShowServiceNotRunningPage() => ChangePage(LoginPages.ServiceNotRunning);
        public virtual void ShowGateKeeperLoginPage() => ChangePage(LoginPages.GateKeeperLogin);
        public virtual void ShowMultipleCredentialsPage() => ChangePage(LoginPages.MultipleCredentials);
        public virtual void ShowEmailPage() => ChangePage(LoginPages.Email);
        public virtual void ShowOTPPage() => ChangePage(LoginPages.OTP);
        public virtual void ShowSmartcardScanPage() => ChangePage(LoginPages.SmartcardScan);
        public virtual void ShowSmartcardPinPage() => ChangePage(LoginPages.SmartcardPIN);
        public virtual void ShowVerifyPasswordPage() => ChangePage(LoginPages.VerifyPassword);
        public virtual void ShowLoginOptionsPage() => ChangePage(LoginPages.LoginOptions);
        public virtual void ShowChangeADPasswordPage() => ChangePage(LoginPages.ChangeADPassword);
        public virtual void ShowUpdateGateKeeperPasswordPage() => ChangePage(LoginPages.UpdateGateKeeperPassword);
        public virtual void ShowWindowsLoginPage() => ChangePage(LoginPages.WindowsLogin);
        public virtual void ShowAdminAccessLoginPage() => ChangePage(LoginPages.AdminAccess);
        public virtual void ShowRecoveryCodePage() => ChangePage(LoginPages.RecoveryCode);
        public void ShowRegistrationPage() => ChangePage(LoginPages.Registration);
        public virtual void ShowAccessLockedPage() => ChangePage(LoginPages.AccessLocked);
        public virtual void ShowUpdatePinPage() => ChangePage(LoginPages.UpdatePin);
        public virtual void ShowSecureKeyExchangePage() => ChangePage(LoginPages.SecureKeyExchange);
        public virtual void ShowRegisterTokenPage() => ChangePage(LoginPages.RegisterToken);
        public virtual void ShowRegisterPhoneAppPage() => ChangePage(LoginPages.RegisterPhoneApp);
        public virtual void ShowResetPinPage() => ChangePage(LoginPages.ResetPin);
        
    }
}
