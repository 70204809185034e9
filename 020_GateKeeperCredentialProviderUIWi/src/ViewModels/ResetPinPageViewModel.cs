/*
 * Drives a six-step PIN reset wizard: look up the user by email, choose an OTP method, verify the
 * OTP code, prove ownership of a Bluetooth token or smartcard, enter a new PIN, then submit it.
 * StepIndex holds the current step. NextStepAsync checks the current step and advances only when
 * that check passes, while PreviousStep moves back with no checks. Token ownership is not proven
 * by the Next button. Instead, hardware touch and card-scan events, subscribed only while the
 * Token step is shown, run the server ownership check and set the flag that the Token step later
 * requires. The page starts a timeout from its base class when initialized and returns home when
 * it expires.
 */
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.Helpers;
using GateKeeper.DataService.Windows;
using HandyControl.Tools.Command;
using System;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    public class ResetPinPageViewModel : TimeoutViewModelBase
    {
        /// <summary>
        /// The integer value of each member is the StepIndex for that step, so Email is 0 and
        /// Finish is 5, which is the cap used when advancing.
        /// </summary>
        enum Steps
        {
            Email,
            OtpMethod,
            OtpCode,
            Token,
            Pin,
            Finish
        }

        private readonly RootViewModel _root;
        private readonly OtpVerificationHelper _otpVerificationHelper;
        /// <summary>
        /// Backing value for StepIndex; it is cast to Steps wherever the current step is tested.
        /// </summary>
        private int _stepIndex;

        #region Fields
        private string _name;
        private string _email;
        private string _deviceID;
        private string _serialNumber;
        private string _tokenType;
        private string _pin;
        private string _confirmPin;
        private string _tokenTypeDisplayName;
        private bool _isBusy;
        private CPFindUserByEmailResponse _user;
        private CPTokenOwnershipResponse _userToken;
        private bool IsEmailValidated;
        /// <summary>
        /// Set from the OTP check at the OtpCode step; a false value keeps the wizard on that step.
        /// </summary>
        private bool IsOTPValidated;
        /// <summary>
        /// Written only by OnTokenTouched and OnCardScanned after an ownership check; the Token
        /// step refuses to advance until it is true.
        /// </summary>
        private bool IsTokenValidated;
        private bool IsPinValidated;

        /// <summary>
        /// Its token is passed to the server ownership call in ValidateTokenForUserAsync.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource _cts = new System.Threading.CancellationTokenSource();
        #endregion

        #region Public Properties
        public OtpVerificationHelper OtpVerification => _otpVerificationHelper;
        /// <summary>
        /// TokenType is a code string: "1" selects Bluetooth and "2" selects smartcard. Each
        /// hardware handler tests one of these so it can ignore events from the other device kind.
        /// </summary>
        private bool IsBluetoothTokenSelected => TokenType == "1";
        private bool IsSmartcardTokenSelected => TokenType == "2";
        private string _nextButtonText = "Next";
        public string NextButtonText { get => _nextButtonText; set { if (_nextButtonText != value) { _nextButtonText = value; OnPropertyChanged(nameof(NextButtonText)); } } }
        public int StepIndex
        {
            get => _stepIndex;
            set
            {
                // The setter returns early on an unchanged value, so reassigning the same step
                // neither re-subscribes handlers nor raises change notifications.
                if (_stepIndex != value)
                {
                    var oldStep = (Steps)_stepIndex;
                    var step = (Steps)value;
                    _stepIndex = value;

                    // Handlers are added on the transition into Token and removed on the
                    // transition out. For example, 2→3 registers them, 3→4 removes them, and 4→3
                    // registers them again.
                    if (oldStep != Steps.Token && step == Steps.Token)
                    {
                        RegisterEventHandlers();
                    }
                    else if (oldStep == Steps.Token && step != Steps.Token)
                    {
                        UnregisterEventHandlers();
                    }

                    // Set button text based on step
                    NextButtonText = step == Steps.Finish ? "Reset PIN" : "Next";

                    OnPropertyChanged(nameof(StepIndex));
                }
            }
        }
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

        public string TokenType
        {
            get => _tokenType;
            set
            {
                if (_tokenType != value)
                {
                    _tokenType = value;
                    // Any code other than "2", including null, displays BLUETOOTH. Changing the
                    // type clears the device ID, serial number and both PIN fields, so values read
                    // for one device kind are not carried over to the other.
                    TokenTypeDisplayName = _tokenType == "1" ? "BLUETOOTH" : _tokenType == "2" ? "SMARTCARD" : "BLUETOOTH";
                    DeviceID = string.Empty;
                    SerialNumber = string.Empty;
                    Pin = string.Empty;
                    ConfirmPin = string.Empty;
                    OnPropertyChanged(nameof(TokenType));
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
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy != value)
                {
                    _isBusy = value;
                    OnPropertyChanged(nameof(IsBusy));
                }
            }
        }
        public CPFindUserByEmailResponse User
        {
            get => _user;
            set
            {
                if (_user != value)
                {
                    _user = value;
                    OnPropertyChanged(nameof(User));
                }
            }
        }
        public CPTokenOwnershipResponse UserToken
        {
            get => _userToken;
            set
            {
                if (_userToken != value)
                {
                    _userToken = value;
                    // A non-null token copies its SerialNumber and DeviceID into the bound
                    // properties, and null clears both to empty, so the displayed device always
                    // follows the last ownership result.
                    if (_userToken != null)
                    {
                        SerialNumber = _userToken.SerialNumber;
                        DeviceID = _userToken.DeviceID;
                    }
                    else
                    {
                        SerialNumber = string.Empty;
                        DeviceID = string.Empty;
                    }
                    OnPropertyChanged(nameof(UserToken));
                }
            }
        }
        #endregion

        /// <summary>
        /// Fixed timeout value this page supplies to its timeout base class.
        /// </summary>
        public override int TotalTime
        {
            get => 240;
        }
        /// <summary>
        /// Fields are cleared explicitly before TokenType is set because the TokenType setter does
        /// nothing when the type is already "1". Setting StepIndex to 0 also removes the hardware
        /// handlers if the last visit ended on the Token step. The timer starts only after all
        /// state is reset.
        /// </summary>
        protected override async void InitializeWithTimeout()
        {
            ShowHeader = false;
            Email = string.Empty;
            DeviceID = string.Empty;
            SerialNumber = string.Empty;
            Pin = string.Empty;
            ConfirmPin = string.Empty;
            TokenType = "1";
            ShowUITimer = true;
            User = null;
            StepIndex = 0;
            ShowCapsLockWarning = true;
            StartTimeout();
            await System.Threading.Tasks.Task.CompletedTask;
        }
        /// <summary>
        /// Unregistering here covers leaving the page while still on the Token step, where the
        /// StepIndex setter has not removed the handlers.
        /// </summary>
        protected override async void OnNavigatedFromWithTimeout()
        {
            ShowLoading = false;
            ShowCapsLockWarning = false;
            UnregisterEventHandlers();
            await System.Threading.Tasks.Task.CompletedTask;
        }
        protected override async void OnTimeout()
        {
            // On expiry the wizard is abandoned and the root navigates to the home page with an
            // info toast.
            _root.ShowHomePage(new ToastMessage("Timed out. Returning to home page", ToastType.Info, 2));
            await System.Threading.Tasks.Task.CompletedTask;
        }
        public ResetPinPageViewModel(RootViewModel root)
        {
            _root = root;
            // The helper is created and initialized once per view model. Its IsEmailOtp flag and
            // its send and validate calls back the OtpMethod and OtpCode steps.
            _otpVerificationHelper = new(_root);
            _otpVerificationHelper.Initialize();
            NextStepCommand = new AsyncRelayCommand(NextStepAsync);
            // Back is disabled on the first step, and PreviousStep also clamps the index at 0.
            PreviousStepCommand = new RelayCommand(_ => PreviousStep(), _ => StepIndex > 0);
        }
        public ICommand HomePageCommand => _root.HomePageCommand;
        public ICommand NextStepCommand { get; }
        public ICommand PreviousStepCommand { get; }

        /// <summary>
        /// On pressing next button
        /// </summary>
        private async void NextStepAsync()
        {
            // Each case checks the current step and then either returns, leaving StepIndex
            // unchanged so the user can correct input and press Next again, or breaks to advance
            // one step. For example, at OtpCode (2) a valid OTP breaks and StepIndex becomes 3,
            // while an invalid one returns and the wizard stays at 2.
            try
            {
                var step = (Steps)StepIndex;
                switch (step)
                {
                    // A null lookup result keeps the wizard on the Email step. On success, User is
                    // stored because every later server call uses User.ID.
                    case Steps.Email:
                        IsBusy = true;
                        var userResponse = await _otpVerificationHelper.GetUserByEmailAsync(Email);
                        IsBusy = false;
                        if (userResponse == null)
                        {
                            IsEmailValidated = false;
                            return;
                        }
                        User = userResponse;
                        Name = User.Name;
                        IsEmailValidated = true;
                        break;
                    case Steps.OtpMethod:
                        // Only email OTP needs a server send here; for any other method the step
                        // advances with no call. A failed send keeps the user on this step.
                        if (_otpVerificationHelper.IsEmailOtp)
                        {
                            IsBusy = true;
                            var otpSent = await _otpVerificationHelper.SendOtpViaEmailAsync(User.ID);
                            IsBusy = false;
                            if (!otpSent)
                            {
                                return;
                            }
                        }
                        break;
                    case Steps.OtpCode:
                        IsBusy = true;
                        // Server check of the entered OTP for the user found at the Email step.
                        var otpValid = await _otpVerificationHelper.ValidateOtpAsync(User.ID);
                        IsOTPValidated = otpValid;
                        IsBusy = false;
                        if (!IsOTPValidated)
                        {
                            return;
                        }
                        break;

                    case Steps.Token:
                        // The token flag is set by the hardware handlers, so pressing Next before
                        // a successful touch or scan only shows a warning.
                        if (!IsTokenValidated)
                        {
                            _root.ShowToastMessage(new ToastMessage("Please verify your token before continuing.", ToastType.Warning));
                            return;
                        }
                        break;
                    case Steps.Pin:
                        // IsPinCorrectlyEntered shows its own toast on failure, so this case only
                        // has to stop advancing.
                        IsPinValidated = IsPinCorrectlyEntered();
                        if (!IsPinValidated)
                        {
                            return;
                        }
                        break;
                    case Steps.Finish:
                        // Finish submits the reset and returns without advancing; UpdatePinAsync
                        // navigates home on success.
                        await UpdatePinAsync();
                        return; // no more steps after this
                    default:
                        return;
                }
                // Math.Min keeps the index at most 5, which is Finish.
                StepIndex = Math.Min(StepIndex + 1, 5);
            }
            catch (Exception ex)
            {
                // Any exception from a step becomes an error toast and the wizard stays on that
                // step.
                _root.ShowToastMessage(new ToastMessage($"Error: {ex.Message}", ToastType.Error));
            }
            finally
            {
                // Runs on every exit, including early returns, so the busy state never stays set
                // after a step.
                IsBusy = false;
            }
        }
        private void PreviousStep()
        {
            StepIndex = Math.Max(StepIndex - 1, 0);
        }
        private bool IsPinCorrectlyEntered()
        {
            // Checks run in this order: non-empty, then length at least 4, then a match with the
            // confirmation. The first failure shows a toast and returns false. For example, "123"
            // fails the length check, and "1234" confirmed as "1243" fails the match.
            if (string.IsNullOrEmpty(Pin))
            {
                _root.ShowToastMessage(new ToastMessage("PIN is required",ToastType.Error));
                return false;
            }
            if (Pin.Length < 4)
            {
                _root.ShowToastMessage(new ToastMessage("PIN must be longer than 4 characters", ToastType.Error));
                return false;
            }
            if (Pin != ConfirmPin)
            {
                _root.ShowToastMessage(new ToastMessage("PIN and confirmation PIN do not match", ToastType.Error));
                return false;
            }
            return true;
        }
        private void RegisterEventHandlers()
        {
            // Subscribed by the StepIndex setter on entering Token and removed on leaving it or on
            // navigating away from the page.
            EventsDispatcher.TokenTouched += OnTokenTouched;
            EventsDispatcher.CardScanned += OnCardScanned;
        }
        private void UnregisterEventHandlers()
        {
            EventsDispatcher.TokenTouched -= OnTokenTouched;
            EventsDispatcher.CardScanned -= OnCardScanned;
        }
        private async void OnCardScanned(Result<NFCDevice> result)
        {
            try
            {
                // The event is ignored unless the wizard is on the Token step with smartcard
                // selected and no check is running, so a second scan during a pending check is
                // dropped.
                if (StepIndex != (int)Steps.Token || !IsSmartcardTokenSelected || IsBusy)
                {
                    return;
                }
                // A failed or empty read shows an error toast. A successful read stores the card's
                // DeviceID and asks the server whether the card belongs to User.
                if ((result?.Succeeded ?? false) && result.Data != null)
                {
                    IsBusy = true;
                    DeviceID = result.Data.DeviceID;
                    IsTokenValidated = await ValidateTokenForUserAsync(User.ID, DeviceID);
                }
                else
                {
                    _root.ShowToastMessage(new ToastMessage("Error reading smartcard. Please try again.", ToastType.Error, 5));
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged here because ValidateTokenForUserAsync already reports
                // its own failures to the user.
                CPLogHelper.Error("OnCardScanned failed: " + ex.Message);
            }
            finally
            {
                // The finally runs on every exit, including the early return. Unless ownership has
                // been confirmed, DeviceID is blanked so no unverified ID stays on screen.
                if (!IsTokenValidated)
                {
                    DeviceID = string.Empty;
                }
                IsBusy = false;
            }
        }
        private async void OnTokenTouched(Result<string> touchedTokenResult)
        {
            try
            {
                // These are the same guards as in OnCardScanned, but for the Bluetooth type; the
                // touched token's Data string is the device identifier sent for checking.
                if (StepIndex != (int)Steps.Token || IsBusy || !IsBluetoothTokenSelected)
                {
                    return;
                }
                if (touchedTokenResult == null || !touchedTokenResult.Succeeded || touchedTokenResult.Data == null)
                {
                    CPLogHelper.Warn("OnTokenTouched: touchedTokenResult is null or failed.");
                    _root.ShowToastMessage(new ToastMessage("Error reading token. Please try again.", ToastType.Error, 5));
                    return;
                }
                IsBusy = true;
                DeviceID = touchedTokenResult.Data;
                IsTokenValidated = await ValidateTokenForUserAsync(User.ID, DeviceID);
            }
            catch (Exception ex)
            {
                CPLogHelper.Error("OnTokenTouched failed: " + ex.Message);
            }
            finally
            {
                if (!IsTokenValidated)
                {
                    DeviceID = string.Empty;
                }
                IsBusy = false;
            }
        }
        /// <summary>
        /// Sends the device ID and user ID to the ownership API with CredUI false. On success, PIV
        /// and CAC serial numbers are reformatted by GateKeeperDeviceHelper before the token is
        /// stored in UserToken, which also fills SerialNumber and DeviceID. On a rejected check,
        /// UserToken is cleared and the server's message or a default is shown. An exception is
        /// logged and sends the user back to the home page. Returns true only on the success path.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> ValidateTokenForUserAsync(Guid userId, string deviceId)
        {
            var success = false;
            try
            {
                var dto = new CPTokenOwnershipDto
                {
                    DeviceIdentifier = deviceId,
                    UserID = userId,
                    CredUI = false
                };
                var result = await APICalls.CPValidateTokenOwnership(dto, _root.SessionId, _cts.Token);
                if (result.Succeeded)
                {
                    var token = result.Data;
                    if (token.DeviceType == DeviceType.PIV || token.DeviceType == DeviceType.CAC)
                    {
                        token.SerialNumber = GateKeeperDeviceHelper.GetHumanReadibleDeviceMac(token.SerialNumber);
                    }
                    UserToken = token;
                    success = true;
                }
                else
                {
                    UserToken = null;
                    _root.ShowToastMessage(new ToastMessage(result.ErrorMessage ?? "This token/card does not belong to you.", ToastType.Error, 5));
                }
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"Error in ValidateTokenForUserAsync::{ex}");
                _root.ShowHomePage(new ToastMessage("Error validating token. Please try again.", ToastType.Error, 5));
            }
            return success;
        }
        private async System.Threading.Tasks.Task UpdatePinAsync()
        {
            try
            {
                // Prevents a second submission while one request is still in flight.
                if (IsBusy)
                    return;
                IsBusy = true;

                // call the reset pin api
                var model = new CPResetPinDto()
                {
                    UserID = User.ID,
                    DeviceID = UserToken.ID,
                    NewPin = Pin,
                    CredUI = _root.Usage == LoginScenario.CPResetPin // true if called from reset pin page
                };
                // The device sent is UserToken.ID from the ownership check, not the DeviceID
                // string read from hardware. CredUI is true only when the root's Usage is
                // CPResetPin.
                var response = await APICalls.CPResetPin(model, _root.SessionId);

                // There are four outcomes. A null response returns home with an error. An
                // unsuccessful call shows the server ErrorMessage. A successful call whose Data is
                // missing or not Success shows Data.Message. Only full success returns home with a
                // success toast. The middle two keep the Finish step open so Reset PIN can be
                // pressed again.
                if (response != null)
                {
                    if (response.Succeeded)
                    {
                        if (response.Data != null && response.Data.Success)
                        {
                            CPLogHelper.Info("PIN reset successfully.");
                            _root.ShowHomePage(new ToastMessage("PIN reset successfully. You may now login with your new PIN.", ToastType.Success, 5));
                        }
                        else
                        {
                            CPLogHelper.Info($"Failed to reset PIN: {response.Data?.Message}");
                            _root.ShowToastMessage(new ToastMessage(response.Data?.Message ?? "Failed to reset PIN. Please try again.",ToastType.Error,5));
                        }
                    }
                    else
                    {
                        _root.ShowToastMessage(new ToastMessage(response.ErrorMessage ?? "Failed to reset PIN. Please try again.", ToastType.Error, 5));
                    }
                }
                else
                {
                    CPLogHelper.Info("Error in CPUpdatePin.");
                    _root.ShowHomePage(new ToastMessage($"An error occurred while resetting the PIN. Please try again.", ToastType.Error, 2));
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and shown as a toast, leaving the user on the Finish step
                // to retry.
                CPLogHelper.Info($"Error in CPUpdatePin::{ex}");
                _root.ShowToastMessage(new ToastMessage("Error resetting PIN. Please try again.", ToastType.Error, 5));
            }
            finally
            {
                // Clears the busy flag on every exit, including after the double-submit guard.
                IsBusy = false;
            }
        }
    }
}
