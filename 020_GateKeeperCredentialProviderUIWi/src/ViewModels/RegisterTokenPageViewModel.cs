/*
 * Drives a five-step wizard that registers an authentication token for a user: email lookup, OTP
 * method, OTP code, token entry, and a final register call to the API. Whenever StepIndex enters
 * the Token step, the StepIndex setter starts a background card scan, and it stops the scan when
 * StepIndex leaves that step. The scan callback fills SerialNumber and DeviceID;
 * ValidateTokenAsync can fill DeviceID from a typed serial instead. VerifyTokenStepInputs must
 * pass before the wizard leaves the Token step. RegisterAsync converts phone-type identifiers and
 * posts the token. Leaving the page and timing out both stop the scan so no loop outlives the
 * page.
 */
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.ViewModels;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using HandyControl.Tools.Command;

namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    public class RegisterTokenPageViewModel : TimeoutViewModelBase
	{
        private readonly RootViewModel _root;
        /// <summary>
        /// Owned by StartCardScanning and StopCardScanning; it is non-null only while a scan loop
        /// is running.
        /// </summary>
        private CancellationTokenSource _cts;
        private readonly OtpVerificationHelper _otpVerificationHelper;

        // Fields for bound properties
        private int _stepIndex;
        private string _name;
        private string _email;
        private string _otpCode;
        private string _deviceID;
        private string _serialNumber;
        private string _tokenType;
        private string _secureKey;
        private string _pin;
        private string _confirmPin;
        private string _tokenTypeDisplayName;
        private bool _isBusy;
        private CPFindUserByEmailResponse _user;
        /// <summary>
        /// IsEmailValidated and IsOTPValidated record the outcome of their steps; IsTokenValidated
        /// holds the last result of VerifyTokenStepInputs.
        /// </summary>
        private bool IsEmailValidated = false;
        private bool IsOTPValidated = false;
        private bool IsTokenValidated = false;
        /// <summary>
        /// Matches the text for step 0; the Finish step changes it to "Register".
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
                if (_stepIndex != value)
                {
                    // The old step is captured before assignment so the setter can tell entering
                    // the Token step from leaving it.
                    Steps previousStep = (Steps)_stepIndex;
                    _stepIndex = value;
                    Steps currentStep = (Steps)_stepIndex;

                    // Update "NextButtonText" based on "StepIndex"
                    if (currentStep == Steps.Finish)
                        NextButtonText = "Register";
                    else
                        NextButtonText = "Next";

                    // If moving to the Token-handling step => start scanning
                    if (previousStep != Steps.Token && currentStep == Steps.Token)
                    {
                        // For example, OtpCode (2) to Token (3) starts a scan. Because the
                        // condition requires a real transition, setting the same step again does
                        // not start a second scan.
                        StartCardScanning();
                    }
                    // If leaving Token step => stop scanning
                    else if (previousStep == Steps.Token && currentStep != Steps.Token)
                    {
                        // Both Back from Token (3 to 2) and Next from Token (3 to 4) stop the
                        // scan, so it runs only while the Token step is shown.
                        StopCardScanning();
                    }

                    OnPropertyChanged(nameof(StepIndex));
                }
            }
        }

        /// <summary>
        /// The member order sets the StepIndex values (Email 0 through Finish 4), which the switch,
        /// the scan transitions and the clamp all rely on.
        /// </summary>
        private enum Steps
        {
            Email,
            OtpMethod,
            OtpCode,
            Token,
            Finish
        }

        /// <summary>
        /// User's Name
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        /// <summary>
        /// User's Email
        /// </summary>
        public string Email
        {
            get => _email;
            set 
            {
                if (_email != value)
                {
                    _email = value;
                    OnPropertyChanged(nameof(Email));
                }
            }
        }

        public string DeviceID
		{
			get => _deviceID;
			set
            {
                if (_deviceID != value)
                {
                    _deviceID = value;
                    OnPropertyChanged(nameof(DeviceID));
                }
            }
		}

		public string SerialNumber
		{
			get => _serialNumber;
			set
            {
                if (_serialNumber != value)
                {
                    _serialNumber = value;
                    OnPropertyChanged(nameof(SerialNumber));
                }
            }
		}

		public string TokenType
        {
            get => _tokenType;
            set
            {
                if (_tokenType != value)
                {
					_tokenType = value;

					// TokenType is a string, so each enum value is converted to its numeric string
					// for the comparison; any string that matches none of the four values shows
					// "HALBERD".
					TokenTypeDisplayName = (_tokenType == ((int)TokenTypes.HALBERD).ToString()) ? "HALBERD" :
					    (_tokenType == ((int)TokenTypes.SMARTCARD).ToString()) ? "SMARTCARD" :
					    (_tokenType == ((int)TokenTypes.ANDROID).ToString()) ? "ANDROID" :
					    (_tokenType == ((int)TokenTypes.IOS).ToString()) ? "IOS" :
					    "HALBERD"; // Default to Halberd for unknown values

                    // Changing the type clears the device fields and both PIN fields, so values
                    // entered for one type are not sent with another.
                    DeviceID = string.Empty;
					SerialNumber = string.Empty;
                    Pin = string.Empty;
                    ConfirmPin = string.Empty;

					OnPropertyChanged(nameof(TokenType));
                }

            }

		}

		public string SecureKey
		{
			get => _secureKey;
            set
            {
                if (_secureKey != value)
                {
                    _secureKey = value;
                    OnPropertyChanged(nameof(SecureKey));
                }
            }
		}

		public string Pin
		{
			get => _pin;
			set
            {
                if (_pin != value)
                {
                    _pin = value;
                    OnPropertyChanged(nameof(Pin));
                }
            }
		}

		public string ConfirmPin
		{
			get => _confirmPin;
			set
            {
                if (_confirmPin != value)
                {
                    _confirmPin = value;
                    OnPropertyChanged(nameof(ConfirmPin));
                }
            }
		}

		public string TokenTypeDisplayName
		{
            get => _tokenTypeDisplayName;
            set
            {
                if (_tokenTypeDisplayName != value)
                {
                    _tokenTypeDisplayName = value;
                    OnPropertyChanged(nameof(TokenTypeDisplayName));
                }
            }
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
        /// OTP code entered by the user
        /// </summary>
        public string OTPCode
        {
            get => _otpCode;
            set { if (_otpCode != value) { _otpCode = value; OnPropertyChanged(nameof(OTPCode)); } }
        }

        /// <summary>
        /// The user retrieved from the API based on the email
        /// </summary>
        public CPFindUserByEmailResponse User
        {
            get => _user;
            set { if (_user != value) { _user = value; OnPropertyChanged(nameof(User)); } }
        }

        public ICommand HomePageCommand => _root.HomePageCommand;
        public ICommand NextStepCommand { get; }
        public ICommand PreviousStepCommand { get; }
        public ICommand ValidateTokenCommand { get; }
        public ICommand RegisterCommand { get; }

        public RegisterTokenPageViewModel(RootViewModel root)
        {
            _root = root;
            _otpVerificationHelper = new OtpVerificationHelper(_root);
            _otpVerificationHelper.Initialize();

            NextStepCommand = new AsyncRelayCommand(NextStepAsync);
            PreviousStepCommand = new RelayCommand(_ => PreviousStep(), _ => StepIndex > 0);
            // Token validation and registration are also exposed as separate commands, apart from
            // the Next button.
            ValidateTokenCommand = new AsyncRelayCommand(ValidateTokenAsync);
            RegisterCommand = new AsyncRelayCommand(RegisterAsync);
        }

        public override int TotalTime => 240;


        protected override async void InitializeWithTimeout()
        {
            ShowHeader = false;
            ShowCapsLockWarning = true;
            Email = string.Empty;
            DeviceID = string.Empty;
            SerialNumber = string.Empty;
			Pin = string.Empty;
			ConfirmPin = string.Empty;
			// The fields above are cleared explicitly because the TokenType setter clears them
			// only when the value changes, and it may already be "1".
			TokenType = "1";
            ShowUITimer = true;
            User = null;
            // If the page was left on the Token step, this transition also stops any scan that is
            // still running.
            StepIndex = 0;
            StartTimeout();

            await Task.CompletedTask;
        }

        protected override async void OnNavigatedFromWithTimeout()
        {
            ShowLoading = false;
            ShowCapsLockWarning = false;
            // Stops the scan loop so it does not keep writing SerialNumber and DeviceID after the
            // page is gone.
            StopCardScanning();

            await Task.CompletedTask;
        }

        protected override async void OnTimeout()
        {
            _root.ShowHomePage(new ToastMessage("Timed out. Returning to home screen.", ToastType.Info, 2));
            StopCardScanning();

            await Task.CompletedTask;
        }

        /// <summary>
        /// Each case either returns, which keeps the current step, or breaks, which advances one
        /// step; all exceptions end in the catch below as a toast.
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
                        // Cleared before the early return; the finally block clears it again in
                        // every path.
                        IsBusy = false;

                        if (user == null)
                        {
                            IsEmailValidated = false;
                            return;
                        }

                        User = user;
                        Name = User.Name;

                        IsEmailValidated = true;
                        break;

                    case Steps.OtpMethod:
                        if (_otpVerificationHelper.IsEmailOtp)
                        {
                            IsBusy = true;

                            // User.ID is available here because the wizard can only pass the Email
                            // step after User is set.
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

                    case Steps.Token:
                        // This check makes no network call, so IsBusy is not set for this step.
                        IsTokenValidated = VerifyTokenStepInputs();
                        if (!IsTokenValidated)
							return;
						break;

					case Steps.Finish:

						// For the final step, store the token
						await RegisterAsync();

						// Returns without advancing; on success RegisterAsync has already switched
						// to the home page.
						return;

                    default:
                        return;
                }

                // Clamped at Finish (4), so Token (3) advances to 4 and never past it.
                StepIndex = Math.Min((int)Steps.Finish, StepIndex + 1);
            }
            catch (Exception ex)
            {
                _root.ShowToastMessage(new ToastMessage("Error: " + ex.Message, ToastType.Error, 2));
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void PreviousStep()
        {
            StepIndex = Math.Max(0, StepIndex - 1);
        }


        /// <summary>
        /// The overall result is computed first. The checks then run in order and show a toast for
        /// the first one that fails only, so the user sees one message at a time. For example, a
        /// serial with an empty DeviceID shows "Please validate the token" and returns false.
        /// </summary>
        private bool VerifyTokenStepInputs()
        {
			bool isValid = !string.IsNullOrEmpty(SerialNumber) &&
                           !string.IsNullOrEmpty(DeviceID) &&
						   !string.IsNullOrEmpty(Pin) &&
						   Pin == ConfirmPin;

            if (string.IsNullOrEmpty(SerialNumber))
            {
                _root.ShowToastMessage(new ToastMessage("Serial number is required", ToastType.Error, 2));
                return isValid;
			}
			else if(string.IsNullOrEmpty(DeviceID))
            {
                _root.ShowToastMessage(new ToastMessage("Please validate the token", ToastType.Error, 2));
                return isValid;
            }				
			else if (string.IsNullOrEmpty(Pin))
            {
                _root.ShowToastMessage(new ToastMessage("PIN is required", ToastType.Error, 2));
				return isValid;
			}
			else if (Pin != ConfirmPin)
			{
				_root.ShowToastMessage(new ToastMessage("PIN and confirmation PIN do not match", ToastType.Error, 2));
			}

			return isValid;
        }


        private async Task ValidateTokenAsync()
        {
            IsBusy = true;

            // || binds tighter than ?:, so TokenType "1" or "0" uses the serial-number check and
            // any other type uses the phone check. The serial is upper-cased first, and a null
            // serial is passed on as null.
            if (TokenType == "1" || TokenType == "0" ? !GateKeeperDeviceHelper.IsValidSerialNumber(SerialNumber?.ToUpper()) : !GateKeeperDeviceHelper.IsValidAndroidOrIphone(SerialNumber?.ToUpper()))
            {
                // Clearing DeviceID means VerifyTokenStepInputs will block the Token step until a
                // later validation succeeds.
                DeviceID = string.Empty;

                _root.ShowToastMessage(new ToastMessage("Invalid serial number", ToastType.Error, 2));
			}
            else
            {
                // Scan errors go to a toast through the callback; a null result leaves DeviceID
                // empty.
                var deviceString = await TokenScanHelper.ScanForToken(SerialNumber, (msg) => _root.ShowToastMessage(new ToastMessage(msg, ToastType.Error, 2)));
                DeviceID = deviceString ?? string.Empty;
            }

            IsBusy = false;
		}

        #region Card Scanning Helpers

        /// <summary>
        /// Starts the background loop that checks whether a device is plugged in
        /// </summary>
        private void StartCardScanning()
		{
			// Any earlier loop is stopped first, so at most one token source and one scan run at a
			// time.
			StopCardScanning();

			_cts = new CancellationTokenSource();
			TokenScanHelper.ScanForCard(_cts.Token,
				scanned =>
				{
					// A null scan result clears both fields, so the inputs stay blank until
					// another device is read.
					if (scanned == null)
					{
						DeviceID = string.Empty;
						SerialNumber = string.Empty;
					}
					else
					{
						SerialNumber = scanned.Serial;
						DeviceID = scanned.DeviceID;
					}
				},
				msg => _root.ShowToastMessage(new ToastMessage(msg, ToastType.Error, 2)));
		}

		private void StopCardScanning()
        {
            // Cancelled before disposal so the running loop sees the cancellation; setting the
            // field to null makes a repeated call do nothing.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }

        #endregion

        private async Task RegisterAsync()
        {
            try
            {
                IsBusy = true;
                // int.Parse throws when TokenType is not numeric; the exception passes to the
                // caller.
                var type = int.Parse(TokenType);

                // For the ANDROID and IOS types, serial and device ID are passed through
                // DecodePhoneAddress and sent as strings; every other type sends them as entered.
                string serial = type == (int)TokenTypes.ANDROID || type == (int)TokenTypes.IOS ? GateKeeperDeviceHelper.DecodePhoneAddress(SerialNumber).ToString() : SerialNumber;
                string deviceId = type == (int)TokenTypes.ANDROID || type == (int)TokenTypes.IOS ? GateKeeperDeviceHelper.DecodePhoneAddress(DeviceID).ToString() : DeviceID;

                var result = await APICalls.RegisterToken(new RegisterTokenDto
                {
                    Email = Email,
                    UserID = User.ID.ToString(),
                    Type = type,
                    SerialNumber = serial,
                    DeviceID = deviceId,
                    Pin = Pin
                });

                if (!result.Succeeded)
                {
                    // On failure the API's error message is shown, and the user stays on the
                    // Finish step to try again.
                    _root.ShowToastMessage(new ToastMessage(result.ErrorMessage, ToastType.Error, 2));
                    return;
                }

                // The home page replaces this page only after a successful registration.
                _root.ShowHomePage(new ToastMessage("Token registered successful. You can now log in with your new GateKeeper token.", ToastType.Info, 2));
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
