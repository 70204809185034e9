/*
 * Takes an administrator password and sends it to the admin-access validation API with the root
 * session id; on success it goes to the Windows login page, and otherwise it shows an error toast.
 * The inherited timeout runs while the form waits for input. Setting IsSubmitting to true cancels
 * it and hides the timer, and ResetPage restarts it if the page is still shown after the call.
 * Password and IsSubmitting each recompute IsSubmitEnabled, so the button is live only for a
 * non-empty password with no request in flight.
 */
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.Helpers;
using GateKeeper.DataService.Windows;
using System;
using System.Threading.Tasks;

namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    public class AdminAccessPageViewModel : TimeoutViewModelBase
    {
        private readonly RootViewModel _root;

        // Form Fields
        private string _password;
        private bool _isSubmitting;
        private bool _isSubmitEnabled;

        public AdminAccessPageViewModel(RootViewModel root)
        {
            _root = root;

            // Commands
            SubmitPasswordCommand = new AsyncRelayCommand(SubmitPasswordAsync);
        }

        /// <summary>
        /// The length handed to the base timeout; when it runs out, OnTimeout returns to the home
        /// page.
        /// </summary>
        public override int TotalTime => 60;

        /// <summary>
        /// The form is cleared before the countdown starts, so a revisit never shows an earlier
        /// password.
        /// </summary>
        protected override async void InitializeWithTimeout()
        {
            CPLogHelper.Info("AdminAccessPageViewModel initialized.");

            // Reset form state
            IsSubmitEnabled = false;
            Password = string.Empty;
            IsSubmitting = false;

            ShowUITimer = true;
            StartTimeout();
            ShowCapsLockWarning = true;


            await Task.CompletedTask;
        }

        protected override async void OnNavigatedFromWithTimeout()
        {
            ShowLoading = false;
            ShowCapsLockWarning = false;
            await Task.CompletedTask;
        }

        protected override async void OnTimeout()
        {
            _root.ShowHomePage(new ToastMessage("Timed out... Returning to home.", ToastType.Info, 2));
            await Task.CompletedTask;
        }

        #region Command
        public IAsyncRelayCommand SubmitPasswordCommand { get; }

        public IAsyncRelayCommand HomePageCommand { get { return _root.HomePageCommand; } }
        #endregion Command

        #region Binding Properties
        public string Password
        {
            get => _password;
            // The enable flag is recomputed on every set, even when the value is unchanged.
            set
            {
                if (_password != value)
                {
                    _password = value;
                    OnPropertyChanged(nameof(Password));
                }

                // Update Submit button availability
                IsSubmitEnabled = !string.IsNullOrEmpty(Password) && !IsSubmitting;
            }
        }

        public bool IsSubmitting
        {
            get => _isSubmitting;
            set
            {
                if (_isSubmitting != value)
                {
                    _isSubmitting = value;
                    ShowLoading = value; // also drives UI spinner
                    OnPropertyChanged(nameof(IsSubmitting));
                }
                IsSubmitEnabled = !IsSubmitting && !string.IsNullOrEmpty(Password);
                // Only entering the submitting state touches the timer; going back to false leaves
                // it stopped until ResetPage calls StartTimeout.
                if(_isSubmitting)
                {
                    CancelTimeout();
                    ShowUITimer = false;
                }    
            }
        }

        public bool IsSubmitEnabled
        {
            get => _isSubmitEnabled;
            set
            {
                if (_isSubmitEnabled != value)
                {
                    _isSubmitEnabled = value;
                    OnPropertyChanged(nameof(IsSubmitEnabled));
                }
            }
        }
        #endregion Binding Properties


        #region Methods
        private async void SubmitPasswordAsync()
        {
            if (IsSubmitting)
                return;
            try
            {
                IsSubmitting = true;
                // CredUI is true only when the root usage is ChangeCredentials.
                var adminAccessRequest = new CPAdminOrRecoveryCodeAccessDto
                {
                    CredUI = _root.Usage == LoginScenario.ChangeCredentials,
                    Password = Password
                };

                // Only the password length is logged, 0 when the password is absent.
                CPLogHelper.Info($"Usage={_root.Usage}, PasswordLength={adminAccessRequest?.Password?.Length ?? 0}");

                var response = await APICalls.CPValidateAdminAccess(adminAccessRequest, _root.SessionId);
                // Access needs both the call result and its payload to report success; a null
                // response or null data counts as a denial.
                if (response?.Succeeded == true && response.Data?.Success == true)
                {
                    _root.ShowToastMessage(new ToastMessage("Admin access granted.", ToastType.Success, 2));
                    _root.ShowWindowsLoginPage();
                }
                else
                {
                    // A denial keeps the user on this page, where finally clears the field and
                    // restarts the countdown.
                    _root.ShowToastMessage(new ToastMessage("Admin access denied. Please try again.", ToastType.Error, 2));
                }
            }
            catch (Exception ex)
            {
                // An exception navigates home with the error text, unlike a denial.
                _root.ShowHomePage(new ToastMessage("Error validating admin access: " + ex.Message, ToastType.Error, 2));
            }
            finally
            {
                // Always clears the password; the timeout restarts only when the user stays on this page.
                if (_root.CurrentPageViewModel == this)
                {
                    // After a success or an error, navigation may already have replaced this page,
                    // in which case the else branch only clears state.
                    ResetPage();
                }
                else
                {
                    Password = string.Empty;
                    IsSubmitting = false;
                }
            }
        }


        /// <summary>
        /// Password is cleared before IsSubmitting, so the enable flag ends false; it is also set
        /// false directly. Then the timer is shown and the countdown starts again.
        /// </summary>
        public void ResetPage()
        {
            Password = string.Empty;
            IsSubmitting = false;
            IsSubmitEnabled = false;
            ShowUITimer = true;
            StartTimeout();
        }
        #endregion
    }
}
