/*
 * Drives a five-step wizard that registers a phone app for a user: find the user by email, pick an
 * OTP method (sending an email OTP when that method is chosen), check the OTP code, fetch a
 * registration QR code, then return to the home page. NextStepAsync runs the work for the current
 * step and raises StepIndex by one only when that work succeeds; PreviousStep moves back without
 * any checks. All OTP and user-lookup calls go through one OtpVerificationHelper shared with the
 * bound view. The timeout base class calls InitializeWithTimeout to reset the wizard and start the
 * timer, and OnTimeout to leave for the home page.
 */
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.ViewModels;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using System.Windows.Input;
using HandyControl.Tools.Command;

namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    /// <summary>
    /// Each step's result is kept in fields (User, QrCodeResponse), so later steps depend on the
    /// earlier steps having run in order.
    /// </summary>
    public class RegisterPhoneAppPageViewModel : TimeoutViewModelBase
    {
        private readonly RootViewModel _root;
        /// <summary>
        /// Created and initialized once, in the constructor; it holds the chosen OTP method
        /// (IsEmailOtp) and is exposed to the view as OtpVerification.
        /// </summary>
        private readonly OtpVerificationHelper _otpVerificationHelper;

        // Fields for bound properties
        private int _stepIndex;
        private string _name;
        private string _email;
        private bool _isBusy;
        private CPFindUserByEmailResponse _user;
        private PhoneAppQrCodeResponse _qrCodeResponse;
        private string _registrationQrBase64;
        /// <summary>
        /// Written only by the OtpCode step, where it decides whether the wizard may advance.
        /// </summary>
        private bool IsOTPValidated = false;
        private string _displayName;
        /// <summary>
        /// Matches the text for step 0, so the button reads correctly before StepIndex ever
        /// changes.
        /// </summary>
        private string _nextButtonText = "Next";

        public OtpVerificationHelper OtpVerification => _otpVerificationHelper;

        public string NextButtonText
        {
            get => _nextButtonText;
            set { if (_nextButtonText != value) { _nextButtonText = value; OnPropertyChanged(nameof(NextButtonText)); } }
        }

        /// <summary>
        /// The index of the current UI step
        /// </summary>
        public int StepIndex
        {
            get => _stepIndex;
            set
            {
                // The equality check keeps repeated assignments from re-raising change events and
                // recomputing the button text.
                if (_stepIndex != value)
                {
                    _stepIndex = value;

                    // Update NextButtonText based on StepIndex
                    if (StepIndex == (int)Steps.Finish)
                    {
                        // For example, moving from DownloadApp (3) to Finish (4) sets "Finish";
                        // going back to 3 restores "Next".
                        NextButtonText = "Finish";
                    }
                    else
                    {
                        NextButtonText = "Next";
                    }

                    OnPropertyChanged(nameof(StepIndex));
                }
            }
        }

        /// <summary>
        /// The member order gives each step its StepIndex value (Email 0 through Finish 4), so
        /// reordering changes which case NextStepAsync runs and where the forward clamp stops.
        /// </summary>
        private enum Steps
        {
            Email,
            OtpMethod,
            OtpCode,
            DownloadApp,
            Finish,
        }

        /// <summary>
        /// User's Name
        /// </summary>
        public string Name
        {
            get => _name;
            set { if (_name != value) { _name = value; OnPropertyChanged(nameof(Name)); } }
        }

        /// <summary>
        /// User's Email
        /// </summary>
        public string Email
        {
            get => _email;
            set { if (_email != value) { _email = value; OnPropertyChanged(nameof(Email)); } }
        }

        /// <summary>
        /// Whether the app is currently performing an asynchronous operation
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set { if (_isBusy != value) { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); } }
        }

        /// <summary>
        /// The user retrieved from the API based on the email
        /// </summary>
        public CPFindUserByEmailResponse User
        {
            get => _user;
            set { if (_user != value) { _user = value; OnPropertyChanged(nameof(User)); } }
        }

        public PhoneAppQrCodeResponse QrCodeResponse
        {
            get => _qrCodeResponse;
            set { if (_qrCodeResponse != value) { _qrCodeResponse = value; OnPropertyChanged(nameof(QrCodeResponse)); } }
        }

        public string RegistrationQrBase64
        {
            get => _registrationQrBase64;
            set { if (_registrationQrBase64 != value) { _registrationQrBase64 = value; OnPropertyChanged(nameof(RegistrationQrBase64)); } }
        }

        // Other ICommands
        public ICommand HomePageCommand => _root.HomePageCommand;
        public ICommand NextStepCommand { get; }
        public ICommand PreviousStepCommand { get; }

        public string DisplayName
        {
            get => _displayName;
            set { if (_displayName != value) { _displayName = value; OnPropertyChanged(nameof(DisplayName)); } }
        }

        public RegisterPhoneAppPageViewModel(RootViewModel root)
        {
            _root = root;
            _otpVerificationHelper = new OtpVerificationHelper(root);
            // Initialized before the commands exist, so the helper is ready before the view can
            // fire NextStepCommand.
            _otpVerificationHelper.Initialize();

            NextStepCommand = new AsyncRelayCommand(NextStepAsync);
            // The can-execute check disables Back on the Email step.
            PreviousStepCommand = new RelayCommand(_ => PreviousStep(), _ => StepIndex > 0);
        }

        #region Overrides
        /// <summary>
        /// The length used by the base class timer, which calls OnTimeout when it expires.
        /// </summary>
        public override int TotalTime => 240;

        protected override async void OnTimeout()
        {
            _root.ShowHomePage(new ToastMessage("Timed out. Returning to home screen.", ToastType.Info, 2));
            await Task.CompletedTask;
        }

        protected override async void OnNavigatedFromWithTimeout()
        {
            ShowLoading = false;
            ShowCapsLockWarning = false;

            await Task.CompletedTask;
        }

        /// <summary>
        /// Runs each time the page is entered; Name and RegistrationQrBase64 are not cleared here
        /// and keep their last values until the Email and DownloadApp steps overwrite them.
        /// </summary>
        protected override async void InitializeWithTimeout()
        {
            ShowHeader = false;
            Email = string.Empty;
            ShowUITimer = true;
            User = null;
            QrCodeResponse = null;
            // Returning to step 0 also resets NextButtonText through the StepIndex setter.
            StepIndex = 0;
            // The timer starts only after the state is reset.
            StartTimeout();
            ShowCapsLockWarning = true;

            await Task.CompletedTask;
        }
        #endregion

        /// <summary>
        /// Each case either returns, which keeps the user on the current step, or breaks, which
        /// advances one step.
        /// </summary>
        private async void NextStepAsync()
        {
            try
            {
                Steps currentStep = (Steps)StepIndex;

                switch (currentStep)
                {
                    case Steps.Email:
                        IsBusy = true;

                        // Fetch user from email
                        var user = await _otpVerificationHelper.GetUserByEmailAsync(Email);
                        // Cleared before the early return so the spinner stops even on a failed
                        // lookup; the finally block clears it again.
                        IsBusy = false;

                        // A null user keeps the wizard on the Email step; User and Name stay as
                        // they were.
                        if (user == null)
                            return;

                        User = user;
                        Name = User.Name;
                        break;

                    case Steps.OtpMethod:
                        // When email OTP is not the chosen method, nothing is sent and the wizard
                        // advances at once.
                        if (_otpVerificationHelper.IsEmailOtp)
                        {
                            IsBusy = true;

                            // User was set by the Email step, because StepIndex can only pass
                            // Email after User is assigned.
                            bool emailSent = await _otpVerificationHelper.SendOtpViaEmailAsync(User.ID);
                            
                            IsBusy = false;

                            if (!emailSent)
                                return;
                        }
                        break;

                    case Steps.OtpCode:
                        IsBusy = true;

                        bool validOtp = await _otpVerificationHelper.ValidateOtpAsync(User.ID);
                        IsOTPValidated = validOtp;

                        IsBusy = false;

                        if (!IsOTPValidated)
                            return;
                        break;

                    case Steps.DownloadApp:
                        // Both the success flag and a non-null response are required before the QR
                        // image string is copied for binding.
                        bool qrCodeResult = await GetPhoneAppQrCodeAsync();
                        if (qrCodeResult && QrCodeResponse != null)
                        {
                            RegistrationQrBase64 = QrCodeResponse.QrCode;
                        }
                        else
                        {
                            return;
                        }
                        break;

                    case Steps.Finish:
                        // Finish registration process
                        FinishRegistrationProcess();
                        // Returns instead of breaking, so StepIndex stays at Finish; the home page
                        // replaces this page.
                        return;

                    default:
                        return;
                }

                // Clamped at Finish (4), so for example DownloadApp (3) goes to 4 and never past
                // it.
                StepIndex = Math.Min((int)Steps.Finish, StepIndex + 1);
            }
            catch (Exception ex)
            {
                // An exception from any step shows a toast and leaves StepIndex unchanged.
                _root.ShowToastMessage(new ToastMessage("Error: " + ex.Message, ToastType.Error, 2));
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void PreviousStep()
        {
            // Clamped at 0 to match the command's can-execute check.
            StepIndex = Math.Max(0, StepIndex - 1);
        }

        private void FinishRegistrationProcess()
        {
            // Show homepage with a message
            _root.ShowHomePage(new ToastMessage("Please finish the registration on your smartphone.", ToastType.Success, 2));
        }

        /// <summary>
        /// Returns true only when the API reports success, and sets QrCodeResponse as a side
        /// effect; failures are logged and shown as a toast, and IsBusy is cleared in every path.
        /// </summary>
        private async Task<bool> GetPhoneAppQrCodeAsync()
        {
            bool success = false;

            try
            {
                IsBusy = true;

                // Sends the user ID found in the Email step together with the root view model's
                // session ID.
                var qrCodeResult = await APICalls.CPGetPhoneAppQrCode(User.ID.ToString(), _root.SessionId);

                if (qrCodeResult.Succeeded)
                {
                    QrCodeResponse = qrCodeResult.Data;
                    success = true;
                }
                else
                {
                    CPLogHelper.Warn($"Error in CPGetPhoneAppQrCode::{qrCodeResult?.ErrorMessage}");
                    _root.ShowToastMessage(new ToastMessage("Error retrieving QR Code. Please try again.", ToastType.Error, 5));
                }
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"Error in CPGetPhoneAppQrCode::{ex}");
                _root.ShowToastMessage(new ToastMessage("Error retrieving QR Code. Please try again.", ToastType.Error, 5));
            }
            finally
            {
                IsBusy = false;
            }

            return success;
        }

    }
}
