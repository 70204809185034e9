/*
 * A view model for a four-step wizard that registers a user with a token, moving through user
 * details, token details, account details and a review step. The StepIndex setter runs the wizard:
 * it changes the next button's label and starts or stops a background card scan when the wizard
 * enters or leaves the token step. NextStepAsync checks the current step with ValidateCurrentStep
 * before moving on, and at the review step it calls RegisterAsync, which builds a RegisterDto,
 * sends it through APICalls.Register and returns to the home page if it succeeds. Initialize must
 * run before use to set the default domain, account type and token type. OnNavigatedFrom stops any
 * scan that is still running.
 */
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using GateKeeper.CredentialProviderUI.Windows.Helpers;
using GateKeeper.DataService.Windows;
using HandyControl.Controls;
using HandyControl.Tools.Command;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    public class RegistrationPageViewModel : ViewModelBase
    {
        /// <summary>
        /// The values 0 to 3 are the StepIndex values. NextStepAsync also compares StepIndex with
        /// the literals 2 and 3, which stand for AccountInfo and Review, so reordering these
        /// members would break that method.
        /// </summary>
        enum Steps
        {
            UserInfo,
            TokenInfo,
            AccountInfo,
            Review
        }

        /// <summary>
        /// The owner that supplies the home page command, toast messages and navigation back to the
        /// home page.
        /// </summary>
        private readonly RootViewModel _root;
        /// <summary>
        /// The cancellation source for the card scan that is running now. StartCardScanning creates
        /// it and StopCardScanning cancels it, disposes it and sets it back to null.
        /// </summary>
        private CancellationTokenSource _cts;

        #region Properties

        /// <summary>
        /// Starts at 0, which is UserInfo. The StepIndex setter reads it as a Steps value.
        /// </summary>
        private int _stepIndex;
        private string _nextButtonText = "Next";

        private string _firstName;
        private string _lastName;
        private string _email;
        private string _phone;
        private string _accountType;
        private string _username;
        private string _domain;
        private string _password;
        private string _confirmPassword;
        private string _deviceID;
        private string _serialNumber;
        private string _tokenType;
        private string _secureKey;
        private string _pin;
        private string _confirmPin;

        /// <summary>
        /// These three are not typed by the user. The AccountType and TokenType setters derive them
        /// so the UI can show labels.
        /// </summary>
        private string _domainIdentifier;
        private string _accountTypeDisplayName;
        private string _tokenTypeDisplayName;

        /// <summary>
        /// SkipCred sets this to true. NextStepAsync clears it whenever the user moves on from the
        /// AccountInfo step.
        /// </summary>
        private bool _skipCredential;
        private bool _isBusy = false;

        public string NextButtonText
        {
            get => _nextButtonText;
            set
            {
                if (_nextButtonText != value)
                {
                    _nextButtonText = value;
                    OnPropertyChanged(nameof(NextButtonText));
                }
            }
        }

        public int StepIndex
        {
            get => _stepIndex;
            set
            {
                if (_stepIndex != value)
                {
                    // The old step is saved before the field is overwritten, so the setter can
                    // tell which transition is happening. For example, going from 0 to 1 starts
                    // scanning, 1 to 2 stops it, and 2 to 3 does neither.
                    Steps lastStep = (Steps)_stepIndex;
                    _stepIndex = value;
                    Steps newStep = (Steps)_stepIndex;

                    // On the review step the same next button submits the form, so its label
                    // changes to match.
                    if (newStep == Steps.Review)
                    {
                        NextButtonText = "Register";
                    }
                    else
                    {
                        NextButtonText = "Next";
                    }

                    // Scanning reacts only to entering or leaving TokenInfo. A jump from UserInfo
                    // straight to Review, for example, touches neither branch.
                    if (lastStep != Steps.TokenInfo && newStep == Steps.TokenInfo)
                    {
                        StartCardScanning();
                    }
                    else if (lastStep == Steps.TokenInfo && newStep != Steps.TokenInfo)
                    {
                        StopCardScanning();
                    }

                    OnPropertyChanged(nameof(StepIndex));
                }
            }
        }

        public string FirstName
        {
            get => _firstName;
            set
            {
                if (_firstName != value)
                {
                    _firstName = value;
                    OnPropertyChanged(nameof(FirstName));
                }
            }
        }

        public string LastName
        {
            get => _lastName;
            set
            {
                if (_lastName != value)
                {
                    _lastName = value;
                    OnPropertyChanged(nameof(LastName));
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

        public string Phone
        {
            get => _phone;
            set
            {
                if (_phone != value)
                {
                    _phone = value;
                    OnPropertyChanged(nameof(Phone));
                }
            }
        }

        public string AccountType
        {
            get => _accountType;
            set
            {
                // The enrollment domain is looked up on every assignment, even when the value has
                // not changed and the result is not used.
                string enrollmentDomain = MachineDomainUtilities.GetEnrollmentDomain();

                if (_accountType != value)
                {
                    _accountType = value;
                    // Only "0" counts as a local account; any other value is treated as a domain
                    // account. Each change overwrites Domain, so switching to "0" replaces
                    // whatever the user typed with the machine name.
                    DomainIdentifier = _accountType == "0" ? "Computer Name" : "Domain";
                    AccountTypeDisplayName = _accountType == "0" ? "LOCAL" : "DOMAIN";
                    Domain = _accountType == "0" ? Environment.MachineName : enrollmentDomain;
                    OnPropertyChanged(nameof(AccountType));
                }
            }
        }

        public string Username
        {
            get => _username;
            set
            {
                if (_username != value)
                {
                    _username = value;
                    OnPropertyChanged(nameof(Username));
                }
            }
        }

        public string Domain
        {
            get => _domain;
            set
            {
                if (_domain != value)
                {
                    _domain = value;
                    OnPropertyChanged(nameof(Domain));
                }
            }
        }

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
            }
        }

        public string ConfirmPassword
        {
            get => _confirmPassword;
            set
            {
                if (_confirmPassword != value)
                {
                    _confirmPassword = value;
                    OnPropertyChanged(nameof(ConfirmPassword));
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
                    // Maps the numeric string to a label. Any value that matches none of the four
                    // device types also shows "HALBERD".
                    TokenTypeDisplayName =
                        _tokenType == ((int)DeviceType.Halberd).ToString() ? "HALBERD" :
                        _tokenType == ((int)DeviceType.SmartCard).ToString() ? "SMARTCARD" :
                        _tokenType == ((int)DeviceType.Android).ToString() ? "ANDROID" :
                        _tokenType == ((int)DeviceType.IOS).ToString() ? "IOS" : "HALBERD";
                    // Clearing both fields means that after a token type change the serial must be
                    // entered again and the token validated again, because ValidateCurrentStep
                    // rejects the token step while either field is empty.
                    DeviceID = string.Empty;
                    SerialNumber = string.Empty;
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

        public string DomainIdentifier
        {
            get => _domainIdentifier;
            set
            {
                if (_domainIdentifier != value)
                {
                    _domainIdentifier = value;
                    OnPropertyChanged(nameof(DomainIdentifier));
                }
            }
        }

        public string AccountTypeDisplayName
        {
            get => _accountTypeDisplayName;
            set
            {
                if (_accountTypeDisplayName != value)
                {
                    _accountTypeDisplayName = value;
                    OnPropertyChanged(nameof(AccountTypeDisplayName));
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

        public bool SkipCredential
        {
            get => _skipCredential;
            set
            {
                if (_skipCredential != value)
                {
                    _skipCredential = value;
                    OnPropertyChanged(nameof(SkipCredential));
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

        public ICommand HomePageCommand => _root.HomePageCommand;
        public ICommand NextStepCommand { get; }
        public ICommand PreviousStepCommand { get; }
        public ICommand ValidateTokenCommand { get; }
        public ICommand RegisterCommand { get; }

        public ICommand SkipCredentialCommand { get; }

        #endregion Properties

        public RegistrationPageViewModel(RootViewModel root)
        {
            _root = root;

            NextStepCommand = new AsyncRelayCommand(NextStepAsync);
            // The second lambda disables the previous button on the first step, where StepIndex is
            // 0.
            PreviousStepCommand = new RelayCommand((_) => PreviousStep(), (_) => StepIndex > 0);
            ValidateTokenCommand = new AsyncRelayCommand(ValidateTokenAsync);
            RegisterCommand = new AsyncRelayCommand(RegisterAsync);

            SkipCredentialCommand = new RelayCommand((_) => SkipCred());
        }

        /// <summary>
        /// The order of these assignments matters because several setters have side effects, as the
        /// comments below describe.
        /// </summary>
        public override void Initialize()
        {
            ShowHeader = false;
            // This value only lasts until the next line. The first AccountType assignment changes
            // the field from null, so its setter sets Domain again: the machine name for "0", the
            // enrollment domain otherwise.
            Domain = MachineDomainUtilities.GetEnrollmentDomain();
            // If logon is by a local account this selects "0", a local account; otherwise "1", a
            // domain account.
            AccountType = MachineDomainUtilities.LogonAuthority == LogonAuthority.LocalAccount ? "0" : "1";
            // Assigning a token type also sets TokenTypeDisplayName and clears DeviceID and
            // SerialNumber through the setter.
            TokenType = "1";
            ShowCapsLockWarning = true;

            // On a fresh instance StepIndex is already 0, so the setter does nothing and the
            // button keeps its default "Next". On a later call from another step, the setter
            // resets the label and stops scanning if the wizard was on the token step.
            StepIndex = (int)Steps.UserInfo;
        }

        public override async void OnNavigatedFrom()
        {
            ShowLoading = false;
            ShowCapsLockWarning = false;
            // Stops the scan so its callback no longer writes DeviceID and SerialNumber after the
            // page is gone.
            StopCardScanning();
            await Task.CompletedTask;
        }

        /// <summary>
        /// The entry point for the next button. On Review it submits the form; on other steps it
        /// validates and then advances. Any exception, including one from RegisterAsync, is shown
        /// as an error toast instead of leaving this async void method.
        /// </summary>
        private async void NextStepAsync()
        {
            try
            {
                // is the last step
                if (StepIndex == 3)
                {
                    await RegisterAsync();
                    return;
                }

                if (StepIndex == 2)
                {
                    // STEP 3
                    // reset if user decided to skip, but came back
                    SkipCredential = false;
                }

                // ValidateCurrentStep has already shown the toast that explains why the step
                // failed.
                if (!ValidateCurrentStep())
                {
                    // stay on the same step
                    return;
                }

                // Math.Min keeps the index at Review or below. For example, from 2 it goes to 3,
                // and it never goes to 4.
                StepIndex = Math.Min((int)Steps.Review, StepIndex + 1);
            }
            catch (Exception ex)
            {
                _root.ShowToastMessage(new ToastMessage($"Error: {ex.Message}", ToastType.Error));
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        private void PreviousStep()
        {
            // Math.Max keeps the index at 0 or above, in addition to the command's CanExecute
            // check.
            StepIndex = Math.Max((int)Steps.UserInfo, StepIndex - 1);
        }

        /// <summary>
        /// Jumps straight to Review without running ValidateCurrentStep on the steps in between.
        /// The next press of the button then calls RegisterAsync with whatever values the fields
        /// hold.
        /// </summary>
        private void SkipCred()
        {
            SkipCredential = true;
            StepIndex = (int)Steps.Review;
        }

        /// <summary>
        /// Validates the current step before proceeding.
        /// </summary>
        /// <returns></returns>
        private bool ValidateCurrentStep()
        {
            // Validity is the AND of every check for the current step. A separate if/else chain
            // then finds the first check that fails, in field order, so each attempt shows at most
            // one toast. The Review step, or any other index, returns true.
            bool stepIsValid = true;
            if (StepIndex == (int)Steps.UserInfo)
            {
                stepIsValid &= !string.IsNullOrEmpty(FirstName);
                stepIsValid &= !string.IsNullOrEmpty(LastName);
                // The empty check comes first, and && stops there, so IsValidEmail is not called
                // with a null or empty value. The phone check on the next line works the same way.
                stepIsValid &= !string.IsNullOrEmpty(Email) && EmailHelper.IsValidEmail(Email);
                stepIsValid &= !string.IsNullOrEmpty(Phone) && PhoneHelper.IsValidPhone(Phone);
                if (string.IsNullOrEmpty(FirstName))
                {
                    this._root.ShowToastMessage(new ToastMessage("First name is required", ToastType.Error));
                }
                else if (string.IsNullOrEmpty(LastName))
                {
                    this._root.ShowToastMessage(new ToastMessage("Last name is required", ToastType.Error));
                }
                else if (string.IsNullOrEmpty(Email))
                {
                    this._root.ShowToastMessage(new ToastMessage("Email is required", ToastType.Error));
                }
                else if (!EmailHelper.IsValidEmail(Email))
                {
                    this._root.ShowToastMessage(new ToastMessage("Invalid email format", ToastType.Error));
                }
                else if (string.IsNullOrEmpty(Phone))
                {
                    this._root.ShowToastMessage(new ToastMessage("Phone number is required", ToastType.Error));
                }
                else if (!PhoneHelper.IsValidPhone(Phone))
                {
                    this._root.ShowToastMessage(new ToastMessage("Invalid phone number format", ToastType.Error));
                }
            }
            else if (StepIndex == (int)Steps.TokenInfo)
            {
                stepIsValid &= !string.IsNullOrEmpty(SerialNumber);
                stepIsValid &= !string.IsNullOrEmpty(DeviceID);
                stepIsValid &= !string.IsNullOrEmpty(Pin);
                // Two null values count as equal here, but the line before this one already fails
                // an empty Pin.
                stepIsValid &= Pin == ConfirmPin;
                if (string.IsNullOrEmpty(SerialNumber))
                {
                    this._root.ShowToastMessage(new ToastMessage("Serial number is required", ToastType.Error));
                }
                else if (string.IsNullOrEmpty(DeviceID))
                {
                    // An empty DeviceID means the token has not been confirmed, because only
                    // ValidateTokenAsync or the card scan callback fills it in.
                    this._root.ShowToastMessage(new ToastMessage("Please validate the token", ToastType.Error));
                }
                else if (string.IsNullOrEmpty(Pin))
                {
                    this._root.ShowToastMessage(new ToastMessage("PIN is required", ToastType.Error));
                }
                else if (Pin != ConfirmPin)
                {
                    this._root.ShowToastMessage(new ToastMessage("PIN and confirmation PIN do not match", ToastType.Error));
                }
            }
            else if (StepIndex == (int)Steps.AccountInfo)
            {
                stepIsValid &= !string.IsNullOrEmpty(Username);
                stepIsValid &= !string.IsNullOrEmpty(Domain);
                stepIsValid &= !string.IsNullOrEmpty(Password);
                stepIsValid &= Password == ConfirmPassword;
                if (string.IsNullOrEmpty(Username))
                {
                    this._root.ShowToastMessage(new ToastMessage("Username is required", ToastType.Error));
                }
                else if (string.IsNullOrEmpty(Domain))
                {
                    // DomainIdentifier makes the message match the account type, for example
                    // "Computer Name is required" for a local account.
                    this._root.ShowToastMessage(new ToastMessage(this.DomainIdentifier + " is required", ToastType.Error));
                }
                else if (string.IsNullOrEmpty(Password))
                {
                    this._root.ShowToastMessage(new ToastMessage("Password is required", ToastType.Error));
                }
                else if (Password != ConfirmPassword)
                {
                    this._root.ShowToastMessage(new ToastMessage("Password and confirmation password do not match", ToastType.Error));
                }
            }
            return stepIsValid;
        }

        private void StartCardScanning()
        {
            // Stopping first means no more than one scan runs at a time, and the earlier token
            // source is disposed before it is replaced.
            StopCardScanning();
            _cts = new CancellationTokenSource();
            TokenScanHelper.ScanForCard(_cts.Token,
                scanned =>
                {
                    // A null scan result clears both fields, so ValidateCurrentStep rejects the
                    // token step until a card is read.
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
                msg => _root.ShowToastMessage(new ToastMessage(msg, ToastType.Error)));
        }

        private void StopCardScanning()
        {
            // The null-conditional calls mean this does nothing when no scan is running, so it can
            // be called repeatedly.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }

        private async Task ValidateTokenAsync()
        {
            this.IsBusy = true;
            // Token types other than the Halberd value and "0" must pass the phone serial format
            // check. The serial is uppercased only for this check.
            if (this.TokenType != ((int)DeviceType.Halberd).ToString() && this.TokenType != "0"
                && !GateKeeperDeviceHelper.IsValidAndroidOrIphone(this.SerialNumber?.ToUpper()))
            {
                this.DeviceID = string.Empty;
                this._root.ShowToastMessage(new ToastMessage("Invalid serial number", ToastType.Error));
            }
            else if ((this.TokenType == ((int)DeviceType.Halberd).ToString() || this.TokenType == "0")
                && !GateKeeperDeviceHelper.IsValidSerialNumber(this.SerialNumber?.ToUpper()))
            {
                // Clearing DeviceID after a format failure makes sure a serial that was validated
                // earlier cannot pass the token step.
                this.DeviceID = string.Empty;
                this._root.ShowToastMessage(new ToastMessage("Invalid serial number", ToastType.Error));
            }
            else
            {
                // The lookup gets the serial as the user typed it, not uppercased. Errors are
                // shown as toasts through the callback.
                var deviceID = await TokenScanHelper.ScanForToken(this.SerialNumber, (str) =>
                {
                    this._root.ShowToastMessage(new ToastMessage(str, ToastType.Error));
                });
                // A null result is stored as empty, which leaves the token step unvalidated.
                this.DeviceID = deviceID ?? string.Empty;
            }
            this.IsBusy = false;
        }

        private async Task RegisterAsync()
        {
            try
            {
                this.IsBusy = true;
                // int.Parse throws on text that is not a number. When this is called from
                // NextStepAsync, its catch shows the exception as a toast.
                int tokenType = int.Parse(this.TokenType);
                // For Android and iOS tokens the serial and the device ID are both passed through
                // DecodePhoneAddress before sending; other token types send the values unchanged.
                string serialNumber = (tokenType == (int)DeviceType.Android || tokenType == (int)DeviceType.IOS)
                    ? GateKeeperDeviceHelper.DecodePhoneAddress(this.SerialNumber).ToString()
                    : this.SerialNumber;
                string deviceID = (tokenType == (int)DeviceType.Android || tokenType == (int)DeviceType.IOS)
                    ? GateKeeperDeviceHelper.DecodePhoneAddress(this.DeviceID).ToString()
                    : this.DeviceID;
                Result result = await APICalls.Register(new RegisterDto
                {
                    DisplayName = FirstName + " " + LastName,
                    Email = Email,
                    Phone = Phone,
                    Domain = Domain,
                    Username = Username,
                    Password = Password,
                    Type = tokenType,
                    SerialNumber = serialNumber,
                    DeviceID = deviceID,
                    Pin = Pin,
                });
                // A failed result shows the server's error message and leaves the wizard on the
                // review step so the user can try again.
                if (!result.Succeeded)
                {
                    this._root.ShowToastMessage(new ToastMessage(result.ErrorMessage, ToastType.Error));
                    return;
                }
                // Success closes the wizard by going to the home page, which shows the info toast.
                this._root.ShowHomePage(new ToastMessage("Registration successful. You can now log in with your new GateKeeper token.", ToastType.Info));
                return;
            }
            finally
            {
                // Runs on every way out of the method, including the early return and exceptions,
                // so the busy flag is always cleared.
                this.IsBusy = false;
            }
        }
    }
}
