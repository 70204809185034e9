/*
 * Handles entry of a recovery code. When shown, the page starts a countdown and a caps-lock
 * warning, and submit is enabled once any text is entered. The code is sent to the service
 * together with a flag telling whether the root runs as CredUI. A granted code moves on to the
 * Windows login page, a denied one stays here with an error toast, and an exception returns home;
 * the finally then resets the page only if it is still current.
 */
using System;
using System.Threading.Tasks;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using GateKeeper.CredentialProviderUI.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    public class RecoveryCodePageViewModel: TimeoutViewModelBase
    {
        private readonly RootViewModel _root;
        public RecoveryCodePageViewModel(RootViewModel root)
        {
            _root = root;
            SubmitPasswordCommand = new AsyncRelayCommand(SubmitPasswordAsync);
        }

        /// <summary>
        /// Countdown length read by the base class, half of the OTP page's 120.
        /// </summary>
        public override int TotalTime => 60;

        protected override async void InitializeWithTimeout()
        {
            CPLogHelper.Info("RecoveryCodePageViewModel initialized.");
            IsSubmitEnabled = false;
            Password = string.Empty;
            IsSubmitting = false;
            ShowUITimer = true;
            // The warning is shown on entry and hidden again when leaving the page.
            ShowCapsLockWarning = true;
            StartTimeout();
            await Task.CompletedTask;
        }
        protected override async void OnNavigatedFromWithTimeout()
        {
            ShowLoading = false;            
            ShowCapsLockWarning = false;
            await Task.CompletedTask;
        }

        protected async override void OnTimeout()
        {
            _root.ShowHomePage(new ToastMessage("Timed out... Returning to home.", ToastType.Info, 2));
            await Task.CompletedTask;
        }

        public IAsyncRelayCommand SubmitPasswordCommand { get; }
        public IAsyncRelayCommand HomePageCommand => _root.HomePageCommand;

        private string _password;
        public string Password
        {
            get => _password;
            set
            {
                if (_password != value)
                {
                    _password = value;
                    OnPropertyChanged(nameof(Password));
                }
                // Unlike the OTP page, any non-empty text enables submit. Recomputed on every
                // assignment, even an unchanged one.
                IsSubmitEnabled = !string.IsNullOrEmpty(Password) && !IsSubmitting;
            }
        }
        private bool _isSubmitting;
        public bool IsSubmitting
        {
            get => _isSubmitting;
            set
            {
                if (_isSubmitting != value)
                {
                    _isSubmitting = value;
                    ShowLoading = value;
                    OnPropertyChanged(nameof(IsSubmitting));
                }
                IsSubmitEnabled = !IsSubmitting && !string.IsNullOrEmpty(Password);
                // Entering submission cancels the countdown so OnTimeout cannot cut the request
                // short. Clearing the flag leaves the restart to ResetPage.
                if (_isSubmitting)
                {
                    CancelTimeout();
                    ShowUITimer = false;
                }
            }
        }
        
        private bool _isSubmitEnabled;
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

        /// <summary>
        /// The early return works because IsSubmitting is set before the first await, so a second
        /// press during the request sees it and exits.
        /// </summary>
        private async void SubmitPasswordAsync()
        {
            if (IsSubmitting)
            {
                return;
            }
            try
            {                
                IsSubmitting = true;                
                var payload = new CPAdminOrRecoveryCodeAccessDto
                {
                    CredUI = _root.Usage == LoginScenario.CredUI,
                    Password = Password
                };

                var response = await APICalls.CPValidateRecoveryCode(payload, _root.SessionId);
                // Both the call's Succeeded flag and the service's own Success flag must be true.
                // Data is read without a null check, so if it is null the read throws and the
                // catch returns home.
                if (response.Succeeded && response.Data.Success)
                {
                    _root.ShowToastMessage(new ToastMessage("Recovery code access granted.", ToastType.Success, 2));
                    _root.ShowWindowsLoginPage();
                }
                else
                {                    
                    // A denial does not navigate, so the finally finds this page still current and
                    // resets it for another attempt.
                    _root.ShowToastMessage(new ToastMessage("Recovery code access denied. Please try again.", ToastType.Error, 2));                 
                }                
            }
            catch (Exception ex)
            {                
                _root.ShowHomePage(new ToastMessage($"Error validating recovery code: {ex.Message}", ToastType.Error, 2));                
            }
            finally
            {
                // Unless the user has left the page, clears the code and restarts the
                // 60-second timer.
                if (_root.CurrentPageViewModel == this)
                {
                    ResetPage();
                }
            }
        }

        /// <summary>
        /// Restores the entry state except for the caps-lock flag: empty code, submit disabled,
        /// timer shown and countdown started again.
        /// </summary>
        public void ResetPage()
        {
            Password = string.Empty;
            IsSubmitting = false;
            IsSubmitEnabled = false;
            ShowUITimer = true;            
            StartTimeout();
        }
    }
}
