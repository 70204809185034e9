/*
 * Drives the one-time-code step of sign-in. On entry the page fills in the user's name, clears the
 * code, starts the base class countdown and subscribes to the root to keep the access-lock text
 * current when ClientStatus changes. Typing updates OTPCode, which enables submit once the code
 * has at least five characters. Submitting sends the code with the previously found user ID to the
 * service, then either hands the result to the root or sends the user home. IsSubmitting ties the
 * loading indicator, the enable flag and the countdown together, so the countdown is cancelled
 * while a request is in flight.
 */
using GateKeeper.DataService.Windows;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.Common;
using System;
using System.Threading.Tasks;
using GateKeeper.CredentialProviderUI.Windows.Helpers;
using System.ComponentModel;
namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    public class OTPPageViewModel: TimeoutViewModelBase
    {
        private readonly RootViewModel _root;
        public OTPPageViewModel(RootViewModel root)
        {
            _root = root;
            SubmitOTPCommand = new AsyncRelayCommand(SubmitOtpAsync);
        }

        /// <summary>
        /// Countdown length read by the base class; the recovery code page uses 60.
        /// </summary>
        public override int TotalTime => 120;

        protected override async void OnTimeout()
        {

            // Timing out goes home through the root, which forces the home page to re-initialize.
            _root.ShowHomePage(toast:new ToastMessage("Timed out. Returning to home screen.", ToastType.Info, timeout: 2));            
            await Task.CompletedTask;
        }               

        protected override async void OnNavigatedFromWithTimeout()
        {
            ShowLoading = false;           
            // Undoes the subscription made in InitializeWithTimeout. Without it, each visit would
            // add another handler and a page already left would keep updating its lock text.
            _root.PropertyChanged -= RootPropertyChanged;            
            await Task.CompletedTask;
        }
        protected override async void InitializeWithTimeout()
        {
            CPLogHelper.Info("Initializing OTPPageViewModel");
            // Expects the earlier email lookup to have set FindUserByEmailResponse. If it is null,
            // this line throws before the countdown starts or the root subscription is made.
            DisplayName = _root.FindUserByEmailResponse.Name ?? string.Empty;            
            OTPCode = string.Empty;
            IsSubmitting = false;
            IsSubmitOtpEnabled = false;      
            ShowUITimer = true;
            StartTimeout();
            _root.PropertyChanged += RootPropertyChanged;
            // The lock text is copied once here and afterwards refreshed only by
            // RootPropertyChanged.
            AccessLockText = _root.AccessLockText;            
            await Task.CompletedTask;
        }

        private void RootPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only ClientStatus changes matter. A null status is ignored, so the last lock text
            // stays shown.
            if (e.PropertyName == nameof(_root.ClientStatus))
            {
                if(_root.ClientStatus == null) return;

                AccessLockText = _root.AccessLockText;
            }
        }
        private string _displayName;        
        private string _otpCode;
        private bool _isSubmitOtpEnabled;       
        private bool _isSubmitting;

        private string _accessLockText;

        public string DisplayName
        {
            get => _displayName;
            set
            {
                if (_displayName != value)
                {
                    _displayName = value;
                    OnPropertyChanged(nameof(DisplayName));
                }
            }
        }                
        public string OTPCode
        {
            get => _otpCode;
            set
            {
                if (_otpCode != value)
                {
                    _otpCode = value;
                    OnPropertyChanged(nameof(OTPCode));
                }

                // Recomputed on every assignment, even an unchanged one. The code must be longer
                // than four characters: "1234" leaves submit disabled and "12345" enables it, but
                // never while IsSubmitting is true.
                IsSubmitOtpEnabled = !IsSubmitting && !string.IsNullOrEmpty(OTPCode) && OTPCode.Length > 4;
            }
        }

        public bool IsSubmitOtpEnabled
        {
            get => _isSubmitOtpEnabled;
            set
            {
                if (_isSubmitOtpEnabled != value)
                {
                    _isSubmitOtpEnabled = value;
                    OnPropertyChanged(nameof(IsSubmitOtpEnabled));
                }
            }
        }       

        public IAsyncRelayCommand SubmitOTPCommand { get; }
        public IAsyncRelayCommand HomePageCommand => _root.HomePageCommand;
        public bool IsSubmitting
        {
            get => _isSubmitting;
            set
            {
                if (_isSubmitting != value)
                {
                    _isSubmitting = value;
                    // The loading indicator follows this flag, but only when the flag actually
                    // changes.
                    ShowLoading = value;
                    OnPropertyChanged(nameof(IsSubmitting));
                }

                IsSubmitOtpEnabled = !value && !string.IsNullOrEmpty(OTPCode) && OTPCode.Length > 4;

                // Starting a submit stops the countdown and hides the timer. Setting the flag back
                // to false does not restart them; ResetOtp or a new initialization does that.
                if (_isSubmitting)
                {
                    CancelTimeout();
                    ShowUITimer = false;
                }
            }
        }
        public string AccessLockText
        {
            get => _accessLockText;
            set
            {
                if (_accessLockText != value)
                {
                    _accessLockText = value;
                    OnPropertyChanged(nameof(AccessLockText));
                    // Only reached on a real change, which keeps ShowAccessLockText in step with
                    // whether the text is non-empty.
                    ShowAccessLockText = !string.IsNullOrEmpty(_accessLockText);
                }
            }
        }

        private bool _showAccessLockText;
        public bool ShowAccessLockText
        {
            get => _showAccessLockText;
            set
            {
                if (_showAccessLockText != value)
                {
                    _showAccessLockText = value;
                    OnPropertyChanged(nameof(ShowAccessLockText));
                }
            }                
        }

        private async Task SubmitOtpAsync()
        {
            // Returns at once while a request is pending, for example on a double press before the
            // button disables.
            if (IsSubmitting)
            {
                CPLogHelper.Info($"SubmitOTPCommand is already in progress");
                return;
            }
            
            // Set before the try so the finally clears it on every path; setting it also cancels
            // the countdown.
            IsSubmitting = true;

            try
            {
                var payload = new CPValidateOTPDto
                {
                    CredUI = false,
                    Code = OTPCode,
                    UserID = _root.FindUserByEmailResponse.ID,
                };
                // Only a masked form of the user ID is logged.
                CPLogHelper.Info($"UserId: {CommonUtilities.MaskSecret(payload.UserID)}");

                var response = await APICalls.CPFindCredentialsWithOTP(payload, _root.SessionId);

                // Only a successful response with data moves on; anything else sends the user home
                // and clears the entered code.
                if (response != null && response.Succeeded && response.Data != null)
                {
                    // The root decides the next step from the returned credentials; this page does
                    // no navigation of its own on success.
                    await _root.RespondToFindCredentialsResponse(response.Data, isBLEBackground: false);
                }
                else
                {
                    CPLogHelper.Info($"Error in CPFindCredentialsWithOTP.");                    
                    _root.ShowHomePage(new ToastMessage("An error occurred while submitting the OTP. Please try again.", ToastType.Error, 2));
                    OTPCode = string.Empty;
                }
            }
            catch (Exception ex)
            {
                // Unlike an unsuccessful response, an exception keeps the user on this page, with
                // a cleared code and a restarted countdown via ResetOtp.
                CPLogHelper.Info($"Error in CPFindCredentialsWithOTP::{ex}");                
                _root.ShowToastMessage(new ToastMessage("Error validating OTP. Please try again.", ToastType.Error, 5));
                ResetOtp();                
            }
            finally
            {
                // Runs on every outcome: the code is cleared, submitting ends and the view is
                // asked to focus the input. On the success and error-response paths the countdown
                // is not restarted here.
                OTPCode = string.Empty;
                IsSubmitting = false;

                RequestFocus();
            }
        }
        public void ResetOtp()
        {
            CPLogHelper.Info($"Resetting OTP code and timer.");
            OTPCode = string.Empty;
            IsSubmitting = false;
            IsSubmitOtpEnabled = false;
            ShowUITimer = true;
            StartTimeout();
        }

        /// <summary>
        /// Set by the view and invoked after each submit attempt so the view can return focus to
        /// the code entry.
        /// </summary>
        public Action FocusRequested { get; set; }

        private void RequestFocus() => FocusRequested?.Invoke();
    }
}
